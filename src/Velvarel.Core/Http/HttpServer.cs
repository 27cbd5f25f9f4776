using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using log4net;

using Velvarel.Core.Asynchronous;

namespace Velvarel.Core.Http
{
	/// <summary>
	/// HTTP server to receive and process requests. Derive from this class and implement the
	/// ProcessRequest method.
	/// </summary>
	public abstract class HttpServer
	{
		#region Statistics

		public class Statistics
		{
			#region Constructors (1)

			public Statistics(TimeTracker processTime, TimeTracker queueTime)
			{
				ProcessTime = processTime;
				QueueTime = queueTime;
			}

			#endregion Constructors

			#region Properties (13)

			public long TotalRequests { get; set; }
			// Total number of requests sent this object's way
			public long TotalRequestsSuccessful { get; set; }
			// Total number of successful requests
			public long TotalRequestsFailed { get; set; }
			// Total number of failed requests. Not successful but otherwise not considered an error (either user error or something that's not an error)
			public long TotalRequestsBusy { get; set; }
			// Total number of requests rejected because the queue is full or draining
			public long TotalRequestsAborted { get; set; } // Total number of requests aborted due to an error condition.
			public long TotalRequestsDrained { get; set; }
			// Total number of requests drained so the remote endpoint doesn't see broken pipe errors
			public long TotalBytesDrained { get; set; }
			// Total number of bytes drained b/c the remote endpoint sent more than requested

			public TimeTracker QueueTime { get; private set; } // Time spent waiting in the queue
			public TimeTracker ProcessTime { get; private set; }
			// Time spent processing the requests (after leaving the queue)

			public int CurrentRequests { get; set; }
			// Count of requests currently waiting or processing
			public int QueuedRequests { get; set; }
			// Count of requests currently in the queue

			public int MaxConcurrentRequests { get; set; } // Maximum number of concurrently processing request
			public int MaxRequestsQueued { get; set; }
			// Maximum size of the request queue. Incoming requests are rejected if full.

			#endregion Properties
		}

		#endregion

		#region Fields (13)

		private static readonly ILog log = LogManager.GetLogger(typeof (HttpServer));

		private readonly AsyncCallback acceptCallback;
		private readonly int port;
		private readonly HashSet<HttpContext> runningRequests = new HashSet<HttpContext>();
		private readonly object requestLock = new object();
		private readonly TimeTracker processTime = new TimeTracker();
		private readonly TimeTracker queueTime = new TimeTracker();
		private readonly bool useTeredo;
		private readonly Queue<HttpContext> waitQueue = new Queue<HttpContext>();
		private const int ListenBacklog = 50;
		private TcpListener listenerV4;
		private bool started;
		private long totalAborted;
		private long totalBusy;
		private long totalDrained;
		private long totalDrainedBytes;
		private long totalFailed;
		private long totalRequests;
		private long totalSucceeded;

		#endregion Fields

		#region Constructors (1)

		/// <summary>
		/// Defaults to 100 concurrent and 100 queued requests.
		/// </summary>
		protected HttpServer(int port, bool useTeredo)
			: this(port, useTeredo, 100, 100)
		{
		}

		protected HttpServer(int port, bool useTeredo, int maxConcurrentRequests, int maxRequestsQueued)
		{
			Debug.Assert(port >= IPEndPoint.MinPort && port <= IPEndPoint.MaxPort, "Port is out of range.");
			Debug.Assert(maxConcurrentRequests > 0);
			Debug.Assert(maxRequestsQueued > 0);

			this.port = port;
			this.useTeredo = useTeredo;
			this.acceptCallback = OnAccept;
			SetMaxRequests(maxConcurrentRequests, maxRequestsQueued);
		}

		#endregion Constructors

		#region Properties (4)

		/// <summary>
		/// Local port of the listener socket, found after successfully binding the listener.
		/// This is identical to the port parameter passed to the constructor unless the port
		/// parameter was zero. A port number of zero lets the TCP stack select the local port.
		/// </summary>
		public int LocalPort { get; private set; }

		/// <summary>
		/// Gets the maximum number of requests that can run concurrently. 
		/// To change this value, use SetMaxRequests.
		/// </summary>
		public int MaxConcurrentRequests { get; private set; }

		/// <summary>
		/// Gets the maximum number of requests that can waiting for processing.
		/// To change this value, use SetMaxRequests.
		/// </summary>
		public int MaxRequestsQueued { get; private set; }

