// Stand-in for Autodesk Revit's API (RevitAPI.dll): collecting elements that carry an extensible-storage entity,
// written from the add-in's calls; not Autodesk code.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Passes elements that hold an entity of the schema.</summary>
    public partial class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid _schemaGuid;
        public ExtensibleStorageFilter(Guid schemaGuid) { _schemaGuid = schemaGuid; }
        internal override bool Passes(Element element) => element._entities.ContainsKey(_schemaGuid);
    }
}
