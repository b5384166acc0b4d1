// Stand-in for the Unity engine API: attributes, PlayerPrefs, Resources, scenes, Application, Debug, GUI and Cursor.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }

    /// <summary>AddComponent adds these types first when missing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] _types;

        public RequireComponent(Type requiredComponent) { _types = new[] { requiredComponent }; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { _types = new[] { requiredComponent, requiredComponent2 }; }
    }

    /// <summary>Lower runs earlier within each message phase (default 0).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        internal readonly int _order;

        public DefaultExecutionOrder(int order) { _order = order; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, SubsystemRegistration = 4 }

    /// <summary>Static method run by Engine.Boot at that point.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        internal readonly RuntimeInitializeLoadType _loadType;

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { _loadType = loadType; }
    }

    /// <summary>Key/value settings; Save writes them to Engine.PrefsPath (one "type key value" line each,
    /// tab-separated, URI-escaped), Engine.Boot reads them back.</summary>
    public static class PlayerPrefs
    {
        internal static readonly Dictionary<string, object> _prefs = new Dictionary<string, object>();

        public static float GetFloat(string key, float defaultValue) => _prefs.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static int GetInt(string key, int defaultValue) => _prefs.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static string GetString(string key, string defaultValue) => _prefs.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetFloat(string key, float value) => _prefs[key] = value;
        public static void SetInt(string key, int value) => _prefs[key] = value;
        public static void SetString(string key, string value) => _prefs[key] = value;

        public static void Save()
        {
            if (Engine.PrefsPath == null) return;
            File.WriteAllLines(Engine.PrefsPath, _prefs.Select(p =>
                (p.Value is int ? "i" : p.Value is float ? "f" : "s") + "\t" + Uri.EscapeDataString(p.Key) + "\t" +
                Uri.EscapeDataString(Convert.ToString(p.Value, CultureInfo.InvariantCulture))));
        }

        internal static void Load()
        {
            if (Engine.PrefsPath == null || !File.Exists(Engine.PrefsPath)) return;
            foreach (string line in File.ReadAllLines(Engine.PrefsPath))
            {
                string[] p = line.Split('\t');
                if (p.Length != 3) continue;
                string key = Uri.UnescapeDataString(p[1]), value = Uri.UnescapeDataString(p[2]);
                _prefs[key] = p[0] == "i" ? int.Parse(value, CultureInfo.InvariantCulture)
                    : p[0] == "f" ? float.Parse(value, CultureInfo.InvariantCulture) : value;
            }
        }
    }

    /// <summary>Assets registered with Engine.RegisterResource; null for a missing path or another type.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Engine.LoadResource(path) as T;

        /// <summary>Done on the next frame.</summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest(path, typeof(T));
    }

    public static class Application
    {
        /// <summary>Engine.DataPath.</summary>
        public static string dataPath => Engine.DataPath;

        /// <summary>True for a scene registered with Engine.RegisterScene.</summary>
        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine._scenes.ContainsKey(levelName);

        /// <summary>Ignored, as in the editor: the host decides when to stop stepping.</summary>
        public static void Quit() { }
    }

    /// <summary>Log lines go to Engine.Logged only.</summary>
    public static class Debug
    {
        public static void Log(object message) => Engine.Log("Log", message);
        /// <summary>
        /// The context argument is ignored in this stub; Unity uses it to highlight that object
        /// when the message is selected in the Console.
        /// </summary>
        public static void Log(object message, Object context) => Engine.Log("Log", message);
        public static void LogWarning(object message) => Engine.Log("Warning", message);
        public static void LogError(object message) => Engine.Log("Error", message);
    }

    public enum FontStyle { Bold = 1 }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        internal GUIStyle() { }

        /// <summary>
        /// Only the font size, font style and normal text colour are copied here; Unity's copy
        /// constructor copies every property of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    /// <summary>Immediate-mode GUI (nothing is drawn).</summary>
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) { }
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        /// <summary>
        /// Setting these only stores the value in this stub; Unity also locks the system pointer
        /// and shows or hides it.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0 }

    public struct Scene
    {
        internal Scene(string name) { this.name = name; }

        public string name { get; }
    }

    /// <summary>Scenes registered with Engine.RegisterScene.</summary>
    public static class SceneManager
    {
        internal static string _active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(_active);

        /// <summary>At the end of the frame: every object not kept by DontDestroyOnLoad goes, the scene's builder
        /// runs, sceneLoaded fires. An unregistered name only logs an error.</summary>
        public static void LoadScene(string sceneName)
        {
            if (Engine._scenes.ContainsKey(sceneName)) Engine._nextScene = sceneName;
            else Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
        }

        internal static void Loaded() => sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.EventSystems
{
    /// <summary>Present so that `using UnityEngine.EventSystems;` compiles; unused.</summary>
    public class EventSystem : MonoBehaviour { }
}
