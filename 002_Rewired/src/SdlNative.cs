using System;
using System.Runtime.InteropServices;

/// <summary>
/// The SDL2 haptics and rumble calls JoystickHaptics makes (libSDL2-2.0.so.0).
/// </summary>
internal static class SdlNative
{
    /// <summary>
    /// The same library as the SDL2 input binding.
    /// </summary>
    private const string Lib = "libSDL2-2.0.so.0";

    /// <summary>
    /// Intensities span 0 to 65535. The call returns 0 on success and -1 when rumble is
    /// unsupported, and each call replaces the previous rumble.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GameControllerRumble")]
    public static extern int sdlGameControllerRumble(IntPtr gameController, ushort lowFrequency, ushort highFrequency, uint durationMs);

    [DllImport(Lib, EntryPoint = "SDL_GameControllerRumbleTriggers")]
    public static extern int sdlGameControllerRumbleTriggers(IntPtr gameController, ushort left, ushort right, uint durationMs);

    /// <summary>
    /// SDL_bool is int-sized, which matches the default bool marshalling.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GameControllerHasRumble")]
    public static extern bool sdlGameControllerHasRumble(IntPtr gameController);

    [DllImport(Lib, EntryPoint = "SDL_GameControllerHasRumbleTriggers")]
    public static extern bool sdlGameControllerHasRumbleTriggers(IntPtr gameController);

    /// <summary>
    /// strength spans 0 to 1. sdlHapticRumbleInit must succeed on the device first.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_HapticRumblePlay")]
    public static extern int sdlHapticRumblePlay(IntPtr haptic, float strength, uint lengthMs);

    [DllImport(Lib, EntryPoint = "SDL_HapticRumbleStop")]
    public static extern int sdlHapticRumbleStop(IntPtr haptic);

    /// <summary>
    /// 1 if rumble is supported, 0 if not, negative on error.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_HapticRumbleSupported")]
    public static extern int sdlHapticRumbleSupported(IntPtr haptic);

    [DllImport(Lib, EntryPoint = "SDL_HapticClose")]
    public static extern void sdlHapticClose(IntPtr haptic);

    [DllImport(Lib, EntryPoint = "SDL_JoystickClose")]
    public static extern void sdlJoystickClose(IntPtr joystick);

    /// <summary>1 if the joystick has haptic features, 0 if not, negative on error.</summary>
    [DllImport(Lib, EntryPoint = "SDL_JoystickIsHaptic")]
    public static extern int sdlJoystickIsHaptic(IntPtr joystick);

    /// <summary>Opens the joystick's haptic device; zero on failure.</summary>
    [DllImport(Lib, EntryPoint = "SDL_HapticOpenFromJoystick")]
    public static extern IntPtr sdlHapticOpenFromJoystick(IntPtr joystick);

    /// <summary>Readies the haptic device for rumble; 0 on success.</summary>
    [DllImport(Lib, EntryPoint = "SDL_HapticRumbleInit")]
    public static extern int sdlHapticRumbleInit(IntPtr haptic);
}
