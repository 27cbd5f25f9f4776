/*
 * Runs LogUploader against an HttpListener on a loopback port and a proxy that stands in for
 * ICloudControlClient. Each test instance gets its own temporary log directory and its own
 * listener. A background loop records every request body and answers with the status held in
 * answer. FakeCloud authorizes each log it is asked about with a URL under the listener's prefix,
 * so uploads land in received. Each test writes log files, runs the uploader once, then checks
 * what was uploaded and which files are left on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Node.LogUploader;
using Xunit;

namespace Velvarel.Tests
{
    public class LogUploaderTests : IDisposable
    {
        /// <summary>
        /// A new name for each test instance, so no two tests share log files; Dispose deletes it
        /// with its contents.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Request bodies keyed as "METHOD /path", such as "PUT /logs/a.gz"; a second request to
        /// the same key overwrites the first body. The serve loop writes to it under a lock.
        /// </summary>
        private readonly Dictionary<string, byte[]> received = new Dictionary<string, byte[]>();
        private readonly string baseUrl;
        /// <summary>
        /// Status sent back for every request; a test sets it before running the uploader.
        /// </summary>
        private HttpStatusCode answer = HttpStatusCode.OK;

        public LogUploaderTests()
        {
            Directory.CreateDirectory(directory);
            // Binding to port 0 makes the OS pick a free loopback port. The TcpListener is stopped
            // once the number is read, so HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            baseUrl = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/logs/";
            free.Stop();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            // Serve runs on a pool thread for the whole life of the instance.
            Task.Run(() => Serve());
        }

        public void Dispose()
        {
            // Closing the listener ends the serve loop, either through IsListening turning false
            // or through the pending GetContext throwing.
            listener.Close();
            Directory.Delete(directory, true);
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
                    // GetContext throws once the listener is closed, and returning here ends the
                    // loop.
                    return;
                }

                using (var body = new MemoryStream())
                {
                    // The whole body is read before the response is closed, so the stored bytes
                    // are the complete upload.
                    context.Request.InputStream.CopyTo(body);
                    lock (received) received[context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath] = body.ToArray();
                }

                context.Response.StatusCode = (int)answer;
                context.Response.Close();
            }
        }

        // Cloud control authorizing every log it is asked about, with an upload URL on the listener.
        private sealed class FakeCloud : RealProxy
        {
            /// <summary>
            /// Each authorized log maps to this prefix plus its name, so a log named a.gz is put to
            /// /logs/a.gz on the listener.
            /// </summary>
            private readonly string baseUrl;
            /// <summary>
            /// Returned as the user name; the first test checks that the uploader asks about this
            /// same id.
            /// </summary>
            public readonly OverlayId NodeId = OverlayId.Random();
            public OverlayId AskedFor;

            /// <summary>
            /// A RealProxy over the interface type gives a transparent proxy that implements
            /// ICloudControlClient and routes every call to Invoke.
            /// </summary>
            public FakeCloud(string baseUrl) : base(typeof(ICloudControlClient))
            {
                this.baseUrl = baseUrl;
            }

            public ICloudControlClient Client { get { return (ICloudControlClient)GetTransparentProxy(); } }

            /// <summary>
            /// Dispatches on the method name, and any other member returns null. The Begin case
            /// returns a completed Task, which comes back as the End call's first argument, where
            /// its Result is unwrapped.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                object result = null;
                switch (call.MethodName)
                {
                    case "get_UserName":
                        result = NodeId.ToString();
                        break;
                    case "BeginRetrieveAuthorizeLogs":
                        AskedFor = (OverlayId)call.Args[0];
                        var logs = ((CollectLogRequest)call.Args[1]).Logs;
                        result = Task.FromResult(new CollectLogResponse { AuthorizedLogs = logs.ToDictionary(l => l, l => baseUrl + l) });
                        break;
                    case "EndRetrieveAuthorizeLogs":
                        result = ((Task<CollectLogResponse>)call.Args[0]).Result;
                        break;
                }

                // No out arguments are returned.
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>
        /// setup.log should be uploaded gzip-compressed under a name that begins with "setup.log.",
        /// and the rotated .gz log should be uploaded byte for byte. Both must then be deleted,
        /// leaving only pelbevia.log in the directory.
        /// </summary>
        [Fact]
        public void CompressesSetupLogUploadsAndDeletesTheLogs()
        {
            File.WriteAllText(Path.Combine(directory, "setup.log"), "setup done");
            File.WriteAllBytes(Path.Combine(directory, "pelbevia.log.1.gz"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(directory, "pelbevia.log"), "current");
            var cloud = new FakeCloud(baseUrl);

            new LogUploader(cloud.Client, new LogUploaderClient(), directory).Run();

            Assert.Equal(cloud.NodeId, cloud.AskedFor);
            Assert.Equal(new byte[] { 1, 2, 3 }, received["PUT /logs/pelbevia.log.1.gz"]);
            // Single fails if the setup log went up under more than one name; the rest of the name
            // after "setup.log." is not checked.
            var setup = received.Single(r => r.Key.StartsWith("PUT /logs/setup.log.")).Value;
            using (var reader = new StreamReader(new GZipStream(new MemoryStream(setup), CompressionMode.Decompress)))
            {
                Assert.Equal("setup done", reader.ReadToEnd());
            }

            Assert.Equal(new[] { "pelbevia.log" }, Directory.GetFiles(directory).Select(Path.GetFileName).ToArray());
        }

        /// <summary>
        /// With every PUT answered 403 Forbidden, the uploader must stop after three requests and
        /// delete none of the five logs.
        /// </summary>
        [Fact]
        public void RefusedUploadsLeaveTheLogsAndStopAfterThreeFailures()
        {
            answer = HttpStatusCode.Forbidden;
            for (int i = 1; i <= 5; i++)
            {
                File.WriteAllBytes(Path.Combine(directory, "zenravex.log." + i + ".gz"), new byte[] { (byte)i });
            }

            new LogUploader(new FakeCloud(baseUrl).Client, new LogUploaderClient(), directory).Run();

            // The five files have five different paths, so a count of three means exactly three
            // requests reached the listener.
            Assert.Equal(3, received.Count);
            Assert.Equal(5, Directory.GetFiles(directory, "*.gz").Length);
        }
    }
}
