using UnityEngine;

// Eventi scenografici lungo la pista: droni, cameraman, riflettori,
// meteore, convoglio, incrociatore, ologramma, centopiedi.
//
// Solo decorazione: nessuno di questi eventi influisce sulla gara.  Non partono,
// e quelli in corso svaniscono, mentre ci sono ostacoli, wormhole, salti, curve
// sopraelevate, l'avviso della tempesta o il boss impegnato.
//
// Nelle piste classiche sono sorteggiati uno alla volta, con pesi per stile di
// tappa e una pausa casuale fra la fine di uno e l'inizio del successivo; nelle
// tappe a brano seguono le cue del piano.  Suono: un ronzio e un rombo
// posizionali, piu' qualche effetto puntuale.
public class CosmeticEvents : MonoBehaviour
{
    public enum Kind { Drones, Cameraman, Searchlights, Meteors, Convoy, Cruiser, Hologram, Centipede }
    public const int KindCount = 8;

    public ShipController ship;
    public Camera vectorCamera;
    public Material beamMaterial;
    public TrackRenderer track;

    BeamMesh _b;
    Material _mat;
    CosmeticAudio _audio;

    [Header("Frequenza (piste classiche)")]
    [Tooltip("Pausa minima e massima (s) fra la fine di un evento e l'inizio del successivo.")]
    public float minGap = 10f, maxGap = 20f;
    [Tooltip("Secondi puliti dopo il via.")]
    public float quietStart = 5f;
    [Tooltip("L'incrociatore e' raro: almeno questi secondi fra due passaggi.")]
    public float cruiserMinGap = 90f;

    [Header("Resa")]
    [Tooltip("Fade distanza dedicato: gli eventi stanno anche a centinaia di metri.")]
    public float fadeStart = 400f, fadeEnd = 2600f;
    [Range(0f, 1f)] public float volume = 0.5f;

    readonly System.Collections.Generic.List<Ev> _events = new System.Collections.Generic.List<Ev>();
    float _gapT, _raceT, _clock, _lastCruiserT = -999f;
    int _lastKind = -1, _cueIdx;
    uint _rng = 1374772973u;

    // Pesi per stile di tappa (righe) e tipo di evento (colonne, nell'ordine di Kind).
    static readonly float[,] Weights = {
        { 3.0f, 2.0f, 1.0f, 0.5f, 1.0f, 0.5f, 2.0f, 1.0f },
        { 2.0f, 1.0f, 1.0f, 3.0f, 1.0f, 0.7f, 1.0f, 1.0f },
        { 3.0f, 1.5f, 3.0f, 0.5f, 1.0f, 0.7f, 1.5f, 1.5f },
        { 1.5f, 1.0f, 1.0f, 0.5f, 3.0f, 1.5f, 1.0f, 2.0f },
        { 1.0f, 1.0f, 0.5f, 3.0f, 1.0f, 1.0f, 0.5f, 2.5f },
    };

    public static CosmeticEvents Instance { get; private set; }
    /// <summary>
    /// The most recently awakened instance becomes the global one.
    /// </summary>
    void Awake() { Instance = this; }

    void Start()
    {
        _b = BeamMesh.Create("CosmeticBeams", transform, beamMaterial);
        // Detached from this object and reset to identity, so segment positions are read as world
        // coordinates.
        _b.transform.SetParent(null);              // in coordinate mondo
        _b.transform.position = Vector3.zero;
        _b.transform.rotation = Quaternion.identity;
        _b.transform.localScale = Vector3.one;
        var mr = _b.GetComponent<MeshRenderer>();
        if (mr != null && mr.sharedMaterial != null)
        {
            // The material is copied, so the distance fade settings change only these beams and
            // not other users of beamMaterial.
            _mat = new Material(mr.sharedMaterial);
            _mat.SetFloat("_FadeStart", fadeStart);          // fade dedicato su una copia
            _mat.SetFloat("_FadeEnd", fadeEnd);              // del materiale
            mr.sharedMaterial = _mat;
        }
        if (track == null) track = FindFirstObjectByType<TrackRenderer>();
        var co = new GameObject("CosmeticAudio");
        co.transform.SetParent(transform, false);
        co.AddComponent<AudioSource>();
        _audio = co.AddComponent<CosmeticAudio>();
        _audio.volume = volume;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        // The beam object was detached, so it is not destroyed along with this object and has to
        // be removed here.
        if (_b != null) Destroy(_b.gameObject);
        if (_mat != null) Destroy(_mat);
    }

    public void ResetRace()
    {
        _events.Clear();
        _raceT = 0f;
        _lastKind = -1;
        // Song stages always restart from the same seed, so their random choices (sides, counts,
        // text) repeat on every run of that song. Classic tracks reseed from Unity's global random
        // on each reset.
        _rng = (uint)(SongStage.Active ? 1374772973 : UnityEngine.Random.Range(1, int.MaxValue));
        // The first wait is shortened to 60%. With minGap 10, maxGap 20 and Rand 0.5 it is 15 ×
        // 0.6 = 9 s, but it only starts counting after quietStart.
        _gapT = Mathf.Lerp(minGap, maxGap, Rand()) * 0.6f;   // il primo giro e' gia' vivo
        _cueIdx = 0;
        if (SongStage.Active && SongStage.Plan != null)
        {
            // Rientrando a meta' brano le cue gia' accadute non vanno rigiocate:
            // si salta al primo piazzamento successivo al via.
            var cs = SongStage.Plan.cosmetics;
            while (_cueIdx < cs.Count && cs[_cueIdx].t < SongStage.GoAt) _cueIdx++;
        }
        // Silence stops any sound left over from the previous race.
        if (_audio != null) _audio.Silence();
    }

    void LateUpdate()
    {
        if (_b == null) return;
        _b.Clear();
        float dt = Time.deltaTime;
        _clock += dt;
        // Audio requests are reset every frame. Each event's Step calls ReqBuzz/ReqRumble, and the
        // loudest request of the frame wins.
        _bzV = 0f; _rmV = 0f;

        // Apply is still called after Clear, so the beams from the previous frame disappear even
        // while nothing can be drawn.
        if (ship == null || vectorCamera == null) { _b.Apply(); return; }

        // The race clock and new spawns advance only during live racing. Events already running
        // keep stepping below and fade out.
        bool session = VectorRaceGame.RacingNow && !ship.cinematic
            && !ship.victoryLap && !ship.IsDead;
        if (session)
        {
            _raceT += dt;
            DebugKeys();
            if (SongStage.Active) RunCues();
            else Schedule(dt);
        }

        // Un evento in corso svanisce se parte un ostacolo o una zona riservata.
        bool bad = HazardNow(true), badC = HazardNow(false);
        for (int i = _events.Count - 1; i >= 0; i--)
        {
            var ev = _events[i];
            ev.age += dt;
            // Fading at 1.5 per second takes a fully visible event to zero in about 0.67 s. It is
            // then removed by the test below.
            if (((ev is Centipede ? badC : bad) || !VectorRaceGame.RacingNow || ship.cinematic || ship.victoryLap))
                ev.fade = Mathf.MoveTowards(ev.fade, 0f, dt * 1.5f);
            // Step still runs while fading, so moving events keep moving and their sound dies out
            // with Alpha.
            ev.Step(this, dt);
            // Iterating backwards makes RemoveAt safe during the loop. An event ends when it flags
            // done, when it reaches its life, or when its external fade reaches zero.
            if (ev.done || ev.age >= ev.life || ev.fade <= 0f) _events.RemoveAt(i);
        }

        // With no track renderer, events draw at full strength.
        float trackVis = track != null ? track.visibility : 1f;
        foreach (var ev in _events)
        {
            // Events dim together with the track, and near-invisible ones are skipped entirely.
            float a = ev.Alpha * trackVis;
            if (a > 0.003f) ev.Draw(this, a);
        }
        _b.Apply();
        if (_audio != null)
        {
            _audio.volume = volume;
            _audio.SetBuzz(_bzV, _bzF, _bzP);
            _audio.SetRumble(_rmV, _rmP);
        }
    }

    // --- scheduler ---
    void Schedule(float dt)
    {
        // Only one event runs at a time on classic tracks. The gap only counts down once the
        // previous event has gone and the quiet start has passed.
        if (_events.Count > 0 || _raceT < quietStart) return;
        _gapT -= dt;
        if (_gapT > 0f) return;
        if (HazardNow())
        {
            // C'e' gia' un ostacolo qui sotto: rinviare, non sovrapporre.
            _gapT = 3f; return;
        }
        // Clamped so an out-of-range stage style still reads a valid row of Weights.
        int style = Mathf.Clamp(VectorRaceGame.CurrentStageStyle, 0, Weights.GetLength(0) - 1);
        float sum = 0f;
        var w = new float[KindCount];
        for (int i = 0; i < KindCount; i++)
        {
            w[i] = Weights[style, i];
            // A kind is excluded if it ran last time, if it is the cruiser within cruiserMinGap of
            // the previous cruiser (measured on _clock, which survives ResetRace), or if its
            // stretch of track is not clear.
            if (i == _lastKind || (i == (int)Kind.Cruiser && _clock - _lastCruiserT < cruiserMinGap) || !CanStart((Kind)i)) w[i] = 0f;
            sum += w[i];
        }
        // Nothing is eligible right now, so the scheduler retries in 3 s instead of waiting a
        // whole gap.
        if (sum <= 0f) { _gapT = 3f; return; }
        // Roulette pick over the remaining weights. For style row 0 with every kind allowed, the
        // sum is 11. A pick of 2.5 is used up by Drones (3), so Drones spawns.
        float pick = Rand() * sum;
        int k = 0;
        for (int i = 0; i < KindCount; i++)
        {
            pick -= w[i];
            // The `w[i] > 0` test keeps a kind that was zeroed out from being chosen when pick has
            // already reached zero.
            if (pick <= 0f && w[i] > 0f) { k = i; break; }
        }
        Spawn((Kind)k);
        // The gap is drawn after spawning, but it only starts running once _events is empty again,
        // so it measures from the end of the event.
        _gapT = Mathf.Lerp(minGap, maxGap, Rand());
    }

