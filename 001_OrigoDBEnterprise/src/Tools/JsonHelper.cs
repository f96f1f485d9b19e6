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
            using (var reader = new StreamReader(stream))
            {
                var result = JsonConvert.DeserializeObject<T>(reader.ReadToEnd(), _serializerSettings);
                return result;
            }
        }

        public static object FromJson(string json, System.Type type)
        {
            object result = JsonConvert.DeserializeObject(json, type);
            return result;
        }

        public static void ToJson(object obj, Stream stream, bool indented)
        {
            var json = ToJson(obj, indented);
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(json);
            }
        }

        public static string ToJson(object obj, bool indented)
        {
            var formatting = indented ? Formatting.Indented : Formatting.None;
            var json = JsonConvert.SerializeObject(obj, formatting, _serializerSettings);
            return json;
        }

        public static string ToJson(object obj)
        {
            return ToJson(obj, true);
        }
    }
}
