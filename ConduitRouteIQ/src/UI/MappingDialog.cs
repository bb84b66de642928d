/*
 * Builds a modal dialog with one drop-down per unmatched recorded conduit type and level, and
 * pre-selects a host value in each. The constructor sorts host levels by elevation and adds a type
 * section and a level section only when their lists are non-empty. It pairs each recorded name
 * with its combo in _typeRows and _levelRows. Apply runs on the Apply button's click and copies
 * each real selection into the caller's type-name, type-id and level maps; Cancel or closing the
 * window leaves them untouched. HostTypeCombo and HostLevelCombo pick the initial selection, and
 * FitDropDown widens each list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Velrato.Shared.UI;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.UI
{
    /// <summary>
    /// The "same-project" branch of apply: every recorded conduit type and level whose name is
    /// absent locally gets mapped to a host value before the tool places anything. Pre-selection uses
    /// the current mapping, else a recommended near-match, matched by name — but the user confirms.
    /// A dialog per element (a 40-run template can reference the same missing type 40×) would be
    /// unusable; the missing names are de-duplicated by the caller.
    /// </summary>
    internal sealed class MappingDialog : Form
    {
        /// <summary>
        /// This is the first entry of every type combo. It is a string, not a HostConduitType, so
        /// Apply skips rows left on it.
        /// </summary>
        private const string ChoosePlaceholder = "(choose…)";

        /// <summary>
        /// The caller's dictionaries are kept by reference and Apply mutates these same objects, so
        /// the caller reads the results from them after the dialog closes.
        /// </summary>
        private readonly Dictionary<string, string> _typeMap;
        private readonly Dictionary<string, string> _levelMap;
        /// <summary>
        /// Maps a recorded type name to a host type ElementId. When it is null, types are matched
        /// by name only and no ids are written back.
        /// </summary>
        private readonly Dictionary<string, long> _typeIdMap;
        /// <summary>
        /// Pairs each recorded name with its combo in display order, for Apply to read back.
        /// </summary>
        private readonly List<KeyValuePair<string, ComboBox>> _typeRows =
            new List<KeyValuePair<string, ComboBox>>();
        private readonly List<KeyValuePair<string, ComboBox>> _levelRows =
            new List<KeyValuePair<string, ComboBox>>();

        public MappingDialog(List<string> unmatchedTypes,
                             List<HostConduitType> hostTypes,
                             List<string> unmatchedLevels,
                             List<LevelInfo> hostLevels,
                             Dictionary<string, string> typeMap,
                             Dictionary<string, long> typeIdMap,
                             Dictionary<string, string> levelMap,
                             // Near-equivalent library value per recorded level whose exact name is
                             // absent LOCALLY (e.g. recorded "BEC2" → host "BEC"): pre-selects that
                             // level so the user adopts the approved near-match.
                             Dictionary<string, string> recommendedLevelByRecorded = null)
        {
            _typeMap = typeMap;
            _typeIdMap = typeIdMap;
            _levelMap = levelMap;

            // Host levels become display items sorted by elevation (lowest at top).
            var levels = hostLevels != null ? new List<LevelInfo>(hostLevels) : new List<LevelInfo>();
            // Null entries sort as elevation 0 and are then dropped below; for elevations 3.0,
            // -1.0 and 0.0 the order becomes -1.0, 0.0, 3.0.
            levels.Sort((a, b) => (a != null ? a.Elevation : 0.0).CompareTo(b != null ? b.Elevation : 0.0));
            var levelItems = new List<LevelItem>();
            foreach (var lv in levels)
            {
                if (lv == null) continue;
                levelItems.Add(new LevelItem { Name = lv.Name, Elevation = lv.Elevation });
            }

            Text = "Resolve type / level mappings";
            Font = new Font("Segoe UI", 9f);
            AutoScaleDimensions = new SizeF(96F, 96F);
            // DPI scaling from a 96 DPI baseline keeps the fixed pixel sizes below proportional on
            // high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(600, 480);
            MinimumSize = new Size(480, 340);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            StartPosition = FormStartPosition.CenterParent;

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(10),
            };

            if (unmatchedTypes != null && unmatchedTypes.Count > 0)
            {
                panel.Controls.Add(Header("Conduit types"));
                foreach (string recorded in unmatchedTypes)
                {
                    // TryGetValue leaves recId at 0 when the name has no recorded id, which
                    // HostTypeCombo treats as "match by name".
                    long recId = 0;
                    if (typeIdMap != null) typeIdMap.TryGetValue(recorded, out recId);
                    // The current assignment, if any, serves as the name to match when no id was
                    // recorded.
                    string assigned = (typeMap != null && typeMap.ContainsKey(recorded)) ? typeMap[recorded] : null;
                    var combo = HostTypeCombo(hostTypes, recId, assigned);
                    _typeRows.Add(new KeyValuePair<string, ComboBox>(recorded, combo));
                    panel.Controls.Add(Row(recorded, combo));
                }
            }

            if (unmatchedLevels != null && unmatchedLevels.Count > 0)
            {
                panel.Controls.Add(Header("Levels"));
                // Without host levels there is nothing to choose, so the recorded names are only
                // listed and no level rows are created. Apply then changes no level mapping.
                if (levelItems.Count == 0)
                {
                    panel.Controls.Add(new Label
                    {
                        AutoSize = true,
                        MaximumSize = new Size(540, 0),
                        ForeColor = System.Drawing.Color.Firebrick,
                        Margin = new Padding(0, 4, 0, 8),
                        Text = "The active document contains no levels, so these recorded levels "
                             + "cannot be mapped. Add or activate levels in the host model, then "
                             + "reopen this dialog.",
                    });
                    foreach (string recorded in unmatchedLevels)
                        panel.Controls.Add(new Label
                        {
                            Text = "•  " + recorded,
                            AutoSize = true,
                            Margin = new Padding(6, 0, 0, 0),
                        });
                }
                else
                {
                    foreach (string recorded in unmatchedLevels)
                    {
                        // An existing mapping takes precedence over the recommended near-match;
                        // with neither, the combo falls back to its first item.
                        string assigned = levelMap.ContainsKey(recorded) ? levelMap[recorded]
                            : (recommendedLevelByRecorded != null && recommendedLevelByRecorded.ContainsKey(recorded))
                                ? recommendedLevelByRecorded[recorded] : null;
                        var combo = HostLevelCombo(levelItems, assigned);
                        _levelRows.Add(new KeyValuePair<string, ComboBox>(recorded, combo));
                        panel.Controls.Add(Row(recorded, combo));
                    }
                    panel.Controls.Add(new Label
                    {
                        Text = "A best-guess host level is pre-selected by name, else nearest "
                             + "elevation — confirm or change it.",
                        AutoSize = true,
                        ForeColor = System.Drawing.Color.DimGray,
                        Margin = new Padding(0, 6, 0, 0),
                    });
                }
            }

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(8),
            };
            var ok = new Button { Text = "Apply", AutoSize = true, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            // The button's DialogResult closes the form, and this handler writes the selections
            // before ShowDialog returns.
            ok.Click += (s, e) => Apply();
            // In the right-to-left flow the first button added is rightmost, so Apply sits to the
            // right of Cancel.
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
            // Docking is laid out starting from the control added last. The bottom button bar is
            // placed first, and the scrolling panel, added first, fills what remains.
            Controls.Add(panel);
            Controls.Add(buttons);

            // Shared look and feel.
            try { Velrato.Shared.UI.IqChrome.Apply(this, IqUiContext.Current, null, null, copyButton: false, applyBranding: false); } catch { }
        }

        /// <summary>
        /// Copies the confirmed selections into the caller's maps, overwriting any existing entry
        /// for the same recorded name.
        /// </summary>
        private void Apply()
        {
            foreach (var row in _typeRows)
            {
                // A placeholder selection fails the cast, leaving that recorded type's previous
                // name and id mappings as they were.
                var chosen = row.Value.SelectedItem as HostConduitType;
                if (chosen != null)
                {
                    _typeMap[row.Key] = chosen.Name;
                    if (_typeIdMap != null) _typeIdMap[row.Key] = chosen.ElementId;
                }
            }
            foreach (var row in _levelRows)
            {
                var chosen = row.Value.SelectedItem as LevelItem;
                // A level with a blank name is not written, so such a selection keeps any earlier
                // mapping.
                if (chosen != null && !String.IsNullOrWhiteSpace(chosen.Name))
                    _levelMap[row.Key] = chosen.Name;
            }
        }

        private static Label Header(string t)
        {
            return new Label
            {
                Text = t,
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Margin = new Padding(0, 8, 0, 4),
            };
        }

        /// <summary>Recorded name → host combo, on one row.</summary>
        private Control Row(string recorded, ComboBox combo)
        {
            // The fixed width of 540 matches the wrapped labels' maximum width. The 42/58 percent
            // split around a 24-pixel arrow column keeps names and combos aligned across rows.
            var row = new TableLayoutPanel
            {
                ColumnCount = 3,
                AutoSize = true,
                Width = 540,
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            var left = new Label { Text = recorded, AutoSize = true, Anchor = AnchorStyles.Left };
            var arrow = new Label { Text = "→", AutoSize = true, Anchor = AnchorStyles.Left };
            combo.Dock = DockStyle.Fill;
            row.Controls.Add(left, 0, 0);
            row.Controls.Add(arrow, 1, 0);
            row.Controls.Add(combo, 2, 0);
            return row;
        }

        /// <summary>
        /// Builds a fixed-list combo of host types behind the placeholder and selects the one
        /// matching the recorded id or name.
        /// </summary>
        private static ComboBox HostTypeCombo(List<HostConduitType> hostTypes, long currentId, string currentName)
        {
            var combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 260,
            };
            combo.Items.Add(ChoosePlaceholder);
            HostConduitType select = null;
            if (hostTypes != null)
            {
                foreach (var t in hostTypes)
                {
                    if (t == null) continue;
                    combo.Items.Add(t);
                    // The first match wins; later types with the same id or name are added but not
                    // selected.
                    if (select == null)
                    {
                        // Match by type ElementId when one was recorded (survives a rename between
                        // materializations), otherwise by name.
                        if (currentId != 0L)
                        {
                            // With a recorded id the name is ignored, so a renamed type is still
                            // found. An id absent locally leaves the placeholder even if a type of
                            // that name exists.
                            if (t.ElementId == currentId)
                                select = t;
                        }
                        else if (!String.IsNullOrEmpty(currentName) &&
                            String.Equals(t.Name, currentName, StringComparison.CurrentCultureIgnoreCase))
                            select = t;
                    }
                }
            }
            // Index 0 is the placeholder, so an unmatched type stays unassigned until the user
            // picks one.
            if (select != null) combo.SelectedItem = select;
            else combo.SelectedIndex = 0;
            FitDropDown(combo);
            return combo;
        }

        /// <summary>
        /// Builds a fixed-list level combo with no placeholder and selects the first level whose
        /// name equals currentName, ignoring case.
        /// </summary>
        private static ComboBox HostLevelCombo(List<LevelItem> hostLevels, string currentName)
        {
            var combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 260,
            };
            // Items keep the elevation order the constructor sorted them into.
            foreach (var lv in hostLevels) combo.Items.Add(lv);
            LevelItem select = null;
            if (!String.IsNullOrEmpty(currentName))
            {
                foreach (var lv in hostLevels)
                {
                    if (String.Equals(lv.Name, currentName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        select = lv;
                        break;
                    }
                }
            }
            // Without a match, the first item is selected: the lowest-elevation level. Apply will
            // map it unless the user changes it.
            if (select != null) combo.SelectedItem = select;
            else if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            FitDropDown(combo);
            return combo;
        }

        /// <summary>
        /// A drop-down is by default only as wide as the combo it drops from, so a long level name
        /// ("Tie-In/Ext/Pot Heads (55.072…)") was cut off mid-item. Measures every item and sizes
        /// DropDownWidth to fit.
        /// </summary>
        private static void FitDropDown(ComboBox combo)
        {
            // An empty combo keeps the default drop-down width.
            if (combo == null || combo.Items.Count == 0) return;
            try
            {
                // Starting from the combo's own width means the list is never narrower than the
                // box.
                int widest = combo.Width;
                using (var g = combo.CreateGraphics())
                {
                    foreach (var item in combo.Items)
                    {
                        string text = item != null ? item.ToString() : String.Empty;
                        // Each item is measured by its ToString, so level items include their
                        // formatted elevation.
                        int w = (int)Math.Ceiling(g.MeasureString(text, combo.Font).Width);
                        if (w > widest) widest = w;
                    }
                }
                // Turning off IntegralHeight stops the list height from snapping to whole items.
                combo.IntegralHeight = false;
                // For a widest item of 310 pixels, the list becomes 310 plus the system scrollbar
                // width plus 8.
                combo.DropDownWidth = widest
                    + SystemInformation.VerticalScrollBarWidth // room for a scrollbar
                    + 8;
            }
            catch
            {
                // Measurement is cosmetic — never let it break the dialog.
            }
        }

        /// <summary>Display wrapper: name (elevation).</summary>
        private sealed class LevelItem
        {
            /// <summary>
            /// Name is what Apply writes into the level map; Elevation is only displayed.
            /// </summary>
            public string Name;
            public double Elevation;
            public override string ToString()
            {
                // The elevation text comes from MultiRunWorkspaceForm.FormatLengthPublic, so it
                // follows that formatter.
                return Name + "  (" + MultiRunWorkspaceForm.FormatLengthPublic(Elevation) + ")";
            }
        }
    }
}
