/*
 * Turns a stamp into UTF-8 JSON with DataContractJsonSerializer and back again; FromJson gives
 * null for blank text or text the serializer rejects, so callers only need a null check.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// The identity a batch rebuild writes onto each element it creates:
    /// template, run instance and sequence number, serialized as JSON.
    /// </summary>
    [DataContract]
    public sealed class RunInstanceStamp
    {
        public const int CurrentVersion = 1;
        /// <summary>
        /// Deserialization skips this constructor, so a stamp read by FromJson has the Version
        /// stored in the JSON, or 0 if that member is missing.
        /// </summary>
        public RunInstanceStamp() { Version = CurrentVersion; }
        [DataMember(Order = 0)] public int Version { get; set; }
        [DataMember(Order = 1)] public string TemplateId { get; set; }
        [DataMember(Order = 2)] public string RunInstanceId { get; set; }
        [DataMember(Order = 3)] public int SequenceNumber { get; set; }
        [DataMember(Order = 4)] public string CreationVersion { get; set; }

        public string ToJson()
        {
            var ser = new DataContractJsonSerializer(typeof(RunInstanceStamp));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static RunInstanceStamp FromJson(string json)
        {
            // Blank or whitespace-only text returns null before any parsing.
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Any parse failure is caught and returns null, so malformed JSON is handled the same
            // way as a missing stamp.
            try
            {
                var ser = new DataContractJsonSerializer(typeof(RunInstanceStamp));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return ser.ReadObject(ms) as RunInstanceStamp;
            }
            catch { return null; }
        }
    }
}
