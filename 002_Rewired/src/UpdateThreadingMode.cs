/// <summary>
/// Two update modes, synchronous or asynchronous, numbered 0 and 1.
/// </summary>
internal enum UpdateThreadingMode
{
    Synchronous,
    Asynchronous,
}
