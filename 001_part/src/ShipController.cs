/*
 * Simulates a racing ship in track coordinates, turning input or an autopilot into distance along
 * the track, lateral offset and yaw relative to the track, then into a world pose through
 * TrackPath.Frame. Update runs a fixed pipeline each frame: it counts down timers, reads throttle,
 * builds the speed cap, steers, integrates position, resolves edges, berms, gap ramps and walls,
 * handles flight and landing, and finally poses the visuals. Other objects call the hit methods
 * (weapon, jammer, obstacle, rival, warp gate), which change speed, yaw and shield and first let a
 * weapon-shield charge absorb the blow. Death comes from shield reaching zero, a fall, or Kill.
 * Respawn resets nearly all state and the track origin. Warp and cinematic modes skip most of the
 * physics, and ReleaseWarp hands control back with a short rotation blend.
 */
using System;
using UnityEngine;

/// <summary>
/// Fisica della nave in coordinate di pista.
///
///   DistanceS distanza percorsa lungo la pista
///   lateral   spostamento ortogonale alla pista, sul piano locale
/// </summary>
public class ShipController : MonoBehaviour
{
    /// <summary>Debug: la nave si guida da se'.</summary>
    public static bool DebugAutopilot = false;
    /// <summary>
    /// Absolute metres travelled. It is not reduced when the track origin shifts: Update only
    /// compares it with TrackPath.OriginS. Update advances it by speed times cos(relative yaw),
    /// WarpAdvance moves it directly, and Respawn and DebugPlaceAt overwrite it.
    /// </summary>
    public float DistanceS { get; private set; }

    /// <summary>Velocita' massima da rincorrere ora (cresce con la distanza).</summary>
    public float MaxSpeedNow =>
        Mathf.Min(maxSpeed + DistanceS * maxSpeedGain, maxSpeedCap) * _boostFactor * _stripFactor * _vTop;

    /// <summary>Velocita' relativa 0..1, per musica e motore.</summary>
    public float Speed01 => _speed / MaxSpeedNow;

    /// <summary>Quanto si sta FRENANDO, 0..1: smorzato.</summary>
    public float Brake01 { get; private set; }

    /// <summary>
    /// Set from outside. While true the ship counts as autopiloted and damage immune, skips the
    /// trim reserve and strip boost, and is eased toward 200 m/s. Respawn clears it.
    /// </summary>
    [NonSerialized] public bool victoryLap;

    /// <summary>Velocita' scalare corrente, per telemetria.</summary>
    public float Speed => _speed;

    /// <summary>In volo da cresta (Leap escluso): vale il moltiplicatore di punteggio.</summary>
    public bool TakeoffMultActive => _airborne && !IsDead && !cinematic && !TrackPath.InLeapZone(DistanceS);

    /// <summary>Sulla striscia di velocita' (accelerazione continua).</summary>
    public void SpeedStrip(float t) { _stripT = Mathf.Max(_stripT, t); }
    /// <summary>
    /// _stripT is refreshed with Max, so repeated SpeedStrip calls while on a strip extend the
    /// remaining time instead of adding to it. Update decays it by dt each frame.
    /// </summary>
    public bool OnSpeedStrip => _stripT > 0f;

    /// <summary>
    /// Counts as autopilot, so throttle is forced to 1, but with input enabled a pad brake above
    /// 0.05 still overrides it with a negative throttle.
    /// </summary>
    [NonSerialized] public bool turretPilot;

    /// <summary>
    /// Slipstream amount from outside. It multiplies acceleration by (1 + 0.6·draftBoost) and the
    /// speed cap by (1 + 0.06·draftBoost), the latter except in cinematic or victory lap. Example:
    /// 1 gives ×1.6 acceleration and a 6% higher cap.
    /// </summary>
    [NonSerialized] public float draftBoost;
    /// <summary>
    /// While set, Update ignores the track and flies the ship along its current flat heading,
    /// tilted slightly upward, accelerating toward 280 m/s.
    /// </summary>
    [NonSerialized] public bool cinematic;
    /// <summary>
    /// While set, Update only clears flight and berm state and points the camera along the track
    /// frame at DistanceS. Position is driven externally through WarpAdvance, and ReleaseWarp
    /// clears the flag.
    /// </summary>
    [NonSerialized] public bool warp;

    // -----------------------------------------------------------------
    // Scudo-arma
    // -----------------------------------------------------------------
    /// <summary>Se attivo, le strisciate non tolgono scudo.</summary>
    [Header("Scudo")]
    [Tooltip("Se attivo, le strisciate non tolgono scudo.")]
    public bool invincible;
    /// <summary>
    /// ApplyInvictus overwrites the timer with this value, so a second pickup restarts the
    /// countdown rather than stacking.
    /// </summary>
    [Tooltip("Durata di INVICTUS (invulnerabilita' ai muri).")]
    public float invictusDuration = 5f;
    [Tooltip("Durata di MIND CONTROL (autopilota).")]
    public float mindControlDuration = 5f;
    /// <summary>
    /// Update sets _mindGapT to this value only on the frame the mind-control timer crosses zero.
    /// GapShield then keeps open edges behaving as walls until it has also run out.
    /// </summary>
    [Tooltip("Secondi dopo la fine del MIND CONTROL in cui i varchi restano chiusi come muri: il controllo non torna mai in mano dentro un buco.")]
    public float mindGapGrace = 1.5f;

    /// <summary>Cariche residue: ciascuna assorbe un colpo nemico, poi e' finita.</summary>
    [NonSerialized] public int WeaponShield;
    /// <summary>
    /// Raised once per charge actually consumed, so listeners see exactly how many hits were
    /// absorbed.
    /// </summary>
    public event Action OnWeaponShieldHit;
    /// <summary>
    /// Jam timer. While positive, Update adds two sine wobbles to the steering and bleeds 9 m/s of
    /// speed per second.
    /// </summary>
    private float _jamT;
    public float JamLeft => _jamT;

    /// <summary>
    /// Shared gate for incoming hits. It returns true and uses up one charge when any remain, and
    /// callers return early on true so the hit's speed, yaw and shield effects are skipped. The
    /// wall-impact branch in Update calls it without checking the result, so there the charge is
    /// spent and the impact is still applied.
    /// </summary>
    private bool AbsorbHit()
    {
        if (WeaponShield <= 0) return false;
        WeaponShield--;
        OnWeaponShieldHit?.Invoke();
        return true;
    }

    /// <summary>Colpo di freccia nemica: frazione della velocita' persa e spinta di muso
    /// verso il lato opposto a chi spara.</summary>
    public void WeaponHit(float damage, float speedMul, float side, float yawKick = 0.08f)
    {
        // Hits are ignored while dead or falling, so a charge is never spent on a ship that is
        // already lost.
        if (IsDead || _falling) return;
        if (AbsorbHit()) return;
        // speedMul is the fraction kept. For example, 0.7 leaves 35 m/s out of 50.
        _speed *= speedMul;
        // The nose is pushed away from the shooter's side. With side +1 and the default kick,
        // relative yaw drops by 0.08 rad, clamped to the current yaw cap.
        _relYaw = Mathf.Clamp(_relYaw - side * yawKick, -MaxYawRad, MaxYawRad);
        RivalSide = side;
        // The shake strength grows with damage. For example, damage 0.2 sends 12 + 6 = 18 to
        // OnHardLanding listeners.
        OnHardLanding?.Invoke(12f + 30f * damage);  // scossa: si sente che ha colpito
        // Damage is divided by the vehicle shield multiplier. For example, 0.2 with _vShield 2
        // removes 0.1. The result never drops below ShieldFloor, which is 0 unless SongPilot is
        // engaged.
        if (!DamageImmune) shield = Mathf.Max(ShieldFloor, shield - damage / _vShield);
    }

    /// <summary>Jammer: disturba il controllo per t secondi.</summary>
    public void Jam(float t)
    {
        if (IsDead || _falling) return;
        if (AbsorbHit()) return;
        // Max keeps the longer of the current and the new jam, so a short jam never cuts a long
        // one short.
        _jamT = Mathf.Max(_jamT, t);
    }

    /// <summary>I varchi restano chiusi come muri sotto autopilota o subito dopo il MIND CONTROL.</summary>
    bool GapShield => (AutoPiloted && !PilotSim) || _mindGapT > 0f;

    /// <summary>Punti extra fuori dall'integrazione della distanza.</summary>
    public void AddScore(float pts) { Score += pts; }

    /// <summary>
    /// Overwrites the timer instead of adding to it, so picking it up again only restarts it.
    /// </summary>
    public void ApplyInvictus() { _invictusT = invictusDuration; }
    public void ApplyMindControl() { _mindT = mindControlDuration; }

    /// <summary>
    /// True while the boost timer set by ApplyBoost is running. ApplyBoost uses it to decide
    /// whether a pickup continues the score chain.
    /// </summary>
    public bool IsBoosting => _boostTimer > 0f;
    public float InvictusLeft => _invictusT;
    public float MindControlLeft => _mindT;
    public float BoostLeft => _boostTimer;
    /// <summary>Velocita' max SENZA boost.</summary>
    public float MaxSpeedUnboosted => Mathf.Min(maxSpeed + DistanceS * maxSpeedGain, maxSpeedCap) * _vTop;
    public bool IsInvictus => _invictusT > 0f;
    public bool IsMindControl => _mindT > 0f;
    /// <summary>
    /// Immunity only blocks shield loss. Speed loss, yaw kicks and charge consumption from hits
    /// still apply. The debug autopilot grants it only when no pilot profile is active, so the
    /// simulated pilot can still take damage.
    /// </summary>
    public bool DamageImmune => invincible || _graceTimer > 0f || IsInvictus ||
        victoryLap || (DebugAutopilot && !PilotProfile.Active) || GameSettings.noImpactDamage;
    /// <summary>Spostamento ortogonale alla pista, signed.</summary>
    public float Lateral => _lateral;

    /// <summary>Spinta laterale esterna (metri al secondo), sommata allo spostamento laterale.</summary>
    [NonSerialized] public float ExternalLateralPush;

    // -----------------------------------------------------------------
    // Stato pubblico per effetti e HUD
    // -----------------------------------------------------------------

    public bool IsDead { get; private set; }
    public bool IsAirborne => _airborne;
    public bool IsFalling => _falling;
    public DeathCause LastDeathCause { get; private set; }
    /// <summary>Punteggio di questa vita.</summary>
    public float Score { get; private set; }
    /// <summary>0 a 1: quanto la nave sta strusciando.</summary>
    public float Grind01 { get; private set; }
    /// <summary>0 a 1: muso su.</summary>
    public float NoseUp01 => Mathf.Max(0f, -_trim);
    /// <summary>
    /// Used as a general impact-intensity signal. Landings pass the impact speed in m/s, and
    /// collisions pass fixed or derived strengths (12 plus damage term for weapons, 16 warp gate,
    /// 18 obstacle, 20 wall crash, 6 + 1.5·hit speed for wall contact).
    /// </summary>
    public event Action<float> OnHardLanding;
    public event Action OnExploded;
    public event Action OnBoosted;
    public event Action OnRespawned;
    /// <summary>
    /// Carries DistanceS at touchdown minus the start of the leap strip found at takeoff.
    /// </summary>
    public event Action<float> OnLeapLanded;  // metri effettivamente percorsi in volo

    /// <summary>Sterzo reale dopo curva di feeling (-1..1).</summary>
    public float SteerVisual => _steerSmooth;
    /// <summary>
    /// Positive values are nose down and negative values nose up, matching NoseUp01, which only
    /// reads the negative side.
    /// </summary>
    public float TrimVisual => _trim;

