// Stand-in for the story site (stories.example), which can't be had here: the players' stories kept in
// memory, as the game uploads, lists and downloads them.
//   POST /unity/export-txt.php          multipart: title, summary, style, combat, reflection, duration,
//                                       magic, and the story file "file"; kept as FichierTXT/<file name>
//   POST /unity/import-txt-dans-unity.php  (style, combat, reflection, duration, magic): the stories whose
//                                       values match every filter given, {"files":[{"title","summary",
//                                       "filePath"}]}; an empty filter or "Tous"/"Toutes"/"Tout" takes any
//   GET  /unity/FichierTXT/<file name>  a story's text
//   GET  /unity/FichierTXT/MJ/Shadow.txt  the game master's instructions
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class StorySite : Site
    {
        public static readonly string[] Filters = { "style", "combat", "reflection", "duration", "magic" };

        public const string ShadowText =
            "Tu es Shadow, le maitre du jeu. Tu racontes l'histoire que le joueur a choisie, a la deuxieme personne, " +
            "en quelques phrases a chaque tour. Tu decris les lieux et les personnages, tu laisses le joueur decider " +
            "de ses actions et tu en tires les consequences. Tu ne joues jamais a la place du joueur.\n";

        public sealed class Story
        {
            public string Title;
            public string Summary;
            public string FileName;
            public string Text;
            public Dictionary<string, string> Values = new Dictionary<string, string>();
        }

        readonly List<Story> _stories = new List<Story>();

        public override string[] Hosts => new[] { "stories.example" };

        public IReadOnlyList<Story> Stories => _stories;

        public override Response Handle(Request request)
        {
            const string files = "/unity/FichierTXT/";
            if (request.Path == "/unity/export-txt.php") return Upload(request);
            if (request.Path == "/unity/import-txt-dans-unity.php") return List(request);
            if (request.Path == files + "MJ/Shadow.txt") return Response.Text(ShadowText);
            if (request.Path.StartsWith(files))
            {
                var story = _stories.FirstOrDefault(s => s.FileName == request.Path.Substring(files.Length));
                return story != null ? Response.Text(story.Text) : Response.Text(404, "Not Found");
            }
            return null;
        }

        Response Upload(Request request)
        {
            if (!request.Files.TryGetValue("file", out var file) || file.data.Length == 0)
                return Response.Text(400, "Erreur : aucun fichier recu.");
            if (request.Field("title") == "") return Response.Text(400, "Erreur : titre manquant.");
            string fileName = System.IO.Path.GetFileName(file.fileName.Replace('\\', '/'));
            Add(request.Field("title"), request.Field("summary"), fileName, Encoding.UTF8.GetString(file.data),
                Filters.Select(request.Field).ToArray());
            return Response.Text("Le fichier " + fileName + " a ete envoye.");
        }

        /// <summary>A story, as export-txt.php keeps it; values in the order of Filters. A file of the same name replaces the earlier story.</summary>
        public Story Add(string title, string summary, string fileName, string text, params string[] values)
        {
            _stories.RemoveAll(s => s.FileName == fileName);
            var story = new Story { Title = title, Summary = summary, FileName = fileName, Text = text };
            for (int i = 0; i < Filters.Length; i++) story.Values[Filters[i]] = i < values.Length ? values[i] : "";
            _stories.Add(story);
            return story;
        }

        Response List(Request request)
        {
            bool Matches(Story s) => Filters.All(f =>
            {
                string wanted = request.Field(f).Trim();
                return IsAny(wanted) || string.Equals(s.Values[f], wanted, StringComparison.OrdinalIgnoreCase);
            });
            var list = new JArray(_stories.Where(Matches).Select(s => new JObject
            {
                ["title"] = s.Title,
                ["summary"] = s.Summary,
                ["filePath"] = request.BaseUrl + "/unity/FichierTXT/" + Uri.EscapeDataString(s.FileName),
            }));
            return Response.Json(new JObject { ["files"] = list });
        }

        static bool IsAny(string filter) =>
            filter == "" || new[] { "Tous", "Toutes", "Tout" }.Contains(filter, StringComparer.OrdinalIgnoreCase);
    }
}
