// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>A point or vector in feet. Immutable, as in Revit.</summary>
    public partial class XYZ
    {
        private const double Tolerance = 1e-9;

        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public XYZ Divide(double f) => new XYZ(X / f, Y / f, Z / f);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();

        /// <summary>The unit vector; a zero vector stays zero.</summary>
        public XYZ Normalize()
        {
            double len = GetLength();
            return len < Tolerance ? new XYZ(0, 0, 0) : Divide(len);
        }

        public bool IsZeroLength() => GetLength() < Tolerance;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1.0) < Tolerance;

        /// <summary>The angle to another vector, 0..pi.</summary>
        public double AngleTo(XYZ o)
        {
            double d = GetLength() * o.GetLength();
            if (d < Tolerance) return 0;
            double c = Math.Max(-1.0, Math.Min(1.0, DotProduct(o) / d));
            return Math.Acos(c);
        }

        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, Tolerance);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) =>
            Math.Abs(X - o.X) <= tolerance && Math.Abs(Y - o.Y) <= tolerance && Math.Abs(Z - o.Z) <= tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    /// <summary>A rigid placement: origin plus three basis vectors.</summary>
    public partial class Transform : IModelState
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        private Transform() { }

        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };

        public static Transform CreateTranslation(XYZ offset)
        {
            var t = Identity; t.Origin = offset; return t;
        }

        /// <summary>Rotation by <paramref name="angle"/> radians about <paramref name="axis"/> through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Func<XYZ, XYZ> rot = v => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            var t = new Transform { BasisX = rot(XYZ.BasisX), BasisY = rot(XYZ.BasisY), BasisZ = rot(XYZ.BasisZ) };
            t.Origin = point - rot(point);
            return t;
        }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public bool IsIdentity =>
            Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX) &&
            BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        /// <summary>This transform applied after <paramref name="right"/> (this * right).</summary>
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ),
        };

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        /// <summary>The inverse of a rigid transform (orthonormal basis).</summary>
        public Transform Inverse
        {
            get
            {
                // rows of the rotation become columns
                var bx = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
                var by = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
                var bz = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var inv = new Transform { BasisX = bx, BasisY = by, BasisZ = bz, Origin = XYZ.Zero };
                inv.Origin = inv.OfVector(Origin).Negate();
                return inv;
            }
        }
    }

    public partial class BoundingBoxXYZ : IModelState
    {
        public BoundingBoxXYZ() { Min = XYZ.Zero; Max = XYZ.Zero; Transform = Transform.Identity; Enabled = true; }
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; }
        public bool Enabled { get; set; }
    }

    public abstract partial class GeometryObject
    {
    }

    public abstract partial class Curve : GeometryObject
    {
        public abstract double Length { get; }
        public bool IsBound => true;
        public abstract XYZ GetEndPoint(int index);
        /// <summary>A point along the curve; normalized: 0..1 from start to end, else a raw parameter.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateTransformed(Transform transform);
    }

    /// <summary>A bound straight segment.</summary>
    public partial class Line : Curve
    {
        private readonly XYZ _start, _end;

        private Line(XYZ start, XYZ end) { _start = start; _end = end; }

        /// <summary>Throws as Revit does when the two points are (almost) the same.</summary>
        public static Line CreateBound(XYZ start, XYZ end)
        {
            if (start.DistanceTo(end) < 1.0 / 256.0)   // below the short-curve tolerance
                throw new ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line(start, end);
        }

        public override double Length => _start.DistanceTo(_end);
        public XYZ Direction => (_end - _start).Normalize();
        public XYZ Origin => _start;
        public override XYZ GetEndPoint(int index)
        {
            if (index == 0) return _start;
            if (index == 1) return _end;
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double t = normalized ? parameter : parameter / Length;
            return _start + (_end - _start) * t;
        }

        public override Curve CreateTransformed(Transform transform) =>
            new Line(transform.OfPoint(_start), transform.OfPoint(_end));
    }

    public abstract partial class Location : IModelState
    {
        /// <summary>The element placed by this location (changing it needs an open transaction).</summary>
        internal Element Owner;
    }

    public partial class LocationPoint : Location
    {
        private XYZ _point;
        internal LocationPoint(XYZ point, double rotation) { _point = point; Rotation = rotation; }
        public XYZ Point
        {
            get => _point;
            set { Owner?.Document?.EnsureModifiable(); _point = value; }
        }
        /// <summary>Rotation about Z in radians.</summary>
        public double Rotation { get; internal set; }
    }

    public partial class LocationCurve : Location
    {
        private Curve _curve;
        internal LocationCurve(Curve curve) { _curve = curve; }
        public Curve Curve
        {
            get => _curve;
            set { Owner?.Document?.EnsureModifiable(); _curve = value; }
        }
    }
}
