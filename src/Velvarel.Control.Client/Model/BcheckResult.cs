namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the bcheck test result.
    /// </summary>
    public enum BcheckResult : byte
    {
        /// <summary>
        /// The undefined result.
        /// </summary>
        Undefined = 1,
        /// <summary>
        /// The success result.
        /// </summary>
        Success = 2,
        /// <summary>
        /// The failure result.
        /// </summary>
        Failure = 3,
        /// <summary>
        /// No Target Endpoint is available
        /// </summary>
        NoTargetEndpoint = 4,
        /// <summary>
        /// The computed fragment hashes do not match
        /// </summary>
        InvalidFragmentHash = 5,
        /// <summary>
        /// There was a rest exception on a get fragment operation
        /// </summary>
        GetRestfulException = 6,
        /// <summary>
        /// There was a rest exception on a put fragment operation
        /// </summary>
        PutRestfulException = 7,
        /// <summary>
        /// There was a general exception on a get fragment (Non rest)
        /// </summary>
        GetGeneralException = 8,
        /// <summary>
        /// There was a general exception on a put fragment (Non rest)
        /// </summary>
        PutGeneralException = 9,
    }
}
