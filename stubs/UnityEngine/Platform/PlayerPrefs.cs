// Stand-in for the Unity engine: PlayerPrefs, kept as one JSON file (PlayerPrefs.json) in
// Application.persistentDataPath. The file is written on each change and on Save, and read again
// when persistentDataPath changes or the file changes on disk.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>
        /// Calls from any thread are serialised by this lock, whereas Unity's PlayerPrefs throw
        /// when called off the main thread.
        /// </summary>
        static readonly object s_lock = new object();
        static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        static string s_file;
        static DateTime s_stamp;

        /// <summary>The values of the current persistentDataPath, loaded from its file when needed.</summary>
        static Dictionary<string, object> Values()
        {
            string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
            DateTime stamp = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
            if (file == s_file && stamp == s_stamp) return s_values;
            s_file = file;
            s_stamp = stamp;
            s_values.Clear();
            if (stamp == DateTime.MinValue) return s_values;
            try
            {
                foreach (var kv in JObject.Parse(File.ReadAllText(file)))
                {
                    switch (kv.Value.Type)
                    {
                        case JTokenType.Integer: s_values[kv.Key] = (int)kv.Value; break;
                        case JTokenType.Float: s_values[kv.Key] = (float)kv.Value; break;
                        case JTokenType.String: s_values[kv.Key] = (string)kv.Value; break;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is JsonException) { Debug.LogWarning("PlayerPrefs: cannot read " + file + ": " + e.Message); }
            return s_values;
        }

        static void Write()
        {
            File.WriteAllText(s_file, JsonConvert.SerializeObject(s_values, Formatting.Indented));
            s_stamp = File.GetLastWriteTimeUtc(s_file);
        }

        static void Set(string key, object value)
        {
            lock (s_lock) { Values()[key] = value; Write(); }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (s_lock) return Values().TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key) => Get(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key) => Get(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static string GetString(string key) => Get(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);

        public static bool HasKey(string key) { lock (s_lock) return Values().ContainsKey(key); }

        public static void DeleteKey(string key)
        {
            lock (s_lock) { if (Values().Remove(key)) Write(); }
        }

        public static void DeleteAll()
        {
            lock (s_lock) { Values().Clear(); Write(); }
        }

        public static void Save()
        {
            lock (s_lock) { Values(); Write(); }
        }
    }
}
