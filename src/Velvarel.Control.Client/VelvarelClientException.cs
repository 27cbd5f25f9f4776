using System;

namespace Velvarel.Control.Client
{
    /// <summary>
    /// Represents an exception which occurs during a local transfer operation.
    /// </summary>
    [Serializable]
    public class VelvarelClientException : Exception
    {
        /// <summary>
        /// The reason for a failed transfer operation.
        /// </summary>
        public enum Reason
        {
            /// <summary>
            /// We don't know why this failed.
            /// </summary>
            Unknown,
            /// <summary>
            /// There was insufficient disk space in the client cache.
            /// </summary>
            InsufficientCache,
            /// <summary>
            /// A network error occured.
            /// </summary>
            NetworkError,
            /// <summary>
            /// The source file was altered during a transfer operation.
            /// </summary>
            SourceChanged,
            /// <summary>
            /// The source file could not be found.
            /// </summary>
            SourceNotFound
        }

        /// <summary>
        /// Gets the remote path.
        /// </summary>
        public string RemotePath { get; private set; }

        /// <summary>
        /// Gets the reason.
        /// </summary>
        public Reason FailureReason { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="VelvarelClientException"/> class.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <param name="innerException">The inner exception.</param>
        /// <param name="failureReason">The failure reason.</param>
        public VelvarelClientException(string remotePath, Exception innerException, Reason failureReason)
            : base(string.Format("Transfer of '{0}' failed: {1}", remotePath, failureReason), innerException)
        {
            // The base message already embeds path and reason, for example "Transfer of 'a/b'
            // failed: NetworkError"; these properties keep them available separately.
            RemotePath = remotePath;
            FailureReason = failureReason;
        }
    }
}