    /// <summary>
    /// Any of these conditions forces full throttle, replaces stick steering with the
    /// line-following controller in Update, and lowers the yaw cap to at most 50 degrees.
    /// </summary>
    public bool AutoPiloted => IsMindControl || cinematic || victoryLap
        || DebugAutopilot || SongPilot.Engaged || turretPilot;

    /// <summary>Cap del disallineamento dalla direzione pista.</summary>
    float MaxYawRad => (AutoPiloted ? Mathf.Min(maxRelYaw, 50f) : maxRelYaw) * Mathf.Deg2Rad;

    /// <summary>Sotto SongPilot lo scudo non scende sotto un minimo.</summary>
    float ShieldFloor => SongPilot.Engaged ? 0.25f : 0f;
    /// <summary>
    /// Returns the raw shield value. The field is kept in 0..1 by the Min and Max calls wherever it
    /// changes.
    /// </summary>
    public float Shield01 => shield;

    /// <summary>
    /// The simulated driver: debug autopilot plus an active pilot profile. It adds steering noise,
    /// attention lapses, its own throttle and braking, and it can take damage and take off from
    /// crests.
    /// </summary>
    public static bool PilotSim => DebugAutopilot && PilotProfile.Active;

    /// <summary>
    /// The vehicle multiplier scales only the part above 1. For example, boostMultiplier 1.35 with
    /// _vBoost 2 gives 1.7, and with _vBoost 0 gives 1.
    /// </summary>
    float BoostMult => 1f + (boostMultiplier - 1f) * _vBoost;

    /// <summary>
    /// Includes relative yaw but not bank or pitch, so the camera follows the heading without
    /// rolling with the ship. In warp it is the plain track frame.
    /// </summary>
    public Vector3 CameraForward { get; private set; } = Vector3.forward;
    public Vector3 CameraUp { get; private set; } = Vector3.up;
    /// <summary>
    /// Set from the boost chain by ApplyBoost, and reset to 1 in Update on the first frame the
    /// boost timer has expired.
    /// </summary>
    public float CurrentScoreMult { get; private set; } = 1f;

    /// <summary>
    /// Only written here by Respawn, which resets it to 1.
    /// </summary>
    [NonSerialized] public float visualAlpha = 1f;

    public bool HiddenForMenu { get; private set; }

    // -----------------------------------------------------------------

    [Header("Velocita'")]
    public float maxSpeed = 42f;
    /// <summary>
    /// Example: with 42 base and 0.004 per metre, the cap reaches 62 m/s at 5000 m and hits the 70
    /// m/s ceiling at 7000 m.
    /// </summary>
    [Tooltip("Aumento della velocita' massima per metro percorso.")]
    public float maxSpeedGain = 0.004f;
    [Tooltip("Tetto della velocita' massima raggiungibile.")]
    public float maxSpeedCap = 70f;
    /// <summary>
    /// accel and brake are m/s² scaled by throttle and vehicle multipliers. idleDrag is subtracted
    /// only when the throttle is exactly zero.
    /// </summary>
    public float accel = 16f;
    public float brake = 30f;
    public float idleDrag = 5f;

    /// <summary>Gradi/secondo di virata a fondo corsa.</summary>
    [Header("Sterzo")]
    [Tooltip("Gradi/secondo di virata a fondo corsa.")]
    public float steerRate = 110f;
    /// <summary>
    /// Under autopilot MaxYawRad takes the smaller of this and 50 degrees.
    /// </summary>
    [Tooltip("Massimo disallineamento dalla direzione pista, in gradi.")]
    public float maxRelYaw = 80f;
    /// <summary>Distanza minima dal bordo: tenerla vicina alla semiapertura alare (1.35) o le ali attraversano il muro.</summary>
    [Tooltip("Distanza minima dal bordo: tenerla vicina alla semiapertura alare (1.35) o le ali attraversano il muro.")]
    public float edgeMargin = 1.3f;

    // -----------------------------------------------------------------
    // Feeling dello sterzo (manuale).
    // -----------------------------------------------------------------

    /// <summary>Curva dello stick: &gt;1 = piu' fine vicino al centro (fondo corsa invariato).</summary>
    [Header("Feeling dello sterzo (solo guida manuale)")]
    [Tooltip("Curva dello stick: >1 = piu' fine vicino al centro (fondo corsa invariato; la tastiera non cambia).")]
    public float steerExpo = 1.3f;
    /// <summary>
    /// Used as an exponential rate: each frame the stick state moves by 1 − e^(−rate·dt) of the
    /// gap. At 18/s that is about 26% of the gap in a 1/60 s frame.
    /// </summary>
    [Tooltip("Rampa d'ingresso dello sterzo (1/s): piu' alto = piu' secco. 7 = ~0.15 s.")]
    public float steerRise = 18f;
    /// <summary>
    /// Chosen whenever the shaped input is smaller in size than the current state or points the
    /// other way, so releasing and reversing both use this rate.
    /// </summary>
    [Tooltip("Rampa di rilascio/inversione (1/s): il ritorno e' piu' rapido dell'ingresso.")]
    public float steerFall = 20f;
    /// <summary>
    /// Steering is scaled linearly from full at standstill down to this fraction at Speed01 = 1.
    /// For example, half of top speed gives 0.94.
    /// </summary>
    [Tooltip("Autorita' di virata a velocita' massima (frazione): a tutta, piccoli angoli sono gia' grandi scarti.")]
    [Range(0.3f, 1f)] public float highSpeedSteer = 0.88f;
    /// <summary>Riallineamento DELICATO alla direzione pista a stick lasciato.</summary>
    [Tooltip("Riallineamento alla pista a stick lasciato (1/s): la nave torna parallela da sola, senza scivolare via.")]
    public float yawCentering = 0.9f;

    // -----------------------------------------------------------------
    // Spalla di grazia del bordo: oltre il bordo c'e' una rampa larga -- la
    // berm -- dove si viene rispinti verso l'interno. Non uccide, si rientra
    // sterzando.
    // -----------------------------------------------------------------
    /// <summary>Larghezza della rampa a 45 gradi tra il bordo pista e il muro vero: starci NON fa danno, si viene rispinti in pista. 0 = muri secchi come una volta. Esiste solo dove c'e' il muro: i varchi restano varchi.</summary>
    [Header("Spalla di grazia (berm)")]
    [Tooltip("Larghezza della rampa a 45 gradi tra il bordo pista e il muro vero: starci NON fa danno, si viene rispinti in pista. 0 = muri secchi come una volta. Esiste solo dove c'e' il muro: i varchi restano varchi.")]
    public float bermWidth = 2.2f;
    /// <summary>Spinta di rientro dalla spalla (m/s a penetrazione piena).</summary>
    [Tooltip("Spinta di rientro dalla spalla (m/s a penetrazione piena).")]
    public float bermPush = 7f;
    /// <summary>Attrito della spalla: frazione di velocita' persa al secondo a penetrazione piena.</summary>
    [Tooltip("Attrito della spalla: frazione di velocita' persa al secondo a penetrazione piena.")]
    public float bermDrag = 0.25f;

    /// <summary>Frazione di velocita' persa al secondo strisciando sul bordo.</summary>
    [Tooltip("Frazione di velocita' persa al secondo strisciando sul bordo.")]
    public float wallDrag = 1.6f;
    /// <summary>BOTTA sul muro: frazione della componente LATERALE di velocita' (v * sin(angolo)) persa al primo contatto. 1 = il muro la annulla tutta; di striscio si perde poco, di muso una legnata.</summary>
    [Tooltip("BOTTA sul muro: frazione della componente LATERALE di velocita' (v * sin(angolo)) persa al primo contatto. 1 = il muro la annulla tutta; di striscio si perde poco, di muso una legnata.")]
    public float wallHitLoss = 1.2f;
    /// <summary>Danno scudo quando si prende in pieno la testata di un muro a fine varco.</summary>
    [Tooltip("Danno scudo quando si prende in pieno la testata di un muro a fine varco.")]
    public float wallCrashDamage = 0.18f;
    /// <summary>BOTTA sul muro che costa una carica dello scudo-arma: velocita' laterale d'impatto (m/s). Sotto (strisciate, tocchi di lato) lo scudo fa da pattino gratis.</summary>
    [Tooltip("BOTTA sul muro che costa una carica dello scudo-arma: velocita' laterale d'impatto (m/s). Sotto (strisciate, tocchi di lato) lo scudo fa da pattino gratis.")]
    public float wallShieldHit = 6f;
    /// <summary>Quanto in fretta il muro ti raddrizza (rad/s).</summary>
    [Tooltip("Quanto in fretta il muro ti raddrizza (rad/s).")]
    public float wallAlign = 2.5f;
    /// <summary>Inclinazione rollio a sterzo pieno.</summary>
    public float bankAngle = 32f;

    // -----------------------------------------------------------------
    // Scivolo di recupero: oltre il bordo APERTO la strada si inclina per una
    // certa larghezza; si puo' RIENTRARE sterzando, oltre il filo esterno si cade.
    // -----------------------------------------------------------------
    /// <summary>Oltre il bordo APERTO la strada scende a 45 gradi per questa larghezza: si puo' RIENTRARE sterzando. Si cade solo oltre il filo esterno — il varco avvisa, non giustizia.</summary>
    [Header("Scivolo di recupero ai varchi")]
    [Tooltip("Oltre il bordo APERTO la strada scende a 45 gradi per questa larghezza: si puo' RIENTRARE sterzando. Si cade solo oltre il filo esterno — il varco avvisa, non giustizia.")]
    public float edgeRampWidth = 3.5f;
    /// <summary>Risucchio verso il fondo dello scivolo (m/s a penetrazione piena): va contrastato sterzando.</summary>
    [Tooltip("Risucchio verso il fondo dello scivolo (m/s a penetrazione piena): va contrastato sterzando.")]
    public float edgeRampPull = 5f;
    /// <summary>Attrito dello scivolo (frazione di velocita' persa al secondo a penetrazione piena).</summary>
    [Tooltip("Attrito dello scivolo (frazione di velocita' persa al secondo a penetrazione piena).")]
    public float edgeRampDrag = 0.4f;

    /// <summary>
    /// Reaching zero or below triggers Die at the end of Update. Regeneration only runs while it is
    /// above zero, so a ship at zero cannot recover in the same frame.
    /// </summary>
    [Range(0f, 1f)] public float shield = 1f;
    /// <summary>Scudo perso al secondo strisciando a fondo a tutta velocita'.</summary>
    [Tooltip("Scudo perso al secondo strisciando a fondo a tutta velocita'.")]
    public float shieldDamage = 0.5f;
    /// <summary>Rigenerazione scudo al secondo.</summary>
    [Tooltip("Rigenerazione scudo al secondo.")]
    public float shieldRegen = 0.02f;

    // -----------------------------------------------------------------
    // Controllo esterno (macchina a stati del gioco)
    // -----------------------------------------------------------------

    [Header("Controllo esterno (macchina a stati del gioco)")]
    [Tooltip("Se falso, gas e sterzo sono ignorati (titolo/countdown).")]
    public bool inputEnabled = true;

    /// <summary>Se falso, dopo la morte resta in attesa di Respawn() esterno.</summary>
    [Tooltip("Se falso, dopo la morte resta in attesa di Respawn() esterno.")]
    public bool autoRespawn = true;