		/// <summary>
		/// Gets the current statistics for this HttpServer.
		/// </summary>
		public Statistics CurrentStatistics
		{
			get
			{
				// A new object per call, with the counts copied at the moment of reading.
				return new Statistics(processTime, queueTime)
				       	{
				       		TotalRequests = totalRequests,
				       		TotalRequestsSuccessful = totalSucceeded,
				       		TotalRequestsBusy = totalBusy,
				       		TotalRequestsFailed = totalFailed,
				       		TotalRequestsAborted = totalAborted,
				       		TotalRequestsDrained = totalDrained,
				       		TotalBytesDrained = totalDrainedBytes,
				       		CurrentRequests = runningRequests.Count,
				       		MaxConcurrentRequests = MaxConcurrentRequests,
				       		QueuedRequests = waitQueue.Count,
				       		MaxRequestsQueued = MaxRequestsQueued
				       	};
			}
		}

		#endregion Properties

		#region Methods (9)

		/// <summary>
		/// Override this method to be notified when a request is received. After receiving a
		/// request that was successfully parsed, the request's headers will be available
		/// and the body may be read from request.RequestStream. Use the response's ResponseStream.
		/// After completing the response, call context.Response.Close to close the connection.
		/// </summary>
		/// <param name="context">HTTP context for the request and response.</param>
		protected abstract void ProcessRequest(HttpContext context);

		/// <summary>
		/// Asynchronous version of ProcessRequest.
		/// When called, context.Request.Headers is parsed and available, but context.Request.RequestStream is not available.
		/// context.Request.RequestStream is only available after the parent has been transferred the flow. This can be done by a very simple call:
		///      yield return outer.End();
		///
		/// After receiving a request that was successfully parsed, the request's headers will be available
		/// and the body may be read from request.RequestStream. Use the response's ResponseStream.
		/// After completing the response, call context.Response.Close to close the connection.
		///
		/// On error, throw an exception to send. Use HttpException for custom responses, or let the code
		/// throw the exception, and return 500.
		/// </summary>
		/// <param name="context">HTTP context for the request and response.</param>
		protected abstract IEnumerator<IAsyncResult> ProcessRequestAsync(Async outer, HttpContext context);

		/// <summary>
		/// Sets the maximum number of requests allowed to be executing concurrently
		/// and the maximum number of requests allowed to be waiting in the queue. 
		/// Changes to maxConcurrentRequests will not be immediately effected if there are
		/// already requests rolling.
		/// </summary>
		/// <param name="maxConcurrentRequests">The maximum number of simultaneous requests in flight</param>
		/// <param name="maxRequestsQueued">The maximum number of requests waiting to be processed</param>
		public void SetMaxRequests(int maxConcurrentRequests, int maxRequestsQueued)
		{
			// No validation here. New limits apply at the next admission or dequeue check, so
			// requests already running are not affected.
			MaxConcurrentRequests = maxConcurrentRequests;
			MaxRequestsQueued = maxRequestsQueued;
		}

		/// <summary>
		/// Starts the server listening to connections.
		/// </summary>
		public void Start()
		{
			if (started)
			{
				throw new InvalidOperationException("Already started.");
			}

			// LocalPort starts as the requested port and is replaced by the bound one, so a port
			// of 0 reports the port the TCP stack chose.
			LocalPort = port;
			if (Socket.SupportsIPv4)
			{
				listenerV4 = new TcpListener(IPAddress.Any, LocalPort);
				listenerV4.Start(ListenBacklog);
				LocalPort = ((IPEndPoint)listenerV4.LocalEndpoint).Port;
				log.DebugFormat("[{0}] Listening on '{1}'.", LocalPort, listenerV4.LocalEndpoint);
				listenerV4.BeginAcceptSocket(acceptCallback, listenerV4);
			}
			started = true;
		}

