// Stand-in for Autodesk Revit's API (RevitAPI.dll): loading and saving a document as a JSON model file.
// Stand-in only (Revit has no such members); the format is described in stubs/RevitHost/MODEL.md. Not Autodesk code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Stand-in only: opens a model file.</summary>
        public static Document Load(string path, Application application = null)
        {
            var full = System.IO.Path.GetFullPath(path);
            return FromModel(JObject.Parse(File.ReadAllText(full)), application, full);
        }

        /// <summary>Stand-in only: opens a model given as JSON text (tests).</summary>
        public static Document Parse(string json, Application application = null) =>
            FromModel(JObject.Parse(json), application, null);

        /// <summary>Stand-in only: writes the model file.</summary>
        public void Save(string path) => File.WriteAllText(path, ToJson());

        /// <summary>Stand-in only: the model as JSON text (the document's fields indented, one element a line).</summary>
        public string ToJson()
        {
            var root = ToModel();
            var elements = (JArray)root["elements"];
            root.Remove("elements");
            var sb = new StringBuilder("{");
            foreach (var p in root.Properties())
                sb.Append("\n  ").Append(JsonConvert.ToString(p.Name)).Append(": ").Append(p.Value.ToString(Formatting.None)).Append(',');
            sb.Append("\n  \"elements\": [");
            for (int i = 0; i < elements.Count; i++)
                sb.Append(i == 0 ? "\n    " : ",\n    ").Append(elements[i].ToString(Formatting.None));
            sb.Append("\n  ]\n}\n");
            return sb.ToString();
        }

        /// <summary>Reads a model object (also used for a link's nested model).</summary>
        internal static Document FromModel(JObject root, Application application, string path)
        {
            root = (JObject)root.DeepClone();
            var doc = new Document(application);
            doc._pathName = Take<string>(root, "pathName") ?? path ?? "";
            doc._title = Take<string>(root, "title") ??
                (path != null ? System.IO.Path.GetFileNameWithoutExtension(path) : "Untitled");
            doc._isReadOnly = Take<bool?>(root, "readOnly") ?? false;
            var version = Take<string>(root, "versionNumber");
            // The model file's "versionNumber" overwrites the application's VersionNumber. In
            // Revit, Application.VersionNumber is read-only and reports the running release,
            // whatever file is opened. Here, the version stored in the file is the one that
            // ToModel later writes back.
            if (version != null) doc._application.VersionNumber = version;
            var activeView = Take<long?>(root, "activeViewId");
            var elements = root["elements"] as JArray ?? new JArray();
            root.Remove("elements");
            root.Remove("format");
            foreach (JObject record in elements) ReadElement(doc, record);
            if (activeView.HasValue) doc._activeViewId = new ElementId(activeView.Value);
            doc.ModelExtra = root;
            foreach (var e in doc._elements.Values) doc.AddBoundParameters(e);
            return doc;
        }

        internal JObject ToModel()
        {
            var root = new JObject
            {
                ["format"] = "revit-stand-in-model/1",
                ["title"] = _title,
            };
            if (!string.IsNullOrEmpty(_pathName)) root["pathName"] = _pathName;
            if (_isReadOnly) root["readOnly"] = true;
            root["versionNumber"] = _application.VersionNumber;
            if (_activeViewId != ElementId.InvalidElementId) root["activeViewId"] = _activeViewId.Value;
            foreach (var p in ModelExtra.Properties()) if (root[p.Name] == null) root[p.Name] = p.Value.DeepClone();
            root["elements"] = new JArray(_elements.Values.Select(e => e.ToModel()));
            return root;
        }

        private static void ReadElement(Document doc, JObject record)
        {
            var data = (JObject)record.DeepClone();
            var className = Take<string>(data, "class") ?? "Element";
            var element = (Element)Activator.CreateInstance(ModelClasses.Resolve(className), true);
            element.ModelClass = className;
            element._id = new ElementId(Take<long?>(data, "id") ?? throw new InvalidDataException("An element has no id."));
            element.ReadCommon(data);
            doc.Register(element);
            element.ReadModel(data);
            element.AddStandardParameters();
            element.ModelExtra = data;
        }

        /// <summary>Removes and returns a property.</summary>
        internal static T Take<T>(JObject o, string name)
        {
            var token = o[name];
            o.Remove(name);
            return token == null || token.Type == JTokenType.Null ? default(T) : token.ToObject<T>();
        }
    }

    public partial class Element
    {
        /// <summary>Stand-in only: reads what this class adds to a model-file record, removing what it took.</summary>
        internal virtual void ReadModel(JObject data) { }

        /// <summary>Stand-in only: writes what this class adds to a model-file record.</summary>
        internal virtual void WriteModel(JObject data) { }

        internal void ReadCommon(JObject data)
        {
            _uniqueId = Document.Take<string>(data, "uniqueId");
            _name = Document.Take<string>(data, "name") ?? "";
            var category = data["category"];
            data.Remove("category");
            if (category != null && category.Type != JTokenType.Null) _category = ModelClasses.Enum<BuiltInCategory>(category);
            _typeId = ModelClasses.Id(Document.Take<long?>(data, "typeId"));
            _levelId = ModelClasses.Id(Document.Take<long?>(data, "levelId"));
            var location = data["location"] as JObject;
            data.Remove("location");
            if (location?["point"] != null) _location = new LocationPoint(ModelClasses.Xyz(location["point"]), (double?)location["rotation"] ?? 0.0);
            else if (location?["line"] != null) _location = new LocationCurve(Line.CreateBound(ModelClasses.Xyz(location["line"][0]), ModelClasses.Xyz(location["line"][1])));
            var box = data["bbox"] as JArray;
            data.Remove("bbox");
            if (box != null)
            {
                var shift = (_location as LocationPoint)?.Point ?? XYZ.Zero;
                _boxMin = ModelClasses.Xyz(box[0]) - shift;
                _boxMax = ModelClasses.Xyz(box[1]) - shift;
            }
            var parameters = data["parameters"] as JArray;
            data.Remove("parameters");
            if (parameters != null) foreach (JObject p in parameters) _parameters.Add(ModelClasses.ReadParameter(this, p));
            ReadEntities(data); ReadConnectors(data);
        }

        internal JObject ToModel()
        {
            var o = new JObject { ["id"] = _id.Value, ["class"] = ModelClass ?? GetType().Name };
            if (_category != BuiltInCategory.INVALID) o["category"] = ModelClasses.EnumToken(_category);
            o["name"] = _name;
            if (_uniqueId != null && _uniqueId != Document.MadeUpUniqueId(_id)) o["uniqueId"] = _uniqueId;
            if (_typeId != ElementId.InvalidElementId) o["typeId"] = _typeId.Value;
            if (_levelId != ElementId.InvalidElementId) o["levelId"] = _levelId.Value;
            if (_location is LocationPoint lp)
            {
                o["location"] = new JObject { ["point"] = ModelClasses.Token(lp.Point) };
                if (lp.Rotation != 0) o["location"]["rotation"] = lp.Rotation;
            }
            else if (_location is LocationCurve lc && lc.Curve != null)
                o["location"] = new JObject { ["line"] = new JArray(ModelClasses.Token(lc.Curve.GetEndPoint(0)), ModelClasses.Token(lc.Curve.GetEndPoint(1))) };
            if (_boxMin != null)
            {
                var shift = (_location as LocationPoint)?.Point ?? XYZ.Zero;
                o["bbox"] = new JArray(ModelClasses.Token(_boxMin + shift), ModelClasses.Token(_boxMax + shift));
            }
            WriteModel(o);
            WriteEntities(o); WriteConnectors(o);
            // Comments and Mark that every placed element gets are left out while empty
            var written = _parameters.Where(p => p.RawValue != null ||
                (p.BuiltIn != BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS && p.BuiltIn != BuiltInParameter.ALL_MODEL_MARK)).ToList();
            if (written.Count > 0) o["parameters"] = new JArray(written.Select(ModelClasses.WriteParameter));
            foreach (var p in ModelExtra.Properties()) if (o[p.Name] == null) o[p.Name] = p.Value.DeepClone();
            return o;
        }
    }

    public partial class ElementType
    {
        internal override void ReadModel(JObject data) { _familyName = Document.Take<string>(data, "familyName") ?? ""; }
        internal override void WriteModel(JObject data) { if (_familyName != "") data["familyName"] = _familyName; }
    }

    public partial class FamilySymbol
    {
        internal override void ReadModel(JObject data)
        {
            base.ReadModel(data);
            _familyId = ModelClasses.Id(Document.Take<long?>(data, "familyId"));
            _isActive = Document.Take<bool?>(data, "isActive") ?? true;
        }

        internal override void WriteModel(JObject data)
        {
            base.WriteModel(data);
            if (_familyId != ElementId.InvalidElementId) data["familyId"] = _familyId.Value;
            if (!_isActive) data["isActive"] = false;
        }
    }

    public partial class Level
    {
        internal override void ReadModel(JObject data) { _elevation = Document.Take<double?>(data, "elevation") ?? 0.0; }
        internal override void WriteModel(JObject data) { data["elevation"] = _elevation; }
    }

    public partial class View
    {
        internal override void ReadModel(JObject data) { _isTemplate = Document.Take<bool?>(data, "isTemplate") ?? false; }
        internal override void WriteModel(JObject data) { if (_isTemplate) data["isTemplate"] = true; }
    }

    /// <summary>Stand-in only: helpers for the model file.</summary>
    internal static class ModelClasses
    {
        /// <summary>
        /// The stand-in class for a model-file class name: the class of that name if the stand-in has it,
        /// else the nearest one it has (a "...Type"/"...Symbol" is an ElementType, a "View..." a View, the rest
        /// a plain Element). The file's name is kept for saving either way.
        /// </summary>
        internal static Type Resolve(string className)
        {
            var match = typeof(Element).Assembly.GetTypes().FirstOrDefault(t =>
                typeof(Element).IsAssignableFrom(t) && !t.IsAbstract && (t.Name == className || t.FullName == className));
            if (match != null) return match;
            if (className.EndsWith("Type", StringComparison.Ordinal) || className.EndsWith("Symbol", StringComparison.Ordinal)) return typeof(ElementType);
            if (className.StartsWith("View", StringComparison.Ordinal)) return typeof(View);
            return typeof(Element);
        }

        internal static ElementId Id(long? value) => value.HasValue ? new ElementId(value.Value) : ElementId.InvalidElementId;

        internal static XYZ Xyz(JToken t) => new XYZ((double)t[0], (double)t[1], (double)t[2]);
        internal static JArray Token(XYZ p) => new JArray(p.X, p.Y, p.Z);

        /// <summary>An enum member given by name or by number.</summary>
        internal static T Enum<T>(JToken t) where T : struct
        {
            if (t.Type == JTokenType.Integer) return (T)System.Enum.ToObject(typeof(T), (int)t);
            if (System.Enum.TryParse((string)t, out T value) && System.Enum.IsDefined(typeof(T), value)) return value;
            throw new InvalidDataException("Unknown " + typeof(T).Name + " '" + t + "'.");
        }

        internal static JToken EnumToken<T>(T value) where T : struct =>
            System.Enum.IsDefined(typeof(T), value) ? (JToken)value.ToString() : Convert.ToInt32(value, CultureInfo.InvariantCulture);

        internal static Parameter ReadParameter(Element owner, JObject p)
        {
            var name = (string)p["name"] ?? throw new InvalidDataException("A parameter of element " + owner.Id + " has no name.");
            var storage = p["storage"] != null ? Enum<StorageType>(p["storage"]) : StorageType.String;
            var bip = p["bip"] != null ? Enum<BuiltInParameter>(p["bip"]) : BuiltInParameter.INVALID;
            var guid = p["guid"] != null ? Guid.Parse((string)p["guid"]) : (Guid?)null;
            var raw = p["value"];
            object value = null;
            if (raw != null && raw.Type != JTokenType.Null)
            {
                switch (storage)
                {
                    case StorageType.String: value = (string)raw; break;
                    case StorageType.Integer: value = (int)raw; break;
                    case StorageType.Double: value = (double)raw; break;
                    case StorageType.ElementId: value = new ElementId((long)raw); break;
                }
            }
            var definitionId = p["definitionId"] != null ? new ElementId((long)p["definitionId"]) : null;
            return new Parameter(owner, name, storage, bip, (bool?)p["readOnly"] ?? false, guid, value, definitionId);
        }

        internal static JObject WriteParameter(Parameter p)
        {
            var o = new JObject { ["name"] = p.Definition.Name, ["storage"] = p.StorageType.ToString() };
            var raw = p.RawValue;
            o["value"] = raw == null ? JValue.CreateNull() : raw is ElementId id ? new JValue(id.Value) : new JValue(raw);
            if (p.BuiltIn != BuiltInParameter.INVALID) o["bip"] = EnumToken(p.BuiltIn);
            if (p.IsShared) o["guid"] = p.GUID.ToString();
            if (p.IsReadOnly) o["readOnly"] = true;
            var definitionId = ((InternalDefinition)p.Definition).Id;
            if (p.BuiltIn == BuiltInParameter.INVALID && definitionId != ElementId.InvalidElementId) o["definitionId"] = definitionId.Value;
            return o;
        }
    }
}
