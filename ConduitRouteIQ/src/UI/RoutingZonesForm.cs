/*
 * Lets the user list, create, edit and delete the drawn zones of a ZoneCatalog inside a
 * modal-style WinForms dialog. The constructor stores the catalog, the level choices and an
 * optional selection bounding box, builds the controls, and then fills the list. Choosing a list
 * row loads that zone into the text boxes. "Apply Changes" builds a replacement RoutingZone from
 * the fields, validates it and upserts it into the catalog. Every change sets Dirty and queues
 * zone ids in ZonesToRemoveGraphics, while the graphics and highlight buttons only set request
 * properties and close the form, leaving the host to act on them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Routing-zone manager: browse / create / edit / delete the drawn routing zones.
    /// The actions it raises (persist the catalog, show/hide zone graphics, highlight a zone)
    /// are exposed as properties for the host to act on after the form closes.
    /// </summary>
    public sealed class RoutingZonesForm : Form
    {
        /// <summary>
        /// Edited in place by every create, apply and delete, and never null after construction.
        /// </summary>
        private readonly ZoneCatalog _catalog;
        private readonly List<LevelChoice> _levels;
        private readonly bool _hasSelection;
        /// <summary>
        /// Selection bounding box in feet; only NewZone(true) reads it, and only when _hasSelection
        /// is true.
        /// </summary>
        private readonly double _selMinX, _selMinY, _selMaxX, _selMaxY, _selMinZ, _selMaxZ;

        private ListBox _list;
        private TextBox _txtName;
        private TextBox _txtMinX, _txtMinY, _txtMaxX, _txtMaxY, _txtBottom, _txtTop;
        private ComboBox _cboLevel;
        private Label _lblRefs;
        /// <summary>
        /// True while the list or editor is being filled from code, so LoadSelectedIntoEditor
        /// returns early instead of reacting to intermediate SelectedIndexChanged events.
        /// </summary>
        private bool _loading;

        /// <summary>The live catalog (the host persists it when <see cref="Dirty"/>).</summary>
        public ZoneCatalog Catalog { get { return _catalog; } }
        /// <summary>True if the user created/edited/deleted zones — host should persist.</summary>
        public bool Dirty { get; private set; }
        /// <summary>User asked to (re)draw graphics for ALL routes and visible zones.</summary>
        public bool RequestShowAllGraphics { get; private set; }
        /// <summary>User asked to clear all graphics.</summary>
        public bool RequestHideAllGraphics { get; private set; }
        /// <summary>Non-null: user asked to highlight this zone id.</summary>
        public string HighlightZoneId { get; private set; }
        /// <summary>Zone ids whose stale graphics the host should purge.</summary>
        public List<string> ZonesToRemoveGraphics { get; } = new List<string>();

        /// <summary>
        /// The bounds arrive as min X, Y, Z and then max X, Y, Z. When hasSelection is false they
        /// are stored but never used.
        /// </summary>
        public RoutingZonesForm(ZoneCatalog catalog, IEnumerable<LevelChoice> levels,
            bool hasSelection, double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            // A null catalog is replaced by an empty one, so Catalog then returns that new
            // instance rather than anything the caller holds.
            _catalog = catalog ?? new ZoneCatalog();
            // Materialized once so the combo items and NewZone's FirstOrDefault see the same
            // order.
            _levels = (levels ?? Enumerable.Empty<LevelChoice>()).ToList();
            _hasSelection = hasSelection;
            _selMinX = minX; _selMinY = minY; _selMinZ = minZ;
            _selMaxX = maxX; _selMaxY = maxY; _selMaxZ = maxZ;
            BuildUi();
            // Passing null selects the alphabetically first zone, if there is any.
            ReloadList(null);
        }

        // ------------------------------------------------------------------ UI

        private void BuildUi()
        {
            Text = "Routing Zones";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 460);
            MinimumSize = new Size(680, 420);
            Font = new Font("Segoe UI", 9f);

            // The first column is a fixed 250 px list and the second takes the remaining width;
            // the auto-sized second row holds only the Close button.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(10) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Left: zone list + create/delete actions.
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            // This event fires for user clicks and for selections made from code, and ReloadList
            // suppresses the latter through _loading.
            _list.SelectedIndexChanged += (s, e) => LoadSelectedIntoEditor();
            left.Controls.Add(_list, 0, 0);

            var leftButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            leftButtons.Controls.Add(Btn("New", (s, e) => NewZone(false)));
            leftButtons.Controls.Add(Btn("New from Selection", (s, e) => NewZone(true)));
            leftButtons.Controls.Add(Btn("Delete", (s, e) => DeleteZone()));
            leftButtons.Controls.Add(Btn("Highlight", (s, e) => Highlight()));
            // These two buttons only record the request and close; nothing is drawn until the host
            // reads the flags after the form has gone.
            leftButtons.Controls.Add(Btn("Show Graphics (all)", (s, e) => { RequestShowAllGraphics = true; Close(); }));
            leftButtons.Controls.Add(Btn("Hide Graphics (all)", (s, e) => { RequestHideAllGraphics = true; Close(); }));
            left.Controls.Add(leftButtons, 0, 1);
            root.Controls.Add(left, 0, 0);

            // Right: editor.
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Padding = new Padding(10, 0, 0, 0) };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // AddRow appends rows in call order, so the order of these calls is the on-screen
            // order of the editor fields.
            _txtName = Row(right, "Name");
            _cboLevel = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 0, 2) };
            foreach (var lv in _levels) _cboLevel.Items.Add(lv);
            AddRow(right, "Level", _cboLevel);
            _txtBottom = Row(right, "Bottom Z (ft)");
            _txtTop = Row(right, "Top Z (ft)");
            _txtMinX = Row(right, "Min X (ft)"); _txtMinY = Row(right, "Min Y (ft)");
            _txtMaxX = Row(right, "Max X (ft)"); _txtMaxY = Row(right, "Max Y (ft)");

            var editButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            editButtons.Controls.Add(Btn("Apply Changes", (s, e) => ApplyEditor()));
            editButtons.Controls.Add(Btn("Show References", (s, e) => ShowReferences()));
            // The empty label keeps the buttons in column 1, aligned with the input boxes.
            AddRow(right, "", editButtons);

            _lblRefs = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 6, 0, 0) };
            AddRow(right, "", _lblRefs);
            root.Controls.Add(right, 1, 0);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            var btnClose = Btn("Close", (s, e) => Close());
            bottom.Controls.Add(btnClose);
            root.Controls.Add(bottom, 1, 1);

            Controls.Add(root);
            // With no accept button, pressing Enter in a text box neither applies the edit nor
            // closes the form.
            AcceptButton = null;
            // Escape triggers the Close button.
            CancelButton = btnClose;
        }

        /// <summary>Wraps a click handler so a throwing handler shows a message instead of propagating.</summary>
        private Button Btn(string text, EventHandler onClick)
        {
            var b = new Button { Text = text, AutoSize = true, Margin = new Padding(3), Padding = new Padding(4, 2, 4, 2) };
            // A thrown exception becomes a message box owned by this form, and the form stays
            // open.
            b.Click += (s, e) =>
            {
                try { onClick(s, e); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Routing Zones"); }
            };
            return b;
        }

        /// <summary>Adds a labelled text box row to the editor grid and returns it.</summary>
        private TextBox Row(TableLayoutPanel host, string label)
        {
            var tb = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 2) };
            AddRow(host, label, tb);
            return tb;
        }

        private void AddRow(TableLayoutPanel host, string label, Control ctrl)
        {
            // The next row index is taken from RowCount, which starts at 0 for the editor panel.
            // The first call fills row 0 and sets RowCount to 1, the second call fills row 1, and
            // so on.
            int r = host.RowCount;
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.Controls.Add(new Label
            {
                Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 6, 0)
            }, 0, r);
            host.Controls.Add(ctrl, 1, r);
            host.RowCount = r + 1;
        }

        // ----------------------------------------------------------- list/editor

        private void ReloadList(string selectId)
        {
            // Set before Clear because both Clear and setting SelectedIndex raise
            // SelectedIndexChanged.
            _loading = true;
            try
            {
                _list.Items.Clear();
                // Only DrawnZones are listed, sorted by name case-insensitively in the current
                // culture.
                foreach (var z in _catalog.DrawnZones.OrderBy(z => z.Name, StringComparer.CurrentCultureIgnoreCase))
                    _list.Items.Add(new ZoneRow(z));
                // If selectId matches no row, nothing is selected and the editor is cleared.
                if (selectId != null)
                {
                    for (int i = 0; i < _list.Items.Count; i++)
                        if (((ZoneRow)_list.Items[i]).Zone.Id == selectId) { _list.SelectedIndex = i; break; }
                }
                else if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            }
            finally { _loading = false; }
            // Runs after _loading is reset, so the editor loads exactly once for the final
            // selection.
            LoadSelectedIntoEditor();
        }

        private RoutingZone Selected()
        {
            var z = _list.SelectedItem as ZoneRow;
            return z == null ? null : z.Zone;
        }

        private void LoadSelectedIntoEditor()
        {
            if (_loading) return;
            var z = Selected();
            // Also set during the fill so that any nested call made while fields change returns
            // early.
            _loading = true;
            try
            {
                if (z == null)
                {
                    // The level combo keeps whatever it last showed.
                    _txtName.Text = _txtBottom.Text = _txtTop.Text = _txtMinX.Text = _txtMinY.Text = _txtMaxX.Text = _txtMaxY.Text = "";
                    _lblRefs.Text = "";
                    return;
                }
                _txtName.Text = z.Name;
                _txtBottom.Text = F(z.BottomElevation);
                _txtTop.Text = F(z.TopElevation);
                _txtMinX.Text = F(z.MinX); _txtMinY.Text = F(z.MinY);
                _txtMaxX.Text = F(z.MaxX); _txtMaxY.Text = F(z.MaxY);
                // If the zone's level id is not among the choices, the first level is shown
                // instead. Applying the edit would then store that level.
                SelectLevel(z.LevelId);
                _lblRefs.Text = RefsSummary(z.Id);
            }
            finally { _loading = false; }
        }

        private void SelectLevel(long levelId)
        {
            for (int i = 0; i < _cboLevel.Items.Count; i++)
                if (((LevelChoice)_cboLevel.Items[i]).Id == levelId) { _cboLevel.SelectedIndex = i; return; }
            if (_cboLevel.Items.Count > 0) _cboLevel.SelectedIndex = 0;
        }

        private void NewZone(bool fromSelection)
        {
            // Without a model selection no zone is created.
            if (fromSelection && !_hasSelection)
            {
                MessageBox.Show(this, "Select element(s) in the model before opening Routing Zones to use their bounding box.",
                    "Routing Zones");
                return;
            }
            // New zones take the first level choice. The bottom elevation comes from its
            // Elevation, or 0 when there are no levels.
            var level = _levels.FirstOrDefault();
            double bottom = level != null ? level.Elevation : 0.0;
            double minX, minY, minZ, maxX, maxY, maxZ;
            if (fromSelection)
            {
                minX = _selMinX; minY = _selMinY; minZ = _selMinZ;
                maxX = _selMaxX; maxY = _selMaxY; maxZ = _selMaxZ;
            }
            else
            {
                // The default zone has a 10 x 10 ft footprint at the origin and is 10 ft tall from
                // the level elevation.
                minX = 0; minY = 0; maxX = 10; maxY = 10;
                minZ = bottom; maxZ = bottom + 10.0;
            }
            // The id is a 32-hex-digit GUID. A flat selection gets a 10 ft height: minZ 5 and maxZ
            // 5 give a top of 15. X and Y bounds are ordered with Min and Max, so swapped inputs
            // still form a valid footprint.
            var zone = new RoutingZone
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = NextName(),
                LevelId = level != null ? level.Id : 0,
                LevelName = level != null ? level.Name : null,
                BottomElevation = minZ,
                TopElevation = maxZ > minZ ? maxZ : minZ + 10.0,
                MinX = Math.Min(minX, maxX), MinY = Math.Min(minY, maxY),
                MaxX = Math.Max(minX, maxX), MaxY = Math.Max(minY, maxY),
                Kind = ZoneKind.Drawn,
            };
            // After the upsert, the list reloads and selects the new zone by its id.
            _catalog.UpsertZone(zone);
            Dirty = true;
            ReloadList(zone.Id);
        }

        private string NextName()
        {
            // The search starts at the drawn-zone count plus one and counts up until the name is
            // unused, ignoring case. With "Zone 1" and "Zone 2" the result is "Zone 3". With two
            // zones where one is already "Zone 3", the result is "Zone 4".
            for (int n = _catalog.DrawnZones.Count + 1; ; n++)
            {
                string candidate = "Zone " + n;
                if (!_catalog.DrawnZones.Any(z => string.Equals(z.Name, candidate, StringComparison.CurrentCultureIgnoreCase)))
                    return candidate;
            }
        }

        private void ApplyEditor()
        {
            // Edits always apply to the zone selected in the list; with no selection the button
            // does nothing.
            var z = Selected();
            if (z == null) return;
            double minX, minY, maxX, maxY, bottom, top;
            // All six fields must parse. The check stops at the first field that fails.
            if (!TryF(_txtMinX, out minX) || !TryF(_txtMinY, out minY) ||
                !TryF(_txtMaxX, out maxX) || !TryF(_txtMaxY, out maxY) ||
                !TryF(_txtBottom, out bottom) || !TryF(_txtTop, out top))
            {
                MessageBox.Show(this, "All coordinate/elevation fields must be numbers (feet).", "Routing Zones");
                return;
            }
            // The name is trimmed, and a blank name is rejected before any zone is built.
            string name = (_txtName.Text ?? "").Trim();
            if (name.Length == 0) { MessageBox.Show(this, "Name cannot be empty.", "Routing Zones"); return; }

            // A replacement object is built rather than mutating the selected zone. It keeps Id
            // and the source fields and forces Kind to Drawn. Min and max X and Y are reordered,
            // but bottom and top are not, which leaves a reversed elevation for Validate to
            // report.
            var edited = new RoutingZone
            {
                Id = z.Id, Name = name,
                MinX = Math.Min(minX, maxX), MinY = Math.Min(minY, maxY),
                MaxX = Math.Max(minX, maxX), MaxY = Math.Max(minY, maxY),
                BottomElevation = bottom, TopElevation = top,
                Kind = ZoneKind.Drawn,
                SourceElementId = z.SourceElementId, SourceLinkName = z.SourceLinkName,
            };
            // With no level selected (an empty combo), the zone keeps its existing level id and
            // name.
            var level = _cboLevel.SelectedItem as LevelChoice;
            if (level != null) { edited.LevelId = level.Id; edited.LevelName = level.Name; }
            else { edited.LevelId = z.LevelId; edited.LevelName = z.LevelName; }

            // Only the two reasons tested below add a bullet line to the message; any failure
            // still blocks the save.
            var invalid = edited.Validate();
            if (invalid.Count > 0)
            {
                MessageBox.Show(this, "The zone volume is invalid:\n" +
                    (invalid.Contains(ZoneInvalidReason.InvalidElevation) ? "• Top must be above Bottom.\n" : "") +
                    (invalid.Contains(ZoneInvalidReason.DegenerateFootprint) ? "• Min X/Y must be less than Max X/Y.\n" : ""),
                    "Routing Zones");
                return;
            }
            _catalog.UpsertZone(edited);
            Dirty = true;
            // The id is queued once, so the host can purge the zone's old graphics before
            // redrawing.
            if (!ZonesToRemoveGraphics.Contains(edited.Id)) ZonesToRemoveGraphics.Add(edited.Id);
            ReloadList(edited.Id);
        }

        private void DeleteZone()
        {
            var z = Selected();
            if (z == null) return;
            // A confirmation is asked only when at least one saved route references the zone.
            var refs = _catalog.RoutesReferencing(z.Id);
            if (refs.Count > 0)
            {
                var res = MessageBox.Show(this,
                    "Zone '" + z.Name + "' is referenced by " + refs.Count + " existing route(s).\n\n" +
                    "Deleting the zone will NOT change or reroute any installed conduit, but those routes will be flagged " +
                    "Out of Date.\n\nDelete the zone anyway?",
                    "Delete Zone", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (res != DialogResult.Yes) return;
            }
            // ReloadList(null) afterwards selects the first remaining zone, or clears the editor
            // if none remain.
            _catalog.RemoveZone(z.Id);
            if (!ZonesToRemoveGraphics.Contains(z.Id)) ZonesToRemoveGraphics.Add(z.Id);
            Dirty = true;
            ReloadList(null);
        }

        private void Highlight()
        {
            var z = Selected();
            if (z == null) return;
            HighlightZoneId = z.Id;
            // Also closes the form, so the host handles the highlight and the redraw together.
            RequestShowAllGraphics = true; // so the highlighted zone actually has graphics to show
            Close();
        }

        private void ShowReferences()
        {
            var z = Selected();
            if (z == null) return;
            // Each referencing route is listed on its own line.
            var refs = _catalog.RoutesReferencing(z.Id);
            MessageBox.Show(this,
                refs.Count == 0 ? "No saved routes reference '" + z.Name + "'."
                                : "Routes referencing '" + z.Name + "':\n\n" + string.Join("\n", refs),
                "Zone References");
        }

        private string RefsSummary(string zoneId)
        {
            // Recomputed every time a zone is loaded into the editor.
            int n = _catalog.RoutesReferencing(zoneId).Count;
            return n == 0 ? "Referenced by no routes." : "Referenced by " + n + " route(s).";
        }

        // ----------------------------------------------------------- helpers

        private sealed class ZoneRow
        {
            public readonly RoutingZone Zone;
            public ZoneRow(RoutingZone z) { Zone = z; }
            public override string ToString()
            {
                // The level suffix is omitted when the zone has no level name.
                string lvl = string.IsNullOrEmpty(Zone.LevelName) ? "" : "  [" + Zone.LevelName + "]";
                return (Zone.Name ?? "(unnamed)") + lvl;
            }
        }

        /// <summary>
        /// Formats with the invariant culture to at most four decimals and drops trailing zeros.
        /// For example, 12.5 gives "12.5" and 3.14159 gives "3.1416".
        /// </summary>
        private static string F(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        /// <summary>
        /// The invariant parse is tried first, then the current culture. For example, "2,5" fails
        /// the invariant parse and then reads as 2.5 where the culture's decimal separator is a
        /// comma.
        /// </summary>
        private static bool TryF(TextBox tb, out double v)
        {
            return double.TryParse((tb.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                || double.TryParse((tb.Text ?? "").Trim(), out v);
        }
    }
}
