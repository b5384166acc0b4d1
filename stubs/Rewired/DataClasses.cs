// Stand-in for the input library's core: collections, native memory and timing helpers the device layers use.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Rewired.Utils.Classes.Data
{
    /// <summary>A dictionary that also keeps its entries in insertion order: this[i] is the i-th value.</summary>
    public class IndexedDictionary<TKey, TValue>
    {
        readonly List<TKey> _keys = new List<TKey>();
        readonly List<TValue> _values = new List<TValue>();

        public int Count => _values.Count;
        public TValue this[int index] => _values[index];

        public void Add(TKey key, TValue value)
        {
            if (ContainsKey(key)) throw new ArgumentException("An item with the same key has already been added.");
            _keys.Add(key);
            _values.Add(value);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            int i = _keys.IndexOf(key);
            value = i >= 0 ? _values[i] : default;
            return i >= 0;
        }

        /// <summary>The value of the key; throws KeyNotFoundException if there is none.</summary>
        public TValue GetValue(TKey key) => TryGetValue(key, out TValue v) ? v : throw new KeyNotFoundException();
        public bool ContainsKey(TKey key) => _keys.Contains(key);

        public bool Remove(TKey key)
        {
            int i = _keys.IndexOf(key);
            if (i < 0) return false;
            _keys.RemoveAt(i);
            _values.RemoveAt(i);
            return true;
        }

        public void Clear()
        {
            _keys.Clear();
            _values.Clear();
        }
    }

    public class ADictionary<TKey, TValue>
    {
        readonly Dictionary<TKey, TValue> _d = new Dictionary<TKey, TValue>();

        public void Add(TKey key, TValue value) => _d.Add(key, value);
        public bool TryGetValue(TKey key, out TValue value) => _d.TryGetValue(key, out value);
    }

    /// <summary>A block of unmanaged memory.</summary>
    public class NativeBuffer : IDisposable
    {
        IntPtr _ptr;
        int _length;

        public NativeBuffer(int size)
        {
            Resize(size, false);
        }

        public int Length => _length;
        public IntPtr Pointer => _ptr;

        /// <summary>Gives the buffer size bytes, zeroed, keeping the old bytes that fit if keep is set.</summary>
        public bool Resize(int size, bool keep)
        {
            if (size < 0) return false;
            IntPtr p = size > 0 ? Marshal.AllocHGlobal(size) : IntPtr.Zero;
            unsafe
            {
                if (size > 0) new Span<byte>((void*)p, size).Clear();
                if (keep && _ptr != IntPtr.Zero) Buffer.MemoryCopy((void*)_ptr, (void*)p, size, Math.Min(size, _length));
            }
            if (_ptr != IntPtr.Zero) Marshal.FreeHGlobal(_ptr);
            _ptr = p;
            _length = size;
            return true;
        }

        /// <summary>Copies count bytes from source + sourceOffset (a block of sourceLength bytes) to this buffer at offset.</summary>
        public void Write(IntPtr source, int sourceLength, int count, int sourceOffset, int offset)
        {
            if (source == IntPtr.Zero) throw new ArgumentNullException(nameof(source));
            if (count < 0 || sourceOffset < 0 || offset < 0 || sourceOffset + count > sourceLength || offset + count > _length)
                throw new ArgumentOutOfRangeException(nameof(count));
            unsafe
            {
                Buffer.MemoryCopy((byte*)source + sourceOffset, (byte*)_ptr + offset, _length - offset, count);
            }
        }

        public void Dispose()
        {
            if (_ptr != IntPtr.Zero) Marshal.FreeHGlobal(_ptr);
            _ptr = IntPtr.Zero;
            _length = 0;
            GC.SuppressFinalize(this);
        }

        ~NativeBuffer()
        {
            if (_ptr != IntPtr.Zero) Marshal.FreeHGlobal(_ptr);
        }

        public static explicit operator IntPtr(NativeBuffer buffer) => buffer._ptr;
    }

    /// <summary>Holds a native handle; zero means none.</summary>
    public class IntPtrWrapper
    {
        IntPtr _ptr;

        public IntPtrWrapper(IntPtr ptr)
        {
            _ptr = ptr;
        }

        public bool IsValid => _ptr != IntPtr.Zero;
        public void Clear() => _ptr = IntPtr.Zero;

        public static explicit operator IntPtr(IntPtrWrapper wrapper) => wrapper._ptr;
    }
}

