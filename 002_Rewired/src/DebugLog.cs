/*
 * Forwards debug messages, prefixed with "[PDEBUG] ", to the Rewired logger at message, warning or
 * error level.
 */
using System.Diagnostics;
#pragma warning disable 0618

static class DebugLog {

    /// <summary>
    /// Calls compile away unless PDEBUG is defined; a null message logs only the prefix.
    /// </summary>
    [Conditional("PDEBUG")]
    public static void LogDebugMessage(object m) { if (m == null) m = string.Empty; Rewired.Logger.Log("[PDEBUG] " + m.ToString()); }

    [Conditional("PDEBUG")]
    public static void LogDebugWarning(object m) { if (m == null) m = string.Empty; Rewired.Logger.LogWarning("[PDEBUG] " + m.ToString()); }

    [Conditional("PDEBUG")]
    public static void LogDebugError(object m) { if (m == null) m = string.Empty; Rewired.Logger.LogError("[PDEBUG] " + m.ToString()); }
    
}
#pragma warning restore 0618
