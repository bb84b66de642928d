/*
 * Shows conduit run lookup results from a Revit model in one modeless window per thread, with
 * filters, totals, copy, export and column layout controls. On the first call, ShowOrActivate
 * collects data directly and builds the form. It wires an ExternalEvent handler whose callbacks
 * rebind the grid, and later calls reseed the open window. Refresh, scope changes and Show in
 * Model post requests through that handler. Results come back through OnCollectedFromRevit and are
 * marshalled onto the UI thread before BindData rebuilds columns and rows and reapplies filters
 * and totals. Column widths, order, scope and export preference live in the shared _ui settings
 * object, which is saved when the window closes. The _suppress* flags keep programmatic control
 * changes from re-entering their own event handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using ConduitRouteIQ.Commands;
using ConduitRouteIQ.Core.RunLookup;
using ConduitRouteIQ.Services;
using Velrato.Shared.UI;
using Color = System.Drawing.Color;
using ComboBox = System.Windows.Forms.ComboBox;
using Point = System.Drawing.Point;
using TextBox = System.Windows.Forms.TextBox;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Run Inspector — the ONE modeless window for the lookup feature.
    /// Singleton: ShowOrActivate re-uses the open window for the current Revit
    /// session. Refresh and Show in Model are posted through the
    /// ExternalEvent (RunLookupExternalEventHandler); its callbacks are
    /// marshalled back onto the UI thread.
    /// </summary>
    public sealed class RunLookupForm : Form
    {
        // ---------------- column keys -----------------------------------

        private const string ColSel = "__sel";
        /// <summary>
        /// These keys name the fixed grid columns and are reused as export plan keys in
        /// ExportValue. Parameter columns use their LookupColumn.Key as the grid column name, so
        /// they sit in the same Columns collection.
        /// </summary>
        private const string ColRunId = "__runid";
        private const string ColSize = "__size";
        private const string ColLen = "__len";
        private const string ColAngle = "__angle";
        private const string ColBends = "__bends";
        private const string ColLimit = "__limit";
        private const string ColStatus = "__status";

        /// <summary>
        /// Columns in this set are sorted by the underlying LookupRow numbers instead of their
        /// display text. ExportPlan also marks them as numeric, so exported cells can hold real
        /// numbers.
        /// </summary>
        private static readonly HashSet<string> NumericCols =
            new HashSet<string> { ColLen, ColAngle, ColBends };

        /// <summary>
        /// This pale background and dark foreground pair is shared by the stale/unavailable banner
        /// and by Bend Limit Review cells whose limit is exceeded.
        /// </summary>
        private static readonly Color Amber = Color.FromArgb(255, 244, 206);
        private static readonly Color AmberText = Color.FromArgb(120, 70, 0);

        // ---------------- singleton + construction ----------------------

        [ThreadStatic]
        private static RunLookupForm _instance;

        /// <summary>
        /// The open window is tracked in a [ThreadStatic] field, so only a call on the same thread
        /// finds and reuses it. A live, undisposed window is reseeded and brought to the front.
        /// Otherwise the first data set is collected synchronously here, before the window exists,
        /// so the form opens already filled.
        /// </summary>
        public static void ShowOrActivate(Document doc, List<ElementId> seeds,
            LookupScope scope, RunLookupConfig config, string projectKey)
        {
            if (_instance != null && !_instance.IsDisposed)
            {
                // Reseed posts a fresh collect instead of collecting inline. Activate failures are
                // ignored, because the reseed has already been queued.
                _instance.Reseed(doc, seeds, scope, config, projectKey);
                try { _instance.Activate(); } catch { }
                return;
            }

            // One handler and one ExternalEvent belong to each window. The handler carries the
            // document and config that each posted request uses.
            var handler = new RunLookupExternalEventHandler { Doc = doc, Config = config };
            var ev = ExternalEvent.Create(handler);
            // This first collection runs on the calling thread, in the Revit API context that
            // invoked the command. Later collections go through the external event instead.
            RunLookupData collected = RunLookupCollector.Collect(doc, seeds, scope, config);
            var form = new RunLookupForm(doc, seeds, scope, config, projectKey, handler, ev);
            // The callbacks can only be attached once the form exists. Until then, nothing has
            // been posted that could raise them.
            handler.OnCollected = form.OnCollectedFromRevit;
            handler.OnDocumentUnavailable = form.OnDocumentUnavailable;
            // _instance is set before Show, so a second ShowOrActivate during startup on this
            // thread finds this window.
            _instance = form;
            try
            {
                // _app and _docChanged are kept in fields so FormClosed can unsubscribe the exact
                // same delegate. If subscribing throws, the window still works, but it never shows
                // the "model changed" banner.
                form._app = doc.Application;
                form._docChanged = form.OnDocumentChanged;
                form._app.DocumentChanged += form._docChanged;
            }
            catch
            {
            }
            // The data is bound before Show, so the window never appears with an empty grid.
            form.BindData(collected);
            form.Show();
        }

        /// <summary>
        /// This is the document the window was opened for. OnDocumentChanged compares against it to
        /// ignore changes in other documents, and it never changes after construction.
        /// </summary>
        private readonly Document _doc;
        private string _projectKey;
        /// <summary>
        /// Seeds, scope and config are replaced by Reseed and ApplyConfig. Every RequestCollect
        /// reads the current seeds and scope.
        /// </summary>
        private List<ElementId> _seeds;
        private LookupScope _scope;
        private RunLookupConfig _config;
        /// <summary>
        /// Handler and event are owned by this form. The event is disposed in FormClosed, and all
        /// Revit work from the window is posted through it.
        /// </summary>
        private readonly RunLookupExternalEventHandler _handler;
        private readonly ExternalEvent _ev;

        /// <summary>
        /// This constructor is private, so windows are created only by ShowOrActivate, which also
        /// attaches the callbacks and the DocumentChanged subscription.
        /// </summary>
        private RunLookupForm(Document doc, List<ElementId> seeds, LookupScope scope,
            RunLookupConfig config, string projectKey,
            RunLookupExternalEventHandler handler, ExternalEvent ev)
        {
            _doc = doc;
            // A null seed list becomes empty, so RequestCollect never posts null SeedIds.
            _seeds = seeds ?? new List<ElementId>();
            _scope = scope;
            _config = config;
            _projectKey = projectKey;
            _handler = handler;
            _ev = ev;
            // UI settings are loaded before BuildUi because BuildUi reads _ui.OpenAfterExport for
            // the checkbox's initial state.
            _ui = RunLookupUiStore.LoadOrDefaults();

            // The 96 DPI base with Dpi scaling lets the fixed pixel sizes below grow
            // proportionally on high-DPI displays.
            AutoScaleDimensions = new SizeF(96f, 96f);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9f);
            Text = "Run Inspector — ConduitRouteIQ";
            MinimumSize = new Size(760, 440);
            Size = new Size(1100, 620);
            StartPosition = FormStartPosition.CenterParent;

            // Controls must exist before the closing handlers are attached, because OnFormClosing
            // reads _chkOpenAfter and the grid columns.
            BuildUi();
            FormClosing += OnFormClosing;
            // On close, the singleton slot is cleared only if it still points at this window, so a
            // newer window is not dropped. The DocumentChanged handler is then removed and the
            // external event disposed, each with failures ignored.
            FormClosed += (_, __) =>
            {
                if (ReferenceEquals(_instance, this)) { _instance = null; }
                try
                {
                    if (_app != null && _docChanged != null) { _app.DocumentChanged -= _docChanged; }
                }
                catch { }
                try { _ev.Dispose(); } catch { }
            };
            IqChrome.Apply(this, IqUiContext.Current, null, null, true, false, true);
        }

        // ---------------- controls --------------------------------------

        private DataGridView _grid;
        private ComboBox _scopeCombo;
        private TextBox _search;
        private CheckBox _chkLen;
        private TextBox _txtLen;
        private CheckBox _chkOverLimit;
        private Label _totals;
        private Label _count;
        private Label _banner;
        private CheckBox _chkOpenAfter;
        /// <summary>
        /// While set, these flags make OnThresholdTextChanged/OnScopeChanged, OnCellValueChanged
        /// and OnColumnDisplayIndexChanged return early. This lets code change controls without
        /// triggering a collect, a per-cell totals update or a display-index correction loop.
        /// </summary>
        private bool _suppressScopeEvent;
        private bool _suppressCheckEvent;
        private bool _suppressColEvent;
        /// <summary>
        /// This is the column-key signature of the last column build. EnsureColumns compares
        /// against it to tell a pure data refresh from a column-set change.
        /// </summary>
        private string _builtSignature;

        /// <summary>
        /// The toolbar holds scope, search and filter controls plus the action buttons. Below it
        /// are the hidden banner, the fill-docked grid and a footer with totals and the row count.
        /// </summary>
        private void BuildUi()
        {
            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(8, 6, 8, 6),
                BackColor = SystemColors.Control
            };
            toolbar.Controls.Add(Lbl("Scope:"));
            _scopeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 150,
                Margin = new Padding(0, 3, 12, 3)
            };
            // The item order must match the LookupScope enum values, because the selected index is
            // cast straight to and from LookupScope.
            _scopeCombo.Items.AddRange(new object[] { "Selected elements", "Entire runs", "All connected" });
            _scopeCombo.SelectedIndex = (int)_scope;
            _scopeCombo.SelectedIndexChanged += OnScopeChanged;
            toolbar.Controls.Add(_scopeCombo);

            toolbar.Controls.Add(Lbl("Search:"));
            _search = new TextBox { Width = 150, Margin = new Padding(0, 3, 12, 3) };
            // Every keystroke refilters. ApplyFilter only toggles row visibility and never
            // recollects from Revit.
            _search.TextChanged += (_, __) => ApplyFilter();
            toolbar.Controls.Add(_search);

            _chkLen = new CheckBox
            {
                Text = "Length >",
                AutoSize = true,
                Margin = new Padding(0, 6, 2, 0)
            };
            // The threshold box is editable only while the length filter is on. Toggling the
            // filter refilters at once using the stored _ui.LengthThresholdFeet.
            _chkLen.CheckedChanged += (_, __) => { _txtLen.Enabled = _chkLen.Checked; ApplyFilter(); };
            toolbar.Controls.Add(_chkLen);
            _txtLen = new TextBox { Width = 64, Margin = new Padding(0, 3, 12, 3), Enabled = false };
            _txtLen.TextChanged += OnThresholdTextChanged;
            toolbar.Controls.Add(_txtLen);

            _chkOverLimit = new CheckBox
            {
                Text = "Over bend limit only",
                AutoSize = true,
                Margin = new Padding(0, 6, 12, 0)
            };
            _chkOverLimit.CheckedChanged += (_, __) => ApplyFilter();
            toolbar.Controls.Add(_chkOverLimit);

            toolbar.Controls.Add(MakeButton("Clear filters", "Clear search and all filters",
                (_, __) => ClearFilters()));
            toolbar.Controls.Add(MakeButton("All", "Check all visible rows",
                (_, __) => SetAllChecked(true)));
            toolbar.Controls.Add(MakeButton("None", "Uncheck all visible rows",
                (_, __) => SetAllChecked(false)));
            toolbar.Controls.Add(MakeButton("Refresh", "Re-read the model for the current selection and scope",
                (_, __) => RequestCollect()));
            toolbar.Controls.Add(MakeButton("Show in Model", "Select and zoom to the checked visible rows' elements",
                (_, __) => ShowInModelChecked()));

            // This button has no click handler of its own. Clicking it opens the menu anchored
            // just below the button.
            var copy = MakeButton("Copy ▾", "Copy checked rows / lengths / angles", null);
            var copyMenu = new ContextMenuStrip();
            copyMenu.Items.Add("Copy selected rows", null, (_, __) => CopyRows());
            copyMenu.Items.Add("Copy Length", null, (_, __) => CopyColumn(ColLen));
            copyMenu.Items.Add("Copy Angle", null, (_, __) => CopyColumn(ColAngle));
            copy.Click += (_, __) => copyMenu.Show(copy, new Point(0, copy.Height));
            toolbar.Controls.Add(copy);

            toolbar.Controls.Add(MakeButton("Export CSV", "Export checked visible rows to a .csv file",
                (_, __) => Export(false)));
            toolbar.Controls.Add(MakeButton("Export Excel", "Export checked visible rows to an .xlsx file",
                (_, __) => Export(true)));
            toolbar.Controls.Add(MakeButton("Columns…", "Choose extra parameter columns",
                (_, __) => ConfigureColumns()));
            toolbar.Controls.Add(MakeButton("Reset columns", "Restore the default column order and widths",
                (_, __) => ResetColumns()));
            toolbar.Controls.Add(MakeButton("Settings…", "Bend limit and approved pull points",
                (_, __) => OpenSettings()));

            // The checkbox starts from the saved preference. Export stores its state back only
            // after a successful write, and closing the window also stores it.
            _chkOpenAfter = new CheckBox
            {
                Text = "Open exported file",
                AutoSize = true,
                Checked = _ui.OpenAfterExport,
                Margin = new Padding(8, 6, 0, 0)
            };
            toolbar.Controls.Add(_chkOpenAfter);

            // The banner stays hidden until UpdateBanner finds the results stale or the document
            // unavailable.
            _banner = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 24,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                BackColor = Amber,
                ForeColor = AmberText,
                Visible = false
            };

            // EditOnEnter lets a single click toggle the select checkbox. Every other column is
            // read-only, so only the check cell is ever edited.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                AllowUserToResizeColumns = true,
                AllowUserToOrderColumns = true,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                BackgroundColor = SystemColors.Window,
                ShowCellToolTips = true,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            // A custom compare is needed because numeric columns display formatted text such as
            // "12' 6\"" or "Incomplete", which would not sort numerically as strings.
            _grid.SortCompare += OnSortCompare;
            // A checkbox edit is committed as soon as it becomes dirty. That makes
            // CellValueChanged fire on the click itself, so the totals update without the user
            // leaving the cell.
            _grid.CurrentCellDirtyStateChanged += (_, __) =>
            {
                if (_grid.IsCurrentCellDirty)
                {
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            _grid.CellValueChanged += OnCellValueChanged;
            _grid.CellDoubleClick += OnCellDoubleClick;
            _grid.ColumnDisplayIndexChanged += OnColumnDisplayIndexChanged;

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = SystemColors.Control };
            _count = new Label
            {
                Dock = DockStyle.Right,
                AutoSize = false,
                Width = 170,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 10, 0)
            };
            _totals = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            // _totals fills whatever width the right-docked _count label leaves, so _count stays a
            // fixed 170 pixels at the right edge.
            footer.Controls.Add(_totals);
            footer.Controls.Add(_count);

            // WinForms docks the last-added control first. The toolbar therefore takes the top
            // edge, the banner sits under it, the footer takes the bottom and the grid, added
            // first, fills the remaining space.
            Controls.Add(_grid);
            Controls.Add(_banner);
            Controls.Add(toolbar);
            Controls.Add(footer);
        }

        private static Label Lbl(string t)
        {
            return new Label { Text = t, AutoSize = true, Margin = new Padding(0, 7, 4, 0) };
        }

        /// <summary>
        /// Each button with a tip gets its own ToolTip instance. A null handler lets the caller
        /// attach custom click behaviour, as the Copy button does.
        /// </summary>
        private Button MakeButton(string text, string tip, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(0, 3, 6, 3),
                Padding = new Padding(4, 1, 4, 1)
            };
            if (!string.IsNullOrEmpty(tip))
            {
                new ToolTip().SetToolTip(b, tip);
            }
            if (onClick != null) { b.Click += onClick; }
            return b;
        }

        // ---------------- bind ------------------------------------------

        private RunLookupData _data;

        /// <summary>
        /// These settings are shared across the window's lifetime for threshold, column widths and
        /// order, scope and the open-after-export preference. They are written to RunLookupUiStore
        /// on closing.
        /// </summary>
        private readonly RunLookupUiSettings _ui;
        private Autodesk.Revit.ApplicationServices.Application _app;
        /// <summary>
        /// This is kept as a field so the same delegate instance can be removed in FormClosed.
        /// </summary>
        private EventHandler<DocumentChangedEventArgs> _docChanged;
        /// <summary>
        /// This is set when the bound document changes after the last bind. BindData clears it, and
        /// UpdateBanner reads it.
        /// </summary>
        private bool _stale;

        /// <summary>
        /// This is the single entry point for new results, used on first show, after each collect
        /// and by ResetColumns. It resets the stale and unavailable states, seeds the threshold,
        /// rebuilds columns only if needed, refills rows, refilters and refreshes the banner. A
        /// null data set binds as an empty RunLookupData.
        /// </summary>
        private void BindData(RunLookupData data)
        {
            _data = data ?? new RunLookupData();
            _docAvailable = true;
            _stale = false;
            // A zero or negative stored threshold means none has been chosen yet, so a default is
            // taken for the project's units.
            if (_ui.LengthThresholdFeet <= 0d)
            {
                _ui.LengthThresholdFeet = LookupFormat.DefaultLengthThresholdFeet(_data.Units);
            }
            // The edit box mirrors the stored threshold.
            _suppressScopeEvent = true;
            // Writing the box's text fires OnThresholdTextChanged. The flag makes that handler
            // return, so the stored feet value is not replaced by a re-parse of its own rounded
            // display text.
            try { _txtLen.Text = LookupFormat.FormatThresholdForEdit(_data.Units, _ui.LengthThresholdFeet); }
            finally { _suppressScopeEvent = false; }

            // Order matters here. Columns must exist before RefillRows writes cells by name, and
            // ApplyFilter runs after the rows exist so the count and totals reflect the new data.
            EnsureColumns(_data);
            RefillRows(_data);
            ApplyFilter();
            UpdateBanner();
        }

        /// <summary>
        /// The parameter column keys are joined in order, each followed by '|'. For example, keys
        /// "A" and "B" give "A|B|", and no parameter columns give "".
        /// </summary>
        private string ColumnSignature(RunLookupData data)
        {
            var sb = new StringBuilder();
            if (data.Columns != null)
            {
                foreach (LookupColumn c in data.Columns)
                {
                    sb.Append(c.Key).Append('|');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The grid is rebuilt only when the parameter column set or its order differs from the
        /// last build. Widths are captured first, so a rebuild keeps the user's sizes for columns
        /// that survive it.
        /// </summary>
        private void EnsureColumns(RunLookupData data)
        {
            string sig = ColumnSignature(data);
            // The Count check forces a rebuild after ResetColumns cleared the grid, even if the
            // signature happened to match.
            if (sig == _builtSignature && _grid.Columns.Count > 0)
            {
                // Same column set — a pure data refresh. Keep the user's order
                // and widths exactly as they are.
                return;
            }

            _builtSignature = sig;
            CaptureColumnWidths();
            _grid.Rows.Clear(); // rows first: Mono's Columns.Clear fails leaving the current cell of a row it has dropped
            _grid.Columns.Clear();

            // The select column is frozen and not sortable, so it stays pinned at the left and is
            // never reordered by a header click.
            var chk = new DataGridViewCheckBoxColumn
            {
                Name = ColSel,
                HeaderText = "",
                Width = 30,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                Resizable = DataGridViewTriState.False,
                Frozen = true
            };
            _grid.Columns.Add(chk);

            AddTextCol(ColRunId, "Run/ID", 110, "Native run id, element id, or 'Multiple' for a component spanning runs.");
            AddTextCol(ColSize, "Size", 70, "Trade size; 'Mixed' when run members differ.");
            AddTextCol(ColLen, "Length", 110,
                "Native ConduitRun length where available; otherwise a straight-segment sum " +
                "(excludes fitting arcs). Basis shown per cell.");
            AddTextCol(ColAngle, "Total Bend Angle", 120,
                "Sum of elbow deflection angles. Missing fitting angles show Incomplete — never zero. Not a code verdict.");
            AddTextCol(ColBends, "Bend Count", 80,
                "Count of elbow fittings only; couplings and unions are excluded; each elbow counted once.");
            AddTextCol(ColLimit, "Bend Limit Review", 240,
                "Measured bend total vs the configured limit (Settings…). Verified section total between pull points where topology allows, otherwise whole-run screening. Facility preference — not code compliance.");

            // Parameter columns go between the fixed measurement columns and Status, in the order
            // the data lists them.
            if (data.Columns != null)
            {
                foreach (LookupColumn c in data.Columns)
                {
                    AddTextCol(c.Key, c.Label, 110, c.FullName);
                }
            }
            AddTextCol(ColStatus, "Status", 130, "Data completeness and notes.");

            // Saved widths are applied before order. ApplyColumnOrder then forces the select
            // column back to display index 0.
            ApplyColumnWidths();
            ApplyColumnOrder();
        }

        /// <summary>
        /// All text columns are read-only and use automatic sorting. Numeric ones are re-sorted
        /// through OnSortCompare.
        /// </summary>
        private void AddTextCol(string name, string header, int width, string tooltip = null)
        {
            var col = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
            if (!string.IsNullOrEmpty(tooltip))
            {
                col.ToolTipText = tooltip;
            }
            _grid.Columns.Add(col);
        }

        /// <summary>
        /// The rows are replaced wholesale, and each one keeps its LookupRow in Tag for sorting,
        /// filtering, totals, export and Show in Model. The check-event flag stops UpdateTotals
        /// from running for each cell written. ApplyFilter in BindData computes the totals once
        /// afterwards.
        /// </summary>
        private void RefillRows(RunLookupData data)
        {
            _suppressCheckEvent = true;
            _grid.Rows.Clear();
            if (data.Rows != null)
            {
                foreach (LookupRow r in data.Rows)
                {
                    int idx = _grid.Rows.Add();
                    _grid.EndEdit(); // the first row's Add opens an edit of its check cell (EditOnEnter) that would write over the tick below
                    DataGridViewRow gr = _grid.Rows[idx];
                    gr.Tag = r;
                    // Every row starts checked, so a fresh bind totals all visible rows.
                    gr.Cells[ColSel].Value = true;
                    gr.Cells[ColRunId].Value = r.RunIdText;
                    gr.Cells[ColSize].Value = r.Size;
                    gr.Cells[ColLen].Value = LengthDisplay(r);
                    gr.Cells[ColLen].ToolTipText =
                        "Length basis: " + LookupFormat.LengthBasisLabel(r.LengthBasis);
                    gr.Cells[ColAngle].Value = AngleDisplay(r);
                    // The tooltip is added only when elbows exist but their total angle is
                    // unknown. This matches the "Incomplete" text from AngleDisplay.
                    if (r.BendCount > 0 && !r.TotalBendAngleDeg.HasValue)
                    {
                        gr.Cells[ColAngle].ToolTipText =
                            "Incomplete — a fitting angle could not be determined. Not counted as zero.";
                    }
                    // Bend count is stored as a string, so the search box in RowMatches can match
                    // it.
                    gr.Cells[ColBends].Value = r.BendCount.ToString(CultureInfo.InvariantCulture);
                    gr.Cells[ColLimit].Value = r.Limit.Text;
                    gr.Cells[ColLimit].ToolTipText = LimitTooltip(r);
                    // Amber styling goes on the limit cell only. Rows that are not over the limit
                    // keep the default cell style.
                    if (r.Limit.Over)
                    {
                        gr.Cells[ColLimit].Style.BackColor = Amber;
                        gr.Cells[ColLimit].Style.ForeColor = AmberText;
                    }
                    gr.Cells[ColStatus].Value = r.Status;

                    // A parameter cell is filled only when its column exists. A row with no value
                    // for that key gets an empty string, not null.
                    if (data.Columns != null)
                    {
                        foreach (LookupColumn c in data.Columns)
                        {
                            if (_grid.Columns.Contains(c.Key))
                            {
                                ParamCell cell;
                                gr.Cells[c.Key].Value = r.Params.TryGetValue(c.Key, out cell) ? cell.Text : "";
                            }
                        }
                    }
                }
            }
            _suppressCheckEvent = false;
        }

        /// <summary>
        /// An unknown length shows as a dash. A segment-sum basis adds " (seg)" so the weaker
        /// measurement is visible in the cell itself.
        /// </summary>
        private string LengthDisplay(LookupRow r)
        {
            if (!r.LengthFeet.HasValue) { return "—"; }
            string text = LookupFormat.FormatLength(_data.Units, r.LengthFeet.Value);
            if (r.LengthBasis == LengthBasis.SegmentSum)
            {
                text += " (seg)";
            }
            return text;
        }

        /// <summary>
        /// Zero elbows reads as "0°". Elbows present with no known total read "Incomplete", never
        /// zero.
        /// </summary>
        private string AngleDisplay(LookupRow r)
        {
            if (r.BendCount == 0) { return "0°"; }
            if (r.TotalBendAngleDeg.HasValue)
            {
                return LookupFormat.FormatAngleDeg(r.TotalBendAngleDeg.Value);
            }
            return "Incomplete";
        }

        /// <summary>
        /// The limit text is extended with a routing hint when over the limit, and with a note when
        /// the result comes from whole-run screening rather than verified sections.
        /// </summary>
        private string LimitTooltip(LookupRow r)
        {
            string text = r.Limit.Text;
            if (r.Limit.Over)
            {
                text += "\r\n" +
                    "Bend total exceeds the configured limit. Review the route and consider an " +
                    "approved pull point, such as a suitable conduit body or pull box.";
            }
            if (r.Limit.Basis == BendEvalBasis.WholeRunScreening)
            {
                text += "\r\nWhole-run screening — pull-point sections not verified (branch / loop / ambiguous).";
            }
            return text;
        }

        /// <summary>
        /// Only Length, Total Bend Angle and Bend Count are handled here. Other columns fall back
        /// to the grid's default string comparison because e.Handled stays false.
        /// </summary>
        private void OnSortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            if (!NumericCols.Contains(e.Column.Name))
            {
                return; // default string compare for Run/ID, Size, params, Status
            }
            var r1 = _grid.Rows[e.RowIndex1].Tag as LookupRow;
            var r2 = _grid.Rows[e.RowIndex2].Tag as LookupRow;
            double d1 = NumericValue(r1, e.Column.Name);
            double d2 = NumericValue(r2, e.Column.Name);
            // Equal values are ordered by row index, so tied rows keep their relative order and
            // the sort does not reshuffle them.
            int cmp = d1.CompareTo(d2);
            if (cmp == 0)
            {
                cmp = e.RowIndex1.CompareTo(e.RowIndex2);
            }
            e.SortResult = cmp;
            e.Handled = true;
        }

        /// <summary>Unknown sorts to -infinity (first ascending).</summary>
        private static double NumericValue(LookupRow r, string col)
        {
            if (r == null) { return double.NegativeInfinity; }
            // For example, rows with lengths null, 0 and 5.5 sort ascending as null (negative
            // infinity), 0, 5.5. An unknown angle likewise sorts before a true 0°.
            if (col == ColLen) { return r.LengthFeet ?? double.NegativeInfinity; }
            if (col == ColAngle) { return r.TotalBendAngleDeg ?? double.NegativeInfinity; }
            if (col == ColBends) { return r.BendCount; }
            return 0d;
        }

        // ---------------- filter + totals -------------------------------

        private void OnThresholdTextChanged(object sender, EventArgs e)
        {
            // This returns while BindData is writing the box programmatically.
            if (_suppressScopeEvent) { return; }
            // Parsing follows the current data's units. Unparseable text leaves the stored
            // threshold unchanged, so a half-typed entry keeps filtering by the last valid value.
            double? parsed = LookupFormat.ParseThresholdToFeet(_data != null ? _data.Units : null, _txtLen.Text);
            if (parsed.HasValue)
            {
                _ui.LengthThresholdFeet = parsed.Value;
            }
            // With the length filter off, the new value is only stored. It takes effect when the
            // checkbox is turned on.
            if (_chkLen.Checked)
            {
                ApplyFilter();
            }
        }

        /// <summary>
        /// This clears the search text and both filter checkboxes, then applies the resulting
        /// unfiltered state. The stored threshold value itself is kept.
        /// </summary>
        private void ClearFilters()
        {
            _suppressScopeEvent = true;
            try
            {
                _search.Text = "";
                _chkLen.Checked = false;
                _chkOverLimit.Checked = false;
            }
            finally { _suppressScopeEvent = false; }
            ApplyFilter();
        }

        /// <summary>
        /// Visibility is set from the search text, the length threshold and the over-limit flag,
        /// with all active filters required to pass. The "shown / total" count is then updated and
        /// the totals recomputed. Rows whose visibility does not change are left untouched.
        /// </summary>
        private void ApplyFilter()
        {
            // A whitespace-only search counts as no search.
            string q = (_search.Text ?? "").Trim();
            bool hasQ = q.Length > 0;
            bool useLen = _chkLen.Checked;
            double thr = _ui.LengthThresholdFeet;
            bool overOnly = _chkOverLimit.Checked;

            int shown = 0;
            _grid.SuspendLayout();
            try
            {
                foreach (DataGridViewRow gr in _grid.Rows)
                {
                    if (gr.IsNewRow) { continue; }
                    var r = gr.Tag as LookupRow;
                    bool pass = true;
                    if (hasQ && !RowMatches(gr, q)) { pass = false; }
                    // A row without a LookupRow tag fails any numeric filter.
                    // LookupMetrics.LengthExceeds decides the comparison against the threshold in
                    // feet, including unknown lengths.
                    if (pass && useLen &&
                        (r == null || !LookupMetrics.LengthExceeds(r.LengthFeet, thr))) { pass = false; }
                    if (pass && overOnly && (r == null || !r.Limit.Over)) { pass = false; }
                    if (gr.Visible != pass)
                    {
                        // If the hidden row holds the current cell, the DataGridView
                        // silently jumps CurrentCell to the nearest visible row. Clear
                        // it BEFORE flipping Visible.
                        if (!pass && _grid.CurrentCell != null && _grid.CurrentCell.RowIndex == gr.Index)
                        {
                            _grid.CurrentCell = null;
                        }
                        gr.Visible = pass;
                    }
                    if (pass) { shown++; }
                }
            }
            finally
            {
                _grid.ResumeLayout();
            }
            // For example, 3 of 10 rows passing gives "3 / 10 shown".
            _count.Text = shown + " / " + _grid.Rows.Count + " shown";
            UpdateTotals();
        }

        /// <summary>
        /// This is a case-insensitive substring match over every string cell except the checkbox.
        /// For example, "multi" matches a Run/ID of "Multiple", and non-string values are skipped.
        /// </summary>
        private bool RowMatches(DataGridViewRow gr, string q)
        {
            foreach (DataGridViewCell cell in gr.Cells)
            {
                if (cell.OwningColumn.Name == ColSel) { continue; }
                string s = cell.Value as string;
                if (!string.IsNullOrEmpty(s) &&
                    s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only visible rows change, so "All"/"None" act on the current filter result and leave
        /// hidden rows' ticks as they were. Totals are recomputed once at the end.
        /// </summary>
        private void SetAllChecked(bool value)
        {
            _suppressCheckEvent = true;
            foreach (DataGridViewRow gr in _grid.Rows)
            {
                if (gr.IsNewRow || !gr.Visible) { continue; }
                gr.Cells[ColSel].Value = value;
            }
            _suppressCheckEvent = false;
            UpdateTotals();
        }

        /// <summary>
        /// Totals are recomputed only for genuine check-column edits on data rows. Header events
        /// (negative row index) and bulk programmatic writes are skipped.
        /// </summary>
        private void OnCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_suppressCheckEvent) { return; }
            if (e.RowIndex < 0) { return; }
            if (_grid.Columns[e.ColumnIndex].Name == ColSel)
            {
                UpdateTotals();
            }
        }

        /// <summary>
        /// Any value other than a boxed true, including null, counts as unchecked.
        /// </summary>
        private bool IsChecked(DataGridViewRow gr)
        {
            if (gr.IsNewRow) { return false; }
            object v = gr.Cells[ColSel].Value;
            return v is bool && (bool)v;
        }

        /// <summary>
        /// This is the shared row set for totals, Show in Model and export: visible, ticked and
        /// tagged rows, in the grid's current row order.
        /// </summary>
        private List<LookupRow> CheckedVisibleRows()
        {
            var list = new List<LookupRow>();
            foreach (DataGridViewRow gr in _grid.Rows)
            {
                if (gr.IsNewRow || !gr.Visible || !IsChecked(gr)) { continue; }
                var r = gr.Tag as LookupRow;
                if (r != null) { list.Add(r); }
            }
            return list;
        }

        /// <summary>
        /// The footer summary is built from LookupAggregator's totals over the checked visible
        /// rows. When angles are incomplete, the known partial sum is shown with "+". For example,
        /// 97.5 known degrees gives "97.5°+ (incomplete)".
        /// </summary>
        private void UpdateTotals()
        {
            LookupTotals t = LookupAggregator.ComputeTotals(CheckedVisibleRows());
            var sb = new StringBuilder();
            sb.Append("Checked visible: ").Append(t.RowCount).Append(" row(s), ")
              .Append(t.ElementCount).Append(" element(s)   •   ");
            sb.Append("Length: ")
              .Append(t.TotalLengthFeet.HasValue
                  ? LookupFormat.FormatLength(_data.Units, t.TotalLengthFeet.Value) : "—");
            sb.Append(" (").Append(LookupFormat.LengthBasisLabel(t.LengthBasis)).Append(")   •   Bends: ")
              .Append(t.BendCount);
            sb.Append("   •   Total angle: ");
            sb.Append(t.AngleComplete
                ? LookupFormat.FormatAngleDeg(t.TotalBendAngleDeg)
                : t.TotalBendAngleDeg.ToString("0.#", CultureInfo.InvariantCulture) + "°+ (incomplete)");
            _totals.Text = sb.ToString();
        }

        // ---------------- collect / show-in-model -----------------------

        private void RequestCollect()
        {
            // "Refreshing…" stays until the collect callback rebinds and ApplyFilter rewrites the
            // totals.
            _totals.Text = "Refreshing…";
            // A Collect request uses the current seeds and scope. The handler's own Doc and
            // Config, set at creation and updated by Reseed and ApplyConfig, supply the rest.
            _handler.Post(
                new RunLookupRequest { Kind = RunLookupActionKind.Collect, SeedIds = _seeds, Scope = _scope },
                _ev);
        }

        /// <summary>
        /// The elements of every checked visible row are sent together, with duplicates removed by
        /// CollectIds.
        /// </summary>
        private void ShowInModelChecked()
        {
            ShowIds(CollectIds(CheckedVisibleRows()));
        }

        /// <summary>
        /// Double-clicking any data cell shows just that row's elements, whatever its checkbox
        /// state. Header double-clicks are ignored.
        /// </summary>
        private void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) { return; }
            var r = _grid.Rows[e.RowIndex].Tag as LookupRow;
            if (r == null) { return; }
            ShowIds(CollectIds(new List<LookupRow> { r }));
        }

        /// <summary>
        /// This flattens the rows' element ids in first-seen order and drops repeats. For example,
        /// rows with ids {5, 7} and {7, 9} yield 5, 7, 9.
        /// </summary>
        private List<ElementId> CollectIds(List<LookupRow> rows)
        {
            var list = new List<ElementId>();
            var seen = new HashSet<long>();
            foreach (LookupRow r in rows)
            {
                foreach (long id in r.ElementIds)
                {
                    if (seen.Add(id))
                    {
                        list.Add(new ElementId(id));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// An empty id list only beeps. Nothing is posted to Revit.
        /// </summary>
        private void ShowIds(List<ElementId> ids)
        {
            if (ids.Count == 0)
            {
                SystemSounds.Beep.Play();
                return;
            }
            _handler.Post(new RunLookupRequest
            {
                Kind = RunLookupActionKind.ShowInModel,
                ShowIds = ids
            }, _ev);
        }

        // ---------------- scope / threshold -----------------------------

        private void OnScopeChanged(object sender, EventArgs e)
        {
            // This returns when SetScopeSilently changes the combo, so a reseed does not post two
            // collects.
            if (_suppressScopeEvent) { return; }
            // The combo index is cast straight to LookupScope, relying on the item order set in
            // BuildUi.
            _scope = (LookupScope)_scopeCombo.SelectedIndex;
            RequestCollect();
        }

        /// <summary>
        /// A second ShowOrActivate call on the open window lands here. It takes the new seeds,
        /// config and scope and posts one collect.
        /// </summary>
        private void Reseed(Document doc, List<ElementId> seeds, LookupScope scope,
            RunLookupConfig config, string projectKey)
        {
            // For a different document the window is left as is, and ShowOrActivate still
            // activates it afterwards.
            if (doc != _handler.Doc) { return; } // only one window per session
            _seeds = seeds ?? new List<ElementId>();
            _config = config;
            _handler.Config = config;
            _projectKey = projectKey;
            SetScopeSilently(scope);
            RequestCollect();
        }

        /// <summary>
        /// This updates the field and the combo without letting OnScopeChanged post its own
        /// collect.
        /// </summary>
        private void SetScopeSilently(LookupScope scope)
        {
            _scope = scope;
            _suppressScopeEvent = true;
            try { _scopeCombo.SelectedIndex = (int)scope; }
            finally { _suppressScopeEvent = false; }
        }

        // ---------------- callbacks (may run off the UI thread) ---------

        public void OnCollectedFromRevit(RunLookupData data)
        {
            // The handler may call back after the window has been closed, so a disposed form
            // ignores the result.
            if (IsDisposed) { return; }
            try
            {
                // BeginInvoke queues the bind onto the UI thread without blocking the Revit-side
                // caller. Any exception from marshalling or binding is swallowed, so the callback
                // never throws back into the handler.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => BindData(data)));
                }
                else
                {
                    BindData(data);
                }
            }
            catch
            {
            }
        }

        /// <summary>The window stays open but is now unusable — the Revit
        /// session is ending, or the document it was bound to is gone.</summary>
        private bool _docAvailable = true;

        /// <summary>
        /// This marks the results as belonging to a document that is no longer usable and shows the
        /// banner. Like the collect callback, it runs the update on the UI thread and ignores
        /// failures.
        /// </summary>
        public void OnDocumentUnavailable()
        {
            if (IsDisposed) { return; }
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => { _docAvailable = false; UpdateBanner(); }));
                }
                else
                {
                    _docAvailable = false;
                    UpdateBanner();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any change to the bound document marks the results stale. Only a later BindData, after
        /// Refresh or another collect, clears that state.
        /// </summary>
        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                if (e == null) { return; }
                // Changes to other open documents are ignored.
                if (e.GetDocument() != _doc) { return; }
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => { _stale = true; UpdateBanner(); }));
                }
                else
                {
                    _stale = true;
                    UpdateBanner();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The unavailable-document message takes priority over the stale message. The banner is
        /// hidden only when neither state applies.
        /// </summary>
        private void UpdateBanner()
        {
            if (!_docAvailable)
            {
                _banner.Text = "The active document changed or closed — these results are from another " +
                    "document. Re-run Run Inspector.";
                _banner.Visible = true;
            }
            else if (_stale)
            {
                _banner.Text = "The model changed — results may be out of date. Click Refresh to update.";
                _banner.Visible = true;
            }
            else
            {
                _banner.Visible = false;
            }
        }

        // ---------------- copy / export ---------------------------------

        private IEnumerable<DataGridViewColumn> OrderedDataColumns()
        {
            // Display order, excluding the select column; hidden columns are
            // omitted from copy/export.
            var list = new List<DataGridViewColumn>();
            // Hidden columns and the checkbox column are left out, and the rest are ordered by
            // DisplayIndex so copy and export follow what the user sees.
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                if (c.Name == ColSel) { continue; }
                if (!c.Visible) { continue; }
                list.Add(c);
            }
            list.Sort((a, b) => a.DisplayIndex.CompareTo(b.DisplayIndex));
            return list;
        }

        /// <summary>Copies the checked visible rows' displayed values as
        /// tab-separated text with a header line.</summary>
        private void CopyRows()
        {
            // With nothing checked and visible, the clipboard is left unchanged.
            if (CheckedVisibleRows().Count == 0) { return; }
            var cols = new List<DataGridViewColumn>(OrderedDataColumns());
            var sb = new StringBuilder();
            for (int i = 0; i < cols.Count; i++)
            {
                if (i > 0) { sb.Append('\t'); }
                sb.Append(cols[i].HeaderText);
            }
            sb.Append("\r\n");
            // Cells are copied as their displayed text, such as " (seg)" suffixes and
            // "Incomplete", unlike export, which writes raw project-unit numbers.
            foreach (DataGridViewRow gr in _grid.Rows)
            {
                if (!gr.Visible || !IsChecked(gr)) { continue; }
                for (int c = 0; c < cols.Count; c++)
                {
                    if (c > 0) { sb.Append('\t'); }
                    object v = gr.Cells[cols[c].Name].Value;
                    sb.Append(v != null ? v.ToString() : "");
                }
                sb.Append("\r\n");
            }
            IqClipboard.SetText(sb.ToString());
        }

        /// <summary>Copies one displayed-value column, one cell per line.</summary>
        private void CopyColumn(string colName)
        {
            // Unlike CopyRows, this writes no header, and with no checked rows it still sets the
            // clipboard to an empty string.
            var sb = new StringBuilder();
            foreach (DataGridViewRow gr in _grid.Rows)
            {
                if (!gr.Visible || !IsChecked(gr)) { continue; }
                object v = gr.Cells[colName].Value;
                sb.Append(v != null ? v.ToString() : "").Append("\r\n");
            }
            IqClipboard.SetText(sb.ToString());
        }

        /// <summary>
        /// Export covers the checked visible rows. A cancelled dialog returns quietly, and a write
        /// failure is reported in a message box before returning, so neither stores the
        /// open-after-export preference.
        /// </summary>
        private void Export(bool xlsx)
        {
            List<LookupRow> rows = CheckedVisibleRows();
            if (rows.Count == 0)
            {
                MessageBox.Show(this, "Check at least one visible row to export.", "Run Inspector");
                return;
            }
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = xlsx ? "Run Inspector — Export to Excel" : "Run Inspector — Export to CSV";
                sfd.Filter = xlsx ? "Excel Workbook (*.xlsx)|*.xlsx" : "CSV (Comma delimited) (*.csv)|*.csv";
                sfd.DefaultExt = xlsx ? "xlsx" : "csv";
                sfd.FileName = "RunInspector." + (xlsx ? "xlsx" : "csv");
                sfd.OverwritePrompt = true;
                if (sfd.ShowDialog(this) != DialogResult.OK) { return; }
                try
                {
                    if (xlsx) { WriteXlsx(sfd.FileName, rows); }
                    else { WriteCsv(sfd.FileName, rows); }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Export failed:\n" + ex.Message, "Run Inspector",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Only a successful write persists the preference — a cancelled
                // dialog or failed export must not flip the user's setting.
                _ui.OpenAfterExport = _chkOpenAfter.Checked;
                if (_chkOpenAfter.Checked)
                {
                    try
                    {
                        // UseShellExecute opens the file in its associated application. Any
                        // failure to launch is ignored, since the file has already been written.
                        Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>(source, header, isNumeric) triples for export.</summary>
        private List<string[]> ExportPlan()
        {
            // Each plan entry is key, header, then "1" or "0" for numeric. Length and angle
            // headers name their units, so exported numbers are unambiguous.
            string lenUnit = LookupFormat.LengthUnitLabel(_data.Units);
            var plan = new List<string[]>();
            foreach (DataGridViewColumn c in OrderedDataColumns())
            {
                string key = c.Name;
                string header = c.HeaderText;
                bool numeric = NumericCols.Contains(key);
                if (key == ColLen) { header = "Length (" + lenUnit + ")"; }
                if (key == ColAngle) { header = "Total Bend Angle (deg)"; }
                plan.Add(new[] { key, header, numeric ? "1" : "0" });
            }
            // context columns, always appended: run-level + configured limit
            plan.Add(new[] { "__lenbasis", "Length Basis", "0" });
            // These three context columns are appended after the visible columns even when the
            // grid hides them. ExportValue resolves their private keys.
            plan.Add(new[] { "__limitbasis", "Bend Limit Basis", "0" });
            plan.Add(new[] { "__limitval", "Configured Limit (deg)", "1" });
            return plan;
        }

        /// <summary>
        /// The note restates units, the configured limit and the meaning of "(seg)". Both CSV and
        /// XLSX exports append it below the data.
        /// </summary>
        private string ExportNote()
        {
            return "Run Inspector export. Units: length in " + LookupFormat.LengthUnitLabel(_data.Units) +
                ", angle in degrees. Configured bend limit " + _config.BendLimitDeg.ToString("0.#", CultureInfo.InvariantCulture) +
                "°. \"(seg)\" lengths are straight-segment sums (exclude fitting arcs). Bend-limit review is a facility-preference screening, not a code verdict.";
        }

        /// <summary>
        /// One CsvCell is built per plan entry per row. The text goes to LookupCsv.Build with the
        /// headers, the note is appended after a blank line, and the file is written as UTF-8 with
        /// a byte order mark.
        /// </summary>
        private void WriteCsv(string path, List<LookupRow> rows)
        {
            List<string[]> plan = ExportPlan();
            var headers = new List<string>();
            foreach (string[] p in plan) { headers.Add(p[1]); }
            var data = new List<CsvCell[]>();
            foreach (LookupRow r in rows)
            {
                var line = new CsvCell[plan.Count];
                for (int i = 0; i < plan.Count; i++)
                {
                    bool numeric = plan[i][2] == "1";
                    string text;
                    bool isNum;
                    ExportValue(r, plan[i][0], out text, out isNum);
                    // A cell is numeric only when the column is numeric and this row has a number.
                    // An "Incomplete" angle or a missing length stays text.
                    line[i] = (numeric && isNum) ? CsvCell.Num(text) : CsvCell.Of(text);
                }
                data.Add(line);
            }
            string csv = LookupCsv.Build(headers, data);
            // Same note as the XLSX, sanitized against formula injection.
            csv += "\r\n" + LookupCsv.SanitizeForFormula(ExportNote()) + "\r\n";
            File.WriteAllText(path, csv, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }

        private void WriteXlsx(string path, List<LookupRow> rows)
        {
            List<string[]> plan = ExportPlan();
            var sheet = new XlsxSheet("Run Inspector");
            var header = new object[plan.Count];
            for (int i = 0; i < plan.Count; i++) { header[i] = plan[i][1]; }
            sheet.AddRow(header);
            foreach (LookupRow r in rows)
            {
                var line = new object[plan.Count];
                for (int i = 0; i < plan.Count; i++)
                {
                    bool numeric = plan[i][2] == "1";
                    string text;
                    bool isNum;
                    ExportValue(r, plan[i][0], out text, out isNum);
                    if (numeric && isNum)
                    {
                        double d;
                        // Numeric cells are parsed back with the invariant culture they were
                        // formatted with and stored as doubles. Text that fails to parse falls
                        // back to the same handling as other text cells.
                        line[i] = double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out d)
                            ? (object)d
                            : LookupCsv.SanitizeForFormula(text); // pathological numeric-looking text
                    }
                    else
                    {
                        line[i] = LookupCsv.SanitizeForFormula(text);
                    }
                }
                sheet.AddRow(line);
            }
            // An empty row separates the data from the note row.
            sheet.AddRow(new object[0]);
            sheet.AddRow(new object[] { ExportNote() });
            XlsxWriter.WriteWorkbook(path, new List<XlsxSheet> { sheet }, "ConduitRouteIQ", "Run Inspector");
        }

        /// <summary>
        /// This produces export text and a numeric flag per key. Lengths are converted to project
        /// units and numbers use invariant "0.####"; for example, 12.345678 becomes "12.3457".
        /// Unknown keys are looked up as parameter columns, and a missing parameter gives "".
        /// </summary>
        private void ExportValue(LookupRow r, string key, out string text, out bool isNumeric)
        {
            isNumeric = false;
            switch (key)
            {
                case ColRunId:
                    text = r.RunIdText; return;
                case ColSize:
                    text = r.Size ?? ""; return;
                // A missing length exports as an empty, non-numeric cell rather than the dash
                // shown in the grid.
                case ColLen:
                    if (r.LengthFeet.HasValue)
                    {
                        text = LookupFormat.LengthInProjectUnits(_data.Units, r.LengthFeet.Value)
                            .ToString("0.####", CultureInfo.InvariantCulture);
                        isNumeric = true;
                    }
                    else { text = ""; }
                    return;
                // This mirrors AngleDisplay. Zero elbows exports as a numeric 0, and an unknown
                // total stays the text "Incomplete", never zero.
                case ColAngle:
                    if (r.BendCount == 0)
                    {
                        text = "0";
                        isNumeric = true;
                    }
                    else if (r.TotalBendAngleDeg.HasValue)
                    {
                        text = r.TotalBendAngleDeg.Value.ToString("0.####", CultureInfo.InvariantCulture);
                        isNumeric = true;
                    }
                    else { text = "Incomplete"; }
                    return;
                case ColBends:
                    text = r.BendCount.ToString(CultureInfo.InvariantCulture);
                    isNumeric = true;
                    return;
                case ColLimit:
                    text = r.Limit.Text ?? "";
                    return;
                case ColStatus:
                    text = r.Status ?? "";
                    return;
                case "__lenbasis":
                    text = LookupFormat.LengthBasisLabel(r.LengthBasis);
                    return;
                case "__limitbasis":
                    text = r.Limit.Basis == BendEvalBasis.VerifiedSection ? "verified section" : "whole-run screening";
                    return;
                case "__limitval":
                    text = _config.BendLimitDeg.ToString("0.####", CultureInfo.InvariantCulture);
                    isNumeric = true;
                    return;
                default:
                    ParamCell cell;
                    text = r.Params.TryGetValue(key, out cell) ? cell.Text : "";
                    return;
            }
        }

        // ---------------- columns / settings ----------------------------

        private void ConfigureColumns()
        {
            // Both dialogs need collected data for their choices, so they do nothing before the
            // first bind.
            if (_data == null) { return; }
            using (var dlg = new RunLookupColumnsForm(_config, _data.AvailableParams))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                ApplyConfig(dlg.ResultConfig);
            }
        }

        private void OpenSettings()
        {
            if (_data == null) { return; }
            using (var dlg = new RunInspectorSettingsForm(_config, _data.PullPointCandidates))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                ApplyConfig(dlg.ResultConfig);
            }
        }

        /// <summary>Applies the config now: the handler gets the new copy,
        /// the config is saved for the project and a collect is posted.</summary>
        private void ApplyConfig(RunLookupConfig updated)
        {
            // A null result means no change.
            if (updated == null) { return; }
            _config = updated;
            // The handler gets the new config before the collect is posted, so the posted request
            // uses it.
            _handler.Config = updated;
            // The config is saved under the current project key and then recollected. A changed
            // parameter column set leads EnsureColumns to rebuild the grid.
            RunInspectorProjectStore.SaveConfig(_projectKey, updated);
            RequestCollect();
        }

        /// <summary>
        /// Keeps the ☑ Select checkbox as the permanently-first column in the
        /// grid's VISIBLE display order — no other column may sit left of it.
        /// </summary>
        private void OnColumnDisplayIndexChanged(object sender, DataGridViewColumnEventArgs e)
        {
            // This returns while code itself is writing display indices, including the correction
            // below, which would otherwise re-enter this handler.
            if (_suppressColEvent) { return; }
            // If a user drag moves another column left of the checkbox, the checkbox is put back
            // at index 0.
            if (_grid.Columns.Contains(ColSel) && _grid.Columns[ColSel].DisplayIndex != 0)
            {
                _suppressColEvent = true;
                try { _grid.Columns[ColSel].DisplayIndex = 0; }
                finally { _suppressColEvent = false; }
            }
        }

        /// <summary>
        /// Widths of all current columns, including parameter columns, are recorded by name into
        /// _ui. Names absent from the grid keep their old entries, so a column that comes back
        /// later regains its width.
        /// </summary>
        private void CaptureColumnWidths()
        {
            if (_grid == null) { return; }
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                if (!string.IsNullOrEmpty(c.Name))
                {
                    _ui.ColumnWidths[c.Name] = c.Width;
                }
            }
        }

        private void ApplyColumnWidths()
        {
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                if (c.Name == ColSel) { continue; }
                int w;
                // Only stored widths above 20 pixels are applied. A saved 15 leaves the default
                // width, so a collapsed column cannot become invisible.
                if (_ui.ColumnWidths.TryGetValue(c.Name, out w) && w > 20)
                {
                    c.Width = w;
                }
            }
        }

        /// <summary>
        /// Display indices are assigned from 1 in saved order, skipping names the grid lacks. The
        /// checkbox is then pinned to 0. For example, a saved ["__len", "__runid"] makes Length 1
        /// and Run/ID 2. Failures part-way leave whatever order was reached.
        /// </summary>
        private void ApplyColumnOrder()
        {
            if (_ui.ColumnOrder == null || _ui.ColumnOrder.Count == 0) { return; }
            _suppressColEvent = true; // programmatic display-index writes only
            try
            {
                int next = 1;
                foreach (string name in _ui.ColumnOrder)
                {
                    if (name == ColSel) { continue; }
                    if (_grid.Columns.Contains(name)) { _grid.Columns[name].DisplayIndex = next++; }
                }
                if (_grid.Columns.Contains(ColSel)) { _grid.Columns[ColSel].DisplayIndex = 0; } // always first
            }
            catch
            {
            }
            finally
            {
                _suppressColEvent = false;
            }
        }

        /// <summary>
        /// This records every column name, checkbox included, in current display order.
        /// ApplyColumnOrder skips the checkbox entry when restoring.
        /// </summary>
        private void CaptureColumnOrder()
        {
            var cols = new List<DataGridViewColumn>();
            foreach (DataGridViewColumn c in _grid.Columns) { cols.Add(c); }
            cols.Sort((a, b) => a.DisplayIndex.CompareTo(b.DisplayIndex));
            _ui.ColumnOrder = new List<string>();
            foreach (DataGridViewColumn c in cols) { _ui.ColumnOrder.Add(c.Name); }
        }

        /// <summary>
        /// Saved order and widths are emptied, the signature is cleared and the grid is emptied.
        /// BindData then rebuilds every column at its default width and position with the current
        /// data.
        /// </summary>
        private void ResetColumns()
        {
            _ui.ColumnOrder = new List<string>();
            _ui.ColumnWidths = new Dictionary<string, int>();
            // Clearing the signature forces EnsureColumns to rebuild the columns.
            _builtSignature = null;
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            BindData(_data);
        }

        /// <summary>
        /// The current widths, order, scope and export checkbox are stored and saved. Failures are
        /// ignored so closing is never blocked.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                CaptureColumnWidths();
                CaptureColumnOrder();
                _ui.Scope = _scope;
                _ui.OpenAfterExport = _chkOpenAfter.Checked;
                RunLookupUiStore.Save(_ui);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Escape goes through Close, so the closing handlers still save settings and release the
        /// event and subscription.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Esc closes the inspector window; it only displays results.
            if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
