// Stand-in for the Unity engine API: the player loop (Engine, not a Unity type), Time, Input and KeyCode.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in only: does what the Unity player does. The host registers scenes and resources, boots,
    /// feeds input and steps frames.
    /// </summary>
    public static class Engine
    {
        /// <summary>Seconds per frame (unscaled).</summary>
        public static float FixedStep = 1f / 60f;
        /// <summary>Output size; Camera.aspect is ScreenWidth / ScreenHeight unless set.</summary>
        public static int ScreenWidth = 1280, ScreenHeight = 720;
        /// <summary>PlayerPrefs file, loaded at Boot and written by PlayerPrefs.Save(); null = memory only.</summary>
        public static string PrefsPath;
        /// <summary>Application.dataPath.</summary>
        public static string DataPath = ".";

        /// <summary>Debug.Log* lines: type ("Log", "Warning", "Error") and message.</summary>
        public static event Action<string, string> Logged;
        /// <summary>Raised once per frame with FrameAudio.</summary>
        public static event Action<float[]> AudioMixed;
        /// <summary>Raised at the very end of each Step.</summary>
        public static event Action FrameEnded;

        /// <summary>The stereo samples (interleaved L, R) the playing sources' OnAudioFilterRead produced this frame.</summary>
        public static float[] FrameAudio { get; private set; } = new float[0];

        internal static readonly List<GameObject> _objects = new List<GameObject>();
        internal static readonly List<Component> _components = new List<Component>();
        internal static readonly Dictionary<string, Action> _scenes = new Dictionary<string, Action>();
        internal static bool _loadingAsset;
        internal static string _nextScene;
        static readonly Dictionary<string, Func<Object>> _resources = new Dictionary<string, Func<Object>>();
        static readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();
        static readonly List<Object> _pending = new List<Object>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> _messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly Dictionary<Type, int> _order = new Dictionary<Type, int>();
        static bool _booted;

        /// <summary>SceneManager.LoadScene(name) destroys the scene's objects and runs build.</summary>
        public static void RegisterScene(string name, Action build) => _scenes[name] = build;

        /// <summary>Resources.Load/LoadAsync(path) return what load makes, made once on first load.
        /// GameObjects made by it are prefab assets: never live until instantiated.</summary>
        public static void RegisterResource(string path, Func<Object> load) => _resources[path] = load;

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] hooks (SubsystemRegistration, BeforeSceneLoad) once,
        /// loads firstScene at once, then the AfterSceneLoad hooks.</summary>
        public static void Boot(string firstScene)
        {
            PlayerPrefs.Load();
            List<MethodInfo> hooks = _booted ? new List<MethodInfo>() : FindHooks();
            _booted = true;
            RunHooks(hooks, RuntimeInitializeLoadType.SubsystemRegistration);
            RunHooks(hooks, RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadScene(firstScene);
            RunHooks(hooks, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>One frame: time, input edges, Start, Update, coroutines, LateUpdate, Camera.onPostRender,
        /// OnGUI, audio, end-of-frame destroys, pending scene load, FrameEnded.</summary>
        public static void Step()
        {
            Time._udt = FixedStep;
            Time._dt = FixedStep * Time.timeScale;
            Time._unscaled += FixedStep;
            Time._time += Time._dt;
            Time._frames++;
            AudioSettings._dsp += FixedStep;
            Input.NextFrame();

            MonoBehaviour[] todo;
            while ((todo = Live().Where(b => !b._started).ToArray()).Length > 0)
                foreach (MonoBehaviour b in todo)
                    if (b._live && !b._started) { b._started = true; Send(b, "Start"); }
            SendAll("Update");
            foreach (MonoBehaviour b in Sorted(_components.OfType<MonoBehaviour>().Where(b => b._routines.Count > 0)))
                foreach (Coroutine co in b._routines.ToArray())
                    if (!co._stopped && co._frame != Time.frameCount) co.Step();
            SendAll("LateUpdate");
            foreach (Camera cam in Camera.allCameras) Camera.onPostRender?.Invoke(cam);
            SendAll("OnGUI");
            MixAudio();

            while (_pending.Count > 0)
            {
                Object[] batch = _pending.ToArray();
                _pending.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            if (_nextScene != null)
            {
                string s = _nextScene;
                _nextScene = null;
                LoadScene(s);
            }
            FrameEnded?.Invoke();
        }

        /// <summary>Step() until that many seconds of unscaled time have passed (rounded to whole frames).</summary>
        public static void Run(float seconds)
        {
            double end = Time._unscaled + seconds - FixedStep * 0.5;
            while (Time._unscaled < end) Step();
        }

        /// <summary>Destroys every object at once and clears scenes, resources, input, time, audio and prefs;
        /// the next Boot runs the hooks again.</summary>
        public static void Reset()
        {
            foreach (GameObject g in _objects.Where(g => g._transform._parent == null).ToArray()) DestroyNow(g);
            _objects.Clear();
            _components.Clear();
            _pending.Clear();
            _nextScene = null;
            _scenes.Clear();
            _resources.Clear();
            _loaded.Clear();
            _booted = false;
            SceneManager._active = null;
            Input.Clear();
            Time._dt = Time._udt = 0f;
            Time._time = Time._unscaled = 0.0;
            Time._frames = 0;
            Time.timeScale = 1f;
            AudioSettings._dsp = 0.0;
            AudioListener.pause = false;
            FrameAudio = new float[0];
            PlayerPrefs._prefs.Clear();
            Random.InitState(0);
        }

        /// <summary>Holds key down (true) or up (false) from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) Input._held.Add(key);
            else Input._held.Remove(key);
        }

        /// <summary>Mouse button 0, 1, 2 held from the next frame on.</summary>
        public static void SetMouseButton(int button, bool held) => SetKey(Input.MouseKey(button), held);

        /// <summary>Defines the axis if missing and sets its raw value.</summary>
        public static void SetAxis(string name, float value) => Input._axes[name] = value;

        /// <summary>"Mouse X"/"Mouse Y" for the next frame.</summary>
        public static void SetMouseDelta(float x, float y) { Input._nextMouse = new Vector2(x, y); }

        // ---- objects and messages ----

        internal static void Log(string type, object message) => Logged?.Invoke(type, message?.ToString() ?? "Null");

        internal static void Attach(GameObject go, Component c)
        {
            c._go = go;
            go._comps.Add(c);
            _components.Add(c);
        }

        internal static Component Add(GameObject go, Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type t in r._types)
                    if (!go._comps.Any(t.IsInstanceOfType)) Add(go, t);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(go, c);
            Refresh(c);
            return c;
        }

        /// <summary>Brings a component in line with its GameObject: Awake once active, OnEnable/OnDisable as
        /// active-and-enabled changes; coroutines stop when the GameObject goes inactive.</summary>
        internal static void Refresh(Component c)
        {
            bool active = !c._dying && c._go.activeInHierarchy;
            if (active && !c._awake)
            {
                c._awake = true;
                Send(c, "Awake");
                active = !c._dying && c._go.activeInHierarchy;
            }
            if (c is not Behaviour b) return;
            bool want = active && b._enabled;
            if (want && !b._live) { b._live = true; Send(b, "OnEnable"); }
            else if (!want && b._live) { b._live = false; Send(b, "OnDisable"); }
            if (!active && c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (Component c in go._comps.ToArray()) Refresh(c);
            foreach (Transform t in go._transform._children.ToArray()) RefreshTree(t._go);
        }

        internal static void DestroyLater(Object o) { if (!_pending.Contains(o)) _pending.Add(o); }

        /// <summary>OnDisable, then OnDestroy (for awakened components), then gone; a GameObject takes its
        /// components and children along.</summary>
        internal static void DestroyNow(Object o)
        {
            if (o._destroyed) return;
            if (o is GameObject g)
            {
                g._dying = true;
                RefreshTree(g);
                var tree = new List<GameObject>();
                Collect(g, tree);
                foreach (Component c in tree.SelectMany(x => x._comps).ToArray())
                    if (c._awake) Send(c, "OnDestroy");
                foreach (GameObject x in tree)
                {
                    x._destroyed = true;
                    foreach (Component c in x._comps) c._destroyed = true;
                }
                g._transform._parent?._children.Remove(g._transform);
                _objects.RemoveAll(x => x._destroyed);
                _components.RemoveAll(c => c._destroyed);
            }
            else if (o is Component c)
            {
                if (c is Transform) return;
                c._dying = true;
                Refresh(c);
                if (c._awake) Send(c, "OnDestroy");
                c._destroyed = true;
                c._go._comps.Remove(c);
                _components.Remove(c);
            }
            else o._destroyed = true;
        }

        static void Collect(GameObject g, List<GameObject> tree)
        {
            tree.Add(g);
            foreach (Transform t in g._transform._children) Collect(t._go, tree);
        }

        internal static IEnumerable<T> LiveObjects<T>() => _components.Where(c => c._go.activeInHierarchy).OfType<T>();

        /// <summary>Copies the hierarchy and its components' fields (references into the hierarchy, also in
        /// arrays and lists, point to the copies), then runs Awake/OnEnable.</summary>
        internal static GameObject Clone(GameObject src)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(src, null, map);
            root._name = src._name + "(Clone)";
            root._transform._lp = src._transform.position;
            root._transform._lr = src._transform.rotation;
            foreach (KeyValuePair<Object, Object> p in map)
                if (p.Key is Component c && c is not Transform) CopyFields(c, (Component)p.Value, map);
            RefreshTree(root);
            return root;
        }

        static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src._name) { layer = src.layer, tag = src.tag, _active = src._active };
            Transform st = src._transform, t = g._transform;
            map[src] = g;
            map[st] = t;
            t._lp = st._lp;
            t._lr = st._lr;
            t._ls = st._ls;
            t._parent = parent;
            parent?._children.Add(t);
            foreach (Component c in src._comps)
            {
                if (c is Transform) continue;
                var k = (Component)Activator.CreateInstance(c.GetType(), true);
                Attach(g, k);
                map[c] = k;
            }
            foreach (Transform ch in st._children) CopyTree(ch._go, t, map);
            return g;
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst)._enabled = sb._enabled;
            for (Type t = src.GetType(); t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object n) ? n : o;
            Type lt = v?.GetType();
            if (v is not IList list || !(lt.IsArray || lt.IsGenericType && lt.GetGenericTypeDefinition() == typeof(List<>))) return v;
            IList copy = lt.IsArray ? Array.CreateInstance(lt.GetElementType(), list.Count) : (IList)Activator.CreateInstance(lt);
            for (int i = 0; i < list.Count; i++)
            {
                object e = Remap(list[i], map);
                if (lt.IsArray) copy[i] = e;
                else copy.Add(e);
            }
            return copy;
        }

        internal static void Send(Component c, string message, params object[] args)
        {
            if (c is not MonoBehaviour) return;
            Type type = c.GetType();
            if (!_messages.TryGetValue(type, out Dictionary<string, MethodInfo> map))
            {
                map = new Dictionary<string, MethodInfo>();
                foreach (string m in new[] { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy" })
                    Find(type, m, Type.EmptyTypes, map);
                Find(type, "OnAudioFilterRead", new[] { typeof(float[]), typeof(int) }, map);
                _messages[type] = map;
            }
            if (map.TryGetValue(message, out MethodInfo mi)) mi.Invoke(c, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        // The most derived method of that name, private ones in base classes included.
        static void Find(Type type, string name, Type[] args, Dictionary<string, MethodInfo> map)
        {
            for (Type t = type; t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                if (m != null) { map[name] = m; return; }
            }
        }

        /// <summary>[DefaultExecutionOrder] first, creation order next.</summary>
        static MonoBehaviour[] Sorted(IEnumerable<MonoBehaviour> list) => list.OrderBy(b =>
        {
            Type t = b.GetType();
            if (!_order.TryGetValue(t, out int o)) _order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>()?._order ?? 0;
            return o;
        }).ToArray();

        static MonoBehaviour[] Live() => Sorted(_components.OfType<MonoBehaviour>().Where(b => b._live));

        static void SendAll(string message)
        {
            foreach (MonoBehaviour b in Live())
                if (b._live && b._started) Send(b, message);
        }

        // ---- audio, scenes, resources, hooks ----

        static void MixAudio()
        {
            int n = (int)Math.Round(AudioSettings.outputSampleRate * FixedStep);
            var mix = new float[n * 2];
            var buf = new float[n * 2];
            foreach (AudioSource src in _components.OfType<AudioSource>().Where(s => s._live).ToArray())
            {
                if (AudioListener.pause && !src.ignoreListenerPause) continue;
                if (!src.Render(buf, FixedStep)) continue;
                for (int i = 0; i < mix.Length; i++) mix[i] += buf[i] * src.volume;
            }
            FrameAudio = mix;
            AudioMixed?.Invoke(mix);
        }

        static void LoadScene(string name)
        {
            foreach (GameObject g in _objects.Where(g => g._transform._parent == null && !g._keep && !g._asset).ToArray()) DestroyNow(g);
            SceneManager._active = name;
            _scenes[name]();
            SceneManager.Loaded();
        }

        internal static Object LoadResource(string path)
        {
            if (_loaded.TryGetValue(path, out Object o)) return o;
            if (!_resources.TryGetValue(path, out Func<Object> load)) return null;
            bool was = _loadingAsset;
            _loadingAsset = true;
            try { o = load(); }
            finally { _loadingAsset = was; }
            return _loaded[path] = o;
        }

        static void RunHooks(List<MethodInfo> hooks, RuntimeInitializeLoadType when)
        {
            foreach (MethodInfo m in hooks)
                if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()._loadType == when)
                    m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        // Static methods marked [RuntimeInitializeOnLoadMethod] in the assemblies that use the engine.
        static List<MethodInfo> FindHooks()
        {
            // Assemblies the host or test assembly references may not be loaded yet.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies().ToArray())
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                    if (!r.Name.StartsWith("System") && !r.Name.StartsWith("Microsoft") && r.Name != "netstandard" && r.Name != "mscorlib")
                        try { Assembly.Load(r); } catch (Exception) { }
            var hooks = new List<MethodInfo>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine")) continue;
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                    hooks.AddRange(t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))));
            }
            return hooks;
        }
    }

    /// <summary>Frame clock, advanced by Engine.Step.</summary>
    public static class Time
    {
        internal static float _dt, _udt;
        internal static double _time, _unscaled;
        internal static int _frames;

        /// <summary>FixedStep * timeScale.</summary>
        public static float deltaTime => _dt;
        public static float time => (float)_time;
        public static float unscaledDeltaTime => _udt;
        public static float unscaledTime => (float)_unscaled;
        /// <summary>The simulated clock: equal to unscaledTime (frames are not tied to the wall clock).</summary>
        public static float realtimeSinceStartup => (float)_unscaled;
        public static int frameCount => _frames;
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>Keyboard, mouse and axes as set through Engine.SetKey/SetMouseButton/SetAxis/SetMouseDelta.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();
        internal static Vector2 _nextMouse;
        static readonly HashSet<KeyCode> _now = new HashSet<KeyCode>(), _was = new HashSet<KeyCode>();
        static Vector2 _mouse;

        // Mouse buttons are kept with the keys, at Unity's KeyCode.Mouse0 (323) onward.
        internal static KeyCode MouseKey(int button) => (KeyCode)(323 + button);

        internal static void NextFrame()
        {
            _was.Clear();
            _was.UnionWith(_now);
            _now.Clear();
            _now.UnionWith(_held);
            _mouse = _nextMouse;
            _nextMouse = Vector2.zero;
        }

        internal static void Clear()
        {
            _held.Clear();
            _now.Clear();
            _was.Clear();
            _axes.Clear();
            _mouse = _nextMouse = Vector2.zero;
        }

        public static bool GetKey(KeyCode key) => _now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _now.Contains(key) && !_was.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(MouseKey(button));
        public static bool GetMouseButtonDown(int button) => GetKeyDown(MouseKey(button));
        /// <summary>A key or mouse button went down this frame.</summary>
        public static bool anyKeyDown => _now.Any(k => !_was.Contains(k));

        /// <summary>Same as GetAxisRaw (no smoothing).</summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        /// <summary>"Horizontal"/"Vertical" from arrows and A/D, S/W; "Mouse X"/"Mouse Y" from the mouse delta;
        /// axes set with Engine.SetAxis (the larger magnitude wins on the built-in ones).</summary>
        /// <exception cref="ArgumentException">The axis is not defined.</exception>
        public static float GetAxisRaw(string axisName)
        {
            _axes.TryGetValue(axisName, out float set);
            float v = axisName switch
            {
                "Horizontal" => Keys(KeyCode.RightArrow, KeyCode.D) - Keys(KeyCode.LeftArrow, KeyCode.A),
                "Vertical" => Keys(KeyCode.UpArrow, KeyCode.W) - Keys(KeyCode.DownArrow, KeyCode.S),
                "Mouse X" => _mouse.x,
                "Mouse Y" => _mouse.y,
                _ => _axes.ContainsKey(axisName) ? set : throw new ArgumentException("Input Axis " + axisName + " is not setup."),
            };
            return Math.Abs(set) > Math.Abs(v) ? set : v;
        }

        static float Keys(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;
    }

    /// <summary>Key codes with Unity's numeric values.</summary>
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad2 = 258,
        Keypad4 = 260,
        Keypad6 = 262,
        Keypad8 = 264,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftControl = 306,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
        JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14,
        JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }

    /// <summary>Asynchronous load; done on the frame after it was asked for.</summary>
    public class AsyncOperation
    {
        readonly int _frame = Time.frameCount;

        public bool isDone => Time.frameCount > _frame;
    }

    /// <summary>Result of Resources.LoadAsync.</summary>
    public class ResourceRequest : AsyncOperation
    {
        readonly string _path;
        readonly Type _type;

        internal ResourceRequest(string path, Type type) { _path = path; _type = type; }

        /// <summary>The loaded asset, or null when missing or not of the asked type.</summary>
        public Object asset { get { Object o = Engine.LoadResource(_path); return _type.IsInstanceOfType(o) ? o : null; } }
    }
}
