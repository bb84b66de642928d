/*
 * Defines the online license summary handed to callers, and a JSON helper for data-contract types
 * that writes dates in a round-trippable text form.
 */
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ConduitRouteIQ.Core.Licensing
{
    public sealed class OnlineLicenseStatus
    {
        public bool HasAuthorization { get; set; }
        public bool IsUsable { get; set; }
        public string Status { get; set; }
        public int SeatsInUse { get; set; }
        public int SeatLimit { get; set; }
        public string Message { get; set; }

        public static OnlineLicenseStatus None()
        {
            // The result used when online licensing is off or fails: not authorized, not usable,
            // status "none", and both seat counts zero.
            return new OnlineLicenseStatus { HasAuthorization = false, IsUsable = false, Status = "none" };
        }
    }

    internal static class LicenseJson
    {
        /// <summary>
        /// Dates are written as ISO 8601 text with seven fraction digits and the offset or Z, and
        /// are read back with RoundtripKind, so a UTC value stays UTC instead of using the
        /// serializer's default /Date(...)/ form.
        /// </summary>
        private static DataContractJsonSerializerSettings CreateSettings()
        {
            return new DataContractJsonSerializerSettings
            {
                DateTimeFormat = new DateTimeFormat("yyyy-MM-dd'T'HH:mm:ss.fffffffK")
                {
                    DateTimeStyles = DateTimeStyles.RoundtripKind
                }
            };
        }

        public static string Serialize<T>(T value)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), CreateSettings());
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T Deserialize<T>(string json)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), CreateSettings());
            // Null is read as empty input rather than making GetBytes throw ArgumentNullException.
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
                return (T)ser.ReadObject(ms);
        }
    }
}
