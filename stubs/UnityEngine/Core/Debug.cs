// Stand-in for the Unity engine: Debug (prints to standard output and raises
// Application.logMessageReceived) and Application (paths from settings, Quit, OpenURL).
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored here; Unity uses it to highlight that object in the
        /// editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }
        public static bool isDebugBuild => true;

        static readonly object s_lock = new object();

        static void Write(LogType type, object message)
        {
            string text, stack = "";
            if (message is Exception ex)
            {
                text = ex.GetType().Name + ": " + ex.Message;
                stack = ex.StackTrace ?? "";
            }
            else text = message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            lock (s_lock)
            {
                Console.Out.WriteLine(prefix + text);
                if (stack.Length > 0) Console.Out.WriteLine(stack);
                Console.Out.Flush();
            }
            Application.RaiseLog(text, stack, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        /// <summary>
        /// Both events fire on whichever thread logged, so logMessageReceived handlers can run off
        /// the main thread here, unlike Unity, which raises it only on the main thread.
        /// </summary>
        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stack, type);
            try { logMessageReceived?.Invoke(condition, stack, type); }
            catch (Exception e) { Console.Out.WriteLine("[Exception] in logMessageReceived: " + e.Message); }
        }

        static string Setting(string name, string fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            string path = string.IsNullOrEmpty(v) ? fallback : v;
            Directory.CreateDirectory(path);
            return path.Replace('\\', '/');
        }

        static string RepositoryAssets()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Antigravity.sln"))) return Path.Combine(dir.FullName, "Assets");
            return Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        }

        static string Home(string sub) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Antigravity", sub);

        public static string persistentDataPath => Setting("UNITY_PERSISTENT_DATA_PATH", Home("persistent"));
        public static string temporaryCachePath => Setting("UNITY_TEMPORARY_CACHE_PATH", Home("cache"));
        public static string dataPath => Setting("UNITY_DATA_PATH", RepositoryAssets());
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        public static string version => "1.0.0";
        public static string productName => "Antigravity";
        public static string companyName => "Antigravity";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        /// <summary>Set by Quit: the Player stops its loop when it sees it.</summary>
        internal static bool QuitRequested { get; set; }
        /// <summary>The URLs OpenURL was given, in order.</summary>
        internal static readonly System.Collections.Generic.List<string> OpenedUrls = new System.Collections.Generic.List<string>();

        public static void Quit() => Quit(0);
        /// <summary>
        /// The exit code is ignored and the process is not ended here, unlike Unity's player, which
        /// quits; only the flag is set, quitting is raised and OnApplicationQuit is sent.
        /// </summary>
        public static void Quit(int exitCode)
        {
            Console.Out.WriteLine("[Application] Quit");
            if (QuitRequested) return;
            QuitRequested = true;
            quitting?.Invoke();
            foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>(true))
                Messages.Send(mb, "OnApplicationQuit");
        }

        /// <summary>
        /// Only prints and records the URL, unlike Unity, which opens it with the system's browser
        /// or handler.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.Out.WriteLine("[Application] OpenURL " + url);
            OpenedUrls.Add(url);
        }
    }

    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, OSXPlayer, WindowsEditor }
}
