#region using

using System;
using System.Net;

using Newtonsoft.Json;

#endregion

namespace Velvarel.Core.Json
{
    /// <summary>
    /// Converter to allow IPEndPoint to be serialized to and from using JSON.
    /// </summary>
    public class IPEndPointConverter : JsonConverter
    {
        #region Overrides

        /// <summary>
        /// Determines whether this instance can convert the specified value type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns>true if value conversion is supported; false otherwise.</returns>
        public override bool CanConvert(Type objectType)
        {
            // Matches IPEndPoint exactly, not types derived from it.
            return objectType == typeof(IPEndPoint);
        }

        /// <summary>
        /// Reads the JSON representation of the object.
        /// </summary>
        /// <param name="reader">The <see cref="T:Newtonsoft.Json.JsonReader" /> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">The calling serializer.</param>
        /// <returns>
        /// The object value.
        /// </returns>
        /// <exception cref="Newtonsoft.Json.JsonSerializationException">Null, non-string or invalid IPEndPoint value.</exception>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // IPEndPoint is a reference type, so a JSON null comes back as null here rather than
            // throwing.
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

            string value = (string)reader.Value;
            int colonIndex = value.LastIndexOf(':');
            string[] splits = colonIndex < 0
                ? new[] { value }
                : new[] { value.Substring(0, colonIndex), value.Substring(colonIndex + 1) };

            IPAddress ipAddress;
            int port;
            // A value with no colon fails here. A port outside 0 to 65535 passes TryParse, then
            // makes the IPEndPoint constructor throw ArgumentOutOfRangeException instead.
            if (splits.Length != 2 || !IPAddress.TryParse(splits[0], out ipAddress) || !int.TryParse(splits[1], out port))
            {
                throw new JsonSerializationException(string.Format("Invalid IPEndPoint string value {0}.", reader.Value));
            }

            return new IPEndPoint(ipAddress, port);
        }

        /// <summary>
        /// Writes the JSON representation of the object.
        /// </summary>
        /// <param name="writer">The <see cref="T:Newtonsoft.Json.JsonWriter" /> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The calling serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is IPEndPoint)
            {
                IPEndPoint endpoint = (IPEndPoint)value;

                // Written as address, colon and port, the form ReadJson splits at the last colon.
                writer.WriteValue(string.Format("{0}:{1}", endpoint.Address, endpoint.Port));
            }
        }

        #endregion
    }
}
