/*
 * Adapts one listener request to ASP.NET's worker-request interface inside the application's
 * AppDomain. The constructor takes the path, query, headers and whole body from the
 * AspNetHttpContext at once, so ASP.NET reads them locally. The request line and the addresses are
 * still fetched from the context on each call. Output flows the other way: status, headers and
 * body go to the context as ASP.NET produces them, and EndOfRequest closes the response.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace Velvarel.Core.Web
{
    /// <summary>
    /// The worker request ASP.NET runs in its AppDomain, reading from and answering
    /// through the AspNetHttpContext of the listener's AppDomain.
    /// </summary>
    internal class AspNetWorkerRequest : SimpleWorkerRequest
    {
        private readonly AspNetHttpContext context;
        private readonly string path;
        private readonly NameValueCollection headers;
        private readonly byte[] body;

        /// <summary>
        /// The page is the path with the application's virtual path cut off and leading slashes
        /// trimmed. For example, app "/shop" with path "/shop/cart.aspx" gives "cart.aspx", and app
        /// "/" with path "/default.aspx" gives "default.aspx". The path is expected to start with
        /// the virtual path.
        /// </summary>
        public AspNetWorkerRequest(AspNetHttpContext context, string path)
            : base(path.Substring(HttpRuntime.AppDomainAppVirtualPath.Length).TrimStart('/'), context.QueryString, null)
        {
            this.context = context;
            this.path = path;
            headers = context.Headers;
            // The body is copied now, so it is read from the listener once, before ASP.NET starts.
            body = context.ReadBody();
        }

        public override string GetHttpVerbName()
        {
            return context.HttpMethod;
        }

        public override string GetHttpVersion()
        {
            return context.HttpVersion;
        }

        public override string GetRawUrl()
        {
            return context.RawUrl;
        }

        /// <summary>
        /// Both this method and GetFilePath report the full decoded request path, for example
        /// "/shop/cart.aspx". With GetPathInfo empty, no part of the path is treated as path info.
        /// </summary>
        public override string GetUriPath()
        {
            return path;
        }

        public override string GetFilePath()
        {
            return path;
        }

        public override string GetPathInfo()
        {
            return string.Empty;
        }

        public override string GetServerName()
        {
            return context.ServerName;
        }

        public override string GetLocalAddress()
        {
            return context.LocalAddress;
        }

        public override int GetLocalPort()
        {
            return context.LocalPort;
        }

        public override string GetRemoteAddress()
        {
            return context.RemoteAddress;
        }

        public override int GetRemotePort()
        {
            return context.RemotePort;
        }

        public override string GetKnownRequestHeader(int index)
        {
            // A known header is found by its standard name in the copied collection; a header that
            // is missing gives null.
            return headers[GetKnownRequestHeaderName(index)];
        }

        public override string GetUnknownRequestHeader(string name)
        {
            return headers[name];
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            var unknown = new List<string[]>();
            // Each header that ASP.NET has no index for, such as a custom "X-Trace", is returned
            // as a name/value pair. A header sent twice comes back as one comma-joined value.
            foreach (string name in headers)
            {
                if (GetKnownRequestHeaderIndex(name) < 0)
                    unknown.Add(new[] { name, headers[name] });
            }
            return unknown.ToArray();
        }

        public override byte[] GetPreloadedEntityBody()
        {
            return body;
        }

        public override bool IsEntireEntityBodyIsPreloaded()
        {
            // This is true because the constructor already read the whole body, so ASP.NET never
            // asks to read more.
            return true;
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            context.SendStatus(statusCode, statusDescription);
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            // Known headers arrive by index and are turned into their names before the context
            // maps them.
            context.SendHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            context.SendHeader(name, value);
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            context.SendBody(data, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                // A negative length means the rest of the file from offset; for example, a
                // 1000-byte file read from offset 200 gives 800 bytes. The whole range is held in
                // memory.
                var data = new byte[length < 0 ? file.Length - offset : length];
                file.Seek(offset, SeekOrigin.Begin);
                // A single Read call is made, and its return count, not the buffer size, decides
                // how many bytes are sent.
                int read = file.Read(data, 0, data.Length);
                context.SendBody(data, read);
            }
        }

        public override void EndOfRequest()
        {
            context.End();
        }
    }
}
