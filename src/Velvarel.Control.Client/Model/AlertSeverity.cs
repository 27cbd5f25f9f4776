namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the severity of alert objects.
    /// </summary>
    public enum AlertSeverity
    {
        /// <summary>
        /// Message for informational purposes.
        /// </summary>
        Info = 0,
        /// <summary>
        /// Message for representing successful operations.
        /// </summary>
        Success,
        /// <summary>
        /// Message to alert the user to a problem that may not require immediate attention but may lead to issues if not resolved.
        /// </summary>
        Warning,
        /// <summary>
        /// Message to notify the user of a problem requiring immediate attention.
        /// </summary>
        Error
    }
}
