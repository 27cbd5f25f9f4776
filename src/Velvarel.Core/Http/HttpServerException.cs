using System;

namespace Velvarel.Core.Http
{
	/// <summary>
	/// A connection level failure while reading a request; no response can be sent.
	/// </summary>
	public class HttpServerException : Exception
	{
		/// <summary>
		/// The message names the error code; the underlying failure is kept as the inner exception.
		/// </summary>
		public HttpServerException(HttpServerErrorCode errorCode, Exception innerException)
			: base(string.Format("HTTP server error: {0}.", errorCode), innerException)
		{
			ErrorCode = errorCode;
		}

		public HttpServerErrorCode ErrorCode { get; private set; }
	}
}
