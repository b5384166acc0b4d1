/*
 * Debug logging helpers whose calls, arguments included, are compiled out unless SDLDEBUG is
 * defined where they are called.
 */
using System.Diagnostics;

internal static class SdlDebugLog
{
	[Conditional("SDLDEBUG")]
	public static void Log(object message)
	{
		UnityEngine.Debug.Log(message);
	}

	[Conditional("SDLDEBUG")]
	public static void LogIf(object message, bool condition)
	{
		if(condition)
		{
			UnityEngine.Debug.Log(message);
		}
	}
}
