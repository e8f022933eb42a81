// A plain stand-in for the language-model services, not a model: a small HTTP/1.1 server on
// 127.0.0.1 speaking the Anthropic Messages API and the OpenAI Responses API, whose answers are
// computed from the request by PlainModel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModelServer
{
    /// <summary>One request the server answered, kept so a test can look at what a provider sent.</summary>
    public sealed class RecordedExchange
    {
        public string Method, Path, RequestBody, ResponseBody;
        public int Status;
        public IReadOnlyDictionary<string, string> Headers;
    }

    /// <summary>
    /// The stand-in server. <see cref="Start"/> binds 127.0.0.1 (port 0 picks a free port) and answers
    /// POST /v1/messages and POST /v1/responses until <see cref="Stop"/>. It can run in a test's own
    /// process: point a provider's base URL at <see cref="BaseUrl"/>.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        const int MaxBody = 64 * 1024 * 1024;

        readonly object gate = new object();
        readonly HashSet<TcpClient> openClients = new HashSet<TcpClient>();
        readonly List<RecordedExchange> exchanges = new List<RecordedExchange>();
        readonly MessagesApi messages = new MessagesApi();
        readonly ResponsesApi responses = new ResponsesApi();
        TcpListener listener;
        CancellationTokenSource cts;
        Task acceptLoop;

        /// <summary>Receives one line per request; the console by default. Set to null for silence.</summary>
        public Action<string> Log { get; set; } = Console.WriteLine;

        /// <summary>The bound port, or 0 when not running.</summary>
        public int Port { get; private set; }

        /// <summary>The base URL to give a provider, e.g. http://127.0.0.1:8790 (no trailing slash).</summary>
        public string BaseUrl => "http://127.0.0.1:" + Port;

        /// <summary>Whether the server is listening.</summary>
        public bool IsRunning => listener != null;

        /// <summary>Every request answered so far, oldest first (a copy).</summary>
        public IReadOnlyList<RecordedExchange> Exchanges { get { lock (gate) return exchanges.ToArray(); } }

        /// <summary>
        /// Binds 127.0.0.1:<paramref name="port"/> (0 = any free port) and starts answering. Returns the
        /// bound port. Throws a <see cref="SocketException"/> when the port is taken.
        /// </summary>
        public int Start(int port = 0)
        {
            if (listener != null) throw new InvalidOperationException("The stand-in model server is already running on port " + Port + ".");
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            listener = l;
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            cts = new CancellationTokenSource();
            acceptLoop = AcceptLoop(l, cts.Token);
            return Port;
        }

        /// <summary>Starts a server on a free port (or the one given) and returns it.</summary>
        public static StandInServer StartNew(int port = 0, Action<string> log = null)
        {
            var server = new StandInServer();
            if (log != null) server.Log = log;
            server.Start(port);
            return server;
        }

        /// <summary>Stops listening and closes open connections. The stored conversations are kept.</summary>
        public void Stop()
        {
            var l = listener;
            if (l == null) return;
            listener = null;
            cts.Cancel();
            try { l.Stop(); } catch (Exception) { }
            lock (gate)
            {
                foreach (var c in openClients) try { c.Close(); } catch (Exception) { }
                openClients.Clear();
            }
            try { acceptLoop?.Wait(2000); } catch (Exception) { }
            Port = 0;
        }

        /// <summary>Same as <see cref="Stop"/>.</summary>
        public void Dispose() => Stop();

        async Task AcceptLoop(TcpListener l, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await l.AcceptTcpClientAsync(token).ConfigureAwait(false); }
                catch (Exception) { if (token.IsCancellationRequested) return; continue; }
                lock (gate) openClients.Add(client);
                _ = Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                var reader = new HttpReader(stream);
                var request = await reader.ReadRequest().ConfigureAwait(false);
                if (request == null) return;
                Reply reply;
                try { reply = Route(request); }
                catch (Exception ex)
                {
                    reply = Reply.Json(500, new JObject { ["type"] = "error", ["error"] = new JObject { ["type"] = "api_error", ["message"] = "stand-in server fault: " + ex.Message } }, "server fault " + ex.GetType().Name);
                }
                await WriteReply(stream, reply).ConfigureAwait(false);
                Record(request, reply);
            }
            catch (HttpFormatException ex)
            {
                try
                {
                    var reply = Reply.Json(400, new JObject { ["type"] = "error", ["error"] = new JObject { ["type"] = "invalid_request_error", ["message"] = ex.Message } }, "bad HTTP: " + ex.Message);
                    await WriteReply(client.GetStream(), reply).ConfigureAwait(false);
                    LogLine("? ? 400 " + reply.Summary);
                }
                catch (Exception) { }
            }
            catch (Exception) { /* the client went away or Stop closed the connection */ }
            finally
            {
                lock (gate) openClients.Remove(client);
                try { client.Close(); } catch (Exception) { }
            }
        }

        Reply Route(HttpRequest request)
        {
            var path = request.Path;
            var q = path.IndexOf('?');
            if (q >= 0) path = path.Substring(0, q);
            if (path.Length > 1 && path.EndsWith("/")) path = path.TrimEnd('/');

            switch (path)
            {
                case "/v1/messages":
                    if (request.Method != "POST") return MessagesApi.Error(405, "invalid_request_error", "Method " + request.Method + " is not allowed on /v1/messages; use POST.");
                    return messages.Handle(request);
                case "/v1/responses":
                    if (request.Method != "POST") return ResponsesApi.Error(405, "invalid_request_error", "Method " + request.Method + " is not allowed on /v1/responses; use POST.", null, "method_not_allowed");
                    return responses.Handle(request);
                default:
                    return Reply.Json(404, new JObject { ["type"] = "error", ["error"] = new JObject { ["type"] = "not_found_error", ["message"] = "Not found: " + request.Method + " " + path + ". The stand-in serves POST /v1/messages and POST /v1/responses." } }, "unknown path");
            }
        }

        void Record(HttpRequest request, Reply reply)
        {
            lock (gate)
                exchanges.Add(new RecordedExchange
                {
                    Method = request.Method, Path = request.Path, Headers = request.Headers,
                    RequestBody = request.BodyText, Status = reply.Status, ResponseBody = reply.Body,
                });
            LogLine(request.Method + " " + request.Path + " " + reply.Status + " " + reply.Summary);
        }

        void LogLine(string line)
        {
            var log = Log;
            if (log == null) return;
            lock (gate) { try { log("[model-server] " + line); } catch (Exception) { } }
        }

        static async Task WriteReply(Stream stream, Reply reply)
        {
            var body = Encoding.UTF8.GetBytes(reply.Body);
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(reply.Status).Append(' ').Append(ReasonPhrase(reply.Status)).Append("\r\n");
            head.Append("Content-Type: application/json\r\n");
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            // One request a connection keeps the server simple; clients open a new one each time.
            head.Append("Connection: close\r\n");
            foreach (var (name, value) in reply.Headers) head.Append(name).Append(": ").Append(value).Append("\r\n");
            head.Append("\r\n");
            var headBytes = Encoding.ASCII.GetBytes(head.ToString());
            await stream.WriteAsync(headBytes, 0, headBytes.Length).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        static string ReasonPhrase(int status) => status switch
        {
            200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 404 => "Not Found", 405 => "Method Not Allowed",
            413 => "Payload Too Large", 500 => "Internal Server Error", _ => "Status",
        };

        /// <summary>Thrown for a request that is not well-formed HTTP/1.1.</summary>
        sealed class HttpFormatException : Exception { public HttpFormatException(string message) : base(message) { } }

        /// <summary>Reads one HTTP/1.1 request: request line, headers, and a Content-Length or chunked body.</summary>
        sealed class HttpReader
        {
            readonly Stream stream;
            readonly byte[] buffer = new byte[16384];
            int pos, len;

            public HttpReader(Stream stream) { this.stream = stream; }

            async Task<bool> Fill()
            {
                if (pos < len) return true;
                len = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                pos = 0;
                return len > 0;
            }

            async Task<string> ReadLine()
            {
                var bytes = new List<byte>();
                while (true)
                {
                    if (!await Fill().ConfigureAwait(false)) return bytes.Count == 0 ? null : throw new HttpFormatException("connection closed mid-line");
                    var b = buffer[pos++];
                    if (b == '\n') break;
                    bytes.Add(b);
                    if (bytes.Count > 65536) throw new HttpFormatException("header line too long");
                }
                if (bytes.Count > 0 && bytes[bytes.Count - 1] == '\r') bytes.RemoveAt(bytes.Count - 1);
                return Encoding.Latin1.GetString(bytes.ToArray());
            }

            async Task ReadExact(MemoryStream into, long count)
            {
                while (count > 0)
                {
                    if (!await Fill().ConfigureAwait(false)) throw new HttpFormatException("connection closed mid-body");
                    var n = (int)Math.Min(count, len - pos);
                    into.Write(buffer, pos, n);
                    pos += n;
                    count -= n;
                }
            }

            public async Task<HttpRequest> ReadRequest()
            {
                var first = await ReadLine().ConfigureAwait(false);
                if (first == null) return null;
                var parts = first.Split(' ');
                if (parts.Length < 3 || !parts[2].StartsWith("HTTP/1.")) throw new HttpFormatException("bad request line: " + first);
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (true)
                {
                    var line = await ReadLine().ConfigureAwait(false);
                    if (line == null) throw new HttpFormatException("connection closed in headers");
                    if (line.Length == 0) break;
                    var colon = line.IndexOf(':');
                    if (colon <= 0) throw new HttpFormatException("bad header line: " + line);
                    var name = line.Substring(0, colon).Trim();
                    var value = line.Substring(colon + 1).Trim();
                    headers[name] = headers.TryGetValue(name, out var had) ? had + ", " + value : value;
                }

                // curl asks before sending a large body.
                if (headers.TryGetValue("Expect", out var expect) && expect.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    await stream.WriteAsync(go, 0, go.Length).ConfigureAwait(false);
                }

                var body = new MemoryStream();
                if (headers.TryGetValue("Transfer-Encoding", out var te) && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    while (true)
                    {
                        var sizeLine = await ReadLine().ConfigureAwait(false) ?? throw new HttpFormatException("connection closed in chunked body");
                        var semi = sizeLine.IndexOf(';');
                        if (semi >= 0) sizeLine = sizeLine.Substring(0, semi);
                        if (!long.TryParse(sizeLine.Trim(), System.Globalization.NumberStyles.HexNumber, null, out var size)) throw new HttpFormatException("bad chunk size");
                        if (size == 0)
                        {
                            // Trailers, up to the empty line.
                            while (!string.IsNullOrEmpty(await ReadLine().ConfigureAwait(false))) { }
                            break;
                        }
                        if (body.Length + size > MaxBody) throw new HttpFormatException("body too large");
                        await ReadExact(body, size).ConfigureAwait(false);
                        await ReadLine().ConfigureAwait(false);
                    }
                }
                else if (headers.TryGetValue("Content-Length", out var cl))
                {
                    if (!long.TryParse(cl, out var length) || length < 0) throw new HttpFormatException("bad Content-Length");
                    if (length > MaxBody) throw new HttpFormatException("body too large");
                    await ReadExact(body, length).ConfigureAwait(false);
                }

                return new HttpRequest
                {
                    Method = parts[0].ToUpperInvariant(),
                    Path = parts[1],
                    Headers = headers,
                    BodyText = Encoding.UTF8.GetString(body.ToArray()),
                };
            }
        }
    }

    /// <summary>A parsed HTTP request.</summary>
    internal sealed class HttpRequest
    {
        public string Method, Path, BodyText;
        public Dictionary<string, string> Headers;

        /// <summary>The header's value, or null when absent.</summary>
        public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
    }

    /// <summary>A reply to send: status, JSON body, extra headers, and a short summary for the log line.</summary>
    internal sealed class Reply
    {
        public int Status;
        public string Body;
        public string Summary;
        public readonly List<(string, string)> Headers = new List<(string, string)>();

        public static Reply Json(int status, JObject body, string summary) =>
            new Reply { Status = status, Body = body.ToString(Formatting.None), Summary = summary };
    }
}
