using System;
using System.Runtime.InteropServices;

namespace Rewired.InputSources.SDL2
{
    /// <summary>
    /// P/Invoke binding to SDL2 (libSDL2-2.0.so.0, 2.24 or later for SDL_JoystickPath). Strings SDL owns are
    /// copied, never freed; GUIDs are Guids whose "N" text is SDL's GUID text.
    /// </summary>
    internal static class SdlNative
    {
        /// <summary>
        /// Loaded by soname. If the library is absent, the first call throws DllNotFoundException.
        /// </summary>
        private const string Lib = "libSDL2-2.0.so.0";

        // Init and events

        [DllImport(Lib)]
        public static extern int SDL_Init(uint flags);

        /// <summary>
        /// Imported privately under another name so the public SDL_Quit below can wrap it.
        /// </summary>
        [DllImport(Lib, EntryPoint = "SDL_Quit")]
        private static extern void Quit();

        /// <summary>
        /// A source that failed to load SDL still disposes itself (and is finalized) through this, so a
        /// missing library has nothing to shut down rather than throwing again.
        /// </summary>
        public static void SDL_Quit()
        {
            // Only DllNotFoundException is swallowed. Any other failure still propagates.
            try
            {
                Quit();
            }
            catch (DllNotFoundException)
            {
            }
        }

        /// <summary>
        /// Returns 1 when an event was written to the buffer and 0 when the queue is empty. The
        /// buffer must hold at least SdlEventReader's 56 bytes.
        /// </summary>
        [DllImport(Lib)]
        public static extern int SDL_PollEvent(IntPtr sdlEvent);

        [DllImport(Lib)]
        private static extern void SDL_free(IntPtr mem);

        // Devices by index

        [DllImport(Lib)]
        public static extern int SDL_NumJoysticks();

        /// <summary>
        /// SDL2's SDL_bool is int-sized, which matches the default four-byte bool marshalling, so
        /// no MarshalAs is needed here.
        /// </summary>
        [DllImport(Lib)]
        public static extern bool SDL_IsGameController(int deviceIndex);

        /// <summary>
        /// Returns -1 for an invalid device index.
        /// </summary>
        [DllImport(Lib)]
        public static extern int SDL_JoystickGetDeviceInstanceID(int deviceIndex);

        /// <summary>
        /// Returns zero on failure.
        /// </summary>
        [DllImport(Lib)]
        public static extern IntPtr SDL_JoystickOpen(int deviceIndex);

        [DllImport(Lib)]
        public static extern IntPtr SDL_GameControllerOpen(int deviceIndex);

        // Game controllers

        [DllImport(Lib)]
        public static extern void SDL_GameControllerClose(IntPtr gameController);

        [DllImport(Lib)]
        public static extern IntPtr SDL_GameControllerGetJoystick(IntPtr gameController);

        [DllImport(Lib, EntryPoint = "SDL_GameControllerName")]
        private static extern IntPtr GameControllerName(IntPtr gameController);

        /// <summary>
        /// The string stays owned by SDL, so it is copied and not freed. A zero pointer gives a
        /// null string.
        /// </summary>
        public static string SDL_GameControllerName(IntPtr gameController) { return Marshal.PtrToStringUTF8(GameControllerName(gameController)); }

        /// <summary>
        /// The mapping is passed as UTF-8. SDL returns 1 when the mapping is added, 0 when it is
        /// updated and -1 on error.
        /// </summary>
        [DllImport(Lib)]
        public static extern int SDL_GameControllerAddMapping([MarshalAs(UnmanagedType.LPUTF8Str)] string mapping);

        [DllImport(Lib, EntryPoint = "SDL_GameControllerMappingForGUID")]
        private static extern IntPtr GameControllerMappingForGUID(Guid guid);

        /// <summary>The mapping SDL has for the GUID, or "" if it has none.</summary>
        public static string SDL_GameControllerMappingForGUID(Guid guid)
        {
            // The Guid is converted back to SDL's byte order before the call.
            IntPtr mapping = GameControllerMappingForGUID(ToSdlGuid(guid));
            if (mapping == IntPtr.Zero) return string.Empty;
            string text = Marshal.PtrToStringUTF8(mapping);
            // Unlike the name strings, this string is allocated for the caller. It is copied first
            // and only then freed.
            SDL_free(mapping);
            return text;
        }

        // Joysticks

        [DllImport(Lib)]
        public static extern void SDL_JoystickClose(IntPtr joystick);

        [DllImport(Lib)]
        public static extern int SDL_JoystickInstanceID(IntPtr joystick);

        [DllImport(Lib, EntryPoint = "SDL_JoystickName")]
        private static extern IntPtr JoystickName(IntPtr joystick);

