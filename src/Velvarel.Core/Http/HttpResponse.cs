using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Velvarel.Core.IO;

namespace Velvarel.Core.Http
{
	/// <summary>
	/// The response to an HTTP request. The status line and headers are sent with the first write to
	/// OutputStream, or on Close. Each connection carries one request: Close ends the connection.
	/// </summary>
	public sealed class HttpResponse
	{
		private readonly Socket socket;
		private readonly HttpContext context;
		private readonly object sendLock = new object();
		private ResponseStream outputStream;
		private bool headersSent;
		private int closed;

		public HttpResponse(Socket socket, HttpContext context)
		{
			this.socket = socket;
			this.context = context;
			StatusCode = (int)HttpStatusCode.OK;
			ContentLength = -1;
			Headers = new WebHeaderCollection();
		}

		public int StatusCode { get; set; }

		/// <summary>The reason phrase of the status line; the status code's name when not set.</summary>
		public string StatusDescription { get; set; }

		/// <summary>The length of the body; -1 when unknown, then the body ends with the connection.</summary>
		public long ContentLength { get; set; }

		public WebHeaderCollection Headers { get; private set; }

		public Stream OutputStream
		{
			get
			{
				lock (sendLock)
				{
					return outputStream ?? (outputStream = new ResponseStream(this, new NetworkStream(socket, FileAccess.Write, false)));
				}
			}
		}

		/// <summary>
		/// Sends the headers if not yet sent, reads and discards what is left of the request body and closes
		/// the connection.
		/// </summary>
		/// <returns>the number of request body bytes discarded</returns>
		public long Close()
		{
			// Close can be called from the request's own flow and from Stop's drain thread. The
			// exchange lets only the first call send and drain; later calls return 0.
			if (Interlocked.Exchange(ref closed, 1) != 0)
			{
				return 0;
			}

			try
			{
				// Headers go out before the rest of the request body is read and discarded.
				SendHeaders();
				return context.Request.RequestStream.SkipBody();
			}
			finally
			{
				try
				{
					socket.Shutdown(SocketShutdown.Both);
				}
				catch (SocketException)
				{
					// the remote end is gone already
				}
				catch (ObjectDisposedException)
				{
				}
				socket.Close();
			}
		}

		/// <summary>Drops the connection without a response.</summary>
		public void Abort()
		{
			Interlocked.Exchange(ref closed, 1);
			socket.Close();
		}

		private void SendHeaders()
		{
			lock (sendLock)
			{
				if (headersSent)
				{
					return;
				}
				headersSent = true;

				// The length is sent when known, or as 0 when no body stream was ever opened.
				// Otherwise it is omitted and the body ends when the connection closes.
				if (ContentLength >= 0 || outputStream == null)
				{
					Headers["Content-Length"] = Math.Max(ContentLength, 0).ToString();
				}
				Headers["Connection"] = "close";
				// WebHeaderCollection.ToString ends each header with CRLF and adds the blank line
				// that ends the header block. Without a description, 404 gives the reason phrase
				// "NotFound".
				var header = string.Format("HTTP/1.1 {0} {1}\r\n{2}", StatusCode,
					StatusDescription ?? ((HttpStatusCode)StatusCode).ToString(), Headers);
				var bytes = Encoding.UTF8.GetBytes(header);
				socket.Send(bytes);
			}
		}

		// Sends the headers before the first byte of the body; closing it leaves the connection open.
		private sealed class ResponseStream : BaseStream
		{
			private readonly HttpResponse response;
			private readonly NetworkStream stream;

			public ResponseStream(HttpResponse response, NetworkStream stream)
				: base(false, true, false)
			{
				this.response = response;
				this.stream = stream;
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				response.SendHeaders();
				stream.Write(buffer, offset, count);
			}

			public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
			{
				response.SendHeaders();
				return stream.BeginWrite(buffer, offset, count, callback, state);
			}

			public override void EndWrite(IAsyncResult asyncResult)
			{
				stream.EndWrite(asyncResult);
			}

			public override void Flush()
			{
				response.SendHeaders();
			}

			protected override void Dispose(bool disposing)
			{
				try
				{
					// After Close or Abort, disposing the body stream sends nothing.
					if (disposing && response.closed == 0)
					{
						response.SendHeaders();
					}
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
		}
	}
}
