// Stand-in of Revit 2020's API (geometry): see README.md.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class IntersectionResult
    {
        internal IntersectionResult(XYZ point, double parameter, double distance)
        {
            XYZPoint = point; Parameter = parameter; Distance = distance;
        }

        public XYZ XYZPoint { get; }
        public double Parameter { get; }
        public double Distance { get; }
    }

    public abstract class Curve : GeometryObject
    {
        protected readonly XYZ p0, p1;

        protected Curve(XYZ start, XYZ end) { p0 = start; p1 = end; }

        public Reference Reference { get; internal set; }
        public bool IsBound => true;
        public abstract double Length { get; }

        public XYZ GetEndPoint(int index)
        {
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException(nameof(index));
            return index == 0 ? p0 : p1;
        }

        public double GetEndParameter(int index)
        {
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException(nameof(index));
            return index == 0 ? 0 : ParameterSpan;
        }

        public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? parameter * ParameterSpan : parameter);

        public bool IsInside(double parameter) => parameter >= -1e-9 && parameter <= ParameterSpan + 1e-9;

        public IntersectionResult Project(XYZ point)
        {
            double t = Math.Max(0, Math.Min(ParameterSpan, Nearest(point)));
            var q = At(t);
            return new IntersectionResult(q, t, q.DistanceTo(point));
        }

        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateTransformed(Transform transform);

        internal abstract double ParameterSpan { get; }
        internal abstract XYZ At(double t);
        internal abstract double Nearest(XYZ point);
        internal abstract Curve Reversed();
        internal abstract IEnumerable<XYZ> ExtremePoints();
    }

    public class Line : Curve
    {
        internal Line(XYZ start, XYZ end) : base(start, end) { }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < 0.00256)
                throw new ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2);
        }

        public XYZ Origin => p0;
        public XYZ Direction => (p1 - p0).Normalize();
        public override double Length => p0.DistanceTo(p1);

        public override IList<XYZ> Tessellate() => new List<XYZ> { p0, p1 };
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(p0), transform.OfPoint(p1)) { Reference = Reference };

        internal override double ParameterSpan => Length;
        internal override XYZ At(double t) => p0 + Direction * t;
        internal override double Nearest(XYZ point) => (point - p0).DotProduct(Direction);
        internal override Curve Reversed() => new Line(p1, p0);
        internal override IEnumerable<XYZ> ExtremePoints() => new[] { p0, p1 };
    }

    public class Arc : Curve
    {
        readonly XYZ xDir, yDir;
        readonly double sweep;

        internal Arc(XYZ center, double radius, XYZ xDirection, XYZ yDirection, double sweepAngle, XYZ start, XYZ end)
            : base(start, end)
        {
            Center = center; Radius = radius; xDir = xDirection; yDir = yDirection; sweep = sweepAngle;
        }

        internal Arc(XYZ center, double radius, XYZ xDirection, XYZ yDirection, double sweepAngle)
            : this(center, radius, xDirection, yDirection, sweepAngle,
                   center + xDirection * radius,
                   center + (xDirection * Math.Cos(sweepAngle) + yDirection * Math.Sin(sweepAngle)) * radius) { }

        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var a = pointOnArc - end0;
            var b = end1 - end0;
            var n = a.CrossProduct(b);
            double nn = n.DotProduct(n);
            if (nn < 1e-18 || a.GetLength() < 1e-9 || (end1 - pointOnArc).GetLength() < 1e-9)
                throw new ArgumentException("The points are collinear or coincident.");
            var c = end0 + (b.CrossProduct(n) * a.DotProduct(a) + n.CrossProduct(a) * b.DotProduct(b)) / (2 * nn);
            var normal = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize();
            var x = (end0 - c).Normalize();
            var y = normal.CrossProduct(x);
            var e = end1 - c;
            double ang = Math.Atan2(e.DotProduct(y), e.DotProduct(x));
            if (ang <= 0) ang += 2 * Math.PI;
            return new Arc(c, end0.DistanceTo(c), x, y, ang, end0, end1);
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection => xDir;
        public XYZ YDirection => yDir;
        public XYZ Normal => xDir.CrossProduct(yDir);
        public override double Length => Radius * sweep;

        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(2, (int)Math.Ceiling(sweep / (Math.PI / 36)));
            var pts = new List<XYZ> { p0 };
            for (int i = 1; i < n; i++) pts.Add(At(sweep * i / n));
            pts.Add(p1);
            return pts;
        }

        public override Curve CreateTransformed(Transform transform)
        {
            var x = transform.OfVector(xDir);
            return new Arc(transform.OfPoint(Center), Radius * x.GetLength(), x.Normalize(), transform.OfVector(yDir).Normalize(),
                sweep, transform.OfPoint(p0), transform.OfPoint(p1)) { Reference = Reference };
        }

        internal override double ParameterSpan => sweep;
        internal override XYZ At(double t) => Center + (xDir * Math.Cos(t) + yDir * Math.Sin(t)) * Radius;

        internal override double Nearest(XYZ point)
        {
            var v = point - Center;
            double a = Math.Atan2(v.DotProduct(yDir), v.DotProduct(xDir));
            if (a < 0) a += 2 * Math.PI;
            if (a <= sweep) return a;
            return point.DistanceTo(p0) <= point.DistanceTo(p1) ? 0 : sweep;
        }

        internal override Curve Reversed()
        {
            var x = (p1 - Center).Normalize();
            var n = -Normal;
            return new Arc(Center, Radius, x, n.CrossProduct(x), sweep, p1, p0);
        }

        internal override IEnumerable<XYZ> ExtremePoints()
        {
            yield return p0;
            yield return p1;
            var xs = new[] { xDir.X, xDir.Y, xDir.Z };
            var ys = new[] { yDir.X, yDir.Y, yDir.Z };
            for (int k = 0; k < 3; k++)
            {
                if (Math.Abs(xs[k]) + Math.Abs(ys[k]) < 1e-15) continue;
                double t = Math.Atan2(ys[k], xs[k]);
                for (int j = 0; j < 2; j++, t += Math.PI)
                {
                    double a = t % (2 * Math.PI);
                    if (a < 0) a += 2 * Math.PI;
                    if (a <= sweep) yield return At(a);
                }
            }
        }
    }
}
