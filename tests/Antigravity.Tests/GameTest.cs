using System;
using System.IO;
using Player;
using UnityEngine;
using Xunit;

// The engine stand-in is one process-wide state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Antigravity.Tests
{
    /// <summary>
    /// Base of the tests: a fresh engine state with its own persistentDataPath, and a scene built the
    /// way the Player builds it (Main Camera, Directional Light, EventSystem, then the named components, their fields filled).
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string DataDir;

        protected GameTest()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "antigravity-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataDir);
            EngineLoop.Reset();
            SceneBuilder.CreateStandardObjects();
        }

        /// <summary>Starts the components as the Player does (one root each, fields filled, Awake, Start).</summary>
        protected static T Start<T>() where T : Component
        {
            var c = SceneBuilder.CreateRoot<T>();
            SceneBuilder.ActivateAll();
            EngineLoop.Step();
            return c;
        }

        /// <summary>Runs one Player command line (click PATH, key NAME, select PATH VALUE...).</summary>
        protected static void Run(string command) => Assert.True(Commands.Run(command), command);

        protected static GameObject Find(string path) => Commands.FindPath(path) ?? throw new Exception("no object at " + path);

        /// <summary>Quits the scene and starts a new one, as a second run of the Player would.</summary>
        protected static void Restart()
        {
            EngineLoop.Reset();
            SceneBuilder.CreateStandardObjects();
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
