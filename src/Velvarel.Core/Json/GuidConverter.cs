using System;

using Newtonsoft.Json;

namespace Velvarel.Core.Json
{
    /// <summary>
    /// Converter to allow Guid to be serialized to and from JSON.
    /// </summary>
    public class GuidConverter : JsonConverter
    {
        #region Overrides

        /// <summary>
        /// Determines whether this instance can convert the specified value type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns>true if value conversion is supported; false otherwise.</returns>
        public override bool CanConvert(Type objectType)
        {
            return typeof(Guid) == objectType;
        }

        /// <summary>
        /// Reads the JSON representation of the object.
        /// </summary>
        /// <param name="reader">The <see cref="Newtonsoft.Json.JsonReader" /> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">The calling serializer.</param>
        /// <returns>
        /// The object value.
        /// </returns>
        /// <exception cref="System.ArgumentException">Invalid token type</exception>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null and an empty string both read as Guid.Empty. This matches WriteJson,
            // which writes Guid.Empty as an empty string.
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return Guid.Empty;

                case JsonToken.String:
                    var stringValue = reader.Value as string;

                    if (string.IsNullOrEmpty(stringValue))
                    {
                        return Guid.Empty;
                    }

                    // The Guid constructor accepts the "N" form written below as well as the
                    // hyphenated forms. A string that is not a GUID throws FormatException.
                    return new Guid(reader.Value as string);
            }

            // Any other token, such as a number or an object, is rejected.
            throw new ArgumentException("Invalid token type");
        }

        /// <summary>
        /// Writes the JSON representation of the object.
        /// </summary>
        /// <param name="writer">The <see cref="Newtonsoft.Json.JsonWriter" /> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The calling serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Guid.Empty is written as an empty string rather than 32 zeros, so it reads back
            // through the empty-string branch.
            if (Guid.Empty.Equals(value))
            {
                writer.WriteValue(string.Empty);
            }
            else
            {
                // The "N" format is 32 hex digits with no hyphens or braces.
                writer.WriteValue(((Guid)value).ToString("N"));
            }
        }

        #endregion
    }
}
