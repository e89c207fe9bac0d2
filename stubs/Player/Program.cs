// Stand-in for the Unity player: starts the game's components in a scene built as a scene file would
// be, then runs the player loop from commands read on standard input, one a line.
// Usage: mono Player.exe Component [Component ...]
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

[assembly: InternalsVisibleTo("Antigravity.Tests")]

namespace Player
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var game = SceneBuilder.GameAssembly;
            var types = new Type[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                types[i] = SceneBuilder.FindComponentType(args[i]);
                if (types[i] == null)
                {
                    Console.Error.WriteLine($"Unknown component '{args[i]}' (no such component in {game.GetName().Name}).");
                    return 2;
                }
            }

            EngineLoop.RunInitializeOnLoadMethods(game);
            SceneBuilder.CreateStandardObjects();
            SceneBuilder.CreateRoots(types);
            SceneBuilder.ActivateAll();
            EngineLoop.Step();

            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while (!Application.QuitRequested && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.Out.WriteLine("> " + line);
                Console.Out.Flush();
                if (!Commands.Run(line)) break;
                Console.Out.Flush();
            }
            Shutdown();
            return 0;
        }

        // Closing the player: OnApplicationQuit, then every object is destroyed (OnDisable, OnDestroy).
        static void Shutdown()
        {
            if (!Application.QuitRequested) Application.Quit();
            foreach (var root in GameObject.s_all.Where(g => g != null && g.transform.parent == null).ToList())
                root.DestroyNow();
            Console.Out.Flush();
        }
    }
}
