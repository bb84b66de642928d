// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>A family's Part Type (FAMILY_CONTENT_PART_TYPE). Numbers not checked against Revit.</summary>
    public enum PartType
    {
        Undefined = 0,
        Elbow = 6,                   // number not checked against Revit
        Union = 13,                  // the add-in's own number (FittingAudit: PART_TYPE = 13)
        PanelBoard = 15,
        SwitchBoard = 17,
        OtherPanel = 18,
    }
}