        public static string SDL_JoystickName(IntPtr joystick) { return Marshal.PtrToStringUTF8(JoystickName(joystick)); }

        [DllImport(Lib, EntryPoint = "SDL_JoystickPath")]
        private static extern IntPtr JoystickPath(IntPtr joystick);

        /// <summary>
        /// SDL_JoystickPath exists only from 2.24. An older library throws
        /// EntryPointNotFoundException on the first call.
        /// </summary>
        public static string SDL_JoystickPath(IntPtr joystick) { return Marshal.PtrToStringUTF8(JoystickPath(joystick)); }

        [DllImport(Lib, EntryPoint = "SDL_JoystickGetSerial")]
        private static extern IntPtr JoystickGetSerial(IntPtr joystick);

        public static string SDL_JoystickGetSerial(IntPtr joystick) { return Marshal.PtrToStringUTF8(JoystickGetSerial(joystick)); }

        [DllImport(Lib, EntryPoint = "SDL_JoystickGetGUID")]
        private static extern Guid JoystickGetGUID(IntPtr joystick);

        public static Guid SDL_JoystickGetGUID(IntPtr joystick) { return FromSdlGuid(JoystickGetGUID(joystick)); }

        /// <summary>
        /// int-sized. The members of JoystickType follow SDL's order starting at Unknown = 0.
        /// </summary>
        [DllImport(Lib)]
        public static extern JoystickType SDL_JoystickGetType(IntPtr joystick);

        /// <summary>
        /// SDL returns 0 when the vendor is not available. The same holds for product and version.
        /// </summary>
        [DllImport(Lib)]
        public static extern ushort SDL_JoystickGetVendor(IntPtr joystick);

        [DllImport(Lib)]
        public static extern ushort SDL_JoystickGetProduct(IntPtr joystick);

        [DllImport(Lib)]
        public static extern ushort SDL_JoystickGetProductVersion(IntPtr joystick);

        [DllImport(Lib)]
        public static extern int SDL_JoystickNumAxes(IntPtr joystick);

        [DllImport(Lib)]
        public static extern int SDL_JoystickNumButtons(IntPtr joystick);

        [DllImport(Lib)]
        public static extern int SDL_JoystickNumHats(IntPtr joystick);

        [DllImport(Lib)]
        public static extern int SDL_JoystickNumBalls(IntPtr joystick);

        // Virtual joysticks: a device made in-process, driven through the SetVirtual* calls

        /// <summary>Returns the new device's index, or -1.</summary>
        [DllImport(Lib)]
        public static extern int SDL_JoystickAttachVirtual(JoystickType type, int naxes, int nbuttons, int nhats);

        /// <summary>
        /// The version field of SdlVirtualJoystickDesc must be set to this value.
        /// </summary>
        public const ushort SDL_VIRTUAL_JOYSTICK_DESC_VERSION = 1;

        /// <summary>As SDL_JoystickAttachVirtual, with ids, a name and callbacks (rumble...) from the description.</summary>
        [DllImport(Lib)]
        public static extern int SDL_JoystickAttachVirtualEx(ref SdlVirtualJoystickDesc desc);

        [DllImport(Lib)]
        public static extern int SDL_JoystickDetachVirtual(int deviceIndex);

        /// <summary>
        /// value spans -32768 to 32767.
        /// </summary>
        [DllImport(Lib)]
        public static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);

        /// <summary>
        /// 0 means released and 1 means pressed.
        /// </summary>
        [DllImport(Lib)]
        public static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

        [DllImport(Lib)]
        public static extern int SDL_JoystickSetVirtualHat(IntPtr joystick, int hat, byte value);

        // GUIDs: SDL's GUID text is its 16 bytes in order; Guid's text swaps the first three groups.

        private static Guid FromSdlGuid(Guid raw) { return new Guid(Convert.ToHexString(raw.ToByteArray())); }

        /// <summary>
        /// The inverse: the hex digits become bytes in text order, and Guid(byte[]) stores them
        /// unchanged, so SDL receives its own byte order.
        /// </summary>
        private static Guid ToSdlGuid(Guid guid) { return new Guid(Convert.FromHexString(guid.ToString("N"))); }

        // Types

        public enum JoystickType
        {
            Unknown, GameController, Wheel, ArcadeStick, FlightStick, DancePad, Guitar, DrumKit, ArcadePad, Throttle
        }

