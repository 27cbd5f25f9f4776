using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using Velvarel.Core.Asynchronous;
using Velvarel.Core.IO;

namespace Velvarel.Core.Http
{
	using Buffer = System.Buffer;

	/// <summary>
	/// An HTTP request stream that provides access to the HTTP request body.
	/// HTTP request headers can be obtained from the HttpRequest object.
	/// </summary>
	internal class HttpRequestStream : BaseStream
	{
		#region LineState

		private enum LineState
		{
			None,
			CR,
			LF
		}

		#endregion

		#region RequestState

		private enum RequestState
		{
			RequestLine,
			Headers,
			Body
		}

		#endregion

		#region Fields (4)

		private const int BufferSize = 16 * 1024;
		private byte[] buffer;
		private int bufferLength;
		private int bufferOffset;
		private StringBuilder currentLine;
		private HttpRequest request;
		private int remainingBodyBytes;
		private Stream stream;
		private LineState lineState = LineState.None;
		private RequestState requestState = RequestState.RequestLine;

		#endregion Fields

		#region Constructors (1)

		public HttpRequestStream(Socket socket, HttpRequest request, HttpContext context)
			: base(true, false, false)
		{
			Debug.Assert(socket != null);
			Debug.Assert(request != null);

			buffer = new byte[BufferSize];
			this.request = request;

			// The socket is not owned, so closing this stream leaves it open; HttpResponse closes
			// the socket.
			var networkStream = new NetworkStream(socket, FileAccess.Read, /* ownSocket = */ false);
			try
			{
				stream = new TimeoutStream(networkStream, HttpContext.Abort, context);
			}
			catch
			{
				// If wrapping fails, the NetworkStream is closed here because nothing else holds
				// it.
				networkStream.Close();
				throw;
			}
		}

		#endregion Constructors

		#region Properties (2)

		public override bool CanTimeout
		{
			get
			{
				return true;
			}
		}

		public override int ReadTimeout
		{
			get
			{
				return stream.ReadTimeout;
			}
			set
			{
				stream.ReadTimeout = value;
			}
		}

		#endregion Properties

		#region Methods (8)

		// Public Methods (3) 

		public override IAsyncResult BeginRead(byte[] bytes, int offset, int count,
			AsyncCallback callback, object state)
		{
			ThrowIfDisposed();

			// If read-ahead is not used.
			int remainingBuffered;
			// With no read-ahead left, the caller's array is filled straight from the socket,
			// capped at remainingBodyBytes so no bytes past the body are consumed. With 0
			// remaining the call completes at once with 0, which marks the end of the body.
			if (bufferOffset >= bufferLength)
			{
				remainingBuffered = 0;
				int bytesToRead = Math.Min(remainingBodyBytes, count);
				// Return an synchronous operation
				if (bytesToRead == 0)
				{
					return new AsyncResult<int>(0, callback, state);
				}
				try
				{
					return stream.BeginRead(bytes, offset, bytesToRead, callback, state);
				}
				catch (IOException ioException)
				{
					throw new HttpServerException(HttpServerErrorCode.ConnectionClosed, ioException);
				}
			}

			// Copy buffered data.
			remainingBuffered = Math.Min(count, bufferLength - bufferOffset);
			// Body shouldn't extend beyond the specified length.
			remainingBuffered = Math.Min(remainingBuffered, remainingBodyBytes);
			// Buffered bytes complete synchronously. remainingBodyBytes is only reduced in
			// EndRead, so each BeginRead must be paired with EndRead to keep the count right.
			Buffer.BlockCopy(buffer, bufferOffset, bytes, offset, remainingBuffered);
			bufferOffset += remainingBuffered;
			// return a synchronous operation
			return new AsyncResult<int>(remainingBuffered, callback, state);
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			if (asyncResult == null)
			{
				throw new ArgumentNullException("asyncResult");
			}

			// Results of this type were created by BeginRead above, for buffered data or the end
			// of the body; anything else came from the inner stream.
			var readResult = asyncResult as AsyncResult<int>;
			int bytesCopied;
			if (readResult != null)
			{
				readResult.EndInvoke();
				bytesCopied = readResult.Result;
			}
			else
			{
				try
				{
					bytesCopied = stream.EndRead(asyncResult);
				}
				catch (IOTimeoutException ioTimeout)
				{
					throw new HttpServerException(HttpServerErrorCode.Timeout, ioTimeout);
				}
				catch (IOException ioException)
				{
					throw new HttpServerException(HttpServerErrorCode.ConnectionClosed, ioException);
				}
			}
			// Update the number of remaining bytes for the request body.
			if (remainingBodyBytes > 0)
			{
				remainingBodyBytes -= bytesCopied;
			}
			return bytesCopied;
		}