    /// <summary>
    /// respawnDelay loads the death timer in Die. Update calls Respawn when it runs out, but only
    /// if autoRespawn is true.
    /// </summary>
    [Header("Morte e respawn")]
    public float respawnDelay = 2.5f;
    [Tooltip("Secondi di invulnerabilita' (con lampeggio) dopo il respawn.")]
    public float respawnGrace = 2f;

    /// <summary>Moltiplicatore temporaneo della velocita' massima.</summary>
    [Header("Boost")]
    [Tooltip("Moltiplicatore temporaneo della velocita' massima.")]
    public float boostMultiplier = 1.35f;
    /// <summary>
    /// ApplyBoost applies half the vehicle boost bonus to the duration. For example, _vBoost 1.4
    /// turns 2.5 s into 2.5·1.2 = 3 s.
    /// </summary>
    public float boostDuration = 2.5f;
    [Tooltip("Spinta immediata (m/s) alla raccolta.")]
    public float boostKick = 8f;

    /// <summary>Moltiplicatore del punteggio per catena di boost: 1°, 2°, 3°... consecutivo.</summary>
    [Tooltip("Moltiplicatori del punteggio per catena di boost: 1o, 2o, 3o... consecutivo.")]
    public float[] chainMultipliers = { 1.25f, 1.5f, 2f, 2.5f, 3f };

    /// <summary>
    /// The strip factor rises toward stripMultiplier at 1.5 per second and falls back at 0.12 per
    /// second. From 1.22 it takes about 1.8 s to return to 1.
    /// </summary>
    [Header("Strisce di velocita'")]
    [Tooltip("Moltiplicatore della velocita' massima sulla striscia (sale in fretta, poi scende piano).")]
    public float stripMultiplier = 1.22f;
    [Tooltip("Spinta (m/s al secondo) finche' si e' sulla striscia.")]
    public float stripAccel = 55f;

    // -----------------------------------------------------------------
    // Assetto (trim del muso)
    // -----------------------------------------------------------------
    [Header("Assetto (trim del muso, stick Y)")]
    [Tooltip("Frazione di velocita' massima RISERVATA all'assetto a muso giu': a trim neutro il tetto e' (1 - riserva).")]
    public float trimSpeedReserve = 0.06f;
    /// <summary>Ulteriore taglio di velocita' massima a muso su pieno.</summary>
    [Tooltip("Ulteriore taglio di velocita' massima a muso su pieno.")]
    public float trimGripBrake = 0.1f;
    /// <summary>Sterzo extra a muso su pieno (frazione di steerRate).</summary>
    [Tooltip("Sterzo extra a muso su pieno (frazione di steerRate).")]
    public float trimSteerGain = 0.25f;
    /// <summary>Inclinazione visiva del muso a trim pieno (gradi).</summary>
    [Tooltip("Inclinazione visiva del muso a trim pieno (gradi).")]
    public float trimPitchDeg = 8f;
    /// <summary>Spinta verticale in volo (m/s^2 a trim pieno): muso giu' picchia, muso su plana.</summary>
    [Tooltip("Spinta verticale in volo (m/s^2 a trim pieno): muso giu' picchia, muso su plana.")]
    public float trimAirGravity = 10f;
    /// <summary>Quanto il muso giu' alza la soglia di decollo (e il muso su la abbassa).</summary>
    [Tooltip("Quanto il muso giu' alza la soglia di decollo (e il muso su la abbassa).")]
    public float trimTakeoffBias = 0.5f;

    // -----------------------------------------------------------------
    // Salto e banking
    // -----------------------------------------------------------------
    [Header("Salto e banking")]
    [Tooltip("Gravita' del volo nel Leap of Faith: NON toccarla, la geometria della pista d'atterraggio e' tarata su questa.")]
    public float gravity = 12f;
    /// <summary>
    /// Takeoff happens when vertical curvature times v² is below −crestGravity·(1 +
    /// trimTakeoffBias·trim). In flight this value grows with v² above crestRefSpeed.
    /// </summary>
    [Tooltip("Gravita' dei voli da cresta normali: piu' alta = salti corti e bassi (e serve una cresta piu' decisa per decollare).")]
    public float crestGravity = 26f;
    /// <summary>Sopra questa velocita' la gravita' da cresta scala con v^2: altezza e gittata dei voli restano quelle che avresti a questa velocita' — mai piu' 'sparati via' alzando la velocita' generale.</summary>
    [Tooltip("Sopra questa velocita' la gravita' da cresta scala con v^2: altezza e gittata dei voli restano quelle che avresti a questa velocita' — mai piu' 'sparati via' alzando la velocita' generale.")]
    public float crestRefSpeed = 65f;
    /// <summary>Efficacia dello sterzo in volo (0..1).</summary>
    [Tooltip("Efficacia dello sterzo in volo (0..1).")]
    public float airSteerFactor = 0.35f;
    /// <summary>Quanto la nave segue da sola la curva della pista mentre e' in volo: 0 = fisica pura (deriva feroce, decolli in curva letali), 1 = binario. Toglie le morti ingiuste post-decollo.</summary>
    [Range(0f, 1f)]
    [Tooltip("Quanto la nave segue da sola la curva della pista mentre e' in volo: 0 = fisica pura (deriva feroce, decolli in curva letali), 1 = binario. Toglie le morti ingiuste post-decollo.")]
    public float airFollow = 0.8f;
    /// <summary>Moltiplicatore punteggio mentre si e' in volo da cresta (Leap escluso): premia chi osa il takeoff. Si cumula con la catena boost.</summary>
    [Tooltip("Moltiplicatore punteggio mentre si e' in volo da cresta (Leap escluso): premia chi osa il takeoff. Si cumula con la catena boost.")]
    public float takeoffScoreMult = 1.25f;
    /// <summary>Scivolamento laterale verso il lato basso della carreggiata inclinata (m/s a 90 gradi).</summary>
    [Tooltip("Scivolamento laterale verso il lato basso della carreggiata inclinata (m/s a 90 gradi).")]
    public float bankSlide = 2.5f;
    /// <summary>Impatto verticale (m/s) sotto cui l'atterraggio e' pulito.</summary>
    [Tooltip("Impatto verticale (m/s) sotto cui l'atterraggio e' pulito.")]
    public float softLanding = 6f;
    /// <summary>Danno scudo per ogni m/s d'impatto oltre la soglia.</summary>
    [Tooltip("Danno scudo per ogni m/s d'impatto oltre la soglia.")]
    public float landingDamage = 0.015f;
    /// <summary>TETTO del danno per singolo atterraggio (la gravita' da cresta scala in v^2: senza tetto un volo veloce costava mezzo scudo).</summary>
    [Tooltip("TETTO del danno per singolo atterraggio (la gravita' da cresta scala in v^2: senza tetto un volo veloce costava mezzo scudo).")]
    public float landingMaxDamage = 0.12f;
    /// <summary>Sopra la soglia il danno cresce con radice (compressione): i tonfi medi costano poco, solo i disastri arrivano al tetto.</summary>
    [Tooltip("Sopra la soglia il danno cresce con radice (compressione): i tonfi medi costano poco, solo i disastri arrivano al tetto.")]
    public float landingSoftKnee = 12f;

    // -----------------------------------------------------------------
    // Hard bank (curvoni sopraelevati con pareti)
    // -----------------------------------------------------------------
    [Header("Hard bank (curvoni sopraelevati)")]
    [Tooltip("Deriva verso il bordo BASSO della parete a inviluppo pieno (m/s): la gravita' del curvone.")]
    public float hardBankGravity = 3.5f;
    /// <summary>
    /// The hard-bank drift is gravity·|sin roll| − push·Speed01². At a 90-degree roll it vanishes
    /// at Speed01 = sqrt(3.5/15) ≈ 0.48. Slower ships slide down, faster ones climb.
    /// </summary>
    [Tooltip("Deriva verso il bordo ALTO a velocita' massima (m/s): l'equilibrio esiste solo frenati (~sqrt(gravita'/spinta) della velocita' massima).")]
    public float hardBankPush = 15f;
    /// <summary>Perdita di sterzo sulla parete (liscia): il muso alzato la compensa.</summary>
    [Range(0f, 1f)]
    [Tooltip("Perdita di sterzo sulla parete (liscia): il muso alzato la compensa.")]
    public float hardBankSteerLoss = 0.45f;

    // -----------------------------------------------------------------
    // Caduta nel vuoto
    // -----------------------------------------------------------------
    [Header("Caduta nel vuoto")]
    [Tooltip("Durata della caduta prima dell'esplosione.")]
    public float fallTime = 1f;
    /// <summary>
    /// Downward acceleration during a fall. Horizontal fall speed is also damped by 0.8 per second
    /// in Update.
    /// </summary>
    public float fallGravity = 25f;
    [Tooltip("Rotazione (gradi/s) durante la caduta, verso il lato del varco.")]
    public float fallRollSpeed = 240f;

    /// <summary>
    /// Offset along the track's up vector. Berm lift and gap-ramp drop are added to or subtracted
    /// from it when posing.
    /// </summary>
    [Header("Assetto")]
    public float hoverHeight = 0.4f;

    // -----------------------------------------------------------------
    // Vantaggi del veicolo: moltiplicatori sulle costanti di fisica. 1 = nave standard.
    // -----------------------------------------------------------------
    float _vTop = 1f, _vAccel = 1f, _vBrake = 1f, _vSteer = 1f, _vGrip = 1f, _vShield = 1f, _vBoost = 1f;

    /// <summary>
    /// Recomputes the vehicle multipliers: Vehicles factors for the player's vehicle, or index −1
    /// when neutral, times PilotProfile factors when a profile is active. Braking comes only from
    /// the profile and boost only from Vehicles. It also resets the simulated pilot's line, lapse
    /// and first lapse check (after 6 s).
    /// </summary>
    public void ApplyVehicleProfile(bool neutral = false)
    {
        bool pilot = PilotProfile.Active;
        int vehicle = neutral ? -1 : Vehicles.Player;
        _vTop = Vehicles.TopMul(vehicle) * (pilot ? PilotProfile.VTopSpeed : 1f);
        _vAccel = Vehicles.AccelMul(vehicle) * (pilot ? PilotProfile.VAccel : 1f);
        _vBrake = pilot ? PilotProfile.VBrake : 1f;
        _vSteer = Vehicles.SteerMul(vehicle) * (pilot ? PilotProfile.VSteer : 1f);
        _vGrip = Vehicles.GripMul(vehicle) * (pilot ? PilotProfile.VGrip : 1f);
        _vShield = Vehicles.ShieldMul(vehicle) * (pilot ? PilotProfile.VShield : 1f);
        _vBoost = Vehicles.BoostMul(vehicle);
        _pilTargetLat = 0f;
        _pilLapse = 0f;
        _pilLapseCd = 6f;
        _pilLineOff = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * (1f - PilotProfile.Linea) * 2.6f;
    }

    /// <summary>
    /// Set by a SongPilot hop so the flight uses the leap gravity the hop velocity was solved for.
    /// Cleared on landing.
    /// </summary>
    bool _songHop;

    private float _stripT;   // >0: sulla striscia di velocita'
    /// <summary>
    /// Smoothed multipliers that feed MaxSpeedNow. Both ease back to 1 rather than snapping.
    /// </summary>
    private float _stripFactor = 1f, _boostFactor = 1f;
    /// <summary>
    /// While positive, Update reports Grind01 at 0.65 before the edge logic can raise it.
    /// </summary>
    private float _rivalGrindT;
    public bool RivalGrind => _rivalGrindT > 0f;
    /// <summary>Da dove arriva l'ultimo impatto subito (lato -1/+1 dal centro pista)</summary>
    public float RivalSide { get; private set; } = 1f;

