/*
 * Serves a fixed plain-text line to GET requests so a client can confirm the port is reachable;
 * any other method raises an HttpException with NotImplemented.
 */
namespace Velvarel.Node.Configuration
{
    using System.IO;
    using System.Net;
    using System.Text;
    using Velvarel.Core.Http;
    using Velvarel.Core.Rest;

    public class SimpleStatisticsService : IRestfulService
    {
        private HttpServer httpServer;

        public SimpleStatisticsService(HttpServer httpServer)
        {
            this.httpServer = httpServer;
        }

        public void ProcessRequest(HttpContext context)
        {
            // The method check ignores case, so "get" is accepted too.
            if (!context.Request.Method.Equals("GET", System.StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpException(HttpStatusCode.NotImplemented, string.Format("don't know how to handle {0} requests.", context.Request.Method));
            }

            context.Response.StatusCode = (int)HttpStatusCode.OK;
            context.Response.StatusDescription = "OK";
            context.Response.Headers["Content-Type"] = "text/plain";

            var utf8 = new UTF8Encoding();
            var outgoingBuffer = utf8.GetBytes("Velvarel Device Configuration - Port Forwarding Test");
            // The content length is set from the encoded byte count before writing, and the output
            // stream is disposed once the body is written.
            context.Response.ContentLength = outgoingBuffer.Length;

            using (Stream responseStream = context.Response.OutputStream)
            {
                responseStream.Write(outgoingBuffer, 0, outgoingBuffer.Length);
            }
        }
    }
}
