// Stand-in for Autodesk Revit's API (RevitAPI.dll): the curves a DirectShape takes besides solids (the add-in's
// previews are lines), written from the add-in's calls; not Autodesk code.
// Model file (on a DirectShape): "curves": [[[x,y,z], [x,y,z]], ...], each curve by its two end points.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class DirectShape
    {
        /// <summary>Keeps the curves of a new shape (SetShape takes them with the solids) and returns how many there were.</summary>
        private int TakeCurves(IList<GeometryObject> shape)
        {
            var curves = shape.OfType<Curve>().ToList();
            if (curves.Count == 0) ModelExtra.Remove("curves");
            else ModelExtra["curves"] = new JArray(curves.Select(c => new JArray(ModelClasses.Token(c.GetEndPoint(0)), ModelClasses.Token(c.GetEndPoint(1)))));
            return curves.Count;
        }
    }
}