		public void Stop(Action stopProgress = null)
		{
			if (!started)
			{
				return;
			}
			// Cleared first so accepts completing from here on close their sockets rather than
			// queue them.
			started = false;

			if (listenerV4 != null)
			{
				ServiceUtil.PerformServiceAction(unused => { listenerV4.Stop(); }, null, stopProgress, 120000);
			}

			// create list of pending requests to drain them
			var drain = new List<HttpContext>();
			// Snapshot under the lock; both running and waiting requests are drained.
			lock (requestLock)
			{
				log.InfoFormat("[{0}] Queue lengths to be drained: {1} running, {2} waiting.", LocalPort, runningRequests.Count, waitQueue.Count);
				drain.AddRange(runningRequests);
				drain.AddRange(waitQueue);
			}

			// Send "503 - Service Unavailable" response for all draining requests.
			ThreadPool.QueueUserWorkItem(unused =>
				{
					// Runs on a pool thread so the loop below can poll meanwhile. Close sends each
					// status line and reads off the remaining body.
					foreach (var context in drain)
					{
						context.Response.StatusCode = 503;
						context.Response.Close();
					}
				});

			var timeElapsed = 0;
			// Polls every 100 ms for up to 30000 ms, at most 300 rounds, reporting progress each
			// round.
			while (runningRequests.Count > 0 && timeElapsed < 30000)
			{
				if(stopProgress != null)
				{
					stopProgress();
				}
				Thread.Sleep(100);
				timeElapsed += 100;
			}
			// Reached when the wait ran the full 30000 ms. Every snapshotted context is then
			// aborted, including ones already closed, for which Abort only closes the socket
			// again.
			if (timeElapsed >= 30000)
			{
				log.InfoFormat("[{0}] Could not gracefully terminate all connections, queue lengths to be aborted: {1} running, {2} waiting.", LocalPort, runningRequests.Count, waitQueue.Count);

				// Abort from the draining queue to stop everyone in their tracks
				foreach (var context in drain)
				{
					if (stopProgress != null)
					{
						stopProgress();
					}

					AbortRequest(context);
				}
			}

			log.DebugFormat("[{0}] Stopped.", LocalPort);
		}

		private void AbortRequest(HttpContext context)
		{
			// Abort errors are logged, not thrown, so callers in cleanup paths keep going; only
			// exceptions ExceptionUtil.IsFatal reports are rethrown.
			try
			{
				context.Response.Abort();
			}
			catch (Exception e)
			{
				// don't rethrow; there's nothing we can do to resolve it
				if (ExceptionUtil.IsFatal(e))
				{
					throw;
				}
				var reqId = context != null && context.Request != null ? context.Request.Headers[HttpContext.RequestIdHeader] : null;
				log.ErrorFormat("[{0}] Exception was thrown when calling context.Response.Abort() on {1}:{2}", LocalPort, String.IsNullOrEmpty(reqId) ? "<null>" : reqId, Environment.NewLine + e);
			}
		}

		/// <summary>
		/// Adds a connected socket to the queue of requests. Called when a new connection arrives. Aborts the request 
		/// if the queue is full.
		/// </summary>
		/// <param name="socket">Socket for an accepted connection. A request message will follow shortly.</param>
		/// <returns>Returns true if the request was added and false otherwise.</returns>
		private bool AddRequestToQueue(Socket socket)
		{
			var context = new HttpContext(socket);
			Interlocked.Increment(ref totalRequests);
			lock (requestLock)
			{
				// Queue if queue has room or not currently running MaxConcurrentRequests
				if (waitQueue.Count < MaxRequestsQueued || runningRequests.Count < MaxConcurrentRequests)
				{
					// A connection is admitted if either limit has room. With the defaults of 100
					// and 100, it is refused only once 100 requests are running and 100 are
					// waiting.
					waitQueue.Enqueue(context);
					return true;
				}
			}
			// A refused connection counts as both aborted and busy.
			Interlocked.Increment(ref totalAborted);
			Interlocked.Increment(ref totalBusy);
			try
			{
				AbortRequest(context);
			}
			catch (Exception e)
			{
				// don't rethrow; there's nothing we can do to resolve it
				if (ExceptionUtil.IsFatal(e))
				{
					throw;
				}
				log.ErrorFormat("[{0}] Exception was thrown when calling context.Response.Abort():{1}", LocalPort, Environment.NewLine + e);
			}
			return false;
		}

		/// <summary>
		/// Starts at most one waiting request. It runs after every admitted connection and after
		/// every completion, so each freed slot pulls in the next queued request.
		/// </summary>
		private void DequeueAndProcessRequest()
		{
			HttpContext context;
			lock (requestLock)
			{
				// The limit check and the add to runningRequests share one lock, so concurrent
				// callers cannot start more than MaxConcurrentRequests.
				if (runningRequests.Count >= MaxConcurrentRequests || waitQueue.Count == 0)
				{
					return;
				}
				context = waitQueue.Dequeue();
				// Queue wait is measured from CreatedTime to this point, and processing time from
				// here to CompletedTime.
				context.ProcessedTime = DateTime.UtcNow;
				runningRequests.Add(context);
			}
			Async.BeginExecute(
				start => StartRequestAsync(start, context),
				HandleRequestCompletion,
				context);
		}

