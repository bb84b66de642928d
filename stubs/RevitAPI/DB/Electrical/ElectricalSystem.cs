// Stand-in for Autodesk Revit's API (RevitAPI.dll): electrical circuits (ElectricalSystem) and the systems
// of a family instance's MEPModel (its connector side is in DB/Mep), written from the add-in's calls; not Autodesk code.
// Model file: an "ElectricalSystem" element with "systemType", "circuitNumber", "baseEquipmentId" (the panel)
// and "memberIds" (the devices), see stubs/RevitHost/MODEL.md.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    /// <summary>A system of connected MEP elements.</summary>
    public partial class MEPSystem : Element
    {
        internal MEPSystem() { }
    }

    public partial class MEPModel
    {
        /// <summary>The circuits this element (a panel) feeds: systems whose base equipment it is.</summary>
        public ISet<ElectricalSystem> GetAssignedElectricalSystems() =>
            new HashSet<ElectricalSystem>(Systems().Where(s => s._baseEquipmentId == _owner.Id));

        /// <summary>The circuits this element is a member (load) of.</summary>
        public ISet<ElectricalSystem> GetElectricalSystems() =>
            new HashSet<ElectricalSystem>(Systems().Where(s => s._memberIds.Contains(_owner.Id)));

        private IEnumerable<ElectricalSystem> Systems() =>
            _owner?.Document?.AllElements.OfType<ElectricalSystem>() ?? Enumerable.Empty<ElectricalSystem>();
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType
    {
        UndefinedSystemType = 0,
        PowerCircuit = 2,
    }

    /// <summary>An electrical circuit: its panel (base equipment), number and devices.</summary>
    public partial class ElectricalSystem : MEPSystem
    {
        internal ElectricalSystemType _systemType = ElectricalSystemType.PowerCircuit;
        internal string _circuitNumber = "";
        internal ElementId _baseEquipmentId = ElementId.InvalidElementId;
        internal List<ElementId> _memberIds = new List<ElementId>();

        internal ElectricalSystem() { }

        public ElectricalSystemType SystemType => _systemType;
        public string CircuitNumber => _circuitNumber;
        public FamilyInstance BaseEquipment => _document?.GetElement(_baseEquipmentId) as FamilyInstance;

        /// <summary>The panel's name (its Panel Name parameter); empty without a panel.</summary>
        public string PanelName => BaseEquipment?.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString() ?? "";

        /// <summary>The circuit's Load Name parameter; empty when it has none.</summary>
        public string LoadName => LookupParameter("Load Name")?.AsString() ?? "";

        /// <summary>The devices on the circuit.</summary>
        public ElementSet Elements
        {
            get
            {
                var set = new ElementSet();
                foreach (var id in _memberIds)
                {
                    var e = _document?.GetElement(id);
                    if (e != null) set.Insert(e);
                }
                return set;
            }
        }

        /// <summary>
        /// The wire length in feet as Revit's default path mode (farthest device) gives it: the orthogonal
        /// (x + y + z) run from the panel to the farthest device. 0 without a panel or devices with a location.
        /// </summary>
        public double Length
        {
            get
            {
                var panel = PointOf(BaseEquipment);
                if (panel == null) return 0;
                double farthest = 0;
                foreach (Element device in Elements)
                {
                    var p = PointOf(device);
                    if (p == null) continue;
                    farthest = Math.Max(farthest, Math.Abs(p.X - panel.X) + Math.Abs(p.Y - panel.Y) + Math.Abs(p.Z - panel.Z));
                }
                return farthest;
            }
        }

        private static XYZ PointOf(Element e) =>
            (e?.Location as LocationPoint)?.Point ?? ((e?.Location as LocationCurve)?.Curve?.Evaluate(0.5, true));

        internal override void ReadModel(JObject data)
        {
            var type = data["systemType"];
            data.Remove("systemType");
            if (type != null && type.Type != JTokenType.Null) _systemType = ModelClasses.Enum<ElectricalSystemType>(type);
            _circuitNumber = Document.Take<string>(data, "circuitNumber") ?? "";
            _baseEquipmentId = ModelClasses.Id(Document.Take<long?>(data, "baseEquipmentId"));
            var members = Document.Take<long[]>(data, "memberIds");
            if (members != null) _memberIds = members.Select(v => new ElementId(v)).ToList();
        }

        internal override void WriteModel(JObject data)
        {
            data["systemType"] = ModelClasses.EnumToken(_systemType);
            data["circuitNumber"] = _circuitNumber;
            if (_baseEquipmentId != ElementId.InvalidElementId) data["baseEquipmentId"] = _baseEquipmentId.Value;
            data["memberIds"] = new JArray(_memberIds.Select(id => id.Value));
        }
    }
}
