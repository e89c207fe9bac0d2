/*
 * Runs the model tab, the model menu, the chat and the GPU pack installer against the AI server
 * started by StartAi, and checks the files, model lists and texts they produce. Models are pulled
 * or created through Ollama commands beforehand, and the tests wait for the game's background work
 * with WaitFor or WaitLong before asserting. Generation is checked to need both instruction files,
 * to write the Modelfile, encounter table and log, and to hand the new model to the chat; a later
 * run rebuilds that model from its log behind a loading screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Antigravity.Combat;
using TMPro;
using UnityEngine;
using Xunit;

namespace Antigravity.Tests
{
    public class ModelTests : AiServerTest
    {
        /// <summary>
        /// Parent of the model rows; the row of index N is addressed as ModelItem(Clone)[N].
        /// </summary>
        const string Rows = "OngletModele/modelListContainer";

        string Fichier(string name) => Path.Combine(DataDir, name);

        protected override void Stop()
        {
            // Clears the GPU name and data home some tests set, so they do not carry into the next
            // test, before the base cleanup runs.
            Environment.SetEnvironmentVariable("UNITY_GRAPHICS_DEVICE_NAME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            base.Stop();
        }

        [Fact]
        public void OllamaManager_RecommendsAModel_ListsTheBaseModels_AndDeletesOneOnceConfirmed()
        {
            StartAi();
            Ollama("pull", "llama3.2:3b");
            Ollama("pull", "llama3.1:8b");
            File.WriteAllText(Fichier("Modelfile"), "FROM llama3.2:3b\n");
            Ollama("create", "Ma_Quete", "-f", Fichier("Modelfile"));
            // The recommendation text is built from this GPU name, read through the environment
            // variable.
            Environment.SetEnvironmentVariable("UNITY_GRAPHICS_DEVICE_NAME", "NVIDIA GeForce RTX 3060");

            StartModelTab();
            Assert.EndsWith("GPU : NVIDIA GeForce RTX 3060\n\nD'après cette configuration, le modèle <b>llama3.1:8b</b> est recommandé pour ce PC.",
                Text("OngletModele/recommendedModelText"));
            // Only the two pulled base models get rows; Ma_Quete, built from llama3.2:3b, has
            // none, though ModelNames shows it stays on the server.
            WaitFor(() => Find(Rows).transform.childCount == 2);
            Assert.Equal(("llama3.2:3b", "llama3.1:8b"), (Text(Rows + "/ModelItem(Clone)[0]/Name"), Text(Rows + "/ModelItem(Clone)[1]/Name")));

            Run($"click {Rows}/ModelItem(Clone)[1]/DeleteButton");
            Assert.Equal("Voulez-vous vraiment supprimer le modèle de base llama3.1:8b ?", Text("OngletModele/confirmText"));
            // Cancel hides the confirmation panel and deletes nothing; the second click reopens it
            // and ConfirmDelete removes llama3.1:8b, leaving one row.
            Run("call OngletModele.CancelDelete");
            Assert.False(Find("OngletModele/deleteConfirmPanel").activeSelf);
            Run($"click {Rows}/ModelItem(Clone)[1]/DeleteButton");
            Run("call OngletModele.ConfirmDelete");
            WaitFor(() => Find(Rows).transform.childCount == 1);
            Assert.Equal(new[] { "llama3.2:3b", "Ma_Quete:latest" }, ModelNames());
        }

        [Fact]
        public void OllamaManager_WithNoBaseModel_DownloadsLlama32ThroughPowerShell_AndTheNextRefreshListsIt()
        {
            StartAi();
            StartModelTab();
            // With no base model the tab fetches llama3.2:3b by itself; WaitLong allows for the
            // download, and the row appears only after an explicit RefreshList.
            WaitLong(() => Ai.Models.Any(m => m.name == "llama3.2:3b"));
            Run("call OngletModele.RefreshList");
            WaitFor(() => Find(Rows).transform.childCount == 1);
            Assert.Equal("llama3.2:3b", Text(Rows + "/ModelItem(Clone)/Name"));
        }

        [Fact]
        public void GenerateAIModel_WritesTheModelFileEncountersAndLog_CreatesTheModel_AndHandsItToTheChat_OnlyWithBothInstructionFiles()
        {
            StartAi();                                          // no base model yet: creating pulls it
            File.WriteAllText(Fichier("Instructions.txt"), Histoire);
            StartModelTab();
            Start<ModelSelectionMenu>();
            // The dropdown pick sets the base: the Modelfile checked below starts FROM
            // llama3.1:latest and its file name carries llama3.1_8b.
            Run("select OngletModele/modelDropdown llama3.1:8b");  // the player's first pick

            Run("call OngletModele.GenerateAIModel");
            // Instruction-mj.txt is still missing, so generation stops with this error before the
            // Generated folder is made.
            Assert.Contains("Fichiers requis manquants.", Errors);
            Assert.False(Directory.Exists(Fichier("Generated")));

            File.WriteAllText(Fichier("Instruction-mj.txt"), InstructionsMJ);
            Run("call OngletModele.GenerateAIModel");
            WaitFor(() => Find("ModelSelectionMenu/modelListContainer").transform.childCount == 1);
            Assert.Equal("La_Crypte_Oubliee:latest", Text("ModelSelectionMenu/modelListContainer/ModelButton(Clone)/Text (TMP)"));
            // Besides the new model, generation leaves the two classifiers and the llama3.1 base
            // on the server.
            Assert.Equal(new[] { "llama3.2:3b", "classificateur_attaque:latest", "classificateur_narration_attaque:latest", "llama3.1:latest", "La_Crypte_Oubliee:latest" }, ModelNames());
            // The SYSTEM block holds the MJ instructions, a newline, then the story from
            // Instructions.txt, inside triple quotes.
            Assert.Equal($"FROM llama3.1:latest\nPARAMETER num_ctx 8192\nSYSTEM \"\"\"{InstructionsMJ}\n{Histoire}\"\"\"\n",
                File.ReadAllText(Fichier("Generated/playerAI_llama3.1_8b.mdl")));
            var rencontres = JsonUtility.FromJson<RencontreTable>(File.ReadAllText(Fichier("Rencontres_La_Crypte_Oubliee.json"))).rencontres;
            // The table built from the story holds a single encounter, its enemies written as
            // name*count.
            Assert.Equal("gardiens_tombeau:cube_noir*2,cube_rouge*1", rencontres.Single().id + ":" + string.Join(",", rencontres.Single().ennemis));
            string log = File.ReadAllText(Fichier("Logs/logsConversation_La_Crypte_Oubliee.txt"));
            Assert.Contains("de base : llama3.1:latest\n\n[Instructions MJ]\n" + InstructionsMJ, log);
            Assert.Contains("[Ce qui a deja ete fait]\n", log);

            // The chat has the new model: the game master opens the story.
            AttendsBulles(2);
            Assert.Equal("La_Crypte_Oubliee:latest", OllamaChat.Instance.modelName);
            Assert.StartsWith("Tu dis : « Le joueur commence la partie", Bulle(1));

            // The classifier exists: an attack (the stand-in's answer quotes the message) gets the reminder, a plain message doesn't.
            List<string> Reponses() => OllamaChat.LireHistoriqueJson("La_Crypte_Oubliee:latest").Where(m => m.role == "assistant").Select(m => m.content).ToList();
            // Each pair is a player message and the start of the reply expected for it: an attack
            // draws the system reminder, a greeting is echoed back.
            foreach (var (message, reponse) in new[] { ("Je frappe le garde, oui !", "[Rappel système] Le joueur vient"), ("Je salue le garde", "Je salue le garde") })
            {
                int avant = Reponses().Count;
                // Waiting for the last bubble to end with </size> makes sure the previous reply
                // has finished typing before the next message is sent.
                WaitFor(() => Bulle(Bulles - 1).EndsWith("</size>"));   // the last reply is typed out
                Run("type OllamaChat/inputField " + message);
                Run("click OllamaChat/sendButton");
                WaitFor(() => Reponses().Count > avant);
                Assert.StartsWith("Tu dis : « " + reponse, Reponses().Last());
            }

            // A provocation narrated as an attack: the corrective retry waits for the reply typed whole.
            const string Provocation = "Je provoque le garde (provocation), oui, en lui montrant les dents et en grognant.";
            // With the command protocol on, the provocation draws a further reminder about the
            // narration, checked below.
            Run("set OllamaChat.enableCommandProtocol true");
            WaitFor(() => Bulle(Bulles - 1).EndsWith("</size>"));
            Run("type OllamaChat/inputField " + Provocation);
            Run("click OllamaChat/sendButton");
            WaitFor(() => Reponses().Last().StartsWith("Tu dis : « [Rappel système] Ta narration"));
            Assert.Contains("Tu dis : « " + Provocation + " »\n<size=1>", Bulle(Bulles - 1));
        }

        [Fact]
        public void AModelWithAPlayedConversation_ShowsTheLoadingScreen_IsRebuiltFromItsLog_AndTheScreenGoesAtTheFirstReply()
        {
            StartAi();
            Ollama("pull", "llama3.2:3b");
            File.WriteAllText(Fichier("Instructions.txt"), Histoire);
            File.WriteAllText(Fichier("Instruction-mj.txt"), InstructionsMJ);
            StartModelTab();
            Start<ModelSelectionMenu>();
            Run("call OngletModele.GenerateAIModel");
            // Once the log holds a game master reply the conversation counts as played;
            // modified_at is kept to prove the rebuild later.
            WaitFor(() => File.ReadAllText(Fichier("Logs/logsConversation_La_Crypte_Oubliee.txt")).Contains("[MJ] Tu dis"));
            DateTime built = Ai.Models.Single(m => m.name == "La_Crypte_Oubliee:latest").modified_at;

            // The next run: the player picks the model again.
            Restart();
            Start<LoadingScreenManager>();
            Start<ModelSelectionMenu>();
            WaitFor(() => Find("ModelSelectionMenu/modelListContainer").transform.childCount == 1);
            Run("click ModelSelectionMenu/modelListContainer/ModelButton(Clone)");
            // The click shows the loading canvas at once on the memory step; one frame later it
            // reaches model creation.
            Assert.True(Find("LoadingScreenManager/loadingCanvas").activeSelf);
            Assert.Equal("Analyse de la mémoire…", Text("LoadingScreenManager/messageText"));
            Run("frames 1");
            Assert.Equal("Création du modèle Ollama…", Text("LoadingScreenManager/messageText"));
            // The canvas hides at the first reply, its percentage then at 100 %.
            WaitFor(() => !Find("LoadingScreenManager/loadingCanvas").activeSelf);
            Assert.Equal("100 %", Text("LoadingScreenManager/percentText"));

            // Rebuilt from the log, the Modelfile takes llama3.2:3b, the only base model here, and
            // is named after the model rather than the base.
            Assert.StartsWith("FROM llama3.2:3b\nPARAMETER num_ctx 8192\nSYSTEM \"\"\"" + InstructionsMJ,
                File.ReadAllText(Fichier("Generated/playerAI_La_Crypte_Oubliee.mdl")));
            // A later modified_at proves the model was created again rather than reused.
            Assert.True(Ai.Models.Single(m => m.name == "La_Crypte_Oubliee:latest").modified_at > built);
            Assert.StartsWith("Tu dis : « Le joueur reprend sa partie", Bulle(1));
        }

        [Fact]
        public void GPUPackInstaller_DownloadsAndUnzipsTheIntelPack_KeepsItsPath_AndUninstalls_ElseSaysTheDownloadFailed()
        {
            Environment.SetEnvironmentVariable("UNITY_GRAPHICS_DEVICE_NAME", "Intel(R) Arc(TM) A770 Graphics");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Fichier("xdg"));   // LocalApplicationData
            // Routes github.com to the test's local web server, which serves nothing yet, so the
            // first install fails with a 404.
            Environment.SetEnvironmentVariable("UNITY_WEB_HOSTS", Environment.GetEnvironmentVariable("UNITY_WEB_HOSTS") + ";github.com=127.0.0.1:" + Servers.Port);
            Start<GPUPackInstaller>();
            Assert.Equal("Mode : CPU  [!] pack non installe", Text("GPUPackInstaller/gpuStatusText"));

            Run("call GPUPackInstaller.InstallIntelPack");
            WaitFor(() => Find("GPUPackInstaller/boutonInstaller").activeSelf);
            Assert.Contains("[GPUPackInstaller] Erreur téléchargement : HTTP/1.1 404 Not Found", Errors);

            using (var zip = new MemoryStream())
            {
                // The archive holds one ollama.exe that is a shell script passing its arguments to
                // ollama, so the installed pack can run here.
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry("ollama-ipex-llm-2.2.0-win/ollama.exe").Open()))
                    writer.Write("#!/usr/bin/env bash\nexec ollama \"$@\"\n");
                Servers.Downloads.Put("/ipex-llm/ipex-llm/releases/download/v2.2.0/ollama-ipex-llm-2.2.0-win.zip", zip.ToArray());
            }
            Run("call GPUPackInstaller.InstallIntelPack");
            WaitFor(() => Text("GPUPackInstaller/gpuStatusText") == "Mode : GPU (IPEX-LLM)");
            // The pack unzips under LocalApplicationData, which XDG_DATA_HOME points into the test
            // folder.
            string exe = Fichier("xdg/Antigravity/ipex-ollama/ollama-ipex-llm-2.2.0-win/ollama.exe");
            Assert.Equal(exe, PlayerPrefs.GetString("IpexLlmOllamaPath", ""));
            Assert.True(File.Exists(exe));
            Assert.True(Find("GPUPackInstaller/boutonDesinstaller").activeSelf);

            // Uninstall deletes the pack folder, clears the stored path and returns the status to
            // CPU mode.
            Run("call GPUPackInstaller.UninstallIntelPack");
            Assert.False(Directory.Exists(Fichier("xdg/Antigravity/ipex-ollama")));
            Assert.Equal("", PlayerPrefs.GetString("IpexLlmOllamaPath", ""));
            Assert.Equal("Mode : CPU  [!] pack non installe", Text("GPUPackInstaller/gpuStatusText"));
        }
    }
}
