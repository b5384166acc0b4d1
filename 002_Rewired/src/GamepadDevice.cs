/// <summary>
/// An SDL2 game controller: its elements are SDL's gamepad axes and buttons, and it rumbles through the game
/// controller (motors 0-1 low and high frequency, 2-3 the triggers).
/// </summary>
class GamepadDevice : JoystickHaptics
{
    private const int GamepadButtonCount = 21;
    private const int GamepadAxisCount = 6;

    public GamepadDevice(NativeDeviceHandle handle, HapticsConfig info)
        : base(handle, info, DeviceKind.Gamepad, GamepadButtonCount, GamepadAxisCount, 0, 0)
    {
        HapticCapabilities capabilities = HapticCapabilities.None;
        int motorCount = 0;
        if (SdlNative.sdlGameControllerHasRumble((System.IntPtr)handle))
        {
            capabilities |= HapticCapabilities.GamepadRumble;
            motorCount = 2;
        }
        if (SdlNative.sdlGameControllerHasRumbleTriggers((System.IntPtr)handle))
        {
            capabilities |= HapticCapabilities.GamepadRumbleTriggers;
            motorCount = 4;
        }
        InitializeWithoutDevice(capabilities, motorCount);
    }

    /// <summary>
    /// The handle is a game controller, so it closes as one.
    /// </summary>
    protected override void OnStop()
    {
        if (Handle == null || !Handle.IsValid)
            return;
        Rewired.InputSources.SDL2.SdlNative.SDL_GameControllerClose((System.IntPtr)Handle);
        Handle.Clear();
    }
}
