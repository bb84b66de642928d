using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// The pure, Revit-free capture of a rebuild dialog's UI-relevant state, and the export
    /// derived from it that hands the outcome back to the plugin.
    ///
    /// <para>No Autodesk or WPF types, no layout, no I/O: pure data and pure mappings.</para>
    /// </summary>
    public sealed class RecordRebuildSession
    {
        /// <summary>The dialog tab, captured on close.</summary>
        public int SelectedTab;

        // --- Search state, captured on a successful find-run ---------------------------------
        //
        // LastRecordedTemplate is the built (direction-neutral) template. LastRecordedSourceInput
        // is the raw re-run input kept alongside it so the reverse-direction preview can rebuild
        // from the reversed input. RecordReverseChecked is the found tab's reverse box state.

        /// <summary>The built (direction-neutral) template.</summary>
        public ConduitRunTemplate LastRecordedTemplate;

        /// <summary>The raw re-run source input; the basis the reverse-direction preview transforms.</summary>
        public RunRecordingInput LastRecordedSourceInput;

        /// <summary>True once a find-run produced a template.</summary>
        public bool LastRecordSuccess;

        /// <summary>True when a run was found but its shape is not supported.</summary>
        public bool LastRecordUnsupported;

        /// <summary>The found tab's reverse checkbox.</summary>
        public bool RecordReverseChecked;

        /// <summary>The found tab's name field.</summary>
        public string RecordName;

        /// <summary>The found tab's description field.</summary>
        public string RecordDescription;

        /// <summary>The pick-tab selected template id (template mode).</summary>
        public string SelectedTemplateId;

        /// <summary>The shared search text.</summary>
        public string SearchText;

        /// <summary>The Rotation box, captured on close.</summary>
        public double RotationDeg;

        /// <summary>The reverse flag, captured on close.</summary>
        public bool Reverse;

        /// <summary>The mirror flag, captured on close.</summary>
        public bool Mirror;

        /// <summary>The insertion anchor selector index, captured on close.</summary>
        public int AnchorIndex;

        /// <summary>Rebuild-only: whether the conduit-type override is set.</summary>
        public bool OverrideType;

        /// <summary>Rebuild-only: the conduit-type override name.</summary>
        public string OverrideTypeName;

        /// <summary>Rebuild-only: whether the diameter override is set.</summary>
        public bool OverrideDia;

        /// <summary>Rebuild-only: the diameter override as typed, in inches.</summary>
        public string OverrideDiaInchesText;

        /// <summary>Rebuild-only: connect ends versus inferred endpoints.</summary>
        public bool ConnectEnds;

        /// <summary>Build <see cref="RunRebuildOptions"/> from these fields.</summary>
        public RunRebuildOptions ToOptions()
        {
            var options = new RunRebuildOptions
            {
                RotationDeg = RotationDeg,
                Reverse = Reverse,
                Mirror = Mirror,
                Anchor = AnchorIndex == 1 ? InsertionAnchor.OriginalEnd : InsertionAnchor.OriginalStart
            };
            // Promote the captured world point only when an insertion was captured.
            if (HasInsertion) options.InsertionWorld = Insertion;

            // Metadata overrides, applied at rebuild time only.
            if (OverrideType && !string.IsNullOrWhiteSpace(OverrideTypeName))
                options.OverrideConduitTypeName = OverrideTypeName;

            // Parsed with the invariant culture so the typed text reads the same in every locale.
            // Unparseable, zero or negative values silently leave the diameter unset. Example:
            // 0.75 in becomes 0.0625 ft.
            double dia;
            if (OverrideDia
                && double.TryParse(OverrideDiaInchesText,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out dia)
                && dia > 0)
            {
                options.OverrideDiameterFeet = dia / 12.0;
            }
            return options;
        }

        /// <summary>Whether an insertion world point was captured.</summary>
        public bool HasInsertion;

        /// <summary>The captured insertion world point (valid only alongside <see cref="HasInsertion"/>).</summary>
        public Vec3 Insertion;

        /// <summary>The diagnostics of the last record.</summary>
        public List<RunDiagnostic> LastRecordDiagnostics = new List<RunDiagnostic>();

        /// <summary>The template the find-run preview uses: after a successful record with the
        /// reverse box checked and a source input present, the template rebuilt from the reversed
        /// input; otherwise <see cref="LastRecordedTemplate"/> unchanged.</summary>
        public ConduitRunTemplate EffectiveRecordTemplate()
        {
            // After a failed record this returns whatever LastRecordedTemplate holds, which may be
            // null.
            if (!LastRecordSuccess) return LastRecordedTemplate;
            if (RecordReverseChecked && LastRecordedSourceInput != null)
                return RunTemplateBuilder.Build(RunTemplateBuilder.Reverse(LastRecordedSourceInput));
            return LastRecordedTemplate;
        }
    }
}
