namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Enumeration to track a single fragment upload
    /// </summary>
    public enum UploadTargetResult
    {
        /// <summary>
        /// Indicates the request has not been started
        /// </summary>
        NotStarted = 0,
        /// <summary>
        /// Indicates the request produced a new file version on the server
        /// </summary>
        Successful,
        /// <summary>
        /// Indicates the request received a 409 conflict result
        /// </summary>
        AlreadyUploaded,
        /// <summary>
        /// Indicates the request did not complete in its entirety
        /// </summary>
        Canceled,
        /// <summary>
        /// Indicates the request failed due to a kind of restful exception
        /// </summary>
        RestfulException,
        /// <summary>
        /// Indicates the request threw some kind of general exception
        /// </summary>
        GeneralException
    }
}
