using System;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Tolerances for serializing a recorded conduit path into an origin-normalised
    /// <see cref="ConduitRunTemplate"/> and for deciding whether a generated stretch is
    /// a real run or a Revit placeholder / micro segment.
    /// </summary>
    public static class RunTemplateTolerances
    {
        /// <summary>General geometric point tolerance in feet.</summary>
        public const double PointFeet = 0.00025;
        /// <summary>
        /// Lets callers compare squared distances without a square root: 0.00025 squared is 6.25e-8
        /// square feet.
        /// </summary>
        public const double PointFeetSquared = PointFeet * PointFeet;

        /// <summary>Revit's internal short-curve threshold (≈ 1 mm).  Never ship a generator that
        /// creates curves shorter than this without handling the exception.</summary>
        public const double RevitShortCurveFeet = 0.00256026;

        /// <summary>
        /// MINIMUM SEGMENT TOLERANCE: skip any segment (or placeholder) whose length is
        /// shorter than this value; log the skip rather than placing a conduit.
        /// Zero-length conduit segments throw HOST\RI009A ("Failed to create tool.").
        /// This threshold is set to Revit's own minimum-curve threshold so nothing smaller
        /// than 1 mm is ever attempted.
        /// </summary>
        public const double MinSegmentFeet = RevitShortCurveFeet;

        /// <summary>
        /// GENERATED ROUTE TOLERANCE: any generated stretch shorter than this cannot be a
        /// real authored run — it is a Revit placeholder or connector micro-segment (e.g.
        /// a 0.0001 ft vertical riser Revit inserts at a slope transition).  Realising one
        /// produces a zero-length conduit and fails with HOST\RI009A.  Both the serializer
        /// (dropping vertical placeholders) and the realisation gate (hard-fail safeguard)
        /// use this so the two never disagree.  1/24 ft ≈ 0.5 in — far below any real
        /// conduit run in a design drawing.
        /// </summary>
        public const double GeneratedMinSegmentFeet = 1.0 / 24.0;

        /// <summary>
        /// The 90 deg elbow and the 0.1 deg band together set both the snap band (89.9 to 90.1) and
        /// the exceed limit (above 90.1).
        /// </summary>
        public const double StandardElbowDeg = 90.0;
        public const double BendAngleToleranceDeg = 0.1;
        public const double DirectionDotEpsilon = 1e-4;
        public const double StraightAngleDeg = 1.0;

        /// <summary>
        /// Orientation checks share the 1 deg straight threshold, so changing StraightAngleDeg
        /// moves both.
        /// </summary>
        public const double OrientationAngleDeg = StraightAngleDeg;

        /// <summary>Max distance in feet for connector pairing (1/48 ft = 0.25 in).</summary>
        public const double ConnectSearchFeet = 1.0 / 48.0;

        /// <summary>True when a segment-to-segment deflection exceeds a standard 90 deg elbow.</summary>
        public static bool BendExceedsStandardElbow(double deflectionDeg) =>
            deflectionDeg > StandardElbowDeg + BendAngleToleranceDeg;

        /// <summary>
        /// If a bend angle is within the tolerance band of a standard 90 deg elbow,
        /// snap it to exactly 90 deg; otherwise return it unchanged.
        /// </summary>
        public static double NormalizeBendToStandard(double deflectionDeg)
        {
            // The band is inclusive. 89.9 and 90.1 snap to 90, 90.05 becomes 90, and 89.85 is
            // returned as is. A value that snaps never counts as exceeding an elbow, because that
            // test needs more than 90.1.
            if (Math.Abs(deflectionDeg - StandardElbowDeg) <= BendAngleToleranceDeg)
                return StandardElbowDeg;
            return deflectionDeg;
        }
    }
}