		public override int Read(byte[] bytes, int offset, int count)
		{
			ThrowIfDisposed();

			int bytesCopied = 0;
			if (bufferOffset >= bufferLength)
			{
				int bytesToRead = Math.Min(remainingBodyBytes, count);
				if (bytesToRead > 0)
				{
					try
					{
						bytesCopied = stream.Read(bytes, offset, bytesToRead);
					}
					catch (IOException ioException)
					{
						throw new HttpServerException(HttpServerErrorCode.ConnectionClosed, ioException);
					}
				}
			}
			else
			{
				// Use read-ahead. Read from buffer.
				bytesCopied = Math.Min(count, bufferLength - bufferOffset);
				// Body shouldn't extend beyond the specified length.
				bytesCopied = Math.Min(bytesCopied, remainingBodyBytes);
				Buffer.BlockCopy(buffer, bufferOffset, bytes, offset, bytesCopied);
				bufferOffset += bytesCopied;
			}

			// Update the number of remaining bytes for the request body.
			if (remainingBodyBytes > 0)
			{
				remainingBodyBytes -= bytesCopied;
			}
			return bytesCopied;
		}

		#region Internal Methods (3)

		#region Async Method Pattern Internal (2) 

		// Reads the request line and headers.
		internal IAsyncResult BeginReadHeader(AsyncCallback callback, object state)
		{
			ThrowIfDisposed();
			return Async.BeginExecute(ReadHeaderAsync, callback, state);
		}

		internal void EndReadHeader(IAsyncResult result)
		{
			Async.EndExecute(result);
		}

		#endregion Async Method Pattern

		// Reads and discards remaining body.
		internal long SkipBody()
		{
			// If the stream is disposed, there is nothing left to read.
			if (IsDisposed || requestState != RequestState.Body || request.ContentLength == 0)
			{
				// Before the blank line that ends the headers, the body boundary is unknown, so
				// nothing is skipped.
				return 0;
			}

			long bytesCopied = 0;
			try
			{
				// Until the body is consumed, read data from the internal stream.
				int bytesRead;
				// The read-ahead buffer doubles as the discard target because the bytes are not
				// kept. The loop ends when Read returns 0, once remainingBodyBytes reaches zero or
				// the peer closes.
				while ((bytesRead = Read(buffer, 0, BufferSize)) > 0)
				{
					bytesCopied += bytesRead;
				}
			}
			catch (Exception e)
			{
				if (ExceptionUtil.IsFatal(e))
				{
					throw;
				}
				// return the number successfully read so far instead of propagating the error
			}

			return bytesCopied;
		}

		#endregion Internal Methods

		// Protected Methods (1) 

