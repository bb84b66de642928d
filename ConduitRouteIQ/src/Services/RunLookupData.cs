using System.Collections.Generic;
using Autodesk.Revit.DB;
using ConduitRouteIQ.Core.RunLookup;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Graph + records + columns + pull-point candidates for RunInspector. Pure data plumbing —
    /// no settings, no table building.
    /// </summary>
    public sealed class RunLookupData
    {
        public LookupGraph Graph;
        public List<LookupGroup> Groups;
        public List<LookupRow> Rows;
        public List<LookupColumn> Columns;
        /// <summary>
        /// Only AvailableParams and PullPointCandidates start as empty lists. Graph, Groups, Rows
        /// and Columns stay null until assigned.
        /// </summary>
        public List<LookupColumn> AvailableParams = new List<LookupColumn>();
        public List<PullPointRule> PullPointCandidates = new List<PullPointRule>();
        public Units Units;
        public LookupScope Scope;
    }
}
