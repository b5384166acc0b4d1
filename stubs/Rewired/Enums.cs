// Stand-in for the input library's core: the enums the device layer and the Input Manager share.
namespace Rewired
{
    /// <summary>Where a device or a manager's input comes from. The device layer also uses raw values (19: SDL devices, 49: hidraw devices).</summary>
    public enum InputSource
    {
        None = 0,
        Joystick_Linux = 1,
        UnityXRPlugin = 2,
    }

    /// <summary>The engine loop an update runs in.</summary>
    public enum UpdateLoopType
    {
        Update = 0,
    }

    /// <summary>The platform a hardware map was made for (raw value 45: SDL maps, see JoystickInputManager).</summary>
    public enum InputPlatform
    {
    }

    /// <summary>Kind of device; the values are fixed by the device layer's casts.</summary>
    public enum ControlDeviceType
    {
        Keyboard = 0,
        Mouse = 1,
        Joystick = 2,
        Gamepad = 3,
        Unknown = 100,
    }

    /// <summary>One side of an axis.</summary>
    public enum Pole
    {
        Positive = 0,
        Negative = 1,
    }

    /// <summary>Keyboard keys, with the engine's KeyCode values.</summary>
    public enum KeyboardKeyCode
    {
        Plus = 43,
        Minus = 45,
        Equals = 61,
        KeypadMinus = 269,
        KeypadPlus = 270,
    }
}

namespace Rewired.Config
{
    /// <summary>The engine loops the library updates in.</summary>
    [System.Flags]
    public enum UpdateLoopSetting
    {
        Update = 1 << (int)UpdateLoopType.Update,
    }
}
