/*
 * Shows a modal Bend Tools dialog where the user picks one of two bend operations and sets its
 * angle in one of three modes, then reads the result back through read-only properties. The
 * constructor sanitizes one settings object per operation, and the controls show only the current
 * operation's object. Switching operations first writes the controls into the outgoing object and
 * then loads the incoming one. While code writes to controls, the _loading flag mutes the change
 * handlers; a user's angle or operation edit ends in UpdateState, which resolves the angle through
 * RollingOffsetAngle.TryResolve and enables Create only when it resolves. The parameter-transfer
 * set is edited only through a caller-supplied callback, and a nested panel paints a schematic of
 * the current operation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ConduitRouteIQ.Core.ParamTransfer;
using ConduitRouteIQ.Core.RunTemplate;
using Velrato.Shared.UI;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// Bend Tools — one operation, two elbows (Rolling Offset: both elbows bend the same
    /// angle; Kick 90: the kick elbow uses the chosen angle, the other is always 90°).
    /// <see cref="Operation"/> / <see cref="AngleDegrees"/> / <see cref="AllowFallback"/> /
    /// <see cref="ActiveSettings"/> are the stable read API.
    /// </summary>
    public sealed class BendToolForm : Form
    {
        /// <summary>
        /// Filled once from RollingOffsetAngle.DefaultSpecificAngles. Its order matches the
        /// _cboSpecific items one to one, which is why an index that NearestIndex returns for this
        /// array can be used directly as the combo's SelectedIndex.
        /// </summary>
        private readonly double[] _specificAngles;
        /// <summary>
        /// Rolling Offset and Kick 90 settings are kept side by side for the dialog's lifetime.
        /// Edits made in one operation are therefore still there after switching away and back.
        /// CaptureControls writes into whichever object CurrentSettings returns.
        /// </summary>
        private readonly BendOperationSettings _ro;
        private readonly BendOperationSettings _kick;
        /// <summary>
        /// Decides which of _ro and _kick CurrentSettings returns. SwitchOperation changes it only
        /// after capturing the controls, so the outgoing values land in the outgoing object.
        /// </summary>
        private BendOperation _op;
        /// <summary>
        /// True while code assigns Checked, Value or SelectedIndex. The handlers test it, so
        /// loading a settings object does not trigger UpdateState part-way through, or re-enter
        /// SwitchOperation from a radio change.
        /// </summary>
        private bool _loading;

        private RadioButton _rbOpRolling;
        private RadioButton _rbOpKick;
        private GroupBox _grpAngle;
        private RadioButton _rbAny;
        private RadioButton _rbIncrement;
        private RadioButton _rbSpecific;
        private NumericUpDown _nudAny;
        private NumericUpDown _nudIncrement;
        /// <summary>
        /// Lists the formatted multiples of the current divisor, such as "15°". Its value is
        /// recovered by parsing the item text with SelectedValueOf, not from a stored number.
        /// </summary>
        private ComboBox _cboStep;
        private ComboBox _cboSpecific;
        private Label _lblMultiple;
        private Label _lblResolved;
        private Label _lblIntro;
        private Label _lblNote;
        private DiagramPanel _diagram;

        // Repeat pairs and parameter keyword transfer.
        private CheckBox _chkRepeat;
        private CheckBox _chkTransfer;
        private Button _btnConfigure;
        private Button _ok;
        /// <summary>
        /// Non-null once the constructor has run. It is replaced whenever the Configure callback
        /// returns a non-null set.
        /// </summary>
        private ParamMappingConfig _transferConfig;
        /// <summary>
        /// When null, the Configure button is disabled and OnConfigureClicked does nothing.
        /// </summary>
        private readonly Func<ParamMappingConfig, ParamMappingConfig> _onConfigure;

        /// <summary>The operation chosen (Rolling Offset / Kick 90).</summary>
        public BendOperation Operation { get { return _op; } }

        /// <summary>The resolved angle in degrees; always a concrete, valid angle.</summary>
        public double AngleDegrees { get; private set; }

        /// <summary>
        /// True when the Kick 90 operation was confirmed in Increment mode. Always false for
        /// Rolling Offset.
        /// </summary>
        public bool AllowFallback { get; private set; }

        /// <summary>The operation's full resolved settings, for persistence.</summary>
        public BendOperationSettings ActiveSettings { get { return CurrentSettings(); } }

        /// <summary>
        /// True to repeat pairs: keep the dialog open (and the settings preserved) after each
        /// connection so the user keeps selecting pairs without reopening, until Esc.
        /// </summary>
        public bool RepeatPairs { get { return _chkRepeat != null && _chkRepeat.Checked; } }

        /// <summary>
        /// The (possibly re-configured) keyword-transfer mapping set. Its Enabled flag mirrors
        /// the transfer checkbox.
        /// </summary>
        public ParamMappingConfig TransferConfig
        {
            get
            {
                // Enabled is rewritten on every read, so callers see the checkbox state at the
                // moment they read. Unchecking the box after a Configure save therefore still
                // reports the set as disabled.
                if (_transferConfig != null)
                    _transferConfig.Enabled = _chkTransfer != null && _chkTransfer.Checked;
                return _transferConfig;
            }
        }

        /// <summary>
        /// Bend Tools with no keyword-mapping extension — no repeat, default parameter
        /// transfer set and no Configure… callback.
        /// </summary>
        public BendToolForm(BendOperation initialOp, BendToolSettings settings)
            : this(initialOp, settings, null, null)
        {
        }

        /// <summary>
        /// Bend Tools with the keyword-mapping extension: repeat-pairs toggle, a
        /// "Transfer parameter values" checkbox, and a Configure… button that fires
        /// <paramref name="onConfigure"/>. The dialog never launches the configure dialog
        /// itself — the caller owns persistence.
        /// </summary>
        public BendToolForm(BendOperation initialOp, BendToolSettings settings,
            ParamMappingConfig transferConfig, Func<ParamMappingConfig, ParamMappingConfig> onConfigure)
        {
            // Non-null parameter-mapping set, independent of any template.
            _transferConfig = transferConfig ?? ParamMappingConfig.CreateDefault();
            _onConfigure = onConfigure;
            settings = settings ?? new BendToolSettings();
            // Loaded before BuildUi because BuildAngleGroup fills _cboSpecific from this array.
            _specificAngles = RollingOffsetAngle.DefaultSpecificAngles();
            // Both operations are sanitized, not only initialOp, so a later switch never loads an
            // invalid stored angle or a Kick 90 Specific mode.
            _ro = Sanitize(settings.RollingOffset, BendOperation.RollingOffset);
            _kick = Sanitize(settings.Kick90, BendOperation.Kick90);
            _op = initialOp;
            // Seeded from the stored settings before any UI exists. A caller that reads
            // AngleDegrees after Cancel still gets a concrete angle and never a zero placeholder.
            AngleDegrees = CurrentSettings().ResolveAngleOrDefault();

            // BuildUi must run before WireEvents because the handlers refer to the controls.
            // Wiring comes before the initial load, and that load is muted by _loading so that
            // only later user edits recalculate.
            BuildUi();
            WireEvents();
            _loading = true;
            try
            {
                // The radios are set under _loading, so their CheckedChanged handlers reach
                // SwitchOperation and return at once. _op already holds initialOp, so nothing
                // needs capturing.
                _rbOpRolling.Checked = _op == BendOperation.RollingOffset;
                _rbOpKick.Checked = _op == BendOperation.Kick90;
            }
            finally { _loading = false; }
            // Visibility and captions come first, then the stored values. UpdateState runs last
            // because LoadControls muted every recalc, and this call sets the resolved label and
            // the Create button's enabled state for the first time.
            ApplyOperationVisibility();
            LoadControls(CurrentSettings());
            UpdateState();
            IqChrome.Apply(this, IqUiContext.Current);
        }

        // A stored angle that is not valid is replaced with the op's built-in default.
        private static BendOperationSettings Sanitize(BendOperationSettings s, BendOperation op)
        {
            // Null or invalid stored settings fall back to DefaultFor(op). For example, a null
            // Kick90 entry in BendToolSettings yields the Kick 90 default.
            if (s == null || !s.HasValidStoredAngle())
                return BendOperationSettings.DefaultFor(op);
            // Kick 90 has no Specific mode: a stored Specific mode is replaced with the op default.
            if (op == BendOperation.Kick90 && s.Mode == AngleMode.Specific)
                return BendOperationSettings.DefaultFor(op);
            return s.Clone();
        }

        private BendOperationSettings CurrentSettings()
        {
            // Returns the live object and not a snapshot. ActiveSettings, CaptureControls and
            // LoadControls all act on the same instance for the current operation.
            return _op == BendOperation.Kick90 ? _kick : _ro;
        }

        // ------------------------------------------------------------------ UI construction

        private void BuildUi()
        {
            Text = "ConduitRouteIQ — Bend Tools";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            Font = new Font("Segoe UI", 9.0f);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            // GrowAndShrink makes the dialog fit its content. The minimum size keeps it at least
            // 400 px wide, and the zero height sets no height minimum.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(400, 0);

            // The six auto-sized rows, top to bottom, are the operation group, diagram, intro
            // text, angle group, resolved-angle label and footer.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, RowCount = 6, Padding = new Padding(14)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 6; i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            root.Controls.Add(BuildOperationGroup(), 0, 0);

            // The 372 px width matches the MaximumSize of the intro and note labels, so wrapped
            // text lines up with the diagram's width.
            _diagram = new DiagramPanel
            {
                Width = 372, Height = 96,
                Margin = new Padding(3, 10, 3, 6),
                BackColor = Color.FromArgb(249, 250, 252)
            };
            root.Controls.Add(_diagram, 0, 1);

            // A zero height in MaximumSize lets the label grow downward while wrapping at 372 px.
            _lblIntro = new Label
            {
                AutoSize = true, MaximumSize = new Size(372, 0),
                Margin = new Padding(3, 2, 3, 8)
            };
            root.Controls.Add(_lblIntro, 0, 2);

            root.Controls.Add(BuildAngleGroup(), 0, 3);

            _lblResolved = new Label
            {
                AutoSize = true, Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(3, 10, 3, 4)
            };
            root.Controls.Add(_lblResolved, 0, 4);

            _lblNote = new Label
            {
                AutoSize = true, MaximumSize = new Size(372, 0),
                ForeColor = Color.FromArgb(90, 90, 90),
                Margin = new Padding(3, 2, 3, 8)
            };

            var footerHost = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
                ColumnCount = 1, RowCount = 5, Margin = new Padding(0)
            };
            footerHost.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 5; i++) footerHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            footerHost.Controls.Add(_lblNote, 0, 0);

            // Repeat pairs — keep selecting and connecting without reopening the dialog.
            _chkRepeat = new CheckBox
            {
                Text = "Repeat pairs (keep selecting and connecting; Esc finishes)",
                AutoSize = true, Checked = false,
                Margin = new Padding(3, 2, 3, 6)
            };
            _chkRepeat.AccessibleName = "Repeat pairs without reopening the dialog";
            footerHost.Controls.Add(_chkRepeat, 0, 1);

            // Parameter transfer + its configure dialog.
            var mapRow = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Margin = new Padding(0, 2, 0, 4)
            };
            // The initial state comes from the incoming set's Enabled flag. The TransferConfig
            // getter writes it back on read.
            _chkTransfer = new CheckBox
            {
                Text = "Transfer parameter values", AutoSize = true,
                Checked = _transferConfig != null && _transferConfig.Enabled,
                Margin = new Padding(3, 4, 10, 4)
            };
            _chkTransfer.AccessibleName = "Transfer mapped parameter values to the new conduit, fittings, and run";
            _btnConfigure = new Button
            {
                Text = "Configure…", AutoSize = true, Margin = new Padding(0, 1, 3, 1)
            };
            // The two-argument constructor passes no callback, so in that case Configure stays
            // disabled.
            _btnConfigure.Enabled = _onConfigure != null;
            mapRow.Controls.Add(_chkTransfer);
            mapRow.Controls.Add(_btnConfigure);
            footerHost.Controls.Add(mapRow, 0, 2);

            // Action row (design system: primary right-most, Cancel next to it).
            var buttonRow = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 0)
            };
            var cancel = new Button
            {
                Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true,
                Margin = new Padding(6, 0, 0, 0), MinimumSize = new Size(IqTheme.ButtonW, 0)
            };
            _ok = new Button
            {
                Text = "Create", DialogResult = DialogResult.OK, AutoSize = true,
                MinimumSize = new Size(IqTheme.ButtonW, 0)
            };
            // Cancel is added first, so it lands right-most and Create sits to its left.
            buttonRow.Controls.Add(cancel);
            buttonRow.Controls.Add(_ok);
            footerHost.Controls.Add(buttonRow, 0, 3);

            root.Controls.Add(footerHost, 0, 5);
            Controls.Add(root);

            // Enter presses Create and Esc presses Cancel. Each button's DialogResult then closes
            // the form.
            AcceptButton = _ok;
            CancelButton = cancel;
        }

        private GroupBox BuildOperationGroup()
        {
            var grp = new GroupBox
            {
                Text = "Operation", AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
                Padding = new Padding(10, 6, 10, 8)
            };
            var row = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Dock = DockStyle.Top, Margin = new Padding(0)
            };
            _rbOpRolling = new RadioButton
            {
                Text = "Rolling Offset", AutoSize = true,
                Margin = new Padding(3, 4, 24, 4)
            };
            _rbOpKick = new RadioButton
            {
                Text = "Kick 90", AutoSize = true, Margin = new Padding(3, 4, 3, 4)
            };
            _rbOpRolling.AccessibleName = "Rolling Offset operation";
            _rbOpKick.AccessibleName = "Kick 90 operation";
            row.Controls.Add(_rbOpRolling);
            row.Controls.Add(_rbOpKick);
            grp.Controls.Add(row);
            return grp;
        }

        private GroupBox BuildAngleGroup()
        {
            _grpAngle = new GroupBox
            {
                Text = "Bend angle", AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
                Padding = new Padding(10, 6, 10, 10)
            };
            var grid = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top, ColumnCount = 2, RowCount = 3
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 3; i++) grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Row 1 — Any angle
            _rbAny = new RadioButton
            {
                Text = "Any angle:", AutoSize = true,
                Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 10, 6)
            };
            // Range is 0.10–89.90 in 0.25 steps. CurrentAnyValue clamps typed text to these same
            // bounds, so changing them here changes that clamp as well.
            _nudAny = new NumericUpDown
            {
                DecimalPlaces = 2, Increment = 0.25m, Minimum = 0.10m, Maximum = 89.90m,
                Value = 30m, Width = 90, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 4, 3, 4)
            };
            _nudAny.AccessibleName = "Custom angle in degrees";
            grid.Controls.Add(_rbAny, 0, 0);
            grid.Controls.Add(_nudAny, 1, 0);

            // Row 2 — Angle increment (editable for Rolling Offset only; Kick uses a fixed
            // 5° increment shown as the "5° increments:" label).
            _rbIncrement = new RadioButton
            {
                Text = "Angle increment:", AutoSize = true,
                Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 10, 6)
            };
            var incPanel = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Margin = new Padding(0, 2, 0, 2)
            };
            // Range is 0.25–45.00. This box is the divisor only for Rolling Offset; Kick 90
            // ignores it.
            _nudIncrement = new NumericUpDown
            {
                DecimalPlaces = 2, Increment = 0.25m, Minimum = 0.25m, Maximum = 45.00m,
                Value = 15m, Width = 80, Margin = new Padding(0, 2, 8, 2)
            };
            _nudIncrement.AccessibleName = "Angle increment in degrees";
            _lblMultiple = new Label
            {
                Text = "multiple:", AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 6, 0)
            };
            // DropDownList allows only listed items to be selected, so the selected text always
            // came from Format and can be parsed back by TryParseAngle.
            _cboStep = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 90,
                Margin = new Padding(0, 2, 0, 2)
            };
            _cboStep.AccessibleName = "Valid multiple of the increment";
            incPanel.Controls.Add(_nudIncrement);
            incPanel.Controls.Add(_lblMultiple);
            incPanel.Controls.Add(_cboStep);
            grid.Controls.Add(_rbIncrement, 0, 1);
            grid.Controls.Add(incPanel, 1, 1);

            // Row 3 — Specific angles (Rolling Offset ONLY — Kick has no Specific mode, so
            // this row is hidden on Kick).
            _rbSpecific = new RadioButton
            {
                Text = "Specific angles:", AutoSize = true,
                Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 10, 6)
            };
            _cboSpecific = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 90,
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 3, 4)
            };
            _cboSpecific.AccessibleName = "Specific angle";
            // Items are added in array order, which keeps combo indexes aligned with
            // _specificAngles.
            foreach (var a in _specificAngles)
                _cboSpecific.Items.Add(Format(a));
            // The first entry is preselected so SelectedValueOf never sees a null selection before
            // LoadControls picks the stored angle.
            if (_cboSpecific.Items.Count > 0) _cboSpecific.SelectedIndex = 0;
            grid.Controls.Add(_rbSpecific, 0, 2);
            grid.Controls.Add(_cboSpecific, 1, 2);

            _grpAngle.Controls.Add(grid);
            return _grpAngle;
        }

        // ------------------------------------------------------------------ events

        private void WireEvents()
        {
            // CheckedChanged fires on both the radio being unchecked and the one being checked.
            // Filtering on Checked makes SwitchOperation run once per switch.
            _rbOpRolling.CheckedChanged += (s, e) => { if (_rbOpRolling.Checked) SwitchOperation(BendOperation.RollingOffset); };
            _rbOpKick.CheckedChanged += (s, e) => { if (_rbOpKick.Checked) SwitchOperation(BendOperation.Kick90); };

            EventHandler recalc = (s, e) => { if (!_loading) UpdateState(); };
            _rbAny.CheckedChanged += recalc;
            _rbIncrement.CheckedChanged += recalc;
            _rbSpecific.CheckedChanged += recalc;
            _nudAny.ValueChanged += recalc;
            // TextChanged is also hooked because CurrentAnyValue reads the typed text. The label
            // and the Create button then follow keystrokes before NumericUpDown commits Value.
            _nudAny.TextChanged += recalc;
            _nudIncrement.ValueChanged += (s, e) =>
            {
                if (_loading) return;
                // The current multiple is read before PopulateSteps clears the list. The rebuilt
                // list then selects the entry nearest to the old selection.
                PopulateSteps(SelectedValueOf(_cboStep));
                UpdateState();
            };
            _cboStep.SelectedIndexChanged += recalc;
            _cboSpecific.SelectedIndexChanged += recalc;

            // Runs before the form closes through the button's DialogResult. If resolution fails,
            // AngleDegrees and AllowFallback keep their earlier values.
            _ok.Click += (s, e) =>
            {
                double resolved;
                if (TryResolve(out resolved))
                {
                    AngleDegrees = resolved;
                    // Set only for a Kick 90 confirmed in Increment mode.
                    AllowFallback = _op == BendOperation.Kick90
                        && CurrentMode() == AngleMode.Increment;
                    // Writes the confirmed controls into the active settings, so ActiveSettings
                    // returns what the user accepted. The other operation's object holds whatever
                    // was captured when the user last switched away from it.
                    CaptureControls(CurrentSettings());
                }
            };
            if (_btnConfigure != null)
                _btnConfigure.Click += (s, e) => OnConfigureClicked();
        }

        private void OnConfigureClicked()
        {
            if (_onConfigure == null) return;
            // The callback receives the current set. A null return is treated as cancel and leaves
            // both the set and the checkbox unchanged.
            var returned = _onConfigure(_transferConfig);
            if (returned == null) return; // Cancel — keep the current set
            _transferConfig = returned;
            // An explicit Save (non-null return) auto-enables the checkbox ONLY when rows
            // got configured — an empty-but-saved set must never arm the pass.
            if (_chkTransfer != null && !_chkTransfer.Checked && _transferConfig.ActiveRows().Count > 0)
                _chkTransfer.Checked = true;
        }

        // ------------------------------------------------------------------ operation switching

        private void SwitchOperation(BendOperation op)
        {
            // Returns during loads and for a repeat of the current operation, so programmatic
            // radio writes never capture half-loaded controls.
            if (_loading || op == _op) return;
            // The capture must come before _op changes, because CurrentSettings depends on _op. In
            // the reverse order, the outgoing controls would overwrite the incoming operation's
            // settings.
            CaptureControls(CurrentSettings());
            _op = op;
            ApplyOperationVisibility();
            LoadControls(CurrentSettings());
            if (_diagram != null) _diagram.SetOperation(_op);
            UpdateState();
        }

        private void ApplyOperationVisibility()
        {
            // Only the Specific row and the editable increment box are hidden. The multiple combo
            // and the increment radio stay visible for Kick 90, with the radio showing a
            // fixed-step caption.
            bool rolling = _op == BendOperation.RollingOffset;
            // Kick has no Specific picker.
            _rbSpecific.Visible = rolling;
            _cboSpecific.Visible = rolling;
            // Kick's increment is a fixed 5 (user request): show a read-only label instead
            // of the editable increment box.
            _nudIncrement.Visible = rolling;
            _lblMultiple.Visible = rolling;
            _rbIncrement.Text = rolling ? "Angle increment:" : "5° increments:";
            _grpAngle.Text = rolling ? "Bend angle" : "Kick angle";
            _lblIntro.Text = rolling
                ? "Connect two parallel conduits with a rolling offset. Choose the bend angle used for both elbows:"
                : "Connect two conduits with a kick 90 — one kick elbow at the chosen angle and one 90° elbow. Choose the kick angle:";
            _lblNote.Text = rolling
                ? "The conduit type's assigned Bend family must support the chosen angle; if it cannot, elbow creation fails and the whole operation is rolled back. This is a tool preference and does not change the project's Electrical Settings."
                : "The chosen angle drives the KICK elbow; the other elbow is always 90°, and ConduitRouteIQ picks which conduit gets the kick automatically. The conduit type's Bend family must support both angles — if it cannot, the whole operation is rolled back.";
            if (_diagram != null) _diagram.SetOperation(_op);
        }

        private void LoadControls(BendOperationSettings s)
        {
            _loading = true;
            try
            {
                // SetNud clamps stored values into the control's range. For example, a stored Any
                // angle of 95 shows as 89.90.
                SetNud(_nudAny, s.AnyAngleDeg);
                // The kick increment is a fixed 5°; the rolling increment is user-editable.
                SetNud(_nudIncrement, _op == BendOperation.Kick90 ? BendOperationSettings.Kick90IncrementDeg : s.IncrementDeg);
                PopulateSteps(s.MultipleDeg);
                SelectNearestSpecific(s.SpecificAngleDeg);

                // Mode. A stored Specific mode is swallowed for Kick and surfaces as the Any view.
                AngleMode mode = s.Mode;
                if (_op == BendOperation.Kick90 && mode == AngleMode.Specific)
                    mode = AngleMode.Any;
                // Setting a radio's Checked to true unchecks its siblings in the same grid. These
                // three assignments leave at most one of them checked.
                _rbAny.Checked = mode == AngleMode.Any;
                _rbIncrement.Checked = mode == AngleMode.Increment;
                _rbSpecific.Checked = mode == AngleMode.Specific;
                // If s.Mode matched none of the three modes, the Any view is shown so that one
                // angle mode is always active.
                if (!_rbAny.Checked && !_rbIncrement.Checked && !_rbSpecific.Checked)
                    _rbAny.Checked = true;
            }
            finally { _loading = false; }
        }

        private void CaptureControls(BendOperationSettings s)
        {
            // Stored as the integer value of the enum returned by CurrentMode. For Kick 90 that is
            // never Specific.
            s.ModeIndex = (int)CurrentMode();
            s.AnyAngleDeg = CurrentAnyValue();
            // The kick increment is fixed at 5 by user request (the box is hidden for Kick).
            s.IncrementDeg = _op == BendOperation.Kick90 ? BendOperationSettings.Kick90IncrementDeg : (double)_nudIncrement.Value;
            // A NaN from an empty or unparsable selection leaves the stored multiple or specific
            // angle unchanged instead of erasing it.
            double step = SelectedValueOf(_cboStep);
            if (!double.IsNaN(step)) s.MultipleDeg = step;
            double spec = SelectedValueOf(_cboSpecific);
            if (!double.IsNaN(spec)) s.SpecificAngleDeg = spec;
        }

        private void PopulateSteps(double targetMultiple)
        {
            // Kick divides by a fixed 5; rolling divides by the editable increment.
            double divisor = _op == BendOperation.Kick90 ? BendOperationSettings.Kick90IncrementDeg : (double)_nudIncrement.Value;
            // With no usable target, the default angle is used to choose the initial multiple.
            if (double.IsNaN(targetMultiple)) targetMultiple = BendOperationSettings.DefaultAngleDeg;
            List<double> mults = RollingOffsetAngle.Multiples(divisor);
            // BeginUpdate and EndUpdate batch the repaint while the list is cleared and refilled.
            // Setting SelectedIndex can still raise SelectedIndexChanged, which then recalculates
            // unless _loading is set.
            _cboStep.BeginUpdate();
            _cboStep.Items.Clear();
            foreach (var m in mults)
                _cboStep.Items.Add(Format(m));
            if (_cboStep.Items.Count > 0)
                _cboStep.SelectedIndex = NearestIndex(mults.ToArray(), targetMultiple);
            _cboStep.EndUpdate();
        }

        private void SelectNearestSpecific(double target)
        {
            if (_cboSpecific.Items.Count == 0) return;
            if (double.IsNaN(target)) target = BendOperationSettings.DefaultAngleDeg;
            // _cboSpecific was filled from _specificAngles, so the index returned for the array is
            // valid for the combo.
            _cboSpecific.SelectedIndex = NearestIndex(_specificAngles, target);
        }

        private AngleMode CurrentMode()
        {
            // Increment takes precedence. Specific counts only for Rolling Offset; a Specific
            // radio left checked during Kick 90 resolves as Any.
            if (_rbIncrement.Checked) return AngleMode.Increment;
            if (_rbSpecific.Checked && _op == BendOperation.RollingOffset) return AngleMode.Specific;
            return AngleMode.Any; // Any, or a Specific radio that is not offered (Kick)
        }

        private void UpdateState()
        {
            AngleMode mode = CurrentMode();
            bool rolling = _op == BendOperation.RollingOffset;
            // Only the input that belongs to the active mode is enabled. The increment box needs
            // Rolling Offset as well, while the multiple combo stays usable in Increment mode for
            // both operations.
            _nudAny.Enabled = mode == AngleMode.Any;
            _nudIncrement.Enabled = mode == AngleMode.Increment && rolling;
            _cboStep.Enabled = mode == AngleMode.Increment;
            _cboSpecific.Enabled = mode == AngleMode.Specific;

            double resolved;
            bool ok = TryResolve(out resolved);
            // In Rolling Offset both elbows bend the resolved angle; in Kick 90 the angle
            // drives the kick elbow and the other is 90°.
            string elbowSuffix = rolling ? "   (both elbows)" : "   (other elbow 90°)";
            string prefix = rolling ? "Selected bend angle: " : "Selected kick angle: ";
            // For example, Kick 90 resolving to 22.5 shows "Selected kick angle: 22.5°   (other
            // elbow 90°)". When resolution fails, the text ends in a dash.
            _lblResolved.Text = ok ? prefix + Format(resolved) + elbowSuffix : prefix + "—";
            // Create is enabled only when the current inputs resolve, which is why the Click
            // handler normally finds TryResolve succeeding.
            if (_ok != null) _ok.Enabled = ok;
        }

        // ------------------------------------------------------------------ helpers

        private bool TryResolve(out double resolved)
        {
            // A missing or unparsable selection is passed on as NaN. The error text from
            // RollingOffsetAngle.TryResolve is discarded, and only the success flag and the angle
            // are used.
            double step = SelectedValueOf(_cboStep);
            double spec = SelectedValueOf(_cboSpecific);
            // Kick's increment is fixed at 5.
            double divisor = _op == BendOperation.Kick90 ? BendOperationSettings.Kick90IncrementDeg : (double)_nudIncrement.Value;
            string error;
            return RollingOffsetAngle.TryResolve(
                CurrentMode(), CurrentAnyValue(), divisor, step, spec, out resolved, out error);
        }

        // Parsed from the typed text and clamped to the control's 0.1–89.9 range.
        private double CurrentAnyValue()
        {
            // Text is read before Value so that uncommitted typing counts. Empty or unparsable
            // text falls back to the committed Value.
            string raw = _nudAny.Text;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                double parsed;
                // The current culture is tried first, then the invariant culture. Under a
                // comma-decimal culture, "12,5" parses as 12.5 on the first attempt. "12.5" fails
                // there because Float does not allow a group separator, and then parses as 12.5 on
                // the invariant attempt.
                if (double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out parsed) ||
                    double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    // Parsed values are clamped the way the control itself would clamp them. For
                    // example, "120" becomes 89.9 and "0" becomes 0.1.
                    if (parsed < (double)_nudAny.Minimum) parsed = (double)_nudAny.Minimum;
                    if (parsed > (double)_nudAny.Maximum) parsed = (double)_nudAny.Maximum;
                    return parsed;
                }
            }
            return (double)_nudAny.Value;
        }

        // Clamp into the control's range; a value that cannot convert keeps the current one.
        private static void SetNud(NumericUpDown nud, double value)
        {
            if (nud == null) return;
            decimal d;
            // Converting NaN, infinity or an out-of-range double to decimal throws. The catch then
            // keeps the control's current Value, which is clamped and reassigned.
            try { d = (decimal)value; }
            catch { d = nud.Value; }
            if (d < nud.Minimum) d = nud.Minimum;
            if (d > nud.Maximum) d = nud.Maximum;
            nud.Value = d;
        }

        private static double SelectedValueOf(ComboBox cbo)
        {
            // NaN is the sentinel for no selection, and callers test it with double.IsNaN.
            if (cbo == null || cbo.SelectedItem == null) return double.NaN;
            double v;
            // The number comes from the displayed text, so it carries at most the two decimals
            // that Format wrote.
            if (!TryParseAngle(cbo.SelectedItem.ToString(), out v)) return double.NaN;
            return v;
        }

        /// <summary>
        /// This is a linear scan for the smallest absolute difference. The strict less-than keeps
        /// the earliest index on a tie: for {15, 30, 45} and a target of 22.5, both 15 and 30 are
        /// 7.5 away and index 0 wins. An empty or null array returns -1.
        /// </summary>
        private static int NearestIndex(double[] values, double target)
        {
            if (values == null || values.Length == 0) return -1;
            int best = 0;
            double bestDist = System.Math.Abs(values[0] - target);
            for (int i = 1; i < values.Length; i++)
            {
                double d = System.Math.Abs(values[i] - target);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        private static string Format(double deg)
        {
            // Uses the invariant culture and up to two decimals, with trailing zeros dropped. For
            // example, 30 gives "30°", 22.5 gives "22.5°" and 11.25 gives "11.25°".
            return deg.ToString("0.##", CultureInfo.InvariantCulture) + "°";
        }

        private static bool TryParseAngle(string text, out double deg)
        {
            deg = 0;
            if (string.IsNullOrEmpty(text)) return false;
            // Reverses Format by removing the degree sign and parsing with the invariant culture.
            // For example, "22.5°" gives 22.5.
            return double.TryParse(text.Replace("°", "").Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out deg);
        }

        // ------------------------------------------------------------------ diagram

        /// <summary>
        /// A small painted schematic: a bent conduit path. Rolling Offset is an S (both
        /// elbows at the same angle, the gap = the offset); Kick 90 is a horizontal run, a
        /// kick segment and a vertical leg after the second elbow.
        /// </summary>
        private sealed class DiagramPanel : Panel
        {
            /// <summary>
            /// Chooses the drawing. It is set through SetOperation, which the dialog calls from
            /// ApplyOperationVisibility during construction.
            /// </summary>
            private BendOperation _opKind;

            public DiagramPanel()
            {
                // Double buffering avoids flicker while painting. ResizeRedraw makes a size change
                // repaint the whole panel, not just the newly exposed area.
                DoubleBuffered = true;
                SetStyle(ControlStyles.ResizeRedraw, true);
            }

            public void SetOperation(BendOperation op)
            {
                _opKind = op;
                // Invalidate schedules an OnPaint, so the schematic changes on the next paint
                // rather than immediately.
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                Rectangle r = ClientRectangle;
                // Leaves a 14 px side margin and a 12 px top and bottom margin. For a 372 by 96
                // client this gives a 344 by 72 drawing area starting at (14, 12).
                r.Inflate(-14, -12);
                // Below a 20 px drawing area, which means a client narrower than 48 px or shorter
                // than 44 px, nothing is drawn.
                if (r.Width < 20 || r.Height < 20) return;

                Color conduitColor = Velrato.Shared.UI.IqTheme.Accent;
                Color connectColor = Color.FromArgb(198, 40, 40);
                // The pens and brush are created for each paint and released by the using blocks
                // when painting ends.
                using (var conduit = new Pen(conduitColor, 3f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                using (var connect = new Pen(connectColor, 3f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                using (var dot = new SolidBrush(Color.FromArgb(70, 70, 70)))
                {
                    if (_opKind == BendOperation.RollingOffset)
                        DrawRollingOffset(g, r, conduit, connect, dot);
                    else
                        DrawKick90(g, r, conduit, connect, dot);
                }
            }

            private static void DrawRollingOffset(Graphics g, Rectangle r, Pen conduit, Pen connect, Brush dot)
            {
                // Two parallel conduits joined by a connecting segment — the offset gap.
                int top = r.Top + (int)(r.Height * 0.30);
                // For the 344 by 72 area at (14, 12), the top line sits at y 33 and the bottom
                // line at y 63. The elbows are at x 144 and x 227, and the right run ends at x
                // 358.
                int bottom = r.Bottom - (int)(r.Height * 0.30);
                int left = r.Left;
                int bend1 = r.Left + (int)(r.Width * 0.38);
                int bend2 = r.Left + (int)(r.Width * 0.62);
                int right = r.Right;
                var p1 = new Point(bend1, top);
                var p2 = new Point(bend2, bottom);
                g.DrawLine(conduit, new Point(left, top), p1);
                g.DrawLine(connect, p1, p2);
                g.DrawLine(conduit, p2, new Point(right, bottom));
                DrawBend(g, dot, p1);
                DrawBend(g, dot, p2);
            }

            private static void DrawKick90(Graphics g, Rectangle r, Pen conduit, Pen connect, Brush dot)
            {
                // A horizontal run, the kick segment rising to the second elbow, then a
                // vertical leg to the top.
                int lower = r.Bottom - (int)(r.Height * 0.18);
                // For the 344 by 72 area at (14, 12), the horizontal run sits at y 72. The elbows
                // are at (158, 72) and (241, 23), and the vertical leg rises from the second elbow
                // to y 12.
                int upper = r.Top + (int)(r.Height * 0.16);
                int left = r.Left;
                int bend1 = r.Left + (int)(r.Width * 0.42);
                int bend2 = r.Left + (int)(r.Width * 0.66);
                var p1 = new Point(bend1, lower);
                var p2 = new Point(bend2, upper);
                g.DrawLine(conduit, new Point(left, lower), p1);
                g.DrawLine(connect, p1, p2);
                // The leg keeps the second elbow's x and runs up to the top of the drawing area.
                g.DrawLine(conduit, p2, new Point(bend2, r.Top));
                DrawBend(g, dot, p1);
                DrawBend(g, dot, p2);
            }

            private static void DrawBend(Graphics g, Brush dot, Point p)
            {
                // Fills a 6 px circle centered on the elbow point to mark the bend.
                g.FillEllipse(dot, p.X - 3, p.Y - 3, 6, 6);
            }
        }
    }
}
