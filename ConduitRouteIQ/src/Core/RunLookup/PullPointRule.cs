using System;
using System.Runtime.Serialization;

namespace ConduitRouteIQ.Core.RunLookup
{
    /// <summary>
    /// A project's pull-point definition: which family/type is a pull point, identified
    /// by an optional <see cref="SymbolId"/> and the family and type names.
    /// </summary>
    [DataContract]
    public sealed class PullPointRule
    {
        /// <summary>Persisted FamilySymbol id (int64). 0 when chosen only by name.</summary>
        [DataMember(Order = 0)]
        public long SymbolId { get; set; }

        /// <summary>Persisted family name.</summary>
        [DataMember(Order = 1)]
        public string Family { get; set; }

        /// <summary>Persisted type name.</summary>
        [DataMember(Order = 2)]
        public string Type { get; set; }

        /// <summary>Human-readable "Family : Type" label for the chooser.</summary>
        public string DisplayLabel()
        {
            // Null or empty names show placeholders. For example, Family "Box" with no Type gives
            // "Box : (type)".
            string f = string.IsNullOrEmpty(Family) ? "(family)" : Family;
            string t = string.IsNullOrEmpty(Type) ? "(type)" : Type;
            return f + " : " + t;
        }
    }
}
