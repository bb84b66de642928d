/*
 * Settings for BendPullAnalyzer; Default() returns a fresh 360° profile with an empty code edition
 * on each call, so changing it affects no other caller.
 */
namespace ConduitRouteIQ.Core.RunTemplate
{
    public sealed class BendPullProfile
    {
        public static BendPullProfile Default()
        {
            return new BendPullProfile();
        }

        public string Name = "360° accumulated-bend advisory (default)";

        public double MaxAccumulatedDegrees = 360.0;

        public string CodeEdition = "";
    }
}
