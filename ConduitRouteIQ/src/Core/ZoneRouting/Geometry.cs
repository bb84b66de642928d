using System;

namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>
    /// Axis-aligned 3D box (feet) with min/max corners. No Revit dependencies — pure routing core.
    /// </summary>
    public struct AxisAlignedBox
    {
        public readonly Vec3 Min;
        public readonly Vec3 Max;

        public AxisAlignedBox(Vec3 min, Vec3 max)
        {
            Min = min;
            Max = max;
        }

        public Vec3 Center => new Vec3((Min.X + Max.X) * 0.5, (Min.Y + Max.Y) * 0.5, (Min.Z + Max.Z) * 0.5);

        public double SizeX => Max.X - Min.X;
        public double SizeY => Max.Y - Min.Y;
        public double SizeZ => Max.Z - Min.Z;

        /// <summary>
        /// All three extents must exceed tol, so a flat box with SizeZ 0 is degenerate.
        /// </summary>
        public bool IsNonDegenerate(double tol = 1e-9) => SizeX > tol && SizeY > tol && SizeZ > tol;

        /// <summary>True if p is inside or on the boundary (within tol).</summary>
        public bool Contains(Vec3 p, double margin = 0.0, double tol = 1e-9)
        {
            // margin insets each face and tol widens it, so with margin 0 a point exactly on a
            // face still counts as inside.
            return p.X >= Min.X + margin - tol && p.X <= Max.X - margin + tol
                && p.Y >= Min.Y + margin - tol && p.Y <= Max.Y - margin + tol
                && p.Z >= Min.Z + margin - tol && p.Z <= Max.Z - margin + tol;
        }

        /// <summary>
        /// The closest point to p that lies inside the box, optionally shrunk inward by margin per axis.
        /// If margin exceeds half the extent on an axis, that axis cannot be clamped to a valid interior
        /// band (min+margin &gt; max−margin) and falls back to the axis MIDPOINT.
        /// </summary>
        public Vec3 ClosestInteriorPoint(Vec3 p, double margin = 0.0)
        {
            return new Vec3(
                ClampAxis(p.X, Min.X, Max.X, margin),
                ClampAxis(p.Y, Min.Y, Max.Y, margin),
                ClampAxis(p.Z, Min.Z, Max.Z, margin));
        }

        private static double ClampAxis(double v, double lo, double hi, double margin)
        {
            // a and b bound the inset band. With lo 0, hi 10 and margin 2 the band is [2,8], so v
            // 9 clamps to 8.
            double a = lo + margin, b = hi - margin;
            if (a > b) return (lo + hi) * 0.5; // margin too large for this axis -> axis midpoint
            if (v < a) return a;
            if (v > b) return b;
            return v;
        }

        /// <summary>Segment vs box intersection (slab method). True if the closed segment [a,b] touches the box.</summary>
        public bool IntersectsSegment(Vec3 a, Vec3 b, double tol = 1e-9)
        {
            Vec3 d = b - a;
            // t runs from a (0) to b (1). Each slab narrows [tmin,tmax], and the segment misses
            // once the interval is empty.
            double tmin = 0.0, tmax = 1.0;
            if (!SlabClip(a.X, d.X, Min.X, Max.X, tol, ref tmin, ref tmax)) return false;
            if (!SlabClip(a.Y, d.Y, Min.Y, Max.Y, tol, ref tmin, ref tmax)) return false;
            if (!SlabClip(a.Z, d.Z, Min.Z, Max.Z, tol, ref tmin, ref tmax)) return false;
            return tmax >= tmin - tol;
        }

        private static bool SlabClip(double origin, double dir, double lo, double hi, double tol,
                                     ref double tmin, ref double tmax)
        {
            // Near-zero dir is treated as parallel so we never divide by almost nothing.
            if (Math.Abs(dir) < tol)
            {
                // Segment parallel to slab: must lie between planes.
                return origin >= lo - tol && origin <= hi + tol;
            }
            double inv = 1.0 / dir;
            double t1 = (lo - origin) * inv;
            double t2 = (hi - origin) * inv;
            // Swap so t1 is entry and t2 exit whatever the sign of dir. Example: origin 5, dir
            // -10, slab [0,2] gives t1 0.5 and t2 0.3 before the swap.
            if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; }
            if (t1 > tmin) tmin = t1;
            if (t2 < tmax) tmax = t2;
            return tmax >= tmin - tol;
        }
    }
}
