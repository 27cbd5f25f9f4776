/*
 * Wraps an HttpListenerContext so that code in the ASP.NET AppDomain can read the request and
 * write the response through remoting calls. The getters expose the request line, addresses and
 * headers, and ReadBody copies the whole entity body into memory. SendStatus and SendHeader set
 * the status and headers on the listener's response, SendBody writes to its output stream, and End
 * closes the response.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace Velvarel.Core.Web
{
    /// <summary>
    /// The HttpListener side of a request, called from the ASP.NET application's
    /// AppDomain by its worker request.
    /// </summary>
    public class AspNetHttpContext : MarshalByRefObject
    {
        private readonly HttpListenerContext context;

        public AspNetHttpContext(HttpListenerContext context)
        {
            this.context = context;
        }

        public string HttpMethod
        {
            get { return context.Request.HttpMethod; }
        }

        public string HttpVersion
        {
            // ProtocolVersion is a Version, so version 1.1 gives "HTTP/1.1".
            get { return "HTTP/" + context.Request.ProtocolVersion; }
        }

        public string RawUrl
        {
            get { return context.Request.RawUrl; }
        }

        public string Path
        {
            // Percent-escapes are decoded, so "/app/a%20b.aspx" becomes "/app/a b.aspx".
            get { return Uri.UnescapeDataString(context.Request.Url.AbsolutePath); }
        }

        public string QueryString
        {
            get
            {
                string query = context.Request.Url.Query;
                // Uri.Query keeps the leading '?', so "?x=1" becomes "x=1"; an empty query stays
                // empty.
                return query.Length > 0 ? query.Substring(1) : query;
            }
        }

        public string ServerName
        {
            get { return context.Request.Url.Host; }
        }

        public string LocalAddress
        {
            get { return context.Request.LocalEndPoint.Address.ToString(); }
        }

        public int LocalPort
        {
            get { return context.Request.LocalEndPoint.Port; }
        }

        public string RemoteAddress
        {
            get { return context.Request.RemoteEndPoint.Address.ToString(); }
        }

        public int RemotePort
        {
            get { return context.Request.RemoteEndPoint.Port; }
        }

        public NameValueCollection Headers
        {
            // Each call builds a new collection, separate from the listener's own header
            // collection.
            get { return new NameValueCollection(context.Request.Headers); }
        }

        public byte[] ReadBody()
        {
            // A request without a body gives an empty array rather than null, and the worker
            // request passes that array to ASP.NET as its preloaded body.
            if (!context.Request.HasEntityBody)
                return new byte[0];

            using (var body = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }

        public void SendStatus(int statusCode, string statusDescription)
        {
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = statusDescription;
        }

        public void SendHeader(string name, string value)
        {
            HttpListenerResponse response = context.Response;
            // The name is matched without regard to case. Content-Length, Transfer-Encoding and
            // Connection go to the matching response properties instead of being added as raw
            // headers.
            switch (name.ToLowerInvariant())
            {
                case "content-length":
                    // A value that is not a number throws FormatException here.
                    response.ContentLength64 = long.Parse(value);
                    break;
                case "transfer-encoding":
                    // Any transfer coding other than chunked turns chunking off.
                    response.SendChunked = value.Equals("chunked", StringComparison.OrdinalIgnoreCase);
                    break;
                case "connection":
                    // Only "close" turns keep-alive off; any other value keeps the connection
                    // open.
                    response.KeepAlive = !value.Equals("close", StringComparison.OrdinalIgnoreCase);
                    break;
                case "keep-alive":
                    // Keep-Alive is dropped rather than passed on.
                    break;
                default:
                    response.Headers.Add(name, value);
                    break;
            }
        }

        public void SendBody(byte[] data, int length)
        {
            // Only the first length bytes of data are written; the buffer may be longer.
            context.Response.OutputStream.Write(data, 0, length);
        }

        public void End()
        {
            context.Response.Close();
        }
    }
}
