// Stand-in for the download folder of the game's web servers, which can't be had here: files kept in
// memory by path (the update site's installers, the files of Servers.exe --downloads DIR), served by GET
// on any of the servers' names.
using System.Collections.Generic;

namespace Servers
{
    public sealed class DownloadFolder : Site
    {
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        public override string[] Hosts => new[] { "updates.example" };

        /// <summary>Puts a file at this path ("/downloads/name.zip").</summary>
        public void Put(string path, byte[] data) => _files[path] = data;

        /// <summary>Puts every file under this folder at its path there ("DIR/a/b.zip" at "/a/b.zip").</summary>
        public void PutFolder(string folder)
        {
            string root = System.IO.Path.GetFullPath(folder);
            foreach (string file in System.IO.Directory.GetFiles(root, "*", System.IO.SearchOption.AllDirectories))
                Put(file.Substring(root.Length).Replace('\\', '/'), System.IO.File.ReadAllBytes(file));
        }

        public override Response Handle(Request request) =>
            request.Method == "GET" && _files.TryGetValue(request.Path, out var data)
                ? Response.Bytes(data, "application/octet-stream") : null;
    }
}
