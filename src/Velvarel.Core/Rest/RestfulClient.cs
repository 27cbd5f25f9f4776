/*
 * Sends REST calls through HttpWebRequest in an iterator-driven asynchronous pipeline. The public
 * Begin/End pairs hand their arguments to ProcessRequestAsync, which builds each request with
 * CreateRequest, sends a serialized or raw body through WriteBody, and waits for the response. It
 * then either deserializes the response with ReadBody or hands back a live ContentStream. Every
 * in-flight request is registered in a shared dictionary keyed by the caller's state object, so
 * Cancel and CancelAll can abort it, and timers around the request-stream and response waits abort
 * it when they run too long. Login runs lazily through delegates set by a subclass, uses a cookie
 * kept in one CookieContainer, and is retried at most once after an unauthorized reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.IO;
using Velvarel.Core.Json;
using Velvarel.Core.Serialization;
using Velvarel.Core.Threading;
using IOTimeoutException = Velvarel.Core.IO.IOTimeoutException;

namespace Velvarel.Core.Rest
{
  public abstract class RestfulClient : IRestfulClient
  {
    /// <summary>
    /// A keep-alive failure is retried while the counter is below this, so one request gets at most
    /// four attempts.
    /// </summary>
    private const int MaxKeepAliveFailureRetryCount = 3;
    /// <summary>
    /// After an unauthorized reply with no valid login cookie, the client logs in again at most
    /// this many times before the error is thrown.
    /// </summary>
    private const int MaxLoginRetryCount = 1;

    /// <summary>
    /// Maps each caller's state object, or the request itself when no state was given, to its live
    /// HttpWebRequest. The dictionary is also its own lock. An entry that is still present when an
    /// abort surfaces marks that abort as a timer timeout rather than an explicit cancel.
    /// </summary>
    private readonly Dictionary<object, HttpWebRequest> outstandingRequest = new Dictionary<object, HttpWebRequest>();
    /// <summary>
    /// Serialises the synchronous login calls made by ProcessRequestAsync when the login cookie is
    /// missing or expired.
    /// </summary>
    private readonly object loginLock = new object();

    private readonly ModelSerializer binarySerializer;
    private readonly JsonSerializer jsonSerializer;
    /// <summary>
    /// Cached delegate for RemoveOutstandingRequest, given to every ContentStream so disposing it
    /// unregisters the download's request id.
    /// </summary>
    private readonly Action<object> removeRequestDelegate;
    /// <summary>
    /// Cached once so every request's ServicePoint gets the same delegate, which binds connections
    /// to LocalEndPoint.
    /// </summary>
    private readonly BindIPEndPoint bindIPEndPoint;
    /// <summary>
    /// Passed to each TimeoutStream; CancelRequest aborts the request when the wait is reported as
    /// timed out.
    /// </summary>
    private readonly WaitOrTimerCallback waitOrTimeoutCallback;

    /// <summary>
    /// Name of the login cookie that IsLoginCookieValid looks for; null until SetLoginDelegates is
    /// called.
    /// </summary>
    private string cookieName;
    private Cookie authorizationCookie;
    /// <summary>
    /// Login delegates stay null until a subclass calls SetLoginDelegates, and while beginLogin is
    /// null no automatic login happens.
    /// </summary>
    private Func<AsyncCallback, object, IAsyncResult> beginLogin;
    private AsyncCallback endLogin;

    private Action<RestfulException> errorCallback;
    private Action<RestfulException> authenticationFailureCallback;

    protected internal RestfulClient()
    {
      binarySerializer = new ModelSerializer();

      jsonSerializer = JsonUtil.Create();

      CookieContainer = new CookieContainer();
      if (AuthorizationCookie != null)
      {
        CookieContainer.Add(AuthorizationCookie);
      }

      removeRequestDelegate = RemoveOutstandingRequest;
      bindIPEndPoint = new BindIPEndPoint(BindIPEndPoint);

      ProtocolVersion = HttpVersion.Version11;
      KeepAlive = true;
      ConnectionTimeout = 20 * 1000; // 20 seconds
      ResponseTimeout = 300 * 1000; // 5 minutes
      ReadWriteTimeout = 10 * 1000; // 10 seconds
      RetrySleepTime = 5 * 1000; // 5 seconds
      UserAgentString = "RestfulClient";

      // The constructor leaves login and error delegates unset, so a new client sends requests
      // without logging in and reports errors only by throwing.
      waitOrTimeoutCallback = CancelRequest;
    }

    #region Properties

    public Version ProtocolVersion { get; set; }

    /// <summary>Reuse the connection.</summary>
    public bool KeepAlive { get; set; }

    public bool Expect100Continue { get; set; }

    /// <summary>Connection timeout in milliseconds.</summary>
    public int ConnectionTimeout { get; set; }

    /// <summary>Response timeout in milliseconds.</summary>
    public int ResponseTimeout { get; set; }

    /// <summary>Read/Write timeout in milliseconds.</summary>
    public int ReadWriteTimeout { get; set; }

    /// <summary>Retry sleep time in milliseconds.</summary>
    public int RetrySleepTime { get; set; }

    /// <summary>Local Endpoint</summary>
    public IPEndPoint LocalEndPoint { get; set; }

    /// <summary>Identify the connection for sending requests.</summary>
    public string ConnectionGroup { get; set; }

    /// <summary>
    /// Write-only from outside; CreateRequest copies it into every request's User-Agent header.
    /// </summary>
    public string UserAgentString { private get; set; }

    /// <summary>
    /// Attached only to requests that need credentials or that perform the login, so the cookie set
    /// by a login response is stored here and reused by later requests.
    /// </summary>
    protected internal CookieContainer CookieContainer { get; private set; }

    protected Cookie AuthorizationCookie
    {
      private get { return authorizationCookie; }
      // Setting the cookie also pushes it into the shared container. If the container rejects it,
      // the field still keeps the value.
      set
      {
        authorizationCookie = value;

        try
        {
          if (CookieContainer != null)
          {
            CookieContainer.Add(value);
          }
        }
        catch (Exception)
        {
          // this can occur if the cookie/value contains invalid characters or the CookieContainer 
          // cannot assign a cookie with the specified URI family, due to conflicting cookie items
        }
      }
    }

    #endregion

    /// <summary>
    /// Copies and clears the registry under the lock, then aborts outside it. Because each entry is
    /// gone before its abort surfaces, the resulting failures are reported as cancellations, not
    /// timeouts.
    /// </summary>
    public void CancelAll()
    {
      List<HttpWebRequest> requests;

      lock (outstandingRequest)
      {
        requests = new List<HttpWebRequest>(outstandingRequest.Values);
        outstandingRequest.Clear();
      }

      foreach (var request in requests)
      {
        request.Abort();
      }
    }

    /// <summary>
    /// Returns false when no request is registered under the given state, for example after it
    /// finished or was cancelled already. The entry is removed before Abort for the same
    /// timeout-versus-cancel reason as CancelAll.
    /// </summary>
    public bool Cancel(object state)
    {
      HttpWebRequest request;

      lock (outstandingRequest)
      {
        if (outstandingRequest.TryGetValue(state, out request))
        {
          outstandingRequest.Remove(state);
        }
      }

      if (request != null)
      {
        request.Abort();
        return true;
      }

      return false;
    }

    /// <summary>
    /// Supplies the routine ProcessRequestAsync calls synchronously, via endLogin(beginLogin(null,
    /// null)), whenever no unexpired cookie named cookieName exists for the base URI.
    /// </summary>
    protected internal void SetLoginDelegates(Func<AsyncCallback, object, IAsyncResult> beginLogin, AsyncCallback endLogin, string cookieName)
    {
      this.beginLogin = beginLogin;
      this.endLogin = endLogin;
      this.cookieName = cookieName;
    }

    /// <summary>
    /// The first callback receives every non-cancellation failure that is about to be thrown. The
    /// second receives a login rejected with 401 when no valid cookie exists, and in that case the
    /// first is not called.
    /// </summary>
    protected internal void SetErrorDelegates(Action<RestfulException> errorCallback, Action<RestfulException> authenticationFailureCallback)
    {
      this.errorCallback = errorCallback;
      this.authenticationFailureCallback = authenticationFailureCallback;
    }

    protected internal void AddTypeSerializer(Type type, IModelSerializer serializer)
    {
      binarySerializer.AddTypeSerializer(type, serializer);
    }

    protected internal void AddJsonConverter(JsonConverter converter)
    {
      jsonSerializer.Converters.Add(converter);
    }

    protected internal IAsyncResult BeginUploadContent(Uri baseUri, string resourceUri, Stream content, bool login, AsyncCallback callback, object state)
    {
      return BeginUploadContent(baseUri, resourceUri, content, login, null, callback, state);
    }

    /// <summary>
    /// Always sends a POST with the stream as the raw body. Because the body is a Stream,
    /// keep-alive and login retries are skipped, since the stream cannot be replayed.
    /// </summary>
    protected internal IAsyncResult BeginUploadContent(Uri baseUri, string resourceUri, Stream content, bool login, IAsyncCopyMethod copyMethod, AsyncCallback callback, object state)
    {
      return Async<RestfulResponse>.BeginExecute(x => ProcessRequestAsync(x, state, "POST", baseUri, resourceUri, login, content, null, false, false, copyMethod),
        callback, state);
    }

    protected internal IAsyncResult BeginUploadContent(Uri baseUri, string resourceUri, Stream content, bool login, IAsyncCopyMethod copyMethod, NameValueCollection headers, AsyncCallback callback, object state)
    {
      return Async<RestfulResponse>.BeginExecute(ae => ProcessRequestAsync(ae, state, "POST", baseUri, resourceUri, login, content, null, false, false, copyMethod, false, headers), callback, state);
    }

    protected internal void EndUploadContent(IAsyncResult asyncResult)
    {
      Async<RestfulResponse>.EndExecute(asyncResult);
    }

    /// <summary>
    /// Always sends a GET in content mode: on 200 or 201 the response stream is handed back open
    /// instead of being read into an object.
    /// </summary>
    protected internal IAsyncResult BeginDownloadContent(Uri baseUri, string resourceUri, bool login, AsyncCallback callback, object state)
    {
      return Async<RestfulResponse>.BeginExecute(ae => ProcessRequestAsync(ae, state, "GET", baseUri, resourceUri, login, null, null, false, true), callback, state);
    }

    protected internal IAsyncResult BeginDownloadContent(Uri baseUri, string resourceUri, bool login, NameValueCollection headers, AsyncCallback callback, object state)
    {
      return Async<RestfulResponse>.BeginExecute(ae => ProcessRequestAsync(ae, state, "GET", baseUri, resourceUri, login, null, null, false, true, null, false, headers), callback, state);
    }

    /// <summary>
    /// The returned stream keeps the request registered, and so cancellable, until the caller
    /// disposes it. After any status other than 200 or 201 it is null.
    /// </summary>
    protected internal Stream EndDownloadContent(IAsyncResult asyncResult)
    {
      RestfulResponse response = Async<RestfulResponse>.EndExecute(asyncResult);
      return response.Content;
    }

    protected internal IAsyncResult BeginRequest(string method, Uri baseUri, string resourceUri, bool credentialsRequired, AsyncCallback callback, object state, bool loginOperation = false, Format format = Format.Binary)
    {
      // With no body and no response type, only the status code is produced.
      return Async<RestfulResponse>.BeginExecute(ae => ProcessRequestAsync(ae, state, method, baseUri, resourceUri, credentialsRequired, null, null, false, false, null, loginOperation, null, format), callback, state);
    }

    protected internal IAsyncResult BeginRequest<TRequest>(string method, Uri baseUri, string resourceUri, TRequest body, bool credentialsRequired, bool compress, AsyncCallback callback, object state, bool loginOperation = false, Format format = Format.Binary)
    {
      return Async<RestfulResponse>.BeginExecute(ae => ProcessRequestAsync(ae, state, method, baseUri, resourceUri, credentialsRequired, (object)body, null, compress, false, null, loginOperation, null, format), callback, state);
    }

    protected internal IAsyncResult BeginRequest<TRequest, TResponse>(string method, Uri baseUri, string resourceUri, TRequest requestBody, bool login, bool compress, AsyncCallback callback, object state, bool loginOperation = false, Format format = Format.Binary)
      where TResponse : new()
    {
      // The response type needs a parameterless constructor because ReadBody creates the binary
      // body with Activator before filling it.
      return Async<RestfulResponse>.BeginExecute(ae => ProcessRequestAsync(ae, state, method, baseUri, resourceUri, login, (object)requestBody, typeof(TResponse), compress, false, null, loginOperation, null, format), callback, state);
    }

    protected internal HttpStatusCode EndRequest(IAsyncResult asyncResult)
    {
      var response = Async<RestfulResponse>.EndExecute(asyncResult);
      return response.Status;
    }

    protected internal HttpStatusCode EndRequest<TResponse>(IAsyncResult asyncResult, out TResponse response)
    {
      var result = Async<RestfulResponse>.EndExecute(asyncResult);
      // Body is null unless the status was 200 or 201.
      response = (TResponse)result.Body;
      return result.Status;
    }

    private static readonly ILog Log = LogManager.GetLogger(typeof(RestfulClient));

    /// <summary>
    /// Holds the result handed from ProcessRequestAsync to the End methods: the status, plus either
    /// an open content stream or a deserialized body.
    /// </summary>
    private struct RestfulResponse
    {
      public readonly HttpStatusCode Status;
      public Stream Content;
      public object Body;

      public RestfulResponse(HttpStatusCode status, Stream content = null, object body = null)
      {
        Status = status;
        Content = content;
        Body = body;
      }
    }

    /// <summary>
    /// A WebException carrying an HTTP response keeps that status code, description and RequestId
    /// header, which becomes empty when absent. Otherwise the transport status is mapped; any
    /// status not listed, such as a name resolution failure, becomes UnknownError.
    /// </summary>
    private static RestfulException ConvertToRestfulException(WebException ex)
    {
      if (ex.Response != null)
      {
        var response = (HttpWebResponse)ex.Response;
        var requestId = response.Headers["RequestId"] ?? string.Empty;
        return new RestfulException(response.StatusDescription, ex, response.StatusCode, requestId);
      }

      RestfulStatus restfulStatus = RestfulStatus.UnknownError;
      switch (ex.Status)
      {
        case WebExceptionStatus.ConnectFailure:
          restfulStatus = RestfulStatus.ConnectError;
          break;
        case WebExceptionStatus.ReceiveFailure:
        case WebExceptionStatus.SendFailure:
        case WebExceptionStatus.ConnectionClosed:
          restfulStatus = RestfulStatus.SendOrReceiveError;
          break;
        case WebExceptionStatus.RequestCanceled:
          restfulStatus = RestfulStatus.Canceled;
          break;
        case WebExceptionStatus.Timeout:
          restfulStatus = RestfulStatus.Timeout;
          break;
      }
      return new RestfulException(ex.Message, ex, restfulStatus);
    }

    #region TimeoutStream helper class

    /// <summary>
    /// Arms a one-shot timer that aborts a request unless Stop runs first. The completed counter
    /// lets Start, Stop and the timer race without locks: whichever call takes it to 2 acts, and
    /// later calls do nothing.
    /// </summary>
    private sealed class RequestTimeoutContext : IDisposable
    {
      private int completed;
      private HttpWebRequest request;
      private Timer timer;

      public void Dispose()
      {
        var localTimer = timer;
        if (localTimer == null)
        {
          return;
        }

        timer = null;
        localTimer.Change(-1, -1);
        localTimer.Dispose();
      }

      /// <summary>
      /// Begin may complete synchronously and call Stop before Start. In that case the counter is
      /// already 1 here, so this increment reaches 2 and no timer is created.
      /// </summary>
      public void Start(HttpWebRequest webRequest, int timeout)
      {
        if (Interlocked.Increment(ref completed) == 1)
        {
          request = webRequest;
          timer = new Timer(TimeoutExpired, null, timeout, -1);
        }
      }

      public void Stop()
      {
        // Reaching 2 here means Start ran and armed the timer. If Stop runs first it only reaches
        // 1, and if the timer fired first it reaches 3.
        if (Interlocked.Increment(ref completed) == 2)
        {
          timer.Change(-1, -1);
          timer.Dispose();
          timer = null;
        }
      }

      private void TimeoutExpired(object state)
      {
        // Reaching 2 means the wait is still pending, so the request is aborted and the End call
        // then fails with a cancellation that the End helpers report as a timeout.
        if (Interlocked.Increment(ref completed) == 2)
        {
          request.Abort();
          var localTimer = timer;
          if (localTimer != null)
          {
            timer = null;
            localTimer.Change(-1, -1);
            localTimer.Dispose();
          }
        }
      }
    }

    #endregion

    #region Stream helper class

    /// <summary>
    /// Wraps a downloaded response stream so socket and web errors surface as RestfulException. On
    /// first disposal it runs the given action, which removes the request id from the registry.
    /// </summary>
    private class ContentStream : DelegatingStream
    {
      private readonly Action<object> action;
      private readonly object state;

      public ContentStream(Stream underlying, Action<object> action, object state)
        : base(underlying, true)
      {
        this.action = action;
        this.state = state;
      }

      public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object asyncState)
      {
        try
        {
          return UnderlyingStream.BeginRead(buffer, offset, count, callback, asyncState);
        }
        catch (WebException ex)
        {
          throw ConvertToRestfulException(ex);
        }
        catch (SocketException ex)
        {
          throw new RestfulException(ex.Message, ex, RestfulStatus.SendOrReceiveError);
        }
      }

      public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object asyncState)
      {
        try
        {
          return UnderlyingStream.BeginWrite(buffer, offset, count, callback, asyncState);
        }
        catch (WebException ex)
        {
          throw ConvertToRestfulException(ex);
        }
        catch (SocketException ex)
        {
          throw new RestfulException(ex.Message, ex, RestfulStatus.SendOrReceiveError);
        }
      }

      public override int EndRead(IAsyncResult result)
      {
        try
        {
          return UnderlyingStream.EndRead(result);
        }
        catch (WebException ex)
        {
          throw ConvertToRestfulException(ex);
        }
        catch (SocketException ex)
        {
          throw new RestfulException(ex.Message, ex, RestfulStatus.SendOrReceiveError);
        }
      }

      public override void EndWrite(IAsyncResult result)
      {
        try
        {
          UnderlyingStream.EndWrite(result);
        }
        catch (WebException ex)
        {
          throw ConvertToRestfulException(ex);
        }
        catch (SocketException ex)
        {
          throw new RestfulException(ex.Message, ex, RestfulStatus.SendOrReceiveError);
        }
      }

      public override int Read(byte[] buffer, int offset, int count)
      {
        try
        {
          return UnderlyingStream.Read(buffer, offset, count);
        }
        catch (WebException ex)
        {
          throw ConvertToRestfulException(ex);
        }
        catch (SocketException ex)
        {
          throw new RestfulException(ex.Message, ex, RestfulStatus.SendOrReceiveError);
        }
      }

      public override int ReadByte()
      {
        try
        {
          return UnderlyingStream.ReadByte();
        }
        catch (WebException ex)
        {
          throw ConvertToRestfulException(ex);
        }
        catch (SocketException ex)
        {
          throw new RestfulException(ex.Message, ex, RestfulStatus.SendOrReceiveError);
        }
      }

      protected override void Dispose(bool disposing)
      {
        try
        {
          // Returning here keeps a second Dispose from running the removal action again.
          if (IsDisposed)
          {
            // make sure we are only called once
            return;
          }
          action(state);
        }
        finally
        {
          base.Dispose(disposing);
        }
      }
    }

    #endregion

    /// <summary>
    /// Setting ServicePointManager.Expect100Continue changes a process-wide default. The
    /// per-request value is applied later through the ServicePoint, which all requests to the same
    /// host share.
    /// </summary>
    private HttpWebRequest CreateRequest(Uri baseUri, string resourceUri, string httpMethod, bool compressRequestBody, bool credentialsRequired, bool loginOperation, Format representation)
    {
      ServicePointManager.Expect100Continue = false;
      var uri = new Uri(baseUri, resourceUri);

      var request = (HttpWebRequest)WebRequest.Create(uri);
      request.Method = httpMethod.ToUpperInvariant();
      request.ProtocolVersion = ProtocolVersion;
      request.Pipelined = KeepAlive;
      request.KeepAlive = KeepAlive;
      request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

      // The content type comes from the format name, so Binary with compression gives
      // "application/binary-gzip", the same type ReadBody checks on responses.
      if (request.Method == "POST" || request.Method == "PUT")
      {
        request.ContentType = "application/" + representation.ToString().ToLowerInvariant();
        if (compressRequestBody)
        {
          request.ContentType += "-gzip";
        }
      }
      request.AllowAutoRedirect = false;
      if (credentialsRequired || loginOperation)
      {
        request.CookieContainer = CookieContainer;
      }
      request.Accept = "*/*";
      request.UserAgent = UserAgentString;
      // Write buffering is off, so the body goes straight to the network and ContentLength must be
      // set before the request stream is opened; WriteBody and ProcessRequestAsync both do this.
      request.AllowWriteStreamBuffering = false;
      request.ConnectionGroupName = ConnectionGroup;
      // This timeout governs only the synchronous calls; the asynchronous waits rely on the
      // RequestTimeoutContext timers, which use the same ConnectionTimeout for the request stream.
      request.Timeout = ConnectionTimeout;
      request.ReadWriteTimeout = ReadWriteTimeout;
      request.ServicePoint.UseNagleAlgorithm = true;
      request.ServicePoint.BindIPEndPointDelegate = bindIPEndPoint;
      request.ServicePoint.Expect100Continue = Expect100Continue;

      return request;
    }

    /// <summary>
    /// Ignores the remote endpoint and retry count, so every connection of the service point binds
    /// to whatever LocalEndPoint holds at connect time.
    /// </summary>
    private IPEndPoint BindIPEndPoint(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount)
    {
      return LocalEndPoint;
    }

    /// <summary>
    /// Null is ignored because Dictionary.Remove would throw on a null key.
    /// </summary>
    private void RemoveOutstandingRequest(object request)
    {
      if (request != null)
      {
        lock (outstandingRequest)
        {
          outstandingRequest.Remove(request);
        }
      }
    }

    /// <summary>
    /// Reads the whole response synchronously into a new object of the requested type. A binary
    /// body is gunzipped only when the content type is exactly "application/binary-gzip", ignoring
    /// case. A JSON body goes through the configured serializer and its converters.
    /// </summary>
    private object ReadBody(object requestId, HttpWebResponse response, Type bodyType, Format representation)
    {
      object body;
      using (var stream = response.GetResponseStream())
      using (var bufferedStream = new BufferedStream(stream, 8192))
      {
        // The timeout is set on the raw response stream, under the buffer, so each blocking
        // network read is limited to ReadWriteTimeout.
        stream.ReadTimeout = ReadWriteTimeout;

        try
        {
          // check response type (binary or serialized)
          switch (representation)
          {
            case Format.Binary:
              body = Activator.CreateInstance(bodyType);
              // check if Gzip response type
              if (response.ContentType.Equals("application/binary-gzip", StringComparison.OrdinalIgnoreCase))
              {
                using (var gzipStream = new GZipStream(bufferedStream, CompressionMode.Decompress, true))
                {
                  binarySerializer.Deserialize(gzipStream, body);
                }
              }
              else
              {
                binarySerializer.Deserialize(bufferedStream, body);
              }
              break;
            case Format.Json:
              using (var reader = new StreamReader(bufferedStream))
              using (var jsonReader = new JsonTextReader(reader))
              {
                body = jsonSerializer.Deserialize(jsonReader, bodyType);
              }
              break;
            default:
              throw new ArgumentException(string.Format("Request representation '{0}' is not supported", representation));
          }
        }
        catch (ObjectDisposedException)
        {
          // A stream closed by an abort during reading is reported as a cancellation.
          throw new RestfulException("Operation has been canceled (3)", null, RestfulStatus.Canceled);
        }
        catch (WebException ex)
        {
          if (ExceptionUtil.IsCancelled(ex))
          {
            lock (outstandingRequest)
            {
              // The entry is still registered, so the abort came from a timer rather than Cancel
              // or CancelAll, which remove the entry first.
              if (outstandingRequest.ContainsKey(requestId))
              {
                throw new RestfulException("GetRequestStream operation has timed out.", ex, RestfulStatus.Timeout);
              }
            }
          }

          throw new RestfulException(ex.Message, ex, RestfulStatus.UnknownError);
        }
        catch (IOTimeoutException ex)
        {
          throw new RestfulException(ex.Message, ex, RestfulStatus.Timeout);
        }
        catch (IOException ex)
        {
          throw new RestfulException("Failed to download content", ex, RestfulStatus.SendOrReceiveError);
        }
        catch (SocketException ex)
        {
          throw new RestfulException("Failed to download content", ex, RestfulStatus.SendOrReceiveError);
        }
      }

      return body;
    }

    /// <summary>
    /// Iterator step for sending the body. A Stream body is sent as is and left open for the
    /// caller. Any other body is serialized into a MemoryStream, rewound, and disposed in the
    /// finally block. The iterator waits for the request stream under the ConnectionTimeout timer,
    /// then copies the bytes with CopyToAsync or the supplied copy method.
    /// </summary>
    private IEnumerator<IAsyncResult> WriteBody(
      Async outer,
      HttpWebRequest request,
      object requestId,
      object body,
      bool compressRequestBody,
      Format representation,
      IAsyncCopyMethod copyMethod = null)
    {
      Stream localStreamToSend = null;
      var needsClosing = true;

      try
      {
        if (body is Stream)
        {
          localStreamToSend = (Stream)body;
          needsClosing = false;
        }
        else
        {
          switch (representation)
          {
            case Format.Binary:
              localStreamToSend = new MemoryStream();

              if (compressRequestBody)
              {
                // The GZipStream leaves the memory stream open, so disposing it writes the gzip
                // trailer and the bytes can still be rewound and sent.
                using (var rawStream = new GZipStream(localStreamToSend, CompressionMode.Compress, true))
                {
                  binarySerializer.Serialize(rawStream, body);
                }
              }
              else
              {
                binarySerializer.Serialize(localStreamToSend, body);
              }

              localStreamToSend.Position = 0;
              break;
            case Format.Json:
              localStreamToSend = new MemoryStream();

              // The writers are disposed to flush the JSON before the rewind below. The memory
              // stream behind the wrapper is still read afterwards.
              using (var rawStream = new DelegatingStream(localStreamToSend, false))
              using (var writer = new StreamWriter(rawStream))
              using (var jsonWriter = new JsonTextWriter(writer))
              {
                jsonSerializer.Serialize(jsonWriter, body);
              }

              localStreamToSend.Position = 0;
              break;
            default:
              throw new ArgumentException(string.Format("Request representation '{0}' is not supported", representation));
          }
        }

        request.SendChunked = false;
        // The body's Length must be known: with chunking and buffering off, the exact byte count
        // is declared up front, so a Stream body must be seekable.
        request.ContentLength = localStreamToSend.Length;

        // Each yield hands the pending operation to the Async runner. After resumption,
        // DequeueAsyncResult returns that same result for the matching End call.
        yield return BeginGetRequestStreamWithTimeout(request, outer.Callback);

        // TimeoutStream applies WriteTimeout to each write and calls CancelRequest with this
        // request when a write times out.
        using (var localRequestStream = new TimeoutStream(EndGetRequestStreamWithTimeout(request, requestId, outer.DequeueAsyncResult()), waitOrTimeoutCallback, request))
        {
          localRequestStream.WriteTimeout = ReadWriteTimeout;

          yield return copyMethod == null
            ? Async<long>.BeginExecute(x => localStreamToSend.CopyToAsync(x, localRequestStream), outer)
            : Async<long>.BeginExecute(x => copyMethod.Run(x, localStreamToSend, localRequestStream), outer);

          try
          {
            Async<long>.EndExecute(outer.DequeueAsyncResult());
          }
          catch (ObjectDisposedException)
          {
            throw new RestfulException("Operation has been canceled (4)", null, RestfulStatus.Canceled);
          }
          catch (WebException ex)
          {
            if (ExceptionUtil.IsCancelled(ex))
            {
              lock (outstandingRequest)
              {
                if (outstandingRequest.ContainsKey(requestId))
                {
                  throw new RestfulException("GetRequestStream operation has timed out.", ex, RestfulStatus.Timeout);
                }
              }
            }

            throw new RestfulException(ex.Message, ex, RestfulStatus.UnknownError);
          }
          catch (IOTimeoutException ex)
          {
            throw new RestfulException(ex.Message, ex, RestfulStatus.Timeout);
          }
          catch (IOException ex)
          {
            throw new RestfulException("Failed to upload content", ex, RestfulStatus.SendOrReceiveError);
          }
          catch (SocketException ex)
          {
            throw new RestfulException("Failed to upload content", ex, RestfulStatus.SendOrReceiveError);
          }
        }
      }
      finally
      {
        // The Stream body is skipped here because the caller owns it.
        if (needsClosing && localStreamToSend != null)
        {
          localStreamToSend.Dispose();
        }
      }
    }

    /// <summary>
    /// Looks only at cookies sent to baseUri. A missing, misnamed or expired cookie counts as no
    /// login.
    /// </summary>
    private bool IsLoginCookieValid(Uri baseUri)
    {
      return CookieContainer.GetCookies(baseUri).Cast<Cookie>().Any(c => c.Name == cookieName && !c.Expired);
    }

    /// <summary>
    /// The outer loop runs the lazy login and repeats once after a 401. The inner loop builds and
    /// sends the request, and repeats only on keep-alive failures when the body is not a Stream. On
    /// success the result is stored in outer.Return and the iterator ends. In content mode the
    /// response and the registry entry are left open for the returned stream; otherwise both are
    /// released.
    /// </summary>
    private IEnumerator<IAsyncResult> ProcessRequestAsync(Async<RestfulResponse> outer, object requestId, string method, Uri baseUri, string uri, bool credentialsRequired, object requestBody, Type responseBodyType, bool compressRequestBody, bool contentResponse, IAsyncCopyMethod copyMethod = null, bool loginOperation = false, NameValueCollection headers = null, Format representation = Format.Binary)
    {
      Log.DebugFormat("Processing request {0} {1}", method, uri);
      var loginRetryCount = 0;
      while (true)
      {
        ThreadPoolUtil.ThrowIfNotEnoughThreadsInThreadPool();

        // Login is skipped for the login request itself, to avoid recursion, and when no login
        // delegates were set.
        if (credentialsRequired && !loginOperation && beginLogin != null && !IsLoginCookieValid(baseUri))
        {
          lock (loginLock)
          {
            // This runs synchronously on the current thread. The check above is made outside the
            // lock, so several requests can find the cookie missing together and log in one after
            // another.
            endLogin(beginLogin(null, null));
          }
        }

        // Reset on every outer pass, so a request that logs in again gets a fresh set of
        // keep-alive retries.
        var keepAliveFailureRetryCount = 0;
        var contentReturned = false;

        try
        {
          while (true)
          {
            var request = CreateRequest(baseUri, uri, method, compressRequestBody, credentialsRequired, loginOperation, representation);

            if (headers != null)
            {
              request.Headers.Add(headers);
            }

            // initialize 
            if (requestId == null)
            {
              // Without caller state the request object becomes the key. Later retries keep this
              // first key while mapping it to each new request, so the registry never holds a
              // stale request under it.
              requestId = request;
            }

            lock (outstandingRequest)
            {
              // The indexer overwrites, so two calls sharing one state object leave only the later
              // request reachable through Cancel(state).
              outstandingRequest[requestId] = request;
            }

            if (requestBody != null)
            {
              // Copies for the lambda, since requestId can change between passes and a later pass
              // builds a new request.
              var localRequest = request;
              var localRequestId = requestId;
              yield return Async.BeginExecute(x => WriteBody(x, localRequest, localRequestId, requestBody, compressRequestBody, representation, copyMethod), outer);
              Async.EndExecute(outer.DequeueAsyncResult());
            }
            else
            {
              // Bodiless requests still state a zero length, because write buffering is off.
              request.ContentLength = 0;
              request.SendChunked = false;
            }

            yield return BeginGetResponseWithTimeout(request, outer.Callback);

            HttpWebResponse response = null;

            try
            {
              response = (HttpWebResponse)EndGetResponseWithTimeout(request, requestId, outer.DequeueAsyncResult());

              // Only 200 and 201 yield content or a body; other non-error statuses, such as a
              // redirect, which is not followed here, return just the status.
              var result = new RestfulResponse(response.StatusCode);
              // Status is immediately available.
              if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
              {
                // Body is either Content or Body
                if (contentResponse)
                {
                  var responseStream = new TimeoutStream(response.GetResponseStream(), waitOrTimeoutCallback, request);
                  responseStream.ReadTimeout = ReadWriteTimeout;
                  // Ownership of the response passes to the caller's stream, and contentReturned
                  // stops both finally blocks from closing it or unregistering the id.
                  result.Content = new ContentStream(responseStream, removeRequestDelegate, requestId);
                  contentReturned = true;
                }
                else if (responseBodyType != null)
                {
                  result.Body = ReadBody(requestId, response, responseBodyType, representation);
                }
              }

              outer.Return = result;
            }
            catch (WebException ex)
            {
              var restEx = ConvertToRestfulException(ex);
              if (ex.Response != null)
              {
                ex.Response.Close();
              }
              // Explicit cancels are rethrown at once, with no retry and no error callback.
              if (restEx.Status == RestfulStatus.Canceled)
              {
                // Explicitly cancelled
                throw restEx;
              }

              var status = restEx.StatusCode;
              var logError = true;
              // A Stream body may be partly consumed already, so neither retry path below applies
              // to it.
              if (!(requestBody is Stream))
              {
                // the body is not a stream, so the request can be sent again
                if (ex.Status == WebExceptionStatus.KeepAliveFailure && keepAliveFailureRetryCount < MaxKeepAliveFailureRetryCount)
                {
                  Log.DebugFormat("RestfulClient KeepAliveFailure while processing {0} {1}. RetryCount {2}", method, uri, keepAliveFailureRetryCount);
                  keepAliveFailureRetryCount++;
                  // Goes back to the inner loop with a new request; the outer finally has not run,
                  // so the registry entry stays and is overwritten.
                  continue;
                }

                // A 401 on the login request with no cookie afterwards is routed to the
                // authentication callback instead of the error callback.
                if (loginOperation && status == HttpStatusCode.Unauthorized)
                {
                  // if we have failed login and no cookie present
                  if (!IsLoginCookieValid(baseUri))
                  {
                    Log.DebugFormat("RestfulClient encountered an unauthorized error while logging in {0} {1}. Cookie count = {2}.", method, uri, CookieContainer.Count);
                    // failed login because there is no cookie, not because of invalid credentials
                    // this means bad network configuration and should be surfaced to the user otherwise - not logged
                    if (authenticationFailureCallback != null)
                    {
                      authenticationFailureCallback(restEx);
                      logError = false;
                    }
                  }
                }

                // A 401 while the cookie is still valid is thrown at once, since a new login would
                // not change anything.
                if (credentialsRequired && status == HttpStatusCode.Unauthorized)
                {
                  if (!IsLoginCookieValid(baseUri))
                  {
                    Log.DebugFormat("RestfulClient encountered an unauthorized error while processing {0} {1}. Cookie count = {2}. RetryCount {3}.", method, uri, CookieContainer.Count, loginRetryCount);
                    if (loginRetryCount < MaxLoginRetryCount)
                    {
                      loginRetryCount++;
                      // the app was either started when the cloud service was not available or
                      // possibly the cloud service has recently been restarted, so break and log in again
                      break;
                    }
                  }
                  // either we couldn't authenticate or something is wrong, so pass exception
                }
              }

              // Errors handled by the authentication failure callback skip this callback but are
              // still thrown.
              if (errorCallback != null)
              {
                if (logError)
                {
                  errorCallback(restEx);
                }
              }

              throw restEx;
            }
            finally
            {
              // The response is closed on every path except a successful content download, which
              // frees the connection for reuse.
              if (response != null && !contentReturned)
              {
                response.Close();
              }
            }

            yield break;
          }
        }
        finally
        {
          // A thrown error, a break for a new login and a normal finish all unregister the id
          // here, unless a content stream now owns it.
          if (!contentReturned)
          {
            RemoveOutstandingRequest(requestId);
          }
        }
      }
    }

    #region TimeoutStream routines

    /// <summary>
    /// The context is passed as the async state so the End helper can stop its timer. The timer
    /// starts only after Begin returns, and if Begin throws the context is disposed.
    /// </summary>
    private IAsyncResult BeginGetRequestStreamWithTimeout(HttpWebRequest request, AsyncCallback callback)
    {
      var context = new RequestTimeoutContext();

      try
      {
        var asyncResult = request.BeginGetRequestStream(callback, context);

        context.Start(request, ConnectionTimeout);

        return asyncResult;
      }
      catch
      {
        context.Dispose();
        throw;
      }
    }

    private Stream EndGetRequestStreamWithTimeout(HttpWebRequest request, object requestId, IAsyncResult asyncResult)
    {
      var context = (RequestTimeoutContext)asyncResult.AsyncState;

      try
      {
        // Stopping before the End call ensures the timer cannot abort a request whose stream has
        // already been obtained.
        context.Stop();

        var stream = request.EndGetRequestStream(asyncResult);

        return stream;
      }
      catch (WebException ex)
      {
        if (ExceptionUtil.IsCancelled(ex))
        {
          lock (outstandingRequest)
          {
            if (outstandingRequest.ContainsKey(requestId))
            {
              // A timed-out wait for the request stream counts as a connect error, unlike the
              // response wait below, which counts as a timeout.
              throw new RestfulException("GetRequestStream operation has timed out.", ex, RestfulStatus.ConnectError);
            }
          }
        }

        throw ConvertToRestfulException(ex);
      }
      finally
      {
        context.Dispose();
      }
    }

    /// <summary>
    /// Same pattern as the request-stream helper, but the timer uses ResponseTimeout, so the whole
    /// wait for the response headers is limited to that many milliseconds.
    /// </summary>
    private IAsyncResult BeginGetResponseWithTimeout(HttpWebRequest request, AsyncCallback callback)
    {
      var context = new RequestTimeoutContext();

      try
      {
        var asyncResult = request.BeginGetResponse(callback, context);

        context.Start(request, ResponseTimeout);

        return asyncResult;
      }
      catch
      {
        context.Dispose();
        throw;
      }
    }

    private WebResponse EndGetResponseWithTimeout(HttpWebRequest request, object requestId, IAsyncResult asyncResult)
    {
      var context = (RequestTimeoutContext)asyncResult.AsyncState;

      try
      {
        context.Stop();

        var response = request.EndGetResponse(asyncResult);

        return response;
      }
      catch (WebException ex)
      {
        if (ExceptionUtil.IsCancelled(ex))
        {
          lock (outstandingRequest)
          {
            if (outstandingRequest.ContainsKey(requestId))
            {
              throw new RestfulException("GetResponse operation has timed out.", ex, RestfulStatus.Timeout);
            }
          }
        }

        // Other WebExceptions are rethrown unchanged, and the caller's catch in
        // ProcessRequestAsync converts them and decides on retries.
        throw;
      }
      finally
      {
        context.Dispose();
      }
    }

    #endregion

    #region WaitOrTimerCallback

    /// <summary>
    /// Called by TimeoutStream with the request as state; only a real timeout aborts it, and the
    /// failed read or write then surfaces through ContentStream or WriteBody.
    /// </summary>
    private void CancelRequest(object state, bool timedOut)
    {
      if (timedOut)
      {
        var request = (HttpWebRequest)state;
        request.Abort();
      }
    }

    #endregion
  }
}
