using UnityEngine;
using UnityEngine.EventSystems;
using System;

/// <summary>
/// Dev-only keys. Inert in release builds.
/// </summary>
public static class DevKeys
{
    /// <summary>Key pressed this frame, only in the editor or development builds. Build vuota, zero costo.</summary>
    public static bool Down(KeyCode key)
    {
#if UNITY_EDITOR || DEVELOPMENT_BUILD
        return Input.GetKeyDown(key);
#else
        return false;
#endif
    }
}

/// <summary>
/// Logging that compiles out of builds: calls only exist in the editor.
/// Errors and exceptions stay plain Debug.LogError/LogException.
/// </summary>
public static class DevLog
{
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void Log(object message)
    {
        Debug.Log(message);
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void Log(object message, UnityEngine.Object context)
    {
        Debug.Log(message, context);
    }
}
