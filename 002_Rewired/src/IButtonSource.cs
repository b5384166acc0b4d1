/*
 * Extends IAxisSource with a device's element counts, identity and per-element reads, so one
 * object covers both the update lifecycle and the current state of its buttons, axes and hats.
 */
using Rewired;
using System;

internal interface IButtonSource : IAxisSource, IDisposable
{
    int ButtonCount { get; }
    int AxisCount { get; }
    int HatCount { get; }
    bool IsConnected { get; }
    InputSource SourceKind { get; }
    bool IsVirtual { get; }
    Guid InstanceGuid { get; }
    Guid PersistentGuid { get; }
    string Name { get; }
    string SystemName { get; }
    PidVid PidVid { get; }
    int ProductId { get; }
    int Slot { get; }
    int SortOrder { get; }
    bool IsBluetooth { get; }
    System.Collections.Generic.IList<Controller.Extension> Extensions { get; }
    /// <summary>
    /// Null when the device is ready as soon as it is found.
    /// </summary>
    IDeviceInitialization Initialization { get; }
    void SetLed(int p0);
    float ReadAxisValue(int p0);
    int ReadButtonCode(int p0);
    bool IsButtonDown(int p0);
    int ReadHatDirection(int p0);
    /// <summary>
    /// Returns two strings for the given index through out parameters instead of a return value.
    /// </summary>
    void ReadSerialAndName(int p0, out string p1, out string p2);
}
