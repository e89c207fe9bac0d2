/*
 * Runs the account screens (signup, login, logout, greeting) against web servers started inside
 * the test process and checks three things: the messages the game logs as errors, the users the
 * game server holds, and the static session state of ConnectionCompte. WebServersTest sets things
 * up in its constructor and undoes them in reverse order in Dispose, so each test starts with no
 * logged-in user and an empty error list. Web answers only arrive while WaitFor steps the engine
 * loop, so any check that depends on a reply must wait first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Servers;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Antigravity.Tests
{
    /// <summary>A game test with the stand-in web servers started on a free port, the game's server names pointed at them.</summary>
    public abstract class WebServersTest : GameTest, IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, so tests running side by side do not collide;
        /// HostsSetting carries whatever port was chosen.
        /// </summary>
        protected readonly WebServers Servers = WebServers.Start(0);
        protected readonly List<string> Errors = new List<string>();

        protected WebServersTest()
        {
            // The game reads its server addresses from this variable, so it must be set before any
            // screen makes a request.
            Environment.SetEnvironmentVariable("UNITY_WEB_HOSTS", Servers.HostsSetting);
            // The login state is static and outlives a test, so it is cleared here and again in
            // Dispose.
            ConnectionCompte.SetLoggedInUser(null);
            Application.logMessageReceived += OnLog;
        }

        void OnLog(string message, string stack, LogType type)
        {
            // Only Error entries are kept; the game reports failed input and server refusals this
            // way, and the tests match on these texts.
            if (type == LogType.Error) Errors.Add(message);
        }

        /// <summary>Runs frames until the condition holds (web and AI answers arrive between frames), 30 s at most, so that a busy machine only answers later.</summary>
        protected static void WaitFor(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < 30000)
            {
                EngineLoop.Step();
                Thread.Sleep(5);
            }
            // done() is checked once more after the loop, so a condition that became true during
            // the last step still passes; the 30 s limit only decides when to stop trying.
            Assert.True(done(), "timed out");
        }

        /// <summary>Stops what a derived test started, before the web servers stop.</summary>
        protected virtual void Stop() { }

        void IDisposable.Dispose()
        {
            // Derived tests stop their own work first, while the web servers can still answer it.
            Stop();
            Application.logMessageReceived -= OnLog;
            ConnectionCompte.SetLoggedInUser(null);
            Environment.SetEnvironmentVariable("UNITY_WEB_HOSTS", null);
            Servers.Dispose();
            // This must be an inherited Dispose and not this method, since an explicit interface
            // method cannot be called by its bare name; it runs last, after the servers are down.
            Dispose();
        }
    }

    public class AccountTests : WebServersTest
    {
        [Fact]
        public void CreationCompte_CreatesTheAccountAndLogsIn_ATakenNameOrAnEmptyFieldGivesTheCodesMessage()
        {
            Start<ConnectionCompte>();
            Start<CreationCompte>();
            Run("type CreationCompte/pseudoField lea");
            Run("click CreationCompte/createAccountButton");
            // Only the name is filled in, so the check fails on the client before any request is
            // sent; the server therefore holds no users.
            Assert.Contains(Errors, e => e.StartsWith("Tous les champs doivent"));
            Assert.Empty(Servers.Game.Users);

            Run("type CreationCompte/emailField lea@exemple.fr");
            Run("type CreationCompte/passwordField secret1");
            Run("click CreationCompte/createAccountButton");
            // The session token appears only once the server has answered, which happens while
            // WaitFor steps frames.
            WaitFor(() => ConnectionCompte.SessionToken != null);
            var lea = Servers.Game.FindByToken(ConnectionCompte.SessionToken);
            Assert.Equal("lea", lea.Username);
            Assert.Equal("lea@exemple.fr", lea.Email);
            Assert.Equal("lea", ConnectionCompte.LoggedInUser);
            Assert.Equal(lea.Id, ConnectionCompte.LoggedInUserId);
            // After a successful signup the button stays disabled.
            Assert.False(Find("CreationCompte/createAccountButton").GetComponent<Button>().interactable);

            // The same name again, from a fresh signup screen: the server's error, the button back on.
            Restart();
            Start<ConnectionCompte>();
            Start<CreationCompte>();
            Run("type CreationCompte/pseudoField lea");
            Run("type CreationCompte/emailField autre@exemple.fr");
            Run("type CreationCompte/passwordField secret2");
            Run("click CreationCompte/createAccountButton");
            // A refusal from the server turns the button back on, so the test waits for that
            // instead of for a token.
            WaitFor(() => Find("CreationCompte/createAccountButton").GetComponent<Button>().interactable);
            Assert.Contains("Erreur inscription : Erreur : ce pseudo est deja utilise.", Errors);
            // The second signup under the same name adds no user.
            Assert.Single(Servers.Game.Users);
        }

        [Fact]
        public void ConnectionCompte_LogsInFromItsForm_ButNotWithAnEmptyFieldOrAWrongPassword_AndNomJoueurGreetsThePlayer()
        {
            Servers.Game.AddUser("Lea", "lea@exemple.fr", "secret1");
            Start<ConnectionCompte>();
            Run("type ConnectionCompte/identifiantField lea@exemple.fr");
            Run("click ConnectionCompte/loginButton");
            // No WaitFor is needed here: an empty password is rejected at once, without asking the
            // server.
            Assert.Contains("Tous les champs doivent être remplis !", Errors);
            Run("type ConnectionCompte/passwordField faux");
            Run("click ConnectionCompte/loginButton");
            WaitFor(() => Errors.Contains("Erreur connexion : Identifiant ou mot de passe incorrect."));
            Assert.Null(ConnectionCompte.LoggedInUser);
            Run("select ConnectionCompte/passwordField secret1");
            Run("click ConnectionCompte/loginButton");
            WaitFor(() => ConnectionCompte.LoggedInUser != null);

            Start<NomJoueur>();
            var text = Find("NomJoueur/nomJoueurText").GetComponent<TextMeshProUGUI>();
            WaitFor(() => text.text != "");
            // The account is stored as "Lea" while the login used the email, so the greeting shows
            // the stored name with its capital letter.
            Assert.Equal("Bienvenue, Lea!", text.text);
        }

        [Fact]
        public void DeconnectiionCompte_ClearsTheSessionAndLoadsItsScene()
        {
            Servers.Game.AddUser("lea", "lea@exemple.fr", "secret1");
            Start<ConnectionCompte>();
            Run("call ConnectionCompte.LoginWithCredentials lea secret1");
            WaitFor(() => ConnectionCompte.SessionToken != null);

            var logout = Start<DeconnectiionCompte>();
            logout.sceneToLoad = "Connexion";
            Run("call DeconnectiionCompte.OnDeconnexionButtonClicked");
            // These checks come straight after the click with no WaitFor, so logging out clears
            // the session synchronously; -1 is the user id that means nobody is logged in.
            Assert.Null(ConnectionCompte.LoggedInUser);
            Assert.Null(ConnectionCompte.SessionToken);
            Assert.Equal(-1, ConnectionCompte.LoggedInUserId);
            Assert.Equal("Connexion", SceneManager.GetActiveScene().name);

            Start<NomJoueur>();
            // NomJoueur is read without waiting, since with no user there is nothing to fetch.
            Assert.StartsWith("Aucun utilisateur connect", Find("NomJoueur/nomJoueurText").GetComponent<TextMeshProUGUI>().text);
        }
    }
}
