/*
 * Builds the add-in's ribbon in Revit. It makes sure the tab exists, finds or creates a Routing
 * panel and a Reporting panel on it, and adds nine push buttons (five on Routing, four on
 * Reporting). Each button is bound to a command class through this assembly's file path and that
 * class's full type name, which Revit uses to load and run the command when the button is clicked.
 * Small and large icons come from ResourceLoader by key. The tab is created before any panel
 * lookup because panels are looked up and created under the tab's name. The order of the AddItem
 * calls sets the button order on each panel.
 */
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Media;
using ColorUI = System.Windows.Media.Color;
using UiPanel = Autodesk.Revit.UI.RibbonPanel;
using UiButton = Autodesk.Revit.UI.PushButtonData;
using UiSplitButton = Autodesk.Revit.UI.SplitButtonData;

namespace ConduitRouteIQ.App;

/// <summary>
/// Creates the ConduitRouteIQ Autodesk® Revit® ribbon tab with its Routing and
/// Reporting panels.
/// </summary>
internal static class RibbonBuilder
{
    /// <summary>
    /// Serves as both the visible tab caption and the key that FindOrCreatePanel uses to list and
    /// create panels, so renaming it moves both panels to a different tab.
    /// </summary>
    private const string TabName = "ConduitRouteIQ";
    /// <summary>
    /// Matched without regard to case against existing panel names, so a panel already named
    /// "routing" is reused rather than duplicated.
    /// </summary>
    private const string PanelName = "Routing";
    /// <summary>
    /// Looked up and created the same way as PanelName, on the same tab.
    /// </summary>
    private const string ReportingPanelName = "Reporting";

