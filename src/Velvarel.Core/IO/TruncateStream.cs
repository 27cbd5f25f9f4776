using System;
using System.IO;

namespace Velvarel.Core.IO
{
    /// <summary>
    /// A stream that passes at most <c>length</c> bytes to the underlying stream; the bytes written past it are
    /// dropped when <c>discardExcess</c> is set, otherwise they throw.
    /// </summary>
    public class TruncateStream : DelegatingStream
    {
        private readonly long length;
        private readonly bool discardExcess;
        /// <summary>
        /// The number of bytes passed on so far; it never exceeds length.
        /// </summary>
        private long written;

        public TruncateStream(Stream stream, bool closeStream, long length, bool discardExcess)
            : base(stream, closeStream)
        {
            this.length = length;
            this.discardExcess = discardExcess;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, Take(count));
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return base.BeginWrite(buffer, offset, Take(count), callback, state);
        }

        private int Take(int count)
        {
            // For example, with length 100, 90 written and a write of 25, 10 bytes are passed and
            // 15 dropped. The cast cannot overflow, since the minimum is at most count. When
            // throwing, nothing from this call is written and written is unchanged.
            var allowed = (int)Math.Min(count, length - written);
            if (allowed < count && !discardExcess)
                throw new IOException(string.Format("Cannot write past {0} bytes.", length));

            written += allowed;
            return allowed;
        }
    }
}
