/*
 * Wraps Json.NET serialization with shared settings that add IsoDateTimeConverter, so dates are
 * written and read as ISO 8601 text; the string-and-type FromJson overload uses Json.NET's
 * defaults instead.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace OrigoDB.Enterprise.Tools
{
    public class JsonHelper
    {
        private static JsonSerializerSettings _serializerSettings;

        static JsonHelper()
        {
            _serializerSettings = new JsonSerializerSettings();
            _serializerSettings.Converters.Add(new IsoDateTimeConverter());
        }

        public static T FromJson<T>(Stream stream)
        {
            // Disposing the reader also closes the caller's stream.
            using (var reader = new StreamReader(stream))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd(), _serializerSettings);
            }
        }

        public static object FromJson(string json, System.Type type)
        {
            return JsonConvert.DeserializeObject(json, type);
        }

        public static void ToJson(object obj, Stream stream, bool indented)
        {
            var json = ToJson(obj, indented);
            // Disposing the writer flushes the text and closes the caller's stream.
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(json);
            }
        }

        public static string ToJson(object obj, bool indented)
        {
            var formatting = indented ? Formatting.Indented : Formatting.None;
            return JsonConvert.SerializeObject(obj, formatting, _serializerSettings);
        }

        /// <summary>
        /// Defaults to indented output.
        /// </summary>
        public static string ToJson(object obj)
        {
            return ToJson(obj, true);
        }
    }
}
