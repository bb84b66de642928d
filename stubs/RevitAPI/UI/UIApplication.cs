// Stand-in for Autodesk Revit's API (RevitAPIUI.dll), written from the add-in's calls; not Autodesk code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>The running session with its user interface.</summary>
    public partial class UIApplication
    {
        public UIApplication(Application application) { Application = application; }

        public Application Application { get; }

        /// <summary>The document in the active window. Stand-in only: the host (or a test) sets it.</summary>
        public UIDocument ActiveUIDocument { get; set; }

        /// <summary>The main window's handle. Stand-in only: the host sets it (tests may leave it zero).</summary>
        public IntPtr MainWindowHandle { get; set; }
    }

    /// <summary>A document as shown to the user: its selection.</summary>
    public partial class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            Selection = new Selection.Selection(this);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }

        /// <summary>Zooms to the elements. The stand-in only checks them (there is no view to zoom).</summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new ArgumentException("No elements to show.", nameof(elementIds));
            foreach (var id in elementIds)
                if (Document.GetElement(id) == null) throw new ArgumentException("The element " + id + " is not in the document.", nameof(elementIds));
        }
    }
}