    /// <summary>
    /// Takes the UIControlledApplication that Revit hands an external application at startup, since
    /// tabs and panels can only be created through it. Work runs in a fixed order: tab, then
    /// Routing panel and its buttons, then Reporting panel and its buttons.
    /// </summary>
    public static void Build(UIControlledApplication app)
    {
        // CreateRibbonTab throws when a tab with this name already exists. The empty catch
        // discards that exception so Build can go on and reuse the existing tab through
        // FindOrCreatePanel.
        try { app.CreateRibbonTab(TabName); } catch { /* tab already exists */ }

        // ---- Routing panel -------------------------------------------------
        var panel = FindOrCreatePanel(app, PanelName);

        // The name is the button's identifier inside the panel, and the "\n" in text breaks the
        // caption onto two lines. Revit uses assemblyName (this DLL's Location) and className to
        // create the command on click. Using typeof(...).FullName keeps the binding in step with
        // the class if it is renamed or moved, and the "!" only silences the nullable warning for
        // FullName.
        var routeData = new UiButton(
            name:          "RouteConduit",
            text:          "Route\nConduit",
            assemblyName:  typeof(RibbonBuilder).Assembly.Location,
            className:     typeof(Commands.PanelToDeviceConduitCommand).FullName!)
        {
            ToolTip            = "Route conduit from panels to selected device circuits.",
            LongDescription    = "Creates panel-to-device conduit routes with simple 90, left/right wrap, true 5-point routing, parallel conduit options, parameter mapping, and linked model support.",
            LargeImage         = ResourceLoader.LoadImage("Route.RouteConduit32"),
            Image              = ResourceLoader.LoadImage("Route.RouteConduit16")
        };

        // Added first, so it is the leftmost button on the Routing panel.
        panel.AddItem(routeData);

        // Bound to RoutingZonesCommand in the same way as the Route Conduit button. Its name must
        // differ from the other buttons on this panel.
        var zoneData = new UiButton(
            name:          "RoutingZones",
            text:          "Routing\nZones",
            assemblyName:  typeof(RibbonBuilder).Assembly.Location,
            className:     typeof(Commands.RoutingZonesCommand).FullName!)
        {
            ToolTip         = "Create and manage reusable routing zones.",
            LongDescription = "Define named rectangular 3D routing zones (level, bottom/top elevation, footprint) that the Route Conduit \"Route Through Zones\" method can send conduit through, in order. Create, rename, edit, delete, highlight, show/hide zone graphics, and see which routes reference a zone.",
            LargeImage      = ResourceLoader.LoadImage("Route.RouteConduit32"),
            Image           = ResourceLoader.LoadImage("Route.RouteConduit16")
        };

        // Added second, directly after Route Conduit.
        panel.AddItem(zoneData);

        // Batch run collection / rebuild. Discovery never modifies; the
        // rebuild command applies license policy.
        var runTemplateData = new UiButton(
            name:          "RecordRebuildRun",
            text:          "Record /\nRebuild Runs",
            assemblyName:  typeof(RibbonBuilder).Assembly.Location,
            className:     typeof(Commands.RecordRebuildRunsCommand).FullName!)
        {
            ToolTip         = "Collect and rebuild one or many conduit runs — from the host model or a Revit link — at original coordinates or a chosen point.",
            LongDescription = "Scan complete conduit runs (selected / active view / whole project) from the current model or a Revit link, review them in a table (status, size, type, length), then rebuild the selected runs at their original XYZ, a picked start point, or an offset — with rotation, mirror, reverse, batch-vs-per-run transforms, type/level mapping for links, and duplicate/conflict handling. Creates real native conduit + fittings; each run's per-conduit geometry is preserved exactly. Discovery is read-only; rebuilding uses the Route Conduit license policy and is fully atomic.",
            LargeImage      = ResourceLoader.LoadImage("Route.RecordRebuild32"),
            Image           = ResourceLoader.LoadImage("Route.RecordRebuild16")
        };

        // Added third on the Routing panel. Its tooltips describe scanning that leaves the model
        // unchanged and rebuilding that goes through the license policy.
        panel.AddItem(runTemplateData);

        // Rolling Offset — joins two PARALLEL conduits with a 3D rolling offset
        // (45° default) using the selected conduit type's Bend family.
        var rollingOffsetData = new UiButton(
            name:          "RollingOffset",
            text:          "Rolling\nOffset",
            assemblyName:  typeof(RibbonBuilder).Assembly.Location,
            className:     typeof(Commands.RollingOffsetCommand).FullName!)
        {
            ToolTip         = "Join two parallel conduits with a rolling offset.",
            LongDescription = "Select two straight, parallel conduits that each have an available (unconnected) end, choose the bend angle (default 45°), and ConduitRouteIQ computes the 3D offset from the actual conduit directions, trims or extends the two free ends, and creates exactly one connecting conduit with two elbow fittings using the conduit type's Bend family. The selected conduits keep their identity, connected far ends, size, type, and parameters. The whole operation is atomic: if either elbow fails it is fully rolled back.",
            LargeImage      = ResourceLoader.LoadImage("Route.RollingOffset32"),
            Image           = ResourceLoader.LoadImage("Route.RollingOffset16")
        };

        // Added fourth, after the batch run button.
        panel.AddItem(rollingOffsetData);

        // Kick 90 — joins two CROSSING (not parallel) conduits with a kick + 90°:
        // one kick elbow at the chosen angle (default 45°) on the FIRST conduit and
        // one 90° elbow on the SECOND, using the conduit type's Bend family.
        var kick90Data = new UiButton(
            name:          "Kick90",
            text:          "Kick\n90",
            assemblyName:  typeof(RibbonBuilder).Assembly.Location,
            className:     typeof(Commands.Kick90Command).FullName!)
        {
            ToolTip         = "Join two conduits with a kick + 90° (one kick elbow, one 90° elbow).",
            LongDescription = "Select two straight conduits that each have an available (unconnected) end, choose the kick angle (default 45°), and ConduitRouteIQ computes the connecting run from the actual conduit directions: a kick elbow at the chosen angle on the first conduit and a 90° elbow on the second, with exactly one connecting conduit. Both selected conduits keep their identity, connected far ends, size, type, and parameters. The operation is atomic and the placed fitting angles are verified before it is kept; any failure is fully rolled back.",
            LargeImage      = ResourceLoader.LoadImage("Route.Kick9032"),
            Image           = ResourceLoader.LoadImage("Route.Kick9016")
        };

        // Added last on the Routing panel. Its comment and tooltip separate it from Rolling
        // Offset, since it joins crossing conduits rather than parallel ones.
        panel.AddItem(kick90Data);

        // ---- Reporting panel (LengthIQ) ------------------------------------
        var reportingPanel = FindOrCreatePanel(app, ReportingPanelName);
        // Created after the Routing panel is filled, so on a new tab the Reporting panel sits
        // after Routing. Its buttons use "Report." icon keys instead of "Route." keys.
        var lengthIQData = new UiButton(
            name:          "LengthIQ",
            text:          "LengthIQ",
            assemblyName:  typeof(RibbonBuilder).Assembly.Location,
            className:     typeof(Commands.LengthIQCommand).FullName!)
        {
            ToolTip         = "Report electrical circuit and conduit lengths to Excel.",
            LongDescription = "Exports circuit lengths from modeled conduit, Revit electrical circuits, and A-B estimates with routing allowance — including a material takeoff and QA report. Read-only: the model is never modified.",
            LargeImage      = ResourceLoader.LoadImage("Report.LengthIQ32"),
            Image           = ResourceLoader.LoadImage("Report.LengthIQ16")
        };
        // First button on the Reporting panel.
        reportingPanel.AddItem(lengthIQData);

        // Run Inspector — read-only length/bend inspection window.
        var runLookupData = new UiButton(
            name:          "RunLookup",
            text:          "Run\nInspector",
            assemblyName:  typeof(RibbonBuilder).Assembly.Location,
            className:     typeof(Commands.RunLookupCommand).FullName!)
        {
            ToolTip         = "Inspect conduits and runs — size, length, bends vs a configured limit, circuit/from/to — read-only.",
            LongDescription = "Select conduits/fittings (or pre-select them), choose a scope — selected elements, entire native runs, or all physically-connected conduit traced through real connectors (stopping at equipment) — and review a sortable, filterable table of Run/ID, size, total bend angle, bend count, a bend-limit review (vs a configurable limit, evaluated between approved pull points where topology allows), circuit/from/to and any extra parameter columns, with a checked-row totals footer. Filter by length, search, or over-limit; drag and persist columns; Show in Model, copy, and CSV/Excel export are built in. The model, parameters, view overrides, and Undo history are never changed.",
            LargeImage      = ResourceLoader.LoadImage("Report.RunLookup32"),
            Image           = ResourceLoader.LoadImage("Report.RunLookup16")
        };
        // Second Reporting button. Its tooltip says the inspector changes neither the model nor
        // Undo history.
        reportingPanel.AddItem(runLookupData);

        // License — view trial status or activate a license key.
        var licenseData = new UiButton(
            name:          "License",
            text:          "License",
            assemblyName:  typeof(RibbonBuilder).Assembly.Location,
            className:     typeof(Commands.ShowLicenseCommand).FullName!)
        {
            ToolTip         = "View trial status or activate a ConduitRouteIQ license key.",
            LongDescription = "Shows the current license state (trial days remaining, licensed, or expired) and activates a pasted CRIQ1 license key. Includes Copy Diagnostics for support requests.",
            LargeImage      = ResourceLoader.LoadImage("Report.License32"),
            Image           = ResourceLoader.LoadImage("Report.License16")
        };
        // Third Reporting button, opening the license state and key activation command.
        reportingPanel.AddItem(licenseData);

        // About — version, publisher, and license status.
        var aboutData = new UiButton(
            name:          "About",
            text:          "About",
            assemblyName:  typeof(RibbonBuilder).Assembly.Location,
            className:     typeof(Commands.AboutCommand).FullName!)
        {
            ToolTip         = "About ConduitRouteIQ — version, publisher, and license status.",
            LongDescription = "Shows the ConduitRouteIQ version, © 2026 QuareNex LLC, a link to quarenex.example, and the current license/trial status.",
            LargeImage      = ResourceLoader.LoadImage("Report.About32"),
            Image           = ResourceLoader.LoadImage("Report.About16")
        };
        // Last button added, so About sits at the right end of the Reporting panel.
        reportingPanel.AddItem(aboutData);
    }

    /// <summary>
    /// Returns the panel on TabName whose name matches panelName, ignoring case, or creates a new
    /// one if none matches. For example, asking for "Reporting" when a panel "REPORTING" exists
    /// returns that panel. It relies on Build having created the tab first.
    /// </summary>
    private static UiPanel FindOrCreatePanel(UIControlledApplication app, string panelName)
    {
        // GetRibbonPanels(TabName) lists only this tab's panels, so panels with the same name on
        // other tabs are never matched.
        var existing = app.GetRibbonPanels(TabName).FirstOrDefault(p => string.Equals(p.Name, panelName, StringComparison.OrdinalIgnoreCase));
        // Creates the panel only when no match was found, so calling this twice for one name gives
        // back the same panel.
        return existing ?? app.CreateRibbonPanel(TabName, panelName);
    }
}
