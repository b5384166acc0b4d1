using System;
using UnityEngine;

// =====================================================================
//  PARTICELLE DELLA PISTA
//
//  Tre fenomeni, stessa filosofia del resto: nessuno spawn/distruzione
//  di GameObject, tutto in un array preallocato ridisegnato in una
//  mesh `beam`.
//
//   DUST  — polvere di fosforo sul pavimento, lungo tutta la pista.
//           Viene GENERATA sopra il suolo davanti alla nave e fluttua;
//           il parametro s della generazione non scende MAI sotto la
//           nave, quindi niente va respawnato: le particelle sorpassate
//           muoiono di vita propria. E' atmosfera gratis.
//
//   BANG  — al passaggio di un anello caldo scintille sui muri vicini:
//           iride del contatto.
//
//   SUCK  — i wormhole ASPIRANO: le particelle nel raggio d'azione
//           vengono tirate verso l'asse del tubo, su un'elica che
//           compare davanti alla nave e si arrotola su se stessa. E'
//           il "quale wormhole prendo?" del briefing reso visibile.
// =====================================================================
public class TrackParticles : MonoBehaviour
{
    [Header("Polvere di fosforo")]
    [Tooltip("Particelle per metro di pista a zona piena.")]
    public float dustDensity = 2.2f;
    public float dustAhead = 170f;
    public Color dustColor = new Color(0.75f, 0.95f, 1.2f, 1f);

    [Header("Scintille degli anelli caldi")]
    [Tooltip("Scintille al secondo per ogni muro toccato da un anello.")]
    public float sparkRate = 55f;

    [Header("Aspirazione del wormhole")]
    [Tooltip("Metri prima della bocca in cui il tubo aspira.")]
    public float suckRange = 420f;
    public float suckRate   = 160f;
    public Color suckColor  = new Color(0.9f, 0.55f, 1.4f, 1f);

    [Header("Checkpoint")]
    // Numero di particelle dell'esplosione-cerchio lungo il perimetro
    // del gate, sparate in avanti al passaggio.
    public int ringCount = 140;
    // Tinte delle raffiche ai gate: normali verdi, oro al finale.
    public Color ringColor = new Color(0.6f, 1.4f, 0.8f, 1f);
    public Color finalRingColor = new Color(1.6f, 1.2f, 0.5f, 1f);

    public ShipController ship;
    public Material beamMaterial;

    private const int MaxParticles = 1400;

    private enum Kind : byte { Dust, Spark, Suck, Ring }

    private struct P
    {
        public Vector3 pos, vel;
        public float life, maxLife;
        public Color col;
        public Kind kind;
    }

    private P[] _p = new P[MaxParticles];
    private int _n;
    private BeamMesh _b;

    // s della prossima particella di polvere da generare.
    private float _dustFrontS = float.NegativeInfinity;

    // Accumulatori a frazioni (sparkRate/suckRate non sono interi per frame).
    private float _sparkAcc, _suckAcc;

    private CheckpointManager _cp;

    void Start()
    {
        _b = BeamMesh.Create("TrackParticles", transform, beamMaterial);
        // Detached and reset to identity because particle positions are already in world
        // coordinates; any parent transform would move them a second time.
        _b.transform.SetParent(null);
        _b.transform.position = Vector3.zero;
        _b.transform.rotation = Quaternion.identity;
        _b.transform.localScale = Vector3.one;

        _cp = FindFirstObjectByType<CheckpointManager>();
        if (_cp != null) _cp.OnGatePassed += GateBurst;
    }

    // Traslazione del mondo: tutte le particelle si spostano con lui.
    void OnEnable()  => TrackPath.OnOriginShift += HandleOriginShift;
    void OnDisable() => TrackPath.OnOriginShift -= HandleOriginShift;

    void OnDestroy()
    {
        if (_cp != null) _cp.OnGatePassed -= GateBurst;
        if (_b != null) Destroy(_b.gameObject);
    }

    private void HandleOriginShift(float dz)
    {
        var shift = new Vector3(0, 0, dz);
        // Particles are stored in world space, so they must follow the shift or they would jump
        // 'dz' metres off the track.
        for (int i = 0; i < _n; i++) _p[i].pos -= shift;
    }

    // Respawn della pista: sparisce tutto.
    public void ResetRace()
    {
        _n = 0;
        _dustFrontS = float.NegativeInfinity;
        _sparkAcc = _suckAcc = 0f;
        if (_b != null) { _b.Clear(); _b.Apply(); }
    }

    // ---------------- EMISSIONE --------------------------------------

