#region Using Directives

using System;

#endregion

namespace Velvarel.Core.Buffer
{
    /// <summary>
    /// The heap allocator.
    /// </summary>
    public class HeapAllocator : IBufferAllocator
    {
        #region ctor

        public HeapAllocator(int bufferSize)
        {
            this.bufferSize = bufferSize;
        }

        /// <summary>
        /// The buffer size.
        /// </summary>
        private int bufferSize;

        #endregion ctor

        #region Public Functions

        /// <summary>
        /// The alloc.
        /// </summary>
        /// <returns>
        /// The alloc.
        /// </returns>
        public ArraySegment<byte> Alloc()
        {
            // Every call returns a new zeroed array. Free does nothing and leaves the array to the
            // garbage collector.
            return new ArraySegment<byte>(new byte[this.bufferSize]);
        }

        /// <summary>
        /// The free.
        /// </summary>
        /// <param name="buffer">
        /// The buffer.
        /// </param>
        public void Free(ArraySegment<byte> buffer)
        {
        }

        #endregion Public Functions
    }
}
