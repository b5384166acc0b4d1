using Rewired;
using System;
using UnityEngine;

/// <summary>
/// Driver for one opened joystick, read per element index and disposed to release its handle.
/// </summary>
internal interface JoystickDevice : IDeviceDriver, IDisposable
{
    DeviceHandle Handle { get; }
    DeviceKind Kind { get; }
    InputSource InputSource { get; }

    float GetAxis(int p0);
    int GetAxisRaw(int p0);
    bool GetButton(int p0);
    int GetHat(int p0);
    Vector2 GetBallDelta(int p0);
    /// <summary>
    /// Sets one output element's value on the device, addressed by element type and index.
    /// </summary>
    void SetElementValue(ElementType p0, byte p1, short p2, double p3);
}
