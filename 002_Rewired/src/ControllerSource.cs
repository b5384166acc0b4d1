/// <summary>
/// Kind of controller an input source reads.
/// </summary>
internal enum ControllerSource
{
    Joystick,
    Gamepad,
    Keyboard,
    Mouse,
}