    // Percorso brano: le cue sono tempi assoluti sul clock del brano.  Una cue
    // scaduta parte solo se non c'e' un ostacolo e i prossimi 250 m sono liberi,
    // altrimenti viene saltata.
    void RunCues()
    {
        var plan = SongStage.Plan;
        if (plan == null) return;
        float t = SongClock.Time;
        while (_cueIdx < plan.cosmetics.Count && t >= plan.cosmetics[_cueIdx].t)
        {
            var cue = plan.cosmetics[_cueIdx++];
            // A cue that lands on a hazard is consumed and dropped, not delayed. _cueIdx has
            // already moved past it.
            if (HazardNow() || !RangeFree(Ps, Ps + 250f)) continue;
            // `hold` is the number of seconds from now until the cue's release time. Only the
            // centipede uses it, and 0 means "use the default".
            Spawn(cue.kind, cue.release > 0f ? cue.release - t : 0f);
        }
    }

    void Spawn(Kind k, float hold = 0f)
    {
        Ev ev;
        switch (k)
        {
            case Kind.Drones:      ev = new Drones(this); break;
            case Kind.Cameraman:   ev = new Cameraman(this); break;
            case Kind.Searchlights:ev = new Searchlights(this); break;
            case Kind.Meteors:     ev = new Meteors(this); break;
            case Kind.Convoy:      ev = new Convoy(this); break;
            case Kind.Cruiser:     ev = new Cruiser(this); break;
            case Kind.Centipede:   ev = new Centipede(this, hold); break;
            default:               ev = new Hologram(this); break;
        }
        ev.kind = k;
        _events.Add(ev);
        _lastKind = (int)k;
        // _clock keeps running across ResetRace, so the cruiser spacing also holds across
        // restarts.
        if (k == Kind.Cruiser) _lastCruiserT = _clock;
    }

    // Tasti di sviluppo: 7 fa partire gli eventi in sequenza, C il centopiedi,
    // 8 uno a caso (utile per vederli senza aspettare).
    void DebugKeys()
    {
        if (DevKeys.Down(KeyCode.Alpha7))
        {
            // Cycles through every kind in enum order, wrapping after KindCount.
            Kind k = (Kind)(_debugNext++ % KindCount);
            Spawn(k);
        }
        if (DevKeys.Down(KeyCode.C)) Spawn(Kind.Centipede);
        if (DevKeys.Down(KeyCode.Alpha8))
        {
            // Min guards the top index, even though Rand() is below 1.
            Kind k = (Kind)Mathf.Min(KindCount - 1, (int)(Rand() * KindCount));
            Spawn(k);
        }
    }
    int _debugNext;

    // --- util condivise ---
    // Tratti riservati ad altre sequenze: wormhole, ostacoli, salti, curve sopraelevate, rettilineo finale.
    static bool ZoneBad(float s) =>
        TrackPath.InWormholeZone(s) || TrackPath.WormholeFlatten01(s) > 0f ||
        TrackPath.WormholeCurl01(s) > 0f || TrackPath.ObstacleFlatten01(s) > 0f ||
        TrackPath.InLeapZone(s) || TrackPath.InLeapRun(s) || TrackPath.LeapFlatten01(s) > 0f ||
        TrackPath.HardBank01(s) > 0f || s >= TrackPath.OutroStraightS;

    static bool RangeFree(float s0, float s1)
    {
        // Samples every 40 m from s0 up to and including s1 when it lands on a step. The first
        // reserved sample found rejects the range.
        for (float s = s0; s <= s1; s += 40f) if (ZoneBad(s)) return false;
        return true;
    }

    // Ostacoli, wormhole, avviso della tempesta (se richiesto), zona riservata sotto la nave o boss impegnato.
    bool HazardNow(bool storm = true) =>
        ObstacleRun.Active || WormholeRun.Active || (storm && CosmicStorm.WarningShown) ||
        ZoneBad(Ps) || (MedusaBoss.Instance != null && MedusaBoss.Instance.Busy);

    // Il tratto che la nave percorre durante l'evento (al massimo 4 s, piu' 250 m)
    // dev'essere libero; il convoglio vuole anche una pista quasi dritta.
    bool CanStart(Kind k)
    {
        float spd = Mathf.Max(ship.Speed, 40f);
        // The needed length is 250 m plus the distance covered in the event's life, capped at 4 s.
        // At a speed of 100 with Drones (life 12 → 4 s) this is 250 + 400 = 650 m. The speed floor
        // is 40.
        float needM = 250f + spd * Mathf.Min(LifeOf(k), 4f);
        if (!RangeFree(Ps, Ps + needM)) return false;
        if (k == Kind.Convoy)
            for (float s = Ps; s <= Ps + needM; s += 30f)
                if (Mathf.Abs(TrackPath.HorizontalCurvature(s)) * (TrackPath.HalfWidth(s) + 18f) > 0.2f)
                    return false;
        return true;
    }

    /// <summary>
    /// These lengths only size the clearance check in CanStart. Each event sets its own life in its
    /// constructor.
    /// </summary>
    static float LifeOf(Kind k)
    {
        switch (k)
        {
            case Kind.Drones: return 12f;
            case Kind.Cameraman: return 10f;
            case Kind.Searchlights: return 18f;
            case Kind.Meteors: return 10f;
            case Kind.Convoy: return 22f;
            case Kind.Cruiser: return 24f;
            case Kind.Centipede: return 17f;
            default: return 8f;
        }
    }

    /// <summary>
    /// Track distance of the ship, or 0 when there is no ship.
    /// </summary>
    float Ps => ship != null ? ship.DistanceS : 0f;
    Vector3 Cam => vectorCamera.transform.position;
    /// <summary>
    /// Sky distance for meteors: at most 700, and inside 70% of the far clip plane so nothing gets
    /// clipped.
    /// </summary>
    float FarD => Mathf.Min(700f, vectorCamera.farClipPlane * 0.7f);

    float Rand()
    {
        _rng = _rng * 1664525u + 1013904223u;
        // Linear congruential step on 32-bit unsigned arithmetic, which wraps silently. Bits 8..23
        // give a value in [0, 65535/65536], so Rand() never returns 1 and `Rand() * n` truncated
        // stays below n.
        return ((_rng >> 8) & 0xFFFF) / 65536f;
    }
    float Side() => Rand() < 0.5f ? 1f : -1f;

    // punto sul tracciato: ascissa s, scostamento laterale e quota
    static Vector3 TP(float s, float lat, float h)
    {
        Vector3 p, tn, bn, tg;
        TrackPath.Frame(s, out p, out tn, out bn, out tg);
        // bn is used as the lateral axis and tg as height. This matches how TrackPath.Frame's
        // outputs are named here.
        return p + bn * lat + tg * h;
    }
    static Vector3 HorizFwd(float s)
    {
        Vector3 tn, bn, tg;
        TrackPath.Frame(s, out tn, out tg, out bn, out _);
        tg.y = 0f;
        // Falls back to world forward when the direction is nearly vertical, so normalizing never
        // divides by about zero.
        return tg.sqrMagnitude > 1e-6f ? tg.normalized : Vector3.forward;
    }
    static Vector3 SkyDir(Vector3 baseF, float yaw, float elev)
    {
        Vector3 d = Quaternion.AngleAxis(yaw, Vector3.up) * baseF;
        float er = elev * Mathf.Deg2Rad;
        // Tilts a horizontal direction up by elev degrees (down if negative). For a unit baseF the
        // result is still unit length.
        return d * Mathf.Cos(er) + Vector3.up * Mathf.Sin(er);
    }
    static Color A(Color c, float a) { c.a *= a; return c; }

    void Seg(Vector3 a, Vector3 b, Color c) => _b.AddSegment(a, b, c);
    void Ring(Vector3 c, Vector3 u, Vector3 v, float r, int n, Color col, float rot = 0f)
    {
        // Starts at angle rot and closes the loop on the n-th segment, so a ring is always n
        // segments.
        Vector3 prev = c + (u * Mathf.Cos(rot) + v * Mathf.Sin(rot)) * r;
        for (int i = 1; i <= n; i++)
        {
            float a = rot + i / (float)n * 2f * Mathf.PI;
            Vector3 p = c + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * r;
            _b.AddSegment(prev, p, col);
            prev = p;
        }
    }
    // scatola allineata agli assi del corpo: r/u/f e semi-dimensioni hx/hy/hz
    void Box(Vector3 c, Vector3 r, Vector3 u, Vector3 f, float hx, float hy, float hz, Color col)
    {
        Vector3 rx = r * hx, uy = u * hy, fz = f * hz;
        for (int i = -1; i <= 1; i += 2)
            for (int j = -1; j <= 1; j += 2)
            {
                // Each pass of i,j draws one edge parallel to each axis. The four passes give all
                // 12 edges.
                Seg(c - rx + uy * i + fz * j, c + rx + uy * i + fz * j, col);
                Seg(c + rx * i - uy + fz * j, c + rx * i + uy + fz * j, col);
                Seg(c + rx * i + uy * j - fz, c + rx * i + uy * j + fz, col);
            }
    }
    float Dist(Vector3 p) => Vector3.Distance(p, Cam);
    float Pan(Vector3 p)
    {
        Vector3 l = vectorCamera.transform.InverseTransformPoint(p);
        // Pan is the camera-space sideways share, boosted by 1.4 and clamped. A point 10 m right
        // and 10 m ahead gives 0.707 × 1.4 → 0.99. Dividing by at least 1 avoids blowing up at the
        // camera.
        return Mathf.Clamp(l.x / Mathf.Max(l.magnitude, 1f) * 1.4f, -1f, 1f);
    }
    void ReqBuzz(float vol, float freq, Vector3 at)
    {
        // Only a louder request replaces the current one, so frequency and pan follow the loudest
        // source.
        if (vol <= _bzV) return;
        _bzV = vol; _bzF = freq; _bzP = Pan(at);
    }
    void ReqRumble(float vol, Vector3 at)
    {
        if (vol <= _rmV) return;
        _rmV = vol; _rmP = Pan(at);
    }
    float _bzV, _bzP, _rmV, _rmP;
    float _bzF = 160f;

