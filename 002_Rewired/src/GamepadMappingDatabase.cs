/// <summary>
/// Gamepad mapping lines ("GUID,name,mapping,...") the SDL sources add to SDL's own at start-up, for GUIDs SDL
/// has no mapping for. None are bundled here: SDL's built-in mappings and SDL_GAMECONTROLLERCONFIG apply.
/// </summary>
internal static class GamepadMappingDatabase
{
    private static readonly string[] s_mappings = new string[0];

    public static string[] GetMappings()
    {
        return s_mappings;
    }
}
