// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The categories the add-in (or the model file) names, with Revit's numbers, so ids compared as
    /// numbers (e.g. <c>Category.Id.Value == -2008149</c>) agree with real models. Numbers marked
    /// "not checked" are a best guess that no source here could confirm.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Conduit = -2008132,
        OST_ConduitFitting = -2008128,
        OST_ConduitRun = -2008149,
        OST_ElectricalEquipment = -2001040,
        OST_ElectricalFixtures = -2001060,
        OST_ElectricalCircuit = -2008037,
        OST_LightingDevices = -2008087,
        OST_LightingFixtures = -2001120,
        OST_MechanicalEquipment = -2001140,
        OST_PlumbingFixtures = -2001160,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_MEPSpaces = -2003600,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_RvtLinks = -2001352,
        OST_FabricationContainment = -2008215,  // number not checked against Revit
        OST_FabricationPipework = -2008208,     // number not checked against Revit
        OST_FabricationDuctwork = -2008193,     // number not checked against Revit
    }

    /// <summary>An element's category. One object per category and document.</summary>
    public partial class Category
    {
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_Conduit, "Conduits" },
            { BuiltInCategory.OST_ConduitFitting, "Conduit Fittings" },
            { BuiltInCategory.OST_ConduitRun, "Conduit Runs" },
            { BuiltInCategory.OST_ElectricalEquipment, "Electrical Equipment" },
            { BuiltInCategory.OST_ElectricalFixtures, "Electrical Fixtures" },
            { BuiltInCategory.OST_ElectricalCircuit, "Electrical Circuits" },
            { BuiltInCategory.OST_LightingDevices, "Lighting Devices" },
            { BuiltInCategory.OST_LightingFixtures, "Lighting Fixtures" },
            { BuiltInCategory.OST_MechanicalEquipment, "Mechanical Equipment" },
            { BuiltInCategory.OST_PlumbingFixtures, "Plumbing Fixtures" },
            { BuiltInCategory.OST_GenericModel, "Generic Models" },
            { BuiltInCategory.OST_Rooms, "Rooms" },
            { BuiltInCategory.OST_MEPSpaces, "Spaces" },
            { BuiltInCategory.OST_Levels, "Levels" },
            { BuiltInCategory.OST_Views, "Views" },
            { BuiltInCategory.OST_RvtLinks, "RVT Links" },
            { BuiltInCategory.OST_FabricationContainment, "MEP Fabrication Containment" },
            { BuiltInCategory.OST_FabricationPipework, "MEP Fabrication Pipework" },
            { BuiltInCategory.OST_FabricationDuctwork, "MEP Fabrication Ductwork" },
        };

        internal Category(BuiltInCategory category)
        {
            BuiltInCategory = category;
            Id = new ElementId(category);
            Name = Names.TryGetValue(category, out var n) ? n : category.ToString();
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }

        public override string ToString() => Name;
    }
}
