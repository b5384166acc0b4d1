using System;

/// <summary>
/// A device's initialization that finishes after the device is found (IButtonSource.Initialization).
/// </summary>
internal interface IDeviceInitialization
{
    bool IsInitialized { get; }
    event Action InitializedEvent;
}
