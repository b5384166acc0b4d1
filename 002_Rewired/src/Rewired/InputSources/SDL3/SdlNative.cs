using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;

namespace Rewired.InputSources.SDL3
{
    /// <summary>
    /// P/Invoke binding to SDL3 (libSDL3.so.0, 3.2 or later), written as the SDL2 one. Without the library every
    /// call throws DllNotFoundException, which SDL3InputSource turns into an initialization failure.
    /// </summary>
    internal static class SdlNative
    {
        /// <summary>
        /// Loaded by soname, like the SDL2 binding.
        /// </summary>
        private const string Lib = "libSDL3.so.0";

        // Init and events

        [DllImport(Lib, EntryPoint = "SDL_Init")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool Init(uint flags);

        [DllImport(Lib, EntryPoint = "SDL_Quit")]
        private static extern void SDL_Quit();

        /// <summary>
        /// A source that failed to load SDL still disposes itself (and is finalized) through this, so a
        /// missing library has nothing to shut down rather than throwing again.
        /// </summary>
        public static void Quit()
        {
            // Only DllNotFoundException is swallowed. Any other failure still propagates.
            try
            {
                SDL_Quit();
            }
            catch (DllNotFoundException)
            {
            }
        }

        [DllImport(Lib, EntryPoint = "SDL_PollEvent")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool SDL_PollEvent(IntPtr sdlEvent);

        /// <summary>
        /// The buffer must hold at least SdlEvent.Size, 128 bytes.
        /// </summary>
        public static bool PollEvent(NativeBuffer sdlEvent) { return SDL_PollEvent(sdlEvent.Pointer); }

        [DllImport(Lib)]
        private static extern void SDL_free(IntPtr mem);

        // Devices by instance id

        [DllImport(Lib)]
        private static extern IntPtr SDL_GetJoysticks(out int count);

        /// <summary>Fills the list with the instance ids of the connected joysticks.</summary>
        public static void GetJoysticks(List<uint> instanceIds)
        {
            int count;
            IntPtr ids = SDL_GetJoysticks(out count);
            // On failure the list is left unchanged. Ids are appended without clearing, so the
            // caller empties the list first.
            if (ids == IntPtr.Zero) return;
            for (int i = 0; i < count; i++)
            {
                // Each SDL_JoystickID is a Uint32, so id i sits at byte i*4. For example, the
                // third id is at offset 8.
                instanceIds.Add((uint)Marshal.ReadInt32(ids, i * sizeof(uint)));
            }
            // Freed only after every id has been copied out.
            SDL_free(ids);
        }

        [DllImport(Lib, EntryPoint = "SDL_IsGamepad")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool IsGamepad(uint instanceId);

        /// <summary>
        /// Returns zero on failure. The same holds for OpenJoystick.
        /// </summary>
        [DllImport(Lib, EntryPoint = "SDL_OpenGamepad")]
        public static extern IntPtr OpenGamepad(uint instanceId);

        [DllImport(Lib, EntryPoint = "SDL_OpenJoystick")]
        public static extern IntPtr OpenJoystick(uint instanceId);

        // Gamepads

        [DllImport(Lib, EntryPoint = "SDL_CloseGamepad")]
        public static extern void CloseGamepad(IntPtr gamepad);

        [DllImport(Lib, EntryPoint = "SDL_GetGamepadJoystick")]
        public static extern IntPtr GetGamepadJoystick(IntPtr gamepad);

        [DllImport(Lib)]
        private static extern IntPtr SDL_GetGamepadName(IntPtr gamepad);

        /// <summary>
        /// The string stays owned by SDL, so it is copied and not freed.
        /// </summary>
        public static string GetGamepadName(IntPtr gamepad) { return Marshal.PtrToStringUTF8(SDL_GetGamepadName(gamepad)); }

        /// <summary>
        /// The label printed on the button. The same position can carry different labels on
        /// different controller families.
        /// </summary>
        [DllImport(Lib, EntryPoint = "SDL_GetGamepadButtonLabel")]
        public static extern GamepadButtonLabel GetGamepadButtonLabel(IntPtr gamepad, GamepadButton button);

        /// <summary>
        /// Returns 1 when the mapping is added, 0 when it is updated and -1 on error.
        /// </summary>
        [DllImport(Lib, EntryPoint = "SDL_AddGamepadMapping")]
        public static extern int AddGamepadMapping([MarshalAs(UnmanagedType.LPUTF8Str)] string mapping);

        [DllImport(Lib)]
        private static extern IntPtr SDL_GetGamepadMappingForGUID(Guid guid);

        /// <summary>The mapping SDL has for the GUID, or "" if it has none.</summary>
        public static string GetGamepadMappingForGuid(Guid guid)
        {
            IntPtr mapping = SDL_GetGamepadMappingForGUID(ToSdlGuid(guid));
            if (mapping == IntPtr.Zero) return string.Empty;
            string text = Marshal.PtrToStringUTF8(mapping);
            // This string is allocated for the caller, so it is copied first and only then freed.
            SDL_free(mapping);
            return text;
        }

        // Joysticks

        [DllImport(Lib, EntryPoint = "SDL_CloseJoystick")]
        public static extern void CloseJoystick(IntPtr joystick);

        /// <summary>
        /// Returns 0 on failure. Valid instance ids are never 0.
        /// </summary>
        [DllImport(Lib, EntryPoint = "SDL_GetJoystickID")]
        public static extern uint GetJoystickID(IntPtr joystick);

        [DllImport(Lib)]
        private static extern IntPtr SDL_GetJoystickName(IntPtr joystick);

        public static string GetJoystickName(IntPtr joystick) { return Marshal.PtrToStringUTF8(SDL_GetJoystickName(joystick)); }

        [DllImport(Lib)]
        private static extern IntPtr SDL_GetJoystickPath(IntPtr joystick);

        public static string GetJoystickPath(IntPtr joystick) { return Marshal.PtrToStringUTF8(SDL_GetJoystickPath(joystick)); }

        [DllImport(Lib)]
        private static extern IntPtr SDL_GetJoystickSerial(IntPtr joystick);

        public static string GetJoystickSerial(IntPtr joystick) { return Marshal.PtrToStringUTF8(SDL_GetJoystickSerial(joystick)); }

        [DllImport(Lib)]
        private static extern Guid SDL_GetJoystickGUID(IntPtr joystick);

        public static Guid GetJoystickGUID(IntPtr joystick) { return FromSdlGuid(SDL_GetJoystickGUID(joystick)); }

        [DllImport(Lib, EntryPoint = "SDL_GetJoystickType")]
        public static extern JoystickType GetJoystickType(IntPtr joystick);

        [DllImport(Lib, EntryPoint = "SDL_GetJoystickVendor")]
        public static extern ushort GetJoystickVendor(IntPtr joystick);

        [DllImport(Lib, EntryPoint = "SDL_GetJoystickProduct")]
        public static extern ushort GetJoystickProduct(IntPtr joystick);

        /// <summary>
        /// SDL returns 0 when the firmware version is not available.
        /// </summary>
        [DllImport(Lib, EntryPoint = "SDL_GetJoystickFirmwareVersion")]
        public static extern ushort GetJoystickFirmwareVersion(IntPtr joystick);

        [DllImport(Lib, EntryPoint = "SDL_GetNumJoystickAxes")]
        public static extern int GetNumJoystickAxes(IntPtr joystick);

        [DllImport(Lib, EntryPoint = "SDL_GetNumJoystickButtons")]
        public static extern int GetNumJoystickButtons(IntPtr joystick);

        [DllImport(Lib, EntryPoint = "SDL_GetNumJoystickHats")]
        public static extern int GetNumJoystickHats(IntPtr joystick);

        [DllImport(Lib, EntryPoint = "SDL_GetNumJoystickBalls")]
        public static extern int GetNumJoystickBalls(IntPtr joystick);

        /// <summary>Low and high frequency motors; false if the joystick cannot rumble.</summary>
        [DllImport(Lib, EntryPoint = "SDL_RumbleJoystick")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool RumbleJoystick(IntPtr joystick, ushort lowFrequency, ushort highFrequency, uint durationMs);

        /// <summary>
        /// Returns 0 on failure. SDL_GetBooleanProperty then yields the default, false.
        /// </summary>
        [DllImport(Lib)]
        private static extern uint SDL_GetJoystickProperties(IntPtr joystick);

        [DllImport(Lib)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool SDL_GetBooleanProperty(uint properties, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.U1)] bool defaultValue);

        /// <summary>True if RumbleJoystick can move the joystick's motors.</summary>
        public static bool HasRumble(IntPtr joystick) { return SDL_GetBooleanProperty(SDL_GetJoystickProperties(joystick), "SDL.joystick.cap.rumble", false); }

        // GUIDs: SDL's GUID text is its 16 bytes in order; Guid's text swaps the first three groups.

        private static Guid FromSdlGuid(Guid raw) { return new Guid(Convert.ToHexString(raw.ToByteArray())); }

        private static Guid ToSdlGuid(Guid guid) { return new Guid(Convert.FromHexString(guid.ToString("N"))); }

        // Types

        public enum JoystickType
        {
            Unknown, Gamepad, Wheel, ArcadeStick, FlightStick, DancePad, Guitar, DrumKit, ArcadePad, Throttle
        }

        public enum GamepadButton
        {
            /// <summary>
            /// The numbers name positions on the pad, not labels, and must equal SDL's values.
            /// </summary>
            SDL_GAMEPAD_BUTTON_SOUTH = 0,
            SDL_GAMEPAD_BUTTON_EAST = 1,
            SDL_GAMEPAD_BUTTON_WEST = 2,
            SDL_GAMEPAD_BUTTON_NORTH = 3,
        }

        /// <summary>
        /// The numbers must equal SDL's label values. They are not consecutive.
        /// </summary>
        public enum GamepadButtonLabel
        {
            SDL_GAMEPAD_BUTTON_LABEL_A = 1,
            SDL_GAMEPAD_BUTTON_LABEL_B = 2,
            SDL_GAMEPAD_BUTTON_LABEL_X = 3,
            SDL_GAMEPAD_BUTTON_LABEL_Y = 4,
            SDL_GAMEPAD_BUTTON_LABEL_CIRCLE = 6,
            SDL_GAMEPAD_BUTTON_LABEL_SQUARE = 7,
        }

        /// <summary>
        /// These are the same numbers SDL2 used for the matching events.
        /// </summary>
        public enum EventType
        {
            SDL_EVENT_JOYSTICK_AXIS_MOTION = 0x600,
            SDL_EVENT_JOYSTICK_BALL_MOTION = 0x601,
            SDL_EVENT_JOYSTICK_HAT_MOTION = 0x602,
            SDL_EVENT_JOYSTICK_BUTTON_DOWN = 0x603,
            SDL_EVENT_JOYSTICK_BUTTON_UP = 0x604,
            SDL_EVENT_JOYSTICK_ADDED = 0x605,
            SDL_EVENT_JOYSTICK_REMOVED = 0x606,
            SDL_EVENT_GAMEPAD_AXIS_MOTION = 0x650,
            SDL_EVENT_GAMEPAD_BUTTON_DOWN = 0x651,
            SDL_EVENT_GAMEPAD_BUTTON_UP = 0x652,
            SDL_EVENT_GAMEPAD_ADDED = 0x653,
            SDL_EVENT_GAMEPAD_REMOVED = 0x654,
            SDL_EVENT_GAMEPAD_REMAPPED = 0x655,
        }

        /// <summary>SDL_Event (128 bytes): every member starts at 0, as in SDL's union.</summary>
        [StructLayout(LayoutKind.Explicit, Size = Size)]
        public struct SdlEvent
        {
            /// <summary>
            /// SDL3's SDL_Event union is 128 bytes. Both PollEvent's buffer and ReadFrom rely on
            /// this value.
            /// </summary>
            public const int Size = 128;

            [FieldOffset(0)] public EventType type;
            [FieldOffset(0)] public JoyAxisEvent jaxis;
            [FieldOffset(0)] public JoyBallEvent jball;
            [FieldOffset(0)] public JoyHatEvent jhat;
            [FieldOffset(0)] public JoyButtonEvent jbutton;
            [FieldOffset(0)] public JoyDeviceEvent jdevice;
            [FieldOffset(0)] public GamepadAxisEvent gaxis;
            [FieldOffset(0)] public GamepadButtonEvent gbutton;
            [FieldOffset(0)] public GamepadDeviceEvent gdevice;

            /// <summary>Copies the event SDL_PollEvent wrote into the buffer.</summary>
            public unsafe void ReadFrom(NativeBuffer buffer)
            {
                // The buffer's pointer must reference at least Size readable bytes.
                this = *(SdlEvent*)buffer.Pointer;
            }
        }

        // Each event starts with {Uint32 type; Uint32 reserved; Uint64 timestamp}; which is the instance id.

        [StructLayout(LayoutKind.Explicit, Size = 28)]
        public struct JoyAxisEvent
        {
            /// <summary>
            /// The 8-byte timestamp puts which at 16 and axis at 20. Padding then puts value at 24.
            /// </summary>
            [FieldOffset(16)] public uint which;
            [FieldOffset(20)] public byte axis;
            [FieldOffset(24)] public short value;
        }

        [StructLayout(LayoutKind.Explicit, Size = 28)]
        public struct JoyBallEvent
        {
            [FieldOffset(16)] public uint which;
        }

        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct JoyHatEvent
        {
            [FieldOffset(16)] public uint which;
            [FieldOffset(20)] public byte hat;
            [FieldOffset(21)] public byte value;
        }

        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct JoyButtonEvent
        {
            [FieldOffset(16)] public uint which;
            [FieldOffset(20)] public byte button;
            /// <summary>
            /// SDL3's bool is one byte, read here as a C# bool.
            /// </summary>
            [FieldOffset(21)] public bool down;
        }

        [StructLayout(LayoutKind.Explicit, Size = 20)]
        public struct JoyDeviceEvent
        {
            [FieldOffset(16)] public uint which;
        }

        [StructLayout(LayoutKind.Explicit, Size = 28)]
        public struct GamepadAxisEvent
        {
            [FieldOffset(16)] public uint which;
            [FieldOffset(20)] public byte axis;
            [FieldOffset(24)] public short value;
        }

        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct GamepadButtonEvent
        {
            [FieldOffset(16)] public uint which;
            [FieldOffset(20)] public byte button;
            [FieldOffset(21)] public bool down;
        }

        [StructLayout(LayoutKind.Explicit, Size = 20)]
        public struct GamepadDeviceEvent
        {
            [FieldOffset(16)] public uint which;
        }
    }
}
