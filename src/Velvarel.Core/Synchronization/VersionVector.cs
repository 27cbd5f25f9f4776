/*
 * Holds a version vector as a dictionary from a uint replica key to a ulong tick. Contains treats
 * a tick as covered when it is at or below the stored tick for its replica, Union raises entries
 * to the larger tick, and Equals and GetHashCode compare contents regardless of order. SyncSummary
 * keeps one vector per item-id range and relies on Clone and Equals when merging and collapsing
 * ranges. GetBytes and the byte array constructor round-trip through Write and Read.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using Velvarel.Core.Serialization;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// Newtonsoft serializes this type as a JSON object of key and tick pairs.
    /// </summary>
    [JsonDictionary]
    internal class VersionVector : Dictionary<uint, ulong>, IModelSerializable
    {
        public VersionVector()
            : base()
        {
        }

        /// <summary>
        /// Unlike Union(VersionElement), this stores the pair even when tick is zero; SyncSummary
        /// seeds its ranges with replica key 0 this way.
        /// </summary>
        public VersionVector(uint replicaId, ulong tick)
            : base()
        {
            this[replicaId] = tick;
        }

        public VersionVector(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes, false))
            using (var modelReader = new ModelBinaryReader(stream))
            {
                Read(modelReader);
            }
        }

        public VersionVector Clone()
        {
            // Keys and ticks are value types, so the copy shares nothing with this instance, which
            // SyncSummary needs when splitting ranges.
            var clone = new VersionVector();
            foreach (KeyValuePair<uint, ulong> pair in this)
            {
                clone.Add(pair.Key, pair.Value);
            }
            return clone;
        }

        /// <summary>
        /// Checks if this version vector contains the specified element
        /// </summary>
        public bool Contains(VersionElement version)
        {
            ulong value = 0;
            // A replica with no entry is not contained even for tick 0. Example: with {3:10},
            // (3,7) gives true, (3,11) false and (4,0) false.
            if (this.TryGetValue(version.Replica, out value))
            {
                return version.Tick.CompareTo(value) <= 0;
            }
            return false;
        }

        /// <summary>
        /// Checks if this vector definitely contains all the versions in the given vector
        /// </summary>
        public bool Contains(VersionVector other)
        {
            // Each element of other must be covered by the rule above; an empty other gives true,
            // a key missing here gives false.
            foreach (KeyValuePair<uint, ulong> pair in other)
            {
                ulong value = 0;
                if (this.TryGetValue(pair.Key, out value))
                {
                    if (pair.Value.CompareTo(value) <= 0) continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unions the supplied version element with this vector
        /// </summary>
        public void Union(VersionElement ve)
        {
            ulong value = 0;
            // Only raises a tick. Example: with {1:5}, (1,3) changes nothing, (1,8) gives {1:8},
            // and (2,0) adds no entry.
            if (!this.TryGetValue(ve.Replica, out value) ||
                ve.Tick.CompareTo(value) > 0)
            {
                // Don't add unnecessary zero elements
                if (ve.Tick > 0)
                {
                    this[ve.Replica] = ve.Tick;
                }
            }
        }

        /// <summary>
        /// Unions the supplied version vector with this vector
        /// </summary>
        public void Union(VersionVector other)
        {
            foreach (KeyValuePair<uint, ulong> pair in other)
            {
                ulong value = 0;
                // Takes the larger tick per key; unlike the element overload, a zero tick for an
                // absent key is copied in, so {1:5} united with {1:3, 4:0} gives {1:5, 4:0}.
                if (!this.TryGetValue(pair.Key, out value) ||
                    pair.Value.CompareTo(value) > 0)
                {
                    this[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// Overridden to provide a quick hash based on the XOR of all element hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;
            // XOR makes the result independent of enumeration order, and vectors that Equals
            // accepts hold the same pairs, so they hash alike.
            foreach (KeyValuePair<uint, ulong> pair in this)
            {
                hash = hash ^ pair.Key.GetHashCode();
                hash = hash ^ pair.Value.GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// Overridden to provide a quick equality check regardless of ordering of elements in the vector.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            VersionVector other = obj as VersionVector;
            if (other == null)
            {
                return false;
            }

            // With equal counts, finding each of other's keys here with the same tick proves both
            // hold exactly the same pairs.
            if (other.Count != this.Count)
            {
                return false;
            }

            foreach (KeyValuePair<uint, ulong> pair in other)
            {
                ulong value = 0;
                if (this.TryGetValue(pair.Key, out value))
                {
                    if (pair.Value.CompareTo(value) == 0) continue;
                }
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach(KeyValuePair<uint, ulong> pair in this)
            {
                // Each element prints as key.tick plus a space, so {1:5, 2:3} prints "1.5 2.3 " in
                // enumeration order.
                builder.AppendFormat("{0}.{1} ", pair.Key, pair.Value);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Converts the model into a byte array that can be passed to a constructor to deserialize into another VersionVector model
        /// </summary>
        public byte[] GetBytes()
        {
            using (var stream = new MemoryStream())
            using (var modelWriter = new ModelBinaryWriter(stream))
            {
                Write(modelWriter);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Deserializes from a compact binary format.
        /// </summary>
        public void Read(ModelReader reader)
        {
            reader.ReadStructBegin();
            // Loops until a Stop field; field 1 holding a map supplies the entries, while any
            // other id, or field 1 of another type, is skipped.
            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                switch (field.Id)
                {
                    case 1:
                        if (field.Type == ModelType.Map)
                        {
                            var map = reader.ReadDictionaryBegin();
                            for (int j = 0; j < map.Count; ++j)
                            {
                                var key = reader.ReadUInt32();
                                var value = reader.ReadUInt64();
                                // Dictionary.Add throws on a key already present, so a repeated
                                // key in the data, or one already in this vector, fails the read.
                                this.Add(key, value);
                            }
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    default:
                        reader.Skip(field.Type);
                        break;
                }

                reader.ReadFieldEnd();
            }
            reader.ReadStructEnd();
        }

        /// <summary>
        /// Serializes to a compact binary format.
        /// </summary>
        public void Write(ModelWriter writer)
        {
            writer.WriteStructBegin(new ModelStruct());

            // Writes one field, id 1, as a map of UInt32 keys to UInt64 ticks, then Stop, the
            // shape Read accepts.
            writer.WriteFieldBegin(new ModelField("vector", 1, ModelType.Map));
            writer.WriteDictionaryBegin(new ModelDictionary(this.Count, ModelType.UInt32, ModelType.UInt64));
            foreach (var pair in this)
            {
                writer.WriteUInt32(pair.Key);
                writer.WriteUInt64(pair.Value);
            }
            writer.WriteDictionaryEnd();
            writer.WriteFieldEnd();

            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }
    }
}
