/*
 * Validates, copies, parses, compares and serializes 20-byte id values. A null array counts as all
 * zeros wherever bytes are compared, hashed or written, so an unset id behaves like a zero id.
 * Text form must be exactly 40 hex digits. The model form goes through WriteStruct/ReadStruct, and
 * Read copies the result through Copy so its length is checked.
 */
using System;
using Velvarel.Core.Serialization;

namespace Velvarel.Core
{
    /// <summary>
    /// The 20-byte value shared by <see cref="OverlayId"/> and <see cref="HashId"/>: its hex text and its model form
    /// (a struct holding the bytes in field 1).
    /// </summary>
    internal static class IdBytes
    {
        public const int Length = 20;

        private static readonly byte[] Zero = new byte[Length];

        public static byte[] Copy(byte[] bytes, int offset)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");

            // Example: a 25-byte array passes with offset 5 (20 bytes remain) and fails with
            // offset 6; longer input is truncated to 20 bytes.
            if (offset < 0 || bytes.Length - offset < Length)
                throw new ArgumentException(string.Format("An id needs {0} bytes.", Length), "bytes");

            byte[] copy = new byte[Length];
            Array.Copy(bytes, offset, copy, 0, Length);
            return copy;
        }

        public static byte[] OrZero(byte[] bytes)
        {
            // Returns the shared Zero array itself, so callers must not write into the result.
            return bytes ?? Zero;
        }

        public static bool TryParse(string text, out byte[] bytes)
        {
            bytes = null;
            // The length check runs before hex conversion, so null or any text other than 40
            // characters fails without calling Util.
            return text != null && text.Length == Length * 2 && Util.TryStringToByteArray(text, out bytes);
        }

        public static byte[] Parse(string text)
        {
            byte[] bytes;
            if (!TryParse(text, out bytes))
                throw new FormatException(string.Format("'{0}' is not an id of {1} hex digits.", text, Length * 2));

            return bytes;
        }

        public static bool Equals(byte[] a, byte[] b)
        {
            return Util.ArrayEquals(OrZero(a), OrZero(b));
        }

        public static int GetHashCode(byte[] bytes)
        {
            // Uses the first four bytes in machine byte order; a null id hashes like zeros.
            return BitConverter.ToInt32(OrZero(bytes), 0);
        }

        public static void Write(ModelWriter writer, byte[] bytes)
        {
            WriteStruct(writer, OrZero(bytes));
        }

        public static byte[] Read(ModelReader reader)
        {
            byte[] bytes = ReadStruct(reader);
            // A missing field 1 stays null, so the id remains unset; otherwise Copy rejects fewer
            // than 20 bytes.
            return bytes == null ? null : Copy(bytes, 0);
        }

        /// <summary>The model form of an id of any length: a struct holding its bytes in field 1.</summary>
        public static void WriteStruct(ModelWriter writer, byte[] bytes)
        {
            writer.WriteStructBegin(new ModelStruct());
            writer.WriteFieldBegin(new ModelField("id", 1, ModelType.Bytes));
            writer.WriteBytes(bytes);
            writer.WriteFieldEnd();
            // ReadStruct loops until it meets this stop marker.
            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }

        /// <summary>Reads what <see cref="WriteStruct"/> writes; null when the struct has no field 1.</summary>
        public static byte[] ReadStruct(ModelReader reader)
        {
            byte[] bytes = null;
            reader.ReadStructBegin();
            while (true)
            {
                ModelField field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                // Unknown fields, or a field 1 of another type, are skipped rather than rejected;
                // a repeated field 1 overwrites the earlier one.
                if (field.Id == 1 && field.Type == ModelType.Bytes)
                    bytes = reader.ReadBytes();
                else
                    reader.Skip(field.Type);

                reader.ReadFieldEnd();
            }

            reader.ReadStructEnd();
            return bytes;
        }
    }
}
