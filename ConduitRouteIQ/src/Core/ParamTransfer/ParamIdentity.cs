/*
 * Identifies a parameter by its kind plus a key that depends on the kind: a shared GUID string, a
 * built-in id or a parameter element id. It also carries a display name, a storage type and a
 * read-only flag, and it is DataContract-serialized so that mappings can be stored. Enum values
 * are held as ints, and Kind and StorageType decode them, mapping any unrecognised number to None.
 * The factories set the kind number and its key, SameParameterAs compares only the key of the
 * shared kind, and Clone copies all eight stored members.
 */
using System;
using System.Runtime.Serialization;

namespace ConduitRouteIQ.Core.ParamTransfer
{
    // Parameter Identity
    [DataContract]
    public sealed class ParamIdentity
    {
        // Enum-backed values are stored as ints.
        [DataMember(Order = 0)]
        public int KindIndex { get; set; }            // map to/from ParamIdentityKind enum

        /// <summary>
        /// DestinationMatcher uses this for its name-based fallback match.
        /// </summary>
        [DataMember(Order = 1)]
        public string DisplayName { get; set; }

        [DataMember(Order = 2)]
        public int StorageTypeIndex { get; set; }      // map to/from MirrorStorageType enum

        [DataMember(Order = 3)]
        public string SharedGuid { get; set; }         // Guid.ToString("D") or null

        [DataMember(Order = 4)]
        public int BuiltInId { get; set; }             // (int)BuiltInParameter

        [DataMember(Order = 5)]
        public long ParamElementId { get; set; }       // ElementId.Value for a Project parameter

        /// <summary>
        /// This is used only by DisplayLabel; 0 means the label gets no numeric suffix.
        /// </summary>
        [DataMember(Order = 6)]
        public int DisambiguationIndex { get; set; }

        [DataMember(Order = 7)]
        public bool IsReadOnly { get; set; }

        public ParamIdentity() { SetDefaults(); }

        // DataContractSerializer does NOT call the parameterless ctor, so re-run the same default baseline.
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) { SetDefaults(); }

        /// <summary>
        /// The constructor and OnDeserializing share this method, so new and restored objects start
        /// from the same values, and members absent from stored data keep them.
        /// </summary>
        private void SetDefaults()
        {
            KindIndex = 0; // ParamIdentityKind.None
            DisplayName = null;
            StorageTypeIndex = 0; // MirrorStorageType.None
            SharedGuid = null;
            BuiltInId = 0;
            ParamElementId = 0L;
            DisambiguationIndex = 0;
            IsReadOnly = false;
        }

        public ParamIdentityKind Kind
        {
            get
            {
                // Only 1, 2 and 3 are recognised; 0 or any other number, for example 9, decodes as
                // None, and IsNone then reports true.
                switch (KindIndex)
                {
                    case 1: return ParamIdentityKind.Shared;
                    case 2: return ParamIdentityKind.BuiltIn;
                    case 3: return ParamIdentityKind.Project;
                    default: return ParamIdentityKind.None;
                }
            }
        }

        public MirrorStorageType StorageType
        {
            get
            {
                // Only 1 to 4 are recognised; any other number reads as None.
                switch (StorageTypeIndex)
                {
                    case 1: return MirrorStorageType.Integer;
                    case 2: return MirrorStorageType.Double;
                    case 3: return MirrorStorageType.String;
                    case 4: return MirrorStorageType.ElementId;
                    default: return MirrorStorageType.None;
                }
            }
        }

        public bool IsNone { get { return Kind == ParamIdentityKind.None; } }

        public static ParamIdentity None() { return new ParamIdentity { KindIndex = 0 }; }

        public static ParamIdentity ForShared(string displayName, Guid guid, MirrorStorageType st,
            bool readOnly, int disambiguation)
        {
            // KindIndex 1 matches the Shared case of Kind; BuiltInId and ParamElementId stay 0.
            return new ParamIdentity
            {
                KindIndex = 1,
                DisplayName = displayName,
                StorageTypeIndex = (int)st,
                SharedGuid = guid.ToString("D"),
                IsReadOnly = readOnly,
                DisambiguationIndex = disambiguation
            };
        }

        public static ParamIdentity ForBuiltIn(string displayName, int builtInId, MirrorStorageType st,
            bool readOnly, int disambiguation)
        {
            // KindIndex 2 decodes as BuiltIn; SharedGuid stays null and ParamElementId stays 0.
            return new ParamIdentity
            {
                KindIndex = 2,
                DisplayName = displayName,
                StorageTypeIndex = (int)st,
                BuiltInId = builtInId,
                IsReadOnly = readOnly,
                DisambiguationIndex = disambiguation
            };
        }

        public static ParamIdentity ForProject(string displayName, long paramElementId, MirrorStorageType st,
            bool readOnly, int disambiguation)
        {
            // KindIndex 3 decodes as Project; only ParamElementId carries the key.
            return new ParamIdentity
            {
                KindIndex = 3,
                DisplayName = displayName,
                StorageTypeIndex = (int)st,
                ParamElementId = paramElementId,
                IsReadOnly = readOnly,
                DisambiguationIndex = disambiguation
            };
        }

        // Parsed form of SharedGuid. Returns Guid.Empty if null / unparseable.
        public Guid SharedGuidValue
        {
            get
            {
                Guid g;
                if (string.IsNullOrEmpty(SharedGuid)) return Guid.Empty;
                if (!Guid.TryParse(SharedGuid, out g)) return Guid.Empty;
                return g;
            }
        }

        public bool SameParameterAs(ParamIdentity other)
        {
            if (other == null) return false;
            // Kinds are compared after decoding, so KindIndex 0 and KindIndex 9 both count as None
            // here.
            if (Kind != other.Kind) return false;

            switch (Kind)
            {
                case ParamIdentityKind.None:
                    // Any two None identities count as the same, which is why ValidateSlot tests
                    // IsNone before searching.
                    return true;
                case ParamIdentityKind.Shared:
                    // An empty or unparseable GUID on this side never matches, not even an
                    // identical string.
                    return SharedGuidValue != Guid.Empty && SharedGuidValue == other.SharedGuidValue;
                case ParamIdentityKind.BuiltIn:
                    // Display name, storage type and read-only flag play no part in the match.
                    return BuiltInId == other.BuiltInId;
                case ParamIdentityKind.Project:
                    return ParamElementId == other.ParamElementId;
                default:
                    return false;
            }
        }

        public ParamIdentity Clone()
        {
            return new ParamIdentity
            {
                KindIndex = KindIndex,
                DisplayName = DisplayName,
                StorageTypeIndex = StorageTypeIndex,
                SharedGuid = SharedGuid,
                BuiltInId = BuiltInId,
                ParamElementId = ParamElementId,
                DisambiguationIndex = DisambiguationIndex,
                IsReadOnly = IsReadOnly
            };
        }

        public string DisplayLabel()
        {
            if (IsNone) return "(None)";
            string name = string.IsNullOrEmpty(DisplayName) ? "(unnamed)" : DisplayName;
            // An index of 1 on "Length" gives "Length #2"; an index of 0 or below gives the plain
            // name.
            return DisambiguationIndex > 0 ? name + " #" + (DisambiguationIndex + 1) : name;
        }
    }
}
