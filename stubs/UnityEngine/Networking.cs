// Plain stand-in for the Unity engine (part: web requests), written from the project's callers, not Unity's code.
// Requests are real HTTP through the .NET HttpClient: they run on the thread pool, and the main loop reads
// isDone and the result.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>Something that finishes later; isDone turns true when it has.</summary>
    public class AsyncOperation
    {
        volatile bool done;

        public bool isDone => done;

        internal void MarkDone() => done = true;
    }
}

namespace UnityEngine.Networking
{
    /// <summary>The bytes sent as the request's body.</summary>
    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    /// <summary>Receives the answer's body.</summary>
    public abstract class DownloadHandler : IDisposable
    {
        volatile byte[] received;

        public byte[] data => received;

        /// <summary>The body as UTF-8 text; also the body of an error answer.</summary>
        public string text => received == null ? null : Encoding.UTF8.GetString(received);

        internal void Receive(byte[] bytes) => received = bytes;

        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>
    /// One HTTP request. SendWebRequest starts it on the thread pool; the operation's isDone turns true once the
    /// answer (or the failure) is in, and only then do result, responseCode, error and the download handler hold it.
    /// </summary>
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        // One client for every request, as .NET advises; each request's timeout is its own cancellation.
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly object gate = new object();
        CancellationTokenSource cancel;
        UnityWebRequestAsyncOperation operation;
        bool aborted, disposed;

        static int inFlight;

        /// <summary>How many requests are out and not yet finished; the main loop keeps to the wall clock while any are.</summary>
        internal static int InFlight => Volatile.Read(ref inFlight);

        Result outcome = Result.InProgress;
        long code;
        string errorText;

        public UnityWebRequest() { }

        public UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request gives up; 0 waits as long as it takes.</summary>
        public int timeout { get; set; }

        public bool isDone => operation != null && operation.isDone;

        public Result result { get { lock (gate) return outcome; } }

        /// <summary>The answer's HTTP status; 0 while none came.</summary>
        public long responseCode { get { lock (gate) return code; } }

        /// <summary>What went wrong: "HTTP/1.1 429 Too Many Requests" for an error answer, the failure's message otherwise.</summary>
        public string error { get { lock (gate) return errorText; } }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A header needs a name");
            requestHeaders[name] = value ?? "";
        }

        /// <summary>Starts the request; a request is sent once.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; create a new one");
            operation = new UnityWebRequestAsyncOperation();
            Interlocked.Increment(ref inFlight);
            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();

            HttpRequestMessage message;
            try { message = BuildMessage(); }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, 0, e.Message, null);
                return operation;
            }
            var token = cancel.Token;
            Task.Run(() => Run(message, token));
            return operation;
        }

        HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? "GET" : method), new Uri(url));
            if (uploadHandler?.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                var type = uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
            }
            foreach (var (name, value) in requestHeaders)
            {
                if (name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    // Body headers belong to the content; a set header wins over the upload handler's type.
                    if (message.Content == null) continue;
                    message.Content.Headers.Remove(name);
                    message.Content.Headers.TryAddWithoutValidation(name, value);
                }
                else message.Headers.TryAddWithoutValidation(name, value);
            }
            return message;
        }

        async Task Run(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (message)
                using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    var status = (int)response.StatusCode;
                    if (status >= 200 && status < 300) Finish(Result.Success, status, null, body);
                    else Finish(Result.ProtocolError, status, $"HTTP/1.1 {status} {response.ReasonPhrase ?? ""}".TrimEnd(), body);
                }
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, 0, aborted ? "Request aborted" : "Request timeout", null);
            }
            catch (Exception e)
            {
                var inner = e;
                while (inner.InnerException != null) inner = inner.InnerException;
                Finish(Result.ConnectionError, 0, inner.Message, null);
            }
        }

        void Finish(Result how, long status, string message, byte[] body)
        {
            lock (gate)
            {
                if (operation == null || operation.isDone) return;
                outcome = how;
                code = status;
                errorText = message;
                if (body != null) downloadHandler?.Receive(body);
            }
            Interlocked.Decrement(ref inFlight);
            // isDone is set last, so everything above is visible to whoever sees it true.
            operation.MarkDone();
        }

        /// <summary>Stops the request; it ends as an error, "Request aborted".</summary>
        public void Abort()
        {
            if (operation == null || operation.isDone) return;
            aborted = true;
            try { cancel?.Cancel(); } catch (ObjectDisposedException) { }
            Finish(Result.ConnectionError, 0, "Request aborted", null);
        }

        public void Dispose()
        {
            if (disposed) return;
            Abort();
            disposed = true;
            cancel?.Dispose();
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
