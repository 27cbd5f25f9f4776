/*
 * Wraps a stream and forwards reads, writes, seeking, timeouts, length and the Begin/End async
 * calls to it unchanged, so subclasses override only the operations they alter and reach the
 * wrapped stream through UnderlyingStream. Disposal marks this wrapper disposed and, when
 * closeStream is set, disposes the wrapped stream once.
 */
using System;
using System.IO;

namespace Velvarel.Core.IO
{
    /// <summary>
    /// A stream that passes every operation to an underlying stream, which it closes on dispose if asked to.
    /// </summary>
    public class DelegatingStream : BaseStream
    {
        private readonly Stream stream;
        private readonly bool closeStream;

        /// <summary>
        /// The flags given to BaseStream are read from the stream here, so a null stream throws a
        /// NullReferenceException before the fields are set.
        /// </summary>
        public DelegatingStream(Stream stream, bool closeStream)
            : base(stream.CanRead, stream.CanWrite, stream.CanSeek)
        {
            this.stream = stream;
            this.closeStream = closeStream;
        }

        protected Stream UnderlyingStream
        {
            get { return stream; }
        }

        /// <summary>
        /// Read live from the wrapped stream rather than from BaseStream's flags, so they ignore
        /// this wrapper's disposal: with closeStream false they can stay true after Dispose.
        /// </summary>
        public override bool CanRead
        {
            get { return stream.CanRead; }
        }

        public override bool CanWrite
        {
            get { return stream.CanWrite; }
        }

        public override bool CanSeek
        {
            get { return stream.CanSeek; }
        }

        public override bool CanTimeout
        {
            get { return stream.CanTimeout; }
        }

        public override int ReadTimeout
        {
            get { return stream.ReadTimeout; }
            set { stream.ReadTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return stream.WriteTimeout; }
            set { stream.WriteTimeout = value; }
        }

        public override long Length
        {
            get { return stream.Length; }
        }

        public override long Position
        {
            get { return stream.Position; }
            set { stream.Position = value; }
        }

        public override void Flush()
        {
            stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            // The wrapped stream's own IAsyncResult is returned, and EndRead hands it straight
            // back to that stream.
            return stream.BeginRead(buffer, offset, count, callback, state);
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return stream.EndRead(asyncResult);
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return stream.BeginWrite(buffer, offset, count, callback, state);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            stream.EndWrite(asyncResult);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            stream.SetLength(value);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The IsDisposed check, made before the base call sets it, keeps a second Dispose
                // from disposing the wrapped stream again; a finaliser call, with disposing false,
                // never touches it.
                if (disposing && closeStream && !IsDisposed)
                    stream.Dispose();
            }
            finally
            {
                // Runs even when disposing the wrapped stream throws, so this wrapper is still
                // marked disposed.
                base.Dispose(disposing);
            }
        }
    }
}