    // -------------------------------------------------------------------- base
    abstract class Ev
    {
        public Kind kind;
        public float age, life = 10f;
        public float fadeIn = 1.2f, fadeOut = 1.5f;
        public bool done;
        public float fade = 1f;                 // moltiplicatore esterno: resta 1 fuori gara
        /// <summary>
        /// Alpha is the ramp up, the ramp down and the external fade multiplied together. With life
        /// 10, fadeIn 1.2 and fadeOut 1.5: age 0.6 → 0.5, age 9.25 → 0.5.
        /// </summary>
        public float Alpha => Mathf.Min(Mathf.Clamp01(age / fadeIn), Mathf.Clamp01((life - age) / fadeOut)) * fade;
        public abstract void Step(CosmeticEvents m, float dt);
        public abstract void Draw(CosmeticEvents m, float a);
    }

    // ---------------------------------------------------------------- drone
    // Uno stormo dispari di piccoli caccia che compare di lato davanti alla
    // nave, taglia la rotta e sale.
    class Drones : Ev
    {
        readonly float _s0, _v, _side;
        readonly float[] _ph;
        const float Sz = 1.5f;
        static readonly Color Col = new Color(0.75f, 0.95f, 1f, 1f);
        static readonly Color Engine = new Color(1f, 0.7f, 0.35f, 1f);
        static readonly Color NavR = new Color(1f, 0.25f, 0.2f, 1f);
        static readonly Color NavG = new Color(0.3f, 1f, 0.45f, 1f);

        public Drones(CosmeticEvents m)
        {
            life = 12f;
            _v = Mathf.Max(m.ship.Speed, 30f) * 0.75f;
            _s0 = m.Ps + 160f;
            _side = m.Side();
            // dispari: un capofila e coppie di gregari.
            _ph = new float[5 + (int)(m.Rand() * 3f) * 2];
            for (int i = 0; i < _ph.Length; i++) _ph[i] = m.Rand() * 10f;
        }

        // La traiettoria del capofila: si affaccia di lato, attraversa la rotta
        // e sale; lo stormo la segue in formazione.
        void Lead(float t, out float s, out float lat, out float h)
        {
            float k = Mathf.Clamp01(t / life);
            s = _s0 + _v * t;
            // Cross-track offset eases from 40 on one side to 32 on the other.
            lat = _side * Mathf.Lerp(40f, -32f, Mathf.SmoothStep(0f, 1f, k));
            // The height dips and then climbs. It is 14 at the start, 10 at the midpoint and 30 at
            // the end of life.
            h = 14f - 8f * Mathf.Sin(k * Mathf.PI) + 16f * k * k;
        }
        float Heading(float t)
        {
            Lead(t, out float s1, out float l1, out float h);
            Lead(t + 0.1f, out float s2, out float l2, out h);
            // Heading is the direction of the path over the next 0.1 s, in the plane of track
            // distance and lateral offset.
            return Mathf.Atan2(l2 - l1, s2 - s1);         // radianti, destra positiva
        }
        Vector3 Pos(int k, float t)
        {
            Lead(t, out float s, out float lat, out float h);
            float hd = Heading(t);
            // Formazione a V: i gregari arretrano e si allargano a coppie.
            int lev = (k + 1) / 2;
            float ss = (k % 2 == 0) ? 1f : -1f;
            // la formazione gira con la rotta del capofila
            float fa = -lev * 6.0f, rr = ss * lev * 4.5f;
            // Rotates the back/side offset of the V by the leader's heading so the formation turns
            // with it.
            float rx = fa * Mathf.Cos(hd) - rr * Mathf.Sin(hd), rz = fa * Mathf.Sin(hd) + rr * Mathf.Cos(hd);
            float ph = _ph[k];
            float wl = (Mathf.PerlinNoise(t * 0.5f, ph) * 2f - 1f) * 0.8f;
            float wh = (Mathf.PerlinNoise(ph, t * 0.45f) * 2f - 1f) * 0.6f;
            return TP(s + rx, lat + rz + wl, h + lev * 0.5f + wh);
        }
        public override void Step(CosmeticEvents m, float dt)
        {
            var p = Pos(0, age);
            float d = m.Dist(p);
            m.ReqBuzz(Mathf.Pow(Mathf.Clamp01(1f - d / 120f), 2f) * 0.8f * Alpha, 120f, p);
        }
        // Sagoma a freccia con cupola, due alette, ugello e luci di navigazione.
        public override void Draw(CosmeticEvents m, float a)
        {
            var c = A(Col, a);
            // Rollio proporzionale alla virata.
            float bank = Mathf.Clamp(-Mathf.DeltaAngle(Heading(age) * Mathf.Rad2Deg,
                                                       Heading(age + 0.3f) * Mathf.Rad2Deg) * 4f, -35f, 35f);
            for (int i = 0; i < _ph.Length; i++)
            {
                Vector3 p = Pos(i, age);
                // Facing comes from the position 0.06 s ahead. A drone that is not moving faces
                // world forward.
                Vector3 f = Pos(i, age + 0.06f) - p; f = f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
                Vector3 r = Vector3.Cross(Vector3.up, f).normalized, u = Vector3.Cross(f, r);
                var rot = Quaternion.AngleAxis(bank, f); r = rot * r; u = rot * u;
                // punto locale (x,y,z) -> spazio mondo
                Vector3 P(float x, float z, float y = 0f) => p + (r * x + f * z + u * y) * Sz;
                Vector3 nose = P(0, 1.6f), tailL = P(-1.9f, -0.9f), tailR = P(1.9f, -0.9f);
                Vector3 cockpit = P(-0.7f, -0.45f), cockpitR = P(0.7f, -0.45f);
                Vector3 deck = P(0, -0.85f);
                // sagoma della carena
                Seg(nose, tailL, c);
                Seg(tailL, cockpit, c);
                Seg(cockpit, deck, c);
                Seg(deck, cockpitR, c);
                Seg(cockpitR, tailR, c);
                Seg(tailR, nose, c);
                void Seg(Vector3 s0, Vector3 s1, Color col) => m.Seg(s0, s1, col);
                Seg(nose, P(0, -0.4f, 0.25f), A(c, 0.6f));          // cupola
                Seg(cockpit, P(-0.6f, -0.75f, 0.55f), A(c, 0.7f));  // alette
                Seg(cockpitR, P(0.6f, -0.75f, 0.55f), A(c, 0.7f));
                // ugello pulsante
                float pulse = 0.7f + 0.3f * Mathf.PerlinNoise(age * 15f, _ph[i]);
                Seg(deck, P(0, -1.6f), A(Engine, a * pulse));
                // luci di navigazione a lampo, sfasate per nave
                float phase = Mathf.Repeat(age * 0.9f + _ph[i] * 0.07f, 1f);
                if (phase < 0.12f)
                {
                    Seg(tailL, tailL - r * (Sz * 0.35f), A(NavR, a));
                    Seg(tailR, tailR + r * (Sz * 0.35f), A(NavG, a));
                }
            }
        }
    }

    // ------------------------------------------------------------ cameraman
    // Drone con telecamera: arriva da dietro, si affianca alla nave guardando
    // la camera, poi se ne va in alto.
    class Cameraman : Ev
    {
        readonly float _side;
        float _latSm;
        Vector3 _pos, _prev;
        Vector3 _fwd = Vector3.forward;
        const float R = 0.75f;
        static readonly Color Body = new Color(0.85f, 0.92f, 1f, 1f);
        static readonly Color Eye = new Color(1f, 0.27f, 0.23f, 1f);
        static readonly Color Engine = new Color(1f, 0.7f, 0.35f, 1f);
        static readonly Color Rec = new Color(1f, 0.25f, 0.2f, 1f);

