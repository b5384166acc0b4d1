using System;

namespace Rewired.InputSources.SDL3
{
    /// <summary>
    /// An SDL3 device as the element identifier tool lists it.
    /// </summary>
    internal interface Sdl3Joystick : IRumbleReceiver
    {
    }

    /// <summary>
    /// An SDL3 joystick: element values come from SDL3InputSource's events; it rumbles through SDL's joystick
    /// rumble (motors 0 and 1, low and high frequency) when the device can.
    /// </summary>
    internal class JoystickEntry : HapticsDeviceBase, Sdl3Joystick
    {
        public JoystickEntry(DeviceHandle handle, DeviceInfo info)
            : this(handle, info, DeviceKind.Joystick, SdlNative.GetNumJoystickButtons((IntPtr)handle), SdlNative.GetNumJoystickAxes((IntPtr)handle), SdlNative.GetNumJoystickHats((IntPtr)handle), SdlNative.GetNumJoystickBalls((IntPtr)handle))
        {
        }

        protected JoystickEntry(DeviceHandle handle, DeviceInfo info, DeviceKind kind, int buttons, int axes, int hats, int balls)
            : base(handle, info, kind, buttons, axes, hats, balls)
        {
            if (SdlNative.HasRumble(Joystick)) InitializeWithoutDevice(HapticCapabilities.GamepadRumble, 2);
        }

        /// <summary>
        /// The SDL device source, as the SDL2 devices report it.
        /// </summary>
        public override InputSource InputSource { get { return (InputSource)19; } }

        /// <summary>
        /// The SDL_Joystick the handle is (or belongs to).
        /// </summary>
        protected virtual IntPtr Joystick { get { return (IntPtr)Handle; } }

        public override void SetRepeat(int motorIndex, float level, bool stopOthers)
        {
            if (!isAvailable || motorIndex < 0 || motorIndex >= HapticCount) return;
            if (stopOthers) Array.Clear(Levels, 0, Levels.Length);
            SetLevel(motorIndex, level);
            SdlNative.RumbleJoystick(Joystick, (ushort)(ushort.MaxValue * Levels[0]), (ushort)(ushort.MaxValue * Levels[1]), 0);
        }

        public override void Pause()
        {
            base.Pause();
            if (isAvailable && HapticCount > 0) SdlNative.RumbleJoystick(Joystick, 0, 0, 0);
        }

        public override bool IsReady()
        {
            return IsHandleValid();
        }

        /// <summary>
        /// Rumble needs no device of its own in SDL3: it goes through the joystick, set up on construction.
        /// </summary>
        protected override void BindHandle(DeviceHandle handle)
        {
        }

        protected override void OnStop()
        {
            if (!IsHandleValid()) return;
            Close((IntPtr)Handle);
            Handle.Clear();
        }

        protected virtual void Close(IntPtr handle)
        {
            SdlNative.CloseJoystick(handle);
        }

        protected override float NormalizeAxis(int value)
        {
            // 0 maps to exactly 0, which the asymmetric short range would not give.
            if (value == 0) return 0f;
            return Utils.MathTools.ValueInNewRange(value, short.MinValue, short.MaxValue, -1f, 1f);
        }

        /// <summary>
        /// SDL hat bits (up 1, right 2, down 4, left 8) to hundredths of a degree clockwise from up; centred and
        /// unknown values give -1.
        /// </summary>
        protected override int NormalizeHat(short value)
        {
            switch (value)
            {
                case 1: return 0;
                case 3: return 4500;
                case 2: return 9000;
                case 6: return 13500;
                case 4: return 18000;
                case 12: return 22500;
                case 8: return 27000;
                case 9: return 31500;
                default: return -1;
            }
        }
    }

    /// <summary>
    /// An SDL3 gamepad: its elements are SDL's gamepad axes and buttons.
    /// </summary>
    internal sealed class GamepadEntry : JoystickEntry
    {
        private const int GamepadButtonCount = 26;
        private const int GamepadAxisCount = 6;

        public GamepadEntry(NativeDeviceHandle handle, DeviceInfo info)
            : base(handle, info, DeviceKind.Gamepad, GamepadButtonCount, GamepadAxisCount, 0, 0)
        {
        }

        protected override IntPtr Joystick { get { return SdlNative.GetGamepadJoystick((IntPtr)Handle); } }

        protected override void Close(IntPtr handle)
        {
            SdlNative.CloseGamepad(handle);
        }
    }
}