    /// <summary>
    /// True only while RivalImpact invokes OnHardLanding, so listeners can tell a rival hit from
    /// other impacts.
    /// </summary>
    public bool ImpactFromRival { get; private set; }

    /// <summary>
    /// No speed loss and no absorb check. The shield floor of at least 0.03 means a warp gate never
    /// kills by itself.
    /// </summary>
    public void HitWarpGate(float damage)
    {
        if (IsDead || _falling) return;
        Grind01 = 1f;
        OnHardLanding?.Invoke(16f);
        if (!DamageImmune) shield = Mathf.Max(Mathf.Max(0.03f, ShieldFloor), shield - damage / _vShield);
    }

    /// <summary>
    /// With a charge, only 15% of speed is lost. Without one the ship keeps 55%, shakes at 18 and
    /// takes shield damage.
    /// </summary>
    public void HitObstacle(float damage)
    {
        if (IsDead || _falling) return;
        if (AbsorbHit()) { _speed *= 0.85f; return; }
        _speed *= 0.55f;
        Grind01 = 1f;
        OnHardLanding?.Invoke(18f);
        if (!DamageImmune) shield = Mathf.Max(ShieldFloor, shield - damage / _vShield);
    }

    /// <summary>
    /// Meant to be called repeatedly during contact. It is never absorbed, a side of 0 keeps the
    /// previous side, and the 0.03 shield floor means scraping alone cannot destroy the ship.
    /// </summary>
    public void ScrapeRival(float damage, float speedLoss, float side = 0f)
    {
        if (IsDead || _falling) return;
        if (side != 0f) RivalSide = side;
        _speed = Mathf.Max(0f, _speed - speedLoss);
        _rivalGrindT = 0.12f;
        if (!DamageImmune) shield = Mathf.Max(0.03f, shield - damage / _vShield);
    }

    /// <summary>
    /// speedDelta can speed the ship up or slow it down, and the result is clamped at 0. An
    /// absorbed hit still shifts the ship by half the lateral amount.
    /// </summary>
    public void RivalImpact(float damage, float speedDelta, float lateralShift, float side)
    {
        if (IsDead || _falling) return;
        if (AbsorbHit()) { _lateral += lateralShift * 0.5f; return; }
        _speed = Mathf.Max(0f, _speed + speedDelta);
        _lateral += lateralShift;
        _relYaw = Mathf.Clamp(_relYaw - side * 0.04f, -MaxYawRad, MaxYawRad);
        RivalSide = side;
        _rivalGrindT = 0.25f;
        ImpactFromRival = true;
        // Shake strength is 10 plus the size of the speed change. For example, a −8 m/s hit sends
        // 18.
        OnHardLanding?.Invoke(10f + Mathf.Abs(speedDelta));
        ImpactFromRival = false;
        if (!DamageImmune) shield = Mathf.Max(Mathf.Max(0.03f, ShieldFloor), shield - damage / _vShield);
    }

    /// <summary>
    /// The chain advances only when a pickup lands while the previous boost is still running, and
    /// stops at the last entry. Otherwise it restarts at index 0. Example: three back-to-back
    /// pickups give multipliers 1.25, 1.5 and 2. The kick is limited to the boosted cap.
    /// </summary>
    public void ApplyBoost()
    {
        _boostChain = IsBoosting ? Mathf.Min(_boostChain + 1, chainMultipliers.Length - 1) : 0;
        // An empty multiplier array leaves the chain index unused and falls back to 1.
        CurrentScoreMult = chainMultipliers.Length != 0 ? chainMultipliers[_boostChain] : 1f;
        _boostTimer = boostDuration * (1f + (_vBoost - 1f) * 0.5f);
        _speed = Mathf.Min(_speed + boostKick, MaxSpeedNow * BoostMult);
        OnBoosted?.Invoke();
    }

    /// <summary>Caduta forzata dal lato indicato.</summary>
    public void ForceFall(int side) { if (IsDead || _falling) return; StartFall(side); }

    /// <summary>
    /// Clears the falling state so death is immediate. Debris flies forward at 20% of speed,
    /// clamped to 4..12 m/s; for example, 50 m/s gives 10.
    /// </summary>
    public void Kill() { if (IsDead) return; _falling = false; Die(transform.forward * Mathf.Clamp(_speed * 0.2f, 4f, 12f), DeathCause.Timeout); }
    /// <summary>
    /// Hitting the end face of a wall right after a gap. It straightens the ship fully. An absorbed
    /// hit keeps 70% of speed, otherwise 35%, plus shake and shield damage.
    /// </summary>
    void WallCrash()
    {
        if (AbsorbHit()) { _speed *= 0.7f; _relYaw = 0f; return; }
        _speed *= 0.35f;   // botta secca contro il muro
        _relYaw = 0f;
        Grind01 = 1f;
        OnHardLanding?.Invoke(20f);
        if (!DamageImmune) shield = Mathf.Max(ShieldFloor, shield - wallCrashDamage / _vShield);
    }

    Vector3 _fallVel;

    /// <summary>
    /// _trim is −1..1. _leapStripStart is stored at leap detection for the flown-distance event.
    /// _leapCoastT is the 2.5 s after a leap landing when speed above the cap is tolerated.
    /// _mindGapT is the post-mind-control gap guard.
    /// </summary>
    float _trim, _leapStripStart, _leapCoastT, _mindGapT, _invictusT, _mindT;

    /// <summary>Velocita' lungo la pista.</summary>
    float _speed;

    /// <summary>Spostamento perpendicolare alla pista, in metri. Si sterza agendo su questo.</summary>
    float _lateral;

    /// <summary>Disallineamento dalla direzione pista (radianti).</summary>
    float _relYaw;

    /// <summary>
    /// Smoothed at 8/s for visuals and banking. Die and Respawn zero it with _steerIn so no stale
    /// stick state carries over.
    /// </summary>
    float _steerSmooth;
    /// <summary>
    /// Manual stick state after the expo curve and rise/fall ramps. Under autopilot it copies the
    /// raw command, so switching to manual continues without a jump.
    /// </summary>
    float _steerIn;

    float _deathTimer;
    float _graceTimer;

    /// <summary>
    /// When set, Update runs only the ballistic fall until the fall timer kills the ship.
    /// </summary>
    bool _falling;

    float _fallTimer;
    int _fallSide;

    bool _airborne;
    /// <summary>
    /// Set once the ship is airborne over a leap zone with no floor. It selects leap gravity,
    /// scales trim effect by 0.7 and starts the coast timer on landing.
    /// </summary>
    bool _leapJump;

    /// <summary>Quota reale della nave in volo.</summary>
    float _worldY;
    /// <summary>
    /// World-space vertical speed while airborne. Update compares it with the track slope times
    /// speed to compute landing impact and pitch.
    /// </summary>
    float _vertVel;

    /// <summary>
    /// DistanceS of the previous frame. The wall logic checks whether that spot had an open edge to
    /// spot the end face of a gap.
    /// </summary>
    float _prevWallS;
    /// <summary>
    /// True after the first wall-contact frame, so the lateral impact is applied once per contact.
    /// It clears when the ship is back inside the wall line.
    /// </summary>
    bool _wallTouch;

    /// <summary>
    /// The 999 reset value makes the first wall frame after a reset count as narrowing, which skips
    /// the impact and scrape on that frame.
    /// </summary>
    private float _prevBermOuter = 999f;
    /// <summary>
    /// −99 keeps the first takeoff-window hop from being blocked by the 2-second spacing check.
    /// </summary>
    float _windowHopAt = -99f;
    private float _boostTimer;
    private int _boostChain;

    /// <summary>Penetrazione nella spalla del bordo, 0 = via.</summary>
    float _bermPen;
    /// <summary>
    /// Berm width at the current position, used to turn penetration into visual lift.
    /// </summary>
    float _bermWidthNow;
    /// <summary>Effetto visivo smorzato della spalla.</summary>
    float _bermLiftSm;
    float _bermTiltSm;
    /// <summary>Penetrazione nello scivolo dei varchi e suoi effetti visivi smorzati.</summary>
    float _edgePen, _edgeDropSm, _edgeTiltSm;

    /// <summary>
    /// Found lazily from WireShip by SetVisualsActive, so blinking and hiding work on that child
    /// rather than the whole object.
    /// </summary>
    private Transform _visuals;

    // Pilota simulato
    float _pilTargetLat;
    float _pilLapse;
    float _pilLapseSteer;
    float _pilLapseCd;
    float _pilLineOff;

    // Rilascio dal warp
    const float ReleaseBlendLen = 0.4f;
    /// <summary>
    /// Counts down from ReleaseBlendLen after ReleaseWarp. While positive, Update eases the
    /// rotation from the warp pose to the computed one.
    /// </summary>
    float _releaseBlendT;
    const float ExitCoastDecel = 28f;
    const float CurlEdgeAlign = 3f;
    Quaternion _releaseRot;
    /// <summary>
    /// A negative value means no coast. While set, speed above it is bled at ExitCoastDecel instead
    /// of being clipped by the cap.
    /// </summary>
    float _exitCoastTarget = -1f;