        public Cameraman(CosmeticEvents m)
        {
            life = 10f;
            _side = m.Side();
            _latSm = m.ship.Lateral;
        }
        public override void Step(CosmeticEvents m, float dt)
        {
            // Exponential smoothing toward the ship's lateral position. A rate of 2 gives a time
            // constant of about 0.5 s, independent of frame rate.
            _latSm = Mathf.Lerp(_latSm, m.ship.Lateral, 1f - Mathf.Exp(-2f * dt)); // ~0.5 s: segue la nave senza scatti
            float t01 = 2.5f, sa = Mathf.SmoothStep(0f, 1f, age / t01);
            float se = Mathf.SmoothStep(0f, 1f, (age - (life - t01)) / t01);
            // Starts 45 m behind the ship and settles 7 m ahead over 2.5 s. In the last 2.5 s it
            // pulls up to 70 m further ahead.
            float s = Mathf.Lerp(-45f, 7f, sa) + 70f * se * se;          // arriva, si affianca, poi va via veloce
            float lat = _latSm + _side * (Mathf.Lerp(9f, 6.5f, sa) + 10f * se);  // resta vicina di lato
            float h = Mathf.Lerp(14f, 3.2f, sa) + 0.4f * Mathf.Sin(age * 1.7f)
                      + 18f * se;                                                // all'uscita sale
            _prev = _pos;
            _pos = TP(m.Ps + s, lat, h);
            Vector3 seg = _pos - _prev;
            // Facing is not updated in the first frames, when _prev still holds the default zero
            // position.
            if (age > 0.05f && seg.sqrMagnitude > 1e-6f)
                _fwd = Vector3.Slerp(_fwd, seg.normalized, 1f - Mathf.Exp(-6f * dt)).normalized;
            float d = m.Dist(_pos);
            m.ReqBuzz(Mathf.Pow(Mathf.Clamp01(1f - d / 60f), 2f) * Alpha, 320f, _pos);
        }
        // Sfera di anelli rotanti, occhio rivolto alla camera con obiettivo e luce
        // REC lampeggiante, tre bracci e l'ugello posteriore.
        public override void Draw(CosmeticEvents m, float a)
        {
            var p = _pos;
            var fd = _fwd;
            var rd = Vector3.Cross(Vector3.up, fd).normalized;
            if (rd.sqrMagnitude < 1e-6f) rd = Vector3.right;
            var ud = Vector3.Cross(fd, rd);
            var c = A(Body, a);
            m.Ring(p, rd, fd, R, 14, c);
            for (int i = 0; i < 3; i++)
            {
                float ang = age * 0.8f + i * Mathf.PI / 3f;    // anelli verticali in lenta rotazione
                m.Ring(p, rd * Mathf.Cos(ang) + fd * Mathf.Sin(ang), ud, R, 14, A(c, 0.5f));
            }
            var lk = m.Cam - p;                                // occhio rivolto alla camera
            lk = lk.sqrMagnitude > 1e-6f ? lk.normalized : fd;
            var rl = Vector3.Cross(Vector3.up, lk).normalized;
            if (rl.sqrMagnitude < 1e-6f) rl = rd;
            var ud2 = Vector3.Cross(lk, rl);
            var eye = p + lk * (R * 0.98f);
            m.Ring(eye, rl, ud2, 0.3f, 12, A(Eye, a * (R + 0.25f * Mathf.Sin(age * 5f))));
            m.Ring(eye + lk * 0.05f, rl, ud2, 0.14f, 8, A(Eye, a));      // obiettivo
            m.Seg(eye - rl * 0.06f, eye + rl * 0.06f, A(c, 1f));
            if (Mathf.Repeat(age, 1f) < 0.5f)
            {
                var rc = eye + ud2 * 0.45f + rl * 0.3f;
                m.Seg(rc - ud2 * 0.06f, rc + ud2 * 0.06f, A(Rec, a));     // luce REC lampeggiante
            }
            foreach (var sd in new[] { rd, -rd, ud })          // tre bracci piegati all'indietro
            {
                var sh = p + sd * (R * 0.9f) - fd * 0.15f;
                var bk = p + sd * 1.5f - fd * 0.7f;
                var fr = p + sd * 1.3f - fd * 1.1f;
                m.Seg(sh, bk, A(c, 0.8f));
                m.Seg(bk, fr, A(c, 0.8f));
            }
            float k = 0.7f + 0.3f * Mathf.PerlinNoise(age * 15f, 0.4f);
            m.Seg(p - fd * R, p - fd * (1.35f + 0.3f * k), A(Engine, a * k));
        }
    }

    // --------------------------------------------- riflettori in fila
    // Quattro boe luminose sospese ai lati della pista, alternate a destra e
    // sinistra, ognuna con un fascio che spazza il cielo sopra la pista.
    class Searchlights : Ev
    {
        const int N = 4;
        const float BuoyH = 14f, BeamL = 240f;
        readonly float[] _s = new float[N], _lat = new float[N], _ph = new float[N], _spd = new float[N];
        static readonly Color Col = new Color(0.85f, 0.92f, 1f, 1f);
        static readonly Color Frame = new Color(0.55f, 0.65f, 0.85f, 0.9f);
        static readonly Color Ring = new Color(0.35f, 0.9f, 1f, 0.8f);
        static readonly Color Lamp = new Color(1f, 0.75f, 0.35f, 1f);

        public Searchlights(CosmeticEvents m)
        {
            life = 30f;
            fadeIn = 1.5f;
            float side = m.Side();
            for (int i = 0; i < N; i++)
            {
                // Buoys sit about 140 m apart starting 220 m ahead, each with up to 30 m of random
                // jitter.
                _s[i] = m.Ps + 220f + i * 140f + m.Rand() * 30f;
                _lat[i] = side * (TrackPath.HalfWidth(_s[i]) + 22f + m.Rand() * 18f);
                side = -side;                       // alterni i lati: passi a zig-zag
                _ph[i] = m.Rand() * 6.28f;
                _spd[i] = 0.5f + m.Rand() * 0.3f;   // sweep lento, indipendente
            }
        }
        public override void Step(CosmeticEvents m, float dt)
        {
            // Once the ship is 60 m past the last buoy, the event ends within 1.2 s.
            if (m.Ps > _s[N - 1] + 60f) life = Mathf.Min(life, age + 1.2f);
        }
        // Boa a doppia piramide, anello rotante con tre raggi, fiamma sotto e
        // un fascio di tre lame che sfuma con la distanza.
        public override void Draw(CosmeticEvents m, float a)
        {
            for (int i = 0; i < N; i++)
            {
                TrackPath.Frame(_s[i], out var pos, out var tg, out var bn, out _);
                var foot = pos + bn * _lat[i];
                var across = Vector3.Cross(Vector3.up, tg).normalized;
                var cF = A(Frame, a);
                var buoy = foot + Vector3.up * (BuoyH + 0.9f * Mathf.Sin(age * 1.3f + _ph[i]));  // galleggia piano
                float spin = age * 0.7f + _ph[i];
                var ep = across * Mathf.Cos(spin) + tg * Mathf.Sin(spin);
                var en = -across * Mathf.Sin(spin) + tg * Mathf.Cos(spin);
                var top = buoy + Vector3.up * 3f; var bot = buoy - Vector3.up * 3f;
                var q = new Vector3[] { buoy + ep * 2f, buoy + en * 2f, buoy - ep * 2f, buoy - en * 2f };
                for (int k = 0; k < 4; k++) { m.Seg(q[k], q[(k + 1) % 4], cF); m.Seg(q[k], top, cF); m.Seg(q[k], bot, cF); }
                var lupN = (Vector3.up * 0.25f + tg).normalized;
                float lamp = age * 1.5f + _ph[i];
                m.Ring(buoy, across, lupN, 3.6f, 24, A(Ring, a), lamp);
                for (int k = 0; k < 3; k++)                                                        // 3 raggi sull'anello
                {
                    // 2.094 is about 2π/3, so the three spokes are evenly spaced.
                    float rot = lamp + k * 2.094f;
                    var sp = across * Mathf.Cos(rot) + lupN * Mathf.Sin(rot);
                    m.Seg(buoy + sp * 3.6f, buoy + sp * 4.2f, A(Lamp, a));
                }
                // Uses Unity's global random rather than Rand(), so the flame flickers every frame
                // without moving the seeded sequence.
                m.Seg(bot - Vector3.up * 0.3f, bot - Vector3.up * (1.6f + 0.6f * Random.value), A(Lamp, a * 0.7f));
                var source = top;
                var ahead = pos - foot;                                                            // verso la pista
                ahead.y = 0f;
                ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : -across;
                float swingS = 38f * Mathf.Sin(age * _spd[i] + _ph[i]);                            // spazzata lungo la pista, gradi
                float swingH = (30f + 10f * Mathf.Sin(age * _spd[i] * 0.6f + _ph[i] * 2f)) * Mathf.Deg2Rad; // inclinazione dalla verticale
                // The beam leans 30–40° from vertical toward the track, then sweeps ±38° around
                // the tangent.
                var dir = Quaternion.AngleAxis(swingS, tg) * (Vector3.up * Mathf.Cos(swingH) + ahead * Mathf.Sin(swingH));
                var ax = Vector3.Cross(dir, tg).normalized;
                for (int sgn = -1; sgn <= 1; sgn++)
                {
                    var da = Quaternion.AngleAxis(sgn * 2f, ax) * dir;
                    float amp = (sgn == 0 ? 0.9f : 0.55f);
                    for (int s = 0; s < 8; s++)
                    {
                        float u = s / 8f;
                        float uN = (s + 1) / 8f;
                        m.Seg(source + da * (BeamL * u), source + da * (BeamL * uN),
                              A(Col, a * amp * Mathf.Pow(1f - u, 1.2f)));
                    }
                }
            }
        }
    }

