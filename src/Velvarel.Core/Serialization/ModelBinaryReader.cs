using System;
using System.IO;
using System.Net;
using Velvarel.Core.IO;

namespace Velvarel.Core.Serialization
{
    /// <summary>
    /// Implements the binary deserialization based on the underlying stream.
    /// </summary>
    public class ModelBinaryReader : ModelReader
    {
        /// <summary>
        /// Scratch space for fixed-size reads; 16 bytes is the largest fixed read, a Guid. The
        /// buffer is shared by all reads, so concurrent reads on one instance would overwrite each
        /// other's bytes.
        /// </summary>
        private const int BufferSize = 16;

        /// <summary>
        /// Largest single allocation made while reading a length-prefixed byte array from a stream
        /// that cannot seek.
        /// </summary>
        private const int ChunkSize = 81920;

        private byte[] buffer;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelBinaryReader"/> class.
        /// </summary>
        /// <param name="stream">The stream.</param>
        public ModelBinaryReader(Stream stream)
            : base(stream)
        {
            buffer = new byte[BufferSize];
        }

        /// <summary>
        /// Reads the begin of a structure from the underlying stream.
        /// </summary>
        /// <returns>
        /// The structure instance.
        /// </returns>
        public override ModelStruct ReadStructBegin()
        {
            return new ModelStruct();
        }

        /// <summary>
        /// Reads the end of a structure from the underlying stream.
        /// </summary>
        public override void ReadStructEnd()
        {
        }

        /// <summary>
        /// Reads the begin of a field from the underlying stream.
        /// </summary>
        /// <returns>
        /// The field instance.
        /// </returns>
        public override ModelField ReadFieldBegin()
        {
            ModelField field = new ModelField();

            // A field header is a type byte followed by a little-endian 16-bit id. A Stop marker
            // carries no id, so Id keeps its default and no further bytes are consumed.
            field.Type = (ModelType)ReadByte();
            if (field.Type != ModelType.Stop)
                field.Id = ReadInt16();

            return field;
        }

        /// <summary>
        /// Reads the end of a field from the underlying stream.
        /// </summary>
        public override void ReadFieldEnd()
        {
        }

        /// <summary>
        /// Reads the begin of a list from the underlying stream.
        /// </summary>
        /// <returns>
        /// The list instance.
        /// </returns>
        public override ModelList ReadListBegin()
        {
            ModelList list = new ModelList();

            // A list header is an element type byte followed by a 32-bit element count.
            list.Type = (ModelType)ReadByte();
            list.Count = ReadInt32();

            return list;
        }

        /// <summary>
        /// Reads the end of a list from the underlying stream.
        /// </summary>
        public override void ReadListEnd()
        {
        }

        /// <summary>
        /// Reads the begin of a collection from the underlying stream.
        /// </summary>
        /// <returns>
        /// The collection instance.
        /// </returns>
        public override ModelCollection ReadCollectionBegin()
        {
            ModelCollection collection = new ModelCollection();

            collection.Type = (ModelType)ReadByte();
            collection.Count = ReadInt32();

            return collection;
        }

        /// <summary>
        /// Reads the end of a collection from the underlying stream.
        /// </summary>
        public override void ReadCollectionEnd()
        {
        }

        /// <summary>
        /// Reads the begin of a dictionary from the underlying stream.
        /// </summary>
        /// <returns>
        /// The dictionary instance.
        /// </returns>
        public override ModelDictionary ReadDictionaryBegin()
        {
            ModelDictionary dict = new ModelDictionary();

            // The key type byte comes first, then the value type byte, then the 32-bit count.
            // Swapping these reads would mismatch the writer.
            dict.Key = (ModelType)ReadByte();
            dict.Value = (ModelType)ReadByte();
            dict.Count = ReadInt32();

            return dict;
        }

        /// <summary>
        /// Reads the end of a dictionary from the underlying stream.
        /// </summary>
        public override void ReadDictionaryEnd()
        {
        }

        /// <summary>
        /// Reads a boolean value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The boolean value.
        /// </returns>
        public override bool ReadBoolean()
        {
            // Any nonzero byte reads as true.
            return Stream.ReadByte() != 0;
        }

        /// <summary>
        /// Reads the byte value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The byte value.
        /// </returns>
        public override byte ReadByte()
        {
            return (byte)Stream.ReadByte();
        }

        /// <summary>
        /// Reads the bytes array from the underlying stream.
        /// </summary>
        /// <returns>
        /// The bytes array.
        /// </returns>
        public override byte[] ReadBytes()
        {
            // A 32-bit length prefix, then exactly that many bytes.
            int count = ReadInt32();

            if (count < 0)
                throw new InvalidDataException("Negative byte array length.");

            // On a seekable stream, a length longer than the remaining data is rejected before any
            // array is allocated.
            if (Stream.CanSeek && count > Stream.Length - Stream.Position)
                throw new EndOfStreamException();

            // Sizes are known to be backed by data here, or are small enough to allocate up front.
            if (Stream.CanSeek || count <= ChunkSize)
            {
                byte[] bytes = new byte[count];
                Stream.ReadAll(bytes, 0, count);

                return bytes;
            }

            // Without seeking, the prefix cannot be checked against the data. Reading in chunks
            // makes memory grow with the bytes actually read rather than with the claimed length.
            using (MemoryStream collected = new MemoryStream())
            {
                byte[] chunk = new byte[ChunkSize];
                int remaining = count;
                while (remaining > 0)
                {
                    int size = Math.Min(remaining, ChunkSize);
                    Stream.ReadAll(chunk, 0, size);
                    collected.Write(chunk, 0, size);
                    remaining -= size;
                }

                return collected.ToArray();
            }
        }

