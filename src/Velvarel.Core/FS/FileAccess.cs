using System;

namespace Velvarel.Core.FS
{
    /// <summary>
    /// The access asked for a file; values match <see cref="System.IO.FileAccess"/>.
    /// </summary>
    [Flags]
    public enum FileAccess
    {
        Read = 1,
        Write = 2,
        /// <summary>
        /// ReadWrite is the bitwise OR of Read and Write, so it passes a test for either flag.
        /// </summary>
        ReadWrite = 3
    }
}
