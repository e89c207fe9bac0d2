using System.Linq;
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
            Run("add NetworkManager");
            Run("add NetworkBootstrap");
            Run("add RelayConnectionManager");
        }

        [Fact]
        public void TheInviteHostsAndCarriesTheJoinCode_TheHostReportsIt_TheFriendJoinsIt_AndLeavingClearsTheParty()
        {
            DevenirAmis("lea", "noe");
            Poste("noe", "sync.php");                              // noe is online

            JoueComme("lea");
            StartParty();
            Synchro();
            Run("click FriendsPanelUI/contentAmis/ContactRow/Icon_+");
            WaitFor(() => Texte("FriendsPanelUI/statusText") == "Invitation envoyee a noe.");
            var relay = RelayConnectionManager.Instance;
            string code = relay.CurrentJoinCode;
            Assert.True(relay.IsHosting);
            var invite = Servers.Social.Invites.Single();
            Assert.Equal(code, invite.JoinCode);

            // noe's game accepts; lea's next sync shows the party and her controller reports her session's code.
            var accept = Poste("noe", "respond_invite.php", "invite_id", invite.Id.ToString(), "accept", "1");
            Assert.Equal(code, (string)accept["data"]["join_code"]);
            Synchro();
            WaitFor(() => Servers.Social.PartyOf(Id("lea")).JoinCode == code);
            Assert.Equal(code, relay.CurrentJoinCode);                // the same session, no second allocation
            Synchro();
            Assert.Equal(new[] { "lea (chef)", "noe" }, Membres());

            JoueComme("noe");
            StartParty();
            Synchro();
            WaitFor(() => NetworkManager.Singleton.IsClient);
            Assert.False(NetworkManager.Singleton.IsHost);
            Assert.Equal(code, RelayConnectionManager.Instance.CurrentJoinCode);
            Assert.Equal(Id("lea"), SocialSyncManager.Instance.PartyHostId);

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
            Assert.Equal(new[] { Id("lea"), Id("noe") }, Servers.Social.PartyOf(Id("noe")).Members);
        }

        static string[] Membres() =>
            Find("GroupPanelUI/membersContent").transform.Cast<UnityEngine.Transform>()
                .Select(m => m.GetComponent<TMPro.TMP_Text>().text).ToArray();
    }
}
