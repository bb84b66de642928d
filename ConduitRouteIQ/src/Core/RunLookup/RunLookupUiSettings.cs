/*
 * Stores the Run Lookup dialog's remembered choices and converts them to and from a JSON string
 * with DataContractJsonSerializer. The constructor supplies first-run defaults, and OnDeserialized
 * replaces null collections after a restore. Scope turns the stored number into a LookupScope.
 * FromJson returns a default object when input is empty, the wrong type or unreadable, so callers
 * always receive an instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ConduitRouteIQ.Core.RunLookup
{
    // The dialog remembers scope, Open toggle, column widths, column order and
    // the length threshold between sessions.
    [DataContract]
    public sealed class RunLookupUiSettings
    {
        /// <summary>
        /// The scope is stored as a plain number so the JSON holds an int; read and write it
        /// through Scope.
        /// </summary>
        [DataMember(Order = 0)] public int LastScope { get; set; }   // LookupScope numeric
        [DataMember(Order = 1)] public bool OpenAfterExport { get; set; }
        [DataMember(Order = 2)] public Dictionary<string, int> ColumnWidths { get; set; }
        [DataMember(Order = 3)] public double LengthThresholdFeet { get; set; }
        [DataMember(Order = 4)] public List<string> ColumnOrder { get; set; }

        public RunLookupUiSettings()
        {
            LastScope = (int)LookupScope.EntireRuns;   // the default
            OpenAfterExport = false;
            ColumnWidths = new Dictionary<string, int>();
            LengthThresholdFeet = 0.0;
            ColumnOrder = new List<string>();
        }

        /// <summary>
        /// The deserializer does not run the constructor, so collections missing from the JSON
        /// would otherwise stay null.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext ctx)
        {
            // Tolerate older remembered-settings JSON that predates these collections.
            if (ColumnWidths == null) ColumnWidths = new Dictionary<string, int>();
            if (ColumnOrder == null) ColumnOrder = new List<string>();
        }

        public LookupScope Scope
        {
            get
            {
                // Only the SelectedElements and AllConnected numbers are recognised; any other
                // stored number, including an unknown one, becomes EntireRuns.
                switch (LastScope)
                {
                    case (int)LookupScope.SelectedElements: return LookupScope.SelectedElements;
                    case (int)LookupScope.AllConnected: return LookupScope.AllConnected;
                    default: return LookupScope.EntireRuns;
                }
            }
            set { LastScope = (int)value; }
        }

        public string ToJson()
        {
            var ser = new DataContractJsonSerializer(typeof(RunLookupUiSettings));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, this);
                // ToArray returns only the bytes written, which are then decoded as UTF-8.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static RunLookupUiSettings FromJson(string json)
        {
            // A null/empty blob means nothing to restore - defaults.
            if (string.IsNullOrEmpty(json)) return new RunLookupUiSettings();
            // Malformed JSON throws inside ReadObject; the catch below swallows the exception and
            // returns defaults, so a bad stored string resets the dialog rather than failing.
            try
            {
                var ser = new DataContractJsonSerializer(typeof(RunLookupUiSettings));
                // If ReadObject returns something that is not this type, the "as" cast yields null
                // and defaults are used.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return ser.ReadObject(ms) as RunLookupUiSettings ?? new RunLookupUiSettings();
            }
            catch { return new RunLookupUiSettings(); }
        }
    }
}
