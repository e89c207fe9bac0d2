/*
 * Tests the friends panel against the game's accounts and its social API. SocialTest creates lea
 * and noe, and JoueComme logs a fresh Player run in as one of them. Synchro waits for a social
 * sync, and Poste lets other players act by posting forms straight to the API, logging in once per
 * name. FriendsTests checks requests, acceptance, favourites, removal, the online, favourite and
 * name order of the synced list, and the search filter. It compares the panel's texts with the
 * server's records through Servers.Social.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using Antigravity.Social;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Antigravity.Tests
{
    /// <summary>
    /// The social jobs: accounts made on the game server stand-in (password "secret"), each player's
    /// scene started as a Player run logged in as that player, and what another player's game posts
    /// sent straight to the social API stand-in.
    /// </summary>
    public abstract class SocialTest : WebServersTest
    {
        /// <summary>
        /// Session tokens by player name, filled on that player's first Poste so that later calls
        /// skip the login.
        /// </summary>
        readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();

        protected SocialTest()
        {
            // Every test starts with accounts lea and noe, both with the password secret.
            foreach (var name in new[] { "lea", "noe" }) Servers.Game.AddUser(name, name + "@exemple.fr", "secret");
        }

        protected int Id(string name) => Servers.Game.Find(name).Id;

        /// <summary>A fresh Player run logged in as this player, with SocialSyncManager started.</summary>
        protected static void JoueComme(string name)
        {
            Restart();
            // The logged-in user is cleared so that the login below starts from nothing after the
            // restart.
            ConnectionCompte.SetLoggedInUser(null);
            Start<ConnectionCompte>();
            Run($"call ConnectionCompte.LoginWithCredentials {name} secret");
            // SocialSyncManager is started only once a session token exists.
            WaitFor(() => ConnectionCompte.SessionToken != null);
            Start<SocialSyncManager>();
        }

        /// <summary>Waits for the next sync (every 3 s of game time).</summary>
        protected static void Synchro()
        {
            bool done = false;
            System.Action marque = () => done = true;
            // The handler is removed after the wait, so a later Synchro waits for a new update
            // instead of one already seen.
            SocialSyncManager.Instance.OnStateUpdated += marque;
            WaitFor(() => done);
            SocialSyncManager.Instance.OnStateUpdated -= marque;
        }

        /// <summary>A call of another player's game to the social API: {"ok":...} as answered.</summary>
        protected JObject Poste(string name, string script, params string[] champs)
        {
            using (var web = new WebClient())
            {
                string Post(string path, NameValueCollection form) =>
                    Encoding.UTF8.GetString(web.UploadValues($"http://127.0.0.1:{Servers.Port}{path}", form));
                // The first call for a name logs in and keeps data.token from the JSON reply.
                if (!_tokens.TryGetValue(name, out var token))
                    _tokens[name] = token = (string)JObject.Parse(Post("/unity/login.php",
                        new NameValueCollection { ["username"] = name, ["password"] = "secret" }))["data"]["token"];
                var fields = new NameValueCollection { ["token"] = token };
                // Fields come as name/value pairs, and a lone trailing name is dropped:
                // ("username", "noe") gives token plus username=noe.
                for (int i = 0; i + 1 < champs.Length; i += 2) fields[champs[i]] = champs[i + 1];
                return JObject.Parse(Post("/unity/social/" + script, fields));
            }
        }

        protected void DevenirAmis(string a, string b)
        {
            Poste(a, "send_friend_request.php", "username", b);
            // The request id is read from the server's records, matched by sender and receiver
            // ids.
            int request = Servers.Social.Requests.Single(r => r.From == Id(a) && r.To == Id(b)).Id;
            Poste(b, "respond_friend_request.php", "request_id", request.ToString(), "accept", "1");
        }

        protected static string Texte(string path) => Find(path).GetComponent<TMP_Text>().text;
    }

    public class FriendsTests : SocialTest
    {
        [Fact]
        public void ARequestToAPseudo_IsAcceptedFromTheRequestsPopup_ThenFavouredAndRemovedFromTheContextMenu_AnUnknownPseudoIsRefused()
        {
            JoueComme("lea");
            Start<FriendsPanelUI>();
            Run("click FriendsPanelUI/addFriendButton");
            Run("type FriendsPanelUI/AddFriendPopupUI/PseudoField zoe");
            Run("click FriendsPanelUI/AddFriendPopupUI/EnvoyerButton");
            WaitFor(() => Texte("FriendsPanelUI/statusText") != "");
            // zoe has no account, so the request is refused by its pseudo.
            Assert.Equal("Aucun joueur ne porte le pseudo \"zoe\".", Texte("FriendsPanelUI/statusText"));
            Run("click FriendsPanelUI/addFriendButton");
            Run("type FriendsPanelUI/AddFriendPopupUI/PseudoField noe");
            Run("click FriendsPanelUI/AddFriendPopupUI/EnvoyerButton");
            WaitFor(() => Texte("FriendsPanelUI/statusText") == "Demande envoyee a noe.");

            // Restarts as noe; lea's pending request shows after one sync.
            JoueComme("noe");
            Start<FriendsPanelUI>();
            Synchro();
            Assert.Equal("+1", Texte("FriendsPanelUI/demandesTabButton/RequestBadge/Text"));
            Run("click FriendsPanelUI/demandesTabButton");
            Assert.Equal("lea veut etre ami", Texte("FriendsPanelUI/FriendRequestsPopupUI/Demandes/Row/Label"));
            Run("click FriendsPanelUI/FriendRequestsPopupUI/Demandes/Row/AccepterButton");
            WaitFor(() => Texte("FriendsPanelUI/amisSectionLabel") == "1 Amis");
            Assert.Equal("lea", Texte("FriendsPanelUI/contentAmis/ContactRow/TextCol/Pseudo"));
            Assert.True(Servers.Social.AreFriends(Id("lea"), Id("noe")));

            Run("rightclick FriendsPanelUI/contentAmis/ContactRow");
            Run("click FriendsPanelUI/FriendContextMenuUI/Menu/FavoriButton");
            // A favourite's name gets a yellow star in front of it.
            WaitFor(() => Texte("FriendsPanelUI/contentAmis/ContactRow/TextCol/Pseudo") == "<color=#FFD54A>*</color> lea");
            Assert.True(Servers.Social.IsFavorite(Id("noe"), Id("lea")));
            Run("rightclick FriendsPanelUI/contentAmis/ContactRow");
            Run("click FriendsPanelUI/FriendContextMenuUI/Menu/SupprimerButton");
            WaitFor(() => Texte("FriendsPanelUI/amisSectionLabel") == "0 Amis");
            Assert.False(Servers.Social.AreFriends(Id("lea"), Id("noe")));
        }

        [Fact]
        public void TheSyncedList_PutsOnlineFriendsFirst_ThenFavourites_ThenNames_AndTheSearchFiltersItAndItsCount()
        {
            foreach (var name in new[] { "zed", "ana", "bob", "carl" })
            {
                Servers.Game.AddUser(name, name + "@exemple.fr", "secret");
                DevenirAmis("lea", name);
            }
            // zed and ana sync now and count as online; bob and carl never do.
            Poste("zed", "sync.php");                              // online: seen by the server just now
            Poste("ana", "sync.php");
            Poste("lea", "set_favorite.php", "friend_id", Id("zed").ToString(), "favorite", "1");
            Poste("lea", "set_favorite.php", "friend_id", Id("bob").ToString(), "favorite", "1");

            JoueComme("lea");
            Start<FriendsPanelUI>();
            Synchro();
            var rows = Find("FriendsPanelUI/contentAmis").transform.Cast<Transform>().ToList();
            // Online friends come first, then favourites, then names: zed (online, favourite), ana
            // (online), bob (favourite), carl.
            Assert.Equal(new[] { "<color=#FFD54A>*</color> zed", "ana", "<color=#FFD54A>*</color> bob", "carl" },
                rows.Select(r => r.Find("TextCol/Pseudo").GetComponent<TMP_Text>().text));
            Assert.Equal("4 Amis", Texte("FriendsPanelUI/amisSectionLabel"));
            Assert.True(rows[1].Find("Icon_+").GetComponent<Button>().interactable);
            // Only online rows can be invited, and offline rows carry an overlay.
            Assert.False(rows[2].Find("Icon_+").GetComponent<Button>().interactable);   // offline: no invite
            Assert.NotNull(rows[2].Find("OverlayHorsLigne"));

            // Typing "A" keeps the names containing an a in either case, ana and carl, and the
            // count follows the filter.
            Run("type FriendsPanelUI/searchInput A");
            Run("frames 1");
            Assert.Equal(new[] { "ana", "carl" }, Find("FriendsPanelUI/contentAmis").transform.Cast<Transform>()
                .Select(r => r.Find("TextCol/Pseudo").GetComponent<TMP_Text>().text));
            Assert.Equal("2 Amis", Texte("FriendsPanelUI/amisSectionLabel"));
        }
    }
}
