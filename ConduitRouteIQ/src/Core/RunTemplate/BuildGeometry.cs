using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// A joint between two consecutive legs of the build path: either an elbow
    /// (the direction changes) or a coupling. Elbows are rebuilt only when the
    /// two legs' centerlines meet at a corner outward of both recorded ends;
    /// anything else is refused rather than reconstructed as an elbow the
    /// recorded run never contained.
    /// </summary>
    public struct BuildJoint
    {
        /// <summary>Leg index: joint between leg <paramref name="AfterSegment"/> and the next.</summary>
        public int AfterSegment;
        /// <summary>True for a real elbow (direction changes), false for a plain coupling.</summary>
        public bool IsElbow;
        /// <summary>
        /// True when the joint was recorded as a real internal source coupling;
        /// such a joint keeps its recorded ends and is never direct-connected.
        /// </summary>
        public bool HasSourceCoupling;

        /// <summary>
        /// HasSourceCoupling defaults to false. A coupling built with this overload is therefore
        /// direct-connected whenever its ends are within half an inch.
        /// </summary>
        public BuildJoint(int afterSegment, bool isElbow)
        {
            AfterSegment = afterSegment;
            IsElbow = isElbow;
            HasSourceCoupling = false;
        }

        public BuildJoint(int afterSegment, bool isElbow, bool hasSourceCoupling)
        {
            AfterSegment = afterSegment;
            IsElbow = isElbow;
            HasSourceCoupling = hasSourceCoupling;
        }
    }

    /// <summary>One leg of the build path: recorded start/end plus the post-join extension.</summary>
    public sealed class SegmentBuild
    {
        public int Index;
        public Vec3 BuildStart;       // recorded start, moved when a joint is built at the start
        public Vec3 BuildEnd;         // recorded end, moved when a joint is built at the end
        public bool StartExtended;    // the elbow joined this leg's recorded START
        public bool EndExtended;      // the elbow joined this leg's recorded END
        public double BuildLengthFeet;
    }

    /// <summary>One joint's resolved rule in the build path.</summary>
    public sealed class JointBuild
    {
        public int AfterSegment;
        public bool IsElbow;
        public bool Extended;         // shared elbow corner (exact recorded path)
        public bool DirectConnect;    // near-coincident coupling joined at the midpoint of the two ends
        public Vec3 RecordedCorner;   // the ideal recorded corner / closest-approach midpoint
        public double ExtendDistA;    // along-leg extension distance for leg A (feet)
        public double ExtendDistB;    // along-leg extension distance for leg B (feet)
        public Vec3 TargetA;          // where leg A's build end lands
        public Vec3 TargetB;          // where leg B's build start lands
    }

    /// <summary>
    /// Fail leaves Segments and Joints null, so read them only when Ok is true. Index is -1 for
    /// path-level failures.
    /// </summary>
    public sealed class BuildGeometryResult
    {
        public bool Ok = true;
        public string Code;
        public string Message;
        public int Index = -1;        // leg index the diagnostic belongs to (-1 = path-level)
        public SegmentBuild[] Segments;
        public JointBuild[] Joints;

        public static BuildGeometryResult Fail(string code, string message, int index)
        {
            return new BuildGeometryResult { Ok = false, Code = code, Message = message, Index = index };
        }
    }

    /// <summary>
    /// Turns recorded leg ends plus joint rules into buildable leg ends. Compute returns either
    /// every leg or the first failure, never a partial path.
    /// </summary>
    public static class RunBuildGeometry
    {
        // Diagnostic codes (readable strings, like the planner's).
        public const string CodeBadSegment     = "BUILD_BAD_SEGMENT";
        public const string CodeShortBuild     = "BUILD_SEGMENT_TOO_SHORT";
        public const string CodeDegenerateElbow = "BUILD_DEGENERATE_ELBOW";

        /// <summary>
        /// Tolerance (feet) for "the corner lies outward of both recorded ends
        /// along each leg's own axis". A parallel run offset to the side or a
        /// back-to-back pair fails this and is reported instead of built.
        /// </summary>
        public const double OutwardTolFeet = 0.00025;

        /// <summary>
        /// A true elbow's leg axes MEET: lines through the recorded ends along
        /// each leg's own axis intersect at a single corner, so their
        /// closest-approach miss is ~0. Outwardness alone is necessary but not
        /// sufficient; a skew pair misses by its offset, far past this limit.
        /// </summary>
        public const double SkewTolFeet = 0.02;

        /// <summary>
        /// Widest gap (half an inch) between two untagged coupling ends that is
        /// still joined as a direct connect; wider gaps keep their recorded ends.
        /// </summary>
        public const double CouplingDirectConnectMaxGapFeet = 0.5 / 12.0;

        /// <summary>
        /// Build the buildable path from the recorded centerline quantities.
        /// The returned path starts at the recorded run start and ends at the
        /// recorded run end; only the interior joints ever move.
        /// </summary>
        public static BuildGeometryResult Compute(IList<Vec3> plannedStart, IList<Vec3> plannedEnd,
                                                  IList<BuildJoint> joints, double minSegmentFeet)
        {
            // The count comes from plannedStart. A null or differently sized plannedEnd fails at
            // path level with index -1.
            int n = plannedStart?.Count ?? 0;
            if (n == 0 || plannedEnd == null || plannedEnd.Count != n)
                return BuildGeometryResult.Fail(CodeBadSegment, "No planned segments to build.", -1);

            var dir = new Vec3[n];
            var recLen = new double[n];
            var bs = new Vec3[n];
            var be = new Vec3[n];
            var startExt = new bool[n];
            var endExt = new bool[n];

            for (int i = 0; i < n; i++)
            {
                Vec3 d = plannedEnd[i] - plannedStart[i];
                recLen[i] = d.Length;
                // This is checked before the division below, because a zero-length leg has no
                // direction to keep.
                if (recLen[i] < 1e-9)
                    return BuildGeometryResult.Fail(CodeBadSegment,
                        "Segment " + (i + 1) + " has zero recorded length.", i);
                dir[i] = d * (1.0 / recLen[i]);
                // Build ends start at the recorded ends; only the joint handling below moves them.
                bs[i] = plannedStart[i];
                be[i] = plannedEnd[i];
            }

            // Null joints mean no joints, so every leg keeps its recorded ends. Joints apply in
            // list order, so a later joint naming the same leg overwrites an earlier joint's move.
            var jb = new JointBuild[joints?.Count ?? 0];
            for (int k = 0; k < jb.Length; k++)
            {
                BuildJoint bj = joints[k];
                int a = bj.AfterSegment;
                var jr = new JointBuild { AfterSegment = a, IsElbow = bj.IsElbow };
                // A joint needs a leg after it, so AfterSegment must lie in 0..n-2.
                bool haveNext = a >= 0 && (a + 1) < n;
                if (!haveNext)
                {
                    // Malformed join index — degrade to a zero-length coupling at
                    // the planner's corner rather than throwing deep in the build.
                    jr.TargetA = plannedEnd[a >= 0 && a < n ? a : 0];
                    jr.TargetB = jr.TargetA;
                    jb[k] = jr;
                    continue;
                }

                if (!bj.IsElbow)
                {
                    // ---- A coupling between two segments of one run. A recorded
                    // internal source coupling keeps its recorded ends; an untagged
                    // near-coincident pair is direct-connected at the midpoint of
                    // the two ends; anything wider keeps its recorded ends.
                    if (bj.HasSourceCoupling)
                    {
                        jr.DirectConnect = false;
                        jr.TargetA = plannedEnd[a];
                        jr.TargetB = plannedStart[a + 1];
                    }
                    else if (plannedEnd[a].DistanceTo(plannedStart[a + 1]) <= CouplingDirectConnectMaxGapFeet)
                    {
                        // Untagged near-coincident coupling: both legs meet at the
                        // midpoint of the recorded ends.
                        Vec3 mid = (plannedEnd[a] + plannedStart[a + 1]) * 0.5;
                        // Both legs move by half the gap; ends 0.3 in apart shift 0.15 in each.
                        // The length and direction checks below still apply to the moved legs.
                        be[a] = mid;
                        bs[a + 1] = mid;
                        jr.DirectConnect = true;
                        jr.TargetA = mid;
                        jr.TargetB = mid;
                    }
                    else
                    {
                        // A gap too wide to direct-connect: keep the recorded ends.
                        jr.DirectConnect = false;
                        jr.TargetA = plannedEnd[a];
                        jr.TargetB = plannedStart[a + 1];
                    }
                    jb[k] = jr;
                    continue;
                }

                // ---- The recorded corner: both legs' centerlines extended to meet.
                Vec3 corner;
                double skew;
                // Both lines run from the recorded starts along the unit directions computed
                // above.
                bool meets = RunGeometry.LineIntersect(plannedStart[a], dir[a], plannedStart[a + 1], dir[a + 1], out corner, out skew);
                // With no intersection, the corner falls back to the midpoint of the two recorded
                // ends, which is used for reporting only.
                jr.RecordedCorner = meets ? corner : (plannedEnd[a] + plannedStart[a + 1]) * 0.5;

                // eA and eB are signed distances from each leg's recorded start to the corner,
                // measured along that leg's own axis. Example: leg A is 10 ft long and the corner
                // sits 10.25 ft along it, so alongA = 0.25 ft. A corner 0.5 ft before leg B's
                // start gives eB = -0.5 and alongB = 0.5.
                double eA = meets ? (corner - plannedStart[a]).Dot(dir[a]) : 0.0;
                double eB = meets ? (corner - plannedStart[a + 1]).Dot(dir[a + 1]) : 0.0;
                double alongA = eA - recLen[a];          // > 0: the corner is past this leg's recorded END
                double alongB = -eB;                     // > 0: the corner is before the next leg's recorded START
                jr.ExtendDistA = alongA;
                jr.ExtendDistB = alongB;

                // The angle between the leg directions is surfaced in the failure
                // message so a refused joint reports why it is not an elbow.
                double angleDeg = RunRebuildVerify.AngleDeg(dir[a], dir[a + 1]);

                // An elbow is rebuilt only when the leg axes meet (within
                // SkewTolFeet) and the corner lies outward of both recorded ends;
                // otherwise the joint is refused rather than reconstructed.
                bool standardCorner = !meets ? false : skew <= SkewTolFeet;
                // The tolerance lets the corner sit up to 0.00025 ft (0.003 in) inside a recorded
                // end and still count as outward.
                bool outward = alongA >= -OutwardTolFeet && alongB >= -OutwardTolFeet;

                // Both tests must pass. Otherwise Compute returns at once with leg a as the index,
                // and later joints are never examined.
                if (standardCorner && outward)
                {
                    // Standard elbow: leg A extends to the corner, leg B starts there.
                    be[a] = corner;
                    // These flags record which leg ends were moved to the corner.
                    endExt[a] = true;
                    bs[a + 1] = corner;
                    startExt[a + 1] = true;
                    jr.Extended = true;
                    jr.TargetA = corner;
                    jr.TargetB = corner;
                    jb[k] = jr;
                    continue;
                }

                // No reconstructable elbow: refuse, reporting skew, angle and takeoffs.
                return BuildGeometryResult.Fail(CodeDegenerateElbow,
                    "Joint " + (k + 1) + " is not a reconstructable elbow: deflection " + angleDeg.ToString("0.##") +
                    "°, corner skew " + Inches(skew) + ", takeoff A/B " + Inches(alongA) + "/" + Inches(alongB) +
                    (meets ? "" : " (centerlines parallel)") +
                    (outward ? "" : " (corner not outward of a recorded end)") +
                    ". Re-record this run or exclude it.",
                    a);
            }

            // Assemble the legs; verify every build leg keeps its recorded
            // direction and clears the minimum buildable length.
            var segments = new SegmentBuild[n];
            // This pass runs after all joints, so the checks see the final moved ends.
            for (int i = 0; i < n; i++)
            {
                Vec3 bd = be[i] - bs[i];
                double len = bd.Length;
                // A joint can shorten a leg below the minimum even when its recorded length
                // cleared it.
                if (len < minSegmentFeet)
                    return BuildGeometryResult.Fail(CodeShortBuild,
                        "Segment " + (i + 1) + " build length " + Inches(len) + " is below the minimum buildable length " + Inches(minSegmentFeet) + ".", i);
                if (bd.Dot(dir[i]) <= 0) // never flip a recorded segment; never emit a zero part
                    return BuildGeometryResult.Fail(CodeBadSegment,
                        "Segment " + (i + 1) + " build endpoints reversed its recorded direction.", i);
                segments[i] = new SegmentBuild
                {
                    Index = i, BuildStart = bs[i], BuildEnd = be[i],
                    StartExtended = startExt[i], EndExtended = endExt[i], BuildLengthFeet = len
                };
            }
            return new BuildGeometryResult { Ok = true, Segments = segments, Joints = jb };
        }

        /// <summary>
        /// Directional validation: true when the actual built vector runs
        /// OPPOSITE its planned direction (negative dot product). A degenerate
        /// (~zero-length) actual is also reported as reversed rather than
        /// silently passing.
        /// </summary>
        public static bool IsReversed(Vec3 plannedDir, Vec3 actualStart, Vec3 actualEnd, double tolFeet = 1e-9)
        {
            // A zero or near-zero actual vector counts as reversed. A perpendicular actual (dot
            // exactly 0) is not reversed here, whereas Compute's leg check refuses it.
            Vec3 a = actualEnd - actualStart;
            if (a.Length < tolFeet) return true;
            return plannedDir.Dot(a) < 0.0;
        }

        /// <summary>
        /// Example: 0.0208333 ft prints as "0.25 in", with up to four decimals.
        /// </summary>
        private static string Inches(double feet) => (feet * 12.0).ToString("0.####") + " in";
    }
}
