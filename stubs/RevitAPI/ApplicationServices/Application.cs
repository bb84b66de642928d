// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The running Revit session (one per host; the documents it opened share it).</summary>
    public partial class Application
    {
        /// <summary>Stand-in only: the host (or a test) makes the session.</summary>
        public Application() { }

        /// <summary>The Revit release this stands in for ("2025"; a model file may say otherwise).</summary>
        public string VersionNumber { get; internal set; } = "2025";

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        /// <summary>
        /// Fires only when called here. Revit raises it itself.
        /// </summary>
        internal void RaiseDocumentChanged(Document document) =>
            DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(document));
    }
}
