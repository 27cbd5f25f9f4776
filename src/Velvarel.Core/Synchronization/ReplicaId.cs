/*
 * A 16-byte replica id held as two ulongs, plus helpers that read and write 64-bit values most
 * significant byte first. ItemId reuses those helpers and CopyTo for its own byte layout. Bytes
 * come in through the constructors or TryParse and go out through GetBytes and ToString. Comparing
 * high, then low, matches comparing the 16 bytes in order.
 */
using System;
using System.ComponentModel;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// Identifies a replica by 16 bytes, ordered as they are stored (big-endian).
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ReplicaIdTypeConverter))]
    public struct ReplicaId : IEquatable<ReplicaId>, IComparable<ReplicaId>
    {
        internal const int Size = 16;

        private readonly ulong high;
        private readonly ulong low;

        public ReplicaId(byte[] bytes)
            : this(bytes, 0)
        {
        }

        internal ReplicaId(byte[] bytes, int offset)
        {
            // The first eight bytes become high and the next eight become low, so bytes must hold
            // 16 bytes from offset.
            high = ReadUInt64(bytes, offset);
            low = ReadUInt64(bytes, offset + 8);
        }

        public static ReplicaId NewId()
        {
            // A new id takes the 16 bytes of a fresh Guid in ToByteArray order; CompareTo ranks
            // ids by those bytes.
            return new ReplicaId(Guid.NewGuid().ToByteArray());
        }

        public static bool TryParse(string value, out ReplicaId replicaId)
        {
            byte[] bytes;
            replicaId = default(ReplicaId);
            if (value == null || !Util.TryStringToByteArray(value, out bytes) || bytes.Length != Size)
            {
                return false;
            }

            replicaId = new ReplicaId(bytes);
            return true;
        }

        public byte[] GetBytes()
        {
            var bytes = new byte[Size];
            CopyTo(bytes, 0);
            return bytes;
        }

        internal void CopyTo(byte[] bytes, int offset)
        {
            WriteUInt64(high, bytes, offset);
            WriteUInt64(low, bytes, offset + 8);
        }

        internal static ulong ReadUInt64(byte[] bytes, int offset)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                // Shifts in one byte per step, so bytes 01 02 03 04 05 06 07 08 give
                // 0x0102030405060708.
                value = (value << 8) | bytes[offset + i];
            }
            return value;
        }

        internal static void WriteUInt64(ulong value, byte[] bytes, int offset)
        {
            for (int i = 7; i >= 0; i--)
            {
                // Fills from the last byte back, storing the low 8 bits of the value each time.
                // This is the inverse of ReadUInt64.
                bytes[offset + i] = (byte)value;
                value >>= 8;
            }
        }

        public int CompareTo(ReplicaId other)
        {
            // Compares unsigned values, high first. Since high holds bytes 0–7, this agrees with a
            // byte-by-byte comparison.
            int result = high.CompareTo(other.high);
            return result != 0 ? result : low.CompareTo(other.low);
        }

        public bool Equals(ReplicaId other)
        {
            return high == other.high && low == other.low;
        }

        public override bool Equals(object obj)
        {
            return obj is ReplicaId && Equals((ReplicaId)obj);
        }

        public override int GetHashCode()
        {
            return high.GetHashCode() ^ low.GetHashCode();
        }

        public static bool operator ==(ReplicaId x, ReplicaId y)
        {
            return x.Equals(y);
        }

        public static bool operator !=(ReplicaId x, ReplicaId y)
        {
            return !x.Equals(y);
        }

        public override string ToString()
        {
            return Util.ByteArrayToString(GetBytes());
        }
    }
}
