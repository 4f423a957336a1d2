// Stand-in of Revit 2020's API (geometry): see README.md.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Edge : GeometryObject
    {
        readonly Curve curve;

        internal Edge(Curve curve) { this.curve = curve; }

        public Reference Reference { get; internal set; }
        public Curve AsCurve() => curve;
        public IList<XYZ> Tessellate() => curve.Tessellate();
    }

    public abstract class Face : GeometryObject
    {
        internal readonly List<List<(Edge Edge, bool Reversed)>> Loops = new List<List<(Edge, bool)>>();

        public double Area { get; internal set; }
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public Reference Reference { get; internal set; }

        public EdgeArrayArray EdgeLoops => new EdgeArrayArray(Loops.Select(l => new EdgeArray(l.Select(e => e.Edge))));

        public IList<CurveLoop> GetEdgesAsCurveLoops() =>
            Loops.Select(l => CurveLoop.Create(l.Select(e => e.Reversed ? e.Edge.AsCurve().Reversed() : e.Edge.AsCurve()).ToList())).ToList();

        internal static List<(Edge, bool)> Reverse(List<(Edge Edge, bool Reversed)> loop) =>
            Enumerable.Reverse(loop).Select(e => (e.Edge, !e.Reversed)).ToList();

        internal IEnumerable<XYZ> LoopStarts(int loop) =>
            Loops[loop].Select(e => e.Edge.AsCurve().GetEndPoint(e.Reversed ? 1 : 0));

        protected abstract Face CreateTransformed(Transform t);

        internal Face Transformed(Transform t, Func<Edge, Edge> map, double areaScale, bool mirror)
        {
            var f = CreateTransformed(t);
            f.Area = Area * areaScale;
            f.MaterialElementId = MaterialElementId;
            f.Reference = Reference;
            f.GraphicsStyleId = GraphicsStyleId;
            foreach (var l in Loops)
            {
                var m = l.Select(e => (map(e.Edge), e.Reversed)).ToList();
                f.Loops.Add(mirror ? Reverse(m) : m);
            }
            return f;
        }
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ normal, XYZ origin, XYZ xVector)
        {
            FaceNormal = normal; Origin = origin; XVector = xVector;
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }

        protected override Face CreateTransformed(Transform t) =>
            new PlanarFace(t.OfVector(FaceNormal).Normalize(), t.OfPoint(Origin), t.OfVector(XVector).Normalize());
    }

    public class CylindricalFace : Face
    {
        readonly XYZ radiusX, radiusY;

        internal CylindricalFace(XYZ origin, XYZ axis, XYZ radiusX, XYZ radiusY)
        {
            Origin = origin; Axis = axis; this.radiusX = radiusX; this.radiusY = radiusY;
        }

        public XYZ Origin { get; }
        public XYZ Axis { get; }
        public XYZ get_Radius(int index) => index == 0 ? radiusX : radiusY;

        protected override Face CreateTransformed(Transform t) =>
            new CylindricalFace(t.OfPoint(Origin), t.OfVector(Axis).Normalize(), t.OfVector(radiusX), t.OfVector(radiusY));
    }

    public class RuledFace : Face
    {
        protected override Face CreateTransformed(Transform t) => new RuledFace();
    }
}
