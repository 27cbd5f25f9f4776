using System;
using System.Net;

namespace Velvarel.Core.Http
{
	/// <summary>
	/// Thrown while processing a request to answer it with the given HTTP status.
	/// </summary>
	public class HttpException : Exception
	{
		public HttpException(HttpStatusCode statusCode, string message)
			: base(message)
		{
			StatusCode = statusCode;
		}

		/// <summary>
		/// Set only by the constructor.
		/// </summary>
		public HttpStatusCode StatusCode { get; private set; }
	}
}
