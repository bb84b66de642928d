// Stand-in for Autodesk Revit's API (RevitAPI.dll): phases, design options and fabrication parts as the length
// report reads them, written from the add-in's calls; not Autodesk code.
// Model file: "Phase" and "DesignOption" elements ("isPrimary"); an element names its option with "designOptionId";
// phase parameters are ElementId parameters with bip PHASE_CREATED / PHASE_DEMOLISHED.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Phase : Element
    {
        internal Phase() { }
    }

    /// <summary>The document's phases in order.</summary>
    public partial class PhaseArray : IEnumerable<Phase>
    {
        private readonly List<Phase> _items;
        internal PhaseArray(IEnumerable<Phase> items) { _items = items.ToList(); }
        public IEnumerator<Phase> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Document
    {
        /// <summary>The phases, in id order (the model file's order of creation).</summary>
        public PhaseArray Phases => new PhaseArray(AllElements.OfType<Phase>());
    }

    public partial class DesignOption : Element
    {
        internal bool _isPrimary;
        internal DesignOption() { }
        public bool IsPrimary => _isPrimary;
        internal override void ReadModel(JObject data) { _isPrimary = Document.Take<bool?>(data, "isPrimary") ?? false; }
        internal override void WriteModel(JObject data) { if (_isPrimary) data["isPrimary"] = true; }
    }

    public partial class Element
    {
        /// <summary>The design option the element belongs to; null for the main model.</summary>
        public DesignOption DesignOption
        {
            get
            {
                var id = ModelExtra["designOptionId"];
                return id == null || id.Type != JTokenType.Integer ? null : _document?.GetElement(new ElementId((long)id)) as DesignOption;
            }
        }
    }

    /// <summary>A fabrication part (containment, pipework, ductwork).</summary>
    public partial class FabricationPart : Element
    {
        internal FabricationPart() { }

        /// <summary>The centreline length in feet: the length of its location curve (0 without one).</summary>
        public double CenterlineLength => (Location as LocationCurve)?.Curve?.Length ?? 0;
    }
}
