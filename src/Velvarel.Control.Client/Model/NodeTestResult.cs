namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the type of result for a given test.
    /// </summary>
    public enum NodeTestResult
    {
        /// <summary>
        /// Unused
        /// </summary>
        Invalid = 0,
        /// <summary>
        /// Node appears to be not behind a nat
        /// </summary>
        Successful = 1,
        /// <summary>
        /// Due to network or firewall issues
        /// </summary>
        Failed = 2,
        /// <summary>
        /// Explicit endpoint is not set
        /// </summary>
        IPEndPointNotSet = 3,
        /// <summary>
        /// Cloud control could not be asked
        /// </summary>
        ServiceFailed = 4,
        /// <summary>
        /// Open and Working are aliases of Successful, value 1. The wire carries these values as
        /// 16-bit integers.
        /// </summary>
        Open = Successful,
        Working = Successful
    }
}