    // -------------------------------------------- meteore lontane
    // Meteore che cadono davanti alla nave, lontano, e si spengono appena sotto
    // l'orizzonte con un lampo, un'onda ad anello e un boato.
    class Meteors : Ev
    {
        readonly Vector3 _baseF;
        readonly Met[] _m;
        struct Met { public float t0, dur, yaw0, yaw1, el0; public bool boomed; }
        const float GroundEl = -2.2f;      // elevazione (gradi) del punto d'impatto
        const float ImpactDur = 2.4f;
        static readonly Color Head = new Color(1f, 0.92f, 0.75f, 1f);
        static readonly Color Tail = new Color(1f, 0.55f, 0.25f, 1f);

        public Meteors(CosmeticEvents m)
        {
            life = 10f;
            fadeIn = 0.3f;
            _baseF = HorizFwd(m.Ps);
            // Gives 4 to 6 meteors, started roughly 1.1 s apart.
            _m = new Met[4 + (int)(m.Rand() * 3f)];
            for (int i = 0; i < _m.Length; i++)
            {
                float yaw = (m.Rand() - 0.5f) * 70f;
                _m[i] = new Met
                {
                    t0 = i * 1.1f + m.Rand() * 0.8f,
                    dur = 1f + m.Rand() * 0.6f,
                    yaw0 = yaw, yaw1 = yaw + (m.Rand() - 0.5f) * 16f,
                    el0 = 18f + m.Rand() * 10f,
                };
            }
        }
        public override void Step(CosmeticEvents m, float dt)
        {
            for (int i = 0; i < _m.Length; i++)
            {
                // The boom plays exactly once per meteor, when its fall ends. `boomed` guards
                // against repeating it.
                if (!_m[i].boomed && age >= _m[i].t0 + _m[i].dur)
                {
                    _m[i].boomed = true;
                    var at = m.Cam + SkyDir(_baseF, _m[i].yaw1, GroundEl) * (m.FarD * 0.5f);
                    if (m._audio != null) m._audio.Boom(0.7f, 0.28f * Alpha, m.Pan(at), 0.6f);
                }
            }
        }
        // In volo: testa a croce e scia che sfuma.  All'impatto: lampo verticale
        // e due anelli che si allargano e svaniscono.
        public override void Draw(CosmeticEvents m, float a)
        {
            Vector3 cam = m.Cam;
            float D = m.FarD * 0.5f;
            foreach (var mt in _m)
            {
                Vector3 Point(float q) =>
                    cam + SkyDir(_baseF, Mathf.Lerp(mt.yaw0, mt.yaw1, q),
                                 Mathf.Lerp(mt.el0, GroundEl, Mathf.Pow(q, 1.4f))) * D;
                float f = (age - mt.t0) / mt.dur;
                if (f < 0f) continue;
                if (f <= 1f)
                {
                    var head = Point(f);
                    // The tail covers the last quarter of the path, split into 5 pieces that
                    // brighten toward the head.
                    float f0 = Mathf.Max(0f, f - 0.25f);
                    var prev = Point(f0);
                    for (int o = 1; o <= 5; o++)
                    {
                        var p = Point(Mathf.Lerp(f0, f, o / 5f));
                        m.Seg(prev, p, A(Tail, a * o / 5f));
                        prev = p;
                    }
                    float n = D * 0.009f;
                    var side = Vector3.Cross(Vector3.up, _baseF);
                    m.Seg(head - Vector3.up * n, head + Vector3.up * n, A(Head, a));
                    m.Seg(head - side * n, head + side * n, A(Head, a));
                }
                else
                {
                    float g = age - mt.t0 - mt.dur;
                    if (g > ImpactDur) continue;
                    var at = cam + SkyDir(_baseF, mt.yaw1, GroundEl) * D;
                    if (g < 0.6f)
                        m.Seg(at, at + Vector3.up * (D * 0.16f * (1f - g / 0.6f)), A(Head, a * (1f - g / 0.6f)));
                    float k = Mathf.Pow(1f - g / ImpactDur, 1.5f);
                    m.Ring(at, Vector3.right, Vector3.forward, D * 0.24f * (1f - Mathf.Exp(-g * 2f)), 28, A(Tail, a * k));
                    if (g > 0.25f)
                        m.Ring(at, Vector3.right, Vector3.forward, D * 0.14f * (1f - Mathf.Exp(-(g - 0.25f) * 2f)), 20, A(Tail, a * k * 0.6f));
                }
            }
        }
    }

    // ------------------------------------------------------------- convoglio
    // Un treno su un binario sopraelevato accanto alla pista, parallelo alla
    // curva: sorpassa la nave oppure le viene incontro piu' lento e si fa
    // superare.  Parte solo dove la pista e' quasi dritta.
    class Convoy : Ev
    {
        float _sHead;                  // muso del treno sull'asse
        readonly float _v, _side, _latOff;
        readonly bool _overtakes;
        const int Cars = 7;
        /// <summary>
        /// 7 cars × 12.2 m = 85.4 m.
        /// </summary>
        const float CarLen = 10f, CarGap = 2.2f, TrainLen = Cars * (CarLen + CarGap);   // 85.4 m
        const float H = 6.5f;          // quota dei vagoni
        static readonly Color Rail = new Color(0.5f, 0.6f, 0.8f, 0.6f);
        static readonly Color[] Boxes = {
            new Color(1f, 0.75f, 0.35f, 0.75f), new Color(0.4f, 0.95f, 0.9f, 0.75f), new Color(0.9f, 0.9f, 1f, 0.75f) };
        static readonly Color Lamp = new Color(1f, 1f, 0.8f, 1f);
        float TailS => _sHead - TrainLen;

        public Convoy(CosmeticEvents m)
        {
            life = 22f;
            float spd = Mathf.Max(m.ship.Speed, 40f);
            _overtakes = m.Rand() < 0.5f;
            if (_overtakes)
            {
                _v = spd * 1.3f;                                 // piu' veloce della nave
                _sHead = m.Ps - 120f;                            // gia' dietro: passa e va via
            }
            else
            {
                _v = spd * 0.6f;                                 // davanti, piu' lento
                _sHead = m.Ps + 300f;
            }
            _side = m.Side();
            _latOff = TrackPath.HalfWidth(m.Ps) + 13f;           // oltre il bordo pista
        }
        public override void Step(CosmeticEvents m, float dt)
        {
            _sHead += _v * dt;
            float sP = m.Ps;
            // The event ends 1.5 s later once the slow train is 150 m behind the ship, or once an
            // overtaking train's tail is 650 m ahead.
            if ((!_overtakes && _sHead < sP - 150f) || (_overtakes && TailS > sP + 650f))
                life = Mathf.Min(life, age + 1.5f);
            // Clamping the ship's distance to the train's span gives its nearest point, so the
            // rumble stays loud all along the train.
            var center = TP(Mathf.Clamp(sP, TailS, _sHead), _side * _latOff, H);      // il punto del treno piu' vicino
            float d = m.Dist(center);
            m.ReqRumble(Mathf.Pow(Mathf.Clamp01(1f - d / 140f), 1.5f) * 0.8f * Alpha, center);
        }
        // Binario sopraelevato su piloni, motrice a muso spiovente coi fari, vagoni a scatola con croce.
        public override void Draw(CosmeticEvents m, float a)
        {
            float latOff = _side * _latOff;
            float s0 = TailS - 40f, s1 = _sHead + 90f;
            Vector3 prevL = default, prevR = default;
            bool first = true;
            for (float s = s0; s <= s1; s += 6f)
            {
                // The rail fades in over the first and last 30 m of its span, which runs 40 m
                // behind the tail to 90 m ahead of the head.
                float fe = Mathf.Clamp01(Mathf.Min(s - s0, s1 - s) / 30f);                 // il binario svanisce alle estremità
                var surf = A(Rail, a * fe);
                TrackPath.Frame(s, out var P, out _, out var right, out var up);
                var cz = P + right * latOff + up * 4.7f;                                   // asse del binario
                var l = cz - right * 1.2f; var r = cz + right * 1.2f;
                if (!first) { m.Seg(prevL, l, surf); m.Seg(prevR, r, surf); }
                m.Seg(l, r, A(surf, 0.5f));
                // With the loop stepping 6 m, this draws a pylon roughly every 30 m.
                if (Mathf.Repeat(s, 30f) < 6f) m.Seg(cz, cz - up * 28f, A(surf, 0.35f));   // pilone
                prevL = l; prevR = r; first = false;
            }
            for (int car = 0; car < Cars; car++)
            {
                // 12.2 = CarLen + CarGap. The first car's centre is 5 m (half a car) behind the
                // head.
                float sC = _sHead - 5f - car * 12.2f;                                       // centro del vagone
                TrackPath.Frame(sC, out var pC, out var tgC, out var rtC, out var upC);
                var cent = pC + rtC * latOff + upC * H;
                var col = A(car == 0 ? Rail * 1.4f : Boxes[car % Boxes.Length], a);
                if (car == 0)
                {
                    // motrice: fiancate con muso spiovente e fari
                    var half = rtC * 1.6f; var along = upC * 1.5f; var tz = tgC * 5f;
                    var back = cent - tz; var front = cent + tz; var mid = cent + tz * 0.6f;
                    for (int sgn = -1; sgn <= 1; sgn += 2)
                    {
                        var sd = half * sgn;
                        m.Seg(back + sd - along, front + sd - along, col);                 // base
                        m.Seg(back + sd + along, mid + sd + along, col);                   // tetto
                        m.Seg(mid + sd + along, front + sd, col);                          // muso spiovente
                        m.Seg(front + sd - along, front + sd, col);                        // frontale
                        m.Seg(back + sd - along, back + sd + along, col);                  // spigolo posteriore
                        var lamp = front + half * (sgn * 0.6f) - along * 0.4f;
                        m.Seg(lamp, lamp + tgC * 6f, A(Lamp, a * 0.35f));                  // faro
                    }
                    m.Seg(back - half - along, back + half - along, col);
                    m.Seg(back - half + along, back + half + along, col);
                    m.Seg(mid - half + along, mid + half + along, col);
                    m.Seg(front - half, front + half, col);
                    m.Seg(front - half - along, front + half - along, col);
                }
                else
                {
                    m.Box(cent, rtC, upC, tgC, 1.6f, 1.5f, 5f, col);
                    var lamp = cent - rtC * (1.6f * _side); // croce sulla fiancata rivolta alla pista
                    m.Seg(lamp - tgC * 5f - upC * 1.5f, lamp + tgC * 5f + upC * 1.5f, A(col, 0.5f));
                    m.Seg(lamp - tgC * 5f + upC * 1.5f, lamp + tgC * 5f - upC * 1.5f, A(col, 0.5f));
                }
            }
        }
    }

