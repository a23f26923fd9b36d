using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ElraTro.Licensing
{
    /// <summary>JSON serialisation for the wire DTOs. DataContractJsonSerializer is built into .NET Framework (no packages).</summary>
    public static class LicenseJson
    {
        /// <summary>
        /// A new serializer is built for every call. UseSimpleDictionaryFormat writes dictionaries
        /// such as ActivationRequest.Hardware as a plain JSON object of names and values, not as an
        /// array of key/value entries.
        /// </summary>
        private static DataContractJsonSerializer For(Type type) =>
            new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true,
                // Emit UTC instants as ISO 8601 with the 'Z' UTC designator and declare AssumeUniversal |
                // AdjustToUniversal, so the wire format is unambiguous whatever the host time zone and a
                // round-trip preserves the exact instant (independent of the receiver's own culture/zone).
                DateTimeFormat = new DateTimeFormat("yyyy-MM-ddTHH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture)
                {
                    DateTimeStyles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal
                }
            });

        public static string Serialize(object value, bool indented = false)
        {
            using (var ms = new MemoryStream())
            {
                // The runtime type is used, so an object passed as object is written with its own
                // contract. A null value throws.
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, false, indented))
                    For(value.GetType()).WriteObject(writer, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Null text throws here; callers that must not throw wrap this call.
        /// </summary>
        public static T Deserialize<T>(string text) where T : class => Deserialize<T>(Encoding.UTF8.GetBytes(text));

        public static T Deserialize<T>(byte[] utf8) where T : class
        {
            using (var ms = new MemoryStream(utf8))
                return For(typeof(T)).ReadObject(ms) as T;
        }
    }
}
