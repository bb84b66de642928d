// Stand-in for Autodesk Revit's API (RevitAPI.dll): view crop box, 3D section box, plan view range, view-and-link
// collectors and hiding, written from the add-in's calls; not Autodesk code.
// Model file (on a view): "cropBox": [[min], [max]], "cropBoxActive": bool; on a 3D view "sectionBox": [[min], [max]]
// (active while given); on a plan "viewRange": { "CutPlane": [levelId, offset], "ViewDepthPlane": [...], ... };
// on any element "hiddenInViews": [viewId, ...].
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum PlanViewPlane
    {
        CutPlane = 1,
        BottomClipPlane = 2,
        ViewDepthPlane = 4,
    }

    public partial class View
    {
        public bool CropBoxActive => (bool?)ModelExtra["cropBoxActive"] ?? false;

        /// <summary>The crop box (model coordinates), or null when the model file gives none.</summary>
        public BoundingBoxXYZ CropBox => Box(ModelExtra["cropBox"]);

        internal static BoundingBoxXYZ Box(JToken box) =>
            box is JArray a ? new BoundingBoxXYZ { Min = ModelClasses.Xyz(a[0]), Max = ModelClasses.Xyz(a[1]) } : null;
    }

    public partial class View3D : View
    {
        internal View3D() { }
        public bool IsSectionBoxActive => ModelExtra["sectionBox"] is JArray;
        public BoundingBoxXYZ GetSectionBox() => Box(ModelExtra["sectionBox"]) ?? new BoundingBoxXYZ();
    }

    public partial class ViewPlan : View
    {
        internal ViewPlan() { }

        /// <summary>The view range, or null when the model file gives none.</summary>
        public PlanViewRange GetViewRange() => ModelExtra["viewRange"] is JObject r ? new PlanViewRange(r) : null;
    }

    /// <summary>A plan's view range: each plane as a level and an offset from it.</summary>
    public partial class PlanViewRange
    {
        private readonly JObject _planes;
        internal PlanViewRange(JObject planes) { _planes = planes; }

        public ElementId GetLevelId(PlanViewPlane plane) =>
            _planes[plane.ToString()] is JArray p ? new ElementId((long)p[0]) : ElementId.InvalidElementId;

        public double GetOffset(PlanViewPlane plane) => _planes[plane.ToString()] is JArray p ? (double)p[1] : 0.0;
    }

    public partial class Element
    {
        /// <summary>Hidden in the view when the model file lists the view in "hiddenInViews".</summary>
        public bool IsHidden(View view) =>
            view != null && ModelExtra["hiddenInViews"] is JArray ids && ids.Any(i => (long)i == view.Id.Value);
    }

    public partial class FilteredElementCollector
    {
        /// <summary>
        /// Elements of a linked model that a host view shows: the link's document, seen through the
        /// host view. It takes every placed element of the link (no crop-box clipping); an
        /// unloaded link or one hidden in the view gives none.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId, ElementId linkId)
            : this((document?.GetElement(linkId) as RevitLinkInstance)?.GetLinkDocument()
                   ?? throw new ArgumentException("linkId is not a loaded link of the document.", nameof(linkId)))
        {
            var view = document.GetElement(viewId) as View ?? throw new ArgumentException("viewId is not a view of the document.", nameof(viewId));
            bool hidden = document.GetElement(linkId).IsHidden(view);
            _scope = e => !hidden && IsPlaced(e);
        }
    }
}