    /// <summary>
    /// Order matters: mode flags and timers first, then throttle and the cap, steering,
    /// integration, edge resolution, flight, and last the pose. Early returns for death, falling,
    /// warp and cinematic skip everything after them.
    /// </summary>
    void Update()
    {
        float dt = Time.deltaTime;
        // Recomputed every frame, so SongPilot control drops out at once on death, input lock,
        // victory lap or cinematic.
        SongPilot.Engaged = SongPilot.Armed && SongStage.Active && inputEnabled && !victoryLap && !cinematic && !IsDead;
        _rivalGrindT = Mathf.Max(0f, _rivalGrindT - dt);
        // Grind01 is reset here each frame and then raised by the edge and hit logic further down.
        Grind01 = _rivalGrindT > 0f ? 0.65f : 0f;
        TrackPath.UpdateHardBankWallAnim(DistanceS, dt);

        if (IsDead)
        {
            _deathTimer -= dt;
            // With autoRespawn off the ship stays dead until Respawn is called from outside.
            if (_deathTimer <= 0f && autoRespawn) Respawn();
            return;
        }

        if (_falling)
        {
            _fallTimer -= dt;
            _fallVel += Vector3.down * fallGravity * dt;
            // Horizontal speed is damped by about 0.8 per second. Max stops a large dt from
            // flipping the sign.
            float airDamp = Mathf.Max(0f, 1f - 0.8f * dt);
            _fallVel = new Vector3(_fallVel.x * airDamp, _fallVel.y, _fallVel.z * airDamp);
            transform.position += _fallVel * dt;
            transform.Rotate(0f, 0f, -_fallSide * fallRollSpeed * dt, Space.Self);
            if (_fallTimer <= 0f)
            {
                _falling = false;
                Die(_fallVel, DeathCause.Fell);
            }
            return;
        }

        if (_graceTimer > 0f)
        {
            _graceTimer -= dt;
            // floor(t·8) % 2 toggles every 0.125 s, a four-times-per-second blink, and forces the
            // visuals on once grace ends.
            SetVisualsActive(_graceTimer <= 0f || Mathf.FloorToInt(_graceTimer * 8f) % 2 == 0);
        }
        _invictusT = Mathf.Max(0f, _invictusT - dt);
        bool wasMind = _mindT > 0f;
        _mindT = Mathf.Max(0f, _mindT - dt);
        // Only the frame where mind control ends starts the gap grace, so it is not renewed while
        // the timer sits at zero.
        if (wasMind && _mindT <= 0f) _mindGapT = mindGapGrace;
        _mindGapT = Mathf.Max(0f, _mindGapT - dt);

        if (warp)
        {
            _airborne = false;
            _falling = false;
            _bermPen = 0f;
            TrackPath.Frame(DistanceS, out Vector3 warpPos, out Vector3 warpFwd, out Vector3 warpRight, out Vector3 warpUp);
            CameraForward = warpFwd;
            CameraUp = warpUp;
            return;
        }

        if (cinematic)
        {
            _airborne = false;
            _falling = false;
            // Cinematic speed eases toward 280 m/s at 80 m/s². Position follows the ship's own
            // nose, not the track.
            _speed = Mathf.MoveTowards(_speed, 280f, 80f * dt);
            Vector3 flat = new Vector3(transform.forward.x, 0f, transform.forward.z);
            Vector3 climb = flat.normalized + Vector3.up * 0.15f;
            Quaternion target = Quaternion.LookRotation(climb.normalized, Vector3.up);
            transform.rotation = Quaternion.Slerp(transform.rotation, target, 1f - Mathf.Exp(-1.5f * dt));
            transform.position += transform.forward * (_speed * dt);
            return;
        }

        // Gas e freno
        float throttle = inputEnabled ? GameInput.Throttle() : 0f;
        // Autopilot overrides the stick throttle. Only the turret pad brake and the simulated
        // pilot can replace it afterward.
        if (AutoPiloted) throttle = 1f;
        if (turretPilot && inputEnabled)
        {
            float padBrake = GameInput.PadBrake();
            if (padBrake > 0.05f) throttle = -padBrake;
        }
        if (PilotSim && !cinematic && !victoryLap && !warp) throttle = PilotThrottle(dt, throttle);

        // Speed before this frame's acceleration. The leap, coast and song caps use it so existing
        // excess speed is kept but not increased.
        float speedBefore = _speed;
        if (throttle > 0f) _speed += accel * _vAccel * throttle * (1f + draftBoost * 0.6f) * dt;
        else if (throttle < 0f) _speed += brake * _vBrake * throttle * dt;
        else _speed -= idleDrag * dt;
        // With input off (title or countdown) the ship is held still unless a special mode is
        // driving it.
        if (!inputEnabled && !cinematic && !victoryLap && !warp) _speed = 0f;

        // The braking indicator targets brake strength only above 4 m/s. It rises at 8 per second
        // and falls at 4.
        float brakeTarget = throttle < 0f && _speed > 4f ? -throttle : 0f;
        Brake01 = Mathf.MoveTowards(Brake01, brakeTarget, (brakeTarget > Brake01 ? 8f : 4f) * dt);

        _boostTimer = Mathf.Max(0f, _boostTimer - dt);
        // Eases at 0.8 per second. For example, from 1 to 1.35 takes about 0.44 s, and back down
        // again after the timer ends.
        _boostFactor = Mathf.MoveTowards(_boostFactor, IsBoosting ? BoostMult : 1f, 0.8f * dt);
        _stripT = Mathf.Max(0f, _stripT - dt);
        // Strips have no effect in cinematic, victory lap or under SongPilot, but the timer still
        // counts down.
        bool onStrip = _stripT > 0f && !cinematic && !victoryLap && !SongPilot.Engaged;
        _stripFactor = Mathf.MoveTowards(_stripFactor, onStrip ? stripMultiplier : 1f, (onStrip ? 1.5f : 0.12f) * dt);
        if (onStrip) _speed += stripAccel * dt;
        if (!IsBoosting) CurrentScoreMult = 1f;

        // Assetto
        float trimIn = inputEnabled && !AutoPiloted ? GameInput.Trim() : 0f;
        // The simulated pilot adds slow Perlin noise to trim in leaps, weaker for higher Salto
        // values.
        if (PilotSim && (TrackPath.InLeapZone(DistanceS) || _leapJump))
            trimIn = (Mathf.PerlinNoise(Time.time * 0.6f, 7.7f) * 2f - 1f) * (1f - PilotProfile.Salto);
        if (SongPilot.Engaged)
            trimIn = SongPilot.Trim(DistanceS, _speed, TrackPath.HorizontalCurvature(DistanceS), _airborne);
        // Trim slews at 4 per second, so a full swing from −1 to 1 takes half a second.
        _trim = Mathf.MoveTowards(_trim, trimIn, 4f * dt);
        float noseDown = Mathf.Max(0f, _trim);
        float noseUp = Mathf.Max(0f, -_trim);

        // Tetto di velocita'
        bool inLeap = TrackPath.InLeapZone(DistanceS);
        _leapCoastT = Mathf.Max(0f, _leapCoastT - dt);
        bool song = SongPilot.Engaged;
        // In leaps, post-leap coasting, cinematic, victory lap and song mode the cap is never
        // below the previous speed.
        float cap = inLeap || _leapJump || _leapCoastT > 0f || cinematic || victoryLap || song
            ? Mathf.Max(MaxSpeedNow, speedBefore) : MaxSpeedNow;
        // Example with the defaults: neutral trim gives a cap of 0.94, full nose down 1.0, full
        // nose up 1 − 0.06 − 0.1 = 0.84 of MaxSpeedNow.
        if (!inLeap && !cinematic && !song)
            cap *= 1f - trimSpeedReserve * (1f - noseDown) - trimGripBrake * noseUp;
        if (!cinematic && !victoryLap)
            cap *= 1f + draftBoost * 0.06f;
        // While coasting down after warp, speed drops at 28 m/s² toward the smaller of cap and
        // target, and the cap is lifted to match. Within 0.5 m/s the coast ends.
        if (_exitCoastTarget >= 0f)
        {
            float coastCap = Mathf.Min(cap, _exitCoastTarget);
            if (_speed > coastCap + 0.5f && !warp && !IsDead)
            {
                _speed = Mathf.MoveTowards(_speed, coastCap, ExitCoastDecel * dt);
                cap = Mathf.Max(cap, _speed);
            }
            else _exitCoastTarget = -1f;
        }
        _speed = Mathf.Clamp(_speed, 0f, cap);
        // These mode targets run after the clamp, so they can raise speed past the cap until the
        // next frame's cap is rebuilt from speedBefore.
        if (cinematic)
        {
            _speed = Mathf.MoveTowards(_speed, 280f, 80f * dt);
        }
        else if (victoryLap)
        {
            float overCap = Mathf.Max(0f, _speed - maxSpeedCap);
            // The ease rate grows with excess over the hard ceiling. For example, 100 m/s over
            // adds 55 to the 22 m/s² base.
            _speed = Mathf.MoveTowards(_speed, 200f, (22f + 0.55f * overCap) * dt);
        }
        else if (TrackPath.InLeapRun(DistanceS))
        {
            _speed = Mathf.MoveTowards(_speed, 160f, 50f * dt);
        }
        else if (!_airborne && (TrackPath.OnLandingStrip(DistanceS) || _leapCoastT > 0f) && _speed > MaxSpeedNow)
        {
            _speed = Mathf.MoveTowards(_speed, MaxSpeedNow, 70f * dt);
        }

        // Sterzo
        float steer = inputEnabled ? GameInput.Steer() : 0f;
        // Horizontal curvature times speed is the yaw rate the track itself turns at. Both the
        // autopilot and the yaw integration use it.
        float curv = TrackPath.HorizontalCurvature(DistanceS);
        if (AutoPiloted)
        {
            float targetLat = 0f;
            if (ObstacleRun.Active && ObstacleRun.Instance != null)
                targetLat = ObstacleRun.Instance.AutoDodgeLat(DistanceS, _lateral, _speed);
            float latGain = 0.12f;
            float yawLimit = 0.4f;
            if (PilotSim)
            {
                targetLat = PilotTargetLat(targetLat, dt);
                latGain = Mathf.Lerp(0.05f, 0.13f, PilotProfile.Precisione);
            }
            else if (SongPilot.Engaged)
            {
                targetLat = SongPilot.TargetLat(DistanceS, _lateral, _speed, targetLat);
                yawLimit = SongPilot.YawLimit;
            }
            // Wanted yaw is proportional to lateral error. Example: lateral 5 m, target 0, gain
            // 0.12 gives −0.6, clamped to −0.4 rad.
            float wantYaw = Mathf.Clamp((targetLat - _lateral) * latGain, -yawLimit, yawLimit);
            float steerRad = steerRate * _vSteer * Mathf.Deg2Rad;
            // Yaw error times 5 plus curvature feed-forward, as rad/s. Dividing by the full steer
            // rate turns it into a −1..1 stick value.
            float yawNeed = (wantYaw - _relYaw) * 5f + curv * _speed;
            steer = Mathf.Clamp(yawNeed / steerRad, -1f, 1f);
            if (PilotSim)
            {
                steer += (Mathf.PerlinNoise(Time.time * 1.7f, 0.37f) * 2f - 1f) * (1f - PilotProfile.Precisione) * 0.55f;
                steer = Mathf.Clamp(steer, -1f, 1f);
                // During a lapse the simulated pilot holds a random fixed stick and ignores the
                // computed line.
                if (_pilLapse > 0f) steer = _pilLapseSteer;
            }
            float brakeAt = 0.85f;
            float brakeGain = 1f;
            if (PilotSim)
            {
                float caution = PilotProfile.FrenataTempo * 0.6f + PilotProfile.Prudenza * 0.4f;
                brakeAt = Mathf.Lerp(1.2f, 0.8f, caution);
                brakeGain = Mathf.Lerp(0.35f, 1.1f, caution);
                if (_pilLapse > 0f) brakeGain = 0f;
            }
            // Excess is how far the needed steer goes past brakeAt as a fraction of full lock.
            // Braking scales up to full at 1/3 excess and never drops speed below 18 m/s.
            float excess = Mathf.Abs(yawNeed) / steerRad - brakeAt;
            if (excess > 0f)
                _speed = Mathf.Max(18f, _speed - brake * _vBrake * brakeGain * Mathf.Min(excess * 3f, 1f) * dt);
        }
        if (song && !inLeap && !_leapJump && _leapCoastT <= 0f)
            _speed = SongPilot.CommandSpeed(DistanceS, _speed, dt);

        bool manual = !AutoPiloted;
        if (manual)
        {
            // The expo keeps full lock at 1. For example, 0.5 with exponent 1.3 becomes about
            // 0.41. Values below 1 are treated as 1.
            float shaped = Mathf.Sign(steer) * Mathf.Pow(Mathf.Abs(steer), Mathf.Max(1f, steerExpo));
            // Rising means growing in the same direction. Zero input counts as same direction.
            bool rising = Mathf.Abs(shaped) > Mathf.Abs(_steerIn) && shaped * _steerIn >= 0f;
            _steerIn = Mathf.Lerp(_steerIn, shaped, 1f - Mathf.Exp(-(rising ? steerRise : steerFall) * dt));
            steer = _steerIn * Mathf.Lerp(1f, highSpeedSteer, Mathf.Clamp01(Speed01));
        }
        else
        {
            _steerIn = steer;
        }

        if (_jamT > 0f)
        {
            _jamT = Mathf.Max(0f, _jamT - dt);
            // Jam noise is added after shaping and then clamped, so it still works at full lock.
            steer = Mathf.Clamp(steer + Mathf.Sin(Time.time * 23f) * 0.55f + Mathf.Sin(Time.time * 9.7f) * 0.3f, -1f, 1f);
            _speed = Mathf.Max(0f, _speed - 9f * dt);
        }
        _steerSmooth = Mathf.Lerp(_steerSmooth, steer, 1f - Mathf.Exp(-8f * dt));

        // In flight, steering authority drops to airSteerFactor, and the track curve is partly
        // followed automatically through (1 − airFollow).
        float steerEff = _airborne ? steer * airSteerFactor : steer;
        float curvEff = _airborne ? curv * (1f - airFollow) : curv;
        float hardBank = TrackPath.HardBank01(DistanceS);
        // Nose up adds up to trimSteerGain of extra rate. Hard-bank walls remove up to
        // hardBankSteerLoss.
        float yawRate = steerRate * _vSteer * (1f + trimSteerGain * noseUp) * (1f - hardBankSteerLoss * hardBank);
        // Subtracting curvature times speed means a ship holding its heading slips out of line
        // with a curving track.
        _relYaw += (steerEff * yawRate * Mathf.Deg2Rad - curvEff * _speed) * dt;
        if (manual && !_airborne)
        {
            // Centring applies only on the ground in manual mode and fades in as the stick falls
            // under 0.15. At 0 it is full; at 0.075 it is half.
            float released = Mathf.Clamp01(1f - Mathf.Abs(steer) / 0.15f);
            _relYaw *= Mathf.Exp(-yawCentering * released * dt);
        }
        float maxYaw = MaxYawRad;
        _relYaw = Mathf.Clamp(_relYaw, -maxYaw, maxYaw);

        // Avanzamento
        DistanceS += _speed * Mathf.Cos(_relYaw) * dt;
        // Once 2500 m past the origin, the origin moves forward 2000 m and the ship moves back
        // 2000 m in z, keeping world coordinates small. DistanceS stays unchanged.
        if (DistanceS - TrackPath.OriginS > 2500f)
        {
            TrackPath.ShiftOrigin(2000f);
            transform.position -= new Vector3(0f, 0f, 2000f);
        }
        _lateral += _speed * Mathf.Sin(_relYaw) * dt;
        // The external push is in m/s and is added after the yaw-driven lateral motion.
        _lateral += ExternalLateralPush * dt;
        // Penetrations are rebuilt each frame by the edge branches. Branches that do not set them
        // leave them at zero.
        _bermPen = 0f;
        _edgePen = 0f;

        // Bordi, spalla, varchi
        if (!_airborne && !cinematic)
        {
            float roll = TrackPath.Roll(DistanceS);
            // The slide toward the low side scales with sin(roll) and is divided by vehicle grip.
            _lateral += Mathf.Sin(roll) * bankSlide * dt / _vGrip;
            // Hard-bank drift is skipped for the scripted autopilots but kept for the simulated
            // pilot.
            if (hardBank > 0f && (!AutoPiloted || PilotSim))
            {
                float downhill = Mathf.Sign(roll);
                float drift = hardBankGravity * Mathf.Abs(Mathf.Sin(roll)) - hardBankPush * Speed01 * Speed01;
                _lateral += downhill * drift * hardBank * dt / _vGrip;
            }
            float halfWidth = TrackPath.HalfWidth(DistanceS);
            float inner = halfWidth - edgeMargin;
            int side = _lateral >= 0f ? 1 : -1;
            // In the first 50 m of a wormhole curl the lateral offset is hard-clamped inside the
            // margin, with no walls, berm or gaps. Yaw pointing into the edge is straightened.
            if (TrackPath.WormholeCurl01(DistanceS) > 0f && DistanceS < TrackPath.WormholeStartS + 50f)
            {
                _lateral = Mathf.Clamp(_lateral, -inner, inner);
                if (Mathf.Abs(_lateral) >= inner - 0.01f && _relYaw * _lateral > 0f)
                    _relYaw = Mathf.MoveTowards(_relYaw, 0f, CurlEdgeAlign * dt);
                _wallTouch = false;
                _bermPen = 0f;
                _edgePen = 0f;
                _prevBermOuter = 999f;
            }
            else if (TrackPath.EdgeOpen(DistanceS, side))
            {
                _wallTouch = false;
                // Open edges act as hard clamps while GapShield holds, so the ship cannot fall
                // through a gap under autopilot or just after mind control.
                if (GapShield)
                {
                    _lateral = Mathf.Clamp(_lateral, -inner, inner);
                }
                else if (hardBank > 0f)
                {
                    // On a hard bank an open edge keeps only the berm as a catch: inside it pushes
                    // back, and beyond its outer line the ship falls.
                    float bankBerm = bermWidth * TrackPath.BermScale(DistanceS);
                    float bankOuter = inner + bankBerm;
                    float bankAbs = Mathf.Abs(_lateral);
                    if (bankAbs > bankOuter) { StartFall(side); return; }
                    if (bankAbs > inner && bankBerm > 0.01f)
                    {
                        // Penetration is 0 at the inner edge and 1 at the outer line. For example,
                        // half-way into a 2.2 m berm gives 0.5.
                        float pen = (bankAbs - inner) / bankBerm;
                        _bermPen = side * pen;
                        _bermWidthNow = bankBerm;
                        _lateral -= side * bermPush * pen * dt;
                        _speed *= Mathf.Max(0f, 1f - bermDrag * pen * dt);
                        Grind01 = pen * 0.22f;
                    }
                }
                else
                {
                    // On the open ramp the pull is outward, the opposite of the berm. Example:
                    // half width 6 and ramp 3.5 means lateral 7.75 gives penetration 0.5 and 2.5
                    // m/s pull; beyond 9.5 the ship falls.
                    float rampAbs = Mathf.Abs(_lateral);
                    if (rampAbs > halfWidth + edgeRampWidth) { StartFall(side); return; }
                    if (rampAbs > halfWidth)
                    {
                        float pen = (rampAbs - halfWidth) / edgeRampWidth;
                        _edgePen = side * pen;
                        _lateral += side * edgeRampPull * pen * dt;
                        _speed *= Mathf.Max(0f, 1f - edgeRampDrag * pen * dt);
                        Grind01 = Mathf.Max(Grind01, pen * 0.18f);
                    }
                }
            }
            else if (TrackPath.WormholeCurl01(DistanceS) > 0f)
            {
                // Outside the curl's first 50 m, edges are pulled back at up to 14 m/s instead of
                // clamped.
                _lateral = Mathf.MoveTowards(_lateral, Mathf.Clamp(_lateral, -inner, inner), 14f * dt);
                _bermPen = 0f;
                _prevBermOuter = 999f;
            }
            else
            {
                float wallBerm = bermWidth * TrackPath.BermScale(DistanceS);
                float wallAt = inner + wallBerm;
                float wallAbs = Mathf.Abs(_lateral);
                if (wallAbs > wallAt)
                {
                    // The previous frame's position had an open edge on this side and the ship is
                    // more than 0.2 m past the wall line, so it hit the wall's end face.
                    if (TrackPath.EdgeOpen(_prevWallS, side) && wallAbs > wallAt + 0.2f) WallCrash();
                    // The wall line moved inward since last frame because the track narrowed. That
                    // is treated as no impact and no scrape.
                    bool narrowing = wallAt < _prevBermOuter - 0.01f;
                    bool intoWall = Mathf.Sign(_relYaw) == Mathf.Sign(_lateral) && _relYaw != 0f;
                    if (!_wallTouch && !narrowing)
                    {
                        // Only the sideways part of speed counts. Example: 50 m/s at 0.2 rad gives
                        // about 9.9 m/s, above the 6 m/s charge threshold. Speed drops by 11.9 to
                        // about 38 and the shake is about 21.
                        float hitSpeed = _speed * Mathf.Abs(Mathf.Sin(_relYaw));
                        if (hitSpeed > 1.5f)
                        {
                            if (hitSpeed > wallShieldHit && !DamageImmune && !SongPilot.Engaged) AbsorbHit();
                            _speed = Mathf.Max(0f, _speed - hitSpeed * wallHitLoss);
                            Grind01 = 1f;
                            OnHardLanding?.Invoke(6f + hitSpeed * 1.5f);
                        }
                    }
                    _wallTouch = true;
                    // The ship sits on the wall line. It is marked at full berm for the visual
                    // tilt and lift.
                    _lateral = Mathf.Clamp(_lateral, -wallAt, wallAt);
                    _bermPen = side;
                    _bermWidthNow = wallBerm;
                    if (intoWall && !narrowing)
                    {
                        float scrape = Mathf.Abs(Mathf.Sin(_relYaw));
                        Grind01 = scrape;
                        // The scrape loss per second is wallDrag·10·|sin yaw|. For example, sin
                        // 0.1 loses 1.6 of speed fraction per second.
                        _speed *= Mathf.Max(0f, 1f - wallDrag * scrape * dt * 10f);
                        _relYaw = Mathf.MoveTowards(_relYaw, 0f, wallAlign * dt);
                        // Scrape damage is 30% at rest rising to 100% at top speed. It is skipped
                        // while any weapon charge remains.
                        if (!DamageImmune && WeaponShield <= 0)
                            shield = Mathf.Max(ShieldFloor, shield - shieldDamage * scrape * (0.3f + 0.7f * Speed01) * dt / _vShield);
                    }
                }
                else if (wallAbs > inner && wallBerm > 0.01f)
                {
                    float pen = (wallAbs - inner) / wallBerm;
                    // A berm narrower than bermWidth gives a scale below 1, which raises drag and
                    // grind for the same penetration. For example, scale 0.5 doubles both.
                    float bermScale = wallBerm / Mathf.Max(bermWidth, 0.01f);
                    _bermPen = side * pen;
                    _bermWidthNow = wallBerm;
                    _lateral -= side * bermPush * pen * dt;
                    _speed *= Mathf.Max(0f, 1f - bermDrag * pen * dt / bermScale);
                    // Only a nose pointing outward is straightened, at half the wall rate.
                    if (Mathf.Sign(_relYaw) == side)
                        _relYaw = Mathf.MoveTowards(_relYaw, 0f, wallAlign * 0.5f * dt);
                    Grind01 = pen * 0.22f / bermScale;
                }
                if (wallAbs <= wallAt) _wallTouch = false;
                // Stored for next frame's narrowing check.
                _prevBermOuter = wallAt;
            }
        }
        else if (!cinematic)
        {
            // In the air there is no berm push or ramp pull. Walls are plain clamps with the same
            // end-face crash, and open edges kill only past the ramp's outer line.
            float airHalf = TrackPath.HalfWidth(DistanceS);
            int airSide = _lateral >= 0f ? 1 : -1;
            if (TrackPath.WormholeCurl01(DistanceS) > 0f && DistanceS < TrackPath.WormholeStartS + 50f)
            {
                float airInner = airHalf - edgeMargin;
                _lateral = Mathf.Clamp(_lateral, -airInner, airInner);
            }
            else if (!TrackPath.EdgeOpen(DistanceS, airSide))
            {
                float airWall = airHalf - edgeMargin + bermWidth * TrackPath.BermScale(DistanceS);
                if (Mathf.Abs(_lateral) > airWall)
                {
                    if (TrackPath.EdgeOpen(_prevWallS, airSide) && Mathf.Abs(_lateral) > airWall + 0.2f) WallCrash();
                    _lateral = Mathf.Clamp(_lateral, -airWall, airWall);
                }
            }
            else if (Mathf.Abs(_lateral) > airHalf + edgeRampWidth)
            {
                // GapShield snaps the ship back inside the margin instead of letting it fall.
                if (GapShield)
                {
                    _lateral = Mathf.Clamp(_lateral, -(airHalf - edgeMargin), airHalf - edgeMargin);
                }
                else
                {
                    StartFall(airSide);
                    return;
                }
            }
        }
        // Updated after the edge checks, so the wall branch above compared against the previous
        // frame.
        _prevWallS = DistanceS;

        float curl = TrackPath.WormholeCurl01(DistanceS);
        if (curl > 0f)
        {
            // Curl strength pulls lateral offset to centre at up to 4 m/s and yaw to zero at up to
            // 0.8 rad/s.
            _lateral = Mathf.MoveTowards(_lateral, 0f, curl * 4f * dt);
            _relYaw = Mathf.MoveTowards(_relYaw, 0f, curl * 0.8f * dt);
            // Above a curl strength of 0.3 any flight is cancelled and the ship is placed back on
            // the track surface.
            if (_airborne && curl > 0.3f)
            {
                _airborne = false;
                _vertVel = 0f;
            }
        }

        // Regeneration stops at zero, so shield 0 reaches the death check below.
        if (shield > 0f) shield = Mathf.Min(1f, shield + shieldRegen * dt);
        // Example: 50 m/s with chain 1.5 while in crest flight with 1.25 scores 93.75 points per
        // second.
        Score += _speed * dt * CurrentScoreMult * (TakeoffMultActive ? takeoffScoreMult : 1f);

        TrackPath.Frame(DistanceS, out Vector3 center, out Vector3 fwd, out Vector3 right, out Vector3 up);
        Vector3 ground = center + right * _lateral;

        // Volo e atterraggio
        if (cinematic)
        {
            _airborne = false;
        }
        else if (!_airborne)
        {
            // Running off the floor starts flight with vertical speed set by the leap launch slope
            // times speed.
            if (!TrackPath.HasFloor(DistanceS))
            {
                _airborne = true;
                _vertVel = TrackPath.LeapLaunchSlope * _speed;
                _worldY = ground.y;
            }
            else
            {
                // Vertical speed solves rise = v·t − ½·g·t² for the hop duration. For example,
                // rise 0, g 12 and t 1 give 6 m/s. The duration is floored at 0.1 s.
                if (SongPilot.Engaged && SongPilot.ConsumeHop(out float hopTime, out float hopS))
                {
                    float rise = TrackPath.Center(hopS).y - ground.y;
                    _airborne = true;
                    _songHop = true;
                    _vertVel = (rise + 0.5f * gravity * hopTime * hopTime) / Mathf.Max(hopTime, 0.1f);
                    _worldY = ground.y;
                }
                else if (!TrackPath.InLeapRun(DistanceS)
                    && (!AutoPiloted
                        || (PilotSim && PilotProfile.Spericolatezza > 0.45f)
                        || (SongPilot.TakeoffWindow && Mathf.Abs(SongClock.Time - _windowHopAt) > 2f))
                    && _speed > 1f && _leapCoastT <= 0f && TrackPath.WormholeCurl01(DistanceS) <= 0f
                    && TrackPath.VerticalCurvature(DistanceS) * _speed * _speed < -crestGravity * (1f + trimTakeoffBias * _trim))
                {
                    // Crest takeoff: the curvature term is the downward acceleration needed to
                    // follow the road. Example: −0.01 at 70 m/s gives −49, below −26·1.5 = −39 at
                    // full nose down, so the ship lifts off.
                    _airborne = true;
                    // Starting vertical speed matches the road's slope, so takeoff is smooth.
                    _vertVel = TrackPath.SlopeY(DistanceS) * _speed;
                    _worldY = ground.y;
                    // Stores the song time so window takeoffs are spaced at least 2 s apart.
                    if (SongPilot.TakeoffWindow) _windowHopAt = SongClock.Time;
                }
            }
        }
        else
        {
            // A leap is recognised only once airborne over a leap zone without floor and with a
            // strip found. The strip start is kept for OnLeapLanded.
            if (!_leapJump && TrackPath.InLeapZone(DistanceS) && !TrackPath.HasFloor(DistanceS)
                && TrackPath.LeapStripAt(DistanceS, out float stripStart))
            {
                _leapJump = true;
                _leapStripStart = stripStart;
            }
            // Above crestRefSpeed crest gravity grows with v². For example, 80 m/s with reference
            // 65 gives about 1.51 × 26 ≈ 39.4.
            float airGravity = _leapJump || _songHop
                ? gravity
                : crestGravity * Mathf.Max(1f, _speed * _speed / (crestRefSpeed * crestRefSpeed));
            _vertVel -= airGravity * dt;
            // Nose down adds downward acceleration and nose up subtracts it. In leaps the effect
            // is 70%.
            _vertVel -= trimAirGravity * _trim * dt * (_leapJump ? 0.7f : 1f);
            _worldY += _vertVel * dt;
            bool hasFloor = TrackPath.HasFloor(DistanceS);
            if (hasFloor && _worldY <= ground.y)
            {
                _airborne = false;
                _songHop = false;
                // Landing past the ramp's outer line over an open edge is a fall, unless GapShield
                // clamps the ship back in.
                if (Mathf.Abs(_lateral) > TrackPath.HalfWidth(DistanceS) + edgeRampWidth
                    && TrackPath.EdgeOpen(DistanceS, _lateral >= 0f ? 1 : -1))
                {
                    if (GapShield)
                    {
                        _lateral = Mathf.Clamp(_lateral, -(TrackPath.HalfWidth(DistanceS) - edgeMargin), TrackPath.HalfWidth(DistanceS) - edgeMargin);
                    }
                    else
                    {
                        StartFall(_lateral >= 0f ? 1 : -1);
                        return;
                    }
                }
                if (_leapJump)
                {
                    _leapJump = false;
                    // The coast window lets the ship keep leap speed above the cap while it is
                    // eased back down.
                    _leapCoastT = 2.5f;
                    OnLeapLanded?.Invoke(DistanceS - _leapStripStart);
                }
                // Impact is the road's vertical speed minus the ship's. For example, flat road and
                // −15 m/s falling gives 15, above the 6 soft limit.
                float impact = TrackPath.SlopeY(DistanceS) * _speed - _vertVel;
                if (impact > softLanding)
                {
                    OnHardLanding?.Invoke(impact);
                    if (!DamageImmune && !TrackPath.OnLandingStrip(DistanceS))
                    {
                        // A landing never brings the shield below min(shield, 0.03), so landings
                        // alone cannot destroy the ship.
                        float shieldMin = Mathf.Min(shield, 0.03f);
                        float overSoft = impact - softLanding;
                        // Example: impact 30 gives 24 over the soft limit, compressed to 12 +
                        // sqrt(12·12) = 24, times 0.015 = 0.36, capped at 0.12. Impact 10 gives 4
                        // and costs 0.06.
                        float compressed = overSoft <= landingSoftKnee
                            ? overSoft
                            : landingSoftKnee + Mathf.Sqrt((overSoft - landingSoftKnee) * landingSoftKnee);
                        float landDamage = Mathf.Min(compressed * landingDamage, landingMaxDamage) / _vShield;
                        shield = Mathf.Max(shieldMin, shield - landDamage);
                    }
                }
            }
            else if (!hasFloor && _worldY < ground.y - 12f)
            {
                // With no floor, flight ends in a fall once the ship is 12 m below the track
                // surface.
                StartFall(_lateral >= 0f ? 1 : -1);
                return;
            }
        }

        // Posa visiva
        float height = _airborne ? _worldY - ground.y : 0f;
        // Visual lift and tilt ease toward penetration-based targets. Berm lift rises at 10 m/s,
        // tilt at 240 degrees per second.
        _bermLiftSm = Mathf.MoveTowards(_bermLiftSm, Mathf.Abs(_bermPen) * _bermWidthNow, 10f * dt);
        _bermTiltSm = Mathf.MoveTowards(_bermTiltSm, _bermPen * 42f, 240f * dt);
        _edgeDropSm = Mathf.MoveTowards(_edgeDropSm, Mathf.Abs(_edgePen) * edgeRampWidth, 12f * dt);
        _edgeTiltSm = Mathf.MoveTowards(_edgeTiltSm, _edgePen * 45f, 260f * dt);
        // Height is added in world up, while hover, berm lift and ramp drop follow the track's up
        // vector.
        transform.position = ground + Vector3.up * height + up * (hoverHeight + _bermLiftSm - _edgeDropSm);

        // Banking grows with speed: 35% at rest, full at top speed. Berm and ramp tilts are added
        // on top.
        float bankDeg = -_steerSmooth * bankAngle * (0.35f + 0.65f * Speed01) + _bermTiltSm - _edgeTiltSm;
        // In the air, pitch follows the vertical speed gap, clamped to 0..18 degrees. Trim adds a
        // fixed pitch.
        float pitchDeg = (_airborne ? Mathf.Clamp((TrackPath.SlopeY(DistanceS) * _speed - _vertVel) * 1.2f, 0f, 18f) : 0f)
            + trimPitchDeg * _trim;
        Quaternion frame = Quaternion.LookRotation(fwd, up);
        CameraForward = frame * Quaternion.Euler(0f, _relYaw * Mathf.Rad2Deg, 0f) * Vector3.forward;
        CameraUp = frame * Vector3.up;
        transform.rotation = frame * Quaternion.Euler(pitchDeg, _relYaw * Mathf.Rad2Deg, bankDeg);

        // Inside a wormhole curl the pose computed in flat track space is remapped and twisted
        // around the forward axis.
        if (TrackPath.WormholeCurl01(DistanceS) > 0f)
        {
            Vector3 flatPos = transform.position;
            transform.position = TrackPath.WormholeWarpPoint(DistanceS, flatPos, center, fwd, right, up);
            float twist = TrackPath.WormholeWarpAngle(DistanceS, _lateral);
            transform.rotation = Quaternion.AngleAxis(-twist * Mathf.Rad2Deg, fwd) * transform.rotation;
        }

        if (_releaseBlendT > 0f)
        {
            _releaseBlendT -= dt;
            float blend = Mathf.Clamp01(1f - _releaseBlendT / ReleaseBlendLen);
            // Smoothstep easing. Half-way through the 0.4 s blend the weight is 0.5.
            blend = blend * blend * (3f - 2f * blend);
            transform.rotation = Quaternion.Slerp(_releaseRot, transform.rotation, blend);
        }

        // Runs last, so any shield loss this frame from hits, scrapes or landings ends in death.
        if (shield <= 0f) Die(transform.forward * Mathf.Max(_speed, 8f), DeathCause.Destroyed);
    }

