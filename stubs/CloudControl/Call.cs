// Stand-in for the maker's cloud control server: one request, read and answered in CloudControlClient's formats.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;
using Velvarel.Control.Client;
using Velvarel.Core.Rest;
using Velvarel.Core.Serialization;

namespace CloudControl
{
    public sealed class Call
    {
        public static readonly object NoContent = new object();

        private static readonly ModelSerializer Binary;
        private static readonly JsonSerializer Json;

        static Call()
        {
            // The very serializers a CloudControlClient builds, with its type registrations and JSON converters.
            var client = new CloudControlClient(new Uri("http://127.0.0.1/"), string.Empty, string.Empty);
            const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
            Binary = (ModelSerializer)typeof(RestfulClient).GetField("binarySerializer", Flags).GetValue(client);
            Json = (JsonSerializer)typeof(RestfulClient).GetField("jsonSerializer", Flags).GetValue(client);
        }

        public Call(HttpListenerContext context)
        {
            Context = context;
            string raw = context.Request.RawUrl;
            int mark = raw.IndexOf('?');
            segments = (mark < 0 ? raw : raw.Substring(0, mark)).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (mark >= 0)
            {
                foreach (string pair in raw.Substring(mark + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    query[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }

            // "/api/v0/..." speaks the binary model format, the root JSON, unless the request body says otherwise.
            IsApi = segments.Length > 1 && segments[0] == "api" && segments[1] == "v0";
            string type = context.Request.ContentType;
            IsBinary = type == null ? IsApi : type.StartsWith("application/binary", StringComparison.OrdinalIgnoreCase);
            if (IsApi)
                segments = segments.Skip(2).ToArray();
        }

        private readonly string[] segments;
        private readonly Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public HttpListenerContext Context { get; private set; }

        public bool IsApi { get; private set; }

        public bool IsBinary { get; private set; }

        public string Method { get { return Context.Request.HttpMethod; } }

        public int Count { get { return segments.Length; } }

        public string Seg(int index)
        {
            return index < segments.Length ? Uri.UnescapeDataString(segments[index]) : null;
        }

        /// <summary>The relative path made of the segments from index on, without leading or trailing '/'.</summary>
        public string PathFrom(int index)
        {
            return Uri.UnescapeDataString(string.Join("/", segments.Skip(index))).Trim('/');
        }

        public string Arg(string name)
        {
            string value;
            return query.TryGetValue(name, out value) ? value : null;
        }

        public bool Flag(string name)
        {
            bool value;
            return bool.TryParse(Arg(name), out value) && value;
        }

        public static T Copy<T>(T value)
        {
            var writer = new StringWriter();
            Json.Serialize(writer, value);
            using (var reader = new JsonTextReader(new StringReader(writer.ToString())))
                return Json.Deserialize<T>(reader);
        }

        public T Read<T>() where T : new()
        {
            // Gzipped when it says "-gzip" and is binary: RestfulClient writes JSON plain under either label.
            byte[] bytes = ReadBytes();
            Stream body = new MemoryStream(bytes);
            if (bytes.Length > 1 && bytes[0] == 0x1f && bytes[1] == 0x8b)
                body = new GZipStream(body, CompressionMode.Decompress);

            if (IsBinary)
            {
                var value = new T();
                Binary.Deserialize(body, value);
                return value;
            }

            using (var reader = new JsonTextReader(new StreamReader(body)))
            {
                T value = Json.Deserialize<T>(reader);
                return value == null ? new T() : value;
            }
        }

        public byte[] ReadBytes()
        {
            var buffer = new MemoryStream();
            Context.Request.InputStream.CopyTo(buffer);
            return buffer.ToArray();
        }

        public void Reply(object body)
        {
            var bytes = new byte[0];
            HttpListenerResponse response = Context.Response;
            response.StatusCode = body == NoContent ? (int)HttpStatusCode.NoContent : (int)HttpStatusCode.OK;
            if (body != null && body != NoContent)
            {
                var stream = new MemoryStream();
                if (IsBinary)
                {
                    Binary.Serialize(stream, body);
                }
                else
                {
                    using (var writer = new StreamWriter(stream))
                        Json.Serialize(writer, body);
                }

                bytes = stream.ToArray();
                response.ContentType = IsBinary ? "application/binary" : "application/json";
            }

            Send(bytes);
        }

        public void Refuse(HttpStatusCode status, string message)
        {
            Context.Response.StatusCode = (int)status;
            Context.Response.StatusDescription = message.Replace('\r', ' ').Replace('\n', ' ');
            Send(new byte[0]);
        }

        private void Send(byte[] bytes)
        {
            Context.Response.ContentLength64 = bytes.Length;
            Context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            Context.Response.Close();
        }
    }

    /// <summary>A refusal answered with its HTTP status and message.</summary>
    public sealed class Fail : Exception
    {
        public Fail(HttpStatusCode status, string message) : base(message)
        {
            Status = status;
        }

        public HttpStatusCode Status { get; private set; }
    }
}
