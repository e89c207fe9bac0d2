using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Servers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Antigravity.Tests
{
    /// <summary>
    /// A game test with the local AI server's address on a free port: the game's localhost:11434 and the
    /// ollama client (stubs/bin on PATH) point there. StartAi() starts the server in the test, its models in the
    /// test's folder; a server the game starts through `ollama serve` is ended with the test.
    /// </summary>
    public abstract class AiServerTest : WebServersTest
    {
        protected readonly int AiPort;
        protected AiServer Ai;
        protected readonly string ModelsDir;
        readonly string _path = Environment.GetEnvironmentVariable("PATH");

        protected AiServerTest()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            AiPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ModelsDir = Path.Combine(DataDir, "ollama");
            Environment.SetEnvironmentVariable("UNITY_WEB_HOSTS", Servers.HostsSetting + ";localhost=127.0.0.1:" + AiPort);
            Environment.SetEnvironmentVariable("OLLAMA_HOST", "127.0.0.1:" + AiPort);
            Environment.SetEnvironmentVariable("OLLAMA_MODELS", ModelsDir);
            Environment.SetEnvironmentVariable("PATH", StubsBin + Path.PathSeparator + _path);
        }

        /// <summary>The stand-ins of the ollama client and of PowerShell.</summary>
        protected static string StubsBin => Path.Combine(Path.GetDirectoryName(Application.dataPath.TrimEnd('/')), "stubs", "bin");

        /// <summary>`ollama serve` started by hand, once its process carries the name "ollama".</summary>
        protected static Process StartOllamaServe()
        {
            var serve = Process.Start(Path.Combine(StubsBin, "ollama"), "serve");
            WaitFor(() => Process.GetProcessesByName("ollama").Any(p => p.Id == serve.Id));
            return serve;
        }

        protected AiServer StartAi() => Ai = AiServer.Start(AiPort, ModelsDir);

        /// <summary>Runs frames until the condition holds, for long waits in game time (each frame 0.02 s), 30 s at most.</summary>
        protected static void WaitLong(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < 30000) EngineLoop.Step();
            Assert.True(done(), "timed out");
        }

        /// <summary>The ollama client, run in the test process (as a player types it in a terminal).</summary>
        protected static void Ollama(params string[] args) => Assert.Equal(0, OllamaClient.Run(args));

        /// <summary>The models the server lists (its state file).</summary>
        protected string[] ModelNames()
        {
            string state = Path.Combine(ModelsDir, "models.json");
            return File.Exists(state) ? JArray.Parse(File.ReadAllText(state)).Select(m => (string)m["name"]).ToArray() : new string[0];
        }

        protected static string Text(string path) => Find(path).GetComponent<TMP_Text>().text;

        // The chat's bubbles (ChatUI), from 0.
        protected static int Bulles => Find("ChatUI/contentParent").transform.childCount;
        protected static string Bulle(int i) => Text($"ChatUI/contentParent/MessageTemplate(Clone)[{i}]/Body");

        /// <summary>Waits until the chat holds that many bubbles, the last one typed out to its end.</summary>
        protected static void AttendsBulles(int n) => WaitFor(() => Bulles == n && Bulle(n - 1).EndsWith("</size>"));

        // A story as the story site hands it (its first line names the game-master model), with its encounters.
        protected const string Histoire =
            "Nom : La Crypte Oubliée\n" +
            "Tu explores la crypte d'un ancien roi.\n" +
            "\n" +
            "[RENCONTRE:gardiens_tombeau]\n" +
            "lieu : la salle du tombeau\n" +
            "ennemis : cube_noir*2+cube_rouge*1\n" +
            "objectif : KILL_ALL\n";
        protected const string InstructionsMJ = "Tu es le maître du jeu. Tu racontes l'histoire à la deuxième personne.\n";

        /// <summary>The Modèle tab of the menu: its model dropdown (with the scene's choices), OllamaManager on it.</summary>
        protected static void StartModelTab()
        {
            Run("add OngletModele");
            Run("call OngletModele/modelDropdown.AddOptions llama3.2:3b|llama3.1:8b");
            Run("add OllamaManager OngletModele");
        }

        protected override void Stop()
        {
            Ai?.Dispose();
            // The `ollama serve` the game started (the one whose OLLAMA_HOST is this test's).
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                try
                {
                    if (File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').Contains("ollama serve")
                        && File.ReadAllText(dir + "/environ").Contains("OLLAMA_HOST=127.0.0.1:" + AiPort + "\0"))
                        Process.GetProcessById(pid).Kill();
                }
                catch (Exception) { /* gone, or not ours */ }
            }
            Environment.SetEnvironmentVariable("PATH", _path);
            Environment.SetEnvironmentVariable("OLLAMA_HOST", null);
            Environment.SetEnvironmentVariable("OLLAMA_MODELS", null);
        }
    }

    public class AiServerTests : AiServerTest
    {
        [Fact]
        public void OllamaLauncher_EndsARunningServer_StartsOllamaServe_SeesItAnswer_AndPullsTheModelWithTheProgressBarOnceConfirmed()
        {
            using (var running = StartOllamaServe())
            {
                Start<OllamaLauncher>();
                WaitFor(() => running.HasExited);
            }
            WaitFor(() => Text("OllamaLauncher/confirmText") != "");
            Assert.Contains("Modele : llama3.2:3b", Text("OllamaLauncher/confirmText"));

            Run("call OllamaLauncher.OnConfirmerTelechargement");
            var bar = Find("OllamaLauncher/progressBar").GetComponent<Slider>();
            WaitFor(() => bar.value > 0f && bar.value < 1f);
            Assert.Equal("Telechargement llama3.2:3b...", Text("OllamaLauncher/statusText"));
            WaitFor(() => !Find("OllamaLauncher/fondOllamaSetup").activeSelf);
            Assert.Equal("100%", Text("OllamaLauncher/progressText"));
            Assert.Equal(new[] { "llama3.2:3b" }, ModelNames());

            // A pull the server refuses (a model name it can't take) keeps the panel open on its error.
            Find("OllamaLauncher").GetComponent<OllamaLauncher>().defaultModel = "";
            Run("call OllamaLauncher.TesterTelechargementModele");
            Run("call OllamaLauncher.OnConfirmerTelechargement");
            WaitFor(() => Text("OllamaLauncher/statusText").StartsWith("Erreur de telechargement du modele"));
            Assert.True(Find("OllamaLauncher/fondOllamaSetup").activeSelf);
        }

        [Fact]
        public void OllamaLauncher_WithoutAServerAnswering_OffersTheInstallerDownload()
        {
            Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");   // no ollama.exe to start
            Environment.SetEnvironmentVariable("UNITY_WEB_HOSTS", Environment.GetEnvironmentVariable("UNITY_WEB_HOSTS") + ";ollama.com=127.0.0.1:" + Servers.Port);
            Start<OllamaLauncher>();
            WaitLong(() => Text("OllamaLauncher/confirmText") != "");   // after 30 s of polling localhost:11434
            Assert.StartsWith("Pour que le jeu fonctionne, Ollama doit etre installe.", Text("OllamaLauncher/confirmText"));
            Assert.Contains("[OllamaLauncher] Executable Ollama introuvable.", Errors);

            Run("call OllamaLauncher.OnConfirmerTelechargement");
            WaitFor(() => Text("OllamaLauncher/statusText") == "Erreur de telechargement. Verifiez votre connexion.");
        }
    }
}
