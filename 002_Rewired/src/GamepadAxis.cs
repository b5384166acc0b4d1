/// <summary>
/// Gamepad axis indices 0 to 5, with INVALID at -1 and MAX 6 as their count.
/// </summary>
internal enum GamepadAxis
{
    INVALID = -1,
    LEFTX = 0,
    LEFTY = 1,
    RIGHTX = 2,
    RIGHTY = 3,
    TRIGGERLEFT = 4,
    TRIGGERRIGHT = 5,
    MAX = 6,
}
