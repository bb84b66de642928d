/*
 * Carries figures from a routing refresh: parameter name, nullable counts and timings, a cache
 * status text, and per-category and per-reason tallies. Nullable fields let an unset figure be
 * told apart from zero.
 */
using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.UI
{
    public sealed class RoutingRefreshDiagnostics
    {
        public string ParameterName { get; set; }

        public int? PanelsFound { get; set; }

        public int? CategoriesScanned { get; set; }

        public int? VisibleDevicesScanned { get; set; }

        public int? CategoriesWithParameter { get; set; }

        public int? DevicesWithParameter { get; set; }

        public int? MatchingDevices { get; set; }

        public int? SkippedDevices { get; set; }

        public string CacheStatus { get; set; }

        public TimeSpan? CacheBuildTime { get; set; }

        public TimeSpan? RefreshDuration { get; set; }

        public int? NativeParameterDeviceCount { get; set; }

        public int? SharedParameterDeviceCount { get; set; }

        /// <summary>
        /// A list of name/count pairs keeps entry order and allows a name to repeat.
        /// </summary>
        public IList<KeyValuePair<string, int>> CategoryMatchCounts { get; set; }

        public IList<KeyValuePair<string, int>> SkippedReasonCounts { get; set; }
    }
}
