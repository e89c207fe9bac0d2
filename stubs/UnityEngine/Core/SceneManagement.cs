// Stand-in for the Unity engine: SceneManager. Scenes are not written; loading one destroys the
// roots not kept by DontDestroyOnLoad, sets the active scene's name and raises sceneLoaded.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scene.isLoaded and IsValid are fixed true in this stub, even for a default Scene, which
    /// Unity treats as invalid.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal string _name;
        internal int _index;
        public string name => _name;
        public int buildIndex => _index;
        public bool isLoaded => true;
        public bool IsValid() => true;
        public GameObject[] GetRootGameObjects() => GameObject.SceneRoots().Where(g => !g._dontDestroy).ToArray();
    }

    public static class SceneManager
    {
        static Scene s_active = new Scene { _name = Environment.GetEnvironmentVariable("UNITY_SCENE") ?? "Main", _index = 0 };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_active;
        public static int sceneCountInBuildSettings => 1;

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex == 0 ? s_active.name : "Scene" + sceneBuildIndex, LoadSceneMode.Single, sceneBuildIndex);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single, -1);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(sceneName, mode, -1);

        static void LoadScene(string sceneName, LoadSceneMode mode, int index)
        {
            // Any name is accepted and the swap happens at once; Unity defers the load a frame and
            // refuses unknown scenes.
            Debug.Log($"[SceneManager] LoadScene {sceneName}");
            if (mode == LoadSceneMode.Single)
                foreach (var root in GameObject.SceneRoots().Where(g => !g._dontDestroy).ToList())
                    root.DestroyNow();
            s_active = new Scene { _name = sceneName, _index = index >= 0 ? index : s_active._index };
            sceneLoaded?.Invoke(s_active, mode);
        }
    }
}
