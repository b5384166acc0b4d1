using UnityEngine;

/// <summary>
/// Scintille fisiche da attrito, disegnate come trattini colorati su una mesh di linee (BeamMesh)
/// posta all'origine del mondo: le scintille vivono in coordinate mondo e restano dove sono nate.
///
/// Due fonti:
///  • STRISCIO SUL MURO — mentre ship.Grind01 e' alto: il fianco della nave contro la parete,
///    scintille dal lato del contatto, all'indietro e verso l'esterno.
///  • BOTTA A TERRA — all'evento ShipController.OnHardLanding: ventaglio verso l'alto, tanto piu'
///    ricco quanto piu' e' forte l'impatto (con un minimo garantito).
///
/// Lo spostamento d'origine di TrackPath viene compensato, cosi' le scintille non saltano.
/// </summary>
public class ImpactSparks : MonoBehaviour
{
    public ShipController ship;
    public Material beamMaterial;

    [Header("Scrape sul muro")]
    [Tooltip("Scintille al secondo a grind e velocita' pieni.")]
    public float scrapeRate = 260f;
    [Tooltip("Grind01 e' quasi sempre basso (sin del relYaw, ~0.1-0.3): questo e' il valore che gia' conta come 'grind pieno'.")]
    public float grindFull = 0.25f;
    public float scrapeSpeedMin = 8f;
    public float scrapeSpeedMax = 22f;
    [Tooltip("Offset laterale del punto di contatto (mezza nave).")]
    public float sideOffset = 0.55f;

    [Header("Botta a terra")]
    [Tooltip("Scintille alla botta piu' forte (impatto ~12 m/s: gli atterraggi veri).")]
    public int landingMax = 70;
    [Tooltip("Minimo di scintille quando l'evento scatta: la botta si deve vedere sempre.")]
    public int landingMin = 18;
    public float landingSpeed = 14f;
    [Tooltip("Offset verso il suolo del punto d'emissione.")]
    public float groundOffset = 0.25f;

    [Header("Vita e aspetto")]
    public float sparkLifeMin = 0.12f;
    public float sparkLifeMax = 0.35f;
    public float gravity = 14f;
    [Tooltip("Lunghezza del trattino (m): corto — sono schegge, non streamer.")]
    public float dashLength = 0.16f;
    [Tooltip("Sovraluminosita' dei trattini (>1 = sovraesposti, da fosforo caldo).")]
    public float glow = 1.5f;
    [Tooltip("Colore BASE delle scintille: vicino al contatto tende al bianco, in periferia si spegne verso una versione scura di questo.")]
    public Color sparkColor = new Color(1f, 0.72f, 0.18f); // oro caldo
    [Tooltip("Velocita' del flicker di colore (cambi al secondo).")]
    public float flickerHz = 36f;

    const int MaxSparks = 400;
    readonly Spark[] _sparks = new Spark[MaxSparks];
    int _alive;
    float _emitAcc;

    BeamMesh _beams;
    bool _dirty;

    struct Spark
    {
        public Vector3 pos;      // posizione nel mondo
        public Vector3 vel;      // velocita' nel mondo
        public float life, maxLife;
        public float seed;       // fase del flicker, diversa per scintilla
    }

    void Start()
    {
        _beams = BeamMesh.Create("ImpactSparks", transform, beamMaterial);
        // Mesh all'origine del mondo: i segmenti sono gia' in coordinate mondo
        _beams.transform.SetParent(null);
        _beams.transform.position = Vector3.zero;
        _beams.transform.rotation = Quaternion.identity;
        _beams.transform.localScale = Vector3.one;
        _beams.Tint = Color.white;
        if (ship != null)
        {
            ship.OnHardLanding += HandleLanding;
            ship.OnRespawned += HandleRespawn;
        }
    }

    void OnDestroy()
    {
        if (ship != null)
        {
            ship.OnHardLanding -= HandleLanding;
            ship.OnRespawned -= HandleRespawn;
        }
        if (_beams != null) Object.Destroy(_beams.gameObject);
    }

    // Le scintille vivono nello SPAZIO-MONDO (world): lo shift di TrackPath le sposta di -dz per restare
    // al posto di quando sono nate.
    void OnEnable() { TrackPath.OnOriginShift += HandleOriginShift; }
    void OnDisable() { TrackPath.OnOriginShift -= HandleOriginShift; }
    void HandleOriginShift(float dz)
    {
        Vector3 world = new Vector3(0f, 0f, dz);
        // Living sparks move with the origin shift, so they stay at the spot where they were born.
        for (int i = 0; i < _alive; i++) _sparks[i].pos -= world;
    }

    void HandleRespawn()
    {
        // Respawning discards every live spark and the pending emission. The mesh is then cleared
        // in LateUpdate.
        _alive = 0;
        _emitAcc = 0f;
        _dirty = true;
    }

