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

        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ o) => (this - o).GetLength();

        /// <summary>The unit vector; a zero vector stays zero.</summary>
        public XYZ Normalize()
        {
            double len = GetLength();
            return len < Tolerance ? new XYZ(0, 0, 0) : this / len;
        }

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

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public static XYZ operator *(double f, XYZ a) => a * f;
        public static XYZ operator /(XYZ a, double f) => new XYZ(a.X / f, a.Y / f, a.Z / f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    /// <summary>A rigid placement: origin plus three basis vectors.</summary>
    public partial class Transform : IModelState
    {
        private Transform() { }

        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public bool IsIdentity =>
            Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX) &&
            BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    }

    public partial class BoundingBoxXYZ : IModelState
    {
        public BoundingBoxXYZ() { Min = XYZ.Zero; Max = XYZ.Zero; Transform = Transform.Identity; }
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        /// <summary>Places Min/Max in the model (identity for element boxes).</summary>
        public Transform Transform { get; set; }
    }

    public abstract partial class GeometryObject
    {
    }

    public abstract partial class Curve : GeometryObject
    {
        public abstract double Length { get; }
        public abstract XYZ GetEndPoint(int index);
        /// <summary>A point along the curve; normalized: 0..1 from start to end, else a raw parameter.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);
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
        public XYZ Point => _point;
        /// <summary>Rotation about Z in radians (kept for the model file).</summary>
        internal double Rotation;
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
