namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the various session error types.
    /// </summary>
    public enum SessionErrorType
    {
        /// <summary>
        /// The email address provided is not a valid email format
        /// </summary>
        UserNameMissingError = 0,
        /// <summary>
        /// The password is empty or null
        /// </summary>
        PasswordMissingError,
        /// <summary>
        /// The user name and password does not match any record
        /// </summary>
        UserNamePasswordError,
        /// <summary>
        /// When authenticating, the user or organization account must be activated if it wasn't already
        /// </summary>
        AccoutInactiveError,
        /// <summary>
        /// When authenticating, the client needs to ensure it's able to talk to the Cloud Control
        /// </summary>
        ClientVersionError
    }
}
