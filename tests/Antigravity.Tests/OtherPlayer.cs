/*
 * Runs a second Player process through mono with its own data path, feeds it command lines on
 * standard input and collects its standard output as it arrives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;

namespace Antigravity.Tests
{
    /// <summary>
    /// Another player's game on this machine: a Player process with these components (its own
    /// persistentDataPath, the test's settings otherwise), driven by its commands; its output is kept.
    /// </summary>
    sealed class OtherPlayer : IDisposable
    {
        readonly Process _process;
        readonly StringBuilder _output = new StringBuilder();

        internal OtherPlayer(string dataDir, params string[] components)
        {
            // The parent of Application.dataPath, under which the Player build is looked for.
            string root = Path.GetDirectoryName(Application.dataPath.TrimEnd('/'));
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(root, "stubs", "Player", "bin", "Debug", "net48", "Player.exe")}\" {string.Join(" ", components)}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Only the data path differs; the other variables come from this process's
            // environment.
            start.EnvironmentVariables["UNITY_PERSISTENT_DATA_PATH"] = dataDir;
            _process = Process.Start(start);
            // Lines arrive on another thread, so every append and every Output read take the same
            // lock.
            _process.OutputDataReceived += (sender, line) => { lock (_output) _output.AppendLine(line.Data); };
            _process.BeginOutputReadLine();
        }

        internal string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        internal void Run(params string[] commands)
        {
            foreach (string command in commands) _process.StandardInput.WriteLine(command);
            // Flushing makes the commands reach the process at once.
            _process.StandardInput.Flush();
        }

        public void Dispose()
        {
            try
            {
                Run("quit");
                // Quit asks the process to stop; after 5 seconds it is killed, and errors from a
                // process already gone are ignored.
                if (!_process.WaitForExit(5000)) _process.Kill();
            }
            catch (Exception) { /* already gone */ }
        }
    }
}
