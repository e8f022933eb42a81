// A plain stand-in for the language-model services, not a model: a small HTTP server on 127.0.0.1
// speaking the Anthropic Messages API and the OpenAI Responses API, whose answers are computed from
// the request by PlainModel.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModelServer
{
    /// <summary>One request the server answered, kept so a test can look at what a provider sent.</summary>
    public sealed class RecordedExchange
    {
        public string Path, RequestBody;
    }

    /// <summary>
    /// The stand-in server. <see cref="Start"/> listens on 127.0.0.1 (port 0 picks a free port) and answers
    /// POST /v1/messages and POST /v1/responses until <see cref="Stop"/>. It can run in a test's own
    /// process: point a provider's base URL at <see cref="BaseUrl"/>.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        // Dates are left as strings, so tool results come back exactly as they were sent.
        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        readonly object gate = new object();
        readonly List<RecordedExchange> exchanges = new List<RecordedExchange>();
        readonly MessagesApi messages = new MessagesApi();
        readonly ResponsesApi responses = new ResponsesApi();
        HttpListener listener;

        /// <summary>Receives one line per request; the console by default. Set to null for silence.</summary>
        public Action<string> Log { get; set; } = Console.WriteLine;

        /// <summary>The port listened on, or 0 when not running.</summary>
        public int Port { get; private set; }

        /// <summary>The base URL to give a provider, e.g. http://127.0.0.1:8790 (no trailing slash).</summary>
        public string BaseUrl => "http://127.0.0.1:" + Port;

        /// <summary>Every request answered so far, oldest first (a copy).</summary>
        public IReadOnlyList<RecordedExchange> Exchanges { get { lock (gate) return exchanges.ToArray(); } }

        /// <summary>
        /// Listens on 127.0.0.1:<paramref name="port"/> (0 = any free port) and starts answering. Returns
        /// the port. Throws an <see cref="HttpListenerException"/> when the port is taken.
        /// </summary>
        public int Start(int port = 0)
        {
            if (port == 0)
            {
                // HttpListener cannot pick a port itself, so a free one is found first.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            listener = l;
            Port = port;
            _ = AcceptLoop(l);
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

        /// <summary>Stops listening and closes open connections.</summary>
        public void Stop()
        {
            listener?.Close();
            listener = null;
            Port = 0;
        }

        /// <summary>Same as <see cref="Stop"/>.</summary>
        public void Dispose() => Stop();

        async Task AcceptLoop(HttpListener l)
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await l.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }   // Stop closed the listener
                _ = Task.Run(() => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            string text;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            JObject body;
            try { body = JsonConvert.DeserializeObject<JObject>(text, JsonSettings); }
            catch (JsonException) { body = null; }
            var request = new HttpRequest { Path = context.Request.Url.AbsolutePath, Headers = context.Request.Headers, Body = body };

            var reply = request.Path switch
            {
                "/v1/messages" => messages.Handle(request),
                "/v1/responses" => responses.Handle(request),
                _ => Reply.Json(404, new JObject { ["type"] = "error", ["error"] = new JObject { ["type"] = "not_found_error", ["message"] = "Not found: " + request.Path } }, "unknown path"),
            };

            // Recorded before the reply goes out, so a test that saw the reply also sees the request.
            lock (gate)
            {
                exchanges.Add(new RecordedExchange { Path = request.Path, RequestBody = text });
                Log?.Invoke("[model-server] " + context.Request.HttpMethod + " " + request.Path + " " + reply.Status + " " + reply.Summary);
            }

            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    /// <summary>A request as the two APIs read it: its path, headers, and body (null when not a JSON object).</summary>
    internal sealed class HttpRequest
    {
        public string Path;
        public NameValueCollection Headers;
        public JObject Body;
    }

    /// <summary>A reply to send: status, JSON body, and a short summary for the log line.</summary>
    internal sealed class Reply
    {
        public int Status;
        public string Body;
        public string Summary;

        public static Reply Json(int status, JObject body, string summary) =>
            new Reply { Status = status, Body = body.ToString(Formatting.None), Summary = summary };
    }
}
