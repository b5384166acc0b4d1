using System;
using Rewired;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils;

/// <summary>
/// Sends only the latest output report from a fixed-rate worker thread. Callers store into queue A
/// under _queueLock; each tick swaps A and B, then sends from B under _threadLock.
/// </summary>
internal sealed class HidReportWriter : IDisposable
{
    public delegate bool WriteReportHandler(OutputReport report, int timeoutMs);

    private const bool kDebug = false;

    private const int kOuterTimeStep = 100;
    private const int kOuterTimeout = 10000;

    private ThreadHelper _thread;
    private HidReportWriter.ReportQueue _reportQueueA;
    private HidReportWriter.ReportQueue _reportQueueB;
    private bool _error;
    private bool _started;
    private readonly object _disposeLock;
    private readonly object _queueLock;
    private readonly object _threadLock;
    private HidReportWriter.WriteReportHandler _writeReportDelegate;
    private bool _disposed;

    public HidReportWriter(HidReportWriter.WriteReportHandler writeReportDelegate)
    {
        if (writeReportDelegate == null)
            throw new ArgumentNullException("writeReportDelegate");

        // Init
        _writeReportDelegate = writeReportDelegate;
        _reportQueueA = new HidReportWriter.ReportQueue();
        _reportQueueB = new HidReportWriter.ReportQueue();
        _disposeLock = new object();
        _queueLock = new object();
        _threadLock = new object();
    }

    public void EnqueueReport(OutputReport report, int timeoutMs)
    {
        lock (_disposeLock)
        {
            // Check for disposed
            if (_disposed)
                return;

            // Prevent queueing report if not set
            if (!report.isSet)
                return;

            // Reset, start thread
            if (!StartThread())
                return;

            // Queue report
            lock (_queueLock)
            {
                // A newer report overwrites one not yet sent; only the most recent report per tick
                // reaches the delegate.
                _reportQueueA.StoreReport(ref report, timeoutMs);
            }
        }
    }
    public void ClearAllQueues()
    {
        if (_reportQueueA != null)
        {
            if (_reportQueueB != null)
            {
                // Locks are taken in the same order as SwapQueues (_queueLock, then _threadLock),
                // so the two paths cannot deadlock each other.
                lock (_queueLock)
                {
                    lock (_threadLock)
                    {
                        _reportQueueA.ClearReport();
                        _reportQueueB.ClearReport();
                    }
                }
            }
            else
            {
                lock (_queueLock)
                {
                    _reportQueueA.ClearReport();
                }
            }
        }
        else if (_reportQueueB != null)
        {
            lock (_threadLock)
            {
                _reportQueueB.ClearReport();
            }
        }
    }

    // Starts the thread that sends out queued reports
    // Returns false if an error occurred and the thread could not be created.
    private bool StartThread()
    {
        // Defaults
        if (_error) return false;

        // Create fixed time step thread.
        if (!EnsureThread()) return false;

        // Thread is running
        if (!_started)
            _started = true; // Mark as started
        return true;
    }
    private bool EnsureThread()
    {
        // If error, return false
        if (_error) return false;

        if (_thread == null)
        {
            // Create the thread if it doesn't exist yet
            try
            {
                // The thread ticks every 100 ms and stops after 10000 ms without a ResetTimeout
                // call, so it idles out about 10 s after the last enqueue.
                _thread = ThreadHelper.CreateFixedTimeStep(kOuterTimeStep, kOuterTimeout);
                _thread.ThreadUpdateEvent += OnThreadUpdate;
                _thread.ThreadStartedEvent += OnThreadStarted;
                _thread.ThreadPreStopEvent += OnThreadPreStop;
                _thread.Start(false);
                return true; // return true because we created and started the thread now
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception occurred while creating thread!\n" + ex, true);
                // A failed setup marks the writer as errored for good; every later StartThread
                // returns false and reports are dropped.
                if (_thread != null) _thread.Stop(false);
                _error = true;
                return false;
            }
        }

        // Start thread if not running
        if (!_thread.isRunning)
        {
            // A thread that stopped on timeout is restarted here rather than recreated, keeping
            // its event subscriptions.
            _thread.Start(false);
        }
        else
        {
            // Thread is running - reset timeout
            _thread.ResetTimeout();
        }

        return true;
    }
    private void SwapQueues()
    {
        // The swap needs both locks: _queueLock keeps EnqueueReport off the queue being moved, and
        // _threadLock keeps ClearAllQueues off queue B.
        lock (_queueLock)
        {
            lock (_threadLock)
            {
                // Swap queue refs
                MiscTools.Swap(ref _reportQueueA, ref _reportQueueB);
            }
        }
    }

