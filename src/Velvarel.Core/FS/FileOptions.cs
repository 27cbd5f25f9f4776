using System;

namespace Velvarel.Core.FS
{
    /// <summary>
    /// Options of an opened file; values match <see cref="System.IO.FileOptions"/>.
    /// </summary>
    [Flags]
    public enum FileOptions
    {
        None = 0,
        /// <summary>
        /// Same bit as System.IO.FileOptions.DeleteOnClose, so a cast keeps the value.
        /// </summary>
        DeleteOnClose = 0x04000000
    }
}
