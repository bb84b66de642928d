using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace ConduitRouteIQ.Tests
{
    /// <summary>For one test: every TaskDialog the add-in shows, in order, each answered with <see cref="Answer"/>.</summary>
    internal sealed class TaskDialogs : List<TaskDialog>, IDisposable
    {
        public TaskDialogs(TaskDialogResult answer = TaskDialogResult.Close)
        {
            Answer = answer;
            // The handler is static and answers every dialog. Answer is read at each call, so it
            // can be changed mid-test.
            TaskDialog.Handler = d => { Add(d); return Answer; };
        }

        public TaskDialogResult Answer { get; set; }

        /// <summary>
        /// Clearing the handler stops later dialogs from being recorded into this list.
        /// </summary>
        public void Dispose() => TaskDialog.Handler = null;
    }
}
