// Stand-in for Autodesk Revit's API (RevitAPI.dll): conduit runs, conduit diameter, project information,
// written from the add-in's calls (Run Inspector); not Autodesk code.
// Model file: a run is { "class": "ConduitRun", "category": "OST_ConduitRun", "memberIds": [conduit and fitting ids] }.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The element Revit keeps for a run of conduit or cable tray and its fittings.</summary>
    public abstract partial class CableTrayConduitRunBase : Element
    {
        internal readonly List<ElementId> _memberIds = new List<ElementId>();
        internal CableTrayConduitRunBase() { }

        /// <summary>
        /// Feet along the run's centre line: each member conduit's length plus each member fitting's path
        /// between its two end connectors (an arc for a bend, the straight distance otherwise).
        /// </summary>
        public double Length
        {
            get
            {
                double total = 0;
                foreach (var id in _memberIds)
                {
                    var e = _document?.GetElement(id);
                    if (e is MEPCurve && e.Location is LocationCurve lc && lc.Curve != null) total += lc.Curve.Length;
                    else if (e != null && e._connectors.Count == 2) total += FittingPathLength(e._connectors[0], e._connectors[1]);
                }
                return total;
            }
        }

        private static double FittingPathLength(Connector a, Connector b)
        {
            double chord = a.Origin.DistanceTo(b.Origin);
            // connector directions point out of the fitting: straight through when they are opposite
            double deflection = Math.PI - a.CoordinateSystem.BasisZ.AngleTo(b.CoordinateSystem.BasisZ);
            if (deflection < 1e-9 || chord < 1e-9) return chord;
            double radius = chord / (2 * Math.Sin(deflection / 2));
            return radius * deflection;
        }

        internal override void ReadModel(JObject data)
        {
            var ids = data["memberIds"] as JArray;
            data.Remove("memberIds");
            if (ids != null) foreach (var t in ids) _memberIds.Add(new ElementId((long)t));
        }

        internal override void WriteModel(JObject data)
        {
            if (_memberIds.Count > 0) data["memberIds"] = new JArray(_memberIds.Select(i => i.Value));
        }
    }

    public abstract partial class MEPCurve
    {
        /// <summary>Feet; the diameter parameter of a round curve (conduit).</summary>
        public double Diameter =>
            get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble()
            ?? throw new InvalidOperationException("The element has no diameter.");
    }

    /// <summary>The document's Project Information element.</summary>
    public partial class ProjectInfo : Element
    {
        internal ProjectInfo() { }
    }

    public partial class Document
    {
        /// <summary>The model's ProjectInfo element; null when the model file has none.</summary>
        public ProjectInfo ProjectInformation => AllElements.OfType<ProjectInfo>().FirstOrDefault();
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A conduit run (OST_ConduitRun), with the conduits and fittings that belong to it.</summary>
    public partial class ConduitRun : CableTrayConduitRunBase
    {
        internal ConduitRun() { }
    }
}
