// Stand-in for Autodesk Revit's API (RevitAPI.dll): the Autodesk.Revit.DB.Structure namespace, which the add-in
// names in a using (Route Conduit) without calling a member of it yet; not Autodesk code.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural = 0,
    }
}
