/// <summary>
/// Builds Linux ioctl request numbers: (direction &lt;&lt; 30) | (size &lt;&lt; 16) | (type &lt;&lt; 8) | number.
/// </summary>
internal static class NativeQueryProvider
{
    private const uint DirectionRead = 2;

    /// <summary>
    /// Direction 1 writes, 2 reads, 3 does both.
    /// </summary>
    public static ulong Ioc(uint dir, int type, int nr, int size)
    {
        return ((ulong)dir << 30) | ((ulong)(uint)size << 16) | ((ulong)(uint)type << 8) | (uint)nr;
    }

    /// <summary>
    /// A read request.
    /// </summary>
    public static ulong Ior(int type, int nr, int size)
    {
        return Ioc(DirectionRead, type, nr, size);
    }
}
