// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
using System;

namespace Autodesk.Revit.DB.Events
{
    /// <summary>Sent after a transaction changed a document.</summary>
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        internal DocumentChangedEventArgs(Document document) { _document = document; }
        public Document GetDocument() => _document;
    }
}
