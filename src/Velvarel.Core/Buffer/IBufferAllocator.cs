#region Using Directives

using System;

#endregion

namespace Velvarel.Core.Buffer
{
    /// <summary>
    /// Hands out byte buffers and takes them back.
    /// </summary>
    public interface IBufferAllocator
    {
        ArraySegment<byte> Alloc();

        /// <summary>
        /// Takes back a segment that Alloc handed out.
        /// </summary>
        void Free(ArraySegment<byte> buffer);
    }
}
