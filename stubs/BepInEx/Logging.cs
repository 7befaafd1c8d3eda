// Stand-in for BepInEx's logging (BepInEx.Logging), written for this plug-in's own use.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        public static readonly List<string> Lines = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>
        /// Only appends to Lines; BepInEx hands each entry to its registered log listeners.
        /// </summary>
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}: {source}] {data}";
            Lines.Add(line);
        }
    }
}
