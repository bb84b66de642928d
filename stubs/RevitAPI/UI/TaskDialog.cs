// Stand-in for Autodesk Revit's API (RevitAPIUI.dll), written from the add-in's calls; not Autodesk code.
using System;
using System.Text;

namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Yes = 2,
        No = 4,
        Close = 32,
    }

    public enum TaskDialogResult
    {
        None = 0,
        Yes = 6,
        No = 7,
        Close = 8,
    }

    /// <summary>
    /// Revit's message box. Showing it goes to <see cref="Handler"/> (stand-in only), which the host
    /// sets to show a window and echo the text to standard output, and tests set to answer it.
    /// </summary>
    public partial class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        /// <summary>
        /// Stand-in only: shows a dialog and returns the button pressed. Unset, the dialog's text goes
        /// to standard output and its default button (else its first button, else Close) is the answer.
        /// </summary>
        public static Func<TaskDialog, TaskDialogResult> Handler { get; set; }

        public string Title { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = TaskDialogCommonButtons.Close }.Show();

        public TaskDialogResult Show()
        {
            var handler = Handler;
            if (handler != null) return handler(this);
            Console.WriteLine(ToText());
            return DefaultAnswer();
        }

        /// <summary>Stand-in only: the buttons' answers in the order they show.</summary>
        public TaskDialogResult[] ButtonResults()
        {
            var list = new System.Collections.Generic.List<TaskDialogResult>();
            if ((CommonButtons & TaskDialogCommonButtons.Yes) != 0) list.Add(TaskDialogResult.Yes);
            if ((CommonButtons & TaskDialogCommonButtons.No) != 0) list.Add(TaskDialogResult.No);
            if ((CommonButtons & TaskDialogCommonButtons.Close) != 0) list.Add(TaskDialogResult.Close);
            if (list.Count == 0) list.Add(TaskDialogResult.Close);
            return list.ToArray();
        }

        /// <summary>Stand-in only: the button pressed by Enter.</summary>
        public TaskDialogResult DefaultAnswer()
        {
            var buttons = ButtonResults();
            return Array.IndexOf(buttons, DefaultButton) >= 0 ? DefaultButton : buttons[0];
        }

        /// <summary>Stand-in only: the dialog as plain text (title line, then each part that is set).</summary>
        public string ToText()
        {
            var sb = new StringBuilder();
            sb.Append("[TaskDialog] ").Append(Title);
            foreach (var part in new[] { MainInstruction, MainContent, ExpandedContent, FooterText })
                if (!string.IsNullOrEmpty(part)) sb.AppendLine().Append(part);
            return sb.ToString();
        }
    }
}