    private void Add(Kind kind, Vector3 pos, Vector3 vel, float life, Color col)
    {
        // When the budget is full, new particles are dropped and live ones keep their slot; a
        // large final burst (2 × ringCount) can be cut short if dust already fills the array.
        if (_n >= MaxParticles) return;   // budget: scarta la nuova
        _p[_n++] = new P { pos = pos, vel = vel, life = life, maxLife = life, col = col, kind = kind };
    }

    private void LateUpdate()
    {
        if (_b == null || ship == null) return;
        float dt = Time.deltaTime;
        // A paused frame (dt 0) neither emits nor ages anything, and the mesh keeps its last
        // contents.
        if (dt <= 0f) return;

        float ps = ship.DistanceS;
        bool alive = !ship.HiddenForMenu && !ship.IsDead;

        if (alive)
        {
            EmitDust(ps);
            EmitSparks(ps, dt);
            EmitSuck(ps, dt);
        }
        else
        {
            // Respawn in corso: la polvere alle spalle del respawn non
            // deve comparire tutta in un colpo al primo frame vivo.
            _dustFrontS = float.NegativeInfinity;
        }

        Step(dt);
        Draw();
    }

    // Polvere: dal fronte (ps, ps+dustAhead) a tasso `Dust01`.
    private void EmitDust(float ps)
    {
        // If the front is lost, or fell more than dustAhead behind (a jump after a respawn or a
        // teleport), generation restarts at ps+10 instead of filling the whole gap in one frame.
        float front = ps + dustAhead;
        // Fronte perso o troppo indietro: riparti davanti.
        if (float.IsNegativeInfinity(_dustFrontS) || front - _dustFrontS > dustAhead)
            _dustFrontS = ps + 10f;

        // Walks the track one metre at a time from the last generated s up to the front, so each
        // metre is visited once across frames. Example: front moved from 300 to 302.5 gives visits
        // at 300, 301 and 302, and the front is then stored as 302.5.
        for (float s = _dustFrontS; s < front; s += 1f)
        {
            float dz = TrackFX.Dust01(s);
            if (dz <= 0f) continue;
            // Niente polvere dove il suolo non c'è.
            if (!TrackPath.HasFloor(s)) continue;
            // La polvere sparisce dentro un wormhole.
            if (TrackPath.WormholeCurl01(s) > 0f) continue;

            // 1 particella a metro scalata dalla densità; la frazione si
            // risolve col dado per non creare uno stripe regolare.
            int n = Mathf.FloorToInt(dustDensity * dz + UnityEngine.Random.value);
            if (n <= 0) continue;

            TrackPath.Frame(s, out var p, out _, out var R, out var U);
            float halfW = TrackPath.HalfWidth(s);

            for (int i = 0; i < n; i++)
            {
                var pos = p + R * UnityEngine.Random.Range(-halfW - 7f, halfW + 7f)
                            + U * UnityEngine.Random.Range(0.4f, 7f);
                var vel = UnityEngine.Random.insideUnitSphere * 0.25f;
                Add(Kind.Dust, pos, vel, UnityEngine.Random.Range(4f, 7f),
                    dustColor * UnityEngine.Random.Range(0.6f, 1.1f));
            }
        }

        // Max keeps the front monotonic, so a ship moving backwards never makes already generated
        // metres spawn again.
        _dustFrontS = Mathf.Max(_dustFrontS, front);
    }

    // Scintille: per ogni anello caldo in finestra, sui due muri. Le
    // scintille saltano verso l'alto e verso l'esterno, volando
    // all'indietro rispetto alla corsa.
    private void EmitSparks(float ps, float dt)
    {
        float now = Time.time;
        // Waves are visited from the first peak after ps-20 up to ps+120, one WaveSpacingNow
        // apart; the window reaches slightly behind the ship so sparks do not vanish the moment a
        // ring is passed.
        for (float w = TrackFX.FirstWavePeak(ps - 20f, ps, now);
                   w <= ps + 120f;
                   w += TrackFX.WaveSpacingNow)
        {
            float h = TrackFX.HotRails01(w);
            if (h <= 0.05f) continue;   // niente animazione per ciò che non si vede
            // Niente scintille dove il muro fisico non c'è.
            if (!TrackPath.HasFloor(w)) continue;
            if (TrackPath.WormholeCurl01(w) > 0f) continue;

            TrackPath.Frame(w, out var p, out var T, out var R, out var U);
            float halfW = TrackPath.HalfWidth(w);
            // Alzo extra del punto d'impatto, ridotto dove il muro è inclinato.
            float y = 1.2f * (1f - TrackPath.HardBankWall01(w));

            for (int side = -1; side <= 1; side += 2)
            {
                // Fessura aperta sul muro, niente scintille.
                if (TrackPath.EdgeOpen(w, side)) continue;
                // Impact point: wall edge plus 1.6 m outward and 1.6 m up, then the extra height
                // y.
                var wall = p + R * (halfW * side) + U * 1.6f + R * (1.6f * side) + U * y;
                // One accumulator is shared by every ring and both walls, so the fractional
                // remainder carries across frames. Example: 55 × 0.5 × 0.016 ≈ 0.44 per wall per
                // frame, so about one spark every few frames.
                _sparkAcc += sparkRate * h * dt;
                while (_sparkAcc >= 1f)
                {
                    _sparkAcc -= 1f;
                    var vel = U * UnityEngine.Random.Range(4f, 9f)
                            + R * (side * UnityEngine.Random.Range(1.5f, 5f))
                            - T * UnityEngine.Random.Range(6f, 16f)
                            + UnityEngine.Random.insideUnitSphere * 1.5f;
                    Add(Kind.Spark, wall, vel, UnityEngine.Random.Range(0.3f, 0.65f), TrackFX.HotColor);
                }
            }
        }
    }

