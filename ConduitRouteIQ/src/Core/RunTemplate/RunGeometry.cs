using ConduitRouteIQ.Core.ZoneRouting;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// The run's centerline from the per-segment quantities. Each consecutive
    /// pair of straight segments shares one point: where their centerlines
    /// intersect. That point lies on both centerlines, so it is independent of
    /// the coupling gap or offsets.
    /// </summary>
    public static class RunGeometry
    {
        /// <summary>
        /// Build the full centerline (segment_count+1 points) from per-segment
        /// Start/End and unit Direction, in the template's own coordinates.
        /// inter[0] = Start0, inter[N] = End(N-1); each interior junction is the
        /// nearest point between segment i-1 and segment i.
        /// </summary>
        public static Vec3[] Centerline(IList<Vec3> segStart, IList<Vec3> segEnd, IList<Vec3> segDir)
        {
            // At least one segment is required: with none, segStart[0] throws. The three lists are
            // read index-aligned.
            int n = segStart.Count;
            var c = new Vec3[n + 1];
            c[0] = segStart[0];
            c[n] = segEnd[n - 1];
            for (int i = 1; i < n; i++)
            {
                Vec3 isect;
                // Junctions use each segment's start and direction, not its end, so recorded end
                // points only matter at the run's final point.
                if (LineIntersect(segStart[i - 1], segDir[i - 1], segStart[i], segDir[i], out isect))
                    c[i] = isect;
                else
                    c[i] = (segEnd[i - 1] + segStart[i]) * 0.5; // near-parallel pair: midpoint
            }
            return c;
        }

        /// <summary>Closest-approach midpoint of two 3-D lines; false on (near) parallel.</summary>
        public static bool LineIntersect(Vec3 p, Vec3 u, Vec3 q, Vec3 v, out Vec3 pt)
        {
            return LineIntersect(p, u, q, v, out pt, out _);
        }

        /// <summary>
        /// Closest-approach midpoint of two 3-D lines, additionally reporting the
        /// SKEW DISTANCE — the miss between the lines at that closest approach
        /// (0 when the lines genuinely intersect). false on (near) parallel.
        /// </summary>
        public static bool LineIntersect(Vec3 p, Vec3 u, Vec3 q, Vec3 v, out Vec3 pt, out double skewDist)
        {
            // On a parallel pair, false is returned with pt = p and skewDist = MaxValue.
            pt = p;
            skewDist = double.MaxValue;
            double uu = u.Dot(u), uv = u.Dot(v), vv = v.Dot(v);
            Vec3 w0 = p - q;
            double u0 = u.Dot(w0), v0 = v.Dot(w0);
            double den = uu * vv - uv * uv;
            // den equals |u×v|². For unit directions that is sin²θ, so pairs less than about 1e-6
            // rad apart count as parallel. The threshold is absolute, so longer vectors shift it.
            if (System.Math.Abs(den) < 1e-12) return false;
            // t and s are the parameters of the closest points along u from p and along v from q.
            double t = (uv * v0 - vv * u0) / den;
            double s = (uu * v0 - uv * u0) / den;
            Vec3 pa = p + u * t, pb = q + v * s;
            skewDist = pa.DistanceTo(pb);
            pt = (pa + pb) * 0.5;
            return true;
        }
    }
}
