// Stand-in for Autodesk Revit's API (RevitAPI.dll): project (and shared) parameters bound to categories, so that
// elements created in those categories carry them, as in Revit; not Autodesk code.
// Model file: the document key "projectParameters": [{ "name", "storage", "categories": [BuiltInCategory names],
// "guid" (optional, a shared parameter), "definitionId" }]. Stand-in only: Revit keeps these as bindings (Document.ParameterBindings).
using System;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// Stand-in only: gives an element the empty project parameters bound to its category, and its own
        /// parameters of a bound name the binding's definition id. Each binding has one id, as each Revit
        /// project parameter has its ParameterElement's: "definitionId", else the next free element id.
        /// </summary>
        internal void AddBoundParameters(Element element)
        {
            if (!(ModelExtra["projectParameters"] is JArray bindings)) return;
            foreach (JObject b in bindings)
            {
                string name = (string)b["name"];
                if (string.IsNullOrEmpty(name)) continue;
                bool bound = false;
                foreach (var c in (b["categories"] as JArray) ?? new JArray())
                    if (ModelClasses.Enum<BuiltInCategory>(c) == element._category) bound = true;
                if (!bound) continue;
                if (b["definitionId"] == null) b["definitionId"] = _nextId++;
                var id = new ElementId((long)b["definitionId"]);
                int own = element._parameters.FindIndex(p => p.Definition.Name == name);
                var storage = b["storage"] != null ? ModelClasses.Enum<StorageType>(b["storage"]) : StorageType.String;
                var guid = b["guid"] != null ? Guid.Parse((string)b["guid"]) : (Guid?)null;
                if (own < 0) element._parameters.Add(new Parameter(element, name, storage, BuiltInParameter.INVALID, false, guid, null, id));
                else if (((InternalDefinition)element._parameters[own].Definition).Id == ElementId.InvalidElementId)
                {
                    var p = element._parameters[own];
                    element._parameters[own] = new Parameter(element, name, p.StorageType, p.BuiltIn, p.IsReadOnly, p.IsShared ? p.GUID : (Guid?)null, p.RawValue, id);
                }
            }
        }
    }
}
