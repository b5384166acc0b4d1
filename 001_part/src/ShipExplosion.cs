using UnityEngine;

/// <summary>
/// Esplosione della nave wireframe. La nave viene disintegrata in una PIOGGIA di corti
/// segmenti di fascio (uno per spigolo, letti dalla griglia montata: nessuna geometria
/// extra, niente texture) che eredita l'inerzia della nave e rallenta col tempo. Insieme
/// ai detriti: un LAMPO (raggi radiali), TRE ONDE D'URTO ad anello che si espandono e
/// SCINTILLE volatili, con scoppi secondari che partono dai detriti.
///
/// Disegno PROCEDURALE tramite un BeamMesh proprio (vedi Beams), svuotato e riapplicato
/// una volta per frame.
/// </summary>
public class ShipExplosion : MonoBehaviour
{
    /// <summary>Materiale del fascio (se vuoto si prende quello del WireShip).</summary>
    public Material beamMaterial;

    /// <summary>Colore di fondo dei detriti: bianco = quello del fascio del prefab.</summary>
    [Tooltip("Tinta dei detriti (bianco = quella del fascio; i rivali usano il loro colore).")]
    public Color tint = Color.white;

    /// <summary>Mesh proprietaria dei segmenti di questa istanza.</summary>
    public BeamMesh Beams => _beams;

    /// <summary>
    /// Debris count is fixed by the edge list: one piece per pair of points, so an odd trailing
    /// point is ignored.
    /// </summary>
    [Header("Detriti (gli spigoli della nave)")]
    public float debrisLife = 2.2f;
    public float burstSpeedMin = 4f, burstSpeedMax = 10f;
    public float spinMin = 180f, spinMax = 540f;
    [Tooltip("Quanta velocita' della nave ereditano i detriti (1 = tutta: si disintegra in avanti).")]
    public float inheritVel = 0.9f;

    [Header("Scintille")]
    public int sparkCount = 60;
    public float sparkSpeed = 22f;
    public float sparkLife = 0.9f;

    [Header("Lampo e onde d'urto")]
    public float flashLife = 0.2f;
    public int flashRays = 18;
    public float ringRadius = 9f, ringLife = 0.6f;

    [Tooltip("Scoppi secondari dai detriti (secondi dall'esplosione).")]
    public float[] secondaryAt = { 0.14f, 0.32f };

    /// <summary>Posizioni locali degli spigoli che, all'esplosione, diventano detriti (a
    /// coppie: un segmento per coppia). Se null si usano quelli di WireShip.Edges.</summary>
    [System.NonSerialized] public Vector3[] edges;

    static readonly Color Hot = new Color(1.7f, 1.5f, 1.1f, 1f);

    struct Debris { public Vector3 center, vel, half, axis; public float spin, life, maxLife; }
    struct Spark { public Vector3 pos, vel; public float life, maxLife; }

    Debris[] _debris;
    Spark[] _sparks;
    int _debrisCount, _sparkAlive;

    /// <summary>
    /// Starts far past ringLife so that a ship which never exploded skips the flash and rings in
    /// LateUpdate.
    /// </summary>
    float _t = 99f;
    Vector3 _origin, _vel;
    int _secondary;
    readonly Vector3[] _ringU = new Vector3[3], _ringV = new Vector3[3], _rays = new Vector3[32];

    BeamMesh _beams;
    bool _dirty;

    void Start() { EnsureInit(); }

    void EnsureInit()
    {
        var src = edges ?? WireShip.Edges;
        int max = src.Length / 2;
        if (_debris == null || _debris.Length < max) _debris = new Debris[max];
        // Room for the initial burst plus the secondary bursts; once full, SparkBurst stops adding
        // rather than overwriting live sparks.
        if (_sparks == null) _sparks = new Spark[sparkCount * 2];
        if (_beams != null) return;

        if (beamMaterial == null)
        {
            var ws = GetComponent<WireShip>();
            if (ws != null) beamMaterial = ws.beamMaterial;
        }
        // La mesh vive nello spazio del mondo, staccata dalla nave: le coordinate dei
        // detriti vengono aggiustate da TrackPath.OnOriginShift.
        _beams = BeamMesh.Create("ExplosionBeams", transform, beamMaterial);
        // Detached and reset to identity so the points added are world coordinates; an origin
        // shift is handled by moving the stored points instead.
        _beams.transform.SetParent(null);
        _beams.transform.position = Vector3.zero;
        _beams.transform.rotation = Quaternion.identity;
        _beams.transform.localScale = Vector3.one;
        _beams.Tint = tint;
    }

    void OnEnable() { TrackPath.OnOriginShift += HandleOriginShift; }

    void OnDisable() { TrackPath.OnOriginShift -= HandleOriginShift; }

