using UnityEngine;

/// Il sistema elogia le belle corse: guida pulita significa niente scudo perso, tonfi duri o
/// strisciate, e velocita' vera (Leap escluso: li' si va quasi sempre piano). Ogni traguardo
/// detta una frase via RobotVoice e mostra un'insegna grande one-shot; uno scontro fa
/// ripartire il conto.
public class PraiseAnnouncer : MonoBehaviour
{
    [Tooltip("Le frasi, in ordine di gloria crescente.")]
    public string[] phrases = { "EXQUISITE", "SUPREME", "GLORIOUS", "MAGNIFICENT", "RADIANT", "FLAWLESS", "LEGENDARY" };
    [Header("Regole")]
    [Tooltip("Secondi di guida pulita per la prima frase.")]
    public float firstAt = 5f;
    [Tooltip("Secondi aggiuntivi per ogni frase successiva.")]
    public float stepEvery = 6f;
    [Range(0f, 1f), Tooltip("Frazione della velocita' massima sotto cui il contatore non sale.")]
    public float speedGate = 0.72f;
    [Tooltip("Moltiplicatore del contatore mentre si e' in volo (Leap escluso).")]
    public float airRate = 2.5f;
    [Tooltip("Atterraggi con impatto oltre il doppio della soglia morbida azzerano (i tonfi lievi sono perdonati).")]
    public float slamFactor = 2f;
    [Header("Aspetto")]
    public float showTime = 2.2f;
    public Color tint = new Color(1f, 0.85f, 0.4f);

    public ShipController ship;
    public Material beamMaterial;
    public Camera vectorCamera;
    BeamMesh _beams;
    float _clean;
    int _tier;
    int _showTier = -1;
    float _showT;
    float _prevShield = 1f;

    void Start()
    {
        _beams = BeamMesh.Create("PraiseBeams", vectorCamera.transform, beamMaterial);
        _beams.gameObject.layer = ship.gameObject.layer;
        _beams.Tint = tint;
        if (sfx == null) sfx = ship.GetComponent<SfxSound>();
        ship.OnRespawned += ResetRun;
        ship.OnHardLanding += HandleLanding;
        ship.OnExploded += HandleDeath;
    }

    void OnDestroy()
    {
        if (ship != null)
        {
            ship.OnRespawned -= ResetRun;
            ship.OnHardLanding -= HandleLanding;
            ship.OnExploded -= HandleDeath;
        }
    }

    /// Esplosione: l'insegna sparisce e il conto riparte.
    void HandleDeath()
    {
        _showTier = -1;
        ResetStreak();
    }

    /// Nuova corsa: conto e grado ripartono da zero.
    void ResetRun()
    {
        _clean = 0f;
        _tier = 0;
        _showTier = -1;
        _prevShield = 1f;
    }

    void HandleLanding(float impact)
    {
        // Atterraggio duro su pista allineata: previsto, non conta come scontro.
        if (impact > ship.softLanding * slamFactor && !TrackPath.OnLandingStrip(ship.DistanceS))
        {
            ResetStreak();
        }
    }

    void ResetStreak()
    {
        _clean = 0f;
        _tier = 0;
    }

    void Update()
    {
        // While paused for these states _prevShield is not updated, so shield lost during a fall
        // or cinematic is seen as a hit on the first active frame.
        if (ship == null || !ship.inputEnabled || ship.IsDead || ship.IsFalling || ship.cinematic) return;
        float shield = ship.Shield01;
        // A shield drop under 0.002 counts as noise, so tiny float jitter does not break the
        // streak; grinding above 0.3 counts as a hit too.
        bool hurt = shield < _prevShield - 0.002f || ship.Grind01 > 0.3f;
        // Stored before the early return so a hit is only counted once, on the frame the shield
        // actually falls.
        _prevShield = shield;
        if (hurt)
        {
            ResetStreak();
            return;
        }
        // Runs after the hurt check, so damage still resets the streak here; only the counter is
        // frozen.
        if (TrackPath.InLeapZone(ship.DistanceS) || ship.warp || ship.turretPilot || ship.IsMindControl)
            return; // la magia non conta ma non ferma il conto
        if (ship.Speed01 >= speedGate)
            _clean += Time.deltaTime * (ship.IsAirborne ? airRate : 1f);
        else
            _clean = Mathf.Max(0f, _clean - Time.deltaTime * 0.5f); // non si premia la guida a passo d'uomo
        // Threshold for the next phrase grows linearly: with firstAt 5 and stepEvery 6, phrases
        // fire at 5, 11, 17 ... seconds of clean driving; once every phrase is used, no more fire
        // until the streak resets.
        if (_tier < phrases.Length && _clean >= firstAt + _tier * stepEvery)
        {
            _showTier = _tier;
            RobotVoice.Say(phrases[Mathf.Clamp(_tier, 0, phrases.Length - 1)], true);
            _showT = 0f;
            _tier++;
            // Passes the tier just announced (before the increment), matching the phrase shown.
            if (sfx != null) sfx.PlayPraise(_showTier);
        }
    }

    void LateUpdate()
    {
        // Cleared every frame and refilled only while a sign is live, so nothing lingers after it
        // ends.
        _beams.Clear();
        // Hides the sign at once when a cinematic starts or input is taken away, instead of
        // letting it run out.
        if (ship != null && (ship.cinematic || !ship.inputEnabled)) _showTier = -1;
        if (_showTier >= 0 && vectorCamera != null)
        {
            _showT += Time.deltaTime;
            if (_showT >= showTime)
            {
                _showTier = -1;
            }
            else if (!ChaseCamera.CinematicNow)
            {
                // Height of the view at distance 2, where the text is drawn; the text height and
                // spacing scale with it so the sign keeps the same screen size across
                // field-of-view changes.
                float halfH = 2f * Mathf.Tan(vectorCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                string s = phrases[Mathf.Clamp(_showTier, 0, phrases.Length - 1)];
                float h = halfH * 0.052f, st = h * 0.45f;
                // Full brightness until the last 0.45 seconds of showTime, then a linear fade to
                // zero.
                float fade = Mathf.Clamp01((showTime - _showT) / 0.45f);
                VectorFont.DrawAnimated(_beams, s, -VectorFont.Measure(s, h, st) * 0.5f,
                    halfH * 0.66f, 2f, h, halfH * 0.085f, st, fade, _showT, 0.045f, 0.03f);
            }
        }
        _beams.Apply();
    }
    public SfxSound sfx;
}
