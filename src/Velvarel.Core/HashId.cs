/*
 * Wraps a byte array as a value-type identifier, with equality, hashing, text form and model
 * serialization all delegated to the IdBytes helpers. The constructors funnel into IdBytes.Copy
 * with an offset, and they, TryParse and Read are the only places the array is set.
 */
using System;
using Velvarel.Core.Serialization;

namespace Velvarel.Core
{
    /// <summary>
    /// The SHA-1 hash naming a fragment, written as 40 hex digits.
    /// </summary>
    public struct HashId : IEquatable<HashId>, IModelSerializable
    {
        /// <summary>
        /// Null in a default HashId; GetBytes and ToString pass it through IdBytes.OrZero first,
        /// while Equals, GetHashCode and Write hand it over as is.
        /// </summary>
        private byte[] bytes;

        /// <summary>
        /// How the bytes given to the constructor make the id: PLAIN takes them as they are.
        /// </summary>
        public enum ID_TYPE
        {
            PLAIN
        }

        public HashId(byte[] bytes)
            : this(bytes, 0)
        {
        }

        public HashId(byte[] bytes, int offset)
        {
            this.bytes = IdBytes.Copy(bytes, offset);
        }

        public HashId(byte[] bytes, ID_TYPE type)
            : this(bytes, 0)
        {
        }

        public static bool TryParse(string text, out HashId id)
        {
            byte[] bytes;
            bool parsed = IdBytes.TryParse(text, out bytes);
            // The id gets whatever bytes IdBytes.TryParse left in its out value, whether or not
            // parsing succeeded, so callers go by the returned flag.
            id = new HashId { bytes = bytes };
            return parsed;
        }

        public byte[] GetBytes()
        {
            // Cloned so that a caller changing the returned array cannot alter this id.
            return (byte[])IdBytes.OrZero(this.bytes).Clone();
        }

        public void Read(ModelReader reader)
        {
            this.bytes = IdBytes.Read(reader);
        }

        public void Write(ModelWriter writer)
        {
            IdBytes.Write(writer, this.bytes);
        }

        public bool Equals(HashId other)
        {
            return IdBytes.Equals(this.bytes, other.bytes);
        }

        public override bool Equals(object obj)
        {
            return obj is HashId && Equals((HashId)obj);
        }

        public override int GetHashCode()
        {
            return IdBytes.GetHashCode(this.bytes);
        }

        public override string ToString()
        {
            return Util.ByteArrayToString(IdBytes.OrZero(this.bytes));
        }

        public static bool operator ==(HashId a, HashId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(HashId a, HashId b)
        {
            return !a.Equals(b);
        }
    }
}
