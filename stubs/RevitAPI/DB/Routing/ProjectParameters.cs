// Stand-in for Autodesk Revit's API (RevitAPI.dll): project (and shared) parameters bound to categories, so that
// elements created in those categories carry them, as in Revit; not Autodesk code.
// Model file: the document key "projectParameters": [{ "name", "storage", "categories": [BuiltInCategory names],
// "guid" (optional, a shared parameter) }]. Stand-in only: Revit keeps these as bindings (Document.ParameterBindings).
using System;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Stand-in only: gives a new element the empty project parameters bound to its category.</summary>
        internal void AddBoundParameters(Element element)
        {
            if (!(ModelExtra["projectParameters"] is JArray bindings)) return;
            foreach (JObject b in bindings)
            {
                string name = (string)b["name"];
                if (string.IsNullOrEmpty(name) || element.LookupParameter(name) != null) continue;
                bool bound = false;
                foreach (var c in (b["categories"] as JArray) ?? new JArray())
                    if (ModelClasses.Enum<BuiltInCategory>(c) == element._category) bound = true;
                if (!bound) continue;
                var storage = b["storage"] != null ? ModelClasses.Enum<StorageType>(b["storage"]) : StorageType.String;
                var guid = b["guid"] != null ? Guid.Parse((string)b["guid"]) : (Guid?)null;
                element._parameters.Add(new Parameter(element, name, storage, BuiltInParameter.INVALID, false, guid, null));
            }
        }
    }
}
