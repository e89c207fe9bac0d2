// Stand-in for the game server (game-server.example), which can't be had here: the account scripts
// under /unity/ as the game calls them, users and session tokens kept in memory.
//   POST /unity/insert_user.php  (username, email, password): "New record created successfully", or an
//                                error text when a field is empty or the name or email is taken
//   POST /unity/login.php        (username: name or email, password): {"ok":true,"data":{"id","username",
//                                "token"}} with a new session token, or {"ok":false,"error":"..."}
//   POST /unity/user-info.php    (identifier: name or email): the player's name, empty when unknown
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class GameServer : Site
    {
        public sealed class User
        {
            public int Id;
            public string Username;
            public string Email;
            public string Password;
        }

        readonly List<User> _users = new List<User>();
        readonly Dictionary<string, User> _sessions = new Dictionary<string, User>();

        public override string[] Hosts => new[] { "game-server.example" };

        public IReadOnlyList<User> Users => _users;

        /// <summary>The user of a session token, or null.</summary>
        public User FindByToken(string token) =>
            token != null && _sessions.TryGetValue(token, out var user) ? user : null;

        /// <summary>The user with this name or email (any case), or null.</summary>
        public User Find(string identifier) =>
            _users.FirstOrDefault(u => string.Equals(u.Username, identifier, StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.Email, identifier, StringComparison.OrdinalIgnoreCase));

        public User FindById(int id) => _users.FirstOrDefault(u => u.Id == id);

        public override Response Handle(Request request)
        {
            switch (request.Path)
            {
                case "/unity/insert_user.php": return InsertUser(request.Field("username"), request.Field("email"), request.Field("password"));
                case "/unity/login.php": return Login(request.Field("username"), request.Field("password"));
                case "/unity/user-info.php": return Response.Text(Find(request.Field("identifier"))?.Username ?? "");
                default: return null;
            }
        }

        Response InsertUser(string username, string email, string password)
        {
            if (username == "" || email == "" || password == "") return Response.Text("Erreur : tous les champs sont requis.");
            if (Find(username) != null) return Response.Text("Erreur : ce pseudo est deja utilise.");
            if (Find(email) != null) return Response.Text("Erreur : cet email est deja utilise.");
            AddUser(username, email, password);
            return Response.Text("New record created successfully");
        }

        /// <summary>A new account (ids from 1 up), as insert_user.php makes it.</summary>
        public User AddUser(string username, string email, string password)
        {
            var user = new User { Id = _users.Count + 1, Username = username, Email = email, Password = password };
            _users.Add(user);
            return user;
        }

        Response Login(string identifier, string password)
        {
            var user = Find(identifier);
            if (user == null || user.Password != password)
                return Response.Json(new JObject { ["ok"] = false, ["error"] = "Identifiant ou mot de passe incorrect." });
            string token = Guid.NewGuid().ToString("N");
            _sessions[token] = user;
            var data = new JObject { ["id"] = user.Id, ["username"] = user.Username, ["token"] = token };
            return Response.Json(new JObject { ["ok"] = true, ["data"] = data });
        }
    }
}
