using UnityEngine;

/// <summary>Planimetria di un livello: seed dei micro-eventi, eventi altimetrici,
/// forma del tracciato e micro-eventi espliciti per gli stage musicali.</summary>
public class TrackLayout : ScriptableObject
{
    /// <summary>
    /// The same seed replays the same micro-events. TrackFX also mixes it into its zone hash.
    /// </summary>
    [Tooltip("Seed dei micro-eventi (varchi, boost pad, monete): stessi a ogni partita, diversi per livello.")]
    public int seed;

    // === Planimetrie di livello ===
    // VALLEY = depressione piu' pronunciata; SWEEP = piega lunga;
    // SCREW = sezione in curva con avvitata.
    public ValleyDef[] valleys;
    public PlungeDef[] plunges;
    /// <summary>
    /// Only start positions are stored here.
    /// </summary>
    public float[] screws;           // inizi; depth/amp/zona fissi nel generatore
    public SweepDef[] sweeps;
    public RidgeDef[] ridges;        // SADDLEBACK: crinale a tetto sopra pista
    public EsseDef[] esses;          // SERPENTINE: coppie ±amp, slope capato dal generatore
    [Tooltip("Tornanti (piega del mondo): a mano dall'editor o per quota di livello. Con quota -1 sopravvivono alle rigenerazioni.")]
    public BendDef[] bends;
    [Tooltip("Inizio delle zone OBSTACLES AHEAD (posizioni fisse: in ARCADE/MANIAC l'evento e' parte del livello; solo in MAELSTROM resta random).")]
    public float[] obstacleZones;
    [Tooltip("Inizio delle zone WORMHOLE (posizioni fisse, come gli ostacoli; pattern dei varchi seedato sulla posizione).")]
    public float[] wormholes;
    [Tooltip("Lunghezza di generazione (informativa).")]
    public float lengthS;       // informativa

    // === Forma del tracciato ===
    [Tooltip("Chiavi di forma (curve e saliscendi scolpiti), ordinate per start.")]
    public ShapeKey[] shape;

    // === Pre-Progetto Volt: percorso esplicito per gli stage musicali ===
    [Tooltip("Micro-eventi espliciti: varchi, boost e monete vengono SOLO dalle liste sotto (niente hash).")]
    public bool explicitMicro;
    public GapDef[] gaps;
    public BoostDef[] boosts;
    public CoinDef[] coins;
    [Tooltip("Pad arma espliciti (stage musicali; con explicitMicro e' l'unica fonte).")]
    public WeaponPadDef[] weaponPads;
    [Tooltip("Checkpoint espliciti (s crescenti; vuoto = griglia CpSpacing). L'ultimo e' il traguardo.")]
    public float[] checkpoints;
    [Tooltip("Spaziatura dei cancelli del wormhole (0 = quella del componente).")]
    public float wormholeGateSpacing;
    [Tooltip("I curvoni con hardRoll basso sono HARD BANK su qualunque stage (non solo da CurveScale > 1.05).")]
    public bool hardBanksAnyStage;
    [Tooltip("Inizio della zona Leap of Faith (-1 = questo livello non ne ha).")]
    public float leapStart = -1f;
    [Tooltip("Scala delle colline di base (1 = classico).")]
    public float hillScale = 1f;



    [System.Serializable] public struct ValleyDef { public float start, depth, len; }
    [System.Serializable] public struct PlungeDef { public float start, depth, dive, rise; }   // PLUNGE: discesa a profondita' →salita ripida
    // RIDGE: su, PIATTO in cima, giu'.
    [System.Serializable] public struct RidgeDef { public float start, up, top, down, height; }
    // SWEEP: piega lunga con arco (arcFrac) e pendenza massima; variante HARD BANK decisa a runtime.
    [System.Serializable] public struct SweepDef { public float start, len, arcFrac, slopeMax; [Tooltip("Tiro 0..1 per la variante HARD BANK: la decisione resta per-stage (CurveScale) a runtime.")] public float hardRoll;
        [Tooltip("arcFrac della variante hard (calcolato al bake).")]
        public float hardArcFrac; }
    [System.Serializable] public struct EsseDef { public float start, len, amp; }
    [System.Serializable] public struct BendDef { public float start, len, angle; }
    [System.Serializable] public struct ShapeKey { public float start, len, dx, dy; public bool bump; }

    // === Pezzi espliciti per i livelli disegnati a mano (stage musicali) ===
    [System.Serializable] public struct GapDef { public float start, end; public int side; }   // side: -1 SX, 0 CENTRO, 1 DX
    [System.Serializable] public struct BoostDef { public float s, lat; public int type; }
    [System.Serializable] public struct CoinDef { public float s, latFrac; }
    [System.Serializable] public struct WeaponPadDef { public float s, lat; public int weapon; }
}