    /// <summary>Gas del pilota simulato, con cali di attenzione occasionali.</summary>
    float PilotThrottle(float dt, float thr)
    {
        _pilLapse = Mathf.Max(0f, _pilLapse - dt);
        _pilLapseCd -= dt;
        if (_pilLapseCd <= 0f)
        {
            // The next lapse check comes after 3.5 to 26 s depending on Costanza, times a random
            // 0.6..1.4. The chance of a lapse is (1 − Costanza)·0.9.
            _pilLapseCd = Mathf.Lerp(3.5f, 26f, PilotProfile.Costanza) * (0.6f + UnityEngine.Random.value * 0.8f);
            if (UnityEngine.Random.value < (1f - PilotProfile.Costanza) * 0.9f)
            {
                _pilLapse = 0.35f + UnityEngine.Random.value * (1f - PilotProfile.Costanza) * 1.3f;
                _pilLapseSteer = UnityEngine.Random.Range(-1f, 1f);
            }
        }
        // During a lapse the simulated pilot stays on full throttle.
        if (_pilLapse > 0f) return 1f;

        // Target speed as a fraction of MaxSpeedNow, from 0.55 for timid profiles to 1.02 for
        // aggressive ones.
        float speedFrac = Mathf.Lerp(0.55f, 1.02f, PilotProfile.Aggressivita);
        float lookAhead = Mathf.Lerp(25f, 150f, PilotProfile.FrenataTempo * 0.65f + PilotProfile.Prudenza * 0.35f);
        // A hard bank now or at the look-ahead point caps the fraction at 0.5..0.72 depending on
        // Spericolatezza.
        if (TrackPath.HardBank01(DistanceS + lookAhead) > 0.15f || TrackPath.HardBank01(DistanceS) > 0.15f)
            speedFrac = Mathf.Min(speedFrac, Mathf.Lerp(0.5f, 0.72f, PilotProfile.Spericolatezza));
        float targetSpeed = MaxSpeedNow * speedFrac;
        // The dead band from 1 m/s below to 3 m/s above the target avoids switching between gas
        // and brake every frame.
        if (_speed < targetSpeed - 1f) return 1f;
        if (_speed > targetSpeed + 3f) return -0.6f;
        return 0f;
    }

