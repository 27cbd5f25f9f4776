/*
 * Runs an asynchronous accept loop over an HttpListener and hands each accepted request to the
 * subclass's ProcessRequest. Start begins the first accept. Each completed accept starts the next
 * one before processing, so requests can be processed concurrently. Once Stop or Close ends
 * listening, a failed accept is not re-armed and the loop ends.
 */
using System;
using System.Net;
using log4net;

namespace Velvarel.Core.Web
{
    public abstract class HttpListenerBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HttpListenerBase));

        protected HttpListenerBase()
        {
            Listener = new HttpListener();
        }

        public HttpListener Listener { get; private set; }

        public virtual void Start()
        {
            Listener.Start();
            Listener.BeginGetContext(OnContext, null);
        }

        public virtual void Stop()
        {
            Listener.Stop();
        }

        public void Close()
        {
            Listener.Close();
        }

        protected abstract void ProcessRequest(HttpListenerContext context);

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = Listener.EndGetContext(result);
            }
            catch (Exception e)
            {
                // the listener was stopped or closed, or this accept alone failed
                if (Listener.IsListening)
                {
                    // The accept is re-armed so that one failed accept does not stop the listener
                    // from taking further requests.
                    log.Warn("Failed to accept a request", e);
                    Listener.BeginGetContext(OnContext, null);
                }
                return;
            }

            // The next accept is queued before this request is processed, so a slow request does
            // not hold up the ones behind it.
            if (Listener.IsListening)
                Listener.BeginGetContext(OnContext, null);
            try
            {
                ProcessRequest(context);
            }
            catch (Exception e)
            {
                log.Error("Failed to process " + context.Request.Url, e);
                // Abort closes the connection without completing the response, after the failure
                // is logged with the request URL.
                context.Response.Abort();
            }
        }
    }
}
