// Stand-in for Autodesk Revit's API (RevitAPI.dll): per-element graphic overrides in a view and fill patterns,
// written from the add-in's calls; not Autodesk code.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        /// <summary>
        /// Read-only in this stub, whereas Revit's Color also lets Red, Green and Blue be set after
        /// it is made.
        /// </summary>
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    /// <summary>How one element is drawn in one view; the default has no overrides.</summary>
    public partial class OverrideGraphicSettings : IModelState
    {
        internal Color _projectionLineColor, _surfaceColor, _cutColor;
        internal int _projectionLineWeight = -1;
        internal bool _surfaceVisible = true, _cutVisible = true;
        internal ElementId _surfacePatternId = ElementId.InvalidElementId, _cutPatternId = ElementId.InvalidElementId;

        public OverrideGraphicSettings() { }
        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();

        public Color ProjectionLineColor => _projectionLineColor;

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { _projectionLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { _projectionLineWeight = weight; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { _surfaceVisible = visible; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { _surfacePatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { _surfaceColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { _cutVisible = visible; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { _cutPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { _cutColor = color; return this; }
    }

    public partial class View
    {
        /// <summary>Per element id; each a private copy, so later changes to the caller's object do not leak in.</summary>
        internal readonly Dictionary<long, OverrideGraphicSettings> _overrides = new Dictionary<long, OverrideGraphicSettings>();

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _overrides.TryGetValue(elementId.Value, out var s) ? s.Copy() : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            _document?.EnsureModifiable();
            // This stub does not check the element id, while Revit throws an ArgumentException for
            // an element that is not in the document or cannot have its graphics overridden.
            _overrides[elementId.Value] = overrideGraphicSettings.Copy();
        }
    }

    public partial class FillPattern
    {
        internal FillPattern(bool isSolidFill) { IsSolidFill = isSolidFill; }
        public bool IsSolidFill { get; }
    }

    /// <summary>A fill pattern in the document; the model file gives "isSolidFill".</summary>
    public partial class FillPatternElement : Element
    {
        internal bool _isSolidFill;
        internal FillPatternElement() { }
        public FillPattern GetFillPattern() => new FillPattern(_isSolidFill);
        internal override void ReadModel(JObject data) { _isSolidFill = Document.Take<bool?>(data, "isSolidFill") ?? false; }
        internal override void WriteModel(JObject data) { if (_isSolidFill) data["isSolidFill"] = true; }
    }
}
