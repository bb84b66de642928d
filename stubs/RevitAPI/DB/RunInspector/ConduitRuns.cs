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

        /// <summary>Stand-in only: the run an element is a member of, or null.</summary>
        internal Electrical.ConduitRun RunOf(Element element) =>
            AllElements.OfType<Electrical.ConduitRun>().FirstOrDefault(r => r._memberIds.Contains(element.Id));

        /// <summary>Stand-in only: a new run of one element (a new conduit, which touches nothing yet), as in Revit.</summary>
        internal Electrical.ConduitRun NewRun(Element member)
        {
            var run = AddNew(new Electrical.ConduitRun { _name = "Conduit Run", _category = BuiltInCategory.OST_ConduitRun, _typeId = member._typeId });
            Move(member, run);
            return run;
        }

        /// <summary>
        /// Stand-in only: conduits and conduit fittings joined end to end are one run, as in Revit: an element
        /// without a run joins the other's run, and two runs become the older one.
        /// </summary>
        internal void JoinRuns(Element a, Element b)
        {
            if (!InRun(a) || !InRun(b)) return;
            var runs = new[] { RunOf(a), RunOf(b) }.Where(r => r != null).Distinct().OrderBy(r => r.Id.Value).ToList();
            var keep = runs.FirstOrDefault() ?? NewRun(a is Electrical.CableTrayConduitBase ? a : b);
            foreach (var e in new[] { a, b }) if (RunOf(e) == null) Move(e, keep);
            foreach (var gone in runs.Skip(1))
            {
                foreach (var id in gone._memberIds.ToList()) Move(GetElement(id), keep);
                Delete(gone.Id);
            }
        }

        private static bool InRun(Element e) => e is Electrical.CableTrayConduitBase || (e is FamilyInstance && e._category == BuiltInCategory.OST_ConduitFitting);

        private void Move(Element member, Electrical.ConduitRun run)
        {
            if (member == null) return;
            RunOf(member)?._memberIds.Remove(member.Id);
            run._memberIds.Add(member.Id);
            if (member is Electrical.CableTrayConduitBase c) c._runId = run.Id;
        }
    }

    public partial class FamilyInstance
    {
        /// <summary>A conduit fitting's run (model file "runId").</summary>
        internal override void WriteModel(JObject data)
        {
            var run = _document?.RunOf(this);
            if (run != null) data["runId"] = run.Id.Value;
        }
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