    /// <summary>Shift del riferimento di disegno: detriti, scintille e origine dell'onda
    /// seguono senza spostarsi visibilmente.</summary>
    void HandleOriginShift(float dz)
    {
        var d = new Vector3(0f, 0f, dz);
        // Only live entries are moved, since entries past the counts are dead and get rewritten on
        // reuse.
        for (int i = 0; i < _debrisCount; i++) _debris[i].center -= d;
        for (int i = 0; i < _sparkAlive; i++) _sparks[i].pos -= d;
        _origin -= d;
    }

    void OnDestroy()
    {
        if (_beams != null) Destroy(_beams.gameObject);
    }

    /// <summary>Fa esplodere la nave; <paramref name="shipVelocity"/> e' la velocita'
    /// della nave al momento dell'impatto.</summary>
    public void Explode(Vector3 shipVelocity)
    {
        EnsureInit();

        // Choreo: seme deterministico da istante della traccia + nome dell'oggetto.
        // (Solo se c'e' la traccia: da menu la nave esplode comunque.)
        if (SongStage.Choreo && SongClock.Running)
        {
            // Standard 31-multiplier string hash; overflow wraps without error, which is fine for
            // a seed.
            int hash = 0;
            string gn = gameObject.name;
            for (int i = 0; i < gn.Length; i++)
                hash = hash * 31 + gn[i];
            // Time is rounded to tenths, so two explosions of the same object within one tenth of
            // a second replay the same pattern. Example: time 12.34 gives 123 * 7349 + hash.
            Random.InitState(Mathf.RoundToInt(SongClock.Time * 10f) * 7349 + hash);
        }

        var ws = edges ?? WireShip.Edges;

        // Detriti: uno per segmento della griglia, portati nello spazio del mondo.
        _debrisCount = ws.Length / 2;
        for (int i = 0; i < _debrisCount; i++)
        {
            Vector3 pa = transform.TransformPoint(ws[i * 2]);
            Vector3 pb = transform.TransformPoint(ws[i * 2 + 1]);
            Vector3 c = (pa + pb) * 0.5f;
            Vector3 friendDir = c - transform.position;
            // A segment centred on the pivot has no outward direction, so a random one avoids
            // normalising a zero vector.
            friendDir = friendDir.sqrMagnitude > 1e-4f ? friendDir.normalized : Random.onUnitSphere;
            _debris[i] = new Debris
            {
                center = c,
                half = (pb - pa) * 0.5f,
                vel = friendDir * Random.Range(burstSpeedMin, burstSpeedMax)
                    + shipVelocity * inheritVel
                    + Random.insideUnitSphere * 1.5f,
                axis = Random.onUnitSphere,
                spin = Random.Range(spinMin, spinMax) * (Random.value < 0.5f ? -1f : 1f),
                life = debrisLife * Random.Range(0.75f, 1.25f),
                maxLife = debrisLife,
            };
            // maxLife is overwritten with the randomised life so the fade ratio starts at exactly
            // 1 for every piece; the debrisLife value set above never survives.
            _debris[i].maxLife = _debris[i].life;
        }

        // Scintille: sciame iniziale (gli scoppi secondari arrivano in LateUpdate).
        _sparkAlive = 0;
        SparkBurst(transform.position, shipVelocity * inheritVel, sparkCount, 1f);

        // Lampo + onde d'urto, radiali al momento dell'impatto.
        _t = 0f;
        _secondary = 0;
        _origin = transform.position;
        _vel = shipVelocity * inheritVel;
        // With the ship almost still, the ship's facing orients the rings instead of a noisy
        // velocity.
        var fwd = shipVelocity.sqrMagnitude > 1e-3f ? shipVelocity.normalized : transform.forward;
        var u0 = Vector3.Cross(Vector3.up, fwd).normalized;
        // If the heading is vertical, the cross product with up is zero, so a fixed axis keeps the
        // rings drawable.
        if (u0.sqrMagnitude < 1e-4f) u0 = Vector3.right;
        // Every ring is drawn from two unit axes u and v; in ring 0 v is the flipped perpendicular
        // of heading and u.
        _ringU[0] = u0; _ringV[0] = Vector3.Cross(fwd, u0).normalized * -1f; // ribaltata: opposta
        _ringU[1] = u0; _ringV[1] = fwd;                                     // sul piano di rotta
        _ringU[2] = (u0 + Vector3.up).normalized; _ringV[2] = fwd;
        // All 32 rays are rolled even when flashRays is lower, so the number of random draws, and
        // with it the seeded sequence, stays the same.
        for (int j = 0; j < _rays.Length; j++)
            _rays[j] = Random.onUnitSphere * Random.Range(3f, 7f);

        _dirty = true;
    }

    void SparkBurst(Vector3 p, Vector3 vel, int n, float k)
    {
        for (int s = 0; s < n && _sparkAlive < _sparks.Length; s++)
        {
            // Weaker bursts (k below 1) also live shorter. Example: k 0.6 scales life by 0.84.
            float life = sparkLife * Random.Range(0.5f, 1.2f) * (0.6f + 0.4f * k);
            _sparks[_sparkAlive++] = new Spark
            {
                pos = p + Random.insideUnitSphere * 0.4f,
                vel = Random.onUnitSphere * (sparkSpeed * k * Random.Range(0.3f, 1f)) + vel,
                life = life,
                maxLife = life,
            };
        }
    }

