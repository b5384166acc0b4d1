/// <summary>
/// Weapon kinds held by the player and the rivals. The values follow the pickup tables in
/// Weapons (missile, machine gun, shield, EMP, mine = 1..5); dev keys 1-5 and layout pads
/// (TrackLayout.WeaponPadDef.weapon) cast straight to them.
/// </summary>
public enum WeaponType
{
    None = 0,
    Missile = 1,
    MachineGun = 2,
    Shield = 3,
    Emp = 4,
    Mine = 5,
}
