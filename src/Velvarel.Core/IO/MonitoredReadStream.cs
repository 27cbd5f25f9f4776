using System;
using System.IO;

namespace Velvarel.Core.IO
{
    /// <summary>
    /// A read stream that reports the total number of bytes read so far after each read.
    /// </summary>
    public class MonitoredReadStream : DelegatingStream
    {
        /// <summary>
        /// Called with the running total, not with the size of each read.
        /// </summary>
        private readonly Action<long> bytesRead;
        private long total;

        public MonitoredReadStream(Stream stream, Action<long> bytesRead, bool ownsUnderlyingStream)
            : base(stream, ownsUnderlyingStream)
        {
            this.bytesRead = bytesRead;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Report(base.Read(buffer, offset, count));
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return Report(base.EndRead(asyncResult));
        }

        private int Report(int count)
        {
            // A zero-byte end-of-stream read still reports, with the total unchanged. Writes are
            // never counted.
            total += count;
            bytesRead(total);
            return count;
        }
    }
}
