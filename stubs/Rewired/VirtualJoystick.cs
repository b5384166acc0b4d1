// Stand-in for the input library's core: a gamepad that exists only inside SDL, for a program or test without a real pad.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Sdl2Native = Rewired.InputSources.SDL2.SdlNative;

namespace Rewired
{
    /// <summary>
    /// SDL2's virtual joystick as a gamepad with the <see cref="GamepadLayout"/> elements: SDL maps it as a game
    /// controller, so the SDL2 device layer finds it and reads it like a real pad. Use it while the Input Manager
    /// runs the SDL2 layer (SDL is up); the pads go away when the Input Manager closes SDL.
    /// </summary>
    public static class VirtualJoystick
    {
        sealed class Pad
        {
            public IntPtr joystick;
            public GCHandle self;
            public ushort rumbleLow, rumbleHigh;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int RumbleHandler(IntPtr userdata, ushort low, ushort high);

        static readonly Dictionary<int, Pad> _pads = new Dictionary<int, Pad>();
        static readonly RumbleHandler _rumble = OnRumble; // kept alive: SDL holds its pointer

        static VirtualJoystick()
        {
            ReInput.ShutDownEvent += Forget;
        }

        /// <summary>Attaches a pad with that name; returns its id (SDL's instance id), or -1 if SDL refused.</summary>
        public static int Attach(string name)
        {
            var pad = new Pad();
            pad.self = GCHandle.Alloc(pad);
            IntPtr nameUtf8 = Marshal.StringToCoTaskMemUTF8(name);
            var desc = new Sdl2Native.SdlVirtualJoystickDesc
            {
                version = Sdl2Native.SDL_VIRTUAL_JOYSTICK_DESC_VERSION,
                type = (ushort)Sdl2Native.JoystickType.GameController,
                naxes = GamepadLayout.AxisCount,
                nbuttons = GamepadLayout.ButtonCount,
                name = nameUtf8,
                userdata = GCHandle.ToIntPtr(pad.self),
                Rumble = Marshal.GetFunctionPointerForDelegate(_rumble),
            };
            int index = Sdl2Native.SDL_JoystickAttachVirtualEx(ref desc);
            Marshal.FreeCoTaskMem(nameUtf8);
            if (index >= 0) pad.joystick = Sdl2Native.SDL_JoystickOpen(index);
            if (pad.joystick == IntPtr.Zero)
            {
                pad.self.Free();
                return -1;
            }
            int id = Sdl2Native.SDL_JoystickInstanceID(pad.joystick);
            _pads[id] = pad;
            return id;
        }

        /// <summary>Moves an axis: sticks -1..1 (right and up positive), triggers 0..1.</summary>
        public static void SetAxis(int id, int axis, float value)
        {
            bool trigger = axis == GamepadLayout.LeftTrigger || axis == GamepadLayout.RightTrigger;
            bool downward = axis == GamepadLayout.LeftStickY || axis == GamepadLayout.RightStickY; // SDL's Y grows downward
            short raw = trigger ? (short)Math.Round(-32768 + Math.Clamp(value, 0f, 1f) * 65535)
                                : (short)Math.Round(Math.Clamp(downward ? -value : value, -1f, 1f) * 32767);
            Sdl2Native.SDL_JoystickSetVirtualAxis(_pads[id].joystick, axis, raw);
        }

        public static void SetButton(int id, int button, bool pressed)
            => Sdl2Native.SDL_JoystickSetVirtualButton(_pads[id].joystick, button, (byte)(pressed ? 1 : 0));

        /// <summary>The last rumble the pad was given (low- and high-frequency motor, 0..65535).</summary>
        public static (ushort low, ushort high) GetRumble(int id) => (_pads[id].rumbleLow, _pads[id].rumbleHigh);

        /// <summary>Unplugs the pad.</summary>
        public static void Detach(int id)
        {
            Pad pad = _pads[id];
            for (int i = Sdl2Native.SDL_NumJoysticks() - 1; i >= 0; i--)
                if (Sdl2Native.SDL_JoystickGetDeviceInstanceID(i) == id) Sdl2Native.SDL_JoystickDetachVirtual(i);
            Sdl2Native.SDL_JoystickClose(pad.joystick);
            pad.self.Free();
            _pads.Remove(id);
        }

        static int OnRumble(IntPtr userdata, ushort low, ushort high)
        {
            var pad = (Pad)GCHandle.FromIntPtr(userdata).Target;
            pad.rumbleLow = low;
            pad.rumbleHigh = high;
            return 0;
        }

        /// <summary>SDL has closed: its pads are gone.</summary>
        static void Forget()
        {
            foreach (Pad pad in _pads.Values) pad.self.Free();
            _pads.Clear();
        }
    }
}
