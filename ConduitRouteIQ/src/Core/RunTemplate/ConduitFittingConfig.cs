/*
 * Holds one conduit type's element id, family and type names, and the bend and union fittings
 * assigned to it, and builds display labels from them. The three display properties are computed
 * from the public fields on every read, so they reflect any later edits to those fields.
 */
namespace ConduitRouteIQ.Core.RunTemplate
{
    public sealed class ConduitFittingConfig
    {
        public long ElementId;
        public string SystemFamily;
        public string TypeName;
        public bool BendAssigned;
        public string BendFamily;
        public string BendType;
        public bool UnionAssigned;
        public string UnionFamily;
        public string UnionType;

        public string BendDisplay { get { return FitDisplay(BendAssigned, BendFamily, BendType); } }
        public string UnionDisplay { get { return FitDisplay(UnionAssigned, UnionFamily, UnionType); } }
        public string TypeDisplay
        {
            get
            {
                string f = string.IsNullOrWhiteSpace(SystemFamily) ? "" : SystemFamily.Trim();
                string t = string.IsNullOrWhiteSpace(TypeName) ? "" : TypeName.Trim();
                // If both names are blank this returns "(conduit type)". If only the type is set,
                // for example family "" and type "EMT", it returns just "EMT".
                if (f.Length == 0) return t.Length > 0 ? t : "(conduit type)";
                return t.Length > 0 ? f + " : " + t : f;
            }
        }

        internal static string FitDisplay(bool assigned, string fam, string type)
        {
            // An unassigned fitting shows "(none)" whatever names it holds. An assigned fitting
            // shows "?" for each blank part, so family "Elbow" with a null type gives "Elbow : ?".
            if (!assigned) return "(none)";
            string f = string.IsNullOrWhiteSpace(fam) ? "?" : fam.Trim();
            string t = string.IsNullOrWhiteSpace(type) ? "?" : type.Trim();
            return f + " : " + t;
        }
    }
}
