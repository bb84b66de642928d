using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.UI
{
    /// <summary>The panels the LengthIQ dialog lists, and each panel's circuit numbers.</summary>
    public sealed class LengthIQPanelData
    {
        public List<string> PanelNames = new List<string>();
        /// <summary>
        /// Panel names are matched ignoring case under the current culture, so "LP-1" and "lp-1"
        /// share one circuit list.
        /// </summary>
        public Dictionary<string, List<string>> CircuitsByPanel =
            new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
    }
}
