/*
 * Keeps player options in static fields, read once from PlayerPrefs by Load and written back by
 * Save under the same keys. Load returns early after its first run, so in-memory edits persist
 * until Save stores them. ApplyVisual pushes vectorHigh to shaders and only takes effect when
 * called.
 */
using UnityEngine;

// Nastaveni hrace: hlasitost a citlivost. Ukladane do PlayerPrefs.
public static class GameSettings
{
    /// <summary>
    /// Used by Load when a key is missing; the field initializers repeat 0.7.
    /// </summary>
    private const float DefaultSfx = 0.7f;
    private const float DefaultVoice = 0.7f;

    public static float musicVolume = 1f;
    public static float sfxVolume = 0.7f;
    public static float voiceVolume = 0.7f;
    /// <summary>
    /// GameInput.Steer applies this only to partial stick deflection.
    /// </summary>
    public static float stickSensitivity = 1;
    public static bool noImpactDamage;
    public static bool noRandomEvents;
    public static bool vectorHigh;
    // 0..2
    public static int vectorDecay;
    public static bool lodLow;
    /// <summary>
    /// Stored and loaded as a raw int with no range check.
    /// </summary>
    public static int padMode;
    // posledni zvoleny gamepad
    public static string padGuid = "";
    public static string padName = "";
    /// <summary>
    /// Never reset, so Load reads PlayerPrefs at most once per run.
    /// </summary>
    private static bool _loaded;

    public static bool LodLow => lodLow;

    // Nasobek casovych konstant doznivani: vectorDecay 1 -> 2, 2 -> 0.5, jinak 1.
    public static float DecayTauScale
        => vectorDecay == 1 ? 2f : (vectorDecay == 2 ? 0.5f : 1f);

    public static void Load()
    {
        if (_loaded) return;
        // Set before the reads, so any later call returns at once.
        _loaded = true;
        musicVolume = PlayerPrefs.GetFloat("opt_music", 1f);
        sfxVolume = PlayerPrefs.GetFloat("opt_sfx", DefaultSfx);
        voiceVolume = PlayerPrefs.GetFloat("opt_voice", DefaultVoice);
        stickSensitivity = PlayerPrefs.GetFloat("opt_stick", 1f);
        noImpactDamage = PlayerPrefs.GetInt("opt_nodamage", 0) == 1;
        noRandomEvents = PlayerPrefs.GetInt("opt_noevents", 0) == 1;
        vectorHigh = PlayerPrefs.GetInt("opt_vechigh", 0) == 1;
        // An out-of-range stored value, e.g. 5, becomes 2.
        vectorDecay = Mathf.Clamp(PlayerPrefs.GetInt("opt_vecdecay", 0), 0, 2);
        lodLow = PlayerPrefs.GetInt("opt_lodlow", 0) == 1;
        padMode = PlayerPrefs.GetInt("ctl_padmode", 0);
        padGuid = PlayerPrefs.GetString("ctl_padguid", "");
        padName = PlayerPrefs.GetString("ctl_padname", "");
    }

    // Jas vektoru pres globalni _VectrexGain: 1.3 pri vectorHigh, jinak 1.
    public static void ApplyVisual()
    {
        Shader.SetGlobalFloat("_VectrexGain", vectorHigh ? 1.3f : 1f);
    }

    public static void Save()
    {
        PlayerPrefs.SetFloat("opt_music", musicVolume);
        PlayerPrefs.SetFloat("opt_sfx", sfxVolume);
        PlayerPrefs.SetFloat("opt_voice", voiceVolume);
        PlayerPrefs.SetFloat("opt_stick", stickSensitivity);
        PlayerPrefs.SetInt("opt_nodamage", noImpactDamage ? 1 : 0);
        PlayerPrefs.SetInt("opt_noevents", noRandomEvents ? 1 : 0);
        PlayerPrefs.SetInt("opt_vechigh", vectorHigh ? 1 : 0);
        PlayerPrefs.SetInt("opt_vecdecay", vectorDecay);
        PlayerPrefs.SetInt("opt_lodlow", lodLow ? 1 : 0);
        PlayerPrefs.SetInt("ctl_padmode", padMode);
        PlayerPrefs.SetString("ctl_padguid", padGuid);
        PlayerPrefs.SetString("ctl_padname", padName);
        // Writes the pending PlayerPrefs changes to storage.
        PlayerPrefs.Save();
    }
}
