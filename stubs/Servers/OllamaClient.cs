// Stand-in for the ollama command-line client, which can't be had here: the commands the game launches,
// talking over HTTP to the local AI server (AiServer) at OLLAMA_HOST (default 127.0.0.1:11434), with the
// real client's output. stubs/bin/ollama and stubs/bin/ollama.exe run it (Servers.exe ollama ARGS).
//   list | ls                    NAME, ID, SIZE, MODIFIED of each model
//   rm NAME...                   deletes the models
//   create NAME [-f FILE]        makes a model from a Modelfile (default ./Modelfile)
//   pull NAME                    downloads a model, with its progress
//   run NAME [PROMPT]            prints the model's answer to the prompt (else to standard input)
//   serve                        runs the AI server on OLLAMA_HOST's port, its models in OLLAMA_MODELS
// An error prints "Error: ..." on standard error and exits with 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public static class OllamaClient
    {
        sealed class ClientError : Exception
        {
            public ClientError(string message) : base(message) { }
        }

        public static int Run(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string command = args.Length > 0 ? args[0] : "";
            string[] rest = args.Skip(1).ToArray();
            try
            {
                switch (command)
                {
                    case "list": case "ls": return List();
                    case "rm": return Remove(rest);
                    case "create": return Create(rest);
                    case "pull": return Pull(rest);
                    case "run": return RunModel(rest);
                    case "serve": return Serve();
                    default:
                        Console.Error.WriteLine("Usage: ollama list | rm NAME... | create NAME [-f FILE] | pull NAME | run NAME [PROMPT] | serve");
                        return 1;
                }
            }
            catch (ClientError e)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        static int List()
        {
            var models = (JArray)Call("GET", "/api/tags", null, null)["models"];
            var rows = models.Select(m => new[]
            {
                (string)m["name"], ((string)m["digest"]).Substring(0, 12), Size((long)m["size"]), Ago((DateTime)m["modified_at"]),
            }).ToList();
            rows.Insert(0, new[] { "NAME", "ID", "SIZE", "MODIFIED" });
            int[] widths = Enumerable.Range(0, 4).Select(c => rows.Max(r => r[c].Length) + 4).ToArray();
            foreach (var r in rows)
                Console.WriteLine((r[0].PadRight(widths[0]) + r[1].PadRight(widths[1]) + r[2].PadRight(widths[2]) + r[3]).TrimEnd());
            return 0;
        }

        static int Remove(string[] names)
        {
            if (names.Length == 0) throw new ClientError("requires at least 1 arg(s), only received 0");
            foreach (string name in names)
            {
                Call("DELETE", "/api/delete", new JObject { ["model"] = name }, null);
                Console.WriteLine($"deleted '{name}'");
            }
            return 0;
        }

        static int Create(string[] args)
        {
            if (args.Length == 0 || args[0].StartsWith("-")) throw new ClientError("accepts 1 arg(s), received 0");
            string name = args[0], file = "Modelfile";
            for (int i = 1; i < args.Length; i++)
                if ((args[i] == "-f" || args[i] == "--file") && i + 1 < args.Length) file = args[++i];
            if (!File.Exists(file)) throw new ClientError($"open {file}: no such file or directory");
            Console.WriteLine("gathering model components");
            Call("POST", "/api/create", new JObject { ["model"] = name, ["modelfile"] = File.ReadAllText(file) },
                line => Console.WriteLine((string)line["status"]));
            return 0;
        }

        static int Pull(string[] args)
        {
            if (args.Length == 0) throw new ClientError("accepts 1 arg(s), received 0");
            // Each progress update from the server prints as its own line in this stub, whereas
            // the ollama client redraws progress bars in place on a terminal.
            Call("POST", "/api/pull", new JObject { ["model"] = args[0] }, line =>
            {
                long total = (long?)line["total"] ?? 0, completed = (long?)line["completed"] ?? 0;
                Console.WriteLine(total > 0
                    ? $"{line["status"]}: {completed * 100 / total,3}% {Size(completed)}/{Size(total)}"
                    : (string)line["status"]);
            });
            return 0;
        }

        static int RunModel(string[] args)
        {
            if (args.Length == 0) throw new ClientError("requires at least 1 arg(s), only received 0");
            // Every word after the model name becomes part of the prompt here, flags included, and
            // with no prompt all of standard input is read as one prompt; the ollama client parses
            // flags such as --verbose and, when standard input is a terminal, opens an interactive
            // chat instead.
            string prompt = args.Length > 1 ? string.Join(" ", args.Skip(1)) : Console.In.ReadToEnd().Trim();
            // A model the server does not have ends in the server's error in this stub, whereas
            // ollama run first pulls a missing model and then answers.
            Call("POST", "/api/generate", new JObject { ["model"] = args[0], ["prompt"] = prompt },
                line => Console.Write((string)line["response"]));
            Console.WriteLine();
            return 0;
        }

        static int Serve()
        {
            var (host, port) = AiServer.Address();
            AiServer server;
            try { server = AiServer.Start(port); }
            catch (Exception e) when (e is HttpListenerException || e is SocketException)
            {
                throw new ClientError($"listen tcp {host}:{port}: bind: address already in use");
            }
            server.Log = Console.Out;
            Console.WriteLine($"Listening on {host}:{port} (models in {server.StateFile})");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Calls the server; a streamed answer goes line by line to onLine (else the JSON answer is returned).</summary>
        // Plain HTTP/1.1 over a blocking socket: no thread pool is left running when the client exits.
        static JObject Call(string method, string path, JObject body, Action<JObject> onLine)
        {
            var (host, port) = AiServer.Address();
            byte[] data = body != null ? Encoding.UTF8.GetBytes(body.ToString()) : new byte[0];
            TcpClient tcp;
            try { tcp = new TcpClient(host, port); }
            catch (SocketException) { throw new ClientError("could not connect to ollama app, is it running?"); }
            using (tcp)
            using (var stream = tcp.GetStream())
            {
                byte[] head = Encoding.ASCII.GetBytes($"{method} {path} HTTP/1.1\r\nHost: {host}:{port}\r\nConnection: close\r\n" +
                    $"Content-Type: application/json\r\nContent-Length: {data.Length}\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(data, 0, data.Length);

                string status = ReadLine(stream) ?? "";
                int code = int.Parse(status.Split(' ')[1], CultureInfo.InvariantCulture);
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string h = ReadLine(stream); !string.IsNullOrEmpty(h); h = ReadLine(stream))
                {
                    int colon = h.IndexOf(':');
                    if (colon > 0) headers[h.Substring(0, colon).Trim()] = h.Substring(colon + 1).Trim();
                }

                JObject last = null;
                var line = new List<byte>();
                foreach (byte[] piece in Body(stream, headers))
                    foreach (byte b in piece)
                    {
                        if (b != (byte)'\n') { line.Add(b); continue; }
                        last = Line(line, code, onLine) ?? last;
                    }
                last = Line(line, code, onLine) ?? last;
                if (code >= 400) throw new ClientError(last != null ? (string)last["error"] : $"HTTP {code}");
                return last ?? new JObject();
            }
        }

        // One line of the answer: a JSON object ("error" stops the command), or plain text when not JSON.
        static JObject Line(List<byte> bytes, int code, Action<JObject> onLine)
        {
            string text = Encoding.UTF8.GetString(bytes.ToArray()).Trim();
            bytes.Clear();
            if (text == "") return null;
            JObject json;
            try { json = JObject.Parse(text); }
            catch (Newtonsoft.Json.JsonException) { json = new JObject { ["error"] = text }; }
            if (json["error"] != null && code < 400) throw new ClientError((string)json["error"]);
            if (code < 400) onLine?.Invoke(json);
            return json;
        }

        // The answer's body as it arrives: chunked, of a Content-Length, or up to the end of the connection.
        static IEnumerable<byte[]> Body(Stream stream, Dictionary<string, string> headers)
        {
            if (headers.TryGetValue("Transfer-Encoding", out var te) && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                while (true)
                {
                    string size = (ReadLine(stream) ?? "0").Split(';')[0].Trim();
                    int n = size == "" ? 0 : int.Parse(size, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if (n == 0) yield break;
                    yield return ReadExactly(stream, n);
                    ReadLine(stream);
                }
            }
            if (headers.TryGetValue("Content-Length", out var cl))
            {
                yield return ReadExactly(stream, int.Parse(cl, CultureInfo.InvariantCulture));
                yield break;
            }
            var buffer = new byte[4096];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                var piece = new byte[read];
                Buffer.BlockCopy(buffer, 0, piece, 0, read);
                yield return piece;
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var data = new byte[count];
            for (int done = 0, read; done < count; done += read)
                if ((read = stream.Read(data, done, count - done)) <= 0) throw new ClientError("the server closed the connection");
            return data;
        }

        static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
            if (b < 0 && bytes.Count == 0) return null;
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        static string Size(long bytes) =>
            bytes >= 1_000_000_000 ? (bytes / 1e9).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
            : bytes >= 1_000_000 ? (bytes / 1e6).ToString("0", CultureInfo.InvariantCulture) + " MB"
            : (bytes / 1e3).ToString("0", CultureInfo.InvariantCulture) + " KB";

        static string Ago(DateTime when)
        {
            var age = DateTime.UtcNow - when.ToUniversalTime();
            if (age.TotalSeconds < 1) return "Less than a second ago";
            if (age.TotalMinutes < 1) return $"{(int)age.TotalSeconds} second{((int)age.TotalSeconds > 1 ? "s" : "")} ago";
            if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} minute{((int)age.TotalMinutes > 1 ? "s" : "")} ago";
            if (age.TotalDays < 1) return $"{(int)age.TotalHours} hour{((int)age.TotalHours > 1 ? "s" : "")} ago";
            return $"{(int)age.TotalDays} day{((int)age.TotalDays > 1 ? "s" : "")} ago";
        }
    }
}
