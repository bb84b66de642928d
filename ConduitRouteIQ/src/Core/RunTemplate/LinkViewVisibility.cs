/*
 * Tests whether a box from a linked model falls inside a host view's plan crop and vertical clip
 * range once a RigidTransform moves it into host coordinates. IsInHostRegion first builds a
 * host-space box with TransformedAabb. It then checks that box against the crop with OverlapsXY
 * and against the Z clip with an interval test. A region with neither flag set, such as one from
 * Unbounded, accepts every box.
 */
using System;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Min and Max are stored exactly as given. The overlap and clip tests take the min and max of
    /// each axis, so a box with swapped corners is still tested correctly there.
    /// </summary>
    public struct Aabb
    {
        public readonly Vec3 Min;
        public readonly Vec3 Max;

        public Aabb(Vec3 min, Vec3 max)
        {
            Min = min;
            Max = max;
        }
    }

    /// <summary>The host view's crop box (plan) and optional vertical clip range.</summary>
    public sealed class HostViewRegion
    {
        /// <summary>
        /// HasCrop and HasClipZ control whether Crop and the ClipZ pair are used at all. When a
        /// flag is false, the matching values are ignored.
        /// </summary>
        public bool HasCrop;
        public Aabb Crop;
        public bool HasClipZ;
        public double ClipZMin;
        public double ClipZMax;

        /// <summary>
        /// Default field values leave both flags false, so IsInHostRegion accepts any box against
        /// this region.
        /// </summary>
        public static HostViewRegion Unbounded()
        {
            return new HostViewRegion();
        }
    }

    public static class LinkViewVisibility
    {
        /// <summary>
        /// True when a linked element's box, moved into host coordinates, overlaps the host
        /// view's crop in plan and its vertical clip range.
        /// </summary>
        public static bool IsInHostRegion(Aabb linkBox, RigidTransform toHost, HostViewRegion region)
        {
            Aabb box = TransformedAabb(linkBox, toHost);
            // A null region accepts the box in the same way as Unbounded.
            if (region == null) return true;
            if (region.HasCrop && !OverlapsXY(box, region.Crop)) return false;
            if (region.HasClipZ)
            {
                double zMin = Math.Min(box.Min.Z, box.Max.Z);
                double zMax = Math.Max(box.Min.Z, box.Max.Z);
                // Touching counts as inside. A box spanning Z 10 to 12 passes a clip of 12 to 20,
                // because 12 is not above 12.
                if (zMax < region.ClipZMin || zMin > region.ClipZMax) return false;
            }
            return true;
        }

        /// <summary>Axis-aligned box around the eight transformed corners of a box.</summary>
        public static Aabb TransformedAabb(Aabb linkBox, RigidTransform toHost)
        {
            Vec3 lo = linkBox.Min;
            Vec3 hi = linkBox.Max;
            // All eight corners are transformed because a rotation can move any of them to an
            // extreme. Transforming only Min and Max would give a box that is too small once the
            // link is rotated.
            var corners = new Vec3[8];
            corners[0] = new Vec3(lo.X, lo.Y, lo.Z);
            corners[1] = new Vec3(hi.X, lo.Y, lo.Z);
            corners[2] = new Vec3(lo.X, hi.Y, lo.Z);
            corners[3] = new Vec3(hi.X, hi.Y, lo.Z);
            corners[4] = new Vec3(lo.X, lo.Y, hi.Z);
            corners[5] = new Vec3(hi.X, lo.Y, hi.Z);
            corners[6] = new Vec3(lo.X, hi.Y, hi.Z);
            corners[7] = new Vec3(hi.X, hi.Y, hi.Z);

            // Starting from the extreme double values lets the first transformed corner set every
            // bound.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (Vec3 corner in corners)
            {
                Vec3 p = toHost.OfPoint(corner);
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
                if (p.Z < minZ) minZ = p.Z;
                if (p.Z > maxZ) maxZ = p.Z;
            }
            return new Aabb(new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ));
        }

        private static bool OverlapsXY(Aabb a, Aabb b)
        {
            double aMinX = Math.Min(a.Min.X, a.Max.X);
            double aMaxX = Math.Max(a.Min.X, a.Max.X);
            double aMinY = Math.Min(a.Min.Y, a.Max.Y);
            double aMaxY = Math.Max(a.Min.Y, a.Max.Y);
            double bMinX = Math.Min(b.Min.X, b.Max.X);
            double bMaxX = Math.Max(b.Min.X, b.Max.X);
            double bMinY = Math.Min(b.Min.Y, b.Max.Y);
            double bMaxY = Math.Max(b.Min.Y, b.Max.Y);
            // This is a closed-interval test, so two boxes that share only an edge count as
            // overlapping.
            return aMinX <= bMaxX && aMaxX >= bMinX && aMinY <= bMaxY && aMaxY >= bMinY;
        }
    }
}
