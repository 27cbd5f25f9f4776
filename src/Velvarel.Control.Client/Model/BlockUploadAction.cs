namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the action to take for a block upload.
    /// </summary>
    public enum BlockUploadAction
    {
        /// <summary>
        /// The block is to be uploaded.
        /// </summary>
        Upload = 0,
        /// <summary>
        /// The block upload is to be skipped.
        /// </summary>
        Skip,
        Rebuild,
        /// <summary>
        /// Create is an alias of Upload with value 0, so both names compare equal.
        /// </summary>
        Create = Upload
    }
}
