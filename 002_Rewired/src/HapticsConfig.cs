class HapticsConfig : HapticsSourceBase, IMotorCountProvider, IDeviceIdentifier, IDeviceHaptics
{
    public int Motors { get { return DeviceIndex; } set { DeviceIndex = value; } }

    // What SDL2InputSource sets, kept where the device's readers look for it
    public bool isGamepad;
    public Rewired.InputSources.SDL2.SdlNative.JoystickType joystickType;
    public int instanceId { get { return InstanceId; } set { InstanceId = value; } }
    public string name { get { return Name; } set { Name = value; } }
    public string joystickName { get { return ProductName; } set { ProductName = value; } }
    public System.Guid guid { get { return InstanceGuid; } set { InstanceGuid = value; } }
    public int productVersion { get { return ProductVersion; } set { ProductVersion = value; } }
    public string path { get { return DevicePath; } set { DevicePath = value; } }
    public string serial { get { return Serial; } set { Serial = value; } }
    public Rewired.PidVid pidVid { get { return DevicePidVid; } set { DevicePidVid = value; VendorId = value.vendorId; ProductId = value.productId; } }

    /// <summary>
    /// Element counts of the opened joystick, read from SDL. JoystickHaptics passes the JS lengths below in the
    /// order buttons, axes, hats, balls.
    /// </summary>
    public int buttonCount, axisCount, hatCount, ballCount;
    public int JSElementLength { get { return buttonCount; } }
    public int JSAxisLength { get { return axisCount; } }
    public int JSBallLength { get { return hatCount; } }
    public int JSButtonLength { get { return ballCount; } }

    /// <summary>
    /// The explicit DeviceIndex member returns Motors, which holds the SDL device index.
    /// </summary>
    int IMotorCountProvider.DeviceIndex {
        get {
            return Motors;
        }
    }
}
