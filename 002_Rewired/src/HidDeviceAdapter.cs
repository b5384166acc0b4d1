/*
 * Exposes one HID device through Rewired's IHIDDevice interface by combining three helpers: a
 * handle for direct reads, writes and feature queries, a HidReportWriter for queued writes, and a
 * HidrawEvents reader whose reports are forwarded to ReportCallback. WriteNonBlocking opens the
 * handle and starts the reader, and it has to succeed before any I/O works, because reads, writes
 * and feature queries return early while the handle is invalid or closed. Poll calls Update on the
 * reader. Dispose shuts down the writer and reader and then closes the handle. A nested
 * InputHistory singleton keeps, for each string key, up to ten flagged timestamps under a spin
 * lock.
 */
using System;
using System.Threading;
using System.Collections.Generic;

internal sealed class HidDeviceAdapter : Rewired.HID.Drivers.HIDDeviceDriver.IHIDDevice, IDisposable {
    private readonly HidDeviceHandle _handle;
    private readonly HidReportWriter _writer;
    private readonly HidrawEvents _events;
    private readonly Rewired.HID.Drivers.HIDDeviceDriver.HIDProperties _properties;
    private readonly HidDeviceInfo _deviceInfo;
    public HidrawEvents.ReportReceivedHandler ReportCallback;
    /// <summary>
    /// The untimed loops in WriteSync and ReadSync check this after each failed attempt, so they
    /// stop once the adapter is disposed.
    /// </summary>
    private bool _disposed;

    public Rewired.HID.Drivers.HIDDeviceDriver.HIDProperties properties {
        get {
            return _properties;
        }
    }

    public bool IsOpen {
        get {
            return _handle.IsOpen;
        }
    }

    public HidDeviceAdapter(HidDeviceInfo deviceInfo, uint eventOptions) {
        _handle = new HidDeviceHandle();
        _deviceInfo = deviceInfo;
        // The writer is given WriteSync as its write handler, so queued reports use the same retry
        // rules as direct writes.
        _writer = new HidReportWriter(new HidReportWriter.WriteReportHandler(WriteSync));
        _events = new HidrawEvents(deviceInfo.DevicePath, (int)deviceInfo.MaxInputLength, deviceInfo.InterfaceName, eventOptions);
        _events.ReportReceived += new HidrawEvents.ReportReceivedHandler(OnReportReceived);
        _properties = new Rewired.HID.Drivers.HIDDeviceDriver.HIDProperties(deviceInfo.VendorId, deviceInfo.ProductId, deviceInfo.InterfaceName, deviceInfo.SerialNumber, deviceInfo.UsagePage, deviceInfo.Usage, (int)deviceInfo.MaxInputLength, (int)deviceInfo.MaxOutputLength, (int)deviceInfo.MaxFeatureLength);
    }

    public void Poll() {
        _events.Update();
    }

    /// <summary>
    /// A timeoutMs of 50 gives a deadline 0.05 s after the current realTime, and a failed write (0
    /// or fewer bytes) is retried about every millisecond until then. A full write returns true. A
    /// partial write, for example 4 of 8 bytes, returns false at once with no retry. A timeoutMs of
    /// 0 or less takes the untimed loop below.
    /// </summary>
    public bool WriteSync(OutputReport outputReport, int timeoutMs) {
        if (!_handle.IsValid) {
            return false;
        }
        if (timeoutMs > 0) {
            double endTime = Rewired.ReInput.realTime + timeoutMs * 0.001f;
            while (Rewired.ReInput.realTime < endTime) {
                int written = _handle.Write(outputReport.Buffer, outputReport.Length);
                if (written == outputReport.Length) {
                    return true;
                }
                if (written > 0) {
                    return false;
                }
                Thread.Sleep(1);
            }
            return false;
        }
        // This loop has no deadline and ends only on a full write, a partial write or disposal.
        while (true) {
            int written = _handle.Write(outputReport.Buffer, outputReport.Length);
            if (written == outputReport.Length) {
                return true;
            }
            if (written > 0) {
                return false;
            }
            if (_disposed) {
                return false;
            }
            Thread.Sleep(1);
        }
    }

    public void WriteAsync(OutputReport outputReport, int timeoutMs) {
        if (!_handle.IsValid) {
            return;
        }
        _writer.EnqueueReport(outputReport, timeoutMs);
    }

