// Stand-in for BepInEx's ManualLogSource (BepInEx can't be had here): a named log source that
// prints each message to standard error with its level, as BepInEx's console would.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        private void Write(string level, object data)
        {
            Console.Error.WriteLine("[" + level + ":" + _sourceName + "] " + data);
        }
    }
}
