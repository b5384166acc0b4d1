/*
 * Drives rumble on an SDL-opened joystick and turns its raw axis and hat readings into normalized
 * values. BindHandle opens a haptic device from the joystick and passes it, with capability flags
 * and a motor count, to Initialize. SetRepeat stores a clamped level per motor and sends the
 * levels to gamepad rumble, trigger rumble or the haptic device, depending on those flags. Two
 * native handles are kept: Handle for the joystick and DeviceRef for the haptic device, closed by
 * OnStop and Reset respectively.
 */
using System;

class JoystickHaptics : HapticsDeviceBase, IRumbleReceiver, JoystickDevice, IVibrationController, IDisposable, IHapticsPlayer
{
    public JoystickHaptics(DeviceHandle JoyStickHandle, HapticsConfig Core) : this(JoyStickHandle, Core, DeviceKind.Joystick) { }

    /// <summary>
    /// Takes the element, axis, ball and button lengths from Core's JS properties in that order.
    /// </summary>
    protected JoystickHaptics(DeviceHandle JoyStickHandle, HapticsConfig Core, DeviceKind controllerType) : this(JoyStickHandle, Core, controllerType, Core.JSElementLength, Core.JSAxisLength, Core.JSBallLength, Core.JSButtonLength) { }

    protected JoystickHaptics(DeviceHandle JoyStickHandle, HapticsConfig Core, DeviceKind controllerType, int ChosenEleLen, int ChosenAxisLen, int ChosenBallLen, int ChosenBtnLen) : base(JoyStickHandle, Core, controllerType, ChosenEleLen, ChosenAxisLen, ChosenBallLen, ChosenBtnLen) { }

    public override Rewired.InputSource InputSource => (Rewired.InputSource)19;

    public override void SetRepeat(int index, float motorLevel, bool stopPrevious)
    {
        SdlControllerBase.HapticCapabilities flag = Capabilities;
        if (flag == SdlControllerBase.HapticCapabilities.None || !isAvailable)
            return;
        if (index < 0 || index >= HapticCount)
            return;
        // Clearing every stored level lets the new motor play alone.
        if (stopPrevious)
            Array.Clear(Levels, 0, Levels.Length);
        motorLevel = Rewired.Utils.MathTools.Clamp01(motorLevel);
        SetLevel(index, motorLevel);
        // Motors 0 and 1 feed the two gamepad rumble values and motors 2 and 3 the trigger values;
        // each is scaled to the ushort range, so level 0.5 gives 32767 after truncation.
        if ((flag & SdlControllerBase.HapticCapabilities.GamepadRumble) != 0 && index >= 0 && index < 2)
            SdlNative.sdlGameControllerRumble((IntPtr)Handle, (ushort)(UInt16.MaxValue * Levels[0]), (ushort)(UInt16.MaxValue * Levels[1]), 0);
        else if ((flag & SdlControllerBase.HapticCapabilities.GamepadRumbleTriggers) != 0 && index >= 2 && index < 4)
            SdlNative.sdlGameControllerRumbleTriggers((IntPtr)Handle, (ushort)(UInt16.MaxValue * Levels[2]), (ushort)(UInt16.MaxValue * Levels[3]), 0);
        else if ((flag & SdlControllerBase.HapticCapabilities.HapticRumble) != 0)
        {
            // The haptic device has one strength, so it plays the highest level across all motors;
            // levels 0.2 and 0.7 play at 0.7.
            for (int i = 0; i < HapticCount; i++)
                motorLevel = Rewired.Utils.MathTools.Max(Levels[i], motorLevel);
            // With every motor at zero, stopping is used instead of playing a zero-strength
            // rumble.
            if (motorLevel == 0)
                Pause();
            else
                SdlNative.sdlHapticRumblePlay((IntPtr)DeviceRef, motorLevel, 0);
        }
    }

    public override void Pause()
    {
        // The base runs first, before the guard, so its part of the stop still happens when no
        // capability is present.
        base.Pause();
        SdlControllerBase.HapticCapabilities flag = Capabilities;
        if (flag == SdlControllerBase.HapticCapabilities.None || !isAvailable)
            return;

        if ((flag & SdlControllerBase.HapticCapabilities.HapticRumble) != 0)
            SdlNative.sdlHapticRumbleStop((IntPtr)DeviceRef);
        if ((flag & SdlControllerBase.HapticCapabilities.GamepadRumble) != 0)
            SdlNative.sdlGameControllerRumble((IntPtr)Handle, 0, 0, 0);
        if ((flag & SdlControllerBase.HapticCapabilities.GamepadRumbleTriggers) != 0)
            SdlNative.sdlGameControllerRumbleTriggers((IntPtr)Handle, 0, 0, 0);
    }

    public override bool IsReady() { 
        if (Handle == null || !Handle.IsValid)
            return false;

        // A valid handle alone is not enough; readiness is whether the controller reports trigger
        // rumble.
        return SdlNative.sdlGameControllerHasRumbleTriggers((IntPtr)Handle);
    }

    protected override void Reset()
    {
        if (DeviceRef == null || !DeviceRef.IsValid)
            return;

        // The haptic device is closed before the base reset runs.
        SdlNative.sdlHapticClose((IntPtr)DeviceRef);

        base.Reset();
    }


    protected override void OnStop()
    {
        if (Handle == null || !Handle.IsValid)
            return;

        SdlNative.sdlJoystickClose((IntPtr)Handle);
        // Clearing after closing keeps later calls from reusing the closed joystick.
        Handle.Clear();
    }

    protected override void BindHandle(DeviceHandle JoyStickHandle)
    {
        if (!isAvailable)
            return;

        // A non-positive result from the is-haptic query means no haptic device is
        // opened.
        if (SdlNative.sdlJoystickIsHaptic((IntPtr)JoyStickHandle) <= 0)
            return;

        IntPtr haptic_ptr = SdlNative.sdlHapticOpenFromJoystick((IntPtr)JoyStickHandle);

        if (haptic_ptr == IntPtr.Zero)
            return;

        // A nonzero result means rumble could not be initialized, so the opened device is closed
        // rather than kept.
        if (SdlNative.sdlHapticRumbleInit(haptic_ptr) != 0)
            SdlNative.sdlHapticClose(haptic_ptr);
        else
        {
            DeviceRefWrapper joyHA = new DeviceRefWrapper(haptic_ptr);
            if (!joyHA.IsValid)
                return;

            int hapticCount = 0;
            SdlControllerBase.HapticCapabilities allVibFlags = SdlControllerBase.HapticCapabilities.None;
            allVibFlags |= SdlControllerBase.HapticCapabilities.Haptic;
            // Only with rumble support are two motors reported; otherwise Initialize gets a count
            // of zero.
            if (SdlNative.sdlHapticRumbleSupported((IntPtr)joyHA) == 1)
            {
                allVibFlags |= SdlControllerBase.HapticCapabilities.HapticRumble;
                hapticCount = 2;
            }

            Initialize(joyHA, allVibFlags, hapticCount);
        }
    }

    protected override float NormalizeAxis(int value)
    {
        // A centered stick returns exactly 0 without going through the range mapping.
        if (value == 0)
            return 0;
        return Rewired.Utils.MathTools.ValueInNewRange(value, Int16.MinValue, Int16.MaxValue, -1f, 1f);
    }

    protected override int NormalizeHat(Int16 value)
    {
        // Inputs are SDL hat bits (up 1, right 2, down 4, left 8); outputs are hundredths of a
        // degree clockwise from up, so 6, right plus down, gives 13500, and centered or unlisted
        // combinations give -1.
        switch (value)
        {
            case 0: return -1;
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