    // Aspirazione: particelle ferme ai lati della pista davanti alla nave,
    // con tasso che cresce entrando nel raggio d'azione; il moto verso
    // l'asse e attorno ad esso lo dà Step.
    private void EmitSuck(float ps, float dt)
    {
        float mouth = TrackPath.WormholeStartS + 50f;
        // WormholeStartS is infinite when there is no wormhole; the emitter also stops 20 m past
        // the mouth.
        if (float.IsInfinity(mouth) || ps < mouth - suckRange || ps > mouth + 20f) return;

        // Ramp over the first 120 m inside suckRange: 0 at the edge, 1 from 120 m on. Example: 60
        // m inside gives 0.5 × suckRate.
        float normal = Mathf.Clamp01((ps - (mouth - suckRange)) / 120f);
        _suckAcc += suckRate * normal * dt;
        while (_suckAcc >= 1f)
        {
            _suckAcc -= 1f;
            // z negli ultimi 200 m prima della bocca, sempre davanti alla nave.
            float z = UnityEngine.Random.Range(Mathf.Max(ps + 25f, mouth - 200f), mouth - 5f);
            if (z <= ps) continue;

            TrackPath.Frame(z, out var p, out _, out var R, out var U);
            float halfW = TrackPath.HalfWidth(z) + 4f;
            // Metà a sinistra, metà a destra.
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;

            var pos = p + R * (side * UnityEngine.Random.Range(halfW, halfW + 18f))
                        + U * UnityEngine.Random.Range(-4f, 22f);
            Vector3 vel = Vector3.zero;
            Add(Kind.Suck, pos, vel, UnityEngine.Random.Range(1.2f, 2f),
                suckColor * UnityEngine.Random.Range(0.7f, 1.2f));
        }
    }

    // Raffica al passaggio di un gate: un circle burst lungo il
    // perimetro del rettangolo, spinto in avanti con la nave.
    private void GateBurst(float gateS, bool final)
    {
        if (ship == null || ship.HiddenForMenu) return;

        TrackPath.Frame(gateS, out var p, out var T, out var R, out var U);
        float halfW = TrackPath.HalfWidth(gateS);
        // A final gate is 1.5 times taller and also gets twice the particles.
        float halfH = (_cp != null ? _cp.gateHeight : 3.2f) * (final ? 1.5f : 1f);
        var  up    = p + U * (halfH * 0.5f);
        var  shipV = T * (ship.Speed * 0.55f);
        int  n     = final ? ringCount * 2 : ringCount;
        var  col   = final ? finalRingColor : ringColor;
        float perim = 2f * halfW + 2f * halfH;

        for (int i = 0; i < n; i++)
        {
            // Punto uniforme sulla polilinea chiusa del rettangolo
            // (sinistra → alto → destra → basso).
            float t = UnityEngine.Random.value * perim;
            Vector3 pos;
            // t runs along the perimeter: left side upward, top, right side downward, then bottom.
            // Each branch subtracts the length already covered, so the whole rectangle is sampled
            // uniformly.
            if (t < halfH)                          pos = p - R * halfW + U * t;
            else if ((t -= halfH) < 2 * halfW)      pos = p - R * halfW + R * t + U * halfH;
            else if ((t -= 2 * halfW) < halfH)      pos = p + R * halfW + U * (halfH - t);
            else                                     pos = p + R * (halfW - (t - halfH));

            // Trascinamento in avanti (shipV) + spinta verso l'esterno nel piano del gate.
            Vector3 outward = Vector3.ProjectOnPlane(pos - up, T);
            // A point at the centre has no outward direction; U is used to avoid normalizing a
            // near-zero vector.
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : U;
            Vector3 vel = shipV + outward * UnityEngine.Random.Range(10f, 18f)
                        + UnityEngine.Random.insideUnitSphere * 1.2f;
            Add(Kind.Ring, pos, vel, UnityEngine.Random.Range(0.5f, 0.9f), col);
        }
    }