    void LateUpdate()
    {
        // Niente da animare (esplosione svanita, o nave mai esplosa): non tocchiamo la mesh.
        if (_debrisCount == 0 && _sparkAlive == 0 && _t > ringLife)
        {
            if (_dirty) { _beams.Clear(); _beams.Apply(); _dirty = false; }
            return;
        }

        float dt = Time.deltaTime;
        _beams.Clear();

        // === Lampo e onde d'urto ==============================================
        _t += dt;
        _origin += _vel * dt;                                   // inerzia
        _vel *= Mathf.Max(0f, 1f - 0.6f * dt);

        // Scoppi secondari: nuove scintille da un detrito a caso.
        if (secondaryAt != null && _secondary < secondaryAt.Length && _t >= secondaryAt[_secondary])
        {
            _secondary++;
            var orig = _debrisCount > 0
                ? _debris[Random.Range(0, _debrisCount)].center
                : _origin;
            SparkBurst(orig, _vel, sparkCount / 3, 0.6f);
        }

        if (_t < flashLife)
        {
            // The flash alpha falls off with the square of hf, and the rays stretch outward from
            // 0.6 to 1.2 times their length.
            float hf = 1f - _t / flashLife;             // 1 -> 0
            var colFlash = new Color(Hot.r, Hot.g, Hot.b, 2f * hf * hf);
            int nr = Mathf.Min(flashRays, _rays.Length);
            for (int j = 0; j < nr; j++)
                _beams.AddSegment(_origin + _rays[j] * 0.15f, _origin + _rays[j] * (0.6f + 0.6f * (1f - hf)), colFlash);
        }

        if (_t < ringLife)
        {
            // L'onda esce davvero: f*(2-f), rapida all'inizio e morbida alla fine.
            float f = _t / ringLife;                                  // 0 -> 1
            const int steps = 28;
            // Ease-out radius. Example: at f 0.5 the ring is at 75% of ringRadius.
            float r = ringRadius * (1f - (1f - f) * (1f - f));
            for (int i = 0; i < 3; i++)
            {
                // Ring 1, the one on the plane of travel, is drawn larger than the other two.
                float ri = r * (i == 1 ? 1.15f : 0.85f);              // l'evidente e' quella sul piano di rotta
                var colRing = new Color(Hot.r, Hot.g, Hot.b, 1.4f * (1f - f) * (1f - f));
                var prev = _origin + _ringU[i] * ri;
                for (int j = 1; j <= steps; j++)
                {
                    float a = j * Mathf.PI * 2f / steps;
                    var cur = _origin + (_ringU[i] * Mathf.Cos(a) + _ringV[i] * Mathf.Sin(a)) * ri;
                    _beams.AddSegment(prev, cur, colRing);
                    prev = cur;
                }
            }
        }

        // === Detriti =========================================================
        for (int i = _debrisCount - 1; i >= 0; i--)
        {
            _debris[i].life -= dt;
            if (_debris[i].life <= 0f) { _debris[i] = _debris[--_debrisCount]; continue; }

            _debris[i].center += _debris[i].vel * dt;
            // Damping clamped at zero so a huge dt cannot reverse the velocity.
            _debris[i].vel *= Mathf.Max(0f, 1f - 0.6f * dt);     // frenano un po'
            _debris[i].half = Quaternion.AngleAxis(_debris[i].spin * dt, _debris[i].axis) * _debris[i].half;

            float k = _debris[i].life / _debris[i].maxLife;      // 1 -> 0
            _beams.AddSegment(
                _debris[i].center - _debris[i].half,
                _debris[i].center + _debris[i].half,
                Mathf.Pow(k, 1.5f));                             // spegnimento morbido: il fascio svanisce
        }

        // === Scintille =======================================================
        for (int i = _sparkAlive - 1; i >= 0; i--)
        {
            _sparks[i].life -= dt;
            if (_sparks[i].life <= 0f) { _sparks[i] = _sparks[--_sparkAlive]; continue; }

            _sparks[i].pos += _sparks[i].vel * dt;
            _sparks[i].vel *= Mathf.Max(0f, 1f - 1.2f * dt);     // frenano in fretta: restano a grappolo

            float k = _sparks[i].life / _sparks[i].maxLife;
            var dir = _sparks[i].vel.sqrMagnitude > 1e-4f ? _sparks[i].vel.normalized : Vector3.up;
            float len = 0.25f + 0.035f * _sparks[i].vel.magnitude;   // estruse nel senso del moto (piu' veloci, piu' lunghe)
            _beams.AddSegment(
                _sparks[i].pos,
                _sparks[i].pos - dir * (len * k),
                new Color(Hot.r, Mathf.Lerp(0.6f, Hot.g, k), Mathf.Lerp(0.25f, Hot.b, k), 1.3f * k * k));
        }

        _beams.Apply();
    }
}
