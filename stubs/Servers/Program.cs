// Stand-in for the servers the game talks to, which can't be had here: starts them on this machine and
// serves until killed. Usage: mono Servers.exe [--port N] [--version V] [--ai-port N] [--downloads DIR]
//   --port N     the port of the game's web servers (default 8080)
//   --version V  the game version the update site publishes (default 1.0.0, the game's own version)
//   --ai-port N  the port of the local AI server (default OLLAMA_HOST's, else 11434)
//   --downloads DIR  files put in the download folder, at their path under DIR
// `mono Servers.exe ollama ARGS` is the ollama command-line client instead (OllamaClient.cs).
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Servers
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "ollama") return OllamaClient.Run(args.Skip(1).ToArray());
            int port = WebServers.DefaultPort, aiPort = AiServer.Address().port;
            string version = null, downloads = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--version" && i + 1 < args.Length) version = args[++i];
                else if (args[i] == "--ai-port" && i + 1 < args.Length) aiPort = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--downloads" && i + 1 < args.Length) downloads = args[++i];
                else
                {
                    Console.Error.WriteLine("Usage: mono Servers.exe [--port N] [--version V] [--ai-port N] [--downloads DIR]");
                    return 2;
                }
            }

            var servers = WebServers.Start(port);
            servers.Log = Console.Out;
            if (version != null) servers.Updates.Publish(version);
            if (downloads != null) servers.Downloads.PutFolder(downloads);
            try
            {
                var ai = AiServer.Start(aiPort);
                ai.Log = Console.Out;
                Console.Out.WriteLine($"Local AI server on http://127.0.0.1:{ai.Port}/ (models in {ai.StateFile})");
            }
            catch (Exception e) { Console.Out.WriteLine($"Local AI server not started on port {aiPort}: {e.Message}"); }
            Console.Out.WriteLine($"Web servers on http://127.0.0.1:{servers.Port}/ (update site publishes {servers.Updates.Version})");
            Console.Out.WriteLine("UNITY_WEB_HOSTS=" + servers.HostsSetting);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
