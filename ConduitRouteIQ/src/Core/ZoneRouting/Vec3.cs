using System;

namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>
    /// Minimal immutable 3D vector for the zone-routing core (feet, Revit internal units).
    /// No Revit dependencies — this type must stay pure .NET so routing logic is testable
    /// without a Revit session. Host converts to/from Autodesk.Revit.DB.XYZ at the boundary.
    /// </summary>
    public struct Vec3 : IEquatable<Vec3>
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vec3 Zero => new Vec3(0, 0, 0);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.X * s, a.Y * s, a.Z * s);

        public double Dot(Vec3 o) => X * o.X + Y * o.Y + Z * o.Z;

        public double LengthSquared => X * X + Y * Y + Z * Z;

        public double Length => Math.Sqrt(LengthSquared);

        public double DistanceTo(Vec3 o) => (this - o).Length;

        /// <summary>Unit vector; Zero if this is zero length (or near-zero, tol).</summary>
        public Vec3 Normalized(double tol = 1e-9)
        {
            double len = Length;
            // Below tol this returns Zero instead of dividing, so callers may receive a non-unit
            // result.
            if (len < tol) return Zero;
            return new Vec3(X / len, Y / len, Z / len);
        }

        /// <summary>
        /// Comparing squared length with tol squared gives the same threshold as Length &lt; tol
        /// without a sqrt.
        /// </summary>
        public bool IsAlmostZero(double tol = 1e-9) => LengthSquared < tol * tol;

        public bool AlmostEquals(Vec3 o, double tol = 1e-9)
        {
            // This is a per-axis test, not Euclidean distance, so points up to tol times sqrt(3)
            // apart diagonally still match.
            return Math.Abs(X - o.X) <= tol && Math.Abs(Y - o.Y) <= tol && Math.Abs(Z - o.Z) <= tol;
        }

        /// <summary>
        /// Exact comparison. Computed points should use AlmostEquals. A NaN component never equals
        /// itself here.
        /// </summary>
        public bool Equals(Vec3 other) => X == other.X && Y == other.Y && Z == other.Z;

        public override bool Equals(object obj) => obj is Vec3 && Equals((Vec3)obj);

        public override int GetHashCode()
        {
            unchecked
            {
                int h = X.GetHashCode();
                h = (h * 397) ^ Y.GetHashCode();
                h = (h * 397) ^ Z.GetHashCode();
                return h;
            }
        }

        /// <summary>
        /// Shows up to four decimals with trailing zeros dropped. The interpolation uses the
        /// current culture, so output is for display only.
        /// </summary>
        public override string ToString() => $"({X:0.####}, {Y:0.####}, {Z:0.####})";
    }
}
