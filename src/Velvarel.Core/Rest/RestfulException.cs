/*
 * Carries a RestfulStatus with a failure. The second constructor records an HTTP error answer,
 * setting HttpStatus plus the status code and request id. The first leaves RequestId null.
 */
using System;
using System.Net;

namespace Velvarel.Core.Rest
{
  public class RestfulException : Exception
  {
    public RestfulException(string message, Exception innerException, RestfulStatus status)
      : base(message, innerException)
    {
      Status = status;
    }

    public RestfulException(string message, Exception innerException, HttpStatusCode statusCode, string requestId)
      : base(message, innerException)
    {
      Status = RestfulStatus.HttpStatus;
      StatusCode = statusCode;
      RequestId = requestId;
    }

    public RestfulStatus Status { get; private set; }

    /// <summary>The HTTP status the server answered with; 0 unless Status is HttpStatus.</summary>
    public HttpStatusCode StatusCode { get; private set; }

    public string RequestId { get; private set; }
  }
}
