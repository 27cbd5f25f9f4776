using System;

namespace Velvarel.Core.FS
{
    /// <summary>
    /// The access others keep to an open file; values match <see cref="System.IO.FileShare"/>.
    /// </summary>
    [Flags]
    public enum FileShare
    {
        None = 0,
        Read = 1,
        Write = 2,
        /// <summary>
        /// ReadWrite is Read | Write, so these flags combine bitwise.
        /// </summary>
        ReadWrite = 3,
        Delete = 4,
        Inheritable = 16
    }
}
