using System;
using Rewired.InputSources.SDL;

/// <summary>
/// An SDL device as the element identifier tools show it: its details, counts and element values.
/// </summary>
internal interface IRumbleReceiver
{
    Guid deviceInstanceGuid { get; }
    string name { get; }
    bool isBluetoothDevice { get; }
    SDLDeviceType deviceType { get; }
    int productId { get; }
    int vendorId { get; }
    string serialNumber { get; }
    string joystickPath { get; }
    int motorCount { get; }
    int axisCount { get; }
    int buttonCount { get; }
    int hatCount { get; }
    /// <summary>
    /// The SDL instance id.
    /// </summary>
    int id { get; }
    int axisValueCount { get; }
    int hatValueCount { get; }
    int buttonValueCount { get; }

    int GetAxisRaw(int index);
    /// <summary>
    /// The axis value in -1..1.
    /// </summary>
    float GetAxisCalibrated(int index);
    /// <summary>
    /// Hundredths of a degree clockwise from up, or -1 when centred.
    /// </summary>
    int GetHat(int index);
    bool GetButton(int index);
}

/// <summary>
/// A device that takes vibration levels per motor.
/// </summary>
internal interface IVibrationController
{
}

/// <summary>
/// A device that plays haptic effects.
/// </summary>
internal interface IHapticsPlayer
{
}
