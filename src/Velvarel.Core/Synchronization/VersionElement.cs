/*
 * Identifies a version as a replica number paired with a tick, and converts it between three
 * forms: the text "replica.tick", a byte array, and a field-tagged structure read or written
 * through the model serialization reader and writer. GetBytes builds the byte array by running
 * Write over a memory stream, and the byte[] constructor reverses it by running Read over those
 * bytes. Equality, hashing and both operators compare replica and tick together.
 */
using Velvarel.Core.Serialization;

using System;
using System.IO;

namespace Velvarel.Core.Synchronization
{
    public struct VersionElement : IEquatable<VersionElement>, IModelSerializable
    {
        private uint replica;
        private ulong tick;

        public VersionElement(uint replica, ulong tick)
        {
            this.replica = replica;
            this.tick = tick;
        }

        /// <summary>
        /// TryParse fills the whole struct through the out parameter, and any text it rejects,
        /// including null, makes this constructor throw.
        /// </summary>
        public VersionElement(string version)
        {
            if (!VersionElement.TryParse(version, out this))
            {
                throw new ArgumentNullException();
            }
        }

        public VersionElement(byte[] bytes)
        {
            // A struct constructor must assign every field before it calls an instance method such
            // as Read, and any field missing from the bytes keeps this zero.
            replica = 0;
            tick = 0;

            using (MemoryStream stream = new MemoryStream(bytes, false))
            {
                using (ModelBinaryReader reader = new ModelBinaryReader(stream))
                {
                    Read(reader);
                }
            }
        }

        public uint Replica
        {
            get { return replica; }
            set { replica = value; }
        }

        public ulong Tick
        {
            get { return tick; }
            set { tick = value; }
        }

        public static bool operator ==(VersionElement x, VersionElement y)
        {
            return x.Replica.Equals(y.Replica) && x.Tick.Equals(y.Tick);
        }

        public static bool operator !=(VersionElement x, VersionElement y)
        {
            return !x.Replica.Equals(y.Replica) || !x.Tick.Equals(y.Tick);
        }

        public static bool TryParse(string value, out VersionElement version)
        {
            version = default(VersionElement);

            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // For example "3.42" splits into "3" and "42", giving replica 3 and tick 42; "3.4.2"
            // yields three parts and is rejected, as is "-1.5" because a replica cannot be
            // negative.
            string[] components = value.Split('.');

            if (components.Length != 2)
            {
                return false;
            }

            if (!uint.TryParse(components[0], out version.replica))
            {
                return false;
            }

            if (!ulong.TryParse(components[1], out version.tick))
            {
                return false;
            }

            return true;
        }

        public bool Equals(VersionElement other)
        {
            return Replica.Equals(other.Replica) && Tick.Equals(other.Tick);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return (obj is VersionElement) && Equals((VersionElement)obj);
        }

        public override int GetHashCode()
        {
            // Equal values always hash alike, because the hash uses exactly the two members that
            // Equals compares.
            return Replica.GetHashCode() ^ Tick.GetHashCode();
        }

        public override string ToString()
        {
            // Produces the dotted form that TryParse accepts, so a value with replica 7 and tick 9
            // round-trips through "7.9".
            return string.Format("{0}.{1}", Replica, Tick);
        }

        public byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (ModelBinaryWriter writer = new ModelBinaryWriter(stream))
                {
                    Write(writer);

                    return stream.ToArray();
                }
            }
        }

        public void Read(ModelReader reader)
        {
            reader.ReadStructBegin();

            // Fields are read until the reader reports the End type; an unknown id, or a known id
            // carrying an unexpected type, is skipped so the reader stays aligned on the next
            // field.
            while (true)
            {
                ModelField field = reader.ReadFieldBegin();

                if (field.Type == ModelType.End)
                {
                    break;
                }

                switch (field.Id)
                {
                    case 1:

                        if (field.Type == ModelType.UInt32)
                        {
                            replica = reader.ReadUInt32();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }

                        break;
                    case 2:

                        if (field.Type == ModelType.UInt64)
                        {
                            tick = reader.ReadUInt64();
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

        public void Write(ModelWriter writer)
        {
            // Replica is written as field 1 and tick as field 2, matching the ids and types Read
            // expects, followed by a field stop before the struct end.
            writer.WriteStructBegin(new ModelStruct());

            writer.WriteFieldBegin(new ModelField(@"replica", 1, ModelType.UInt32));
            writer.WriteUInt32(replica);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField(@"tick", 2, ModelType.UInt64));
            writer.WriteUInt64(tick);
            writer.WriteFieldEnd();

            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }
    }
}
