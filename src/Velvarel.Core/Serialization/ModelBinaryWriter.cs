/*
 * Writes the serialization model to a stream as compact binary with no separators. Integers go out
 * little-endian through explicit shifts; byte arrays, strings and chars carry a 32-bit length
 * prefix; Guid, decimal and DateTime go out at their fixed sizes. Headers hold only type bytes,
 * ids and counts, and struct begin/end and every end call write nothing, so a reader finds
 * boundaries only from counts and the zero stop byte. Each fixed-width call reuses the 16-byte
 * scratch buffer, so calls on one instance must not overlap.
 */
#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;

using Velvarel.Core.IO;

#endregion

namespace Velvarel.Core.Serialization
{
    public class ModelBinaryWriter : ModelWriter
    {
        #region ctor

        public ModelBinaryWriter(Stream stream)
            : base(stream)
        {
            // The largest use of this scratch array is 8 bytes, for Int64.
            this.buffer = new byte[16];
        }

        #endregion ctor

        #region Methods

        public override void WriteStructBegin(ModelStruct s)
        {
        }

        public override void WriteStructEnd()
        {
        }

        public override void WriteFieldBegin(ModelField f)
        {
            // A field header is 3 bytes: the type narrowed to one byte, then the id. For example,
            // id 5 gives [type, 05, 00].
            this.WriteByte((byte)f.Type);
            this.WriteInt16(f.Id);
        }

        public override void WriteFieldStop()
        {
            // The zero byte sits where the next field's type byte would go and marks the end of a
            // struct's fields.
            this.WriteByte(0);
        }

        public override void WriteFieldEnd()
        {
        }

        public override void WriteListBegin(ModelList l)
        {
            this.WriteByte((byte)l.Type);
            this.WriteInt32(l.Count);
        }

        public override void WriteListEnd()
        {
        }

        public override void WriteCollectionBegin(ModelCollection l)
        {
            this.WriteByte((byte)l.Type);
            this.WriteInt32(l.Count);
        }

        public override void WriteCollectionEnd()
        {
        }

        public override void WriteDictionaryBegin(ModelDictionary d)
        {
            // A dictionary header is 6 bytes: the key type byte, the value type byte, then the
            // 32-bit entry count.
            this.WriteByte((byte)d.Key);
            this.WriteByte((byte)d.Value);
            this.WriteInt32(d.Count);
        }

        public override void WriteDictionaryEnd()
        {
        }

        public override void WriteBoolean(bool value)
        {
            this.buffer[0] = value ? (byte)1 : (byte)0;
            this.Stream.Write(this.buffer, 0, 1);
        }

        public override void WriteByte(byte value)
        {
            this.Stream.WriteByte(value);
        }

        public override void WriteBytes(byte[] buffer)
        {
            // The length prefix comes first: a 3-byte array becomes 03 00 00 00 followed by its 3
            // bytes. A null array throws on Length before anything is written.
            this.WriteInt32(buffer.Length);
            this.Stream.Write(buffer, 0, buffer.Length);
        }

        public override void WriteBytes(byte[] buffer, int offset, int count)
        {
            // The prefix is count, not buffer.Length, so only the slice is described.
            this.WriteInt32(count);
            this.Stream.Write(buffer, offset, count);
        }

        public override void WriteChar(char ch)
        {
            // One char may encode to several bytes, which is why it goes through the
            // length-prefixed path.
            var bytes = Encoding.GetBytes(new char[] { ch });
            this.WriteBytes(bytes);
        }

        public override void WriteChars(char[] chars)
        {
            var bytes = Encoding.GetBytes(chars);
            this.WriteBytes(bytes);
        }

        public override void WriteDateTime(DateTime value)
        {
            // ToBinary packs the ticks and the Kind into one long, so DateTime.FromBinary restores
            // both.
            this.WriteInt64(value.ToBinary());
        }

        public override void WriteDecimal(decimal value)
        {
            // GetBits returns the low, middle and high words of the 96-bit integer, then the
            // sign-and-scale flags, giving 16 bytes in that order.
            var data = Decimal.GetBits(value);
            for (int n = 0; n < 4; n++)
            {
                this.WriteInt32(data[n]);
            }
        }

        public override void WriteDouble(double value)
        {
            // The raw IEEE bits are written, so NaN payloads and negative zero survive.
            this.WriteInt64(BitConverter.DoubleToInt64Bits(value));
        }

        public override void WriteInt16(short value)
        {
            // Casting to byte keeps the low 8 bits, so 0x1234 is written as 34 12.
            this.buffer[0] = (byte)value;
            this.buffer[1] = (byte)(value >> 8);
            this.Stream.Write(this.buffer, 0, 2);
        }

        public override void WriteInt32(int value)
        {
            // For example, 0x01020304 becomes 04 03 02 01, and -1 becomes FF FF FF FF, its
            // two's-complement bytes.
            this.buffer[0] = (byte)value;
            this.buffer[1] = (byte)(value >> 8);
            this.buffer[2] = (byte)(value >> 16);
            this.buffer[3] = (byte)(value >> 24);
            this.Stream.Write(this.buffer, 0, 4);
        }

        public override void WriteInt64(long value)
        {
            this.buffer[0] = (byte)value;
            this.buffer[1] = (byte)(value >> 8);
            this.buffer[2] = (byte)(value >> 16);
            this.buffer[3] = (byte)(value >> 24);
            this.buffer[4] = (byte)(value >> 32);
            this.buffer[5] = (byte)(value >> 40);
            this.buffer[6] = (byte)(value >> 48);
            this.buffer[7] = (byte)(value >> 56);
            this.Stream.Write(this.buffer, 0, 8);
        }

        public override void WriteSByte(sbyte value)
        {
            this.Stream.WriteByte((byte)value);
        }

        public override void WriteSingle(float value)
        {
            // BitConverter follows the platform's byte order rather than the shifts used above,
            // and it allocates a new array on each call.
            byte[] bytes = BitConverter.GetBytes(value);
            this.Stream.Write(bytes, 0, 4);
        }

        public override void WriteString(string value)
        {
            // The prefix counts encoded bytes, not characters.
            this.WriteBytes(Encoding.GetBytes(value));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "value", Justification = "This behaves exactly the way we intend.")]
        public override void WriteUInt16(ushort value)
        {
            // The cast keeps the same bits: 65535 becomes -1 and is written as FF FF.
            this.WriteInt16((short)value);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "value", Justification = "This behaves exactly the way we intend.")]
        public override void WriteUInt32(uint value)
        {
            this.WriteInt32((int)value);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "value", Justification = "This behaves exactly the way we intend.")]
        public override void WriteUInt64(ulong value)
        {
            this.WriteInt64((long)value);
        }

        public override void WriteIPEndPoint(IPEndPoint value)
        {
            // The address is length-prefixed (4 bytes for IPv4, 16 for IPv6), then the port
            // follows in 2 bytes. For example, port 8080 (0x1F90) is written as 90 1F, so an IPv4
            // endpoint takes 10 bytes.
            this.WriteBytes(value.Address.GetAddressBytes());
            this.WriteUInt16((UInt16)value.Port);
        }

        public override void WriteGuid(Guid value)
        {
            // A Guid is always 16 bytes, so it is written without a length prefix.
            this.Stream.Write(value.ToByteArray(), 0, 16);
        }

        #endregion Methods

        #region Fields

        private const int BufferSize = 16;
        private byte[] buffer;

        #endregion Fields
    }
}
