// Stand-in for BepInEx's logging (BepInEx.Logging): a log source writes each line to the console and to
// BepInEx/LogOutput.log under Paths.BepInExRootPath.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>
    /// Unlike BepInEx's, this source has no LogDebug or LogFatal; for those levels, call Log with
    /// the level.
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    public static class Logger
    {
        private static readonly object s_lock = new object();
        private static readonly List<string> s_lines = new List<string>();

        /// <summary>Every line written so far, as it went to the console and the log file.</summary>
        public static IReadOnlyList<string> Lines { get { lock (s_lock) return s_lines.ToArray(); } }

        /// <summary>Whether lines also go to the console (the host turns it off for quiet runs).</summary>
        public static bool ToConsole = true;

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, source, data);
            lock (s_lock)
            {
                s_lines.Add(line);
                if (ToConsole) Console.WriteLine(line);
                string root = Paths.BepInExRootPath;
                if (string.IsNullOrEmpty(root)) return;
                try
                {
                    File.AppendAllText(Path.Combine(root, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException) { }
            }
        }
    }
}
