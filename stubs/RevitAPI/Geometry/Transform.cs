// Stand-in of Revit 2020's API (geometry): see README.md.
using System;

namespace Autodesk.Revit.DB
{
    public class Transform
    {
        Transform(XYZ o, XYZ x, XYZ y, XYZ z) { Origin = o; BasisX = x; BasisY = y; BasisZ = z; }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateTranslation(XYZ v) => new Transform(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Func<XYZ, XYZ> rot = v => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            return new Transform(XYZ.Zero, rot(XYZ.BasisX), rot(XYZ.BasisY), rot(XYZ.BasisZ));
        }

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            var t = CreateRotation(axis, angle);
            t.Origin = point - t.OfVector(point);
            return t;
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        internal double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public Transform Inverse
        {
            get
            {
                double d = Determinant;
                var r0 = BasisY.CrossProduct(BasisZ) / d;
                var r1 = BasisZ.CrossProduct(BasisX) / d;
                var r2 = BasisX.CrossProduct(BasisY) / d;
                var bx = new XYZ(r0.X, r1.X, r2.X);
                var by = new XYZ(r0.Y, r1.Y, r2.Y);
                var bz = new XYZ(r0.Z, r1.Z, r2.Z);
                var t = new Transform(XYZ.Zero, bx, by, bz);
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
    }

    public class Plane
    {
        Plane(XYZ origin, XYZ x, XYZ y) { Origin = origin; XVec = x; YVec = y; Normal = x.CrossProduct(y).Normalize(); }

        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public XYZ Normal { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            var x = Geo.Perpendicular(n);
            return new Plane(origin, x, n.CrossProduct(x));
        }

        /// <summary>
        /// Here the two basis vectors are only normalized and never checked against each other, so
        /// a pair that is not perpendicular still yields a plane; Revit's method throws an
        /// ArgumentException unless both are unit length and perpendicular.
        /// </summary>
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) =>
            new Plane(origin, basisX.Normalize(), basisY.Normalize());
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }
}