    /// <summary>Linea laterale del pilota simulato: schivate, monete, varchi in arrivo.</summary>
    float PilotTargetLat(float dodge, float dt)
    {
        // Without an obstacle run the base target is the pilot's random preferred line.
        float want = ObstacleRun.Active ? dodge : _pilLineOff;
        if (!ObstacleRun.Active && PilotProfile.Avidita > 0.15f
            && TrackPath.CoinRowInCell(Mathf.FloorToInt((DistanceS + 40f) / 420f), out float rowS, out float rowLat, out int _)
            && rowS > DistanceS && rowS < DistanceS + 220f)
        {
            // The coin row's lateral value is scaled by the half width there. Avidita blends
            // toward it, and 1 goes fully for the coins.
            float coinLat = rowLat * TrackPath.HalfWidth(rowS);
            want = Mathf.Lerp(want, coinLat, PilotProfile.Avidita);
        }
        // The look-ahead grows with speed. For example, 40 m/s checks 44 m ahead.
        float ahead = 30f + _speed * 0.35f;
        float aheadHalf = TrackPath.HalfWidth(DistanceS + ahead);
        int side = _pilTargetLat >= 0f ? 1 : -1;
        // When an open edge lies ahead on the side of the current target and the ship is off
        // centre, the target flips to the other side.
        if (TrackPath.EdgeOpen(DistanceS + ahead, side) && Mathf.Abs(_lateral) > aheadHalf * 0.25f)
            want = -side * Mathf.Lerp(1.2f, aheadHalf * 0.5f, PilotProfile.Prudenza);
        // Reaction rate ranges from 1.1 to 10 per second and is applied exponentially, like the
        // steering ramps.
        float reaction = Mathf.Lerp(1.1f, 10f, PilotProfile.Riflessi);
        _pilTargetLat = Mathf.Lerp(_pilTargetLat, want, 1f - Mathf.Exp(-reaction * dt));
        // Cautious profiles stay 3.2 m inside the edge, daring ones 1.1 m.
        float limit = TrackPath.HalfWidth(DistanceS) - Mathf.Lerp(3.2f, 1.1f, PilotProfile.Spericolatezza);
        _pilTargetLat = Mathf.Clamp(_pilTargetLat, -limit, Mathf.Max(limit, 0.5f));
        return _pilTargetLat;
    }

