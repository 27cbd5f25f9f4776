using System;
using System.IO;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Velvarel.Core.Json
{
    /// <summary>
    /// Helpers to serialize, deserialize and populate objects using JSON.
    /// </summary>
    /// <remarks>
    /// http://www.newtonsoft.com/json/help/spfver=merlin&betawarning=no&redirect=no&querystring=html%2fT_Newtonsoft_Json_JsonSerializerSettings.htm
    /// </remarks>
    public static class JsonUtil
    {
        /// <summary>
        /// This shared instance serves every overload that takes no serializer. Its settings
        /// therefore apply to all of those callers.
        /// </summary>
        private static JsonSerializer defaultSerializer = Create();

        /// <summary>
        /// Creates a new default serializer.
        /// </summary>
        /// <returns>
        /// A serializer for supported data type conversions
        /// </returns>
        public static JsonSerializer Create()
        {
            // Each call returns a new instance, so a caller can add converters or change settings
            // without affecting the shared default.
            JsonSerializer serializer = new JsonSerializer();

            serializer.ContractResolver = new CamelCasePropertyNamesContractResolver();
            serializer.DateFormatHandling = DateFormatHandling.IsoDateFormat;
            // RoundtripKind keeps DateTimeKind. UTC values are written with a Z, local values with
            // their offset, and both read back with the same kind.
            serializer.DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind;
            // JSON properties that have no matching member are skipped instead of throwing.
            serializer.MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore;
            // Null members are left out when writing. Null values in the input are skipped when
            // reading, so Populate keeps the target's existing value rather than clearing it.
            serializer.NullValueHandling = NullValueHandling.Ignore;

            // With this converter, Guids are written as 32-digit "N" strings, and Guid.Empty as an
            // empty string.
            serializer.Converters.Add(new GuidConverter());
            serializer.Converters.Add(new IPEndPointConverter());

            return serializer;
        }

        /// <summary>
        /// Serializes the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// serialized string
        /// </returns>
        public static string Serialize(object value)
        {
            // Uses indented output, because indent defaults to true.
            return Serialize(defaultSerializer, value);
        }

        /// <summary>
        /// Serializes the specified serializer.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="value">The value.</param>
        /// <param name="indent">if set to <c>true</c> [indent].</param>
        /// <returns>
        /// serialized string
        /// </returns>
        public static string Serialize(this JsonSerializer serializer, object value, bool indent = true)
        {
            StringBuilder stringBuilder = new StringBuilder();

            using (var stringWriter = new StringWriter(stringBuilder))
            using (var jsonWriter = new JsonTextWriter(stringWriter))
            {
                jsonWriter.Formatting = indent ? Formatting.Indented : Formatting.None;

                serializer.Serialize(jsonWriter, value);
            }

            // The builder is read only after both writers are disposed, so everything buffered by
            // the JSON writer has already been flushed into it.
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Deserializes the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// An instance of an object
        /// </returns>
        public static object Deserialize(string value)
        {
            // With a null objectType the result is untyped: a JObject or JArray for structured
            // input, or a primitive value.
            return Deserialize(defaultSerializer, value, null);
        }

        /// <summary>
        /// Deserializes the specified serializer.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="value">The value.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <returns>
        /// An instance of an object
        /// </returns>
        public static object Deserialize(this JsonSerializer serializer, string value, Type objectType = null)
        {
            // A null value makes the StringReader constructor throw ArgumentNullException.
            using (var stringReader = new StringReader(value))
            using (var jsonReader = new JsonTextReader(stringReader))
            {
                return serializer.Deserialize(jsonReader, objectType);
            }
        }

        /// <summary>
        /// Populates the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="target">The target.</param>
        public static void Populate(string value, object target)
        {
            Populate(defaultSerializer, value, target);
        }

        /// <summary>
        /// Populates the specified serializer.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="value">The value.</param>
        /// <param name="target">The target.</param>
        public static void Populate(this JsonSerializer serializer, string value, object target)
        {
            using (var stringReader = new StringReader(value))
            using (var jsonReader = new JsonTextReader(stringReader))
            {
                // Only members present in the JSON are set on the existing target; all other
                // members keep their values.
                serializer.Populate(jsonReader, target);
            }
        }

        /// <summary>
        /// Deserializes the specified value.
        /// </summary>
        /// <typeparam name="T">type of instance</typeparam>
        /// <param name="value">The value.</param>
        /// <returns>
        /// A hydrated instance of the specified type
        /// </returns>
        public static T Deserialize<T>(string value)
        {
            return Deserialize<T>(defaultSerializer, value);
        }

        /// <summary>
        /// Deserializes the specified serializer.
        /// </summary>
        /// <typeparam name="T">type of instance</typeparam>
        /// <param name="serializer">The serializer.</param>
        /// <param name="value">The value.</param>
        /// <returns>
        /// A hydrated instance of the specified type
        /// </returns>
        public static T Deserialize<T>(this JsonSerializer serializer, string value)
        {
            using (var stringReader = new StringReader(value))
            using (var jsonReader = new JsonTextReader(stringReader))
            {
                return serializer.Deserialize<T>(jsonReader);
            }
        }
    }
}
