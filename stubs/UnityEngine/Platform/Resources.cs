// Stand-in for the Unity engine: Resources (reads Application.dataPath/Resources: text files as
// TextAsset, .png as Texture2D or Sprite, .json as a ScriptableObject of the asked type; null or an
// empty array when absent), TextAsset, and the built-in resources as blank objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        byte[] _bytes;

        public TextAsset() : this("") { }
        public TextAsset(string text) { _bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { _bytes = bytes; }

        public string text => Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => _bytes;
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly string[] TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md", ".fnt" };
        static readonly Dictionary<(string path, DateTime stamp, Type type), Object> s_cache = new Dictionary<(string, DateTime, Type), Object>();

        /// <summary>
        /// Only the Resources folder directly under Application.dataPath is searched here, whereas
        /// Unity gathers every folder named Resources anywhere under the project's assets.
        /// </summary>
        static string Root => Path.Combine(Application.dataPath, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string full = Path.Combine(Root, path.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(full), name = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            foreach (string file in Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == name).OrderBy(f => f, StringComparer.Ordinal))
            {
                Object asset = LoadFile(file, systemTypeInstance);
                if (asset != null) return asset;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, (path ?? "").Replace('\\', '/'));
            if (!Directory.Exists(dir))
            {
                T one = Load<T>(path);
                return one != null ? new[] { one } : new T[0];
            }
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => LoadFile(f, typeof(T)) as T)
                .Where(a => a != null)
                .ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            Object blank;
            string name = Path.GetFileNameWithoutExtension(path);
            if (typeof(T) == typeof(Mesh) && Enum.TryParse(name, out PrimitiveType primitive)) blank = Mesh.Primitive(primitive);
            else if (typeof(T) == typeof(Texture2D)) blank = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            else if (typeof(T) == typeof(Sprite)) blank = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            else blank = (Object)Activator.CreateInstance(typeof(T), true);
            blank.name = name;
            return (T)blank;
        }

        /// <summary>The asset of that type the file holds (the same object on each call while the file is unchanged), or null.</summary>
        static Object LoadFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".meta") return null;
            var key = (file, File.GetLastWriteTimeUtc(file), type);
            if (s_cache.TryGetValue(key, out Object cached) && !Object.IsNull(cached)) return cached;

            Object asset = null;
            string name = Path.GetFileNameWithoutExtension(file);
            bool wantsText = type.IsAssignableFrom(typeof(TextAsset));
            // Only .png files become textures here, and any of them can be loaded as a Sprite
            // covering the whole image; Unity also imports other image formats and gives a Sprite
            // only for a texture imported as one.
            if (ext == ".png" && (type.IsAssignableFrom(typeof(Texture2D)) || type == typeof(Sprite)))
            {
                Texture2D tex = Png.ToTexture(File.ReadAllBytes(file));
                if (tex != null)
                {
                    tex.name = name;
                    asset = tex;
                    if (type == typeof(Sprite)) asset = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            else if (ext == ".json" && typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                // A .json file is read into a new ScriptableObject here, while Unity loads a .json
                // file only as a TextAsset and keeps ScriptableObjects as .asset files.
                var so = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                asset = so;
            }
            else if (wantsText && TextExtensions.Contains(ext)) asset = new TextAsset(File.ReadAllBytes(file));
            if (asset == null) return null;
            asset.name = name;
            s_cache[key] = asset;
            return asset;
        }
    }
}