    // ---------------- INTEGRAZIONE + DRAW ----------------------------

    private void Step(float dt)
    {
        var shipPos = ship.transform.position;
        var camFwd  = ship.CameraForward;

        // Punto sull'asse della bocca del wormhole: le particelle di
        // aspirazione gli sono tirate addosso.
        float wh = TrackPath.WormholeStartS + 50f;
        Vector3 axis = Vector3.zero;
        Vector3 axAhead = Vector3.forward;
        bool hasExit = !float.IsInfinity(wh);
        if (hasExit)
        {
            TrackPath.Frame(wh, out var wp, out axAhead, out _, out var wu);
            axis = wp + wu * 16f;
        }

        for (int i = _n - 1; i >= 0; i--)
        {
            ref var q = ref _p[i];
            q.life -= dt;

            bool dead = q.life <= 0f ||
                        (q.kind == Kind.Dust && Vector3.Dot(q.pos - shipPos, camFwd) < -12f);
            if (dead)
            {
                // Swap-remove: the last live particle fills slot i. Walking backwards means the
                // moved particle was already stepped this frame, so none is skipped or stepped
                // twice; order in the array is not kept.
                _p[i] = _p[--_n];
                continue;
            }

            switch (q.kind)
            {
                case Kind.Spark: q.vel += Vector3.down * (14f * dt); break;
                case Kind.Ring:  q.vel *= Mathf.Exp(-2.2f * dt); break;
                case Kind.Suck:
                    if (hasExit)
                    {
                        // Tirata verso l'asse più un giro attorno ad esso,
                        // entrambi più forti avvicinandosi: l'elica.
                        var axdir = axis - q.pos;
                        // Clamped to 0.5 to avoid dividing by almost zero when a particle sits on
                        // the axis point.
                        float dist = Mathf.Max(axdir.magnitude, 0.5f);
                        axdir /= dist;
                        // Tangent around the axis; normalized without a check, so a particle lying
                        // exactly along axAhead gives a degenerate direction.
                        Vector3 bref = Vector3.Cross(axAhead, axdir).normalized;
                        Vector3 target = axdir * Mathf.Lerp(55f, 18f, Mathf.Clamp01(dist / 120f))
                                       + bref * Mathf.Lerp(30f, 8f, Mathf.Clamp01(dist / 60f));
                        // Exponential smoothing toward the target velocity, independent of frame
                        // rate: about 95% of the way in one second.
                        q.vel = Vector3.Lerp(q.vel, target, 1f - Mathf.Exp(-3f * dt));
                        // Particles that reach the axis expire on the next frame instead of
                        // orbiting the point.
                        if (dist < 2.5f) q.life = 0.001f;
                    }
                    break;
            }
            q.pos += q.vel * dt;
        }
    }

    private void Draw()
    {
        _b.Clear();
        var camFwd = ship.CameraForward;
        // Lo strisciare della polvere si allunga con la velocità.
        float jit = 0.15f + ship.Speed * 0.035f;

        for (int i = 0; i < _n; i++)
        {
            var q = _p[i];
            float f = q.life / q.maxLife;     // fade-out per la vita
            Color c = q.col;
            switch (q.kind)
            {
                case Kind.Dust:
                    // Fade-in e fade-out; segmento trascinato contro la camera.
                    float age = q.maxLife - q.life;
                    // Rises over 0.4 s and fades over the last 0.6 s, independent of maxLife.
                    c.a = Mathf.Clamp01(age / 0.4f) * Mathf.Clamp01(q.life / 0.6f) * 0.85f;
                    _b.AddSegment(q.pos, q.pos - camFwd * jit, c);
                    break;
                case Kind.Spark:
                    c.a = f * 1.4f;
                    _b.AddSegment(q.pos, q.pos - q.vel * 0.035f, c);
                    break;
                case Kind.Suck:
                    float a2 = q.maxLife - q.life;
                    // Suck particles only fade in; they end by reaching the axis or expiring, with
                    // no fade-out.
                    c.a = Mathf.Clamp01(a2 / 0.3f) * 1.1f;
                    _b.AddSegment(q.pos, q.pos - q.vel * 0.04f, c);
                    break;
                case Kind.Ring:
                    c.a = f * f * 1.5f;
                    _b.AddSegment(q.pos, q.pos - q.vel * 0.03f, c);
                    break;
            }
        }

        _b.Apply();
    }
}
