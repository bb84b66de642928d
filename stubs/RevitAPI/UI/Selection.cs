// Stand-in for Autodesk Revit's API (RevitAPIUI.dll), written from the add-in's calls; not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Element = 1,
    }

    /// <summary>Decides which elements a pick may take.</summary>
    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// Stand-in only: what a pick asks of the user. <see cref="Candidates"/> are the elements the pick's
    /// filter allows; the answer is a list of their ids (one for a single pick), or null for Cancel.
    /// </summary>
    public sealed class PickRequest
    {
        internal PickRequest(string prompt, bool multiple, IList<Element> candidates)
        {
            Prompt = prompt; Multiple = multiple; Candidates = candidates;
        }

        public string Prompt { get; }
        public bool Multiple { get; }
        public IList<Element> Candidates { get; }
    }

    /// <summary>The elements the user has selected, and interactive picks.</summary>
    public partial class Selection
    {
        private readonly UIDocument _owner;
        private readonly List<ElementId> _ids = new List<ElementId>();

        internal Selection(UIDocument owner) { _owner = owner; }

        /// <summary>Stand-in only: answers PickObject(s). Returns ids, or null when the user cancels. The host and tests set it.</summary>
        public static Func<PickRequest, IList<ElementId>> PickElementsHandler { get; set; }

        /// <summary>Stand-in only: answers PickPoint with (document, prompt); returns a point, or null when the user cancels.</summary>
        public static Func<Document, string, XYZ> PickPointHandler { get; set; }

        /// <summary>The selected ids that are still in the document.</summary>
        public ICollection<ElementId> GetElementIds() =>
            _ids.Where(id => _owner.Document.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new ArgumentNullException(nameof(elementIds));
            _ids.Clear();
            foreach (var id in elementIds)
                if (id != null && !_ids.Contains(id)) _ids.Add(id);
        }

        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            Pick(selectionFilter, statusPrompt, false).First();

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            Pick(selectionFilter, statusPrompt, true);

        public XYZ PickPoint(string statusPrompt)
        {
            var handler = PickPointHandler ?? throw new InvalidOperationException("No one answers PickPoint: set Selection.PickPointHandler.");
            return handler(_owner.Document, statusPrompt) ?? throw new Autodesk.Revit.Exceptions.OperationCanceledException();
        }

        private IList<Reference> Pick(ISelectionFilter filter, string prompt, bool multiple)
        {
            var handler = PickElementsHandler ?? throw new InvalidOperationException("No one answers PickObject(s): set Selection.PickElementsHandler.");
            var doc = _owner.Document;
            var candidates = doc.AllElements
                .Where(e => FilteredElementCollector.IsPlaced(e) && (filter == null || filter.AllowElement(e)))
                .ToList();
            var answer = handler(new PickRequest(prompt, multiple, candidates));
            if (answer == null) throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            // the user can only pick what the filter allows
            var picked = answer.Select(id => candidates.FirstOrDefault(c => c.Id == id)).Where(e => e != null)
                .Distinct().Select(e => new Reference(e)).ToList();
            if (!multiple && picked.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            return multiple ? picked : picked.Take(1).ToList();
        }
    }
}
