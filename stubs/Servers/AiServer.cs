// Stand-in for the local AI server (Ollama), which can't be had here: no model can run on this machine.
// Its HTTP API as the game and the ollama client call it, on its own port (127.0.0.1:11434). The models are
// a list kept in a state file (models.json in the folder OLLAMA_MODELS names, default
// ~/.local/share/Antigravity/ollama); nothing is generated: each answer is built from the request, and
// streamed as NDJSON (one JSON object a line) unless "stream" is false, as the real server does.
//   GET    /               "Ollama is running"
//   GET    /api/tags       {"models":[{"name","model","modified_at","size","digest","details"}]}
//   POST   /api/pull       {"model"|"name"}: progress lines {"status","digest","total","completed"}, then
//                          {"status":"success"}; the model is listed (size from its tag: "3b" is 3 billion
//                          parameters, about 2 GB)
//   POST   /api/create     {"model"|"name", "modelfile"} (FROM, SYSTEM, PARAMETER, TEMPLATE lines) or
//                          {"model", "from", "system", "parameters"}: a model made FROM another, pulled
//                          first when it is not listed (a number parameter such as num_ctx must hold a number)
//   DELETE /api/delete     {"model"|"name"}
//   POST   /api/generate   {"model","prompt"}: "response" quotes the prompt
//   POST   /api/chat       {"model","messages"}: "message" quotes the last user message, tags included
// A name without a tag is the "latest" tag. An unknown model answers 404 {"error":"model '...' not found"}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>The local AI server: start with Start(port, modelsFolder) (port 0: a free one), stop with Dispose.</summary>
    public sealed class AiServer : IDisposable
    {
        public const int DefaultPort = 11434;

        /// <summary>Delay between two streamed lines, so a client sees the answer arrive in pieces (a pull's progress: 5 times more).</summary>
        public static int StreamDelayMs = 20;

        readonly HttpListener _listener = new HttpListener();
        readonly object _lock = new object();

        public int Port { get; }
        /// <summary>The state file: the list of models.</summary>
        public string StateFile { get; }
        /// <summary>Where each request is reported ("POST /api/chat -> 200"); null: nowhere.</summary>
        public TextWriter Log { get; set; }

        AiServer(int port, string modelsFolder)
        {
            Port = port;
            Directory.CreateDirectory(modelsFolder);
            StateFile = Path.Combine(modelsFolder, "models.json");
        }

        /// <summary>The folder of the state file: OLLAMA_MODELS, else ~/.local/share/Antigravity/ollama.</summary>
        public static string DefaultModelsFolder =>
            Environment.GetEnvironmentVariable("OLLAMA_MODELS") is string s && s != "" ? s
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Antigravity", "ollama");

        /// <summary>The server's address as the ollama client reads it: OLLAMA_HOST ("host:port"), else 127.0.0.1:11434.</summary>
        public static (string host, int port) Address()
        {
            string setting = Environment.GetEnvironmentVariable("OLLAMA_HOST");
            if (string.IsNullOrEmpty(setting)) return ("127.0.0.1", DefaultPort);
            setting = Regex.Replace(setting, "^https?://", "").TrimEnd('/');
            int colon = setting.LastIndexOf(':');
            if (colon < 0) return (setting, DefaultPort);
            return (colon == 0 ? "127.0.0.1" : setting.Substring(0, colon), int.Parse(setting.Substring(colon + 1)));
        }

        /// <summary>Starts the server on this port of the machine (0: a free one), its models in that folder.</summary>
        public static AiServer Start(int port = DefaultPort, string modelsFolder = null)
        {
            if (port == 0) port = WebServers.FreePort();
            var server = new AiServer(port, modelsFolder ?? DefaultModelsFolder);
            // "*" takes every Host header: the game calls it "localhost:11434".
            server._listener.Prefixes.Add($"http://*:{port}/");
            server._listener.Start();
            new Thread(server.Serve) { IsBackground = true, Name = "AiServer" }.Start();
            return server;
        }

        void Serve() => WebServers.Serve(_listener, Answer);

        // ---------------------------------------------------------------- models (the state file)
        public sealed class Model
        {
            public string name;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string from;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string system;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string template;
            public Dictionary<string, string> parameters = new Dictionary<string, string>();
            public long size;
            public string digest;
            public DateTime modified_at;
        }

        /// <summary>The listed models, read from the state file.</summary>
        public List<Model> Models
        {
            get
            {
                lock (_lock)
                {
                    if (!File.Exists(StateFile)) return new List<Model>();
                    return JsonConvert.DeserializeObject<List<Model>>(File.ReadAllText(StateFile)) ?? new List<Model>();
                }
            }
        }

        void Save(List<Model> models)
        {
            lock (_lock) File.WriteAllText(StateFile, JsonConvert.SerializeObject(models, Formatting.Indented));
        }

        /// <summary>"name" gets the "latest" tag, as the real server reads it.</summary>
        public static string FullName(string name) => string.IsNullOrEmpty(name) || name.Contains(":") ? name : name + ":latest";

        Model Find(string name) => Models.FirstOrDefault(m => m.name == FullName(name));

        static string Digest(string text)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        // ---------------------------------------------------------------- answers
        void Answer(HttpListenerContext context)
        {
            int status = 200;
            Request request = null;
            try
            {
                request = Request.Read(context.Request);
                status = Route(request, context.Response);
            }
            catch (Exception e)
            {
                status = 500;
                TrySend(context.Response, 500, new JObject { ["error"] = e.Message });
            }
            finally
            {
                try { context.Response.Close(); } catch (Exception) { /* the client went away */ }
            }
            Log?.WriteLine($"{request?.Method} {request?.Path} -> {status}");
        }

        int Route(Request request, HttpListenerResponse response)
        {
            JObject body = request.Body.Length > 0 ? JObject.Parse(Encoding.UTF8.GetString(request.Body)) : new JObject();
            string name = (string)body["model"] ?? (string)body["name"];
            bool stream = (bool?)body["stream"] ?? true;
            switch (request.Path.TrimEnd('/'))
            {
                case "":
                    return Send(response, 200, "Ollama is running", "text/plain; charset=utf-8");
                case "/api/tags":
                    return Send(response, 200, new JObject { ["models"] = new JArray(Models.Select(Describe)) });
                case "/api/pull":
                    return Pull(response, name, stream);
                case "/api/create":
                    return Create(response, name, body, stream);
                case "/api/delete":
                    return Delete(response, name);
                case "/api/generate":
                    return Reply(response, name, stream, "response", (string)body["prompt"] ?? "");
                case "/api/chat":
                    var last = (body["messages"] as JArray ?? new JArray()).LastOrDefault(m => (string)m["role"] == "user");
                    return Reply(response, name, stream, "message", last != null ? (string)last["content"] ?? "" : "");
                default:
                    return Send(response, 404, "404 page not found", "text/plain; charset=utf-8");
            }
        }

        static JObject Describe(Model m) => new JObject
        {
            ["name"] = m.name,
            ["model"] = m.name,
            ["modified_at"] = m.modified_at.ToString("o"),
            ["size"] = m.size,
            ["digest"] = m.digest,
            ["details"] = new JObject { ["parent_model"] = m.from ?? "", ["format"] = "gguf" },
        };

        static JObject NotFound(string name) => new JObject { ["error"] = $"model '{name}' not found" };

        int Pull(HttpListenerResponse response, string name, bool stream)
        {
            if (string.IsNullOrWhiteSpace(name)) return Send(response, 400, new JObject { ["error"] = "model is required" });
            var pulled = Pulled(FullName(name), out var lines);
            lines.Add(new JObject { ["status"] = "success" });
            return Stream(response, stream, lines, 5 * StreamDelayMs, () =>
            {
                var models = Models;
                models.RemoveAll(m => m.name == pulled.name);
                models.Add(pulled);
                Save(models);
            });
        }

        /// <summary>A model as a pull brings it, and the progress lines of that pull (without the last "success").</summary>
        static Model Pulled(string full, out List<JObject> lines)
        {
            // The size follows the parameter count in the tag ("3b"), at about 0.67 byte a parameter.
            var billions = Regex.Match(full.Substring(full.IndexOf(':') + 1), @"(\d+(?:\.\d+)?)b", RegexOptions.IgnoreCase);
            double parameters = billions.Success ? double.Parse(billions.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 3;
            long size = (long)(parameters * 673_000_000);
            string digest = "sha256:" + Digest(full);
            lines = new List<JObject> { new JObject { ["status"] = "pulling manifest" } };
            for (int i = 0; i <= 10; i++)
                lines.Add(new JObject { ["status"] = "pulling " + digest.Substring(7, 12), ["digest"] = digest, ["total"] = size, ["completed"] = size * i / 10 });
            lines.Add(new JObject { ["status"] = "verifying sha256 digest" });
            lines.Add(new JObject { ["status"] = "writing manifest" });
            return new Model { name = full, size = size, digest = digest.Substring(7), modified_at = DateTime.UtcNow };
        }

        int Create(HttpListenerResponse response, string name, JObject body, bool stream)
        {
            if (string.IsNullOrWhiteSpace(name)) return Send(response, 400, new JObject { ["error"] = "model is required" });
            var model = new Model { name = FullName(name), from = (string)body["from"], system = (string)body["system"] };
            if (body["parameters"] is JObject given)
                foreach (var p in given.Properties()) model.parameters[p.Name] = p.Value.ToString();
            if (body["modelfile"] != null) ReadModelfile((string)body["modelfile"], model);

            if (string.IsNullOrEmpty(model.from))
                return Send(response, 400, new JObject { ["error"] = "no FROM line for the model was specified" });
            foreach (var p in model.parameters)
            {
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                if (IntParameters.Contains(p.Key) && !long.TryParse(p.Value, System.Globalization.NumberStyles.Integer, ci, out _))
                    return Send(response, 400, new JObject { ["error"] = $"invalid int value [{p.Value}]" });
                if (FloatParameters.Contains(p.Key) && !double.TryParse(p.Value, System.Globalization.NumberStyles.Float, ci, out _))
                    return Send(response, 400, new JObject { ["error"] = $"invalid float value [{p.Value}]" });
            }
            var models = Models;
            Model parent = Find(model.from);
            var lines = new List<JObject>();
            // A base not pulled yet is pulled first, as the real server does.
            if (parent == null) models.Add(parent = Pulled(FullName(model.from), out lines));

            model.from = parent.name;
            model.size = parent.size + Encoding.UTF8.GetByteCount(model.system ?? "");
            model.digest = Digest(JsonConvert.SerializeObject(model));
            model.modified_at = DateTime.UtcNow;
            models.RemoveAll(m => m.name == model.name);
            models.Add(model);
            Save(models);
            lines.Add(new JObject { ["status"] = "using existing layer sha256:" + parent.digest });
            lines.Add(new JObject { ["status"] = "writing manifest" });
            lines.Add(new JObject { ["status"] = "success" });
            return Stream(response, stream, lines);
        }

        // The typed parameters, checked as the real server does.
        static readonly string[] IntParameters = { "num_ctx", "num_predict", "num_gpu", "num_thread", "num_batch", "num_keep", "seed", "top_k", "repeat_last_n", "mirostat" };
        static readonly string[] FloatParameters = { "temperature", "top_p", "min_p", "typical_p", "repeat_penalty", "presence_penalty", "frequency_penalty", "mirostat_tau", "mirostat_eta" };

        /// <summary>A Modelfile: FROM, SYSTEM, TEMPLATE (one line, or between """ marks) and PARAMETER lines; '#' starts a comment.</summary>
        static void ReadModelfile(string text, Model into)
        {
            var m = Regex.Matches(text.Replace("\r\n", "\n"),
                "^[ \\t]*(FROM|SYSTEM|TEMPLATE|PARAMETER|ADAPTER|LICENSE|MESSAGE)[ \\t]+(\"\"\"([\\s\\S]*?)\"\"\"|[^\\n]*)",
                RegexOptions.Multiline | RegexOptions.IgnoreCase);
            foreach (Match line in m)
            {
                string value = line.Groups[3].Success ? line.Groups[3].Value : line.Groups[2].Value.Trim();
                switch (line.Groups[1].Value.ToUpperInvariant())
                {
                    case "FROM": into.from = value; break;
                    case "SYSTEM": into.system = value; break;
                    case "TEMPLATE": into.template = value; break;
                    case "PARAMETER":
                        string[] kv = value.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (kv.Length == 2) into.parameters[kv[0]] = kv[1].Trim();
                        break;
                }
            }
        }

        int Delete(HttpListenerResponse response, string name)
        {
            var models = Models;
            if (models.RemoveAll(m => m.name == FullName(name)) == 0) return Send(response, 404, NotFound(name));
            Save(models);
            return Send(response, 200, "", "application/json; charset=utf-8");
        }

        /// <summary>The model's answer: the request's text quoted, streamed a word at a time.</summary>
        int Reply(HttpListenerResponse response, string name, bool stream, string field, string quoted)
        {
            Model model = string.IsNullOrEmpty(name) ? null : Find(name);
            if (model == null) return Send(response, 404, NotFound(name));
            string text = "Tu dis : « " + quoted + " »";
            JObject Piece(string content, bool done)
            {
                var piece = new JObject { ["model"] = name, ["created_at"] = DateTime.UtcNow.ToString("o") };
                piece[field] = field == "message" ? (JToken)new JObject { ["role"] = "assistant", ["content"] = content } : content;
                piece["done"] = done;
                if (done) piece["done_reason"] = "stop";
                return piece;
            }
            if (!stream) return Send(response, 200, Piece(text, true));
            var lines = Regex.Matches(text, @"\S+\s*").Cast<Match>().Select(w => Piece(w.Value, false)).ToList();
            lines.Add(Piece("", true));
            return Stream(response, true, lines);
        }

        // ---------------------------------------------------------------- sending
        static int Send(HttpListenerResponse response, int status, JObject json) =>
            Send(response, status, json.ToString(Formatting.None), "application/json; charset=utf-8");

        static int Send(HttpListenerResponse response, int status, string text, string contentType)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            return status;
        }

        static void TrySend(HttpListenerResponse response, int status, JObject json)
        {
            try { Send(response, status, json); } catch (Exception) { }
        }

        /// <summary>The lines as NDJSON, one at a time (or the last one alone when not streaming); done runs before the last.</summary>
        static int Stream(HttpListenerResponse response, bool stream, List<JObject> lines, int delayMs = -1, Action done = null)
        {
            if (!stream) { done?.Invoke(); return Send(response, 200, lines[lines.Count - 1]); }
            response.StatusCode = 200;
            response.ContentType = "application/x-ndjson";
            response.SendChunked = true;
            try
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    if (i == lines.Count - 1) done?.Invoke();
                    byte[] data = Encoding.UTF8.GetBytes(lines[i].ToString(Formatting.None) + "\n");
                    response.OutputStream.Write(data, 0, data.Length);
                    response.OutputStream.Flush();
                    Thread.Sleep(delayMs < 0 ? StreamDelayMs : delayMs);
                }
            }
            catch (Exception) { /* the client stopped reading (the chat cuts a reply at a combat tag) */ }
            return 200;
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); }
            catch (Exception) { }
        }
    }
}
