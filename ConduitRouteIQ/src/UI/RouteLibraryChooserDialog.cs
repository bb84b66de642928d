/*
 * Shows a modal grid of every saved route group and standalone route in a RunTemplateLibrary, each
 * row with a pick check box, and lets the user load, delete, export or import them. Reload reads
 * the library into rows whose Tag holds the group or template object, and GatherChecked turns
 * checked rows back into two lists. Load Selected or a double-click fills ChosenGroups and
 * ChosenRoutes and closes with OK for the caller. Delete, Export and Import act on the library
 * directly and then reload. Load, Delete and Export are enabled only while at least one row is
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// The workspace form opens this dialog and, after an OK result, reads ChosenRoutes and
    /// ChosenGroups.
    /// </summary>
    internal sealed class RouteLibraryChooserDialog : Form
    {
        private readonly RunTemplateLibrary _library;
        private readonly DataGridView _grid;
        /// <summary>
        /// The load, delete and export buttons are kept as fields so UpdateEnabled can toggle them.
        /// Import needs no checked rows, so it stays a local.
        /// </summary>
        private readonly Button _loadBtn;
        private readonly Button _deleteBtn;
        private readonly Button _exportBtn;
        /// <summary>
        /// Its text and colour are set only through SetStatus.
        /// </summary>
        private readonly Label _status;

        /// <summary>Groups chosen by the user to load (same order as DataGridView rows).</summary>
        public List<ConduitRouteGroup> ChosenGroups { get; } = new List<ConduitRouteGroup>();

        /// <summary>Standalone routes chosen by the user to load.</summary>
        public List<ConduitRunTemplate> ChosenRoutes { get; } = new List<ConduitRunTemplate>();

        public RouteLibraryChooserDialog(RunTemplateLibrary library)
        {
            // A null library throws at once, since Reload and every action use it.
            _library = library ?? throw new ArgumentNullException(nameof(library));

            Text = "Load Saved Routes";
            Font = new Font("Segoe UI", 9F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(920, 520);
            MinimumSize = new Size(760, 400);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            StartPosition = FormStartPosition.CenterParent;

            var guide = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 26,
                Padding = new Padding(4, 4, 4, 0),
                Text = "Check route(s) or group(s), then Load Selected. Manage the local library with Delete / Export / Import. A group loads all its runs together; already-loaded entries are not added twice.",
                ForeColor = Color.DimGray
            };

            // The grid is editable only so the pick check boxes can toggle. Every text column is
            // made read-only below, and EditOnEnter lets a single click change a box.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                BackgroundColor = SystemColors.Window,
                ReadOnly = false,
                EditMode = DataGridViewEditMode.EditOnEnter,
                ShowCellToolTips = true
            };
            // Leftmost selection checkbox column.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "pick",
                HeaderText = "",
                FillWeight = 4F,
                ReadOnly = false
            });
            // Column order must match the value order passed to Rows.Add in Reload, after the pick
            // value.
            AddText("kind", "Kind", 9);
            AddText("name", "Name", 18);
            AddText("desc", "Description", 22);
            AddText("runs", "Runs", 5);
            AddText("segs", "Segments", 8);
            AddText("fits", "Fittings", 7);
            AddText("dt", "Diameter / Type", 18);
            AddText("date", "Saved / Modified", 12);
            // Every visible column is read-only (except the single per-row checkbox above).
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                if (c.Name != "pick")
                {
                    c.ReadOnly = true;
                }
            }
            // Commit a checkbox toggle as soon as it is clicked so the button state tracks it.
            _grid.CurrentCellDirtyStateChanged += delegate
            {
                if (_grid.IsCurrentCellDirty)
                {
                    // Without committing here, a check box change would not raise CellValueChanged
                    // until the cell lost focus, so the buttons would lag one click behind.
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            _grid.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Only changes in the pick column affect button state. A negative RowIndex is the
                // header row.
                if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "pick")
                {
                    UpdateEnabled();
                }
            };
            // Double-clicking a row checks it and loads it straight away.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0)
                {
                    CheckRow(e.RowIndex, true);
                    // ConfirmLoad gathers every checked row, so rows checked earlier load together
                    // with the double-clicked one.
                    ConfirmLoad();
                }
            };

            Panel buttonPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                Padding = new Padding(8, 6, 8, 8)
            };
            // Six cells: Delete, Export and Import on the left, a 100% spacer in column 3 that
            // pushes the rest right, then Cancel and Load.
            TableLayoutPanel buttonTableLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 1
            };
            buttonTableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            buttonTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            buttonTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            buttonTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            buttonTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            buttonTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            buttonTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _deleteBtn = MakeButton("Delete", AnchorStyles.Left);
            _exportBtn = MakeButton("Export / Share…", AnchorStyles.Left);
            Button importBtn = MakeButton("Import…", AnchorStyles.Left);
            _loadBtn = MakeButton("Load Selected", AnchorStyles.Right);
            Button cancelBtn = MakeButton("Cancel", AnchorStyles.Right);
            // Cancel closes the dialog with a Cancel result, leaving the Chosen lists as they
            // were.
            cancelBtn.DialogResult = DialogResult.Cancel;
            _deleteBtn.Click += OnDelete;
            _exportBtn.Click += OnExport;
            importBtn.Click += OnImport;
            // Load goes through ConfirmLoad rather than a fixed DialogResult, so nothing closes
            // when no row is checked.
            _loadBtn.Click += delegate { ConfirmLoad(); };

            buttonTableLayout.Controls.Add(_deleteBtn, 0, 0);
            buttonTableLayout.Controls.Add(_exportBtn, 1, 0);
            buttonTableLayout.Controls.Add(importBtn, 2, 0);
            buttonTableLayout.Controls.Add(cancelBtn, 4, 0);
            buttonTableLayout.Controls.Add(_loadBtn, 5, 0);
            // Enter triggers Load Selected through AcceptButton, which follows the same
            // ConfirmLoad path.
            buttonPanel.Controls.Add(buttonTableLayout); AcceptButton = _loadBtn;
            CancelButton = cancelBtn;
            _status = new Label
            {
                Dock = DockStyle.Bottom,
                AutoSize = false,
                Height = 22,
                ForeColor = Color.DimGray,
                Padding = new Padding(6, 2, 6, 0)
            };

            // The guide is added last and docks first at the top. The button panel, then the
            // status line, stack from the bottom, and the grid fills the rest.
            Controls.Add(_grid);
            Controls.Add(_status);
            Controls.Add(buttonPanel);
            Controls.Add(guide);

            Reload();

            // Make the library modal chrome-themed. Done AFTER Reload() - applying it
            // before the grid has rows left the form presenting as a blank themed shell.
            try
            {
                Velrato.Shared.UI.IqChrome.Apply(this, IqUiContext.Current, null, null, true, false, true);
            }
            catch
            {
                // Theming is cosmetic; never let it block the library from opening.
            }
        }
        /// <summary>
        /// FillWeight values are relative shares of the width. The weights total 103, so
        /// Description (22) gets about 21% and Kind (9) about 9%.
        /// </summary>
        private void AddText(string name, string header, int weight)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                FillWeight = weight
            });
        }

        private static Button MakeButton(string text, AnchorStyles side)
        {
            // GrowAndShrink lets a long caption widen the button past the theme minimum. The
            // Anchor side decides which edge of its table cell the button hugs.
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(Velrato.Shared.UI.IqTheme.ButtonW, Velrato.Shared.UI.IqTheme.ButtonH),
                Margin = new Padding(4, 3, 4, 3),
                Padding = new Padding(6, 0, 6, 0),
                Anchor = side
            };
        }

        // ---- Data ------------------------------------------------------------
        private void Reload()
        {
            LibraryContents contents;
            // The whole library is read before the grid is touched. If reading throws, the old
            // rows stay and only the status shows the error.
            try
            {
                contents = _library.ListAll();
            }
            catch (Exception ex)
            {
                SetStatus("Could not read the library: " + ex.Message, true);
                return;
            }

            // Cleared only after a successful read.
            _grid.Rows.Clear();
            // Groups first so related routes sit with (or just before) their members.
            foreach (ConduitRouteGroup g in contents.Groups)
            {
                // Values follow column order, with the pick cell first and unchecked. The Tag set
                // below is how GatherChecked later tells a group from a route.
                int r = _grid.Rows.Add(
                    false,
                    "Group",
                    Blank(g.Name, "(unnamed group)"),
                    g.Description ?? "",
                    g.MemberCount,
                    g.TotalSegments,
                    g.TotalFittings,
                    g.DiameterTypeSummary(MultiRunWorkspaceForm.FormatInchesPublic),
                    SavedDate(g.ModifiedUtc, g.CreatedUtc));
                _grid.Rows[r].Tag = g;
                // A tinted background sets group rows apart from routes.
                _grid.Rows[r].DefaultCellStyle.BackColor = Color.FromArgb(235, 242, 250);
            }
            foreach (ConduitRunTemplate t in contents.Routes)
            {
                // A standalone route always counts as one run.
                int r = _grid.Rows.Add(
                    false,
                    "Route",
                    Blank(t.Name, "(unnamed)"),
                    t.Description ?? "",
                    1,
                    SegCount(t),
                    FitCount(t),
                    DiaType(t),
                    SavedDate(t.ModifiedUtc, t.CreatedUtc));
                _grid.Rows[r].Tag = t;
            }

            // Status priority: read errors first, even when other items loaded, then an empty
            // library, then the counts.
            if (contents.Errors != null && contents.Errors.Count > 0)
            {
                SetStatus(contents.Errors.Count + " file(s) could not be read and were skipped.", true);
            }
            else if (contents.Routes.Count == 0 && contents.Groups.Count == 0)
            {
                SetStatus("The library is empty. Use Import to add a shared .criqroute package.", false);
            }
            else
            {
                SetStatus(contents.Routes.Count + " route(s) and " + contents.Groups.Count + " group(s).", false);
            }
            // Rows were just rebuilt unchecked, so this disables Load, Delete and Export.
            UpdateEnabled();
        }

        private void CheckRow(int r, bool on)
        {
            // Assigning the value raises CellValueChanged, which refreshes the button state.
            _grid.Rows[r].Cells["pick"].Value = on;
        }

        private void UpdateEnabled()
        {
            // Any() stops at the first checked row.
            bool any = CheckedRows().Any();
            _loadBtn.Enabled = any;
            _deleteBtn.Enabled = any;
            _exportBtn.Enabled = any;
        }

        private IEnumerable<DataGridViewRow> CheckedRows()
        {
            // Lazy filter: each enumeration re-reads the pick cells at that moment.
            return _grid.Rows.Cast<DataGridViewRow>().Where(row => Truthy(row.Cells["pick"].Value));
        }

        /// <summary>
        /// Collects the checked rows' underlying objects, keeping groups and standalone
        /// routes separate so the saver/exporter preserves the tree shape.
        /// </summary>
        private void GatherChecked(out List<ConduitRunTemplate> routes, out List<ConduitRouteGroup> groups)
        {
            // Fresh lists on every call, so the caller owns what it receives.
            routes = new List<ConduitRunTemplate>();
            groups = new List<ConduitRouteGroup>();
            foreach (DataGridViewRow row in CheckedRows())
            {
                // Tags are tested as a group first, then as a template. A row with neither is
                // ignored.
                ConduitRouteGroup g = row.Tag as ConduitRouteGroup;
                if (g != null)
                {
                    groups.Add(g);
                    continue;
                }
                ConduitRunTemplate t = row.Tag as ConduitRunTemplate;
                if (t != null)
                {
                    routes.Add(t);
                }
            }
        }

        // ---- Load ------------------------------------------------------------
        private void ConfirmLoad()
        {
            // Clears earlier picks so a repeated Load does not append duplicates.
            ChosenGroups.Clear();
            ChosenRoutes.Clear();
            List<ConduitRunTemplate> routes;
            List<ConduitRouteGroup> groups;
            GatherChecked(out routes, out groups);
            ChosenRoutes.AddRange(routes);
            ChosenGroups.AddRange(groups);
            // With nothing checked the dialog stays open and the Chosen lists are left empty.
            if (ChosenGroups.Count == 0 && ChosenRoutes.Count == 0)
            {
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        // ---- Delete ----------------------------------------------------------
        private void OnDelete(object sender, EventArgs e)
        {
            List<ConduitRunTemplate> routes;
            List<ConduitRouteGroup> groups;
            GatherChecked(out routes, out groups);
            // Counts rows by kind so the confirmation can read, for example, "2 group(s) and 3
            // route(s) will be removed."
            int total = routes.Count + groups.Count;
            if (total == 0)
            {
                return;
            }
            var msg = new System.Text.StringBuilder();
            msg.Append("Delete the selected saved item(s) from your local ConduitRouteIQ library?\n\n");
            if (groups.Count > 0)
            {
                msg.Append(groups.Count + " group(s)");
            }
            if (groups.Count > 0 && routes.Count > 0)
            {
                msg.Append(" and ");
            }
            if (routes.Count > 0)
            {
                msg.Append(routes.Count + " route(s)");
            }
            msg.Append(" will be removed.\n\n");
            msg.Append("This only removes saved route definitions from the library. It does NOT delete any conduit or elements from your Revit model. This cannot be undone.");
            if (MessageBox.Show(this, msg.ToString(), "Confirm delete",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }
            // Each item is attempted on its own. A false return or an exception counts as failed,
            // and the loop carries on.
            int removed = 0;
            int failed = 0;
            foreach (ConduitRouteGroup g in groups)
            {
                try
                {
                    if (_library.DeleteGroup(g.GroupId)) removed++;
                    else failed++;
                }
                catch
                {
                    failed++;
                }
            }
            foreach (ConduitRunTemplate t in routes)
            {
                try
                {
                    if (_library.Delete(t.TemplateId)) removed++;
                    else failed++;
                }
                catch
                {
                    failed++;
                }
            }
            // Reload runs before SetStatus because Reload writes its own status. The delete result
            // must come second to stay visible.
            Reload();
            SetStatus("Deleted " + removed + " item(s)" + (failed > 0 ? " (" + failed + " could not be removed)." : "."), failed > 0);
        }

        // ---- Export ----------------------------------------------------------
        private void OnExport(object sender, EventArgs e)
        {
            List<ConduitRunTemplate> routes;
            List<ConduitRouteGroup> groups;
            GatherChecked(out routes, out groups);
            int total = routes.Count + groups.Count;
            if (total == 0)
            {
                return;
            }
            // A single checked item suggests its own sanitized name. Several items share a fixed
            // name.
            string suggested = SuggestedExportName(routes, groups);
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "Export ConduitRouteIQ route package";
                sfd.Filter = "ConduitRouteIQ route package (*.criqroute)|*.criqroute";
                sfd.FileName = suggested;
                sfd.AddExtension = true;
                // DefaultExt takes the extension without its leading dot.
                sfd.DefaultExt = ".criqroute".TrimStart('.');
                sfd.OverwritePrompt = true;
                if (sfd.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // Packages every checked route and group with a UTC timestamp and this
                    // assembly's version, then writes the JSON text to the chosen path.
                    CriqRoutePackage package = RoutePackageService.Build(routes, groups, NowUtc(), AppVersion());
                    ConduitRouteIQ.Utilities.AtomicFile.WriteAllText(sfd.FileName, package.ToJson());
                    SetStatus("Exported " + routes.Count + " route(s) and " + groups.Count + " group(s) to " + Path.GetFileName(sfd.FileName) + ".", false);
                }
                catch (Exception ex)
                {
                    // A failure is reported both in the status line and in a message box. The grid
                    // is not reloaded.
                    SetStatus("Export failed: " + ex.Message, true);
                    MessageBox.Show(this, "Export failed:\n\n" + ex.Message, "Export",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // ---- Import ----------------------------------------------------------
        private void OnImport(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = "Import ConduitRouteIQ route package";
                ofd.Filter = "ConduitRouteIQ route package (*.criqroute)|*.criqroute|All files (*.*)|*.*";
                // Several files can be chosen. Each is parsed, validated and imported on its own,
                // so one bad file does not stop the others.
                ofd.Multiselect = true;
                ofd.CheckFileExists = true;
                if (ofd.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                int imported = 0;
                int skipped = 0;
                var bad = new List<string>();
                foreach (string p in ofd.FileNames)
                {
                    try
                    {
                        string json = File.ReadAllText(p);
                        CriqRoutePackage package = RoutePackageService.ParseJson(json);
                        RoutePackageService.Validate(package);
                        // Importing into an existing library is treated cautiously -
                        // detect name conflicts and let the user choose rename, skip
                        // the conflicting items, or cancel this file.
                        List<string> conflicts = RoutePackageService.FindNameConflicts(_library, package);
                        // Without name conflicts, the rename mode is passed but has nothing to
                        // rename.
                        ImportConflictMode mode = ImportConflictMode.RenameToCopy;
                        if (conflicts.Count > 0)
                        {
                            DialogResult r = MessageBox.Show(this,
                                conflicts.Count + " item(s) in '" + Path.GetFileName(p) +
                                "' have the same name as items already in your library:\n\n  " +
                                string.Join("\n  ", conflicts.Take(8)) + (conflicts.Count > 8 ? "\n  …" : "") + "\n\n" +
                                "Yes  = import them as copies (renamed \"(imported)\")\n" +
                                "No   = skip the conflicting item(s)\n" +
                                "Cancel = don't import this file",
                                "Name conflicts",
                                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                            // Cancel skips only this file. The loop goes on with the next one.
                            if (r == DialogResult.Cancel) continue;
                            // No skips the clashing items. Yes imports them under a renamed copy.
                            mode = r == DialogResult.No ? ImportConflictMode.Skip : ImportConflictMode.RenameToCopy;
                        }
                        ImportOutcome result = RoutePackageService.ImportInto(_library, package, mode, NowUtc());
                        // Imported and skipped totals accumulate over all files.
                        imported += result.TotalImported;
                        skipped += result.TotalSkipped;
                    }
                    catch (UnsupportedPackageVersionException vx)
                    {
                        // Each rejection is recorded with its file name for the summary box shown
                        // after the loop.
                        bad.Add(Path.GetFileName(p) + ": " + vx.Message);
                    }
                    catch (RoutePackageFormatException fx)
                    {
                        bad.Add(Path.GetFileName(p) + ": " + fx.Message);
                    }
                    catch (Exception ex)
                    {
                        bad.Add(Path.GetFileName(p) + ": " + ex.Message);
                    }
                }
                // Reload runs before SetStatus so the import summary is not overwritten by
                // Reload's own status.
                Reload();
                if (bad.Count > 0)
                {
                    MessageBox.Show(this,
                        "Some package(s) could not be imported (your library was left unchanged for those):\n\n  " +
                        string.Join("\n  ", bad),
                        "Import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // The summary looks like "Imported 4 item(s), skipped 1, 2 file(s) rejected." and
                // turns red when any file was rejected.
                SetStatus("Imported " + imported + " item(s)" + (skipped > 0 ? ", skipped " + skipped : "") +
                          (bad.Count > 0 ? ", " + bad.Count + " file(s) rejected." : "."), bad.Count > 0);
            }
        }

        // ---- Helpers ---------------------------------------------------------
        private void SetStatus(string text, bool error)
        {
            // A null text shows as empty. Errors are red and everything else grey.
            _status.Text = text ?? "";
            _status.ForeColor = error ? Color.Firebrick : Color.DimGray;
        }

        private static string SuggestedExportName(List<ConduitRunTemplate> routes, List<ConduitRouteGroup> groups)
        {
            if (routes.Count + groups.Count == 1)
            {
                // A count of one with a single group means there are no routes. A null name falls
                // back to "group" or "route" before sanitizing.
                string name = groups.Count == 1 ? (groups[0].Name ?? "group") : (routes[0].Name ?? "route");
                return Sanitize(name);
            }
            return "ConduitRouteIQ-routes";
        }

        private static string Sanitize(string s)
        {
            // Blank or whitespace names become "route".
            if (string.IsNullOrWhiteSpace(s))
            {
                return "route";
            }
            // Every character invalid in a file name becomes '_', so "A/B: main" becomes "A_B_
            // main".
            char[] bad = Path.GetInvalidFileNameChars();
            char[] chars = s.ToCharArray();
            foreach (char b in bad)
            {
                for (int i = 0; i < chars.Length; i++)
                {
                    if (chars[i] == b) chars[i] = '_';
                }
            }
            return new string(chars);
        }

        private static string NowUtc()
        {
            // ISO 8601 round-trip text in UTC, independent of the user's culture.
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        private static string AppVersion()
        {
            try
            {
                System.Reflection.AssemblyInformationalVersionAttribute info =
                    typeof(RouteLibraryChooserDialog).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
                // Prefers the informational version. Text from the first '+' onward is dropped,
                // and a '+' at position 0 keeps the whole string.
                if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
                {
                    string v = info.InformationalVersion;
                    int plus = v.IndexOf('+');
                    return plus > 0 ? v.Substring(0, plus) : v;
                }
                // Falls back to the assembly version. "unknown" covers a missing version or any
                // reflection failure.
                Version version = typeof(RouteLibraryChooserDialog).Assembly.GetName().Version;
                return version != null ? version.ToString() : "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        private static bool Truthy(object v)
        {
            // Only a boxed true counts. null, DBNull and false all read as unchecked.
            return v is bool && (bool)v;
        }

        private static string Blank(string s, string fallback)
        {
            return string.IsNullOrWhiteSpace(s) ? fallback : s;
        }

        private static int SegCount(ConduitRunTemplate t)
        {
            // A null segment list counts as zero.
            return t.Segments == null ? 0 : t.Segments.Count;
        }

        private static int FitCount(ConduitRunTemplate t)
        {
            // Fittings are elbows plus couplings.
            return t.ElbowCount + t.CouplingCount;
        }

        private static string DiaType(ConduitRunTemplate t)
        {
            // A zero or negative diameter shows a dash. 0.1 ft shows as 1 1/4", followed by two
            // spaces and the type name.
            string dia = t.DiameterFeet > 0 ? MultiRunWorkspaceForm.FormatInchesPublic(t.DiameterFeet) : "—";
            string type = string.IsNullOrWhiteSpace(t.ConduitTypeName) ? "(type not set)" : t.ConduitTypeName;
            return dia + "  " + type;
        }

        private static string SavedDate(string modifiedUtc, string createdUtc)
        {
            // The modified time wins over the created time when both are present.
            string raw = !string.IsNullOrWhiteSpace(modifiedUtc) ? modifiedUtc : createdUtc;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "—";
            }
            DateTime dt;
            // RoundtripKind keeps the stored kind, so UTC text is converted to local time for
            // display.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
            {
                return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            // Text that does not parse as a date is shown unchanged.
            return raw;
        }
    }
}
