// Stand-in for Autodesk Revit's API (RevitAPI.dll): the document's conduit size lists (Electrical Settings),
// written from the add-in's calls (Route Conduit); not Autodesk code.
// Model file: the document key "conduitSizeSettings": per standard name, a list of
// { "nominal", "inner", "outer", "used" } in feet ("used": shown in size lists); the stand-in reads "nominal" and "used".
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>The size lists of the document, one per conduit standard, enumerated as name → sizes.</summary>
    public partial class ConduitSizeSettings : Element, IEnumerable<KeyValuePair<string, ConduitSizes>>
    {
        private readonly List<KeyValuePair<string, ConduitSizes>> _lists = new List<KeyValuePair<string, ConduitSizes>>();

        internal ConduitSizeSettings() { }

        public static ConduitSizeSettings GetConduitSizeSettings(Document document)
        {
            var settings = new ConduitSizeSettings { _document = document };
            if (document?.ModelExtra["conduitSizeSettings"] is JObject lists)
                foreach (var p in lists.Properties())
                    settings._lists.Add(new KeyValuePair<string, ConduitSizes>(p.Name, new ConduitSizes(
                        ((JArray)p.Value).Select(s => new ConduitSize((double?)s["nominal"] ?? 0.0, (bool?)s["used"] ?? true)))));
            return settings;
        }

        public IEnumerator<KeyValuePair<string, ConduitSizes>> GetEnumerator() => _lists.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The sizes of one conduit standard.</summary>
    public partial class ConduitSizes : IEnumerable<ConduitSize>
    {
        private readonly List<ConduitSize> _sizes;
        internal ConduitSizes(IEnumerable<ConduitSize> sizes) { _sizes = sizes.ToList(); }
        public IEnumerator<ConduitSize> GetEnumerator() => _sizes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One conduit size (feet).</summary>
    public partial class ConduitSize
    {
        internal ConduitSize(double nominal, bool used)
        {
            NominalDiameter = nominal;
            UsedInSizeLists = used;
        }

        public double NominalDiameter { get; }
        public bool UsedInSizeLists { get; }
    }
}
