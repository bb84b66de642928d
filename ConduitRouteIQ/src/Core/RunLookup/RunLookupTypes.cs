using System.Collections.Generic;
using ConduitRouteIQ.Core.ParamTransfer;

namespace ConduitRouteIQ.Core.RunLookup
{
    /// <summary>
    /// Pure lookup row/total/column types. This file has no Revit or WinForms dependency.
    /// </summary>
    public sealed class LookupRow
    {
        public string Key { get; set; }
        public long? RunId { get; set; }
        public string RunIdText { get; set; }
        public string Size { get; set; }
        public bool SizeMixed { get; set; }
        public double? LengthFeet { get; set; }
        public LengthBasis LengthBasis { get; set; }
        public int BendCount { get; set; }
        public double? TotalBendAngleDeg { get; set; }
        public MetricConfidence AngleConfidence { get; set; }
        public LimitReview Limit { get; set; }
        public string Status { get; set; }
        /// <summary>Element ids in this group, used to compute de-duplicated totals.</summary>
        public readonly List<long> ElementIds = new List<long>();

        /// <summary>
        /// Reconciled value for each configurable column, keyed by
        /// <see cref="LookupColumn.Key"/>.
        /// </summary>
        public readonly Dictionary<string, ParamCell> Params = new Dictionary<string, ParamCell>();
    }

    public sealed class LookupTotals
    {
        public int RowCount { get; set; }
        public int ElementCount { get; set; }
        public double? TotalLengthFeet { get; set; }
        public LengthBasis LengthBasis { get; set; }
        public int BendCount { get; set; }
        public double TotalBendAngleDeg { get; set; }
        public MetricConfidence AngleConfidence { get; set; }
        /// <summary>
        /// True only for Known; every other confidence level counts as incomplete.
        /// </summary>
        public bool AngleComplete
        {
            get { return AngleConfidence == MetricConfidence.Known; }
        }
    }

    /// <summary>A visible configurable column as used by the aggregator and grid.</summary>
    public sealed class LookupColumn
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string FullName { get; set; }
        public SemanticField Semantic { get; set; }
        public ParamIdentity Identity { get; set; }
        /// <summary>
        /// A column is semantic when it maps to any SemanticField other than None.
        /// </summary>
        public bool IsSemantic
        {
            get { return Semantic != SemanticField.None; }
        }
    }

    /// <summary>Values captured from a group's host/native run.</summary>
    public sealed class GroupHostData
    {
        public double? NativeRunLengthFeet { get; set; }
        public readonly Dictionary<string, CapturedValue> NativeParamValues = new Dictionary<string, CapturedValue>();
    }
}
