namespace Velvarel.Core.Rest
{
  public enum RestfulStatus
  {
    UnknownError,

    /// <summary>The server answered with an HTTP error status; see RestfulException.StatusCode.</summary>
    HttpStatus,
    ConnectError,
    SendOrReceiveError,
    Timeout,
    Canceled,

    /// <summary>
    /// These aliases share the values of the members they name, so they compare equal.
    /// </summary>
    Failure = HttpStatus,
    ConnectionFailed = ConnectError,
    Cancelled = Canceled,
    OperationCanceled = Canceled
  }
}
