/*
 * Separates a plain joystick from a gamepad: Joystick is 0, Gamepad 1.
 */
using Rewired;

internal enum DeviceKind
{
    [CustomObfuscation(rename = false)]
    Joystick,
    [CustomObfuscation(rename = false)]
    Gamepad,
}
