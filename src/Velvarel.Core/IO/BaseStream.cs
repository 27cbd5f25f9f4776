/*
 * Gives derived streams read, write and seek flags fixed in the constructor, each reporting false
 * once Dispose has run, and a default for every abstract Stream member: Flush does nothing and the
 * rest throw NotSupportedException. Subclasses override only what they support and call
 * ThrowIfDisposed where they need the disposed check.
 */
using System;
using System.IO;

namespace Velvarel.Core.IO
{
    /// <summary>
    /// A stream with fixed capabilities that tracks its disposal; what it does not support throws <see cref="NotSupportedException"/>.
    /// </summary>
    public abstract class BaseStream : Stream
    {
        private readonly bool canRead;
        private readonly bool canWrite;
        private readonly bool canSeek;

        protected BaseStream(bool canRead, bool canWrite, bool canSeek)
        {
            this.canRead = canRead;
            this.canWrite = canWrite;
            this.canSeek = canSeek;
        }

        public override bool CanRead
        {
            get { return canRead && !IsDisposed; }
        }

        public override bool CanWrite
        {
            get { return canWrite && !IsDisposed; }
        }

        public override bool CanSeek
        {
            get { return canSeek && !IsDisposed; }
        }

        /// <summary>
        /// Throws even when canSeek is true, so a seekable subclass must override Length and
        /// Position as well as Seek.
        /// </summary>
        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets whether the stream has been disposed.
        /// </summary>
        protected bool IsDisposed { get; private set; }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected void ThrowIfDisposed()
        {
            // The message carries the runtime type's name, so it names the subclass that was
            // disposed.
            if (IsDisposed)
                throw new ObjectDisposedException(GetType().Name);
        }

        protected override void Dispose(bool disposing)
        {
            // Set before the base call and never cleared, so a repeated Close or Dispose leaves it
            // true.
            IsDisposed = true;
            base.Dispose(disposing);
        }
    }
}
