// Stand-in for Autodesk Revit's API (RevitAPI.dll): extensible storage, written from the add-in's calls; not Autodesk code.
// Entities are kept on their element and saved with the model file under the element's "entities" key:
// [{ "schema": guid, "name": schema name, "vendorId": id, "fields": { name: { "type": .NET type, "value": v } } }].
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public = 1,
        Vendor = 2,
    }

    /// <summary>A registered layout of named, typed fields. Schemas live in the session, as in Revit.</summary>
    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();

        internal readonly Dictionary<string, Type> Fields = new Dictionary<string, Type>(StringComparer.Ordinal);

        internal Schema(Guid guid, string name, string vendorId)
        {
            GUID = guid; SchemaName = name; VendorId = vendorId;
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; }

        /// <summary>The schema of that GUID in this session (made here or read with a document), else null.</summary>
        public static Schema Lookup(Guid guid)
        {
            lock (Registry) return Registry.TryGetValue(guid, out var s) ? s : null;
        }

        /// <summary>Registers a schema; a GUID already in the session keeps its first schema.</summary>
        internal static Schema Register(Schema schema)
        {
            lock (Registry)
            {
                if (Registry.TryGetValue(schema.GUID, out var existing)) return existing;
                return Registry[schema.GUID] = schema;
            }
        }
    }

    public partial class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly Dictionary<string, Type> _fields = new Dictionary<string, Type>(StringComparer.Ordinal);
        private string _name, _vendorId;

        public SchemaBuilder(Guid guid)
        {
            if (Schema.Lookup(guid) != null) throw new ArgumentException("A schema with this GUID already exists.", nameof(guid));
            _guid = guid;
        }

        public SchemaBuilder SetSchemaName(string schemaName) { _name = schemaName; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;
        public SchemaBuilder SetVendorId(string vendorId) { _vendorId = vendorId; return this; }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (string.IsNullOrEmpty(fieldName) || _fields.ContainsKey(fieldName)) throw new ArgumentException("Bad or duplicate field name.", nameof(fieldName));
            _fields[fieldName] = fieldType ?? throw new ArgumentNullException(nameof(fieldType));
            return new FieldBuilder();
        }

        public Schema Finish()
        {
            if (string.IsNullOrEmpty(_name)) throw new InvalidOperationException("The schema has no name.");
            var schema = new Schema(_guid, _name, _vendorId);
            foreach (var f in _fields) schema.Fields[f.Key] = f.Value;
            return Schema.Register(schema);
        }
    }

    /// <summary>What AddSimpleField returns (the add-in sets nothing on it).</summary>
    public partial class FieldBuilder
    {
        internal FieldBuilder() { }
    }

    /// <summary>Values for the fields of one schema. An entity made without a schema is not valid.</summary>
    public partial class Entity
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.Ordinal);

        internal Entity() { }

        public Entity(Schema schema) { Schema = schema ?? throw new ArgumentNullException(nameof(schema)); }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public T Get<T>(string fieldName)
        {
            CheckField(fieldName, typeof(T));
            return Values.TryGetValue(fieldName, out var v) ? (T)v : default(T);
        }

        public void Set<T>(string fieldName, T value)
        {
            CheckField(fieldName, typeof(T));
            Values[fieldName] = value;
        }

        private void CheckField(string fieldName, Type type)
        {
            if (Schema == null) throw new InvalidOperationException("The entity is not valid.");
            if (!Schema.Fields.TryGetValue(fieldName ?? "", out var declared))
                throw new ArgumentException("The schema has no field '" + fieldName + "'.", nameof(fieldName));
            if (declared != type) throw new ArgumentException("Field '" + fieldName + "' holds " + declared.Name + ", not " + type.Name + ".");
        }

        internal Entity Copy()
        {
            var e = new Entity(Schema);
            foreach (var v in Values) e.Values[v.Key] = v.Value;
            return e;
        }
    }

    /// <summary>An element that only carries extensible-storage entities.</summary>
    public partial class DataStorage : Element
    {
        internal DataStorage() { }

        public static DataStorage Create(Document document) => document.AddNew(new DataStorage());
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Entities by schema GUID; each a private copy, so a roll-back restores them.</summary>
        internal readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();

        /// <summary>A copy of the stored entity of that schema; not valid when there is none.</summary>
        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            return _entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new ArgumentException("The entity is not valid.", nameof(entity));
            _document?.EnsureModifiable();
            _entities[entity.Schema.GUID] = entity.Copy();
        }

        /// <summary>Stand-in only: reads the model file's "entities" (registering their schemas in the session).</summary>
        internal void ReadEntities(JObject data)
        {
            var list = data["entities"] as JArray;
            data.Remove("entities");
            if (list == null) return;
            foreach (JObject e in list)
            {
                var fields = (JObject)e["fields"] ?? new JObject();
                var schema = new Schema(Guid.Parse((string)e["schema"]), (string)e["name"], (string)e["vendorId"]);
                foreach (var f in fields.Properties()) schema.Fields[f.Name] = Type.GetType((string)f.Value["type"], true);
                schema = Schema.Register(schema);
                var entity = new Entity(schema);
                foreach (var f in fields.Properties())
                    entity.Values[f.Name] = f.Value["value"]?.ToObject(schema.Fields[f.Name]);
                _entities[schema.GUID] = entity;
            }
        }

        /// <summary>Stand-in only: writes the entities to the model-file record.</summary>
        internal void WriteEntities(JObject o)
        {
            if (_entities.Count == 0) return;
            o["entities"] = new JArray(_entities.Values.Select(e => new JObject
            {
                ["schema"] = e.Schema.GUID.ToString(),
                ["name"] = e.Schema.SchemaName,
                ["vendorId"] = e.Schema.VendorId,
                ["fields"] = new JObject(e.Schema.Fields.Select(f => new JProperty(f.Key, new JObject
                {
                    ["type"] = f.Value.FullName,
                    ["value"] = e.Values.TryGetValue(f.Key, out var v) && v != null ? JToken.FromObject(v) : JValue.CreateNull(),
                }))),
            }));
        }
    }
}
