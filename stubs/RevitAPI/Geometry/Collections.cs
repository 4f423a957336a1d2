// Stand-in of Revit 2020's API (geometry): see README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> curves = new List<Curve>();

        public void Append(Curve curve) => curves.Add(curve);

        public static CurveLoop Create(IList<Curve> curves)
        {
            var l = new CurveLoop();
            foreach (var c in curves) l.Append(c);
            return l;
        }

        public int NumberOfCurves() => curves.Count;

        public bool IsOpen() =>
            curves.Count == 0 || !curves[curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curves[0].GetEndPoint(0), 1e-6);

        public Plane GetPlane()
        {
            var n = Geo.Newell(Geo.LoopPoints(curves));
            if (n.GetLength() < 1e-12) throw new InvalidOperationException("The curve loop is not planar.");
            return Plane.CreateByNormalAndOrigin(n, curves[0].GetEndPoint(0));
        }

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : IEnumerable
    {
        readonly List<Curve> items = new List<Curve>();

        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        [IndexerName("ItemAt")]
        public Curve this[int index] { get => items[index]; set => items[index] = value; }
        public Curve get_Item(int index) => items[index];
        public void Append(Curve curve) => items.Add(curve);
        public void Clear() => items.Clear();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class CurveArrArray : IEnumerable
    {
        readonly List<CurveArray> items = new List<CurveArray>();

        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        [IndexerName("ItemAt")]
        public CurveArray this[int index] { get => items[index]; set => items[index] = value; }
        public CurveArray get_Item(int index) => items[index];
        public void Append(CurveArray curves) => items.Add(curves);
        public void Clear() => items.Clear();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class EdgeArray : IEnumerable
    {
        readonly List<Edge> items;

        public EdgeArray() { items = new List<Edge>(); }
        internal EdgeArray(IEnumerable<Edge> edges) { items = edges.ToList(); }

        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        [IndexerName("ItemAt")]
        public Edge this[int index] => items[index];
        public Edge get_Item(int index) => items[index];
        public void Append(Edge edge) => items.Add(edge);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable
    {
        readonly List<EdgeArray> items;

        public EdgeArrayArray() { items = new List<EdgeArray>(); }
        internal EdgeArrayArray(IEnumerable<EdgeArray> loops) { items = loops.ToList(); }

        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        [IndexerName("ItemAt")]
        public EdgeArray this[int index] => items[index];
        public EdgeArray get_Item(int index) => items[index];
        public void Append(EdgeArray edges) => items.Add(edges);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class FaceArray : IEnumerable
    {
        readonly List<Face> items;

        public FaceArray() { items = new List<Face>(); }
        internal FaceArray(IEnumerable<Face> faces) { items = faces.ToList(); }

        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        [IndexerName("ItemAt")]
        public Face this[int index] => items[index];
        public Face get_Item(int index) => items[index];
        public void Append(Face face) => items.Add(face);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
