using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Document-local, Extensible-Storage-backed persistence for the routing-zone catalog.
    /// The catalog travels with the .RVT, so a copy of the project carries its zone intent.
    ///
    /// The zone catalog is document-level (project-wide), so one catalog serves every floor.
    ///
    /// The schema GUID is FIXED — it must never change between versions or previously
    /// stored catalogs become unreadable.
    /// </summary>
    public static class RoutingZoneStore
    {
        /// <summary>FIXED schema GUID — Extensible Storage requires a value unique to this
        /// purpose so it never collides with another plugin's storage.</summary>
        private static readonly Guid SchemaGuid = new Guid("6B6F1A2C-4E7D-4C2A-9F1B-2C3D4E5F6A70");
        private const string SchemaName = "ConduitRouteIQ_ZoneCatalog";
        private const string FieldName = "CatalogJson";

        // ----- Schema + DataStorage discovery -----

        /// <summary>Looks up our schema, creating it on first use.</summary>
        private static Schema GetOrCreateSchema()
        {
            // A schema already registered in this session is reused, such as one loaded with an
            // open document. A GUID can be built into a schema only once.
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            SchemaBuilder sb = new SchemaBuilder(SchemaGuid);
            sb.SetSchemaName(SchemaName);
            // Readable/writable by this vendor's plugins.
            sb.SetReadAccessLevel(AccessLevel.Vendor);
            sb.SetWriteAccessLevel(AccessLevel.Vendor);
            // Vendor access limits reading and writing to add-ins registered under this vendor ID.
            sb.SetVendorId("CRIQ");
            // One string field holding the whole catalog as JSON.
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
                    // For an element without this schema GetEntity yields an invalid entity rather
                    // than null, so IsValid decides. The first match is returned.
                    Entity ent = e.GetEntity(schema);
                    if (ent != null && ent.IsValid()) return ds;
                }
            }
            catch (Exception ex)
            {
                // A failed scan reads as no storage, so ReadCatalog returns an empty catalog and
                // SaveCatalog creates a new element.
                RunLogger.Warn("RoutingZoneStore.FindStorage failed: " + ex.Message);
            }
            return null;
        }

        // ----- Reading / writing the catalog -----

        /// <summary>
        /// Reads the saved catalog from the document. Non-destructive: a missing or corrupt
        /// store yields an empty catalog (no zones) rather than throwing.
        /// </summary>
        public static ZoneCatalog ReadCatalog(Document doc)
        {
            if (doc == null) return new ZoneCatalog();

            try
            {
                // Lookup only, so a read never registers the schema. Without it no loaded document
                // holds a catalog, and an empty one is returned.
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return new ZoneCatalog();

                DataStorage storage = FindStorage(doc, schema);
                if (storage == null) return new ZoneCatalog();

                Entity ent = storage.GetEntity(schema);
                if (ent == null || !ent.IsValid()) return new ZoneCatalog();

                string json = ent.Get<string>(FieldName);
                return ZoneCatalog.FromJson(json);
            }
            catch (Exception ex)
            {
                RunLogger.Warn("RoutingZoneStore.ReadCatalog failed: " + ex.Message);
                return new ZoneCatalog();
            }
        }

        /// <summary>
        /// Writes the catalog into the document's DataStorage, creating the storage if
        /// absent. Returns true on success.
        /// </summary>
        public static bool SaveCatalog(Document doc, ZoneCatalog catalog)
        {
            if (doc == null || catalog == null) return false;

            try
            {
                if (doc.IsReadOnly)
                {
                    RunLogger.Warn("RoutingZoneStore.SaveCatalog: document is read-only.");
                    return false;
                }

                Schema schema = GetOrCreateSchema();
                DataStorage storage = FindStorage(doc, schema);
                // Creation and SetEntity need an open transaction held by the caller. Outside one
                // they throw and the catch returns false.
                if (storage == null)
                {
                    storage = DataStorage.Create(doc);
                }

                // The new entity replaces the whole stored catalog.
                Entity ent = new Entity(schema);
                ent.Set<string>(FieldName, catalog.ToJson());
                storage.SetEntity(ent);
                return true;
            }
            catch (Exception ex)
            {
                RunLogger.Error("RoutingZoneStore.SaveCatalog failed", ex);
                return false;
            }
        }
    }
}
