using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using Velvarel.Core.Asynchronous;

namespace Velvarel.Core.IO
{
    /// <summary>
    /// A stream that writes data through a hash algorithm
    /// </summary>
    public class HashStream : BaseStream
    {
        /// <summary>
        /// Delegates, so that hashing can be started with BeginInvoke and waited for like any other
        /// asynchronous step.
        /// </summary>
        delegate void TransformDelegate(byte[] buffer, int offset, int count);
        delegate byte[] TransformFinalDelegate(byte[] buffer, int offset, int count);
        private readonly Stream stream;
        private readonly HashAlgorithm transform;
        private readonly CryptoStreamMode mode;
        /// <summary>
        /// Receives TransformBlock's output, which is never read; its length also caps how many
        /// bytes go to the transform per call.
        /// </summary>
        private readonly byte[] workBuffer;
        /// <summary>
        /// Set once TransformFinalBlock has run, so the hash is finished only once, whether by end
        /// of stream or by Dispose.
        /// </summary>
        private bool isFinalized;
        private TransformDelegate transformDelegate;
        private TransformFinalDelegate transformFinalDelegate;

        /// <summary>
        /// Constructs a new <see cref="HashStream"/>
        /// </summary>
        /// <param name="stream">The wrapped stream</param>
        /// <param name="transform">The hash transform</param>
        /// <param name="mode">The operating mode of the stream</param>
        /// <param name="workBuffer">The work buffer.  This buffer can be no smaller than 64 bytes when reading or even 1 byte when writing.</param>
        public HashStream(Stream stream, HashAlgorithm transform, CryptoStreamMode mode, byte[] workBuffer)
            : base(mode == CryptoStreamMode.Read, mode == CryptoStreamMode.Write, false)
        {
            // Only transforms that accept any number of whole bytes in one call are allowed,
            // because the data is hashed in pieces of arbitrary size.
            if ((!transform.CanTransformMultipleBlocks || transform.InputBlockSize != 1 || transform.OutputBlockSize != 1))
                throw new ArgumentException(string.Format("Hash transform {0} is not supported", transform), "transform");

            // The wrapped stream must support the direction this stream hashes; any other mode
            // value is rejected.
            switch (mode)
            {
                case CryptoStreamMode.Read:
                    if (!stream.CanRead)
                        throw new ArgumentException("Stream is not readable", "stream");
                    break;

                case CryptoStreamMode.Write:
                    if (!stream.CanWrite)
                        throw new ArgumentException("Stream is not writable", "stream");
                    break;

                default:
                    throw new ArgumentException("Unknown mode", "mode");
            }

            this.stream = stream;
            this.transform = transform;
            this.mode = mode;
            this.workBuffer = workBuffer;
            this.isFinalized = false;
            transformDelegate = TransformBuffer;
            transformFinalDelegate = this.transform.TransformFinalBlock;
        }

        /// <summary>
        /// Constructs a new <see cref="HashStream"/>
        /// </summary>
        /// <param name="stream">The wrapped stream</param>
        /// <param name="transform">The hash transform</param>
        /// <param name="mode">The operating mode of the stream</param>
        /// <param name="bufferSize">The size of the work buffer</param>
        public HashStream(Stream stream, HashAlgorithm transform, CryptoStreamMode mode, int bufferSize = 4096)
            : this(stream, transform, mode, new byte[bufferSize])
        {
        }
        
        /// <summary>
        /// It is a no-op.  Do not use it.
        /// </summary>
        public override void Flush()
        {
            // Data is hashed and passed on within each call, so there is nothing to flush; it only
            // checks for disposal.
            ThrowIfDisposed();
        }

        /// <summary>
        /// Asynchronously writes the specified number of bytes from the buffer parameter into the underlying data storage.
        /// </summary>
        /// <param name="buffer">The buffer containing data to be written.</param>
        /// <param name="offset">The zero-based byte index in buffer from which data is written.</param>
        /// <param name="count">The number of bytes to write to the buffer.</param>
        /// <param name="callback">The delegate called when the write operation is complete.</param>
        /// <param name="state">Arbitrary state.</param>
        /// <returns>An <see cref="IAsyncResult" />reference that represents the asynchronous write, which could still be pending.</returns>
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            ThrowIfDisposed();

            if (mode != CryptoStreamMode.Write)
                throw new NotSupportedException("Stream is not writeable");

            // Each write is hashed before it is sent on, and the two steps run one after the
            // other.
            return Async.BeginExecute(ae => TransformAndWriteAsync(ae, buffer, offset, count), callback, state);
        }

        /// <summary>
        /// Ends an asynchronous write.
        /// </summary>
        /// <param name="asyncResult">The <see cref="IAsyncResult" /> that represents the asynchronous call.</param>
        public override void EndWrite(IAsyncResult asyncResult)
        {
            Async.EndExecute(asyncResult);
        }

        /// <summary>
        /// Writes bytes.
        /// </summary>
        /// <param name="buffer">The bytes to write to the stream.</param>
        /// <param name="offset">The offset of for the bytes to write in the <see cref="Stream.Write" /> call.</param>
        /// <param name="count">The number of bytes to write in the <see cref="Stream.Write" /> call.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            ThrowIfDisposed();

            if (mode != CryptoStreamMode.Write)
                throw new NotSupportedException("Stream is not writeable");

            // The bytes are hashed before they go downstream. The hash output goes to workBuffer,
            // so the caller's bytes reach the wrapped stream unchanged.
            TransformBuffer(buffer, offset, count);
 
