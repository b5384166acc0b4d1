/// <summary>
/// Screen flags of the duel cinematic, read by the hub and the screen. Reserved holds while a duel
/// cinematic is booked, Covering while it fills the screen: the hub does not cover the view and the
/// screen aberration stays off. Nothing in this part plays a duel cinematic, so both stay false
/// until one sets them.
/// </summary>
public static class DuelCinematic
{
    public static bool Covering { get; set; }
    public static bool Reserved { get; set; }
}
