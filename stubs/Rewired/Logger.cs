// Stand-in for the input library's core: the library's log, written to the engine's console.
namespace Rewired
{
    /// <summary>Log lines of the library, prefixed "Rewired: ". The callers' extra flag changes nothing here: every line is written.</summary>
    public static class Logger
    {
        const string Prefix = "Rewired: ";

        public static void Log(object message) => UnityEngine.Debug.Log(Prefix + message);
        public static void Log(object message, bool flag) => Log(message);
        public static void LogWarning(object message) => UnityEngine.Debug.LogWarning(Prefix + message);
        public static void LogWarning(object message, bool flag) => LogWarning(message);
        public static void LogError(object message) => UnityEngine.Debug.LogError(Prefix + message);
        public static void LogError(object message, bool flag) => LogError(message);
    }
}
