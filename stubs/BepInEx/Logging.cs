// Stand-in for the plug-in loader's log source (BepInEx.Logging): writes each line to the console with its level and source name.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object Gate = new object();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data)
        {
            lock (Gate) Console.Out.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}