    private void OnThreadStarted()
    {
    }

    private void OnThreadPreStop()
    {
    }

    /// <summary>
    /// Runs on the worker thread each tick. After the swap, B holds whatever was stored since the
    /// last tick, and A holds the queue just sent from.
    /// </summary>
    private void OnThreadUpdate()
    {
        // Swap queues
        SwapQueues();

        lock (_threadLock)
        {
            // Check for empty queue
            if (!_reportQueueB.HasReport)
                return;

            // The exception is caught and logged so a failing send does not end the worker loop;
            // the report is already taken and is not retried.
            try
            {
                // Take the queued report.
                HidReportWriter.ReportQueue.QueuedReport queuedReport = _reportQueueB.TakeReport();

                // Send report.
                _writeReportDelegate(queuedReport.Report, queuedReport.TimeoutMs);
            }
            catch (Exception e)
            {
                Logger.LogError("An exception occurred while sending HID output report.\nMessage: " + e.Message, true);
            }
            return;
        }
    }

    // Dispose unmanaged resources manually
    public void Dispose() // From IDisposable
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    

    // Called by garbage collector
    ~HidReportWriter()
    {
        Dispose(false);
    }

    private void Dispose(bool disposing)
    {
        if (_disposed) return;
        // The early check is done outside the lock, so two concurrent calls may both enter; the
        // lock only serialises them.
        lock (_disposeLock)
        {
            // Managed objects are touched only on explicit Dispose; from the finalizer they may
            // already be finalized.
            if (disposing)
            {
                // This was manually disposed.
                ClearAllQueues();

                // Dispose managed objects
                if (_thread != null)
                    _thread.Dispose();
                if (_reportQueueA != null)
                    _reportQueueA.Dispose();
                if (_reportQueueB != null)
                    _reportQueueB.Dispose();
            }

            _disposed = true;
        }
    }

    //---- Data types ----//

    private class ReportQueue : IDisposable
    {
        public struct QueuedReport
        {
            public OutputReport Report;
            public int TimeoutMs;
        }


        private bool _hasReport;
        private QueuedReport _data;
        /// <summary>
        /// The report keeps a fixed copy of its bytes because the caller's buffer may change or be
        /// collected before the worker sends.
        /// </summary>
        private NativeBuffer _outputReportData; // copy of OutputReport.outputReportData, which is a managed IntPtr buffer, in unmanaged memory
        private int _reportTimeout;
        private bool _disposed;


        public bool HasReport
        {
            get { return _hasReport; }
        }


        public ReportQueue()
        {
            _outputReportData = new NativeBuffer(0);
        }

        public void StoreReport(ref OutputReport report, int timeoutMs)
        {
            // Cleared first so any early return below leaves the queue empty instead of holding a
            // half-built report.
            _hasReport = false;

            // Prevent queing null report
            if (!report.isSet) return;

            // Create HID queue object.
            _data = new QueuedReport();
            _data.Report = report;
            _data.TimeoutMs = timeoutMs;

            // Create native copy of data report, because it is a managed/GC buffer.
            if (_outputReportData.Length < report.outputReportBufferSize)
            {
                // Resize output report buffer
                if (!_outputReportData.Resize(report.outputReportBufferSize, false))
                    return;
            }

            try
            {
                _outputReportData.Write(report.outputReportData, report.outputReportBufferSize, report.outputReportBufferSize, 0, 0);
            }
            catch
            {
                return;
            }

            // Repoints the queued report at the owned copy. The size stays the report's own size,
            // which can be smaller than the buffer length after growth, e.g. 64 bytes stored into a
            // 128-byte buffer gives a size of 64.
            _data.Report.outputReportData = _outputReportData.Pointer;
            _data.Report.outputReportBufferSize = report.outputReportBufferSize;

            // Set timeout
            _reportTimeout = timeoutMs;

            // All set
            _hasReport = true;
        }

        /// <summary>
        /// Returns a default QueuedReport, with isSet false, when empty; a take empties the queue.
        /// </summary>
        public QueuedReport TakeReport()
        {
            if (!_hasReport)
                return new QueuedReport(); // return default data

            _hasReport = false;
            return _data;
        }

        public QueuedReport PeekReport()
        {
            if (!_hasReport)
                return new QueuedReport(); // return default data
            return _data;
        }

        public void ClearReport()
        {
            _data = new QueuedReport();
            _hasReport = false;
        }

        public void Dispose() // From IDisposable
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Called by garbage collector
        ~ReportQueue()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                // Manually disposed. Dispose managed objects.
                if (_outputReportData != null)
                    _outputReportData.Dispose();
            }
            _disposed = true;
        }
    }
}
