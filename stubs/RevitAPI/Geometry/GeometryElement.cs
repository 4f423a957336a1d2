// Stand-in of Revit 2020's API (geometry): see README.md.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Undefined;
        public bool ComputeReferences { get; set; }
    }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
    }

    public class Mesh : GeometryObject { }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }

        public GeometryElement GetTransformed(Transform transform) =>
            new GeometryElement(objects.Select(o => Transformed(o, transform)));

        static GeometryObject Transformed(GeometryObject o, Transform t)
        {
            switch (o)
            {
                case Solid s: return s.Transformed(t);
                case Curve c: return c.CreateTransformed(t);
                case GeometryInstance i: return new GeometryInstance(i.GetSymbolGeometry(), t.Multiply(i.Transform)) { GraphicsStyleId = i.GraphicsStyleId };
                default: return o;
            }
        }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        readonly GeometryElement symbol;
        readonly Transform transform;

        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            symbol = symbolGeometry; this.transform = transform;
        }

        public Transform Transform => transform.Multiply(Transform.Identity);
        public GeometryElement GetSymbolGeometry() => symbol;
        public GeometryElement GetInstanceGeometry() => symbol.GetTransformed(transform);
    }

    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId)
        {
            MaterialId = materialId; GraphicsStyleId = graphicsStyleId;
        }

        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }

    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist, new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));

        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions solidOptions)
        {
            var s = Solid.Extrude(profileLoops, extrusionDir, extrusionDist, solidOptions.MaterialId ?? ElementId.InvalidElementId);
            s.GraphicsStyleId = solidOptions.GraphicsStyleId ?? ElementId.InvalidElementId;
            return s;
        }

        public static Solid CreateLoftGeometry(IList<CurveLoop> profileLoops, SolidOptions solidOptions)
        {
            var sections = profileLoops.Select(l => (IList<XYZ>)Geo.LoopPoints(l)).ToList();
            if (sections.Count < 2 || sections.Any(p => p.Count != sections[0].Count))
                throw new System.ArgumentException("Loft sections must have the same number of vertices.");
            var s = Solid.Loft(sections, solidOptions.MaterialId ?? ElementId.InvalidElementId);
            s.GraphicsStyleId = solidOptions.GraphicsStyleId ?? ElementId.InvalidElementId;
            return s;
        }
    }

    public static class SolidUtils
    {
        public static Solid Clone(Solid solid) => solid.Transformed(Transform.Identity);
        public static Solid CreateTransformed(Solid solid, Transform transform) => solid.Transformed(transform);
    }
}
