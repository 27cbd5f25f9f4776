using System;
using System.Collections.Generic;
using System.IO;

using Velvarel.Core.Asynchronous;

namespace Velvarel.Core.IO
{
    /// <summary>
    /// <see cref="DelegatingStream" /> that throttles <see cref="ThrottledStream.Read"/> and <see cref="ThrottledStream.Write"/> using the
    /// supplied <see cref="FairTokenBucket" />.
    /// </summary>
    public class ThrottledStream : DelegatingStream
    {
        /// <summary>
        /// The bucket
        /// </summary>
        private readonly FairTokenBucket bucket;

        /// <summary>
        /// Initializes a new instance of the <see cref="ThrottledStream"/> class.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="bucket">The bucket.</param>
        /// <param name="closeStream">if set to <c>true</c> [close stream].</param>
        /// <exception cref="System.ArgumentNullException">stream or bucket</exception>
        private ThrottledStream(Stream stream, FairTokenBucket bucket, bool closeStream)
            : base(stream, closeStream)
        {
            if (bucket == null)
            {
                throw new ArgumentNullException("bucket");
            }

            this.bucket = bucket;
        }

        /// <summary>
        /// Gets a potentially cached <see cref="Stream" /> for the provided <paramref name="stream" />.
        /// </summary>
        /// <param name="stream">The stream to throttle.</param>
        /// <param name="bucket">The shared token bucket that controls the stream throttling.</param>
        /// <param name="closeStream">if set to <c>true</c> then closing the created stream forces the <paramref name="stream" /> to close as well.</param>
        /// <returns>
        /// A <see cref="Stream" /> for the provided <paramref name="stream" />.
        /// </returns>
        public static Stream FromThrottle(Stream stream, FairTokenBucket bucket, bool closeStream = true)
        {
            if (bucket == null)
            {
                // With no bucket nothing is throttled. If closeStream is true the caller's stream
                // itself is returned. Otherwise it is wrapped with closeStream false, so disposing
                // the result leaves the original stream open.
                return closeStream ? stream : new DelegatingStream(stream, false);
            }

            return new ThrottledStream(stream, bucket, closeStream);
        }

        #region IAsyncResult Overrides

        /// <summary>
        /// Begins the read.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns>
        /// Async result
        /// </returns>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            // Read and Write call into these methods, so synchronous and asynchronous callers
            // share the same throttled path.
            return Async<int>.BeginExecute(
                outer =>
                {
                    return ReadAsync(outer, buffer, offset, count);
                },
                callback, state);
        }

        /// <summary>
        /// Begins the write.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns>
        /// Async result
        /// </returns>
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return Async.BeginExecute(
                outer =>
                {
                    return WriteAsync(outer, buffer, offset, count);
                },
                callback, state);
        }

        /// <summary>
        /// Ends the read.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns>
        /// actual bytes read
        /// </returns>
        public override int EndRead(IAsyncResult result)
        {
            return Async<int>.EndExecute(result);
        }

        /// <summary>
        /// Ends the write.
        /// </summary>
        /// <param name="result">The result.</param>
        public override void EndWrite(IAsyncResult result)
        {
            Async.EndExecute(result);
        }

        #endregion

        #region Stream Overrides

        /// <summary>
        /// Reads the specified buffer.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <returns>
        /// actual bytes read
        /// </returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return this.EndRead(this.BeginRead(buffer, offset, count, null, null));
        }

        /// <summary>
        /// Writes the specified buffer.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            this.EndWrite(this.BeginWrite(buffer, offset, count, null, null));
        }

        #endregion

        #region Enumerablization

        /// <summary>
        /// Reads the asynchronous.
        /// </summary>
        /// <param name="outer">The outer.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <returns>
        /// Task enumerator
        /// </returns>
        private IEnumerator<System.IAsyncResult> ReadAsync(Async<int> outer, byte[] buffer, int offset, int count)
        {
            int totalBytesRead = 0;

            // Tokens are requested once for the whole read. The bucket may grant fewer than count,
            // and this read never asks the inner stream for more than the grant. A short result is
            // allowed by the Stream.Read contract.
            yield return this.bucket.BeginConsume(count, outer.Callback, null);

            int bytesToRead = this.bucket.EndConsume(outer.DequeueAsyncResult());

            // Keeps reading until the granted amount is filled or the inner stream reports end of
            // stream. Tokens granted for bytes that were never read are not given back.
            while (bytesToRead > 0)
            {
                yield return base.BeginRead(buffer, offset + totalBytesRead, bytesToRead, outer.Callback, null);

                int bytesRead = base.EndRead(outer.DequeueAsyncResult());

                // A zero or negative result ends the loop and the total so far is returned, so a
                // read at end of stream returns 0.
                if (bytesRead <= 0)
                {
                    break;
                }

                bytesToRead -= bytesRead;
                totalBytesRead += bytesRead;
            }

            // For example, count 1000, bucket grants 400, inner reads return 300 then 100: the
            // result is 400 and the caller must read again for the rest.
            outer.Return = totalBytesRead;
        }

        /// <summary>
        /// Writes the asynchronous.
        /// </summary>
        /// <param name="outer">The outer.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <returns>
        /// Task enumerator
        /// </returns>
        private IEnumerator<System.IAsyncResult> WriteAsync(Async outer, byte[] buffer, int offset, int count)
        {
            // Unlike reads, a write must send all count bytes, so tokens are requested again for
            // what remains. For example, count 1000 with grants of 400, 400 and 200 gives three
            // inner writes.
            while (count > 0)
            {
                yield return this.bucket.BeginConsume(count, outer.Callback, null);

                int bytesToWrite = this.bucket.EndConsume(outer.DequeueAsyncResult());

                // Each inner write is limited to the granted amount. The inner Write is relied on
                // to write all of it, so the counters advance by the full grant.
                yield return base.BeginWrite(buffer, offset, bytesToWrite, outer.Callback, null);

                base.EndWrite(outer.DequeueAsyncResult());

                // The offset moves past the bytes just written so the next chunk starts at the
                // right place.
                count -= bytesToWrite;
                offset += bytesToWrite;
            }
        }

        #endregion
    }
}