    // --- Botta a terra: ventaglio verso l'alto ---
    void HandleLanding(float impact)
    {
        if (ship == null || ship.IsDead) return;
        Transform t = ship.transform;
        Vector3 contact = t.position - t.up * groundOffset;
        // Adding part of the ship's forward speed keeps the burst from being left behind
        // immediately by a fast ship.
        Vector3 carry = t.forward * (ship.Speed * 0.35f);   // parte della velocita' della nave
        // The count scales with impact up to 12, floored at landingMin. For example, impact 6
        // gives ceil(70 × 0.5) = 35, impact 20 clamps to 70, and impact 1 gives ceil(5.8) = 6,
        // which is raised to 18.
        int total = Mathf.Max(landingMin,
            Mathf.CeilToInt(landingMax * Mathf.Clamp01(impact / 12f)));
        for (int i = 0; i < total; i++)
        {
            // Direzione casuale sopra il suolo, allargata di lato
            Vector3 dir = (t.right * Random.Range(-1f, 1f) +
                           t.up * Random.Range(0.15f, 0.7f) +
                           t.forward * Random.Range(-0.2f, 0.4f)).normalized;
            Emit(contact + t.right * Random.Range(-0.4f, 0.4f),
                 dir * (landingSpeed * Random.Range(0.5f, 1.3f)) + carry);
        }
    }

    void Update()
    {
        if (ship == null || ship.IsDead) return;
        // This normalizes Grind01 against grindFull. For example, Grind01 0.125 gives energy 0.5,
        // and anything at or above 0.25 gives 1. The Max keeps a zero grindFull from causing a
        // division by zero.
        float energy = Mathf.Clamp01(ship.Grind01 / Mathf.Max(grindFull, 0.01f));
        // The fractional remainder is dropped when scraping stops, so the next contact doesn't
        // start with a leftover spark.
        if (energy <= 0.01f) { _emitAcc = 0f; return; }

        // Lato del contatto: contro il rivale vale il segno di RivalSide, altrimenti il segno
        // dello spostamento laterale della nave.
        float side = ship.RivalGrind
            ? Mathf.Sign(ship.RivalSide)
            : (ship.Lateral >= 0f ? 1f : -1f);

        // The accumulator carries fractional sparks across frames. At full grind and speed, 260
        // per second at 60 fps gives about 4.3 sparks a frame. At Speed01 0 the rate is still 35
        // percent.
        _emitAcc += scrapeRate * energy * Mathf.Lerp(0.35f, 1f, ship.Speed01) * Time.deltaTime;
        Transform t = ship.transform;
        Vector3 contact = t.position + t.right * (side * sideOffset);
        // All'indietro, un po' verso l'esterno del muro e con qualche increspatura su/giu'
        Vector3 backOut = -t.forward;
        // Emission stops at the cap, and any spark not emitted stays in the accumulator.
        while (_emitAcc >= 1f && _alive < MaxSparks)
        {
            _emitAcc -= 1f;
            Vector3 dir = (backOut * Random.Range(0.7f, 1f) +
                           t.right * (-side * Random.Range(0.05f, 0.4f)) +
                           t.up * Random.Range(-0.1f, 0.5f)).normalized;
            Emit(contact + Random.insideUnitSphere * 0.15f,
                 dir * Random.Range(scrapeSpeedMin, scrapeSpeedMax) + t.forward * (ship.Speed * 0.25f));
        }
    }

    void Emit(Vector3 pos, Vector3 vel)
    {
        if (_alive >= MaxSparks) return;
        float life = Random.Range(sparkLifeMin, sparkLifeMax);
        // The seed spreads the flicker phase, so sparks born together don't blink in step.
        _sparks[_alive++] = new Spark
        { pos = pos, vel = vel, life = life, maxLife = life, seed = Random.value * 977f };
    }

    void LateUpdate()
    {
        if (_alive == 0)
        {
            // Stato vuoto: la mesh va svuotata una volta sola, poi resta ferma
            if (_dirty) { _beams.Clear(); _beams.Apply(); _dirty = false; }
            return;
        }
        float dt = Time.deltaTime;
        Color hot = Color.Lerp(sparkColor, Color.white, 0.7f);  // caldo: contatto
        Color cool = sparkColor * 0.45f;                        // freddo: periferia
        int frame = (int)(Time.time * flickerHz);

        _beams.Clear();
        for (int i = _alive - 1; i >= 0; i--)
        {
            _sparks[i].life -= dt;
            if (_sparks[i].life <= 0f)
            {
                // Iterating backwards makes this safe: the spark moved from the end sits at an
                // index already visited this frame, so it is neither skipped nor advanced twice.
                _sparks[i] = _sparks[--_alive];   // swap-remove dal fondo
                continue;
            }
            _sparks[i].vel.y -= gravity * dt;
            _sparks[i].pos += _sparks[i].vel * dt;

            float frac = _sparks[i].life / _sparks[i].maxLife;
            // Flicker: hash deterministico di fase+seme, cambia flickerHz volte al secondo,
            // indipendente per ogni scintilla.
            float h = Mathf.Sin((_sparks[i].seed + frame) * 12.9898f) * 43758.547f;
            h -= Mathf.Floor(h);
            // Caldo appena nata, freddo verso la fine; il flicker oscilla fra i due
            Color c = Color.Lerp(cool, hot, Mathf.Clamp01(frac * (0.5f + 0.9f * h)));
            // Alpha: cala con la vita residua, modulata dal flicker
            c.a = Mathf.Clamp01((0.3f + 0.7f * frac) * (0.55f + 0.75f * h)) * glow;
            // Trattino allineato alla velocita', piu' corto verso la fine
            Vector3 trail = _sparks[i].vel.sqrMagnitude > 0.0001f ? _sparks[i].vel.normalized : Vector3.up;
            _beams.AddSegment(_sparks[i].pos, _sparks[i].pos - trail * (dashLength * (0.4f + 0.6f * frac)), c);
        }
        _beams.Apply();
        _dirty = true;
    }
}
