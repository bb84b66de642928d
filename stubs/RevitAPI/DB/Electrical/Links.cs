// Stand-in for Autodesk Revit's API (RevitAPI.dll): linked models, written from the add-in's calls; not Autodesk code.
// Model file: a "RevitLinkInstance" element with "transform" ({ origin, basisX, basisY, basisZ }) and "linkDocument"
// (a nested model of the same format). Both stay in the element's record as they are and are saved unchanged.
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A placed linked model: its document (null when unloaded) and where it sits.</summary>
    public partial class RevitLinkInstance : Element
    {
        [NotRolledBack] private Document _linkDocument;
        [NotRolledBack] private bool _linkRead;

        internal RevitLinkInstance() { }

        /// <summary>The linked model, or null when the link is not loaded (no "linkDocument").</summary>
        public Document GetLinkDocument()
        {
            if (!_linkRead)
            {
                _linkRead = true;
                if (ModelExtra["linkDocument"] is JObject model) { _linkDocument = Document.FromModel(model, _document?.Application, null); _linkDocument._isLinked = true; }
            }
            return _linkDocument;
        }

        /// <summary>From the link's coordinates to the host's.</summary>
        public Transform GetTotalTransform()
        {
            var t = ModelExtra["transform"] as JObject;
            if (t == null) return Transform.Identity;
            var result = Transform.Identity;
            if (t["origin"] != null) result.Origin = ModelClasses.Xyz(t["origin"]);
            if (t["basisX"] != null) result.BasisX = ModelClasses.Xyz(t["basisX"]);
            if (t["basisY"] != null) result.BasisY = ModelClasses.Xyz(t["basisY"]);
            if (t["basisZ"] != null) result.BasisZ = ModelClasses.Xyz(t["basisZ"]);
            return result;
        }
    }
}
