using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Stamps the Extensible Storage <see cref="Schema"/> onto a Revit element via the element's
    /// public Entity API (<see cref="Element.SetEntity(Entity)"/>); the stamp value is the stamp's
    /// JSON. <see cref="FindByRunInstance"/> is the index-less lookup that answers
    /// "does this Run already exist?" on re-apply.
    /// </summary>
    /// <remarks>The caller is expected to wrap writes in a Revit transaction; if none is open,
    /// the Revit API raises an exception that is caught and logged.</remarks>
    public static class RunInstanceStore
    {
        private const string SchemaName = "ConduitRouteIQ_RunInstance";
        private const string FieldName = "StampJson";

        /// <summary>
        /// Read and FindByRunInstance find stamps only by this GUID, so changing it orphans every
        /// existing stamp.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("2F1D7B84-6A93-4E51-8C22-7D9A4B0E1C33");

        private static Schema GetOrCreateSchema()
        {
            // Reuse the registered schema, because building a second schema with the same GUID
            // fails.
            var existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            // Public read and write access lets any add-in read or overwrite these stamps.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("CRIQ");
            // One string field holds the whole stamp JSON, so changes to the stamp's shape need no
            // schema change.
            builder.AddSimpleField(FieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Stamps an existing Revit element with the given RunInstanceStamp as a string
        /// Extensible Storage field. Caller MUST have an active Revit transaction. Wraps in
        /// try/catch so a Revit API exception becomes a logged warning, not a crash.
        /// </summary>
        /// <returns>True if the stamp was written; false on any failure.</returns>
        public static bool Stamp(Element element, RunInstanceStamp stamp)
        {
            if (element == null || stamp == null) return false;
            try
            {
                Schema schema = GetOrCreateSchema();
                // A fresh entity each call means SetEntity replaces any earlier stamp of this
                // schema on the element.
                Entity entity = new Entity(schema);
                entity.Set<string>(FieldName, stamp.ToJson());
                // Transaction is owned by the caller. SetEntity is the public way to store an
                // Extensible Storage entity on an Element.
                element.SetEntity(entity);
                return true;
            }
            catch (Exception ex)
            {
                RunLogger.Warn("RunInstanceStore.Stamp failed for " + (element.Id != null ? element.Id.ToString() : "?") + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the RunInstanceStamp from an element, if any. Returns null when the element
        /// has no stamp or when the Schema isn't registered.
        /// </summary>
        public static RunInstanceStamp Read(Element element)
        {
            if (element == null) return null;
            try
            {
                // Lookup rather than GetOrCreateSchema, so reading never registers the schema.
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return null;
                Entity entity = element.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return null;
                string json = entity.Get<string>(FieldName);
                return RunInstanceStamp.FromJson(json);
            }
            catch (Exception ex)
            {
                RunLogger.Warn("RunInstanceStore.Read failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Index-less lookup: returns the ElementIds of every element in <paramref name="doc"/>
        /// carrying a RunInstanceStamp whose <c>RunInstanceId</c> equals the supplied key.
        /// Ordinal-equal compare (no culture canonicalization).
        /// Returns an empty list when nothing matches OR when the schema isn't registered.
        /// </summary>
        public static List<ElementId> FindByRunInstance(Document doc, string runInstanceId)
        {
            var hits = new List<ElementId>();
            if (doc == null || string.IsNullOrEmpty(runInstanceId)) return hits;

            try
            {
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return hits; // no stamped elements can exist without a schema
                // The filter narrows the scan to elements that carry this schema. Each one is
                // still read and parsed below.
                ExtensibleStorageFilter filter = new ExtensibleStorageFilter(SchemaGuid);
                FilteredElementCollector collector = new FilteredElementCollector(doc)
                    .WherePasses(filter);

                foreach (Element el in collector)
                {
                    RunInstanceStamp stamp = Read(el);
                    // Stamps that fail to read or parse are skipped rather than aborting the scan.
                    if (stamp == null) continue;
                    // Ordinal equal — Run Instance IDs are machine-generated keys, never user-entered
                    // localized text.
                    if (string.Equals(stamp.RunInstanceId, runInstanceId, StringComparison.Ordinal))
                        hits.Add(el.Id);
                }
            }
            catch (Exception ex)
            {
                // Ids collected before the exception are still returned, so a failure can yield a
                // partial list.
                RunLogger.Warn("RunInstanceStore.FindByRunInstance failed: " + ex.Message);
            }

            return hits;
        }
    }
}
