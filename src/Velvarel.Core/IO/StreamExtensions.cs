#region Using Directives

using Velvarel.Core.Asynchronous;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

#endregion

namespace Velvarel.Core.IO
{
    /// <summary>
    /// Extension methods that return IEnumerator&lt;IAsyncResult&gt; are meant to be run by
    /// Async&lt;T&gt; through createWork, with the same Async passed as outer.
    /// </summary>
    public static class StreamExtensions
    {
        #region Fields

        /// <summary>
        /// The buffer size.
        /// </summary>
        private const int BufferSize = 16384;

        #endregion Fields

        #region Methods

        /// <summary>
        /// The copy to.
        /// </summary>
        /// <param name="destination">
        /// The destination.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public static long CopyTo(this Stream stream, Stream destination)
        {
            // Int64.MaxValue means copy until the source ends. The overload's own default limit is
            // Int32.MaxValue.
            return CopyTo(stream, destination, new ArraySegment<Byte>(new Byte[BufferSize]), Int64.MaxValue);
        }

        /// <summary>
        /// The copy to.
        /// </summary>
        /// <param name="destination">
        /// The destination.
        /// </param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "1",
            Justification = "This is a trusted entry point.")]
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0",
            Justification = "This is a trusted entry point.")]
        public static long CopyTo(this Stream stream, Stream destination, ArraySegment<Byte> buffer, Int64 maxLength = Int32.MaxValue)
        {
            var result = 0L;
            var left = maxLength;
            while (true)
            {
                // The read never exceeds the bytes still allowed. Once left reaches 0, a
                // zero-length read returns 0 and ends the loop.
                var length = Convert.ToInt32(Math.Min(buffer.Count, left));
                var count = stream.Read(buffer.Array, buffer.Offset, length);
                if (count == 0)
                {
                    break;
                }

                // count can never exceed left, so the else branch copies exactly count bytes. With
                // maxLength 10, a 16-byte buffer and a 20-byte source: read and write 10, then a
                // 0-byte read ends the loop, returning 10.
                if (count < left)
                {
                    destination.Write(buffer.Array, buffer.Offset, count);
                    left -= count;
                }
                else if (left > 0)
                {
                    destination.Write(buffer.Array, buffer.Offset, (int)left);
                    left = 0;
                }

                result += count;
            }

            return result;
        }

        /// <summary>
        /// The copy to async.
        /// </summary>
        /// <param name="outer">
        /// The outer.
        /// </param>
        /// <param name="destination">
        /// The destination.
        /// </param>
        /// <exception cref="System.ArgumentNullException">outer is null.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">destination is null.
        /// </exception>
        /// <returns>
        /// The <see cref="IEnumerator"/>.
        /// </returns>
        public static IEnumerator<IAsyncResult> CopyToAsync(this Stream stream, Async<long> outer, Stream destination)
        {
            // A new 16384-byte buffer is used for each call.
            return CopyToAsync(stream, outer, destination, new ArraySegment<Byte>(new Byte[BufferSize]));
        }

        /// <summary>
        /// The copy to async.
        /// </summary>
        /// <param name="outer">
        /// The outer.
        /// </param>
        /// <param name="destination">
        /// The destination.
        /// </param>
        /// <exception cref="System.ArgumentNullException">outer is null.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">destination is null.
        /// </exception>
        /// <returns>
        /// The <see cref="IEnumerator"/>.
        /// </returns>
        public static IEnumerator<IAsyncResult> CopyToAsync(this Stream stream, Async<long> outer, Stream destination, ArraySegment<Byte> buffer)
        {
            long count = 0;
            while (true)
            {
                // One operation is in flight at a time. Its completion resumes the work, so the
                // next Dequeue returns this same result.
                yield return stream.BeginRead(buffer.Array, buffer.Offset, buffer.Count, outer.Callback, null);

                int bytes = stream.EndRead(outer.DequeueAsyncResult());
                // A read of 0 bytes means end of stream.
                if (bytes == 0)
                {
                    break;
                }

                yield return destination.BeginWrite(buffer.Array, buffer.Offset, bytes, outer.Callback, null);

                destination.EndWrite(outer.DequeueAsyncResult());
                count += bytes;
            }

            // Return must be assigned before the enumerator ends, or Async<long> refuses to
            // complete.
            outer.Return = count;
        }

        /// <summary>
        /// The buffered copy to async.
        /// </summary>
        /// <param name="outer">
        /// The outer.
        /// </param>
        /// <param name="destination">
        /// The destination.
        /// </param>
        /// <exception cref="System.ArgumentNullException">outer is null.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">destination is null.
        /// </exception>
        /// <returns>
        /// The <see cref="IEnumerator"/>.
        /// </returns>
        public static IEnumerator<IAsyncResult> BufferedCopyToAsync(this Stream stream, Async<long> outer, Stream destination)
        {
            return BufferedCopyToAsync(stream, outer, destination, new ArraySegment<byte>(new byte[BufferSize]));
        }

        /// <summary>
        /// The buffered copy to async.
        /// </summary>
        /// <param name="outer">
        /// The outer.
        /// </param>
        /// <param name="destination">
        /// The destination.
        /// </param>
        /// <exception cref="System.ArgumentNullException">outer is null.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">destination is null.
        /// </exception>
        /// <returns>
        /// The <see cref="IEnumerator"/>.
        /// </returns>
        public static IEnumerator<IAsyncResult> BufferedCopyToAsync(this Stream stream, Async<long> outer, Stream destination, ArraySegment<byte> buffer)
        {
            long count = 0;
            while (true)
            {
                // The nested Async<int> keeps reading until the buffer is full or the stream ends.
                // Its completion goes to outer through outer.Callback.
                yield return Async<int>.BeginExecute(x => stream.ReadAllAsync(x, buffer.Array, buffer.Offset, buffer.Count), outer.Callback);

                int bytes = Async<int>.EndExecute(outer.DequeueAsyncResult());
                if (bytes == 0)
                {
                    break;
                }

                yield return destination.BeginWrite(buffer.Array, buffer.Offset, bytes, outer.Callback, null);

                destination.EndWrite(outer.DequeueAsyncResult());
                count += bytes;
                // A short fill means ReadAllAsync reached end of stream, so no further read is
                // issued. A 20000-byte source copies 16384 then 3616 bytes and stops, returning
                // 20000.
                if (bytes < buffer.Count)
                {
                    break;
                }
            }

            outer.Return = count;
        }

        #endregion Methods

        /// <summary>
        /// The read all async.
        /// </summary>
        /// <param name="outer">
        /// The outer.
        /// </param>
        /// <param name="stream">
        /// The stream.
        /// </param>
        /// <param name="buffer">
        /// The buffer.
        /// </param>
        /// <param name="offset">
        /// The offset.
        /// </param>
        /// <param name="count">
        /// The count.
        /// </param>
        public static IEnumerator<IAsyncResult> ReadAllAsync(this Stream stream, Async<int> outer, byte[] buffer, int offset, int count)
        {
            int totalBytesRead = 0;
            // Stops early at end of stream, so Return can be less than count. A count of 0 starts
            // no read and returns 0.
            while (totalBytesRead < count)
            {
                yield return stream.BeginRead(buffer, offset + totalBytesRead, count - totalBytesRead, outer.Callback, null);

                int bytesRead = stream.EndRead(outer.DequeueAsyncResult());
                if (bytesRead == 0)
                {
                    break;
                }

                totalBytesRead += bytesRead;
            }

            outer.Return = totalBytesRead;
        }

        /// <summary>
        /// The read all.
        /// </summary>
        /// <param name="stream">
        /// The stream.
        /// </param>
        /// <param name="buffer">
        /// The buffer.
        /// </param>
        /// <param name="offset">
        /// The offset.
        /// </param>
        /// <param name="count">
        /// The count.
        /// </param>
        /// <returns>
        /// The read all.
        /// </returns>
        public static int ReadAll(this Stream stream, byte[] buffer, int offset, int count)
        {
            int totalBytesRead = 0;
            // Same loop as ReadAllAsync, but synchronous. The result is less than count only at
            // end of stream.
            while (totalBytesRead < count)
            {
                int bytesRead = stream.Read(buffer, offset + totalBytesRead, count - totalBytesRead);
                if (bytesRead == 0)
                {
                    break;
                }

                totalBytesRead += bytesRead;
            }

            return totalBytesRead;
        }

        /// <summary>
        /// The copy to async with bounded read.
        /// </summary>
        /// <param name="outer">
        /// The outer.
        /// </param>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <param name="destination">
        /// The destination.
        /// </param>
        /// <param name="bytesToCopy">
        /// The bytes to copy.
        /// </param>
        public static IEnumerator<IAsyncResult> CopyToAsyncBoundedRead(this Stream source, Async<long> outer, Stream destination, long bytesToCopy)
        {
            return CopyToAsyncBoundedRead(source, outer, destination, bytesToCopy, new ArraySegment<byte>(new byte[BufferSize]));
        }

        /// <summary>
        /// The copy to async with bounded read.
        /// </summary>
        /// <param name="outer">
        /// The outer.
        /// </param>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <param name="destination">
        /// The destination.
        /// </param>
        /// <param name="bytesToCopy">
        /// The bytes to copy.
        /// </param>
        public static IEnumerator<IAsyncResult> CopyToAsyncBoundedRead(this Stream source, Async<long> outer, Stream destination, long bytesToCopy, ArraySegment<byte> buffer)
        {
            long runningTotal = 0;
            // A bytesToCopy of 0 or less reads nothing and returns 0. A source that ends early
            // returns the bytes actually copied.
            while (runningTotal < bytesToCopy)
            {
                // The cast is exact because the value is at most buffer.Count.
                int bytesToRead = (int)Math.Min(buffer.Count, bytesToCopy - runningTotal);

                yield return source.BeginRead(buffer.Array, buffer.Offset, bytesToRead, outer.Callback, null);

                int bytesRead = source.EndRead(outer.DequeueAsyncResult());
                if (bytesRead == 0)
                {
                    break;
                }

                yield return destination.BeginWrite(buffer.Array, buffer.Offset, bytesRead, outer.Callback, null);

                destination.EndWrite(outer.DequeueAsyncResult());
                runningTotal += bytesRead;
            }

            outer.Return = runningTotal;
        }
    }
}
