using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ConduitRouteIQ.Commands;

/// <summary>
/// Paints two elements (conduit runs) in distinct colors by overriding their
/// projection-line AND surface foreground-pattern graphics in the active view.
/// The surface override is what makes the color visible on small elements (a 3/4" EMT
/// conduit at 1/128 — a thin line override alone is imperceptible). <see cref="RestoreAll"/>
/// snapshots each element's original OverrideGraphicSettings before changing it and puts
/// it back — so highlighting never permanently alters the view.
/// </summary>
internal sealed class PairHighlighter
{
    // Filled colors — deliberately vivid so the pair reads instantly against the model.
    // Source > blue, target > red: the analyst keeps the association in their head.
    public static readonly Color FirstColor = new(0x00, 0x78, 0xD7);   // blue
    public static readonly Color SecondColor = new(0xD6, 0x28, 0x28);  // red

    private readonly Document _doc;
    private readonly View _view;
    private readonly Dictionary<ElementId, OverrideGraphicSettings> _original = new();
    private readonly ElementId _solidFill;

    /// <summary>Line weight bumped so the element is noticeable in addition to the color.</summary>
    private const int HighlightLineWeight = 6;

    public PairHighlighter(Document doc, View view)
    {
        _doc = doc;
        _view = view;
        _solidFill = FindSolidFillPattern(doc);
    }

    /// <summary>
    /// Views used as templates are never highlighted; Apply becomes a no-op for them.
    /// </summary>
    public bool CanHighlight => _doc is not null
        && _view is not null
        && !_view.IsTemplate;

    public void Apply(Element element, Color color)
    {
        if (!CanHighlight || element is null) return;

        try
        {
            var id = element.Id;
            // Each Apply runs in its own transaction, so every highlight is a separate undo step.
            using var tx = new Transaction(_doc!, "ConduitRouteIQ — highlight pair");
            tx.Start();

            // Only the first snapshot is kept, so applying a second color to the same element does
            // not overwrite its original settings with a highlight.
            if (!_original.ContainsKey(id))
            {
                _original[id] = _view!.GetElementOverrides(id);
            }

            _view!.SetElementOverrides(id, BuildOverride(color));
            tx.Commit();
        }
        catch (Exception ex)
        {
            ConduitRouteIQ.Services.RunLogger.Warn($"PairHighlighter.Apply failed: {ex.Message}");
        }
    }

    public void RestoreAll()
    {
        if (_original.Count == 0) return;

        try
        {
            using var tx = new Transaction(_doc!, "ConduitRouteIQ — restore highlight");
            tx.Start();
            foreach (var kvp in _original)
            {
                // Elements deleted since highlighting are skipped, so a missing id does not abort
                // restoring the rest.
                if (_doc!.GetElement(kvp.Key) is null) continue;
                _view!.SetElementOverrides(kvp.Key, kvp.Value);
            }
            tx.Commit();
            // Snapshots are cleared only after a successful commit; if the restore throws, they
            // stay and a later RestoreAll can try again.
            _original.Clear();
        }
        catch (Exception ex)
        {
            ConduitRouteIQ.Services.RunLogger.Warn($"PairHighlighter.RestoreAll failed: {ex.Message}");
        }
    }

    private OverrideGraphicSettings BuildOverride(Color color)
    {
        var settings = new OverrideGraphicSettings();
        settings.SetProjectionLineColor(color);
        settings.SetProjectionLineWeight(HighlightLineWeight);

        // Surface fill — this is what actually makes a small conduit element readable.
        // A projection-line override alone is imperceptible on a 3/4" run at 1/128.
        if (_solidFill is not null && _solidFill != ElementId.InvalidElementId)
        {
            settings.SetSurfaceForegroundPatternVisible(true);
            settings.SetSurfaceForegroundPatternId(_solidFill);
            settings.SetSurfaceForegroundPatternColor(color);
            // The cut pattern is set as well, so the color also shows where the element is cut
            // rather than seen in projection.
            settings.SetCutForegroundPatternVisible(true);
            settings.SetCutForegroundPatternId(_solidFill);
            settings.SetCutForegroundPatternColor(color);
        }

        return settings;
    }

    private static ElementId FindSolidFillPattern(Document doc)
    {
        try
        {
            var patterns = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>();
            foreach (var fpe in patterns)
            {
                var fp = fpe.GetFillPattern();
                if (fp is not null && fp.IsSolidFill) return fpe.Id;
            }
        }
        catch
        {
            // Fill-pattern enumeration should not fail in practice; if it does,
            // the caller falls back to a projection-line-only override.
        }
        // InvalidElementId means no solid fill was found; BuildOverride then applies only the line
        // color and weight.
        return ElementId.InvalidElementId;
    }
}
