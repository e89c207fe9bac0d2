// Stand-in for the update site (updates.example), which can't be had here: it publishes one version of
// the game, kept in memory, and its installer in the download folder.
//   GET /downloads/version.json  {"version": the published version, "download_url": the installer's URL}
namespace Servers
{
    public sealed class UpdateSite : Site
    {
        readonly DownloadFolder _downloads;

        /// <summary>The game version the site publishes (at first the game's own, 1.0.0).</summary>
        public string Version { get; private set; }

        public UpdateSite(DownloadFolder downloads)
        {
            _downloads = downloads;
            Publish("1.0.0");
        }

        public override string[] Hosts => new[] { "updates.example" };

        public static string InstallerName(string version) => "Antigravity-" + version + ".zip";

        /// <summary>Publishes a version: version.json names it and its installer is put in the download folder.</summary>
        public void Publish(string version)
        {
            Version = version;
            _downloads.Put("/downloads/" + InstallerName(version), System.Text.Encoding.UTF8.GetBytes("Antigravity " + version + " installer\n"));
        }

        public override Response Handle(Request request)
        {
            if (request.Path != "/downloads/version.json") return null;
            var json = new Newtonsoft.Json.Linq.JObject
            {
                ["version"] = Version,
                ["download_url"] = request.BaseUrl + "/downloads/" + InstallerName(Version),
            };
            return Response.Json(json);
        }
    }
}
