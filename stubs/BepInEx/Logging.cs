// Stand-in for the mod loader's logging API: named log sources whose messages go to whoever
// listens on Logger.MessageLogged (the host prints them).
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Message,
        Info,
        Debug
    }

    public static class Logger
    {
        /// <summary>Raised for every message: level, source name, message text.</summary>
        public static event Action<LogLevel, string, string> MessageLogged;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>The printed form of a message, e.g. "[Info   :Source] text".</summary>
        public static string Format(LogLevel level, string sourceName, string message) => $"[{level,-7}:{sourceName}] {message}";

        internal static void Publish(LogLevel level, string sourceName, string message) => MessageLogged?.Invoke(level, sourceName, message);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Publish(level, SourceName, data?.ToString() ?? "null");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
