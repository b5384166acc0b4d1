// Stand-in for the Unity engine API: Object, GameObject, components, Transform and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Base of every engine object; a destroyed object compares equal to null.</summary>
    public class Object
    {
        internal string _name = "";
        internal bool _destroyed;

        /// <summary>A component's name is its GameObject's name.</summary>
        public string name
        {
            get => this is Component c ? c._go._name : _name;
            set { if (this is Component c) c._go._name = value; else _name = value; }
        }

        static bool Alive(Object o) => o is not null && !o._destroyed;

        public static bool operator ==(Object x, Object y)
        {
            if (x is null) return !Alive(y);
            if (y is null) return !Alive(x);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => Alive(exists);

        /// <summary>Destroys at the end of the frame (a GameObject takes its components and children along).</summary>
        public static void Destroy(Object obj) { if (Alive(obj)) Engine.DestroyLater(obj); }

        public static void DestroyImmediate(Object obj) { if (Alive(obj)) Engine.DestroyNow(obj); }

        /// <summary>Keeps the root of the object's hierarchy through scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            Transform t = (target as GameObject)?._transform ?? (target as Component)?.transform;
            while (t._parent != null) t = t._parent;
            t._go._keep = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object => Engine.LiveObjects<T>().FirstOrDefault();

        public static T FindAnyObjectByType<T>() where T : Object => Engine.LiveObjects<T>().FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.LiveObjects<T>().ToArray();

        /// <summary>Clones a GameObject hierarchy (or the one holding a component), named "name(Clone)".</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g) return Engine.Clone(g) as T;
            if (original is Component c) return (T)(object)Engine.Clone(c._go)._comps[c._go._comps.IndexOf(c)];
            var copy = (Object)((Object)original).MemberwiseClone();
            copy._name = original.name + "(Clone)";
            return (T)copy;
        }
    }

    public enum FindObjectsSortMode { None = 0 }

    /// <summary>Scene node: a Transform plus components, active or not.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _comps = new List<Component>();
        internal readonly Transform _transform;
        internal bool _active = true, _keep, _dying;
        // Made by a Resources loader: a prefab asset, never live in the scene.
        internal readonly bool _asset = Engine._loadingAsset;

        public GameObject(string name)
        {
            _name = name;
            _transform = new Transform();
            Engine.Attach(this, _transform);
            Engine._objects.Add(this);
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        /// <summary>"MainCamera" marks the camera returned by Camera.main.</summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy =>
            !_destroyed && !_dying && !_asset && _active && (_transform._parent == null || _transform._parent._go.activeInHierarchy);

        /// <summary>Adds the [RequireComponent] types first, then the component; Awake and OnEnable run now if active.</summary>
        public T AddComponent<T>() where T : Component => (T)Engine.Add(this, typeof(T));

        public T GetComponent<T>() => _comps.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            Engine.RefreshTree(this);
        }
    }

    /// <summary>Part of a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject _go;
        internal bool _awake, _dying;

        public GameObject gameObject => _go;
        public Transform transform => _go._transform;

        public T GetComponent<T>() => _go.GetComponent<T>();

        public T[] GetComponents<T>() => _go._comps.OfType<T>().ToArray();

        /// <summary>First T on this or a parent GameObject that is active.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t._parent)
            {
                if (!t._go.activeInHierarchy) continue;
                T c = t._go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    /// <summary>A component that can be enabled; enabled drives OnEnable/OnDisable.</summary>
    public class Behaviour : Component
    {
        internal bool _enabled = true, _live;

        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; Engine.Refresh(this); }
        }

        /// <summary>True between OnEnable and OnDisable.</summary>
        public bool isActiveAndEnabled => _live;
    }

    /// <summary>Base of scripts: messages found by name, coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _started;
        internal readonly List<Coroutine> _routines = new List<Coroutine>();

        /// <summary>Runs the routine at once up to its first yield; it then advances once per frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            _routines.Add(co);
            co.Step();
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in _routines) co._stopped = true;
            _routines.Clear();
        }
    }

    /// <summary>A running coroutine: a stack of iterators, the innermost one advancing.</summary>
    public sealed class Coroutine
    {
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        AsyncOperation _wait;
        internal bool _stopped;
        internal int _frame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

        /// <summary>Runs until the next yield: a yielded IEnumerator runs nested to its end first,
        /// an AsyncOperation is waited for, anything else waits one frame.</summary>
        internal void Step()
        {
            _frame = Time.frameCount;
            if (_wait != null && !_wait.isDone) return;
            _wait = null;
            while (!_stopped && _stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { _stack.Push(nested); continue; }
                _wait = top.Current as AsyncOperation;
                return;
            }
            _owner._routines.Remove(this);
        }
    }

    /// <summary>Waits the given seconds of unscaled time (as a nested coroutine).</summary>
    public sealed class WaitForSecondsRealtime : IEnumerator
    {
        readonly float _time;
        float _until = -1f;

        public WaitForSecondsRealtime(float time) { _time = time; }

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext()
        {
            if (_until < 0f) _until = Time.unscaledTime + _time;
            return Time.unscaledTime < _until;
        }

        void IEnumerator.Reset() { _until = -1f; }
    }

    public enum Space { World = 0, Self = 1 }

    /// <summary>Position, rotation and scale relative to the parent.</summary>
    public sealed class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _lp, _ls = Vector3.one;
        internal Quaternion _lr = Quaternion.identity;

        internal Transform() { }

        public Transform parent => _parent;
        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = Quaternion.Norm(value); }
        public Vector3 localScale { get => _ls; set => _ls = value; }

        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 v = _lp + _lr * Mul(_ls, position);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(_lr) * ((_parent == null ? position : _parent.InverseTransformPoint(position)) - _lp);
            return new Vector3(v.x / _ls.x, v.y / _ls.y, v.z / _ls.z);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion e = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = _lr * e;
            else rotation = e * rotation;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>worldPositionStays keeps the world pose (scale approximately), otherwise the local one.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = Lossy();
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                Vector3 ps = parent == null ? Vector3.one : parent.Lossy();
                _ls = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            Engine.RefreshTree(_go);
        }

        Vector3 Lossy() => _parent == null ? _ls : Mul(_parent.Lossy(), _ls);

        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    /// <summary>Data asset (level data of the game).</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>Raw file asset.</summary>
    public class TextAsset : Object
    {
        readonly byte[] _bytes;

        /// <summary>Stand-in only: an asset holding these bytes.</summary>
        public TextAsset(byte[] bytes) { _bytes = bytes; }

        public byte[] bytes => _bytes;
    }
}
