/*
 * Describes one SDL-backed joystick or gamepad by joining the IDeviceDriver lifecycle with read
 * access to its identity, element counts and current input, plus setters that push element values
 * in. Several members return the same type under two names, such as Kind and DeviceKind or
 * InputSource and inputSource.
 */
using Rewired;
using System;
using UnityEngine;

internal interface JoystickDevice : IDeviceDriver, IDisposable, ISdlDevice
{
    DeviceHandle Handle { get; }
    DeviceKind Kind { get; }
    InputSource InputSource { get; }
    bool IsConnected { get; }
    /// <summary>
    /// The SDL instance id (also id), the key of the source's device table.
    /// </summary>
    int InstanceId { get; }
    int id { get; }
    DeviceKind DeviceKind { get; }
    InputSource inputSource { get; }
    Guid instanceGuid { get; }
    Guid productGuid { get; }
    string productName { get; }
    string customName { get; }
    PidVid pidVid { get; }
    int productId { get; }
    int productRevision { get; }
    Rewired.InputSources.SDL.SDLDeviceType deviceType { get; }
    int sortKey { get; }
    /// <summary>
    /// These hardware counts are separate properties from axisCount, buttonCount and hatCount
    /// below, and nothing here ties one set to the other.
    /// </summary>
    int hardwareAxisCount { get; }
    int hardwareButtonCount { get; }
    int hardwareHatCount { get; }
    int axisCount { get; }
    int buttonCount { get; }
    int hatCount { get; }
    bool isBluetooth { get; }
    bool supportsVibration { get; }
    int localVibrationMotorCount { get; }
    Controller.Extension extension { get; }
    bool hasReceivedInput { get; }

    /// <summary>
    /// GetAxis returns a float while GetAxisRaw returns an integer for the same kind of axis index.
    /// </summary>
    float GetAxis(int p0);
    int GetAxisRaw(int p0);
    bool GetButton(int p0);
    int GetHat(int p0);
    Vector2 GetBallDelta(int p0);
    int GetHatHeading(int p0);
    /// <summary>
    /// SetElement and SetElementValue take the same arguments: element type, a byte index, a short
    /// value and a double.
    /// </summary>
    void SetElement(ElementType p0, byte p1, short p2, double p3);
    void SetScratchpad(UpdateLoopType p0);
    void SetElementValue(ElementType p0, byte p1, short p2, double p3);
}