    /// <summary>
    /// Sets the falling state and the initial fall velocity from the current heading. Speed is 65%
    /// of track speed, clamped 6..80 m/s. Any climb or sink from flight is added, so the ship keeps
    /// its momentum into the fall.
    /// </summary>
    void StartFall(int side)
    {
        _falling = true;
        _leapJump = false;
        _fallSide = side;
        _fallTimer = fallTime;
        TrackPath.Frame(DistanceS, out Vector3 pos, out Vector3 fwd, out Vector3 right, out Vector3 up);
        Vector3 heading = fwd * Mathf.Cos(_relYaw) + right * Mathf.Sin(_relYaw);
        _fallVel = heading * Mathf.Clamp(_speed * 0.65f, 6f, 80f);
        if (_airborne)
        {
            _fallVel += Vector3.up * _vertVel;
            _airborne = false;
        }
    }

    /// <summary>
    /// Reuses or adds the explosion component and chooses debris edges from the ship's own vehicle,
    /// or the racing model if none. It then marks the ship dead, loads the respawn timer and clears
    /// motion and steering state.
    /// </summary>
    void Die(Vector3 debrisVelocity, DeathCause cause)
    {
        LastDeathCause = cause;
        ShipExplosion explosion = GetComponent<ShipExplosion>();
        if (explosion == null) explosion = gameObject.AddComponent<ShipExplosion>();
        WireShip wire = GetComponent<WireShip>();
        explosion.edges = Vehicles.Edges(wire != null && wire.Vehicle >= 0 ? wire.Vehicle : Vehicles.Racing);
        explosion.Explode(debrisVelocity);
        OnExploded?.Invoke();
        IsDead = true;
        _jamT = 0f;
        _deathTimer = respawnDelay;
        _speed = 0f;
        _relYaw = 0f;
        _steerSmooth = 0f;
        _steerIn = 0f;
        SetVisualsActive(false);
    }

    /// <summary>
    /// Restores shield and clears motion, modes, timers and visual offsets. It shifts the track
    /// origin back to zero so DistanceS 0 lines up with it, resets score and starts the grace
    /// blink.
    /// </summary>
    public void Respawn()
    {
        IsDead = false;
        shield = 1f;
        _speed = 0f;
        _steerSmooth = 0f;
        _steerIn = 0f;
        _lateral = 0f;
        _relYaw = 0f;
        _airborne = false;
        _falling = false;
        victoryLap = false;
        warp = false;
        _releaseBlendT = 0f;
        _exitCoastTarget = -1f;
        _boostTimer = 0f;
        _boostFactor = 1f;
        _invictusT = 0f;
        _mindT = 0f;
        _mindGapT = 0f;
        WeaponShield = 0;
        _jamT = 0f;
        _bermLiftSm = 0f;
        _bermTiltSm = 0f;
        _edgePen = 0f;
        _edgeDropSm = 0f;
        _edgeTiltSm = 0f;
        _prevBermOuter = 999f;
        _wallTouch = false;
        _leapJump = false;
        _leapCoastT = 0f;
        _songHop = false;
        _trim = 0f;
        CurrentScoreMult = 1f;
        _stripT = 0f;
        _stripFactor = 1f;
        ExternalLateralPush = 0f;
        _graceTimer = respawnGrace;
        visualAlpha = 1f;
        if (TrackPath.OriginS != 0f) TrackPath.ShiftOrigin(-TrackPath.OriginS);
        Score = 0f;
        DistanceS = 0f;
        SetVisualsActive(true);
        OnRespawned?.Invoke();
    }

    /// <summary>Sviluppo: riporta la nave ferma al metro indicato.</summary>
    public void DebugPlaceAt(float s)
    {
        // The origin becomes the multiple of 2000 at or below s − 500. For example, s 5200 gives
        // 4000, leaving the ship 1200 m past the origin and within the 2500 m shift limit.
        float origin = Mathf.Floor(Mathf.Max(0f, s - 500f) / 2000f) * 2000f;
        if (!Mathf.Approximately(origin, TrackPath.OriginS))
            TrackPath.ShiftOrigin(origin - TrackPath.OriginS);

        DistanceS = s;
        _speed = 0f;
        _lateral = 0f;
        _relYaw = 0f;
        _steerSmooth = 0f;
        _steerIn = 0f;

        _airborne = false;
        _vertVel = 0f;

        _trim = 0f;
        _bermPen = 0f;
        _edgePen = 0f;
        _bermLiftSm = 0f;
        _bermTiltSm = 0f;
        _edgeDropSm = 0f;
        _edgeTiltSm = 0f;
        _wallTouch = false;
        _rivalGrindT = 0f;
        Grind01 = 0f;
        _songHop = false;
        _leapJump = false;
        _leapCoastT = 0f;
        // Matching the previous position to s stops the next frame from reading a gap end and
        // triggering a wall crash.
        _prevWallS = s;
        _prevBermOuter = 999f;

        TrackPath.Frame(s, out Vector3 pos, out Vector3 fwd, out Vector3 right, out Vector3 up);
        transform.position = pos + up * hoverHeight;
        transform.rotation = Quaternion.LookRotation(fwd, up);
    }

    public void DebugSetSpeed(float v)
    {
        // Negative values become zero. The cap in the next Update can still lower the result.
        _speed = Mathf.Max(0f, v);
    }

    /// <summary>
    /// Moves along the track without the cos(yaw) factor and without adding score.
    /// </summary>
    public void WarpAdvance(float ds)
    {
        DistanceS += ds;
    }

    /// <summary>
    /// Restores physics after warp at the given lateral offset and speed. It clears flight, berm
    /// and steering state. It places the ship on the wormhole-warped surface and keeps its current
    /// rotation as the start of a 0.4 s blend. A coastTarget of zero or more makes Update bleed
    /// extra speed down to it.
    /// </summary>
    public void ReleaseWarp(float lateral, float speed, float coastTarget = -1f)
    {
        warp = false;
        _exitCoastTarget = coastTarget;
        _lateral = lateral;
        _speed = speed;
        _relYaw = 0f;
        _steerSmooth = 0f;
        _steerIn = 0f;
        _airborne = false;
        _falling = false;
        _vertVel = 0f;
        _bermPen = 0f;
        _bermLiftSm = 0f;
        _bermTiltSm = 0f;
        _prevWallS = DistanceS;
        _prevBermOuter = 999f;
        TrackPath.Frame(DistanceS, out Vector3 pos, out Vector3 fwd, out Vector3 right, out Vector3 up);
        Vector3 flatPos = pos + right * _lateral + up * hoverHeight;
        _worldY = flatPos.y;
        transform.position = TrackPath.WormholeWarpPoint(DistanceS, flatPos, pos, fwd, right, up);
        // Only the position has changed by this point, so this is still the rotation from the
        // warp.
        _releaseRot = transform.rotation;
        _releaseBlendT = ReleaseBlendLen;
    }

    /// <summary>
    /// Hiding clears the grace timer, so the blink in Update cannot switch the visuals back on.
    /// </summary>
    public void HideForMenu(bool hide)
    {
        if (hide) _graceTimer = 0f;
        HiddenForMenu = hide;
        SetVisualsActive(!hide);
    }

    /// <summary>
    /// Looks for the visuals lazily and tries again on each call while none is found. Without a
    /// WireShip beam root the call does nothing.
    /// </summary>
    void SetVisualsActive(bool on)
    {
        if (_visuals == null)
        {
            WireShip wire = GetComponent<WireShip>();
            if (wire != null && wire.BeamsRoot != null) _visuals = wire.BeamsRoot.transform;
        }
        if (_visuals != null && _visuals.gameObject.activeSelf != on)
            _visuals.gameObject.SetActive(on);
    }

    /// <summary>
    /// Destroyed means the shield ran out, Fell means the fall timer expired, and Timeout comes
    /// from Kill. None is the default before any death.
    /// </summary>
    public enum DeathCause
    {
        None = 0,
        Destroyed = 1,
        Fell = 2,
        Timeout = 3,
    }
}
