/*
 * Picks one value from two captured source values. It skips when neither is populated and uses the
 * populated one when only one is. When both are populated, it uses the first if the two agree
 * within a tolerance and reports a conflict if they differ.
 */
namespace ConduitRouteIQ.Core.ParamTransfer
{
    public sealed class SourceResolutionResult
    {
        public SourceResolution Kind { get; private set; }
        public CapturedValue Value { get; private set; }

        private SourceResolutionResult(SourceResolution kind, CapturedValue value)
        {
            Kind = kind; Value = value;
        }

        public static SourceResolutionResult Skip() { return new SourceResolutionResult(SourceResolution.Skip, null); }
        public static SourceResolutionResult Use(CapturedValue v) { return new SourceResolutionResult(SourceResolution.UseValue, v); }
        public static SourceResolutionResult Conflict() { return new SourceResolutionResult(SourceResolution.Conflict, null); }
    }

    public static class ValueResolver
    {
        /// <summary>
        /// The default tolerance passed to CapturedValue.ValueEquals.
        /// </summary>
        public const double DefaultDoubleEpsilon = 1e-9;

        public static SourceResolutionResult Resolve(CapturedValue c1, CapturedValue c2)
        {
            return Resolve(c1, c2, DefaultDoubleEpsilon);
        }

        public static SourceResolutionResult Resolve(CapturedValue c1, CapturedValue c2, double doubleEps)
        {
            // A null capture counts as unpopulated.
            bool p1 = c1 != null && c1.Populated;
            bool p2 = c2 != null && c2.Populated;

            if (!p1 && !p2) return SourceResolutionResult.Skip();
            if (p1 && !p2) return SourceResolutionResult.Use(c1);
            if (!p1 && p2) return SourceResolutionResult.Use(c2);

            // When the two values agree, c1 is returned, so the first capture is the one used.
            if (c1.ValueEquals(c2, doubleEps)) return SourceResolutionResult.Use(c1);
            return SourceResolutionResult.Conflict();
        }
    }
}