namespace Rewired.Utils.Classes.Utility
{
    /// <summary>An interval on the Input Manager's real-time clock.</summary>
    public class TimerAbs
    {
        readonly double _interval;
        double _start;

        public TimerAbs(double seconds)
        {
            _interval = seconds;
            Start();
        }

        public void Start() => _start = ReInput.realTime;

        /// <summary>True once the interval has passed since Start.</summary>
        public bool Update() => ReInput.realTime - _start >= _interval;
    }

    /// <summary>
    /// A worker thread that raises ThreadUpdateEvent every step; it stops by itself when ResetTimeout has not
    /// been called for the idle timeout.
    /// </summary>
    public class ThreadHelper : IDisposable
    {
        readonly int _stepMs, _idleTimeoutMs;
        readonly Stopwatch _idle = new Stopwatch();
        readonly object _sync = new object();
        Thread _thread;
        volatile bool _stop;

        public event Action ThreadUpdateEvent;
        public event Action ThreadStartedEvent;
        public event Action ThreadPreStopEvent;

        ThreadHelper(int stepMs, int idleTimeoutMs)
        {
            _stepMs = stepMs;
            _idleTimeoutMs = idleTimeoutMs;
        }

        public static ThreadHelper CreateFixedTimeStep(int stepMs, int idleTimeoutMs) => new ThreadHelper(stepMs, idleTimeoutMs);

        public bool isRunning
        {
            get { lock (_sync) return _thread != null && _thread.IsAlive && !_stop; }
        }

        /// <summary>Starts the thread if it is not running; wait: until it has started.</summary>
        public void Start(bool wait)
        {
            var started = new ManualResetEventSlim();
            lock (_sync)
            {
                if (_thread != null && _thread.IsAlive && !_stop) return;
                _thread?.Join();
                _stop = false;
                ResetTimeout();
                _thread = new Thread(() => Run(started)) { IsBackground = true, Name = "Rewired worker" };
                _thread.Start();
            }
            if (wait) started.Wait();
        }

        /// <summary>Asks the thread to stop; wait: until it has stopped.</summary>
        public void Stop(bool wait)
        {
            Thread t;
            lock (_sync)
            {
                _stop = true;
                t = _thread;
            }
            if (wait && t != null && t != Thread.CurrentThread) t.Join();
        }

        public void ResetTimeout()
        {
            lock (_idle) _idle.Restart();
        }

        void Run(ManualResetEventSlim started)
        {
            ThreadStartedEvent?.Invoke();
            started.Set();
            var clock = Stopwatch.StartNew();
            long next = _stepMs;
            while (!_stop)
            {
                ThreadUpdateEvent?.Invoke();
                long idle;
                lock (_idle) idle = _idle.ElapsedMilliseconds;
                if (idle >= _idleTimeoutMs) break;
                long wait = next - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                next += _stepMs;
            }
            ThreadPreStopEvent?.Invoke();
            _stop = true;
        }

        public void Dispose() => Stop(true);
    }

    /// <summary>A lock held for the span of a using block: <c>using (spinLock.Lock()) { ... }</c>.</summary>
    public class SpinLock
    {
        System.Threading.SpinLock _lock = new System.Threading.SpinLock(false);

        public IDisposable Lock()
        {
            bool taken = false;
            _lock.Enter(ref taken);
            return new Releaser(this);
        }

        sealed class Releaser : IDisposable
        {
            SpinLock _owner;

            public Releaser(SpinLock owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                _owner?._lock.Exit();
                _owner = null;
            }
        }
    }
}
