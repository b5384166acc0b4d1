/*
 * Gives managed code direct calls to the C library's open, fcntl and close, plus integer constants
 * for their flag, command and lock arguments. A caller opens a path to get a file descriptor, may
 * adjust it with fcntl, and must pass it to close when done. Every entry point keeps errno, so a
 * failed call, which returns -1, can be examined afterwards.
 */
using System.Runtime.InteropServices;

internal static class LibC
{
    /// <summary>
    /// Each DllImport below repeats this name as a literal instead of using the constant, so
    /// changing it here alone does not retarget them.
    /// </summary>
    internal const string LibraryName = "libc.so.6";
    /// <summary>
    /// Masks the access-mode bits: for ReadWrite | NonBlock, 2 | 2048 = 2050, and 2050 &amp; 3 = 2
    /// gives back ReadWrite.
    /// </summary>
    public const int AccessModeMask = 3;
    public const int ReadOnly = 0;
    public const int WriteOnly = 1;
    public const int ReadWrite = 2;
    /// <summary>
    /// From Create upward each value is a single bit, meant to be ORed onto one of the three access
    /// modes.
    /// </summary>
    public const int Create = 64;
    public const int Exclusive = 128;
    public const int NoControllingTerminal = 256;
    public const int Truncate = 512;
    public const int Append = 1024;
    public const int NonBlock = 2048;
    public const int DataSync = 4096;
    public const int AsyncIo = 8192;
    public const int DirectIo = 16384;
    public const int LargeFile = 32768;
    public const int RequireDirectory = 65536;
    public const int NoFollow = 131072;
    public const int NoAccessTime = 262144;
    public const int CloseOnExec = 524288;
    public const int SyncWrites = 1048576;
    public const int PathOnly = 2097152;
    public const int TempFile = 4194304;
    /// <summary>
    /// Same value as NonBlock, so either name sets the same bit.
    /// </summary>
    public const int NonBlockFlag = 2048;
    public const int Value0 = 0;
    public const int Value1 = 1;
    public const int Value2 = 2;
    public const int Value3 = 3;
    public const int Value4 = 4;
    public const int Value5 = 5;
    public const int Value6 = 6;
    public const int Value7 = 7;
    public const int Value8 = 8;
    public const int Value9 = 9;
    public const int Value10 = 10;
    public const int Value11 = 11;
    public const int Value12 = 12;
    public const int Value13 = 13;
    public const int Value14 = 14;
    public const int Value15 = 15;
    public const int Value16 = 16;
    public const int Value17 = 17;
    /// <summary>
    /// Whence values for seeking from the start, the current position or the end.
    /// </summary>
    public const int SeekSet = 0;
    public const int SeekCurrent = 1;
    public const int SeekEnd = 2;
    public const int FdCloseOnExec = 1;
    /// <summary>
    /// Lock types for read, write and unlock.
    /// </summary>
    public const int ReadLock = 0;
    public const int WriteLock = 1;
    public const int UnlockType = 2;
    public const int LockFlag4 = 4;
    public const int LockFlag8 = 8;
    public const int Mode1 = 1;
    public const int Mode2 = 2;
    public const int Mode4 = 4;
    public const int Mode8 = 8;
    public const int Mode32 = 32;
    public const int Mode64 = 64;
    public const int Mode128 = 128;
    public const int Mode192 = 192;
    public const int Mode1024 = 1024;

    /// <summary>
    /// Two-argument open passes no creation mode, so use the three-argument form whenever Create is
    /// among the flags. The path goes out as a null-terminated narrow string.
    /// </summary>
    [DllImport("libc.so.6", CharSet = CharSet.None, EntryPoint = "open", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static extern int open([MarshalAs(UnmanagedType.LPStr)] string p0, [MarshalAs(UnmanagedType.I4)] int p1);

    /// <summary>
    /// The third argument is the permission mode applied when the call creates the file.
    /// </summary>
    [DllImport("libc.so.6", CharSet = CharSet.None, EntryPoint = "open", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static extern int open([MarshalAs(UnmanagedType.LPStr)] string p0, [MarshalAs(UnmanagedType.I4)] int p1, [MarshalAs(UnmanagedType.I4)] int p2);

    /// <summary>
    /// fcntl is variadic in C, so separate overloads pass zero, one or two trailing integers after
    /// the descriptor and command.
    /// </summary>
    [DllImport("libc.so.6", CharSet = CharSet.None, EntryPoint = "fcntl", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static extern int fcntl([MarshalAs(UnmanagedType.I4)] int p0, [MarshalAs(UnmanagedType.I4)] int p1);

    [DllImport("libc.so.6", CharSet = CharSet.None, EntryPoint = "fcntl", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static extern int fcntl([MarshalAs(UnmanagedType.I4)] int p0, [MarshalAs(UnmanagedType.I4)] int p1, [MarshalAs(UnmanagedType.I4)] int p2);

    [DllImport("libc.so.6", CharSet = CharSet.None, EntryPoint = "fcntl", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static extern int fcntl([MarshalAs(UnmanagedType.I4)] int p0, [MarshalAs(UnmanagedType.I4)] int p1, [MarshalAs(UnmanagedType.I4)] int p2, [MarshalAs(UnmanagedType.I4)] int p3);

    /// <summary>
    /// Returns 0 on success or -1 with errno set.
    /// </summary>
    [DllImport("libc.so.6", CharSet = CharSet.None, EntryPoint = "close", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static extern int close([MarshalAs(UnmanagedType.I4)] int p0);
}
