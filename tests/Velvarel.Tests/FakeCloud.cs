/*
 * Serves HTTP on a free loopback port for tests. The constructor starts an HttpListener and a
 * background thread that takes one request at a time. It passes each request to the answer
 * function with its path segments and a "VERB first-segment" key, then writes a non-null result as
 * JSON with status 200; a null result goes out as an empty body with the configured status.
 * Dispose closes the listener, which makes the waiting GetContext throw and ends the thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Velvarel.Tests
{
    /// <summary>
    /// A fake cloud control on a free loopback port: each request is answered, as JSON, by the given function
    /// (called with the request, its path's segments and "VERB first-segment"); no answer gives the given status.
    /// </summary>
    public sealed class FakeCloud : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JsonSerializer json;
        private readonly int noAnswerStatus;
        private readonly Func<HttpListenerContext, string[], string, object> answer;

        public FakeCloud(JsonSerializer json, int noAnswerStatus, Func<HttpListenerContext, string[], string, object> answer)
        {
            this.json = json;
            this.noAnswerStatus = noAnswerStatus;
            this.answer = answer;
            Url = string.Format("http://127.0.0.1:{0}/", FreePort());
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        /// <summary>
        /// Binding port 0 lets the operating system pick a free port, and the TcpListener is
        /// stopped at once so HttpListener can bind that port afterwards.
        /// </summary>
        internal static int FreePort()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        /// <summary>
        /// For use inside answer functions: parses the request body with the same serializer that
        /// writes the replies.
        /// </summary>
        public T Read<T>(HttpListenerContext context)
        {
            var body = new MemoryStream(); // read to its end first, as a chunked body only ends there
            context.Request.InputStream.CopyTo(body);
            body.Position = 0;
            using (var reader = new JsonTextReader(new StreamReader(body)))
                return json.Deserialize<T>(reader);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                // Slashes at both ends are trimmed first, so "/a/b/" gives ["a", "b"] and, for a
                // POST, the key "POST a". The root path "/" gives one empty segment, so path[0]
                // always exists.
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                object reply = answer(context, path, context.Request.HttpMethod + " " + path[0]);
                var body = new StringWriter();
                if (reply != null)
                    json.Serialize(body, reply);
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
                context.Response.StatusCode = reply == null ? noAnswerStatus : 200;
                context.Response.ContentType = "application/json";
                // The length is set before writing, so the body goes out with a fixed length even
                // when it is empty.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
