/*
 * Preallocates one byte array of bufferCount × bufferSize and hands out fixed-size slices of it
 * from a stack guarded by a lock on that stack. Alloc pops a slice, or returns a fresh heap array
 * of the same size with a logged warning when the stack is empty. Free pushes back whatever
 * segment it is given, including heap fallbacks, so Count can rise above bufferCount.
 */
#region Using Directives

using log4net;
using System;
using System.Collections.Generic;

#endregion

namespace Velvarel.Core.Buffer
{
    /// <summary>
    /// The buffer pool.
    /// </summary>
    public class BufferPool : IBufferAllocator
    {
        #region ctor

        public BufferPool(int bufferCount, int bufferSize)
        {
            this.bufferCount = bufferCount;
            this.bufferSize = bufferSize;

            this.data = new Byte[bufferCount * bufferSize];

            this.buffers = new Stack<ArraySegment<byte>>(bufferCount);
            for (var n = 0; n < bufferCount; ++n)
            {
                // Slice n starts at n × bufferSize. Slices are pushed in ascending order, so the
                // first Alloc returns the last one: with 3 buffers of 512 the offsets are 0, 512
                // and 1024, and the first pop yields 1024.
                this.buffers.Push(new ArraySegment<byte>(this.data, n * this.bufferSize, this.bufferSize));
            }
        }

        #endregion ctor

        #region Properties

        /// <summary>
        /// Gets the count.
        /// </summary>
        internal int Count
        {
            get
            {
                // This is the number of segments Alloc can still hand out before it falls back to
                // the heap.
                return this.buffers.Count;
            }
        }

        #endregion Properties

        #region Public Functions

        /// <summary>
        /// The alloc.
        /// </summary>
        /// <returns>
        /// The alloc.
        /// </returns>
        public ArraySegment<byte> Alloc()
        {
            ArraySegment<byte> buffer;
            lock (this.buffers)
            {
                if (this.buffers.Count == 0)
                {
                    LogManager.GetLogger("Default").Warn("BufferPool ran out of buffers, allocating from heap.");
                    // The fallback segment covers a whole new array at offset 0 and is not backed
                    // by the pooled block.
                    buffer = new ArraySegment<byte>(new Byte[this.bufferSize]);
                }
                else
                {
                    buffer = this.buffers.Pop();
                }
            }

            return buffer;
        }

        /// <summary>
        /// The free.
        /// </summary>
        /// <param name="buffer">
        /// The buffer.
        /// </param>
        public void Free(ArraySegment<byte> buffer)
        {
            // This takes the same lock as Alloc, so a push and a pop never interleave on the
            // stack.
            lock (this.buffers)
            {
                this.buffers.Push(buffer);
            }
        }

        #endregion Public Functions

        #region Fields

        /// <summary>
        /// The buffer size.
        /// </summary>
        private int bufferSize;

        /// <summary>
        /// The buffer count.
        /// </summary>
        private int bufferCount;

        /// <summary>
        /// The buffers.
        /// </summary>
        private Stack<ArraySegment<byte>> buffers;

        /// <summary>
        /// The data.
        /// </summary>
        private Byte[] data;

        #endregion Fields
    }
}
