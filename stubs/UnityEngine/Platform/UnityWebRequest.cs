// Stand-in for the Unity engine: UnityWebRequest, doing real HTTP through HttpClient on a background
// task. Each received chunk, the result, the error and isDone are applied on the main thread (posted
// to the player loop), so coroutines and code polling isDone across frames see the request progress.
// file:/// URLs read local files. The setting UNITY_WEB_HOSTS ("host=127.0.0.1:port;...") sends a
// request for a mapped host as plain http to that address, keeping path and query.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static HttpClient s_direct, s_default;

        readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        UnityWebRequestAsyncOperation _op;
        CancellationTokenSource _cancel;
        bool _finished;
        long _received, _length = -1;

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public float downloadProgress
        {
            get
            {
                if (isDone) return 1f;
                float p = downloadHandler != null ? downloadHandler.GetProgressInternal() : 0f;
                if (p > 0f) return p;
                return _length > 0 ? (float)_received / _length : 0f;
            }
        }

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var req = new UnityWebRequest(uri, "POST") { downloadHandler = new DownloadHandlerBuffer() };
            req.uploadHandler = new UploadHandlerRaw(formData.data) { contentType = formData.headers["Content-Type"] };
            return req;
        }

        public void SetRequestHeader(string name, string value)
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            _headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent. You cannot send it again.");
            EngineLoop.EnsureContext();
            _op = new UnityWebRequestAsyncOperation { webRequest = this };
            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            string target = url, contentType = null;
            byte[] body = uploadHandler?.data;
            if (body != null)
                contentType = _headers.TryGetValue("Content-Type", out var h) ? h : uploadHandler.contentType ?? "application/octet-stream";
            var headers = new Dictionary<string, string>(_headers);
            string verb = method ?? "GET";
            Task.Run(() => RunAsync(target, verb, headers, body, contentType, token));
            return _op;
        }

        public void Abort()
        {
            if (_op == null || _finished) return;
            _cancel?.Cancel();
            Finish(Result.ConnectionError, "Request aborted", false);
        }

        public void Dispose()
        {
            Abort();
            // Both handlers are always disposed here; Unity disposes them only while
            // disposeDownloadHandlerOnDispose and disposeUploadHandlerOnDispose are true, which is
            // their default.
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

        // ---------------------------------------------------------------- main thread
        void Post(Action action) => EngineLoop.Post(() => { if (!_finished) action(); });

        void OnHeaders(long code, long length)
        {
            responseCode = code;
            _length = length;
            if (length >= 0) downloadHandler?.ReceiveContentLengthInternal((ulong)length);
        }

        void OnChunk(byte[] chunk)
        {
            _received += chunk.Length;
            if (downloadHandler != null && !downloadHandler.ReceiveInternal(chunk))
            {
                _cancel.Cancel();
                Finish(Result.ConnectionError, "Request aborted", false);
                return;
            }
            _op._progress = downloadProgress;
        }

        void Finish(Result r, string err, bool complete)
        {
            if (_finished) return;
            _finished = true;
            if (complete && downloadHandler != null)
            {
                downloadHandler.CompleteInternal();
                if (r == Result.Success && downloadHandler._error != null) { r = Result.DataProcessingError; err = downloadHandler._error; }
            }
            else downloadHandler?.AbortInternal();
            result = r;
            error = err;
            isDone = true;
            _op.Complete();
        }

        // ---------------------------------------------------------------- background
        async Task RunAsync(string target, string verb, Dictionary<string, string> headers, byte[] body, string contentType, CancellationToken token)
        {
            try
            {
                if (target.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    string path = LocalPath(target);
                    if (!File.Exists(path)) { Post(() => Finish(Result.ConnectionError, "Cannot connect to destination host", false)); return; }
                    using (var fs = File.OpenRead(path))
                    {
                        long len = fs.Length;
                        Post(() => OnHeaders(200, len));
                        await Pump(fs, token);
                    }
                    Post(() => Finish(Result.Success, null, true));
                    return;
                }

                var uri = new Uri(target);
                string hostHeader = null;
                bool direct = uri.IsLoopback;
                string mapped = MappedAddress(uri.Host);
                if (mapped != null)
                {
                    hostHeader = uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
                    uri = new Uri("http://" + mapped + uri.PathAndQuery);
                    direct = true;
                }
                using (var msg = new HttpRequestMessage(new HttpMethod(verb), uri))
                {
                    if (hostHeader != null) msg.Headers.Host = hostHeader;
                    if (body != null)
                    {
                        msg.Content = new ByteArrayContent(body);
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }
                    foreach (var kv in headers)
                    {
                        if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value)) msg.Content?.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    }
                    using (var resp = await Client(direct).SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        long code = (long)resp.StatusCode;
                        long len = resp.Content.Headers.ContentLength ?? -1;
                        Post(() => OnHeaders(code, len));
                        using (var stream = await resp.Content.ReadAsStreamAsync())
                            await Pump(stream, token);
                        if (code >= 400)
                        {
                            string status = $"HTTP/{resp.Version.Major}.{resp.Version.Minor} {code} {resp.ReasonPhrase}";
                            Post(() => Finish(Result.ProtocolError, status, true));
                        }
                        else Post(() => Finish(Result.Success, null, true));
                    }
                }
            }
            catch (Exception e)
            {
                if (token.IsCancellationRequested) return;
                string message = Describe(e);
                Post(() => Finish(Result.ConnectionError, message, false));
            }
        }

        async Task Pump(Stream stream, CancellationToken token)
        {
            var buffer = new byte[16384];
            int n;
            while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                var chunk = new byte[n];
                Buffer.BlockCopy(buffer, 0, chunk, 0, n);
                Post(() => OnChunk(chunk));
            }
        }

        static string Describe(Exception e)
        {
            for (var x = e; x != null; x = x.InnerException)
            {
                if (x is WebException we && we.Status == WebExceptionStatus.NameResolutionFailure) return "Cannot resolve destination host";
                if (x is TaskCanceledException || x is TimeoutException) return "Request timeout";
            }
            return "Cannot connect to destination host";
        }

        static string LocalPath(string fileUrl)
        {
            string p = Uri.UnescapeDataString(fileUrl.Substring(5)).Replace('\\', '/');
            p = "/" + p.TrimStart('/');
            if (p.Length > 2 && p[2] == ':') p = p.Substring(1);   // file:///C:/...
            return p;
        }

        /// <summary>The "127.0.0.1:port" address UNITY_WEB_HOSTS maps this host to, or null.</summary>
        static string MappedAddress(string host)
        {
            string setting = Environment.GetEnvironmentVariable("UNITY_WEB_HOSTS");
            if (string.IsNullOrEmpty(setting)) return null;
            foreach (string entry in setting.Split(';'))
            {
                int eq = entry.IndexOf('=');
                if (eq > 0 && entry.Substring(0, eq).Trim().Equals(host, StringComparison.OrdinalIgnoreCase))
                    return entry.Substring(eq + 1).Trim();
            }
            return null;
        }

        static HttpClient Client(bool direct)
        {
            lock (typeof(UnityWebRequest))
            {
                if (direct) return s_direct ?? (s_direct = NewClient(false));
                return s_default ?? (s_default = NewClient(true));
            }
        }

        /// <summary>
        /// With UseCookies off, no cookie from a response is stored or sent with a later request,
        /// whereas Unity keeps a cookie cache across requests, emptied by ClearCookieCache.
        /// </summary>
        static HttpClient NewClient(bool useProxy) =>
            new HttpClient(new HttpClientHandler { UseProxy = useProxy, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture(true) };
    }
}
