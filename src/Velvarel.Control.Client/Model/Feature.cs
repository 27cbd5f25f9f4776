using System;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the features supported.
    /// </summary>
    [Flags]
    public enum Feature : ulong
    {
        /// <summary>
        /// No additional features.
        /// </summary>
        Default = 0x00,
        /// <summary>
        /// Version 2 features.
        /// </summary>
        V2 = 0x01
    }
}
