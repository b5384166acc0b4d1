using UnityEngine;

/// <summary>
/// The demo variant. `On` locks the game to its single demo loadout and
/// swaps in demo copy; when false the menu keeps the normal behaviour.
/// </summary>
public static class Demo
{
    public static readonly bool On = true;

    /// <summary>
    /// An index into the ship palette; with On set, the loadout stays locked to this one.
    /// </summary>
    public const int Vehicle = 0;   // ship palette BULLET
    public const int Mode = 0;      // arcade mode

    public const string ShipMsg = "DEMO VERSION - BULLET ONLY";
    public const string ModeMsg = "DEMO VERSION - ARCADE ONLY";
    public const string TrackMsg = "DEMO VERSION - ALGENIB ONLY";
}
