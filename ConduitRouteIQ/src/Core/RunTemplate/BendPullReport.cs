/*
 * Result types filled by BendPullAnalyzer: a report with run totals, per-section sums between pull
 * points, stops in walk order and findings. The computed properties recount from the lists on
 * every read, so they stay in step with whatever the lists hold.
 */
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    public sealed class AdvisoryFinding
    {
        public AdvisorySeverity Severity;
        public string Code;
        public string Message;
        /// <summary>
        /// -1 means the finding is tied to no section; in the analyzer only over-allowance findings
        /// carry a section index.
        /// </summary>
        public int SectionIndex = -1;

        public AdvisoryFinding(AdvisorySeverity sev, string code, string message, int section = -1)
        {
            Severity = sev;
            Code = code;
            Message = message;
            SectionIndex = section;
        }
    }

    public sealed class AdvisorySection
    {
        public int Index;
        /// <summary>
        /// Pull-point nodes bounding the section; it sums segment lengths FromNode..ToNode-1 and
        /// the joints strictly between the two nodes.
        /// </summary>
        public int FromNode;
        public int ToNode;
        public double AccumulatedDegrees;
        public int BendCount;
        public double DevelopedLengthFeet;
        public bool OverAllowance;
    }

    public sealed class AdvisoryStop
    {
        public int NodeIndex;
        public string Kind; // "Start", "Bend", "Pull", "End"
        /// <summary>
        /// Set only on Bend stops; Start, Pull and End stops leave it at 0.
        /// </summary>
        public double BendAngleDeg;
        public double RunningDegrees; // accumulated since the last pull point
        public Vec3 Position;
        public bool OverAllowance;
        public string Label;
    }

    public sealed class BendPullReport
    {
        public int BendCount;
        public double TotalBendDegrees;
        public double DevelopedLengthFeet;
        public double RiseFeet;
        public double DropFeet;
        public double? MinBendRadiusFeet;
        public int OpenEndpoints;
        public int ConnectedEndpoints;

        // Derived for render clarity. Without a supplied bend radius it is surfaced as an unknown.
        public bool BendRadiusKnown { get { return MinBendRadiusFeet != null; } }
        /// <summary>
        /// Reads Sections only, so it reflects section totals and not the per-stop running flags.
        /// </summary>
        public bool AnyOverAllowance
        {
            get
            {
                foreach (var s in Sections) if (s.OverAllowance) return true;
                return false;
            }
        }
        /// <summary>
        /// Counts Confirmed findings; within the analyzer those come only from bends sharper than a
        /// standard elbow.
        /// </summary>
        public int ConfirmedFailureCount
        {
            get { int n = 0; foreach (var f in Findings) if (f.Severity == AdvisorySeverity.Confirmed) n++; return n; }
        }
        public int ReviewItemCount
        {
            get { int n = 0; foreach (var f in Findings) if (f.Severity == AdvisorySeverity.Review) n++; return n; }
        }

        public string ProfileName;
        public string CodeEdition;
        public double ThresholdDegrees;

        /// <summary>
        /// Sorted node list that includes 0 and the segment count whenever analysis had segments.
        /// </summary>
        public List<int> PullPointNodes = new List<int>();
        public List<double> BendAngles = new List<double>();
        public List<double> StraightLengths = new List<double>();
        public List<AdvisorySection> Sections = new List<AdvisorySection>();
        public List<AdvisoryStop> Stops = new List<AdvisoryStop>();
        public List<AdvisoryFinding> Findings = new List<AdvisoryFinding>();

        public const string AdvisoryNotice = "Advisory — verify with the project requirements and authority having jurisdiction. "
                                            + "This tool does not certify NEC or legal compliance.";
    }
}