		private void HandleRequestCompletion(IAsyncResult aresult)
		{
			var context = aresult.AsyncState as HttpContext;
			if (context == null)
			{
				// AsyncState must be the HttpContext passed to BeginExecute in
				// DequeueAndProcessRequest.
				throw new ArgumentException();
			}
			try
			{
				Async.EndExecute(aresult);
			}
			catch (Exception e)
			{
				if (ExceptionUtil.IsFatal(e))
				{
					throw;
				}
				Interlocked.Increment(ref totalFailed);
				// Failures that escape StartRequestAsync count as failed and aborted, and the
				// connection is dropped.
				Interlocked.Increment(ref totalAborted);
				// don't rethrow, the caller of BeginExecute doesn't really care
				// reason for no rethrow is almost always because the remote PC got an error and killed the socket
				var request = context.Request;
				var reqId = request != null ? request.Headers[HttpContext.RequestIdHeader] : null;
				var remoteEndPoint = request != null ? request.RemoteEndPoint : null;
				log.ErrorFormat("[{0}] Exception was thrown during request processing of {1} from host {2}:{3}", LocalPort, 
					String.IsNullOrEmpty(reqId) ? "<null>" : reqId, 
					remoteEndPoint, Environment.NewLine + e);
				AbortRequest(context);
			}
			finally
			{
				// Runs even when the request failed, so its slot is always released and the next
				// waiting request started.
				MarkRequestCompleted(context);
			}
		}

		private void MarkRequestCompleted(HttpContext context)
		{
			lock (requestLock)
			{
				runningRequests.Remove(context);
			}

			context.CompletedTime = DateTime.UtcNow;
			var waitingTime = context.ProcessedTime - context.CreatedTime;
			var processingTime = context.CompletedTime - context.ProcessedTime;

			var request = context.Request;
			var reqId = request != null ? request.Headers[HttpContext.RequestIdHeader] : null;
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("{0} {1} {2} was queued for {3} ms and processed in {4} ms. [{5} queued, {6} active]", 
					String.IsNullOrEmpty(reqId) ? "<null>" : reqId,
					request == null ? "<null>" : request.Method, 
					request == null ? "<null>" : request.Resource, waitingTime.TotalMilliseconds,
					processingTime.TotalMilliseconds, waitQueue.Count, runningRequests.Count);
			}

			queueTime.AddTrial(waitingTime);
			processTime.AddTrial(processingTime);

			DequeueAndProcessRequest();
		}