        /// <summary>SDL_VirtualJoystickDesc (version 1); the callbacks are function pointers, zero for none.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SdlVirtualJoystickDesc
        {
            public ushort version;
            /// <summary>
            /// Holds a JoystickType value narrowed to ushort.
            /// </summary>
            public ushort type;
            public ushort naxes;
            public ushort nbuttons;
            public ushort nhats;
            public ushort vendor_id;
            public ushort product_id;
            public ushort padding;
            /// <summary>
            /// Bit n set marks button n as present.
            /// </summary>
            public uint button_mask;
            public uint axis_mask;
            public IntPtr name;
            public IntPtr userdata;
            public IntPtr Update;
            public IntPtr SetPlayerIndex;
            public IntPtr Rumble;
            public IntPtr RumbleTriggers;
            public IntPtr SetLED;
            public IntPtr SendEffect;
        }

        /// <summary>
        /// The numbers must equal SDL's event type values. Any other type polled from SDL matches
        /// no member here.
        /// </summary>
        public enum SdlEventType
        {
            SDL_JOYAXISMOTION = 0x600,
            SDL_JOYBALLMOTION = 0x601,
            SDL_JOYHATMOTION = 0x602,
            SDL_JOYBUTTONDOWN = 0x603,
            SDL_JOYBUTTONUP = 0x604,
            SDL_JOYDEVICEADDED = 0x605,
            SDL_JOYDEVICEREMOVED = 0x606,
            SDL_CONTROLLERAXISMOTION = 0x650,
            SDL_CONTROLLERBUTTONDOWN = 0x651,
            SDL_CONTROLLERBUTTONUP = 0x652,
            SDL_CONTROLLERDEVICEADDED = 0x653,
            SDL_CONTROLLERDEVICEREMOVED = 0x654,
            SDL_CONTROLLERDEVICEREMAPPED = 0x655,
        }

        /// <summary>SDL_Event (56 bytes): every member starts at 0, as in SDL's union.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 56)]
        public struct SdlEventReader
        {
            /// <summary>
            /// Read first to choose which member below holds meaningful data.
            /// </summary>
            [FieldOffset(0)] public SdlEventType type;
            [FieldOffset(0)] public SdlJoyAxisEvent jaxis;
            [FieldOffset(0)] public SdlJoyBallEvent jball;
            [FieldOffset(0)] public SdlJoyHatEvent jhat;
            [FieldOffset(0)] public SdlJoyButtonEvent jbutton;
            [FieldOffset(0)] public SdlJoyDeviceEvent jdevice;
            [FieldOffset(0)] public SdlControllerAxisEvent caxis;
            [FieldOffset(0)] public SdlControllerButtonEvent cbutton;
            [FieldOffset(0)] public SdlControllerDeviceEvent cdevice;

            /// <summary>Copies the event SDL_PollEvent wrote at the pointer.</summary>
            public unsafe void ReadFrom(IntPtr sdlEvent)
            {
                // The pointer must be non-zero and reference at least 56 readable bytes.
                this = *(SdlEventReader*)sdlEvent;
            }
        }

        // Each event starts with {Uint32 type; Uint32 timestamp}; which is the instance id (the device index for added events).

        [StructLayout(LayoutKind.Explicit, Size = 20)]
        public struct SdlJoyAxisEvent
        {
            /// <summary>
            /// which sits at 8, after type and timestamp. axis is followed by three padding bytes,
            /// so value sits at 16.
            /// </summary>
            [FieldOffset(8)] public int which;
            [FieldOffset(12)] public byte axis;
            [FieldOffset(16)] public short value;
        }

        [StructLayout(LayoutKind.Explicit, Size = 20)]
        public struct SdlJoyBallEvent
        {
            [FieldOffset(8)] public int which;
        }

        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct SdlJoyHatEvent
        {
            [FieldOffset(8)] public int which;
            [FieldOffset(12)] public byte hat;
            /// <summary>
            /// hat and value are single bytes, so they pack at 12 and 13.
            /// </summary>
            [FieldOffset(13)] public byte value;
        }

        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct SdlJoyButtonEvent
        {
            [FieldOffset(8)] public int which;
            [FieldOffset(12)] public byte button;
            /// <summary>
            /// 1 means pressed and 0 means released.
            /// </summary>
            [FieldOffset(13)] public byte state;
        }

        [StructLayout(LayoutKind.Explicit, Size = 12)]
        public struct SdlJoyDeviceEvent
        {
            [FieldOffset(8)] public int which;
        }

        [StructLayout(LayoutKind.Explicit, Size = 20)]
        public struct SdlControllerAxisEvent
        {
            [FieldOffset(8)] public int which;
            [FieldOffset(12)] public byte axis;
            [FieldOffset(16)] public short value;
        }

        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct SdlControllerButtonEvent
        {
            [FieldOffset(8)] public int which;
            [FieldOffset(12)] public byte button;
            [FieldOffset(13)] public byte state;
        }

        [StructLayout(LayoutKind.Explicit, Size = 12)]
        public struct SdlControllerDeviceEvent
        {
            [FieldOffset(8)] public int which;
        }
    }
}
