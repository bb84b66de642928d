/*
 * Holds the session state of the advanced tools (fit, bank, advisory, field layout and compare) as
 * public mutable fields, with one field per tool typed to that tool's result. BuildFitRequest
 * turns the fit fields into a FitRequest, and AdvisoryProfile turns the advisory fields into a
 * BendPullProfile. Both build a new object on every call from whatever the fields hold at that
 * moment.
 */
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>Session UI state for the advanced tools.</summary>
    public sealed class AdaptiveToolsState
    {
        public int ActiveTab = 0;
        public int ActiveToolTab = 0;

        // ---- Fit ----
        public Vec3 FitStart = Vec3.Zero;
        public Vec3 FitEnd = Vec3.Zero;
        public bool FitAutoStretch = true;
        /// <summary>
        /// Both are sets, so each segment index appears at most once in the stretch and locked
        /// lists of a built request.
        /// </summary>
        public HashSet<int> FitStretch = new HashSet<int>();
        public HashSet<int> FitLocked = new HashSet<int>();

        // ---- Apply transform overrides ----
        public string TargetTemplateId;
        public bool HasFitStart;
        public bool HasFitEnd;
        public bool FitStartIsConnector;
        public bool FitEndIsConnector;
        /// <summary>
        /// Connector diameters are held in feet, while FitOverrideDiaInches holds inches as text.
        /// </summary>
        public double FitStartConnectorDiaFeet;
        public double FitEndConnectorDiaFeet;
        public double FitRotationDeg;
        public bool FitMirror;
        public bool FitReverse;
        public bool FitOverrideType;
        public string FitOverrideTypeName;
        public bool FitOverrideDia;
        public string FitOverrideDiaInches;
        public FitResult LastFit;

        public FitRequest BuildFitRequest()
        {
            var req = new FitRequest
            {
                Start = new FitEndpoint(FitStart) { IsConnector = FitStartIsConnector, DiameterFeet = FitStartConnectorDiaFeet },
                End = new FitEndpoint(FitEnd) { IsConnector = FitEndIsConnector, DiameterFeet = FitEndConnectorDiaFeet },
                RotationDeg = FitRotationDeg,
                Mirror = FitMirror,
                Reverse = FitReverse,
                AutoRecommendStretch = FitAutoStretch
            };
            foreach (int i in FitStretch) req.StretchSegmentIndices.Add(i);
            foreach (int i in FitLocked) req.LockedSegmentIndices.Add(i);
            // The type override is set only when its flag is on and the name is not blank;
            // otherwise the request keeps its default.
            if (FitOverrideType && !string.IsNullOrWhiteSpace(FitOverrideTypeName)) req.OverrideConduitTypeName = FitOverrideTypeName;
            // The diameter is parsed with the invariant culture, so a value such as "0.75" reads
            // the same in any locale and becomes 0.75 / 12 = 0.0625 feet. A failed parse, zero or
            // a negative value leaves the override unset.
            if (FitOverrideDia && double.TryParse(FitOverrideDiaInches, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double di) && di > 0)
                req.OverrideDiameterFeet = di / 12.0;
            return req;
        }

        // ---- Bank ----
        public BankLayout Bank = new BankLayout();
        public BankResult LastBank;

        // ---- Advisory ----
        public double AdvisoryThresholdDeg = 360.0;
        /// <summary>
        /// AdvisoryProfile copies this name and AdvisoryThresholdDeg into the profile. A null code
        /// edition becomes an empty string.
        /// </summary>
        public string AdvisoryProfileName = "360° accumulated-bend advisory (default)";
        public string AdvisoryCodeEdition = "";
        public HashSet<int> AdvisoryPulls = new HashSet<int>();
        public BendPullReport LastAdvisory;

        public BendPullProfile AdvisoryProfile() => new BendPullProfile
        {
            Name = AdvisoryProfileName,
            MaxAccumulatedDegrees = AdvisoryThresholdDeg,
            CodeEdition = AdvisoryCodeEdition ?? ""
        };

        // ---- Field layout ----
        public int FieldFractionDenominator = 8;
        public bool FieldIncludeCouplings;
        public bool FieldCreateMarkers;
        public bool FieldUseSharedCoords;
        public FieldLayoutReport LastField;
        public string FieldSearch;

        // ---- Compare ----
        public ComparisonResult LastCompare;
        public string CompareRunInstanceId;
    }
}
