namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents fragment errors in sent to tasks
    /// </summary>
    public enum StorageErrorCode
    {
        /// <summary>
        /// busy
        /// </summary>
        OutOfResources = 420,
        /// <summary>
        /// For backward compatibility use http error 500
        /// </summary>
        PutFragmentFailed = 421,
    }
}
