namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>
    /// Geometry / engineering constraints that shape a zone route (see <see cref="ZoneRouteSolver"/>).
    /// </summary>
    public sealed class ZoneRouteConstraints
    {
        /// <summary>Minimum leg length before/after a bend so the bend has a tangent to sit on.</summary>
        public double MinStraightLengthFeet = 0.5;

        /// <summary>Bend radius (feet). Also drives the minimum straight tangent at each apex.</summary>
        public double BendRadiusFeet = 0.5;

        /// <summary>Conduit outside diameter (feet). Default = 1" / 12 inch.</summary>
        public double ConduitDiameterFeet = 1.0 / 12.0;

        /// <summary>Maximum allowed deflection angle at an interior bend (degrees).</summary>
        public double MaxBendAngleDeg = 90.0;

        /// <summary>Deflection angle (degrees) below which two legs are treated as collinear (no bend).</summary>
        public double StraightThresholdDeg = 1.0;

        /// <summary>Maximum allowed change in Z between consecutive vertices (feet).</summary>
        public double MaxVerticalTransitionFeet = 12.0;

        /// <summary>Inset from zone walls (both XY and Z) used when placing entry/transit points inside a zone (feet).</summary>
        public double InteriorMarginFeet = 1.0 / 12.0;

        /// <summary>Two consecutive polyline vertices closer than this are treated as coincident and collapsed (feet).</summary>
        public double CoincidentToleranceFeet = 0.0001;

        /// <summary>
        /// Returns a new instance on every call, so a caller can change its copy without affecting
        /// other callers. Each field keeps the default set where it is declared, such as a 0.5 ft
        /// bend radius and a 90° maximum bend.
        /// </summary>
        public static ZoneRouteConstraints Default() => new ZoneRouteConstraints();
    }
}
