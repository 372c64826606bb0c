// Stand-in for BepInEx.Logging: every line goes to Console.Out as "[Info   :Name] text" and into ManualLogSource.Lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// Unlike BepInEx's, this enum has no Flags attribute, so a combined level prints as a number.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class ManualLogSource
    {
        public static readonly List<string> Lines = new List<string>();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data)
        {
            string l = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(l);
            Console.Out.WriteLine(l);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
