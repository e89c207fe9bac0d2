/*
 * Drives the party flow end to end between the in-game scene and the test social server. An invite
 * clicked in lea's friends panel makes her game host a relay session. The invite, the accept
 * response and the server's party record all carry that session's join code. StartParty builds the
 * scene objects each player's game needs. The tests switch players with JoueComme or run noe's
 * game as an OtherPlayer, calling Synchro between steps. They check the UI text, the
 * NetworkManager state and Servers.Social records together.
 */
using System.IO;
using System.Linq;
using Player;
using Antigravity.Networking;
using Antigravity.Social;
using Unity.Netcode;
using Xunit;

namespace Antigravity.Tests
{
    public class PartyTests : SocialTest
    {
        // The party's side of a player's scene: the network objects a scene holds (the NetworkManager view).
        static void StartParty()
        {
            Start<FriendsPanelUI>();
            Start<GroupPanelUI>();
            Start<PartyNetworkController>();
            // The UI panels start first, then the NetworkManager, bootstrap and relay manager are
            // added by scene command, the same commands the second test sends to noe's own game.
            Run("add NetworkManager");
            Run("add NetworkBootstrap");
            Run("add RelayConnectionManager");
        }

        [Fact]
        public void TheInviteHostsAndCarriesTheJoinCode_TheHostReportsIt_TheFriendJoinsIt_AndLeavingClearsTheParty()
        {
            // Friendship is set up on the server before lea's game starts, so her first Synchro
            // already lists noe as a contact.
            DevenirAmis("lea", "noe");
            Poste("noe", "sync.php");                              // noe is online

            JoueComme("lea");
            StartParty();
            Synchro();
            // The + icon on noe's row makes lea's game host a session and send an invite; the
            // asserts below tie the server's invite to that session's code.
            Run("click FriendsPanelUI/contentAmis/ContactRow/Icon_+");
            WaitFor(() => Texte("FriendsPanelUI/statusText") == "Invitation envoyee a noe.");
            var relay = RelayConnectionManager.Instance;
            string code = relay.CurrentJoinCode;
            Assert.True(relay.IsHosting);
            // Single also fails if the click produced more than one invite.
            var invite = Servers.Social.Invites.Single();
            Assert.Equal(code, invite.JoinCode);

            // noe's game accepts; lea's next sync shows the party and her controller reports her session's code.
            var accept = Poste("noe", "respond_invite.php", "invite_id", invite.Id.ToString(), "accept", "1");
            // The accept response hands back the same join code that lea's hosted session holds.
            Assert.Equal(code, (string)accept["data"]["join_code"]);
            Synchro();
            // The server's party takes lea's code only once her controller reports it, so this
            // waits instead of asserting at once.
            WaitFor(() => Servers.Social.PartyOf(Id("lea")).JoinCode == code);
            Assert.Equal(code, relay.CurrentJoinCode);                // the same session, no second allocation
            Synchro();
            // Rows are read in display order: the leader comes first, tagged, then the member.
            Assert.Equal(new[] { "lea (chef)", "noe" }, Membres());

            // Switching to noe: his game starts the same scene, and his sync finds the party and
            // connects to lea's session.
            JoueComme("noe");
            StartParty();
            Synchro();
            WaitFor(() => NetworkManager.Singleton.IsClient);
            // In Netcode a host is also a client, so IsHost must be false to prove noe joined
            // rather than started his own session.
            Assert.False(NetworkManager.Singleton.IsHost);
            Assert.Equal(code, RelayConnectionManager.Instance.CurrentJoinCode);
            Assert.Equal(Id("lea"), SocialSyncManager.Instance.PartyHostId);

            // Leaving clears the local join code and group title at once, while the server's
            // removal is waited for.
            Run("call SocialSyncManager.LeaveParty");
            Assert.Null(SocialSyncManager.Instance.PartyJoinCode);
            Assert.Equal("Pas de groupe", Texte("GroupPanelUI/titleText"));
            WaitFor(() => Servers.Social.PartyOf(Id("noe")) == null);

            // Invited again: the popup's Rejoindre accepts and joins the session the invite names.
            Poste("lea", "send_invite.php", "to_user_id", Id("noe").ToString(), "join_code", code);
            Synchro();
            Assert.Equal("lea t'invite a rejoindre sa partie.", Texte("FriendsPanelUI/ConfirmationPopupUI/Message"));
            Run("click FriendsPanelUI/ConfirmationPopupUI/RejoindreButton");
            WaitFor(() => Texte("FriendsPanelUI/statusText") == "Connecte a la partie !");
            // Members are compared in order, leader's id first.
            Assert.Equal(new[] { Id("lea"), Id("noe") }, Servers.Social.PartyOf(Id("noe")).Members);
        }

