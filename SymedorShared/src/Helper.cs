/*
 * JSON helpers built on Json.NET, using two settings sets. GetDefaultSettings also drops nulls and
 * skips reference loops, while the shared _jsonSerializerSettings only applies camel case and enum
 * names. AsJson, FromJson and ReadJson use the shared instance. WriteJson<T> uses Json.NET's
 * default settings with indentation, so its output keeps declared property names and numeric
 * enums.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Symedor.Shared
{
    public static class Helper
    {
        public static bool IsNotNull<T>(this T obj) where T : class
        {
            return obj != null;
        }

        /// <summary>
        /// Builds a fresh instance on each call, so callers may change it without affecting others.
        /// </summary>
        public static JsonSerializerSettings GetDefaultSettings()
        {
            return new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters = new List<JsonConverter> { new StringEnumConverter() },
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
        }

        public static T JsonDeserialization<T>(string json)  where T : class
        {
            JsonSerializerSettings settings = GetDefaultSettings();
            return JsonConvert.DeserializeObject<T>(json,settings);
        }

        /// <summary>
        /// One instance is shared by every caller. Changing its properties would change how all
        /// AsJson, FromJson and ReadJson calls behave.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters = new List<JsonConverter> {new StringEnumConverter()}
            };
        
        public static string AsJson(this object obj) => JsonConvert.SerializeObject(obj, _jsonSerializerSettings);

        /// <summary>
        /// A null settings argument falls back to the shared instance.
        /// </summary>
        public static string AsJson(this object obj, JsonSerializerSettings jsonSerializerSettings) =>
            JsonConvert.SerializeObject(obj, jsonSerializerSettings ?? _jsonSerializerSettings);

        public static T FromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json, _jsonSerializerSettings);
        
        public static void WriteJson<T>(string filePath, T data)
        {
            using (StreamWriter sw = new StreamWriter(new FileStream(filePath, FileMode.Create)))
            {
                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                sw.WriteLine(json);
                sw.Close();
            }
        }

        /// <summary>
        /// A missing file gives default(T), which is null for reference types, instead of throwing.
        /// </summary>
        public static T ReadJson<T>(string filePath)
        {
            T data = default;

            if (File.Exists(filePath))
            {
                using (StreamReader sr = new StreamReader(new FileStream(filePath, FileMode.Open)))
                {
                    string rawJson = sr.ReadToEnd();
                    data = JsonConvert.DeserializeObject<T>(rawJson, _jsonSerializerSettings);
                }
            }

            return data;
        }
        
        /// <summary>
        /// True for null, Null and Undefined tokens, empty arrays and objects, and zero-length
        /// strings. A whitespace-only string counts as non-empty.
        /// </summary>
        public  static  bool IsNullOrEmpty(this JToken token)
        {
            return (token == null) || (token.Type == JTokenType.Array && !token.HasValues) || (token.Type == JTokenType.Object && !token.HasValues) || (token.Type == JTokenType.String && token.ToString() == string.Empty) || (token.Type == JTokenType.Null) || (token.Type == JTokenType.Undefined);
        }
    }
}
