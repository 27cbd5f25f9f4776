/*
 * Starts a RestfulServiceHost on a free port with one registered service and calls it through a
 * RestfulClient subclass. EchoService reads the body as JSON or as ModelSerializer binary,
 * depending on the Content-Type header. It appends the request's Resource to Text, increments
 * Number, and answers in the same encoding. The tests check the round trip in both formats, and
 * that a resource naming an unregistered service fails with a 404 RestfulException.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Velvarel.Core.Http;
using Velvarel.Core.Rest;
using Velvarel.Core.Serialization;
using Xunit;

namespace Velvarel.Tests
{
    public class RestTests
    {
        /// <summary>
        /// Public, with public settable properties, which is the shape both serializers used here
        /// fill from the body.
        /// </summary>
        public class Echo
        {
            public string Text { get; set; }

            public int Number { get; set; }
        }

        // Answers an Echo with its number incremented, in the representation it came in.
        private sealed class EchoService : IRestfulService
        {
            public void ProcessRequest(HttpContext context)
            {
                // Any value other than "application/json", including a missing header, is treated
                // as the binary model encoding.
                var contentType = context.Request.Headers["Content-Type"];
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                // Rewound so the binary serializer reads from the start; the JSON branch uses
                // ToArray, which ignores Position.
                body.Position = 0;

                Echo echo;
                if (contentType == "application/json")
                {
                    echo = JsonConvert.DeserializeObject<Echo>(Encoding.UTF8.GetString(body.ToArray()));
                }
                else
                {
                    echo = new Echo();
                    new ModelSerializer().Deserialize(body, echo);
                }

                // For resource "/Echo/1" and Text "hello" this gives "hello /Echo/1", so Resource
                // carries the full path, service name included.
                echo.Text += " " + context.Request.Resource;
                echo.Number++;

                byte[] answer;
                if (contentType == "application/json")
                {
                    answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(echo));
                }
                else
                {
                    var output = new MemoryStream();
                    new ModelSerializer().Serialize(output, echo);
                    answer = output.ToArray();
                }

                context.Response.StatusCode = (int)HttpStatusCode.OK;
                // The request's content type is echoed back, so the client decodes the answer in
                // the format it sent.
                context.Response.Headers["Content-Type"] = contentType;
                // The length is set before anything is written to the output stream.
                context.Response.ContentLength = answer.Length;
                using (var stream = context.Response.OutputStream)
                {
                    stream.Write(answer, 0, answer.Length);
                }
            }
        }

        private sealed class EchoClient : RestfulClient
        {
            /// <summary>
            /// Begin and End run back to back, so the call blocks until the answer is decoded or
            /// EndRequest throws; format picks the encoding.
            /// </summary>
            public Echo Send(Uri baseUri, string resource, Echo echo, Format format)
            {
                Echo answer;
                EndRequest(BeginRequest<Echo, Echo>("POST", baseUri, resource, echo, false, false, null, null, false, format), out answer);
                return answer;
            }
        }

        [Theory]
        [InlineData(Format.Binary)]
        [InlineData(Format.Json)]
        public void RequestReachesRegisteredService(Format format)
        {
            // Port 0 lets the host pick a free port, which is read back through LocalPort once the
            // host has started.
            var host = new RestfulServiceHost(0);
            host.Register("Echo", new EchoService());
            host.Start();
            try
            {
                var baseUri = new Uri("http://127.0.0.1:" + host.LocalPort + "/");
                var answer = new EchoClient().Send(baseUri, "/Echo/1", new Echo { Text = "hello", Number = 41 }, format);

                Assert.Equal("hello /Echo/1", answer.Text);
                Assert.Equal(42, answer.Number);
            }
            finally
            {
                // Stopped in finally, so a failed assertion does not leave the port held.
                host.Stop();
            }
        }

        /// <summary>
        /// "/Missing/1" names no registered service. The host answers 404, and the client raises a
        /// RestfulException whose Status is HttpStatus.
        /// </summary>
        [Fact]
        public void UnknownServiceIsNotFound()
        {
            var host = new RestfulServiceHost(0);
            host.Register("Echo", new EchoService());
            host.Start();
            try
            {
                var baseUri = new Uri("http://127.0.0.1:" + host.LocalPort + "/");
                var ex = Assert.Throws<RestfulException>(() => new EchoClient().Send(baseUri, "/Missing/1", new Echo(), Format.Json));

                Assert.Equal(RestfulStatus.HttpStatus, ex.Status);
                Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
            }
            finally
            {
                host.Stop();
            }
        }
    }
}
