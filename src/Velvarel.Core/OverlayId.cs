/*
 * A value type around a 20-byte array that leaves validation, parsing, equality, hashing and
 * serialization to IdBytes. The bytes field may stay null: by default, after a failed TryParse, or
 * after Read meets no field 1. Every member passes it through IdBytes' null-as-zero handling, so
 * such an id equals MinValue, hashes like it, and prints and writes like an all-zero id.
 */
using System;
using System.Security.Cryptography;
using Velvarel.Core.Serialization;

namespace Velvarel.Core
{
    /// <summary>
    /// A 160-bit identifier of overlay objects (nodes, users, organizations, legacy blocks), written as 40 hex digits.
    /// The default value is <see cref="MinValue"/>, all zeros, which stands for "not set".
    /// </summary>
    public struct OverlayId : IEquatable<OverlayId>, IModelSerializable
    {
        public static readonly OverlayId MinValue = new OverlayId();

        private byte[] bytes;

        public OverlayId(byte[] bytes)
        {
            // The copy keeps a later change to the caller's array from altering the id; null or
            // fewer than 20 bytes throws.
            this.bytes = IdBytes.Copy(bytes, 0);
        }

        public OverlayId(string text)
        {
            this.bytes = IdBytes.Parse(text);
        }

        public static OverlayId Random()
        {
            byte[] bytes = new byte[IdBytes.Length];
            // A cryptographic generator makes new ids unpredictable.
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return new OverlayId(bytes);
        }

        public static bool TryParse(string text, out OverlayId id)
        {
            byte[] bytes;
            bool parsed = IdBytes.TryParse(text, out bytes);
            // The out value is always assigned, even when parsing fails, since C# requires it.
            id = new OverlayId { bytes = bytes };
            return parsed;
        }

        public void Read(ModelReader reader)
        {
            // Replaces this value's bytes in place, so it must be called on a variable, not a
            // copy.
            this.bytes = IdBytes.Read(reader);
        }

        public void Write(ModelWriter writer)
        {
            IdBytes.Write(writer, this.bytes);
        }

        public bool Equals(OverlayId other)
        {
            return IdBytes.Equals(this.bytes, other.bytes);
        }

        public override bool Equals(object obj)
        {
            return obj is OverlayId && Equals((OverlayId)obj);
        }

        public override int GetHashCode()
        {
            return IdBytes.GetHashCode(this.bytes);
        }

        public override string ToString()
        {
            return Util.ByteArrayToString(IdBytes.OrZero(this.bytes));
        }

        public static bool operator ==(OverlayId a, OverlayId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(OverlayId a, OverlayId b)
        {
            return !a.Equals(b);
        }
    }
}
