// Stand-in for Autodesk Revit's API (RevitAPI.dll): connector shape and size, linked documents, cut-line colour,
// written from the add-in's calls; not Autodesk code.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType
    {
        Round = 0,
    }

    public partial class Connector
    {
        /// <summary>Conduit connectors are round.</summary>
        public ConnectorProfileType Shape => ConnectorProfileType.Round;

        /// <summary>
        /// Half the conduit's diameter on a conduit; on a fitting the radius of the conduit it is joined to
        /// (a fitting takes the size of what it connects), else the model file's "radius" (feet).
        /// </summary>
        public double Radius
        {
            get
            {
                if (_owner is MEPCurve)
                    return (_owner.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? 0.0) / 2.0;
                var joined = AllRefs.FirstOrDefault(c => c.Owner is MEPCurve);
                if (joined != null) return joined.Radius;
                return (double?)_extra["radius"] ?? 0.0;
            }
        }
    }

    public partial class Document
    {
        [NotRolledBack] internal bool _isLinked;

        /// <summary>True for the document of a loaded link.</summary>
        public bool IsLinked => _isLinked;
    }

    public partial class OverrideGraphicSettings
    {
        internal Color _cutLineColor;
        public OverrideGraphicSettings SetCutLineColor(Color color) { _cutLineColor = color; return this; }
    }
}
