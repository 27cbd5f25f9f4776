/*
 * Base class for the binary model writers. Each subclass decides how every value and every struct,
 * field, list, collection and dictionary marker is laid out on the stream, and the model types'
 * Write methods drive it with matched Begin and End calls. A struct is written as
 * WriteStructBegin, then for each field WriteFieldBegin, the value and WriteFieldEnd, then
 * WriteFieldStop and WriteStructEnd. Readers such as SyncSummary.Read end their field loop on that
 * Stop field.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Velvarel.Core.Serialization
{
    /// <summary>
    /// Writes models to an underlying stream.
    /// </summary>
    public abstract class ModelWriter : IDisposable
    {
        protected ModelWriter(Stream stream)
        {
            this.Stream = stream;
            // The default text encoding is UTF-8 without a byte order mark; callers can replace it
            // through Encoding before writing.
            this.Encoding = new UTF8Encoding(false);
        }

        /// <summary>
        /// The stream is fixed at construction and the writer never closes it. Dispose the writer
        /// before the stream, because Dispose flushes it.
        /// </summary>
        public Stream Stream { get; private set; }

        public Encoding Encoding { get; set; }

        public abstract void WriteStructBegin(ModelStruct s);
        public abstract void WriteStructEnd();
        public abstract void WriteFieldBegin(ModelField f);
        public abstract void WriteFieldStop();
        public abstract void WriteFieldEnd();
        /// <summary>
        /// Lists, collections and dictionaries follow the same Begin, elements, End pattern as
        /// structs, and each End must match its Begin.
        /// </summary>
        public abstract void WriteListBegin(ModelList l);
        public abstract void WriteListEnd();
        public abstract void WriteCollectionBegin(ModelCollection l);
        public abstract void WriteCollectionEnd();
        public abstract void WriteDictionaryBegin(ModelDictionary d);
        public abstract void WriteDictionaryEnd();
        public abstract void WriteBoolean(bool value);
        public abstract void WriteByte(byte value);
        public abstract void WriteBytes(byte[] buffer);
        public abstract void WriteBytes(byte[] buffer, int offset, int count);
        public abstract void WriteChar(char ch);
        public abstract void WriteChars(char[] chars);
        public abstract void WriteDateTime(DateTime value);
        public abstract void WriteDecimal(decimal value);
        public abstract void WriteDouble(double value);
        public abstract void WriteInt16(short value);
        public abstract void WriteInt32(int value);
        public abstract void WriteInt64(long value);
        public abstract void WriteSByte(sbyte value);
        public abstract void WriteSingle(float value);
        public abstract void WriteString(string value);
        public abstract void WriteUInt16(ushort value);
        public abstract void WriteUInt32(uint value);
        public abstract void WriteUInt64(ulong value);
        public abstract void WriteIPEndPoint(IPEndPoint value);
        public abstract void WriteGuid(Guid value);

        /// <summary>
        /// Flushes what was written; the stream stays open, it belongs to the caller.
        /// </summary>
        public virtual void Dispose()
        {
            this.Stream.Flush();
        }
    }
}
