/*
 * A 26-byte item id: a 2-byte depth, a 16-byte replica id and an 8-byte creation tick, all
 * big-endian. It converts between its fields, its byte form, a hex-style string and the model
 * format. GetBytes and the byte constructor are exact inverses, so ToString, TryParse, Read, Write
 * and IncrementByOne all go through the byte form. Field-wise comparison is kept consistent with
 * byte-wise comparison so that either ordering gives the same sort.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Velvarel.Core.Serialization;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// Identifies an item by its depth, the replica that created it and the tick of its creation.
    /// Ids order as their bytes do (big-endian), so the database sorts them the same way.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ItemIdTypeConverter))]
    public struct ItemId : IEquatable<ItemId>, IComparable<ItemId>, IModelSerializable
    {
        private const int Size = 2 + ReplicaId.Size + 8;

        /// <summary>
        /// All fields are zero, which makes this the smallest id under CompareTo.
        /// </summary>
        public static readonly ItemId MinValue = default(ItemId);
        /// <summary>
        /// Every byte is 0xFF: depth 65535, both replica halves ulong.MaxValue and tick
        /// ulong.MaxValue, which makes this the largest id under CompareTo.
        /// </summary>
        public static readonly ItemId MaxValue = new ItemId(Enumerable.Repeat(byte.MaxValue, Size).ToArray());

        private ushort depth;
        private ReplicaId creationReplicaId;
        private ulong creationTick;

        public ItemId(ushort depth, ReplicaId creationReplicaId, ulong creationTick)
        {
            this.depth = depth;
            this.creationReplicaId = creationReplicaId;
            this.creationTick = creationTick;
        }

        /// <summary>
        /// Reads the layout GetBytes writes: depth from bytes 0–1, replica from 2–17 and tick from
        /// 18–25. The array must hold at least Size bytes, or indexing throws.
        /// </summary>
        public ItemId(byte[] bytes)
        {
            depth = (ushort)((bytes[0] << 8) | bytes[1]);
            creationReplicaId = new ReplicaId(bytes, 2);
            creationTick = ReplicaId.ReadUInt64(bytes, 2 + ReplicaId.Size);
        }

        public ReplicaId CreationReplicaId
        {
            get { return creationReplicaId; }
        }

        public ulong CreationTick
        {
            get { return creationTick; }
        }

        public static bool TryParse(string value, out ItemId id)
        {
            byte[] bytes;
            id = default(ItemId);
            // A null value, text Util.TryStringToByteArray rejects, or any byte count other than
            // 26 returns false with id left at MinValue.
            if (value == null || !Util.TryStringToByteArray(value, out bytes) || bytes.Length != Size)
            {
                return false;
            }

            id = new ItemId(bytes);
            return true;
        }

        public byte[] GetBytes()
        {
            var bytes = new byte[Size];
            bytes[0] = (byte)(depth >> 8);
            bytes[1] = (byte)depth;
            creationReplicaId.CopyTo(bytes, 2);
            ReplicaId.WriteUInt64(creationTick, bytes, 2 + ReplicaId.Size);
            return bytes;
        }

        /// <summary>
        /// The next id in order; the maximum stays the maximum (a range up to it has no range after it).
        /// </summary>
        public ItemId IncrementByOne()
        {
            if (this == MaxValue)
            {
                return this;
            }

            var bytes = GetBytes();
            // Adds one to the 26-byte big-endian number. Each byte that wraps to 0 carries into
            // the byte before it, and the loop stops at the first byte that does not wrap, so a
            // tick ending 01 FF becomes 02 00. The MaxValue check above keeps the carry from
            // running past byte 0.
            for (int i = bytes.Length - 1; i >= 0 && ++bytes[i] == 0; i--)
            {
            }
            return new ItemId(bytes);
        }

        /// <summary>
        /// Every field is unsigned and stored most significant byte first, so comparing depth, then
        /// replica, then tick gives the same order as comparing the bytes one by one.
        /// </summary>
        public int CompareTo(ItemId other)
        {
            int result = depth.CompareTo(other.depth);
            if (result == 0)
            {
                result = creationReplicaId.CompareTo(other.creationReplicaId);
            }
            return result != 0 ? result : creationTick.CompareTo(other.creationTick);
        }

        public bool Equals(ItemId other)
        {
            return depth == other.depth && creationReplicaId == other.creationReplicaId && creationTick == other.creationTick;
        }

        public override bool Equals(object obj)
        {
            return obj is ItemId && Equals((ItemId)obj);
        }

        public override int GetHashCode()
        {
            return depth.GetHashCode() ^ creationReplicaId.GetHashCode() ^ creationTick.GetHashCode();
        }

        public static bool operator ==(ItemId x, ItemId y)
        {
            return x.Equals(y);
        }

        public static bool operator !=(ItemId x, ItemId y)
        {
            return !x.Equals(y);
        }

        public override string ToString()
        {
            return Util.ByteArrayToString(GetBytes());
        }

        public void Read(ModelReader reader)
        {
            // If IdBytes.ReadStruct returns null, this id keeps whatever value it already had.
            byte[] bytes = IdBytes.ReadStruct(reader);
            if (bytes != null)
                this = new ItemId(bytes);
        }

        public void Write(ModelWriter writer)
        {
            // Writes the same 26 bytes that Read turns back into an id, using the shared IdBytes
            // struct format.
            IdBytes.WriteStruct(writer, GetBytes());
        }
    }
}
