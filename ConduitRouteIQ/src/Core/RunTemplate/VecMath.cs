using System;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Small vector helpers shared by the Run Template pure-C# extraction and placement code.
    /// </summary>
    public static class VecMath
    {
        public static Vec3 UnitZ => new Vec3(0, 0, 1);
        public static Vec3 UnitX => new Vec3(1, 0, 0);
        public static Vec3 UnitY => new Vec3(0, 1, 0);

        public static Vec3 Cross(Vec3 a, Vec3 b)
            => new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>Angle between two vectors in degrees (0..180).</summary>
        public static double AngleDeg(Vec3 a, Vec3 b)
        {
            Vec3 ua = a.Normalized();
            Vec3 ub = b.Normalized();
            // Zero-length input returns 0 instead of the NaN a normalized zero vector would give,
            // so a degenerate direction counts as aligned.
            if (ua.IsAlmostZero() || ub.IsAlmostZero()) return 0;
            double d = ua.Dot(ub);
            // Rounding can push the dot product of two unit vectors just past ±1, where Math.Acos
            // returns NaN.
            if (d > 1d) d = 1d;
            if (d < -1d) d = -1d;
            return Math.Acos(d) * 180.0 / Math.PI;
        }

        /// <summary>Rotate a direction vector about the world Z axis by degrees.</summary>
        public static Vec3 RotateAboutZ(Vec3 v, double degrees)
        {
            double r = degrees * Math.PI / 180.0;
            double c = Math.Cos(r), s = Math.Sin(r);
            return new Vec3(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
        }

        /// <summary>Classify a direction as horizontal / vertical / sloped.</summary>
        public static SegmentOrientation Classify(Vec3 dir)
        {
            Vec3 u = dir.Normalized();
            // A zero direction is reported as Horizontal rather than failing.
            if (u.IsAlmostZero()) return SegmentOrientation.Horizontal;
            double angToUp = AngleDeg(u, UnitZ);
            // Straight down (angle near 180) counts as vertical too.
            if (angToUp <= RunTemplateTolerances.OrientationAngleDeg || angToUp >= 180d - RunTemplateTolerances.OrientationAngleDeg) return SegmentOrientation.Vertical;
            if (Math.Abs(90d - angToUp) <= RunTemplateTolerances.OrientationAngleDeg) return SegmentOrientation.Horizontal;
            return SegmentOrientation.Sloped;
        }

        public static bool AlmostEqual(Vec3 a, Vec3 b) => a.DistanceTo(b) <= RunTemplateTolerances.PointFeet;
    }
}
