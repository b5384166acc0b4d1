using System;
using Rewired.Utils.Classes.Data;

/// <summary>
/// Delivers a hidraw device's input reports: Update reads every report waiting and raises ReportReceived
/// for each, on the caller's thread.
/// </summary>
internal sealed class HidrawEvents : IDisposable
{
    public delegate void ReportReceivedHandler(IntPtr data, int length, double timestamp);

    public event ReportReceivedHandler ReportReceived;

    private readonly string _devicePath;
    private readonly HidDeviceHandle _handle;
    private readonly NativeBuffer _buffer;

    public bool IsRunning { get { return _handle.IsOpen; } }

    public HidrawEvents(string devicePath, int maxInputLength, string interfaceName, uint options)
    {
        _devicePath = devicePath;
        _handle = new HidDeviceHandle();
        _buffer = new NativeBuffer(maxInputLength);
    }

    /// <summary>
    /// Opens the device for reading reports; false if it cannot be opened.
    /// </summary>
    public bool Start()
    {
        return _handle.Open(_devicePath, HidDeviceHandle.WriteOptions.ReadWrite, HidDeviceHandle.WriteFlags.NonBlockingRequired);
    }

    public void Stop()
    {
        _handle.Close();
    }

    public void Update()
    {
        if (!_handle.IsOpen) return;
        int length;
        while ((length = _handle.Read(_buffer.Pointer, _buffer.Length)) > 0)
        {
            ReportReceivedHandler handler = ReportReceived;
            if (handler != null) handler(_buffer.Pointer, length, Rewired.ReInput.realTime);
        }
    }

    public void Dispose()
    {
        Stop();
        _buffer.Dispose();
    }
}