    // ------------------------------------------------------------- incrociatore
    // Una grande nave che vola alta sopra la pista, piu' lenta della nave del
    // pilota (che la sorpassa), e scansiona la pista con un fascio verde.
    class Cruiser : Ev
    {
        float _sC;
        readonly float _v, _lat;
        Quaternion _rot;
        bool _hasRot;
        const float H = 36f;
        const float HalfLen = 130f;
        Vector3 _P, _F, _R;
        static readonly Color HullC = new Color(0.55f, 0.65f, 0.85f, 0.6f);
        static readonly Color Eng = new Color(1f, 0.6f, 0.3f, 1f);
        static readonly Color NavR = new Color(1f, 0.25f, 0.2f, 1f);
        static readonly Color NavG = new Color(0.3f, 1f, 0.4f, 1f);
        static readonly Color Scan = new Color(0.5f, 1f, 0.7f, 1f);

        public Cruiser(CosmeticEvents m)
        {
            life = 24f;
            fadeIn = 2.5f;
            fadeOut = 3f;
            float spd = Mathf.Max(m.ship.Speed, 40f);
            // The ship gains about 32.5 m/s. At the floor speed of 40 the cruiser moves at 7.5.
            _v = spd - 32.5f;                               // la nave la supera a ~32.5 m/s
            _sC = m.Ps + 320f;
            _lat = m.Side() * 12f;
        }
        // Semi-larghezza della carena lungo l'asse: costante, si stringe a prua
        // e un poco a poppa.
        static float HalfW(float x)
        {
            // Full half-width of 22 in the middle. It tapers to 3 at the bow (x = 130) and to 17
            // at the stern (x = -130).
            if (x > 60f) return Mathf.Lerp(22f, 3f, (x - 60f) / 70f);
            if (x < -100f) return Mathf.Lerp(22f, 17f, (-100f - x) / 30f);
            return 22f;
        }
        public override void Step(CosmeticEvents m, float dt)
        {
            _sC += _v * dt;
            TrackPath.Frame(_sC, out var P, out var fwd, out var right, out _);
            fwd.y = 0f;
            var rotTarget = Quaternion.LookRotation(fwd.sqrMagnitude > 1e-6f
                                                     ? fwd.normalized : Vector3.forward, Vector3.up);
            // The first Step snaps to the target. After that it turns with a time constant of
            // about 1.25 s.
            _rot = _hasRot ? Quaternion.Slerp(_rot, rotTarget, 1f - Mathf.Exp(-0.8f * dt))
                           : rotTarget;                      // gira piano, non per scatti
            _hasRot = true;
            _P = P + right * _lat + Vector3.up * H;
            _F = _rot * Vector3.forward; _R = _rot * Vector3.right;
            m.ReqRumble(Mathf.Pow(Mathf.Clamp01(1f - m.Dist(_P) / 380f), 1.5f) * Alpha, _P);    // udibile entro 380 m
        }
        public override void Draw(CosmeticEvents m, float a)
        {
            var c = A(HullC, a);
            Vector3 r = _R, u = Vector3.up, f = _F;
            Vector3 P = _P;
            // scafo a sezione esagonale: tredici sezioni collegate da sei correnti,
            // con le sezioni disegnate ogni tre.
            Vector3[] prev = null;
            for (int i = 0; i <= 12; i++)
            {
                float x = Mathf.Lerp(-HalfLen, HalfLen, i / 12f);
                float w = HalfW(x), drop = 0.45f * w;
                var zc = P + f * x;
                var pt = new Vector3[] { zc + r * w, zc + r * (0.55f * w) + u * drop,
                    zc - r * (0.55f * w) + u * drop, zc - r * w, zc - r * (0.55f * w) - u * drop,
                    zc + r * (0.55f * w) - u * drop };
                if (prev != null)
                {
                    for (int k = 0; k < 6; k++) m.Seg(prev[k], pt[k], c);
                }
                // Cross-sections are drawn at i = 0, 3, 6, 9, 12. The longitudinal beams join all
                // 13.
                if (i % 3 == 0 || i == 12)
                    for (int k = 0; k < 6; k++) m.Seg(pt[k], pt[(k + 1) % 6], A(c, 0.7f));
                prev = pt;
            }
            // torre sopra la poppa
            m.Box(P - f * 55f + u * 16.9f, r, u, f, 6f, 7f, 15f, c);
            float pulse = 0.6f + 0.4f * Mathf.PerlinNoise(age * 6f, 0.5f);
            for (int i = -1; i <= 1; i++)                  // tre ugelli a poppa
                m.Ring(P - f * 130.5f + r * (i * 9f), r, u, 5f, 10, A(Eng, a * pulse));
            if (Mathf.Repeat(age, 1f) < 0.2f)              // luci di via lampeggianti: rosso a sinistra, verde a destra
            {
                var p0 = P - r * 22.5f; var p1 = P + r * 22.5f;
                m.Seg(p0 - u * 0.8f, p0 + u * 0.8f, A(NavR, a));
                m.Seg(p1 - u * 0.8f, p1 + u * 0.8f, A(NavG, a));
            }
            float ds = _sC + 20f + 14f * Mathf.Sin(age * 0.9f);
            // The scan stripe is drawn only within 220 m of the ship.
            if (Mathf.Abs(ds - m.Ps) < 220f)
            {
                float hw = TrackPath.HalfWidth(ds);
                var l = TP(ds, -hw, 0.05f); var rr = TP(ds, hw, 0.05f);
                var cen = P + f * 20f - u * 9.9f;
                var sc = A(Scan, a * 0.5f);
                m.Seg(l, rr, sc);                          // striscia di scansione attraverso la pista
                m.Seg(cen, l, A(sc, 0.4f));
                m.Seg(cen, rr, A(sc, 0.4f));
            }
        }
    }

    // ---------------------------------------------------------------- ologramma
    // Scritta luminosa a bordo pista, ruotata verso la nave, che si compone
    // mentre la nave si avvicina; tremola e ogni tanto si sdoppia.
    class Hologram : Ev
    {
        readonly float _s, _side;
        readonly string _text;
        const float Cw = 4.2f, Ch = 7.5f, Gap = 1.4f, Base = 2f, Turn = 25f;
        static readonly Color Col = new Color(0.35f, 1f, 0.9f, 1f);

        public Hologram(CosmeticEvents m)
        {
            life = 30f;
            _s = m.Ps + 330f;
            _side = m.Side();
            string stage = VectorRaceGame.CurrentStageName;
            var texts = new[] { "THETA DIVISION", "NO TRACE BACK", "SPEED IS THE CURE",
                                string.IsNullOrEmpty(stage) ? "NO TRACE BACK" : stage };
            // Min keeps the index in range. The last option is the stage name, or a fixed line
            // when the name is empty.
            _text = texts[Mathf.Min(texts.Length - 1, (int)(m.Rand() * texts.Length))];
        }
        public override void Step(CosmeticEvents m, float dt)
        {
            if (m.Ps > _s + 30f) life = Mathf.Min(life, age + 0.6f);
            // The zap plays once, when the ship first comes within 300 m.
            if (!_blip && _s - m.Ps < 300f)
            {
                _blip = true;       // sweep 500→1800 Hz quando la scritta comincia a comporsi
                if (m._audio != null)
                    m._audio.Zap(500f, 1800f, 0.12f, 0.06f,
                                 m.Pan(TP(_s, _side * 20f, 4f)));
            }
        }
        bool _blip;

