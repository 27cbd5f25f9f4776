namespace Velvarel.Core
{
    /// <summary>
    /// The operating system the process runs on.
    /// </summary>
    public enum OS
    {
        Windows,
        Linux,
        Mac,
        /// <summary>
        /// An alias with Mac's value, so both names compare equal.
        /// </summary>
        MacOSX = Mac
    }
}