		protected override void Dispose(bool disposing)
		{
			try
			{
				// Repeated Dispose calls close the inner stream only once. The finally still lets
				// the base class mark the stream disposed if Close throws.
				if (IsDisposed)
				{
					return;
				}
				if (disposing)
				{
					stream.Close();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		// Private Methods (4) 

		private IEnumerator<IAsyncResult> ReadHeaderAsync(Async outer)
		{
			// Parse each line as it comes in.
			do
			{
				try
				{
					// Each read refills the buffer from index 0. A new read happens only after
					// ReadLine has consumed everything up to bufferLength, so no unparsed bytes
					// are overwritten.
					stream.BeginRead(buffer, 0, BufferSize, outer.Callback, null);
				}
				catch (ObjectDisposedException)
				{
					// important that we don't convert to 400 here
					// almost always this error corresponds to some shutdown process
					yield break;
				}
				catch (IOException ioException)
				{
					if (ioException.InnerException is ObjectDisposedException)
					{
						// important that we don't convert to 400 here
						// almost always this error corresponds to some shutdown process
						yield break;
					}
					throw new HttpServerException(HttpServerErrorCode.ConnectionClosed, ioException);
				}

				yield return null;

				try
				{
					bufferLength = stream.EndRead(outer.DequeueAsyncResult());
					bufferOffset = 0;
				}
				catch (ObjectDisposedException)
				{
					// important that we don't convert to 400 here
					// almost always this error corresponds to some shutdown process
					yield break;
				}
				catch (IOException ioException)
				{
					if (ioException.InnerException is ObjectDisposedException)
					{
						// important that we don't convert to 400 here
						// almost always this error corresponds to some shutdown process
						yield break;
					}
					throw new HttpServerException(HttpServerErrorCode.ConnectionClosed, ioException);
				}

				// If we read zero bytes we're done processing.
				if (bufferLength == 0)
				{
					// If the request line wasn't initialized then the connection was aborted.
					// If we're reading the body there could be an invalid ContentLength.
					if (requestState != RequestState.Body)
					{
						// A zero-length read means the peer closed before the blank line that ends
						// the headers.
						throw new HttpException(HttpStatusCode.BadRequest, "Client closed connection before completing request.");
					}
					yield break;
				}

				// Read request line then headers, then the first blank line and stop.
				for (string line; requestState == RequestState.RequestLine || requestState == RequestState.Headers; )
				{
					// ReadLine reports every byte it consumed, terminator included. After the
					// blank line, bufferOffset therefore points at the first body byte, and body
					// bytes already read stay in the buffer for Read and BeginRead.
					bufferOffset += ReadLine(out line);
					// If there wasn't a full line in the buffer, read more data.
					if (line == null)
					{
						break;
					}

					// End of headers?
					if (line == string.Empty)
					{
						if (requestState == RequestState.RequestLine)
						{
							throw new HttpException(HttpStatusCode.BadRequest, "No request line");
						}
						requestState = RequestState.Body;
						// A negative declared length, such as -1 when none was given, becomes 0,
						// so Read and BeginRead then return 0 at once.
						remainingBodyBytes = Math.Max((int)request.ContentLength, 0);
						yield break;
					}

					try
					{
						if (requestState == RequestState.RequestLine)
						{
							request.SetRequestLine(line);
							requestState = RequestState.Headers;
						}
						else
						{
							request.Headers.Add(line);
						}
					}
					catch (ArgumentException)
					{
						// A request line or header rejected by SetRequestLine or Headers.Add
						// becomes a 400 response.
						throw new HttpException(HttpStatusCode.BadRequest, "Invalid request line or header");
					}
				}
				// Repeat until there is nothing left to read or there is an error.
			}
			while (true);
		}

		private unsafe int ReadLine(out string line)
		{
			line = null;
			int bytesRead = 0;
			if (currentLine == null)
			{
				currentLine = new StringBuilder();
			}

			// Search for the end of line and add the read string to the current line.
			fixed (byte* pbuffer = buffer)
			{
				// bytesRead counts every byte consumed, CR and LF included, while lineEnd counts
				// only the bytes kept for the line. For "GET / HTTP/1.1\r\n" they end at 16 and
				// 14.
				int lineEnd = 0;
				for (int i = bufferOffset; i < bufferLength; i++)
				{
					bytesRead++;
					byte b = pbuffer[i];
					if (b == '\r')
					{
						lineState = LineState.CR;
					}
					else if (b == '\n')
					{
						lineState = LineState.LF;
						break;
					}
					else
					{
						lineEnd++;
					}
				}
				// A line with no LF yet is appended in pieces across reads. currentLine and
				// lineState carry over between calls until the LF arrives.
				currentLine.Append(Encoding.UTF8.GetString(buffer, bufferOffset, lineEnd));
			}
			// The limit applies to the accumulated line, so a header split over several reads is
			// still capped at BufferSize (16384) characters.
			if (currentLine.Length > BufferSize)
			{
				throw new HttpException(HttpStatusCode.BadRequest, "Request line or header too long");
			}

			// If end of line was reached, return the current line.
			if (lineState == LineState.LF)
			{
				lineState = LineState.None;
				line = currentLine.ToString();
				currentLine.Length = 0;
			}

			// Return the number of bytes read.
			return bytesRead;
		}

		#endregion Methods
	}
}
