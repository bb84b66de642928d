using System;
using System.Drawing;

namespace Velrato.Shared.UI
{
    /// <summary>Operator status, shared across every IQ surface. Do not set a colour by hand —
    /// <see cref="IqTheme.StatusColor"/> and <see cref="IqTheme.StatusTint"/> are the only mapping.</summary>
    public enum IqStatus { Ready, Processing, Complete, Warning, Error }

    /// <summary>Shared fonts, colours and spacing for every IQ surface.</summary>
    public static class IqTheme
    {
        private const string Family = "Segoe UI";
        /// <summary>
        /// The semibold weight is addressed as its own family name, not as a FontStyle on the base
        /// family.
        /// </summary>
        private const string FamilySemibold = "Segoe UI Semibold";

        // cached per process; there is no point building a GDI font for every window.
        private static Font _body, _strong, _heading, _small, _mono;

        public static Font Body
        {
            get
            {
                return Cache(ref _body, () => new Font(Family, 9f));
            }
        }

        public static Font Strong
        {
            get
            {
                return Cache(ref _strong, () => new Font(FamilySemibold, 9f));
            }
        }

        public static Font Heading
        {
            get
            {
                return Cache(ref _heading, () => new Font(FamilySemibold, 12f));
            }
        }

        public static Font Small
        {
            get
            {
                return Cache(ref _small, () => new Font(Family, 8.25f));
            }
        }

        /// <summary>Values the operator reads and compares: measured numbers and file paths.
        /// A proportional face here misaligns digits between rows.</summary>
        public static Font Mono
        {
            get
            {
                return Cache(ref _mono, () => new Font("Consolas", 9f));
            }
        }

        /// <summary>
        /// The font in each slot is shared by every caller, so a caller must never dispose a
        /// returned font.
        /// </summary>
        private static Font Cache(ref Font slot, Func<Font> make)
        {
            return slot ?? (slot = make());
        }

        /// <summary>State colour; an accent so it reads from across the bench, not as body text
        /// tone.</summary>
        public static Color StatusColor(IqStatus s)
        {
            // Ready and any value outside the enum fall through to the muted text colour.
            switch (s) {
                case IqStatus.Processing: return Accent;
                case IqStatus.Complete: return Success;
                case IqStatus.Warning: return Warning;
                case IqStatus.Error: return Error;
                default: return TextMuted;
            }
        }

        /// <summary>The band tint that carries the same colour at low saturation.</summary>
        public static Color StatusTint(IqStatus s)
        {
            // The default arm pairs with StatusColor, so Ready and unknown values get the Ready
            // tint.
            switch (s) {
                case IqStatus.Processing: return ProcessingTint;
                case IqStatus.Complete: return CompleteTint;
                case IqStatus.Warning: return WarningTint;
                case IqStatus.Error: return ErrorTint;
                default: return ReadyTint;
            }
        }

        public static readonly Color Accent = Color.FromArgb(0x00, 0x66, 0xCC);

        public static readonly Color AccentDark = Color.FromArgb(0x34, 0x64, 0xA4);

        public static readonly Color Success = Color.FromArgb(0x2E, 0x7D, 0x32);

        public static readonly Color Warning = Color.FromArgb(0xEF, 0x6C, 0x00);

        public static readonly Color Error = Color.FromArgb(0xC6, 0x28, 0x28);

        public static readonly Color Surface = Color.FromArgb(0xF3, 0xF3, 0xF3);

        public static readonly Color Card = Color.White;

        public static readonly Color Border = Color.FromArgb(0xE1, 0xE3, 0xE6);

        public static readonly Color HeaderBand = Color.FromArgb(0xF8, 0xF9, 0xFB);

        public static readonly Color TextPrimary = Color.FromArgb(0x3C, 0x40, 0x46);

        /// <summary>Captions, units and reference values.</summary>
        public static readonly Color TextMuted = Color.FromArgb(0x5A, 0x60, 0x69);

        /// <summary>
        /// This equals Surface, so a Ready band shows no tint against the background.
        /// </summary>
        public static readonly Color ReadyTint = Color.FromArgb(0xF3, 0xF3, 0xF3);

        public static readonly Color ProcessingTint = Color.FromArgb(0xF3, 0xF6, 0xFA);

        public static readonly Color CompleteTint = Color.FromArgb(0xE8, 0xF5, 0xE9);

        public static readonly Color WarningTint = Color.FromArgb(0xFF, 0xF3, 0xE0);

        public static readonly Color ErrorTint = Color.FromArgb(0xFD, 0xEC, 0xEC);

        // Spacing in pixels at 96 DPI.

        public const int Pad = 12;

        /// <summary>
        /// All spacing values are at 96 DPI. A form scaled to another DPI scales them with it.
        /// </summary>
        public const int Gap = 8;

        /// <summary>
        /// Together with ButtonH, this is the fixed size of a command button.
        /// </summary>
        public const int ButtonW = 88;

        public const int ButtonH = 28;

        /// <summary>Gap between adjacent command buttons.</summary>
        public const int ButtonGap = 8;

        /// <summary>Height of the status bar.</summary>
        public const int StatusH = 24;

        /// <summary>
        /// This is distinct from StatusH, so the footer and the status bar can differ by 2 px.
        /// </summary>
        public const int FooterH = 22;
    }

    /// <summary>The shared progress surface. <c>Report(0, 0)</c> drives an indeterminate bar;
    /// <c>Report(done, total)</c> drives a measured one. <c>CancelRequested</c> lets a long
    /// pass stop at a safe point.</summary>
    public interface IqProgress
    {
        /// <summary>
        /// This replaces the stage line shown above the bar.
        /// </summary>
        void Stage(string text);

        /// <summary>
        /// A total of 0 makes the bar indeterminate and ignores done. Otherwise done is measured
        /// against total.
        /// </summary>
        void Report(int done, int total, string detail = null);

        /// <summary>Add or update a summary line (for example 'Duplicated' = '1234').
        /// A plugin that never calls this gets the bar and the stage line only.</summary>
        void Metric(string label, string value);

        /// <summary>
        /// Cancellation is cooperative: the pass polls this and stops at its own safe point, and
        /// nothing is aborted for it.
        /// </summary>
        bool CancelRequested { get; }
    }
}
