using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ConduitRouteIQ.Core.ParamTransfer;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Document-local, Extensible-Storage-backed persistence for the parameter
    /// mapping. Mirrors <see cref="RoutingZoneStore"/>: the mapping travels with the
    /// .RVT, so a copy of the project carries its parameter intent.
    ///
    /// The schema GUID is FIXED — it must never change between versions or previously
    /// stored mappings become unreadable. (Distinct from the zone catalog's GUID so the
    /// namespaces cannot collide.)
    /// </summary>
    public static class ParamTransferStore
    {
        /// <summary>FIXED schema GUID — Extensible Storage requires a value unique to
        /// this purpose so it never collides with another plugin's storage.</summary>
        private static readonly Guid SchemaGuid = new Guid("D7E4B9A1-3C62-4F08-A5D1-9B7E2C640F3A");
        private const string SchemaName = "ConduitRouteIQ_ParamTransfer";
        private const string FieldName = "MappingJson";

        // ----- Schema + DataStorage discovery (mirrors RoutingZoneStore) -----

        /// <summary>Looks up our schema, creating it on first use.</summary>
        private static Schema GetOrCreateSchema()
        {
            // Schemas are registered per Revit session, so one built earlier or loaded with an
            // open document is reused. A GUID can be built into a schema only once.
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            SchemaBuilder sb = new SchemaBuilder(SchemaGuid);
            sb.SetSchemaName(SchemaName);
            // Readable/writable by this vendor's plugins.
            sb.SetReadAccessLevel(AccessLevel.Vendor);
            sb.SetWriteAccessLevel(AccessLevel.Vendor);
            // With Vendor access, only add-ins registered under this vendor ID can read or write
            // the entity.
            sb.SetVendorId("CRIQ");
            // One string field holding the whole mapping as JSON.
            sb.AddSimpleField(FieldName, typeof(string));
            return sb.Finish();
        }

        /// <summary>Finds the project-level <see cref="DataStorage"/> element carrying OUR schema, if any.</summary>
        private static DataStorage FindStorage(Document doc, Schema schema)
        {
            try
            {
                FilteredElementCollector col = new FilteredElementCollector(doc).OfClass(typeof(DataStorage));
                foreach (Element e in col)
                {
                    DataStorage ds = e as DataStorage;
                    if (ds == null) continue;
                    // For elements without this schema GetEntity yields an invalid entity rather
                    // than null, so IsValid decides. The first matching element wins.
                    Entity ent = e.GetEntity(schema);
                    if (ent != null && ent.IsValid()) return ds;
                }
            }
            catch (Exception ex)
            {
                // A failed scan reads as no storage, so readers fall back to defaults and
                // SaveConfig creates a new element.
                RunLogger.Warn("ParamTransferStore.FindStorage failed: " + ex.Message);
            }
            return null;
        }

        // ----- Reading / writing the parameter mapping -----

        /// <summary>
        /// Reads the saved mapping from the document. Non-destructive: a missing or
        /// corrupt store yields a fresh default config rather than throwing.
        /// </summary>
        public static ParamMappingConfig ReadConfig(Document doc)
        {
            if (doc == null) return ParamMappingConfig.CreateDefault();

            try
            {
                // Lookup, not GetOrCreateSchema, so a read never registers the schema. Without it
                // in the session, no loaded document holds a mapping.
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return ParamMappingConfig.CreateDefault();

                DataStorage storage = FindStorage(doc, schema);
                if (storage == null) return ParamMappingConfig.CreateDefault();

                Entity ent = storage.GetEntity(schema);
                if (ent == null || !ent.IsValid()) return ParamMappingConfig.CreateDefault();

                string json = ent.Get<string>(FieldName);
                return ParamMappingConfig.FromJson(json);
            }
            catch (Exception ex)
            {
                RunLogger.Warn("ParamTransferStore.ReadConfig failed: " + ex.Message);
                return ParamMappingConfig.CreateDefault();
            }
        }

        /// <summary>
        /// Writes the mapping into the document's DataStorage, creating the storage if
        /// absent. Returns true on success. The caller owns the transaction — the
        /// DataStorage create/SetEntity calls must run inside a <see cref="Transaction"/>.
        /// </summary>
        public static bool SaveConfig(Document doc, ParamMappingConfig config)
        {
            if (doc == null || config == null) return false;

            try
            {
                if (doc.IsReadOnly)
                {
                    RunLogger.Warn("ParamTransferStore.SaveConfig: document is read-only.");
                    return false;
                }

                Schema schema = GetOrCreateSchema();
                DataStorage storage = FindStorage(doc, schema);
                // Creating DataStorage and setting the entity throw outside an open transaction.
                // The catch then returns false.
                if (storage == null)
                    storage = DataStorage.Create(doc);

                // A fresh entity replaces the whole stored mapping. Nothing from the previous
                // entity is kept.
                Entity ent = new Entity(schema);
                ent.Set<string>(FieldName, config.ToJson());
                storage.SetEntity(ent);
                return true;
            }
            catch (Exception ex)
            {
                RunLogger.Error("ParamTransferStore.SaveConfig failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Wraps <see cref="SaveConfig"/> in its own "save parameter mapping"
        /// transaction and commits. Returns true on success.
        /// </summary>
        public static bool SaveConfigStandalone(Document doc, ParamMappingConfig config)
        {
            if (doc == null || config == null) return false;
            // This is checked before the transaction starts, since starting one on a read-only
            // document would throw.
            if (doc.IsReadOnly)
            {
                RunLogger.Warn("ParamTransferStore.SaveConfigStandalone: document is read-only.");
                return false;
            }

            try
            {
                using (Transaction t = new Transaction(doc, "ConduitRouteIQ — save parameter mapping"))
                {
                    t.Start();
                    // A failed save skips Commit through short-circuiting. Commit can still return
                    // a non-committed status when failure handling rolls it back.
                    if (SaveConfig(doc, config) && t.Commit() == TransactionStatus.Committed)
                        return true;

                    // Only a still-started transaction is rolled back. After a failed Commit it
                    // may already be resolved, and RollBack would then throw.
                    try { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); }
                    catch { /* already resolved */ }
                    return false;
                }
            }
            catch (Exception ex)
            {
                RunLogger.Error("ParamTransferStore.SaveConfigStandalone failed", ex);
                return false;
            }
        }
    }
}
