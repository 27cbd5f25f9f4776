namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Enumeration of the transfer directions
    /// </summary>
    public enum FileTransferDirection
    {
        /// <summary>
        /// The file is being uploaded
        /// </summary>
        Uploading = 0x01,
        /// <summary>
        /// The file is being downloaded
        /// </summary>
        Downloading = 0x02,
        /// <summary>
        /// The aliases share values 1 and 2; no member has value 0, the default of a new field.
        /// </summary>
        ToCloud = Uploading,
        FromCloud = Downloading
    }
}