        public override void Draw(CosmeticEvents m, float a)
        {
            float d = _s - m.Ps;
            // rev is 0 at 320 m and 1 at 170 m, so the text is fully written 170 m out.
            float rev = Mathf.Clamp01((320f - d) / 150f);   // comincia a scriversi da lontano
            if (rev <= 0f) return;
            TrackPath.Frame(_s, out var posH, out var tangH, out var rightH, out var upH);
            float halfW = TrackPath.HalfWidth(_s);
            // For a 14-character text: 14 × 5.6 − 1.4 = 77 m.
            float totalAdv = _text.Length * (Cw + Gap) - Gap;       // larghezza della scritta
            var lean = rightH * Mathf.Cos(Turn * Mathf.Deg2Rad) - tangH * (_side * Mathf.Sin(Turn * Mathf.Deg2Rad));
            var origin = posH + rightH * (_side * (halfW + 2.5f)) + upH * Base;
            // On the right side the text runs forward from origin. On the left it starts one
            // text-width back, so it ends next to the track.
            var left = _side > 0f ? origin : origin - lean * totalAdv;   // inizio della scritta
            float flick = 0.8f + 0.2f * Mathf.PerlinNoise(age * 12f, 0.3f);
            bool sharp = Mathf.Repeat(age, 1.3f) < 0.1f;                 // sdoppiamento breve ogni 1.3 s
            var px = sharp ? lean * 0.6f : Vector3.zero;

            var partial = A(Col, a * flick * (sharp ? 0.6f : 1f));
            // Ceil shows at least one character as soon as rev is above 0.
            int nShown = Mathf.CeilToInt(rev * _text.Length);
            VectorFont.DrawOriented(m._b, _text.Substring(0, nShown), left + px, lean, upH, Cw, Ch, Gap, partial);
            if (sharp)
                VectorFont.DrawOriented(m._b, _text.Substring(0, nShown), left - px + upH * 0.4f, lean, upH, Cw, Ch, Gap,
                                        A(partial, 0.35f));

            // Cornice: quattro angoli attorno alla scritta.
            float mg = 1.2f;           // margine
            var bl = left - lean * mg - upH * mg;
            var br = left + lean * (totalAdv + mg) - upH * mg;
            var tr = left + lean * (totalAdv + mg) + upH * (Ch + mg);
            var tl = left - lean * mg + upH * (Ch + mg);
            var boardCol = A(partial, 0.7f * rev);
            float tick = 2.5f;
            var c0 = new Vector3[] { bl, br, tr, tl };
            var despl = new Vector3[] { lean, -lean, -lean, lean };
            var despt = new Vector3[] { upH, upH, -upH, -upH };
            for (int i = 0; i < 4; i++)
            {
                m.Seg(c0[i], c0[i] + despl[i] * tick, boardCol);
                m.Seg(c0[i], c0[i] + despt[i] * tick, boardCol);
            }
            float y = Mathf.Repeat(age / 1.2f, 1f) * (Ch + 2f * mg);   // riga di scansione che sale
            m.Seg(bl + upH * y, br + upH * y, A(partial, 0.3f));
            // Tiranti a terra.
            var anchor = posH + rightH * (_side * (halfW + 1.5f)) + upH * 0.2f;
            m.Seg(anchor, bl, A(partial, 0.2f));
            m.Seg(anchor, br, A(partial, 0.2f));
            m.Seg(anchor, tr, A(partial, 0.12f));
            m.Seg(anchor, tl, A(partial, 0.12f));
        }
    }

    // ---------------------------------------------------- centopiedi
    // Un enorme centopiedi rosso che corre sotto il piano della pista: la
    // rincorre, resta davanti alla nave ondeggiando e, al rilascio, resta
    // indietro sprofondando.  Le zampe si aggrappano al bordo o al muro finche'
    // non e' troppo in basso.
    class Centipede : Ev
    {
        // mezza sezione (lato destro), in unita' di Rx/Ry
        static readonly Vector2[] Half = {
            new Vector2(0f,0.75f), new Vector2(0.7f,0.95f), new Vector2(1.05f,0.45f), new Vector2(1.5f,0.1f),
            new Vector2(1f,-0.2f), new Vector2(0.85f,-0.85f), new Vector2(0.35f,-0.95f), new Vector2(0f,-1.45f)
        };
        const int Segs = 22;
        const float SegLen = 9f, Depth = 5.5f, Rx = 3.4f, Ry = 2.1f, Stride = 20f;         // Stride: passo delle zampe
        static readonly Color Body = new Color(1f, 0.16f, 0.1f, 0.9f);
        static readonly Color Leg = new Color(0.95f, 0.14f, 0.08f, 0.75f);
        static readonly Color Hot = new Color(1.5f, 0.55f, 0.18f, 1f);
        static readonly Color Eye = new Color(1.9f, 1.5f, 0.55f, 1f);
        static readonly Color Tap = new Color(1.7f, 0.6f, 0.2f, 1f);
        // punti della sezione uniti da un anello al successivo
        static readonly int[] Ridges = { 0, 3, 7, 12, 15 };
        static readonly int[] SnoutRidges = { 0, 3, 7, 12 };
        float _rel, _sink;             // testa rispetto alla nave (m) e affondamento (m)
        readonly float _relLead,       // distanza davanti alla nave da tenere
                       _rush,          // durata della rincorsa iniziale (s)
                       _release;       // secondi dopo i quali resta indietro e sprofonda
        public Centipede(CosmeticEvents m, float hold = 0f)
        {
            // An explicit hold is clamped to 5–14 s. Without one the release comes at 11 s, and
            // the rush lasts min(4, 0.36 × release) = 3.96 s.
            _release = hold > 0f ? Mathf.Clamp(hold, 5f, 14f) : 11f;
            _rush = Mathf.Min(4f, _release * 0.36f);
            // Life allows 6 s after release for falling behind and sinking.
            life = _release + 6f;
            fadeIn = 1.5f; fadeOut = 2.5f;
            // The head starts 170 m behind the ship.
            _rel = -170f;
            _relLead = 55f + m.Rand() * 40f;    // il centopiedi arriva davanti
        }

        /// <summary>
        /// Section buffers are reused every frame, so Draw allocates nothing for the body.
        /// </summary>
        readonly Vector3[] _cur = new Vector3[Half.Length * 2], _prev = new Vector3[Half.Length * 2];

        float HeadS(CosmeticEvents m) => m.Ps + _rel;
        public override void Step(CosmeticEvents m, float dt)
        {
            float post = age - _release;
            float target = post < 0f
                ? _relLead + Mathf.Sin(age * 0.9f) * 18f
                : _relLead - post * 30f;       // dopo il rilascio resta indietro
            // rincorsa piu' rapida nei primi _rush secondi, poi inseguimento morbido
            float rate = age < _rush ? 3.6f / _rush : 1.6f;
            // Frame-independent exponential approach to the target offset. The rush rate 3.6/_rush
            // closes about 97% of the gap in _rush seconds.
            _rel += (target - _rel) * (1f - Mathf.Exp(-rate * dt));
            // The sink speed grows with time since release, so depth ≈ 4.5·p² m. The 4 m point
            // where legs let go is reached after about 0.94 s.
            if (post > 0f) _sink += post * 9f * dt;
            var headP = TP(HeadS(m), 0f, -Depth - _sink);
            float d = m.Dist(headP);
            float a = Mathf.Clamp01(1f - d / 160f);
            m.ReqRumble(a * 0.8f * Alpha, headP);
            // Buzz pitch follows ship speed, with Stride (20) as the floor.
            m.ReqBuzz(a * 0.35f * Alpha, 55f + Mathf.Max(m.ship.Speed, Stride) * 0.6f, headP);
        }

        // Punto idx della sezione attorno all'asse c: i primi Half.Length a destra, gli altri specchiati.
        static Vector3 SecPt(int idx, Vector3 c, Vector3 right, Vector3 up, float sc)
        {
            int n = Half.Length;
            // Indices n..2n−1 walk the mirrored half backwards. With n = 8, index 8 maps to
            // Half[7] and index 15 to Half[0].
            var h = idx < n ? Half[idx] : Half[2 * n - 1 - idx];
            float side = idx < n ? 1f : -1f;
            return c + right * (h.x * side * Rx * sc) + up * (h.y * Ry * sc);
        }

        // Dove poggiano i piedi: sopra il muro se il bordo e' chiuso, altrimenti
        // sul ciglio della pista.
        static Vector3 WallGrip(CosmeticEvents m, float s, int side, out bool wall, out Vector3 outward)
        {
            TrackPath.Frame(s, out var c, out _, out var rtV, out var upV);
            float hw = TrackPath.HalfWidth(s);
            var edge = c + rtV * (side * hw);
            outward = rtV * side;
            // The feet count as being on a wall only where the edge is closed and the banking wall
            // is below 0.6. Otherwise they land on the edge.
            wall = !TrackPath.EdgeOpen(s, side) && TrackPath.HardBankWall01(s) < 0.6f;
            if (!wall) return edge;
            // Falls back to 1.6 berm and 1.2 wall height when there is no track renderer.
            float berm = (m.track != null ? m.track.bermVisual : 1.6f) * TrackPath.BermScale(s),
                  wh = (m.track != null ? m.track.wallHeight : 1.2f) * (1f - TrackPath.HardBankWall01(s));
            return edge + (upV + outward) * berm + upV * wh;
        }