		private void OnAccept(IAsyncResult result)
		{
			var listener = (TcpListener)result.AsyncState;
			// A missing listener or server socket means listening has stopped, so the accept is
			// not re-armed.
			if (listener == null || listener.Server == null)
			{
				log.DebugFormat("[{0}] Listening socket was stopped, exiting gracefully.", LocalPort);
				return;
			}
			Socket socket = null;
			try
			{
				socket = listener.EndAcceptSocket(result);
			}
			catch (ObjectDisposedException)
			{
				log.DebugFormat("[{0}] Listening socket was disposed, exiting gracefully.", LocalPort);
				return;
			}
			catch (SocketException se)
			{
				// A failed accept leaves socket null but still falls through, so the accept is
				// re-armed and one reset peer does not stop listening.
				if (se.SocketErrorCode == SocketError.ConnectionReset)
				{
					log.DebugFormat("[{0}] Remote connection was reset by peer.", LocalPort);
				}
				else
				{
					log.ErrorFormat("[{0}] Caught an exception while accepting a new socket:{1}", LocalPort, Environment.NewLine + se);
				}
			}

			// Stop may have run while this accept was pending; a socket accepted then is closed
			// instead of queued.
			if (!started || listener.Server == null)
			{
				// If the socket was accepted, close it.
				if (socket != null)
				{
					socket.Close();
				}
				log.DebugFormat("[{0}] TcpListener is stopping or stopped. Exiting gracefully.", LocalPort);
				return;
			}

			// The next accept is started before this connection is queued, so accepting continues
			// while it waits or runs. If that fails, the accept loop ends and the accepted socket
			// is closed.
			try
			{
				// Listen for a new connection.
				listener.BeginAcceptSocket(acceptCallback, listener);
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			catch (SocketException innerE)
			{
				log.ErrorFormat("[{0}] Caught an exception while calling BeginAcceptSocket:{1}", LocalPort, Environment.NewLine + innerE);
				if (socket != null)
				{
					socket.Close();
				}
				return;
			}

			// If the socket was accepted, insert into the request queue. If the queue is full,
			// the connection is aborted.
			if (socket == null)
			{
				return;
			}
			if (AddRequestToQueue(socket))
			{
				DequeueAndProcessRequest();
			}
		}

		private IEnumerator<IAsyncResult> StartRequestAsync(Async outer, HttpContext context)
		{
			var request = context.Request;
			Debug.Assert(request != null);

			// If the client disconnected before or while reading the header, there is no need
			// to process the request and attempt to write a response.
			if(!request.Socket.Connected)
			{
				// A client gone before the header is read is not processed; the request still
				// completes and frees its slot.
				yield break;
			}

			yield return request.RequestStream.BeginReadHeader(outer.Callback, null);
			try
			{
				request.RequestStream.EndReadHeader(outer.DequeueAsyncResult());
			}
			catch (ObjectDisposedException)
			{
				yield break;
			}
			if (String.IsNullOrEmpty(request.Method))
			{
				throw new HttpException(HttpStatusCode.BadRequest, "Invalid method in header");
			}

			var reqId = request.Headers[HttpContext.RequestIdHeader];
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("[{0}] Received request {1} {2} '{3}' from {4}. Processing.", LocalPort, String.IsNullOrEmpty(reqId) ? "<null>" : reqId,
					request.Method, request.Resource, request.RemoteEndPoint);
			}

			yield return Async.BeginExecute(
				x => ProcessRequestAsync(x, context),
				outer);

			try
			{
				Async.EndExecute(outer.DequeueAsyncResult());
				// We're done generating the response, close the connection.
				context.Response.Close();
				Interlocked.Increment(ref totalSucceeded);
			}
			catch (Exception e)
			{
				if (ExceptionUtil.IsFatal(e))
				{
					throw;
				}
				Interlocked.Increment(ref totalFailed);
				// A disposed object means the connection is already gone. It counts as failed and
				// no response is attempted.
				if (e is ObjectDisposedException)
				{
					yield break;
				}

				var httpException = e as HttpException;
				if (httpException != null)
				{
					log.InfoFormat("[{0}] HttpException was thrown during processing of {1} from host {2}, {3} '{4}'. {5}:{6}", LocalPort, String.IsNullOrEmpty(reqId) ? "<null>" : reqId,
					 context.Request.RemoteEndPoint, context.Request.Method, context.Request.Resource, httpException.StatusCode,
					 httpException.Message);
					if (log.IsDebugEnabled)
					{
						log.DebugFormat("Full exception output for request {0}: {1}", String.IsNullOrEmpty(reqId) ? "<null>" : reqId, httpException);
					}
					context.Response.StatusCode = (int)httpException.StatusCode;
					// The exception message becomes the reason phrase of the status line.
					context.Response.StatusDescription = httpException.Message;
				}
				else
				{
					var msg = string.Format("[{0}] Unexpected exception was thrown during processing of {1} from host {2}, {3} '{4}':{5}", LocalPort, String.IsNullOrEmpty(reqId) ? "<null>" : reqId,
					                        context.Request.RemoteEndPoint, context.Request.Method, context.Request.Resource,
					                        Environment.NewLine + e);
					// In these files HttpServerException is raised for closed connections and
					// timeouts on the request stream, so it is logged at debug rather than error.
					if (e is HttpServerException)
					{
						log.Debug(msg);
					}
					else
					{
						log.Error(msg);
					}
					context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
				}

				// Status 500 and above, which includes every unexpected exception, drops the
				// connection with no response. Lower codes get their status line, then the rest of
				// the request body is drained.
				if (context.Response.StatusCode >= (int)HttpStatusCode.InternalServerError)
				{
					Interlocked.Increment(ref totalAborted);
					AbortRequest(context);
				}
				else
				{
					try
					{
						// Drain the body before closing the response so the remote endpoint
						// doesn't see errors resulting from closing the socket.
						long bytesDrained = context.Response.Close();
						// totalDrained counts requests that had unread body bytes;
						// totalDrainedBytes adds up those bytes.
						if (bytesDrained > 0)
						{
							Interlocked.Increment(ref totalDrained);
						}
						Interlocked.Add(ref totalDrainedBytes, bytesDrained);
					}
					catch (Exception outerException)
					{
						if (ExceptionUtil.IsFatal(outerException))
						{
							throw;
						}
						log.ErrorFormat("[{0}] Exception was thrown while draining request {1}:{2}", LocalPort,
							String.IsNullOrEmpty(reqId) ? "<null>" : reqId, 
							Environment.NewLine + outerException);
						AbortRequest(context);
					}
				}
			}
		}

		#endregion Methods
	}
}
