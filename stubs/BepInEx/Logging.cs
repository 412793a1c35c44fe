// Stand-in for BepInEx's log sources with the console and LogOutput.log listeners.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // The BepInEx log file starts empty each session, then every line is appended.
        private static readonly HashSet<string> StartedFiles = new HashSet<string>();
        private static readonly object Gate = new object();

        internal static readonly ManualLogSource Core = new ManualLogSource("BepInEx");

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            // Writes console and file itself; real BepInEx raises LogEvent for listeners.
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, SourceName, data);
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                string file = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (StartedFiles.Add(file)) File.WriteAllText(file, "");
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
    }
}