        public override void Draw(CosmeticEvents m, float a)
        {
            float head = HeadS(m), t = age;
            // grip: finche' e' poco affondato le zampe si aggrappano ai bordi;
            // oltre 4 m restano sciolte sotto il corpo.
            float grip = Mathf.Clamp01(1f - _sink / 4f);
            int N = Half.Length * 2;
            var pf = _prev; var sb = _cur;
            bool havePrev = false;
            var body = A(Body, a);
            var hot = A(Hot, a);
            var leg = A(Leg, a);
            for (int i = 0; i < Segs; i++)
            {
                float s = head - i * SegLen;
                // Where there is no floor, the segment is skipped and the ridge chain breaks, so
                // no ridge is drawn across the gap.
                if (!TrackPath.HasFloor(s)) { havePrev = false; continue; }
                TrackPath.Frame(s, out var c, out var fwd, out var right, out var up);
                float sc = Mathf.Lerp(1.15f, 0.5f, i / (Segs - 1f));
                float sw = Mathf.Sin(t * 2.2f - i * 0.4f) * 1.2f;   // ondulazione
                // Each segment further back sinks an extra 3% of _sink.
                float drop = Depth + _sink + i * _sink * 0.03f;     // la coda affonda di piu'
                var pos = c + right * sw - up * drop;
                for (int k = 0; k < N; k++) sb[k] = SecPt(k, pos, right, up, sc);
                for (int k = 0; k < N; k++)
                    m.Seg(sb[k], sb[(k + 1) % N], body);
                // anello interno arretrato, a punti alterni
                var spine = pos - fwd * (SegLen * 0.45f);
                for (int k = 0; k < N; k += 2)
                    m.Seg(SecPt(k, spine, right, up, sc * 0.8f),
                          SecPt((k + 2) % N, spine, right, up, sc * 0.8f), A(body, 0.45f));
                if (havePrev)
                {
                    foreach (int k in Ridges)
                        m.Seg(pf[k], sb[k], A(body, 0.55f));
                }
                // The current section becomes the previous one for the ridges of the next segment.
                System.Array.Copy(sb, pf, N); havePrev = true;

                // aculei dorsali e laterali
                var spike = sb[7];
                m.Seg(spike, spike - up * (2.6f * sc) - fwd * 2.4f + right * 1.1f, hot);
                m.Seg(spike, spike - up * (2.6f * sc) - fwd * 2.4f - right * 1.1f, hot);
                for (int k = -1; k <= 1; k += 2)
                {
                    var tip = sb[k > 0 ? 3 : N - 4];
                    m.Seg(tip, tip + right * (k * 1.6f * sc) - fwd * 1.4f - up * 0.6f, A(hot, 0.8f));
                }

                // zampe: passo alternato, appoggio sul bordo o sul muro e slancio in avanti
                for (int k = -1; k <= 1; k += 2)
                {
                    // Alternates by segment and by side, so neighbouring legs are half a stride
                    // out of phase.
                    float row = (((i + (k > 0 ? 1 : 0)) & 1) == 0) ? 0.5f : 0f;
                    float q = s / Stride + row, rt = q - Mathf.Floor(q);
                    // A leg spends 70% of each 20 m stride planted and 30% swinging forward.
                    bool planted = rt < 0.7f;
                    float s2, lift = 0f;
                    if (planted)
                        s2 = s - (rt - 0.5f) * Stride;                               // in appoggio
                    else
                    {
                        float sp = (rt - 0.7f) / 0.3f;                               // slancio
                        s2 = Mathf.Lerp(s - 4f, s + 10f, sp);
                        lift = Mathf.Sin(sp * Mathf.PI);
                    }
                    TrackPath.Frame(s2, out _, out _, out _, out var c2);
                    var grip2 = WallGrip(m, s2, k, out bool wall, out var outward);
                    var cw = sb[k > 0 ? 2 : N - 3];          // attacco della zampa
                    var step = grip2 + outward * 3.5f - c2 * (wall ? 4.5f : 3f);
                    var peak = grip2 + outward * 2.2f + c2 * (lift * 2.5f);
                    var knee = grip2 + c2 * (0.7f + lift * 2.5f) - outward * 0.2f;
                    var highT = knee - outward * 1.1f - c2 * 0.9f;
                    float flap = Mathf.Sin(t * 11f + i * 1.7f + k);
                    var thigh = right * (k * (4f + flap)) - up * (2f - flap * 1.5f);
                    // Each leg point blends from a loose pose under the body (grip 0) to the grip
                    // pose on the wall or edge (grip 1).
                    var pTip = Vector3.Lerp(cw + thigh, step, grip);
                    var pMid = Vector3.Lerp(cw + thigh * 1.6f + fwd * flap, peak, grip);
                    var pKnee = Vector3.Lerp(cw + thigh * 2f, knee, grip);
                    var pHi = Vector3.Lerp(cw + thigh * 2.2f - up, highT, grip);
                    m.Seg(cw, pTip, leg);
                    m.Seg(pTip, pMid, leg);
                    m.Seg(pMid, pKnee, leg);
                    m.Seg(pKnee, pHi, A(hot, 0.9f));
                    m.Seg(pTip, pTip + outward * 0.9f - c2 * 0.6f, A(leg, 0.6f));
                    // The flash shows in the first quarter of the planted phase, and only while
                    // grip is above half.
                    if (planted && grip > 0.5f && rt < 0.25f)
                    {
                        var tap = A(Tap, a * (1f - rt / 0.25f) * grip);          // lampo all'appoggio
                        m.Seg(highT, highT, tap);
                        m.Seg(grip2 + outward * 0.4f, grip2 - outward * 0.6f, A(tap, 0.8f));
                    }
                }
            }
            DrawTail(m, head - (Segs - 1) * SegLen, a);
            DrawHead(m, head, a, grip);
        }

        // Coda sottile: tre segmenti che scendono, con due uncini.
        void DrawTail(CosmeticEvents m, float s, float a)
        {
            if (!TrackPath.HasFloor(s)) return;
            TrackPath.Frame(s, out var c, out var fwd, out var right, out var up);
            // Uses the same ripple phase as the last body segment, so the tail joins it.
            float sw = Mathf.Sin(age * 2.2f - (Segs - 1) * 0.4f) * 1.2f;
            var root = c + right * sw - up * (Depth + _sink * 1.6f);
            float wag = Mathf.Sin(age * 3f) * 1.5f;
            var q1 = root - fwd * 7f - up * 1.5f + right * wag;
            var q2 = q1 - fwd * 6f - up * 3f + right * wag;
            var q3 = q2 + fwd * 2f - up * 2.5f;
            var hot = A(Hot, a);
            m.Seg(root, q1, A(Body, a)); m.Seg(q1, q2, A(Body, a));
            m.Seg(q2, q3, hot);
            m.Seg(q1, q1 + right * 2f - up * 1.5f, A(hot, 0.7f));
            m.Seg(q1, q1 - right * 2f - up * 1.5f, A(hot, 0.7f));
        }

        // Testa: sezione maggiorata, muso a punta, cresta, mandibole che si aprono,
        // antenne appoggiate ai bordi della pista e quattro occhi per lato.
        void DrawHead(CosmeticEvents m, float head, float a, float grip)
        {
            if (!TrackPath.HasFloor(head)) return;
            TrackPath.Frame(head, out var c, out var fwd, out var right, out var up);
            float sw = Mathf.Sin(age * 2.2f) * 1.2f;
            var hc = c + right * sw - up * (Depth + _sink) + fwd * 5f;
            var body = A(Body, a * 1.15f);
            var hot = A(Hot, a);
            int N = Half.Length * 2;
            for (int k = 0; k < N; k++)
                m.Seg(SecPt(k, hc, right, up, 1.35f), SecPt((k + 1) % N, hc, right, up, 1.35f), body);
            var snout = hc + fwd * 8f + up * 0.3f;
            foreach (int k in SnoutRidges)
                m.Seg(SecPt(k, hc, right, up, 1.35f), snout, A(body, 0.8f));
            for (int k = -2; k <= 2; k++)                     // cresta
            {
                var cr = hc + fwd * (6.5f - Mathf.Abs(k) * 0.8f) + right * (k * 0.7f) + up * 0.9f;
                m.Seg(cr, cr + up * (1.4f - Mathf.Abs(k) * 0.25f) + fwd * 0.4f, hot);
            }
            float open = 0.5f + 0.5f * Mathf.Sin(age * 3.5f);
            float hw = TrackPath.HalfWidth(head);
            for (int k = -1; k <= 1; k += 2)
            {
                // mandibola
                var jr = hc + fwd * 5f + right * (k * 3.2f);
                var jm = jr + fwd * 5f + right * (k * (2.2f + open * 1.8f)) + up * 0.6f;
                var jt = jm + fwd * 4f - right * (k * (3.2f + open * 0.9f)) + up * 0.4f;
                m.Seg(jr, jm, body);
                m.Seg(jm, jt, hot);
                for (int n = 1; n <= 3; n++)
                {
                    var tooth = Vector3.Lerp(jr, jm, n / 4f);
                    m.Seg(tooth, tooth - right * (k * 0.9f) + fwd * 0.4f, A(hot, 0.8f));
                }
                // antenna fino al bordo della pista; si abbassa quando perde la presa
                var root = SecPt(k > 0 ? 3 : N - 4, hc, right, up, 1.35f);
                var a0 = TP(head + 2f, k * (hw + 5f), -2.5f);
                var a1 = TP(head - 3f, k * (hw + 6.5f), 4f);
                var a2 = TP(head - 9f, k * (hw + 4.5f), 8f);
                // The antennae drop by up to 6 m as grip goes to zero.
                var dn = up * ((1f - grip) * -6f);
                m.Seg(root, a0 + dn, body);
                m.Seg(a0 + dn, a1 + dn, body);
                m.Seg(a1 + dn, a2 + dn, hot);
                m.Seg(a0 + dn, a0 + dn + right * (k * 1.2f) + up * 1.5f, A(hot, 0.7f));
                // occhi a rombo
                for (int n = 0; n < 4; n++)
                {
                    var ec = hc + fwd * (6f - n * 0.9f) + right * (k * (1.1f + n * 0.8f)) + up * (1.9f - n * 0.25f);
                    float er = 0.42f - n * 0.06f;
                    float glow = 0.8f + 0.2f * Mathf.Sin(age * 9f + n + k);
                    var ecol = A(Eye, a * glow);
                    m.Seg(ec + fwd * er, ec + right * er * 0.7f, ecol);
                    m.Seg(ec + right * er * 0.7f, ec - fwd * er, ecol);
                    m.Seg(ec - fwd * er, ec - right * er * 0.7f, ecol);
                    m.Seg(ec - right * er * 0.7f, ec + fwd * er, ecol);
                    m.Seg(ec, ec, ecol);
                }
            }
        }
    }
}
