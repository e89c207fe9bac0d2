// Stand-in for the Unity engine: SystemInfo, reading this machine (processor name from
// /proc/cpuinfo or lscpu, memory from /proc/meminfo); the graphics device name comes from the setting
// UNITY_GRAPHICS_DEVICE_NAME.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class SystemInfo
    {
        static string s_processor;

        public static string processorType => s_processor ?? (s_processor = ReadProcessor());

        /// <summary>Physical memory in megabytes.</summary>
        public static int systemMemorySize
        {
            get
            {
                string line = ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:"));
                string kb = line?.Substring(9).Trim().Split(' ')[0];
                // Where /proc/meminfo cannot be read, as off Linux, this gives 0, unlike Unity,
                // which reports the machine's memory there too.
                return long.TryParse(kb, out long v) ? (int)(v / 1024) : 0;
            }
        }

        public static string graphicsDeviceName
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("UNITY_GRAPHICS_DEVICE_NAME");
                // Without the setting the name is "Unknown GPU", whereas Unity names the graphics
                // device actually in use.
                return string.IsNullOrEmpty(v) ? "Unknown GPU" : v;
            }
        }

        static string ReadProcessor()
        {
            string name = Field(ReadLines("/proc/cpuinfo"), "model name") ?? Field(ReadLines("/proc/cpuinfo"), "Hardware");
            if (name != null) return name;
            // ARM machines name the core only through lscpu's tables ("ARM Neoverse-V1").
            string[] lscpu = RunLscpu();
            string model = Field(lscpu, "Model name");
            if (model != null) return (Field(lscpu, "Vendor ID") + " " + model).Trim();
            string id = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            if (!string.IsNullOrEmpty(id)) return id;
            return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        }

        static string Field(string[] lines, string key)
        {
            foreach (string l in lines)
            {
                int colon = l.IndexOf(':');
                if (colon > 0 && l.Substring(0, colon).Trim() == key && l.Substring(colon + 1).Trim().Length > 0)
                    return l.Substring(colon + 1).Trim();
            }
            return null;
        }

        static string[] RunLscpu()
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("lscpu") { UseShellExecute = false, RedirectStandardOutput = true };
                psi.EnvironmentVariables["LC_ALL"] = "C";
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output.Split('\n');
                }
            }
            catch (Exception) { return new string[0]; }
        }

        static string[] ReadLines(string path)
        {
            try { return File.ReadAllLines(path); }
            catch (Exception) { return new string[0]; }
        }
    }
}
