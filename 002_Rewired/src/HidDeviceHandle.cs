using System;
using System.Runtime.InteropServices;

/// <summary>
/// A hidraw device file opened through the C library: reads and writes whole reports and passes ioctl
/// requests.
/// </summary>
internal sealed class HidDeviceHandle
{
    /// <summary>
    /// The open(2) access mode.
    /// </summary>
    public enum WriteOptions
    {
        ReadWrite = LibC.ReadWrite,
    }

    [Flags]
    public enum WriteFlags
    {
        NonBlockingRequired = LibC.NonBlock,
    }

    private int _fd = -1;

    public bool IsOpen { get { return _fd >= 0; } }

    public bool IsValid { get { return _fd >= 0; } }

    /// <summary>
    /// Closes any file already open first. Returns false if the device cannot be opened.
    /// </summary>
    public bool Open(string path, WriteOptions options, WriteFlags flags)
    {
        Close();
        _fd = LibC.open(path, (int)options | (int)flags | LibC.CloseOnExec);
        return _fd >= 0;
    }

    /// <summary>
    /// Returns false if nothing was open or close failed.
    /// </summary>
    public bool Close()
    {
        if (_fd < 0) return false;
        int result = LibC.close(_fd);
        _fd = -1;
        return result == 0;
    }

    /// <summary>
    /// Bytes read, 0 or -1 when none (a non-blocking file with no report waiting gives -1).
    /// </summary>
    public int Read(IntPtr buffer, int length)
    {
        return (int)read(_fd, buffer, length);
    }

    public int Write(IntPtr buffer, int length)
    {
        return (int)write(_fd, buffer, length);
    }

    public int IoControl(ulong request, IntPtr arg)
    {
        return ioctl(_fd, request, arg);
    }

    [DllImport(LibC.LibraryName, SetLastError = true)]
    private static extern nint read(int fd, IntPtr buffer, nint count);

    [DllImport(LibC.LibraryName, SetLastError = true)]
    private static extern nint write(int fd, IntPtr buffer, nint count);

    [DllImport(LibC.LibraryName, SetLastError = true)]
    private static extern int ioctl(int fd, ulong request, IntPtr arg);
}