        [Fact]
        public void AMembersInvite_GoesToTheLeadersScreenOnly_RefuserSendsNothing_AutoriserSendsIt_AndThePartyStaysOneSession()
        {
            // zoe is a third account, friend of noe only, so only noe's game can ask to invite
            // her.
            Servers.Game.AddUser("zoe", "zoe@exemple.fr", "secret");
            DevenirAmis("lea", "noe");
            DevenirAmis("noe", "zoe");
            Poste("noe", "sync.php");                              // noe is online

            // lea invites noe: she hosts the party's session and leads it, noe is a member.
            JoueComme("lea");
            StartParty();
            Synchro();
            Run("click FriendsPanelUI/contentAmis/ContactRow/Icon_+");
            WaitFor(() => Texte("FriendsPanelUI/statusText") == "Invitation envoyee a noe.");
            string code = RelayConnectionManager.Instance.CurrentJoinCode;
            // Accepting on the server makes noe a member before his own game starts.
            Poste("noe", "respond_invite.php", "invite_id", Servers.Social.Invites.Single().Id.ToString(), "accept", "1");

            // noe's game joins the party's session, then asks to invite zoe (his second friend).
            Poste("zoe", "sync.php");                              // zoe is online (for 30 s) while noe's game runs
            // noe's game runs as an OtherPlayer with its own data directory and components, while
            // this game stays lea's host; the using block disposes it at the end.
            using (var noe = new OtherPlayer(Path.Combine(DataDir, "noe"), "ConnectionCompte", "SocialSyncManager", "FriendsPanelUI", "GroupPanelUI", "PartyNetworkController"))
            {
                // Logs noe in, then waits until his game has started as a client of lea's session.
                noe.Run("add NetworkManager", "add NetworkBootstrap", "add RelayConnectionManager", "call ConnectionCompte.LoginWithCredentials noe secret", "until Started as client");
                // Two connected client ids on lea's host: her own and noe's.
                WaitFor(() => NetworkManager.Singleton.ConnectedClientsIds.Count == 2);
                const string Popup = "GroupPanelUI/ConfirmationPopupUI";
                // ContactRow[1] is noe's second contact, zoe; noe's game then prints whether the
                // popup exists on its side and, 2 s later, its status text.
                noe.Run("click FriendsPanelUI/contentAmis/ContactRow[1]/Icon_+", "show " + Popup, "wait 2", "show FriendsPanelUI/statusText");
                WaitFor(() => Commands.FindPath(Popup) != null);
                Assert.Equal("Un membre du groupe souhaite inviter zoe au groupe. Autoriser ?", Texte(Popup + "/Message"));
                // Refused on lea's screen; noe's game only reports that the request went to the
                // leader, and its output shows no popup on its side.
                Run($"click {Popup}/RefuserButton");
                WaitFor(() => noe.Output.Contains("Demande d'invitation de zoe envoyee au chef de groupe."));
                Assert.Contains($"! no object at '{Popup}'", noe.Output);

                // The same request again, so that this time the leader can allow it.
                noe.Run("click FriendsPanelUI/contentAmis/ContactRow[1]/Icon_+", "until Started as client");
                WaitFor(() => Commands.FindPath(Popup) != null);
                // Checked while the second request is still pending, which proves the refused one
                // sent no invite to zoe.
                Assert.DoesNotContain(Servers.Social.Invites, i => i.To == Id("zoe"));      // refused: none sent
                Run($"click {Popup}/AutoriserButton");
                WaitFor(() => Servers.Social.Invites.Any(i => i.To == Id("zoe")));

                // zoe's game accepts: she joins the party's session, and noe's game goes back to it.
                var accept = Poste("zoe", "respond_invite.php", "invite_id", Servers.Social.Invites.Single(i => i.To == Id("zoe")).Id.ToString(), "accept", "1");
                Assert.Equal(code, (string)accept["data"]["join_code"]);
                // noe's game logs "Session rejointe" on each join; a second one shows it joined
                // the party's session again after zoe accepted.
                WaitFor(() => System.Text.RegularExpressions.Regex.Matches(noe.Output, "Session rejointe").Count == 2);
                // Still two clients on lea's host and the same join code: no new session was
                // allocated for zoe.
                WaitFor(() => NetworkManager.Singleton.ConnectedClientsIds.Count == 2);
                Assert.Equal(code, RelayConnectionManager.Instance.CurrentJoinCode);
            }
        }

        /// <summary>
        /// Each child of membersContent is a member row whose TMP text is read in child order.
        /// </summary>
        static string[] Membres() =>
            Find("GroupPanelUI/membersContent").transform.Cast<UnityEngine.Transform>()
                .Select(m => m.GetComponent<TMPro.TMP_Text>().text).ToArray();
    }
}
