/*
 * Stores a RunLookupConfig as one JSON string in an extensible-storage field on a DataStorage
 * element, so the config is saved inside the Revit document itself. Reading looks the schema up
 * without creating it. It returns RunLookupConfig.CreateDefault whenever the document, schema,
 * storage element or entity is missing, or when anything throws. Saving creates the schema if
 * needed and reuses the first DataStorage that already carries an entity of it, or creates one,
 * then replaces that entity. SaveConfig needs a transaction the caller has already started, while
 * SaveConfigStandalone starts and commits its own transaction around it.
 */
using System;
using Autodesk.Revit.DB;
using ConduitRouteIQ.Core.RunLookup;
using ConduitRouteIQ.Utilities;
using ExtensibleSchema = Autodesk.Revit.DB.ExtensibleStorage.Schema;
using DataStorage = Autodesk.Revit.DB.ExtensibleStorage.DataStorage;
using Entity = Autodesk.Revit.DB.ExtensibleStorage.Entity;
using SchemaBuilder = Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder;
using AccessLevel = Autodesk.Revit.DB.ExtensibleStorage.AccessLevel;

namespace ConduitRouteIQ.Services
{
    public static class RunLookupColumnStore
    {
        /// <summary>
        /// Both GetOrCreateSchema and ReadConfig find the schema by this GUID, so changing it would
        /// leave configs saved under the old value unreadable here.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("F2A7C3E9-1B64-4D52-A8F3-5C9E7B0146AD");
        private const string SchemaName = "ConduitRouteIQ_RunLookupColumns";
        private const string FieldName = "ConfigJson";

        /// <summary>
        /// Lookup first reuses a schema the session already knows; only otherwise is one built with
        /// a single string field, readable and writable at public access level.
        /// </summary>
        private static ExtensibleSchema GetOrCreateSchema()
        {
            var existing = ExtensibleSchema.Lookup(SchemaGuid);
            if (existing != null) return existing;
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("CRIQ");
            builder.AddSimpleField(FieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Locate the singleton DataStorage on the document that carries
        /// our schema. Returns null if absent with no side effects.
        /// </summary>
        private static DataStorage FindStorage(Document doc, ExtensibleSchema schema)
        {
            // Any exception during the scan is logged and reported as not found, which makes
            // SaveConfig create a new DataStorage.
            try
            {
                var collector = new FilteredElementCollector(doc)
                    .OfClass(typeof(DataStorage));
                // Returns the first element holding a valid entity of this schema; if several
                // exist, both reads and saves use only that first one.
                foreach (DataStorage ds in collector)
                {
                    var entity = ds.GetEntity(schema);
                    if (entity != null && entity.IsValid())
                        return ds;
                }
            }
            catch (Exception ex)
            {
                RunLogger.Warn("RunLookupColumnStore.FindStorage failed: " + ex.Message);
            }
            return null;
        }

        public static RunLookupConfig ReadConfig(Document doc)
        {
            // A null document yields defaults rather than an exception, matching every other
            // failure path.
            if (doc == null) return RunLookupConfig.CreateDefault();

            try
            {
                // Lookup instead of GetOrCreateSchema keeps reads free of document or session
                // changes; a null schema is treated as no saved config.
                var schema = ExtensibleSchema.Lookup(SchemaGuid);
                if (schema == null)
                    return RunLookupConfig.CreateDefault();

                var storage = FindStorage(doc, schema);
                if (storage == null)
                    return RunLookupConfig.CreateDefault();

                // FindStorage already checked the entity; it is fetched again here to read the
                // field.
                var entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                    return RunLookupConfig.CreateDefault();

                string json = entity.Get<string>(FieldName);
                // Any exception thrown while parsing lands in the catch below and also yields
                // defaults.
                return RunLookupConfig.FromJson(json);
            }
            catch (Exception ex)
            {
                RunLogger.Warn("RunLookupColumnStore.ReadConfig failed: " + ex.Message);
                return RunLookupConfig.CreateDefault();
            }
        }

        /// <summary>
        /// Persist the config. Requires an active transaction on the
        /// document — callers wrap in their own start/commit. Returns
        /// false on any failure; never throws.
        /// </summary>
        public static bool SaveConfig(Document doc, RunLookupConfig config)
        {
            if (doc == null || config == null) return false;
            try
            {
                // Writing to a read-only document would fail anyway; checking first gives a clear
                // log line and a false result.
                if (doc.IsReadOnly)
                {
                    RunLogger.Warn("RunLookupColumnStore.SaveConfig: document is read-only.");
                    return false;
                }
                // Unlike ReadConfig this creates the schema, since the first save in a session may
                // run before the schema has been registered.
                var schema = GetOrCreateSchema();
                var storage = FindStorage(doc, schema);
                // A new DataStorage is made only when none carries the schema, which keeps the
                // config on a single element per document.
                if (storage == null)
                    storage = DataStorage.Create(doc);

                // A fresh entity holds the whole config, so SetEntity replaces the previous JSON
                // rather than merging with it.
                var entity = new Entity(schema);
                entity.Set(FieldName, config.ToJson());
                storage.SetEntity(entity);
                return true;
            }
            catch (Exception ex)
            {
                RunLogger.Error("RunLookupColumnStore.SaveConfig failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that owns its own transaction. Use when no
        /// other transaction is running. Logs an error and returns false on
        /// any failure.
        /// </summary>
        public static bool SaveConfigStandalone(Document doc, RunLookupConfig config)
        {
            if (doc == null || config == null) return false;
            if (doc.IsReadOnly)
            {
                RunLogger.Warn("RunLookupColumnStore.SaveConfigStandalone: document is read-only.");
                return false;
            }
            try
            {
                // The using block disposes the transaction on every path, including the early
                // return after a successful commit.
                using (var t = new Transaction(doc, "ConduitRouteIQ — save Run Lookup columns"))
                {
                    t.Start();
                    // If the save fails or Commit returns any other status, rollback runs only
                    // while the transaction is still Started; errors from the rollback are
                    // swallowed so the method still returns false.
                    if (SaveConfig(doc, config) && t.Commit() == TransactionStatus.Committed) return true;
                    try { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); }
                    catch { }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from Start or Commit themselves are logged here instead of reaching
                // the caller.
                RunLogger.Error("RunLookupColumnStore.SaveConfigStandalone failed", ex);
                return false;
            }
        }
    }
}