    /// <summary>
    /// Any positive byte count counts as success, even when it is fewer than bytesToRead.
    /// </summary>
    public bool ReadSync(IntPtr buffer, int bytesToRead, int timeoutMs) {
        if (!_handle.IsValid) {
            return false;
        }
        if (timeoutMs > 0) {
            double endTime = Rewired.ReInput.realTime + timeoutMs * 0.001f;
            while (Rewired.ReInput.realTime < endTime) {
                if (_handle.Read(buffer, bytesToRead) > 0) {
                    return true;
                }
                Thread.Sleep(1);
            }
            return false;
        }
        // As in WriteSync, this loop has no deadline and ends only on a successful read or
        // disposal.
        while (true) {
            if (_handle.Read(buffer, bytesToRead) > 0) {
                return true;
            }
            if (_disposed) {
                return false;
            }
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Returns null if the handle is closed or every attempt fails; otherwise it returns the filled
    /// buffer.
    /// </summary>
    public unsafe byte[] GetHidFeatureData(byte reportId, int reportLength, int timeoutMs, int retryCount) {
        if (!_handle.IsOpen) {
            return null;
        }
        byte[] data = new byte[reportLength];
        // Byte 0 carries the report id into the query. The array is pinned so the native call can
        // fill it in place.
        data[0] = reportId;
        fixed (byte* pinned = data) {
            int result = -1;
            double endTime = Rewired.ReInput.realTime + timeoutMs * 0.001;
            // retryCount counts extra attempts: with 2 the query runs up to three times
            // (2→1→0→-1), and with 0 it runs once. The deadline is only enforced when timeoutMs is
            // positive.
            do {
                result = _handle.IoControl(SystemQueryHelper.FeatureQuery(reportLength), (IntPtr)pinned);
                retryCount--;
                if (timeoutMs > 0 && result < 0 && Rewired.ReInput.realTime >= endTime) {
                    return null;
                }
            } while (result < 0 && retryCount >= 0);
            if (result < 0) {
                return null;
            }
        }
        return data;
    }

    /// <summary>
    /// If the handle is already open, it is closed first (which also stops the reader), so every
    /// call reopens it from scratch.
    /// </summary>
    public bool WriteNonBlocking(HidDeviceHandle.WriteOptions options) {
        if (_handle.IsOpen) {
            EnsureConnected();
        }
        bool opened = _handle.Open(_deviceInfo.DevicePath, options, HidDeviceHandle.WriteFlags.NonBlockingRequired);
        // If the reader fails to start, the handle is closed again, so a false result never leaves
        // the handle open.
        if (opened && !_events.Start()) {
            _handle.Close();
            return false;
        }
        return opened;
    }

    /// <summary>
    /// Stops the reader if it is running and then closes the handle. Returns false if the handle
    /// was already closed; otherwise it returns the result of Close.
    /// </summary>
    public bool EnsureConnected() {
        if (_events.IsRunning) {
            _events.Stop();
        }
        if (!_handle.IsOpen) {
            return false;
        }
        return _handle.Close();
    }

    private void OnReportReceived(IntPtr data, int length, double timestamp) {
        // The delegate is copied to a local, so a concurrent change of ReportCallback to null
        // between the check and the call cannot cause a null invoke.
        HidrawEvents.ReportReceivedHandler callback = ReportCallback;
        if (callback != null) {
            callback.Invoke(data, length, timestamp);
        }
    }

    /// <summary>
    /// Managed cleanup runs only when disposing is true, but _disposed is set in both cases, so
    /// later calls do nothing. The writer is disposed before the handle closes.
    /// </summary>
    private void Dispose(bool disposing) {
        if (!_disposed) {
            if (disposing) {
                if (_writer != null) {
                    _writer.Dispose();
                }
                if (_events != null) {
                    _events.Dispose();
                }
                EnsureConnected();
            }
            _disposed = true;
        }
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Created on first access, which also subscribes OnShutDown. After shutdown the instance is
    /// dropped, and the next access builds a new, empty history and subscribes again.
    /// </summary>
    public sealed class InputHistory {
        private static InputHistory s_instance;

        public static InputHistory Instance {
            get {
                if (s_instance == null) {
                    s_instance = new InputHistory();
                    Rewired.ReInput.ShutDownEvent += new Action(OnShutDown);
                }
                return s_instance;
            }
        }

        /// <summary>
        /// Counts entries whose flags share no bit with flags, so None counts every entry. For
        /// entries AsyncInitialization, Unknown and None, asking with Unknown gives 2.
        /// </summary>
        public int CountExcluding(string key, EntryFlags flags) {
            using (_lock.Lock()) {
                HistoryBucket bucket;
                if (!_buckets.TryGetValue(key, out bucket)) {
                    return 0;
                }
                int count = 0;
                for (int i = 0; i < bucket.Items.Count; i++) {
                    if ((bucket.Items[i].Flags & flags) == 0) {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// An entry counts if it is not older than the cutoff or if it shares no bit with flags, so
        /// an old entry drops out only when it matches flags. With realTime 100 and a window of 5
        /// the cutoff is 95: an entry at 97 always counts, an entry at 90 marked None counts, and
        /// an entry at 90 marked Unknown is skipped when flags is Unknown.
        /// </summary>
        public int CountWithinWindow(string key, EntryFlags flags, float windowSeconds) {
            using (_lock.Lock()) {
                HistoryBucket bucket;
                if (!_buckets.TryGetValue(key, out bucket)) {
                    return 0;
                }
                double cutoff = Rewired.ReInput.realTime - windowSeconds;
                int count = 0;
                for (int i = 0; i < bucket.Items.Count; i++) {
                    if (!(bucket.Items[i].Timestamp < cutoff) || (bucket.Items[i].Flags & flags) == 0) {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Appends to results without clearing it and returns how many entries were added, which is
        /// 0 for an unknown key.
        /// </summary>
        public int CopyEntries(string key, IList<TimedEntry> results) {
            using (_lock.Lock()) {
                int startCount = results.Count;
                HistoryBucket bucket;
                if (_buckets.TryGetValue(key, out bucket)) {
                    for (int i = 0; i < bucket.Items.Count; i++) {
                        results.Add(bucket.Items[i]);
                    }
                }
                return results.Count - startCount;
            }
        }

        /// <summary>
        /// Creates the bucket on first use. Before appending, it drops the oldest entries so a
        /// bucket never holds more than MaxEntries: the eleventh call for a key removes the first
        /// entry.
        /// </summary>
        public void Record(string key, EntryFlags flags) {
            using (_lock.Lock()) {
                HistoryBucket bucket;
                if (!_buckets.TryGetValue(key, out bucket)) {
                    bucket = new HistoryBucket(key);
                    _buckets.Add(key, bucket);
                }
                while (bucket.Items.Count >= HistoryBucket.MaxEntries) {
                    bucket.Items.RemoveAt(0);
                }
                bucket.Items.Add(new TimedEntry(flags, Rewired.ReInput.realTime));
            }
        }

        /// <summary>
        /// Keeps the bucket and its Flagged value; only the timed entries are removed.
        /// </summary>
        public void ClearKey(string key) {
            using (_lock.Lock()) {
                HistoryBucket bucket;
                if (_buckets.TryGetValue(key, out bucket)) {
                    bucket.Items.Clear();
                }
            }
        }

        /// <summary>
        /// The flag is stored apart from the timed entries and is unaffected by Record or ClearKey.
        /// </summary>
        public bool IsFlagged(string key) {
            using (_lock.Lock()) {
                HistoryBucket bucket;
                if (_buckets.TryGetValue(key, out bucket)) {
                    return bucket.Flagged;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates the bucket if needed, so a key can carry a flag without any recorded entries.
        /// </summary>
        public void SetFlag(string key, bool value) {
            using (_lock.Lock()) {
                HistoryBucket bucket;
                if (!_buckets.TryGetValue(key, out bucket)) {
                    bucket = new HistoryBucket(key);
                    _buckets.Add(key, bucket);
                }
                bucket.Flagged = value;
            }
        }

        /// <summary>
        /// Unsubscribes itself so repeated shutdowns do not stack handlers, then drops the
        /// instance.
        /// </summary>
        private static void OnShutDown() {
            Rewired.ReInput.ShutDownEvent -= new Action(OnShutDown);
            s_instance = null;
        }

        private readonly Dictionary<string, HistoryBucket> _buckets = new Dictionary<string, HistoryBucket>();
        private readonly Rewired.Utils.Classes.Utility.SpinLock _lock = new Rewired.Utils.Classes.Utility.SpinLock();

        public InputHistory() {
        }

        public struct TimedEntry {
            public EntryFlags Flags;
            public double Timestamp;

            public TimedEntry(EntryFlags flags, double timestamp) {
                Flags = flags;
                Timestamp = timestamp;
            }
        }

        private class HistoryBucket {
            /// <summary>
            /// Record trims each bucket to this many entries, oldest first.
            /// </summary>
            public const int MaxEntries = 10;
            public readonly string Key;
            public readonly List<TimedEntry> Items;
            public bool Flagged;

            public HistoryBucket(string key) {
                Items = new List<TimedEntry>();
                Key = key;
            }
        }

        public enum EntryFlags : int {
            None = 0,
            AsyncInitialization = 1,
            Unknown = 2,
        }
    }
}
