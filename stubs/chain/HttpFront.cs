// Stand-in for the web servers behind the fixed URLs in the wallet's code: an HTTP proxy on
// 127.0.0.1 for HTTP_PROXY (absolute-URI requests) and HTTPS_PROXY (CONNECT, with TLS ended by a
// certificate of the stand-in's authority for the named host), which answers each request from a
// route table of host and path prefix. Ranges of a GET's answer are served as asked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ChainStandIn
{
    /// <summary>
    /// A request the front answers: Host without its port, Path without its query.
    /// </summary>
    public class FrontRequest
    {
        public string Method { get; set; }
        public string Host { get; set; }
        public string Path { get; set; }
        public string Query { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public byte[] Body { get; set; }
    }

    public class FrontResponse
    {
        public int Status { get; set; } = 200;
        public string ContentType { get; set; } = "application/octet-stream";
        public byte[] Body { get; set; } = new byte[0];
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        public static FrontResponse Json(object value, int status = 200)
        {
            return new FrontResponse { Status = status, ContentType = "application/json", Body = JsonSerializer.SerializeToUtf8Bytes(value) };
        }
    }

    class HttpFront
    {
        class Route
        {
            public string Host;
            public string Prefix;
            public Func<FrontRequest, FrontResponse> Handler;
        }

        /// <summary>
        /// Reads lines and bodies from a connection without reading past the request.
        /// </summary>
        class Reader
        {
            readonly Stream stream;
            readonly byte[] buffer = new byte[8192];
            int position, length;

            public Reader(Stream stream)
            {
                this.stream = stream;
            }

            async Task<bool> Fill()
            {
                position = 0;
                length = await stream.ReadAsync(buffer, 0, buffer.Length);
                return length > 0;
            }

            public async Task<string> ReadLine()
            {
                var line = new MemoryStream();
                while (true)
                {
                    if (position == length && !await Fill())
                        return line.Length > 0 ? Encoding.ASCII.GetString(line.ToArray()) : null;
                    byte b = buffer[position++];
                    if (b == '\n')
                        return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
                    line.WriteByte(b);
                }
            }

            public async Task<byte[]> ReadBytes(int count)
            {
                var result = new byte[count];
                for (int done = 0; done < count;)
                {
                    if (position == length && !await Fill())
                        throw new EndOfStreamException();
                    int n = Math.Min(count - done, length - position);
                    Array.Copy(buffer, position, result, done, n);
                    position += n;
                    done += n;
                }
                return result;
            }
        }

        readonly CertificateAuthority authority;
        readonly TcpListener listener;
        readonly List<Route> routes = new List<Route>();
        readonly List<TcpClient> clients = new List<TcpClient>();

        public HttpFront(CertificateAuthority authority, int port)
        {
            this.authority = authority;
            listener = Loopback.Listen(port, Accept);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Stop()
        {
            listener.Stop();
            lock (clients)
                foreach (var client in clients)
                    client.Dispose();
        }

        /// <summary>
        /// Answers the requests to a host whose path starts with the prefix; the longest
        /// matching prefix wins.
        /// </summary>
        public void AddRoute(string host, string pathPrefix, Func<FrontRequest, FrontResponse> handler)
        {
            lock (routes)
                routes.Add(new Route { Host = host, Prefix = pathPrefix, Handler = handler });
        }

        void Accept(TcpClient client)
        {
            lock (clients)
                clients.Add(client);
            _ = Serve(client);
        }

        async Task Serve(TcpClient client)
        {
            Stream stream = client.GetStream();
            var reader = new Reader(stream);
            string tlsHost = null;
            try
            {
                string requestLine;
                while ((requestLine = await reader.ReadLine()) != null)
                {
                    if (requestLine.Length == 0)
                        continue;
                    var parts = requestLine.Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while (!string.IsNullOrEmpty(line = await reader.ReadLine()))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0)
                            headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }

                    if (parts[0] == "CONNECT")
                    {
                        tlsHost = parts[1].Split(':')[0];
                        await Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        var tls = new SslStream(stream);
                        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = authority.GetServerCertificate(tlsHost) });
                        stream = tls;
                        reader = new Reader(tls);
                        continue;
                    }

                    var request = new FrontRequest { Method = parts[0], Headers = headers };
                    if (headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        await Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    request.Body = await ReadBody(reader, headers);

                    string target = parts[1];
                    if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                    {
                        request.Host = uri.Host;
                        target = uri.PathAndQuery;
                    }
                    else
                        request.Host = headers.TryGetValue("Host", out string host) ? host.Split(':')[0] : tlsHost;
                    int query = target.IndexOf('?');
                    request.Path = query < 0 ? target : target.Substring(0, query);
                    request.Query = query < 0 ? "" : target.Substring(query + 1);

                    var response = Dispatch(request);
                    if (request.Method == "GET" && response.Status == 200 && headers.TryGetValue("Range", out string range))
                        response = ApplyRange(response, range);
                    await WriteResponse(stream, response);
                    // Only a Connection: close header ends the connection here, so after an
                    // HTTP/1.0 request without keep-alive this loop waits for another request,
                    // where an HTTP/1.1 server closes the connection once it has answered.
                    if (headers.TryGetValue("Connection", out string connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase))
                        break;
                }
            }
            catch (Exception)
            {
                // The client left, or the server stops.
            }
            finally
            {
                lock (clients)
                    clients.Remove(client);
                client.Dispose();
            }
        }

        static async Task<byte[]> ReadBody(Reader reader, Dictionary<string, string> headers)
        {
            if (headers.TryGetValue("Content-Length", out string contentLength))
                return await reader.ReadBytes(int.Parse(contentLength, CultureInfo.InvariantCulture));
            if (!headers.TryGetValue("Transfer-Encoding", out string encoding) || !encoding.Contains("chunked"))
                return new byte[0];
            var body = new MemoryStream();
            while (true)
            {
                int size = int.Parse((await reader.ReadLine()).Split(';')[0], NumberStyles.HexNumber);
                if (size > 0)
                    body.Write(await reader.ReadBytes(size));
                await reader.ReadLine();
                if (size == 0)
                    return body.ToArray();
            }
        }

        FrontResponse Dispatch(FrontRequest request)
        {
            Route route;
            lock (routes)
                route = routes.Where(r => string.Equals(r.Host, request.Host, StringComparison.OrdinalIgnoreCase) && request.Path.StartsWith(r.Prefix, StringComparison.Ordinal))
                    .OrderByDescending(r => r.Prefix.Length).FirstOrDefault();
            if (route == null)
                return FrontResponse.Json(new { error = "not found" }, 404);
            try
            {
                return route.Handler(request) ?? FrontResponse.Json(new { error = "not found" }, 404);
            }
            catch (Exception e)
            {
                return FrontResponse.Json(new { error = e.Message }, 500);
            }
        }

        /// <summary>
        /// "bytes=FROM-TO", "bytes=FROM-" or "bytes=-LAST"; 416 when it starts past the end.
        /// </summary>
        static FrontResponse ApplyRange(FrontResponse response, string range)
        {
            var bounds = range.Substring(range.IndexOf('=') + 1).Split(',')[0].Split('-');
            long length = response.Body.Length;
            long from, to;
            if (bounds[0].Length == 0)
            {
                from = Math.Max(0, length - long.Parse(bounds[1], CultureInfo.InvariantCulture));
                to = length - 1;
            }
            else
            {
                from = long.Parse(bounds[0], CultureInfo.InvariantCulture);
                to = bounds[1].Length == 0 ? length - 1 : Math.Min(length - 1, long.Parse(bounds[1], CultureInfo.InvariantCulture));
            }
            if (from >= length || to < from)
            {
                var refused = new FrontResponse { Status = 416 };
                refused.Headers["Content-Range"] = "bytes */" + length;
                return refused;
            }
            var partial = new FrontResponse { Status = 206, ContentType = response.ContentType, Body = response.Body.Skip((int)from).Take((int)(to - from + 1)).ToArray() };
            partial.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + length;
            return partial;
        }

        static async Task WriteResponse(Stream stream, FrontResponse response)
        {
            var head = new StringBuilder();
            // The reason phrase is the HttpStatusCode name, such as PartialContent or
            // RequestedRangeNotSatisfiable, where HTTP servers send the standard phrase with
            // spaces, such as Partial Content; clients that read only the status number see no
            // difference.
            head.Append("HTTP/1.1 ").Append(response.Status).Append(' ').Append((HttpStatusCode)response.Status).Append("\r\n");
            head.Append("Content-Type: ").Append(response.ContentType).Append("\r\n");
            head.Append("Content-Length: ").Append(response.Body.Length).Append("\r\n");
            foreach (var header in response.Headers)
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            head.Append("\r\n");
            await Write(stream, head.ToString());
            await stream.WriteAsync(response.Body);
            await stream.FlushAsync();
        }

        static async Task Write(Stream stream, string text)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
            await stream.FlushAsync();
        }
    }
}