            stream.Write(buffer, offset, count);
        }

        private IEnumerator<IAsyncResult> TransformAndWriteAsync(Async outer, byte[] buffer, int offset, int count)
        {
            // The hashing step finishes before the write is started, so the hash always covers the
            // data in the order it was written.
            yield return transformDelegate.BeginInvoke(buffer, offset, count, outer.Callback, null);
            transformDelegate.EndInvoke(outer.DequeueAsyncResult());

            yield return stream.BeginWrite(buffer, offset, count, outer.Callback, null);
            stream.EndWrite(outer.DequeueAsyncResult());
        }

        /// <summary>
        /// Begins an asynchronous read of bytes.
        /// </summary>
        /// <param name="buffer">The buffer to read into.</param>
        /// <param name="offset">The offset in buffer at which to begin storing the data read from the current stream.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <param name="callback">The delegate called when the read operation is complete.</param>
        /// <param name="state">Arbitrary state.</param>
        /// <returns>An <see cref="IAsyncResult" />reference that represents the asynchronous read, which could still be pending.</returns>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            ThrowIfDisposed();

            if (mode != CryptoStreamMode.Read)
                throw new NotSupportedException("Stream is not readable");

            return Async<int>.BeginExecute(ae => ReadAndTransformAsync(ae, buffer, offset, count), callback, state);
        }

        /// <summary>
        /// Ends an asynchronous read.
        /// </summary>
        /// <param name="asyncResult">The <see cref="IAsyncResult" /> that represents the asynchronous call.</param>
        /// <returns>
        /// The number of bytes read or zero if the end of the stream has been reached.
        /// </returns>
        public override int EndRead(IAsyncResult asyncResult)
        {
            return Async<int>.EndExecute(asyncResult);
        }

        /// <summary>
        /// <para>Reads a sequence of bytes from the stream and advances the position within the stream by the
        /// number of bytes read.</para>
        /// <para>A client should inspect the return value to determine whether the number of bytes returned is
        /// less than the number of bytes requested. If less than the number requested are returned, it may
        /// consider then subsequent calls to Read to be invalid.</para>
        /// </summary>
        /// <param name="buffer">The array to fill. When the method returns, the buffer contains the specified byte
        /// array with the values between offset and (offset + count - 1) replaced by the bytes read from
        /// the current source.</param>
        /// <param name="offset">The byte offset in array at which the read data should be placed.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <returns>The number of bytes read or zero if the end of the stream has been reached.</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            ThrowIfDisposed();

            if (mode != CryptoStreamMode.Read)
                throw new NotSupportedException("Stream is not readable");

            // Only the bytes actually read are hashed. The first zero-byte read is end of stream
            // and finishes the hash, so the hash value is ready once Read has returned 0.
            int bytesRead = stream.Read(buffer, offset, count);
            if (bytesRead > 0)
                TransformBuffer(buffer, offset, bytesRead);
            else if (bytesRead == 0 && !isFinalized)
            {
                // A zero-length final block adds no data; the buffer is given only because an
                // array is required.
                transform.TransformFinalBlock(buffer, offset, 0);
                isFinalized = true;
            }

            return bytesRead;
        }

        private IEnumerator<IAsyncResult> ReadAndTransformAsync(Async<int> outer, byte[] buffer, int offset, int count)
        {
            // Mirrors Read: first the read, then hashing of what arrived, or finishing the hash at
            // end of stream.
            yield return stream.BeginRead(buffer, offset, count, outer.Callback, null);
            int bytesRead = stream.EndRead(outer.DequeueAsyncResult());

            if (bytesRead > 0)
            {
                yield return transformDelegate.BeginInvoke(buffer, offset, bytesRead, outer.Callback, null);
                transformDelegate.EndInvoke(outer.DequeueAsyncResult());
            }
            else if (bytesRead == 0 && !isFinalized)
            {
                // Finishing the hash also runs through a delegate, so it is waited for like the
                // other steps.
                yield return transformFinalDelegate.BeginInvoke(buffer, offset, 0, outer.Callback, null);
                transformFinalDelegate.EndInvoke(outer.DequeueAsyncResult());
                isFinalized = true;
            }

            // Zero means end of stream, as with Read.
            outer.Return = bytesRead;
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="BaseStream" /> and optionally
        /// releases the managed resources
        /// </summary>
        /// <param name="disposing">
        /// Whether to release both unmanaged and disposable managed resources or only
        /// unmanaged resources when overridden in a derived class
        /// </param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // A second Dispose does nothing, so the hash is never finished twice.
                if (IsDisposed)
                    return;

                // Finishing here is what completes the hash in write mode. The wrapped stream is
                // left open, and workBuffer is passed only as an array for the zero-length block.
                if (disposing && !isFinalized)
                {
                    transform.TransformFinalBlock(workBuffer, 0, 0);
                    isFinalized = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void TransformBuffer(byte[] buffer, int offset, int count)
        {
            // Feeds the data in pieces no longer than workBuffer, because the output is written
            // there. For example, 10000 bytes with a 4096-byte buffer go in as 4096, 4096, then
            // 1808.
            while (count > workBuffer.Length)
            {
                // A hash returns as many bytes as it took in; any other count means the block was
                // not consumed.
                if (transform.TransformBlock(buffer, offset, workBuffer.Length, workBuffer, 0) != workBuffer.Length)
                    throw new CryptographicUnexpectedOperationException(string.Format("Failed to transform {0} bytes", workBuffer.Length));

                offset += workBuffer.Length;
                count -= workBuffer.Length;
            }

            // The remainder, at most workBuffer.Length bytes; when count is zero, no call is made.
            if (count > 0 && transform.TransformBlock(buffer, offset, count, workBuffer, 0) != count)
                throw new CryptographicUnexpectedOperationException(string.Format("Failed to transform {0} bytes", count));
        }
    }
}
