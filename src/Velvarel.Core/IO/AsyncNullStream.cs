/*
 * Acts as a sink and an always-empty source: reads report end of stream and writes drop their
 * data, through both the synchronous and the Begin/End methods.
 */
using System;
using Velvarel.Core.Asynchronous;

namespace Velvarel.Core.IO
{
    /// <summary>
    /// A stream that reads nothing and discards what is written, completing its async operations synchronously.
    /// </summary>
    public class AsyncNullStream : BaseStream
    {
        /// <summary>
        /// Readable and writable but not seekable, so Length, Position and Seek throw
        /// NotSupportedException from BaseStream.
        /// </summary>
        public AsyncNullStream()
            : base(true, true, false)
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            // The result is zero bytes, the Stream signal for end of data, which EndRead hands
            // back.
            return new AsyncResult<int>(0, callback, state);
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return AsyncResult<int>.EndInvoke(asyncResult);
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            var result = new AsyncResult(callback, state);
            result.SetComplete(null, true);
            return result;
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            AsyncResult.EndInvoke(asyncResult);
        }
    }
}
