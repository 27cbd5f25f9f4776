using Newtonsoft.Json;

namespace Velvarel.Core.Json
{
    /// <summary>
    /// Converter to allow HashId to be properly serialized to and from using JSON.
    /// </summary>
    public class HashIdConverter : JsonConverter
    {
        /// <summary>
        /// Determines whether this instance can convert the specified value type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns>true if value conversion is supported; false otherwise.</returns>
        public override bool CanConvert(System.Type objectType)
        {
            // The nullable form is listed so that HashId? members also reach ReadJson, where JSON
            // null is allowed for them.
            if (objectType == typeof(HashId) || objectType == typeof(HashId?))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the JSON representation of the object.
        /// </summary>
        /// <param name="reader">The <see cref="Newtonsoft.Json.JsonReader" /> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">The calling serializer.</param>
        /// <returns>The object value.</returns>
        /// <exception cref="Newtonsoft.Json.JsonSerializationException">Null, non-string or invalid hashId value.</exception>
        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // JSON null is accepted only when the target is HashId?. A plain HashId throws instead
            // of silently taking a default value.
            if (reader.TokenType == JsonToken.Null)
            {
                if (!ReflectionUtils.IsNullableType(objectType))
                {
                    throw new JsonSerializationException(string.Format("Cannot convert null value to {0}.", objectType));
                }

                return null;
            }

            if (reader.TokenType != JsonToken.String)
            {
                throw new JsonSerializationException(string.Format("Unexpected token parsing value {0}.", objectType));
            }

            HashId result;

            // A parse failure becomes a JsonSerializationException, so callers see one exception
            // type for null, non-string and malformed input.
            if (!HashId.TryParse((string)reader.Value, out result))
            {
                throw new JsonSerializationException(string.Format("Invalid hashId value {0}.", reader.Value));
            }

            return result;
        }

        /// <summary>
        /// Writes the JSON representation of the object.
        /// </summary>
        /// <param name="writer">The <see cref="Newtonsoft.Json.JsonWriter" /> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The calling serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Reading goes through HashId.TryParse, so the ToString text written here must be a
            // form TryParse accepts.
            if (value is HashId)
            {
                writer.WriteValue(value.ToString());
            }
        }
    }
}
