using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Velvarel.Core.Http
{
	/// <summary>
	/// The request line, headers and body of an HTTP request received on a socket.
	/// </summary>
	public sealed class HttpRequest
	{
		public HttpRequest(Socket socket, HttpContext context)
		{
			Socket = socket;
			// Read once here, since Socket.RemoteEndPoint throws after the socket is disposed.
			RemoteEndPoint = socket.RemoteEndPoint;
			Headers = new WebHeaderCollection();
			RequestStream = new HttpRequestStream(socket, this, context);
		}

		public Socket Socket { get; private set; }

		public EndPoint RemoteEndPoint { get; private set; }

		/// <summary>
		/// Method, Resource and ProtocolVersion stay null until SetRequestLine succeeds.
		/// </summary>
		public string Method { get; private set; }

		/// <summary>The request target of the request line, e.g. "/Fragment/name".</summary>
		public string Resource { get; private set; }

		public string ProtocolVersion { get; private set; }

		public WebHeaderCollection Headers { get; private set; }

		/// <summary>The Content-Length header; zero when there is none.</summary>
		public long ContentLength
		{
			get
			{
				long length;
				// A missing or unparsable header gives 0. A negative value is returned as it is.
				return long.TryParse(Headers["Content-Length"], out length) ? length : 0;
			}
		}

		/// <summary>The request body.</summary>
		public Stream InputStream
		{
			get { return RequestStream; }
		}

		internal HttpRequestStream RequestStream { get; private set; }

		// Parses "METHOD resource HTTP/x.y".
		internal void SetRequestLine(string line)
		{
			// The split is on single spaces. "GET  / HTTP/1.1" has a double space, gives four
			// parts and is rejected.
			var parts = line.Split(' ');
			if (parts.Length != 3 || parts[0].Length == 0 || !parts[1].StartsWith("/", StringComparison.Ordinal) ||
				!parts[2].StartsWith("HTTP/", StringComparison.Ordinal))
			{
				// Nothing is assigned before this check, so a rejected line leaves the properties
				// unchanged.
				throw new ArgumentException("Invalid request line: " + line);
			}

			Method = parts[0];
			Resource = parts[1];
			ProtocolVersion = parts[2];
		}
	}
}
