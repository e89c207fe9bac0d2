// Stand-in for the social API (social-api.example), which can't be had here: the scripts under
// /unity/social/ as the game's Antigravity.Social clients call them, state kept in memory. Players and
// session tokens are the game server's (every call posts "token"). Each answer is
// {"ok":true,"data":{...}} or {"ok":false,"error":"..."}.
//   sync.php                  (since_cursor): marks the player online and returns friends (online = seen in
//                             the last 30 s), incoming requests, pending invites, the messages to the player
//                             after the cursor, the party (-1 for no leader / no host) and the new cursor
//   send_friend_request.php   (username) -> sent_to_user_id     respond_friend_request.php (request_id, accept)
//   remove_friend.php         (friend_id)                        set_favorite.php (friend_id, favorite)
//   send_message.php          (to_user_id, body) -> message_id
//   send_invite.php           (to_user_id, join_code) -> invite_id
//   respond_invite.php        (invite_id, accept) -> invite_id, status, join_code (the party's reported code,
//                             else the invite's); an accept puts both players in the inviter's party
//   report_join_code.php      (join_code): the party's host (its leader while none is designated) publishes it
//   leave_party.php           leaves the party; the leader passes to the oldest member, the host's code goes
//                             with the host; a party of fewer than two is dissolved
// A party gets its network host (its leader) once it has two members.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class SocialApi : Site
    {
        public const int OnlineSeconds = 30;
        public const int InviteMinutes = 5;

        public sealed class FriendRequest { public int Id, From, To; }
        public sealed class Message { public int Id, From, To; public string Body; public DateTime At; }
        public sealed class Invite { public int Id, From, To; public string JoinCode, Status = "pending"; public DateTime Expires; }
        public sealed class Party
        {
            public List<int> Members = new List<int>();
            public int Leader = -1, Host = -1;
            public string JoinCode = "";
        }

        readonly GameServer _game;
        readonly HashSet<(int, int)> _friends = new HashSet<(int, int)>();      // both directions
        readonly HashSet<(int, int)> _favorites = new HashSet<(int, int)>();    // (owner, friend)
        readonly List<FriendRequest> _requests = new List<FriendRequest>();
        readonly List<Message> _messages = new List<Message>();
        readonly List<Invite> _invites = new List<Invite>();
        readonly List<Party> _parties = new List<Party>();
        readonly Dictionary<int, DateTime> _lastSeen = new Dictionary<int, DateTime>();
        int _nextId = 1;

        public SocialApi(GameServer game) { _game = game; }

        public override string[] Hosts => new[] { "social-api.example" };

        public IReadOnlyList<FriendRequest> Requests => _requests;
        public IReadOnlyList<Message> Messages => _messages;
        public IReadOnlyList<Invite> Invites => _invites;
        public IReadOnlyList<Party> Parties => _parties;
        public bool AreFriends(int a, int b) => _friends.Contains((a, b));
        public bool IsFavorite(int owner, int friend) => _favorites.Contains((owner, friend));
        public Party PartyOf(int userId) => _parties.FirstOrDefault(p => p.Members.Contains(userId));

        public override Response Handle(Request request)
        {
            const string root = "/unity/social/";
            if (!request.Path.StartsWith(root)) return null;
            var user = _game.FindByToken(request.Field("token"));
            string script = request.Path.Substring(root.Length);
            switch (script)
            {
                case "sync.php":
                case "send_friend_request.php":
                case "respond_friend_request.php":
                case "remove_friend.php":
                case "set_favorite.php":
                case "send_message.php":
                case "send_invite.php":
                case "respond_invite.php":
                case "report_join_code.php":
                case "leave_party.php":
                    if (user == null) return Error("Session invalide.");
                    break;
                default: return Response.Text(404, "Not Found");
            }
            try
            {
                switch (script)
                {
                    case "sync.php": return Sync(user.Id, Int(request, "since_cursor"));
                    case "send_friend_request.php": return SendRequest(user.Id, request.Field("username").Trim());
                    case "respond_friend_request.php": return RespondRequest(user.Id, Int(request, "request_id"), request.Field("accept") == "1");
                    case "remove_friend.php": return RemoveFriend(user.Id, Int(request, "friend_id"));
                    case "set_favorite.php": return SetFavorite(user.Id, Int(request, "friend_id"), request.Field("favorite") == "1");
                    case "send_message.php": return SendMessage(user.Id, Int(request, "to_user_id"), request.Field("body").Trim());
                    case "send_invite.php": return SendInvite(user.Id, Int(request, "to_user_id"), request.Field("join_code"));
                    case "respond_invite.php": return RespondInvite(user.Id, Int(request, "invite_id"), request.Field("accept") == "1");
                    case "report_join_code.php": return ReportJoinCode(user.Id, request.Field("join_code"));
                    default: return LeaveParty(user.Id);
                }
            }
            catch (FormatException) { return Error("Parametre invalide."); }
        }

        static int Int(Request request, string field)
        {
            string v = request.Field(field);
            return v == "" ? 0 : int.Parse(v, CultureInfo.InvariantCulture);
        }

        static Response Ok(JObject data) => Response.Json(new JObject { ["ok"] = true, ["data"] = data ?? new JObject() });
        static Response Error(string message) => Response.Json(new JObject { ["ok"] = false, ["error"] = message });
        static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        string Name(int id) => _game.FindById(id)?.Username ?? "";

        Response Sync(int me, int since)
        {
            var now = DateTime.UtcNow;
            _lastSeen[me] = now;
            var friends = new JArray(_friends.Where(f => f.Item1 == me).Select(f => f.Item2).OrderBy(id => id).Select(id =>
            {
                bool seen = _lastSeen.TryGetValue(id, out var at);
                return new JObject
                {
                    ["id"] = id,
                    ["username"] = Name(id),
                    ["online"] = seen && (now - at).TotalSeconds <= OnlineSeconds,
                    ["last_seen_at"] = seen ? Stamp(at) : "",
                    ["is_favorite"] = _favorites.Contains((me, id)),
                };
            }));
            var requests = new JArray(_requests.Where(r => r.To == me).Select(r => new JObject
            {
                ["request_id"] = r.Id, ["from_user_id"] = r.From, ["from_username"] = Name(r.From),
            }));
            var invites = new JArray(_invites.Where(i => i.To == me && i.Status == "pending" && i.Expires > now).Select(i => new JObject
            {
                ["invite_id"] = i.Id, ["from_user_id"] = i.From, ["from_username"] = Name(i.From),
                ["join_code"] = i.JoinCode, ["expires_at"] = Stamp(i.Expires),
            }));
            var mine = _messages.Where(m => m.To == me && m.Id > since).ToList();
            var party = PartyOf(me);
            var data = new JObject
            {
                ["friends"] = friends,
                ["incoming_requests"] = requests,
                ["incoming_invites"] = invites,
                ["messages_since"] = new JArray(mine.Select(m => new JObject
                {
                    ["id"] = m.Id, ["from_user_id"] = m.From, ["body"] = m.Body, ["created_at"] = Stamp(m.At),
                })),
                ["party_members"] = new JArray((party?.Members ?? new List<int>()).Select(id => new JObject
                {
                    ["id"] = id, ["username"] = Name(id), ["avatar"] = "",
                })),
                ["party_leader_id"] = party?.Leader ?? -1,
                ["party_host_id"] = party?.Host ?? -1,
                ["party_join_code"] = party?.JoinCode ?? "",
                ["cursor"] = mine.Count > 0 ? mine.Max(m => m.Id) : since,
            };
            return Ok(data);
        }

        Response SendRequest(int me, string username)
        {
            if (username == "") return Error("Pseudo vide.");
            var target = _game.Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
            if (target == null) return Error($"Aucun joueur ne porte le pseudo \"{username}\".");
            if (target.Id == me) return Error("Tu ne peux pas t'ajouter toi-meme.");
            if (AreFriends(me, target.Id)) return Error($"{target.Username} est deja ton ami.");
            if (_requests.Any(r => r.From == me && r.To == target.Id || r.From == target.Id && r.To == me))
                return Error("Une demande est deja en attente entre vous.");
            _requests.Add(new FriendRequest { Id = _nextId++, From = me, To = target.Id });
            return Ok(new JObject { ["sent_to_user_id"] = target.Id });
        }

        Response RespondRequest(int me, int requestId, bool accept)
        {
            var request = _requests.FirstOrDefault(r => r.Id == requestId && r.To == me);
            if (request == null) return Error("Demande introuvable.");
            _requests.Remove(request);
            if (accept)
            {
                _friends.Add((me, request.From));
                _friends.Add((request.From, me));
            }
            return Ok(new JObject { ["request_id"] = requestId, ["status"] = accept ? "accepted" : "declined" });
        }

        Response RemoveFriend(int me, int friendId)
        {
            if (!AreFriends(me, friendId)) return Error("Ce joueur n'est pas dans tes amis.");
            _friends.Remove((me, friendId));
            _friends.Remove((friendId, me));
            _favorites.Remove((me, friendId));
            _favorites.Remove((friendId, me));
            return Ok(new JObject { ["friend_id"] = friendId });
        }

        Response SetFavorite(int me, int friendId, bool favorite)
        {
            if (!AreFriends(me, friendId)) return Error("Ce joueur n'est pas dans tes amis.");
            if (favorite) _favorites.Add((me, friendId)); else _favorites.Remove((me, friendId));
            return Ok(new JObject { ["friend_id"] = friendId, ["is_favorite"] = favorite });
        }

        Response SendMessage(int me, int to, string body)
        {
            if (body == "") return Error("Message vide.");
            if (!AreFriends(me, to)) return Error("Ce joueur n'est pas dans tes amis.");
            var message = new Message { Id = _nextId++, From = me, To = to, Body = body, At = DateTime.UtcNow };
            _messages.Add(message);
            return Ok(new JObject { ["message_id"] = message.Id });
        }

        Response SendInvite(int me, int to, string joinCode)
        {
            if (!AreFriends(me, to)) return Error("Ce joueur n'est pas dans tes amis.");
            var invite = new Invite { Id = _nextId++, From = me, To = to, JoinCode = joinCode, Expires = DateTime.UtcNow.AddMinutes(InviteMinutes) };
            _invites.Add(invite);
            return Ok(new JObject { ["invite_id"] = invite.Id });
        }

        Response RespondInvite(int me, int inviteId, bool accept)
        {
            var invite = _invites.FirstOrDefault(i => i.Id == inviteId && i.To == me && i.Status == "pending");
            if (invite == null) return Error("Invitation introuvable.");
            if (invite.Expires <= DateTime.UtcNow) return Error("Invitation expiree.");
            string joinCode = null;
            if (accept)
            {
                if (PartyOf(me) != null) return Error("Tu es deja dans un groupe.");
                var party = PartyOf(invite.From);
                if (party == null)
                {
                    party = new Party { Leader = invite.From };
                    party.Members.Add(invite.From);
                    _parties.Add(party);
                }
                party.Members.Add(me);
                AssignEmptyHost(party);
                joinCode = party.JoinCode != "" ? party.JoinCode : invite.JoinCode;
            }
            invite.Status = accept ? "accepted" : "declined";
            return Ok(new JObject { ["invite_id"] = inviteId, ["status"] = invite.Status, ["join_code"] = joinCode });
        }

        static void AssignEmptyHost(Party party)
        {
            if (party.Host == -1 && party.Members.Count >= 2) party.Host = party.Leader;
        }

        Response ReportJoinCode(int me, string joinCode)
        {
            var party = PartyOf(me);
            if (party == null) return Error("Tu n'es dans aucun groupe.");
            if ((party.Host != -1 ? party.Host : party.Leader) != me) return Error("Seul l'hote du groupe publie le code.");
            party.JoinCode = joinCode ?? "";
            return Ok(new JObject { ["join_code"] = party.JoinCode });
        }

        Response LeaveParty(int me)
        {
            var party = PartyOf(me);
            if (party == null) return Error("Tu n'es dans aucun groupe.");
            party.Members.Remove(me);
            if (party.Members.Count < 2)
            {
                _parties.Remove(party);
                return Ok(null);
            }
            if (party.Leader == me) party.Leader = party.Members[0];
            if (party.Host == me)
            {
                party.Host = -1;
                party.JoinCode = "";
            }
            AssignEmptyHost(party);
            return Ok(null);
        }
    }
}
