/*
 * Drives the chat scene end to end against a local model. StartChat pulls a base model with the
 * Ollama command line and builds a story model from a Modelfile that holds the game-master
 * instructions and the story. It then saves the story's encounters, starts the chat's components,
 * selects that model and waits for the two opening bubbles. Tests type into the scene's input
 * field, wait on bubble counts, and check the bubbles, the saved JSON history, the conversation
 * log and the state that reply tags change. The online test adds a second game process and the
 * network relay.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Antigravity.Combat;
using Antigravity.IA;
using Antigravity.IA.Networking;
using Antigravity.Networking;
using Antigravity.Personnage;
using UnityEngine;
using Xunit;

namespace Antigravity.Tests
{
    public class ChatTests : AiServerTest
    {
        /// <summary>
        /// Resolves a name under the test's data directory, where the Modelfile, the conversation
        /// log and the second player's folder are placed.
        /// </summary>
        string Fichier(string name) => Path.Combine(DataDir, name);

        /// <summary>The chat scene, its commands on, with the game master of the story chosen (as ModelSelectionMenu hands it on).</summary>
        void StartChat()
        {
            StartAi();
            Ollama("pull", "llama3.2:3b");
            // The SYSTEM block is the game-master instructions followed directly by the story
            // text, so the created model carries both.
            File.WriteAllText(Fichier("Modelfile"), "FROM llama3.2:3b\nSYSTEM \"\"\"" + InstructionsMJ + Histoire + "\"\"\"\n");
            Ollama("create", "La_Crypte", "-f", Fichier("Modelfile"));
            // Encounters are parsed from the same story text and saved under the model name, so a
            // RENCONTRE tag can later start one by its id.
            RencontreParser.ExtractAndSave(Histoire, "La_Crypte");
            Start<OllamaChat>();
            Start<GameActionExecutor>();
            Start<CharacterManager>();
            Start<CombatBridge>();
            Start<GameStateManager>();
            Start<ModelSelectionMenu>();
            // The command protocol is switched on before the model is selected, so tags in replies
            // are acted on from the first exchange.
            Run("set OllamaChat.enableCommandProtocol true");
            Run("call ModelSelectionMenu.SelectModel La_Crypte");
            // Selecting the model yields two bubbles, so every later bubble index counts up from
            // 2.
            AttendsBulles(2);
        }

        static void Dis(string message)
        {
            // Goes through the UI as a player would: the text is typed into the field and then the
            // send button is clicked.
            Run("type OllamaChat/inputField " + message);
            Run("click OllamaChat/sendButton");
        }

        /// <summary>
        /// Reads the history saved under the tagged model name; Skip(2) below drops its first two
        /// entries, matching the two opening bubbles.
        /// </summary>
        List<OllamaMessage> Historique() => OllamaChat.LireHistoriqueJson("La_Crypte:latest");

        [Fact]
        public void OllamaChat_ShowsTheStreamedReply_SavesTheExchange_AndItsTagsChangeTheCharacterRollDiceAndStartTheCombat()
        {
            StartChat();
            Run("click OllamaChat/sendButton");   // nothing typed: nothing sent
            Assert.Equal(2, Bulles);

            Dis("J'ouvre la porte [PV:-5] [MANA:-3] [STAT: Force, +2, 10s] [BUFF: Rage, 5s]");
            AttendsBulles(4);
            Run("frames 1");                                     // the tags act once the reply is typed
            Assert.Equal("J'ouvre la porte [PV:-5] [MANA:-3] [STAT: Force, +2, 10s] [BUFF: Rage, 5s]", Bulle(2));
            // The reply bubble shows the text with its four tags removed, each leaving a space
            // behind, while the history below keeps them.
            Assert.StartsWith("Tu dis : « J'ouvre la porte     »", Bulle(3));
            var perso = CharacterManager.Instance;
            // These values follow from the tags: HP 95 after −5, mana 97 after −3, Force 12 after
            // +2, and a single Rage buff.
            Assert.Equal((95, 97, 12), (perso.HP, perso.Mana, perso.CurrentStats.Single(s => s.Name == "Force").Value));
            Assert.Equal("Rage", perso.CurrentBuffs.Single().Name);
            var dernier = Historique().Skip(2).Select(m => m.role + ": " + m.content);
            Assert.Equal(new[]
            {
                "user: J'ouvre la porte [PV:-5] [MANA:-3] [STAT: Force, +2, 10s] [BUFF: Rage, 5s]",
                "assistant: Tu dis : « J'ouvre la porte [PV:-5] [MANA:-3] [STAT: Force, +2, 10s] [BUFF: Rage, 5s] »",
            }, dernier);
            // The log strips the tags from the player's line and trims it, but writes the reply as
            // its bubble shows it, with the spaces kept.
            Assert.EndsWith("[Joueur] J'ouvre la porte\n[MJ] Tu dis : « J'ouvre la porte     »\n",
                File.ReadAllText(Fichier("Logs/logsConversation_La_Crypte.txt")));

            // A dice request is rolled once the reply is typed whole, and sent back to the game master.
            Dis("Je tente ma chance [DICE_REQUEST:2d6] et je lance les dés en retenant mon souffle !");
            Run("wait 3");                                       // paced as the Player runs it: the reply is typed after the stream ends
            // Eight bubbles: the four before, the player's message (4), the reply (5), the roll
            // (6) and the game master's answer to the roll (7).
            AttendsBulles(8);
            Assert.StartsWith("Tu dis : « Je tente ma chance  et je lance les dés en retenant mon souffle ! »\n", Bulle(5));
            var jet = Regex.Match(Bulle(6), @"^\[JET DE DÉ 2d6 : (\d+)\]$");
            Assert.True(jet.Success, Bulle(6));
            // A 2d6 roll lies between 2 (two ones) and 12 (two sixes).
            Assert.InRange(int.Parse(jet.Groups[1].Value), 2, 12);

            // A combat the player survives for its 2 s: the result goes back to the game master, who answers it.
            Dis("Deux gobelins surgissent ! [COMBAT: ennemis=gobelin*2, objectif=SURVIVE_TIMER:2] Et la suite.");
            // The COMBAT tag moves the state to Combat and spawns enemies named by type and index,
            // so two goblins include gobelin_2.
            WaitFor(() => GameStateManager.Instance.CurrentState == GameState.Combat);
            Assert.NotNull(Find("ArenaSetup/gobelin_2"));
            WaitFor(() => GameStateManager.Instance.CurrentState == GameState.Resolution);
            const string Resultat = "[COMBAT_RESULT] Issue : Victoire. Ennemis vaincus : 0/2. Durée : 2 s.";
            // A win after the 2 s with no enemy killed; the test waits for the model's echo of
            // this result in the history, then looks for it in any bubble.
            WaitFor(() => Historique().Last().content == "Tu dis : « " + Resultat + " »");
            Assert.Contains(Enumerable.Range(0, Bulles).Select(Bulle), b => b.Contains(Resultat));
        }

        [Fact]
        public void AMessageSentWhileTheReplyIsTypedOut_WaitsInTheField_AndTheReplyStaysWholeInItsBubble()
        {
            StartChat();
            const string Long = "Je fouille la salle de fond en comble, pierre par pierre, en quête d'un passage secret.";
            Dis(Long);
            Dis("Un loup bloque le passage");                    // while the classifier answers: it waits in the field
            Assert.Equal("Un loup bloque le passage", Find("OllamaChat/inputField").GetComponent<TMPro.TMP_InputField>().text);
            WaitFor(() => Historique().Last().content == "Tu dis : « " + Long + " »");   // streamed whole, still being typed
            // The history already holds the whole reply while bubble 3 is still being typed, which
            // shows as the bubble not yet ending with its closing size tag.
            Assert.False(Bulle(3).EndsWith("</size>"));
            // A second send while the reply is still typed adds no bubble, so AttendsBulles(4)
            // still finds only the first message and its reply.
            Dis("Un loup bloque le passage");
            AttendsBulles(4);
            Assert.StartsWith("Tu dis : « " + Long + " »", Bulle(3));

            Run("click OllamaChat/sendButton");                  // typed out: the message in the field goes
            AttendsBulles(6);
            // Once the click sends the waiting text, it becomes bubble 4, and its reply becomes
            // bubble 5.
            Assert.Equal("Un loup bloque le passage", Bulle(4));
        }

        [Fact]
        public void ARencontreTag_StartsTheEncounterWrittenInTheStory_AnUnknownOneStartsNothing()
        {
            StartChat();
            // An id that is not among the saved encounters leaves the state at Exploration after
            // the reply has come.
            Dis("Je descends [RENCONTRE:inconnue]");
            AttendsBulles(4);
            Assert.Equal(GameState.Exploration, GameStateManager.Instance.CurrentState);

            // gardiens_tombeau is an encounter written in the story; its two black cubes and one
            // red cube are expected by name in the arena.
            Dis("J'entre dans la salle du tombeau [RENCONTRE:gardiens_tombeau]");
            WaitFor(() => GameStateManager.Instance.CurrentState == GameState.Combat);
            foreach (string ennemi in new[] { "cube_noir_1", "cube_noir_2", "cube_rouge_1" })
                Assert.NotNull(Find("ArenaSetup/" + ennemi));
        }

        [Fact]
        public void DiceRollButton_PostsARollToTheGameMaster()
        {
            StartChat();
            Start<DiceRollButton>();
            Run("click DiceRollButton");
            AttendsBulles(4);
            // The button's roll takes bubble 2 with no typed message before it, and a d20 lies in
            // 1..20.
            var jet = Regex.Match(Bulle(2), @"^\[JET DE DÉ d20 : (\d+)\]$");
            Assert.True(jet.Success, Bulle(2));
            Assert.InRange(int.Parse(jet.Groups[1].Value), 1, 20);
            // The roll text went to the game master, whose echo is the last history entry.
            Assert.Equal("Tu dis : « " + Bulle(2) + " »", Historique().Last().content);
        }

        [Fact]
        public void Online_APlayersMessage_ShowsOnTheOtherPlayersChatAsTheirs_AndEachPlayersAIProcessesIt_WithoutTheRelayNothingIsSent()
        {
            // Collects every logged message so that the final warning can be checked; the finally
            // block removes the handler so it does not outlive the test.
            var avertissements = new List<string>();
            Application.LogCallback note = (message, stack, type) => avertissements.Add(message);
            Application.logMessageReceived += note;
            try
            {
                // lea hosts a session; the scene's NetworkManager holds the chat relay.
                Servers.Game.AddUser("lea", "lea@exemple.fr", "secret");
                StartChat();
                Start<ConnectionCompte>();
                Run("call ConnectionCompte.LoginWithCredentials lea secret");
                Run("add NetworkManager");
                Run("add NetworkBootstrap");
                Run("add RelayConnectionManager");
                // Relay hosting waits for both the game account login and the Unity Authentication
                // sign-in.
                WaitFor(() => ConnectionCompte.LoggedInUser != null && Unity.Services.Authentication.AuthenticationService.Instance.IsSignedIn);
                Run("call RelayConnectionManager.HostAsync");
                // The join code only exists once hosting has succeeded; noe's game joins with it
                // below.
                WaitFor(() => RelayConnectionManager.Instance.CurrentJoinCode != null);

                // noe's game, with the same game master, joins it.
                using (var noe = new OtherPlayer(Fichier("noe"), "OllamaChat", "GameActionExecutor", "CharacterManager", "ModelSelectionMenu"))
                {
                    // noe's commands repeat lea's setup, join with lea's code, wait for its
                    // GameActionExecutor to log HP, and print the Name of the third chat bubble
                    // clone.
                    noe.Run("set OllamaChat.enableCommandProtocol true", "add NetworkManager", "add NetworkBootstrap", "add RelayConnectionManager",
                        "call ModelSelectionMenu.SelectModel La_Crypte", "wait 2", "call RelayConnectionManager.JoinAsync " + RelayConnectionManager.Instance.CurrentJoinCode,
                        "until [GameActionExecutor] HP", "show ChatUI/contentParent/MessageTemplate(Clone)[2]/Name");
                    // Two connected client ids mean that lea and noe are both in the session
                    // before lea speaks.
                    WaitFor(() => Unity.Netcode.NetworkManager.Singleton.ConnectedClientsIds.Count == 2);
                    Dis("Bonjour l'equipe [PV:-5]");
                    // On noe's side the bubble is named lea, and noe's own executor applies the −5
                    // HP tag.
                    WaitFor(() => noe.Output.Contains("TextMeshProUGUI: \"lea\""));
                    Assert.Contains("[GameActionExecutor] HP -5 → 95/100", noe.Output);
                    // lea's own AI processes the same tag, taking her HP to 95.
                    WaitFor(() => CharacterManager.Instance.HP == 95);
                    Assert.Equal("Bonjour l'equipe [PV:-5]", Bulle(2));
                }

                // With the relay object gone while the session still runs, the next message is not
                // sent and a warning is logged instead.
                Object.DestroyImmediate(NetworkedChatRelay.Instance.gameObject);
                Dis("Bonjour l'équipe");
                Assert.Contains("[OllamaChat] Session réseau active mais NetworkedChatRelay absent : message non envoyé.", avertissements);
            }
            finally { Application.logMessageReceived -= note; }
        }
    }
}
