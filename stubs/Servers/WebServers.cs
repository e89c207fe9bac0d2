// Stand-in for the game's web servers (game server, story site, update site, downloads, social API), which can't be
// had here: one HttpListener on one port of this machine hands each request to the site its Host
// header names. The engine stand-in's UNITY_WEB_HOSTS setting sends the game's requests for those
// names here, keeping the Host header; a request under another name (127.0.0.1) goes to the first site
// that knows its path. State is kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>The game's web servers on one port: start with Start(port) (0: a free port), stop with Dispose.</summary>
    public sealed class WebServers : IDisposable
    {
        public const int DefaultPort = 8080;

        readonly HttpListener _listener = new HttpListener();
        readonly List<Site> _sites = new List<Site>();
        readonly object _lock = new object();

        public int Port { get; }
        public GameServer Game { get; }
        public StorySite Stories { get; }
        public UpdateSite Updates { get; }
        public DownloadFolder Downloads { get; }
        public SocialApi Social { get; }
        public IReadOnlyList<Site> Sites => _sites;

        /// <summary>Where each request is reported ("GET host/path -> 200"); null: nowhere.</summary>
        public TextWriter Log { get; set; }

        WebServers(int port)
        {
            Port = port;
            Downloads = new DownloadFolder();
            Game = new GameServer();
            Stories = new StorySite();
            Updates = new UpdateSite(Downloads);
            Social = new SocialApi(Game);
            _sites.AddRange(new Site[] { Game, Stories, Updates, Downloads, Social });
        }

        /// <summary>Starts the servers on this port of the machine (0: a free one).</summary>
        public static WebServers Start(int port = DefaultPort)
        {
            var servers = new WebServers(port == 0 ? FreePort() : port);
            // "*" takes every Host header: the game's requests keep the server's real name.
            servers._listener.Prefixes.Add($"http://*:{servers.Port}/");
            servers._listener.Start();
            new Thread(servers.Serve) { IsBackground = true, Name = "WebServers" }.Start();
            return servers;
        }

        /// <summary>The UNITY_WEB_HOSTS value pointing every site's names at these servers.</summary>
        public string HostsSetting =>
            string.Join(";", _sites.SelectMany(s => s.Hosts).Distinct().Select(h => $"{h}=127.0.0.1:{Port}"));

        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Serve() => Serve(_listener, Answer);

        /// <summary>Hands each request the listener gets to <paramref name="answer"/> on the thread pool, until it stops.</summary>
        internal static void Serve(HttpListener listener, Action<HttpListenerContext> answer)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            Response response;
            Request request = null;
            try
            {
                request = Request.Read(context.Request);
                lock (_lock) response = Route(request);
            }
            catch (Exception e) { response = Response.Text(500, "Erreur serveur : " + e.Message); }
            try
            {
                context.Response.StatusCode = response.Status;
                context.Response.ContentType = response.ContentType;
                context.Response.ContentLength64 = response.Body.Length;
                context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
                context.Response.Close();
            }
            catch (Exception) { /* the client went away */ }
            Log?.WriteLine($"{request?.Method} {request?.Host}{request?.Path} -> {response.Status}");
        }

        Response Route(Request request)
        {
            var named = _sites.Where(s => s.Hosts.Contains(request.Host, StringComparer.OrdinalIgnoreCase)).ToList();
            foreach (var site in named.Count > 0 ? named : _sites)
            {
                var response = site.Handle(request);
                if (response != null) return response;
            }
            return Response.Text(404, "Not Found");
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); }
            catch (Exception) { }
        }
    }

    /// <summary>One web site: the host names it answers for, and its answers.</summary>
    public abstract class Site
    {
        public abstract string[] Hosts { get; }

        /// <summary>The answer to the request, or null when the path is not this site's.</summary>
        public abstract Response Handle(Request request);
    }

    /// <summary>A received request: method, host name (no port), path, query, form fields and files.</summary>
    public sealed class Request
    {
        public string Method { get; private set; }
        public string Host { get; private set; }
        /// <summary>The Host header as sent (with its port, if any).</summary>
        public string HostHeader { get; private set; }
        public string Path { get; private set; }
        public Dictionary<string, string> Query { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> Form { get; } = new Dictionary<string, string>();
        public Dictionary<string, (string fileName, byte[] data)> Files { get; } = new Dictionary<string, (string, byte[])>();
        public byte[] Body { get; private set; }

        /// <summary>A form field, or "" when absent.</summary>
        public string Field(string name) => Form.TryGetValue(name, out var v) ? v : "";

        /// <summary>The base of this server's URLs as the client named it: https://name for a mapped name, else http://address:port.</summary>
        public string BaseUrl => HostHeader.Contains(":") ? "http://" + HostHeader : "https://" + HostHeader;

        internal static Request Read(HttpListenerRequest r)
        {
            var request = new Request
            {
                Method = r.HttpMethod,
                HostHeader = r.Headers["Host"] ?? r.Url.Authority,
                Path = Uri.UnescapeDataString(r.Url.AbsolutePath),
            };
            request.Host = request.HostHeader.Split(':')[0];
            ParseUrlEncoded(r.Url.Query.TrimStart('?'), request.Query);
            using (var ms = new MemoryStream())
            {
                r.InputStream.CopyTo(ms);
                request.Body = ms.ToArray();
            }
            string type = r.ContentType ?? "";
            if (type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                ParseUrlEncoded(Encoding.UTF8.GetString(request.Body), request.Form);
            else if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                ParseMultipart(request.Body, type, request);
            return request;
        }

        static void ParseUrlEncoded(string text, Dictionary<string, string> into)
        {
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                into[key] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
        }

        // Each part: headers (Content-Disposition: form-data; name="..."[; filename="..."]), a blank line, the value.
        static void ParseMultipart(byte[] body, string contentType, Request into)
        {
            string boundary = contentType.Split(';').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))?.Substring(9).Trim('"');
            if (string.IsNullOrEmpty(boundary)) return;
            // Latin-1 keeps one char per byte, so offsets in the text are offsets in the body.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(body);
            string delimiter = "--" + boundary;
            int pos = text.IndexOf(delimiter, StringComparison.Ordinal);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                if (string.CompareOrdinal(text, start, "--", 0, 2) == 0) break;
                int next = text.IndexOf("\r\n" + delimiter, start, StringComparison.Ordinal);
                if (next < 0) break;
                int headersEnd = text.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
                if (headersEnd < 0 || headersEnd > next) break;
                string headers = text.Substring(start, headersEnd - start);
                int valueStart = headersEnd + 4;
                var value = new byte[next - valueStart];
                Buffer.BlockCopy(body, valueStart, value, 0, value.Length);
                string name = HeaderParam(headers, "name"), fileName = HeaderParam(headers, "filename");
                if (name != null)
                {
                    if (fileName != null) into.Files[name] = (fileName, value);
                    else into.Form[name] = Encoding.UTF8.GetString(value);
                }
                pos = next + 2;
            }
        }

        static string HeaderParam(string headers, string param)
        {
            var m = System.Text.RegularExpressions.Regex.Match(headers, "[;\\s]" + param + "=\"([^\"]*)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    /// <summary>An answer: status, content type, body.</summary>
    public sealed class Response
    {
        public int Status { get; private set; } = 200;
        public string ContentType { get; private set; } = "text/plain; charset=utf-8";
        public byte[] Body { get; private set; } = new byte[0];

        public static Response Text(string text) => Text(200, text);
        public static Response Text(int status, string text) =>
            new Response { Status = status, Body = Encoding.UTF8.GetBytes(text ?? "") };
        public static Response Json(JToken json) =>
            new Response { ContentType = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None)) };
        public static Response Bytes(byte[] data, string contentType) =>
            new Response { ContentType = contentType, Body = data };
    }
}