        /// <summary>
        /// Reads the char value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The char value.
        /// </returns>
        public override char ReadChar()
        {
            // Takes only the first decoded char. A zero-length payload leaves nothing at index 0
            // and throws.
            return Encoding.GetChars(ReadBytes())[0];
        }

        /// <summary>
        /// Reads the chars array from the underlying stream.
        /// </summary>
        /// <returns>
        /// The chars array.
        /// </returns>
        public override char[] ReadChars()
        {
            return Encoding.GetChars(ReadBytes());
        }

        /// <summary>
        /// Reads the date time value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The date time value.
        /// </returns>
        public override DateTime ReadDateTime()
        {
            return DateTime.FromBinary(ReadInt64());
        }

        /// <summary>
        /// Reads the decimal value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The decimal value.
        /// </returns>
        public override decimal ReadDecimal()
        {
            // Four ints in the order decimal.GetBits produces: lo, mid, hi, flags. The decimal
            // constructor throws ArgumentException if the flags int is invalid.
            int[] bits = new int[4];

            for (int i = 0; i < 4; ++i)
                bits[i] = ReadInt32();

            return new decimal(bits);
        }

        /// <summary>
        /// Reads the double value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The double value.
        /// </returns>
        public override double ReadDouble()
        {
            // The 64-bit integer is reinterpreted as the IEEE bits of the double, not converted
            // numerically.
            return BitConverter.Int64BitsToDouble(ReadInt64());
        }

        /// <summary>
        /// Reads the short value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The short value.
        /// </returns>
        public override short ReadInt16()
        {
            Stream.ReadAll(buffer, 0, 2);
            // Little-endian: bytes 0x01 0x02 give 0x0201 = 513. The cast to short keeps a set top
            // bit as a negative value.
            return (short)(buffer[0] | (buffer[1] << 8));
        }

        /// <summary>
        /// Reads the int value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The int value.
        /// </returns>
        public override int ReadInt32()
        {
            Stream.ReadAll(buffer, 0, 4);
            // Little-endian. The shift by BufferSize is a shift by 16 because the constant is 16.
            // For example, bytes 01 00 01 00 give 65537.
            return buffer[0] | (buffer[1] << 8) | (buffer[2] << BufferSize) | (buffer[3] << 24);
        }

        /// <summary>
        /// Reads the long value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The long value.
        /// </returns>
        public override long ReadInt64()
        {
            Stream.ReadAll(buffer, 0, 8);

            // The cast to uint stops a set bit 31 from sign-extending across the upper half when
            // it is ORed below.
            uint lower = (uint)(buffer[0] | (buffer[1] << 8) | (buffer[2] << BufferSize) | (buffer[3] << 24));
            long higher = (uint)(buffer[4] | (buffer[5] << 8) | (buffer[6] << BufferSize) | (buffer[7] << 24));

            // The upper word is shifted into bits 32-63 after widening to long. Bytes 00 00 00 00
            // 01 00 00 00 give 4294967296.
            return (higher << 32) | lower;
        }

        /// <summary>
        /// Reads the sbyte value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The sbyte value.
        /// </returns>
        public override sbyte ReadSByte()
        {
            return (sbyte)Stream.ReadByte();
        }

        /// <summary>
        /// Reads the float value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The float value.
        /// </returns>
        public override float ReadSingle()
        {
            Stream.ReadAll(buffer, 0, 4);
            return BitConverter.ToSingle(buffer, 0);
        }

        /// <summary>
        /// Reads the string value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The string value.
        /// </returns>
        public override string ReadString()
        {
            return Encoding.GetString(ReadBytes());
        }

        /// <summary>
        /// Reads the unsigned short value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The unsigned short value.
        /// </returns>
        public override ushort ReadUInt16()
        {
            return (ushort)ReadInt16();
        }

        /// <summary>
        /// Reads the unsigned int value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The unsigned int value.
        /// </returns>
        public override uint ReadUInt32()
        {
            return (uint)ReadInt32();
        }

        /// <summary>
        /// Reads the unsigned long value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The unsigned long value.
        /// </returns>
        public override ulong ReadUInt64()
        {
            return (ulong)ReadInt64();
        }

        /// <summary>
        /// Reads the IP endpoint value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The IP endpoint value.
        /// </returns>
        public override IPEndPoint ReadIPEndPoint()
        {
            // The address is length-prefixed: 4 bytes for IPv4, 16 for IPv6. Any other length
            // makes IPAddress throw. The 2-byte port follows.
            IPAddress address = new IPAddress(ReadBytes());
            ushort port = ReadUInt16();

            return new IPEndPoint(address, port);
        }

        /// <summary>
        /// Reads the guid value from the underlying stream.
        /// </summary>
        /// <returns>
        /// The guid value.
        /// </returns>
        public override Guid ReadGuid()
        {
            // Guid(byte[]) requires exactly 16 bytes, which matches the buffer's length.
            Stream.ReadAll(buffer, 0, BufferSize);
            return new Guid(buffer);
        }
    }
}
