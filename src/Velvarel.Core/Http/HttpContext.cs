using System;
using System.Net.Sockets;

namespace Velvarel.Core.Http
{
	/// <summary>
	/// Holds the request and response of a single HTTP connection.
	/// </summary>
	public sealed class HttpContext
	{
		public const string RequestIdHeader = "velvarel-reqid";

		public HttpContext(Socket socket)
		{
			Response = new HttpResponse(socket, this);
			Request = new HttpRequest(socket, this);
			// Stamped in UTC, after both the response and request objects exist.
			CreatedTime = DateTime.UtcNow;
		}

		public DateTime CreatedTime { get; private set; }

		public DateTime ProcessedTime { get; set; }

		public DateTime CompletedTime { get; set; }

		public HttpRequest Request { get; private set; }

		public HttpResponse Response { get; private set; }

		// Aborts the response when the stream operation timed out.
		internal static void Abort(object state, bool timedOut)
		{
			if (timedOut)
			{
				// The registered state must be an HttpContext; any other object throws
				// InvalidCastException here.
				var context = (HttpContext)state;
				context.Response.Abort();
			}
		}
	}
}
