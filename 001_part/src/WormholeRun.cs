using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Wormhole event. Ahead of the zone the run is announced ("WORMHOLE") and the zone is published
/// as TrackPath.WormholeStartS/EndS, where the track curls into a tube. At the mouth (start + 50 m)
/// the ship is taken into warp: this component flies it down the tube above its top speed, steered
/// by the player (or by the autopilot), through gates whose opening sits at a lateral seeded by the
/// zone start. Crossing a gate outside its opening costs shield (ShipController.HitWarpGate). Near
/// the end of the zone the ship is released and drives out of the tube.
///
/// Zones come from `layout.wormholes`; without a layout they are scheduled at random, like the
/// obstacle runs. While a run is on, Active holds the other events back.
/// </summary>
public class WormholeRun : MonoBehaviour
{
    public ShipController ship;
    public ChaseCamera chaseCamera;
    public Camera vectorCamera;
    public SfxSound sfx;
    public Material beamMaterial;

    // Zone: the same lengths as the layout generator and the HUD map.
    const float ZoneLength = 1900f;
    const float Mouth = 50f;            // warp starts this far into the zone
    const float AnnounceLead = 700f;    // announce this far before the zone start
    const float ExitRun = 150f;         // the last metres of the zone are driven again
    // The zone is withdrawn this far past its end: beyond the road's flattening after the zone
    // (130 m) and the track drawn behind the ship.
    const float ExitClear = 220f;
    // Random scheduling (no layout).
    const float FirstDelayMin = 60f, FirstDelayMax = 100f;
    const float MinInterval = 120f, MaxInterval = 180f;
    const int MaxPerRace = 2;
    // Gates.
    const float GateSpacing = 120f;     // used when the layout gives none
    const float GapWidth = 5.5f;
    const float GateHeight = 3f;
    const float ShipHalf = 0.6f;        // half width of the ship for the gate test
    const float HitDamage = 0.2f;
    const float DrawAhead = 420f;
    // Warp flight.
    const float WarpBoost = 1.6f;       // warp speed over the unboosted top speed
    const float WarpAccel = 35f;
    const float SteerSpeed = 10f;       // lateral m/s at full stick
    const float EdgeMargin = 1.3f;
    const float AnnounceTime = 2.4f;
    static readonly Color GateColor = new Color(0.85f, 0.5f, 1.3f, 1f);
    static readonly Color HitColor = new Color(1f, 0.25f, 0.2f, 1f);
    static readonly Color WarningColor = new Color(0.85f, 0.5f, 1f, 1f);

    /// <summary>A run is announced or in progress.</summary>
    public static bool Active { get; private set; }

    enum Phase { Idle, Announce, Warp, Exit }

    Phase _phase;
    float _timer;
    int _runsThisRace;
    int _zoneIdx;
    float _start, _end;
    float _textT;
    float _lat, _speed, _entrySpeed;
    int _nextGate;
    readonly HashSet<int> _hitGates = new HashSet<int>();
    BeamMesh _beams;
    BeamMesh _text;

    void Start()
    {
        _beams = BeamMesh.Create("WormholeGates", transform, beamMaterial);
        // Detached and reset to identity so the world-space segments are drawn where computed.
        _beams.transform.SetParent(null);
        _beams.transform.position = Vector3.zero;
        _beams.transform.rotation = Quaternion.identity;
        _beams.transform.localScale = Vector3.one;
        _text = BeamMesh.Create("WormholeText", vectorCamera.transform, beamMaterial);
        // Same layer as the ship so the announce text renders with the vector camera.
        _text.gameObject.layer = ship.gameObject.layer;
        _text.Tint = WarningColor;
        _timer = Random.Range(FirstDelayMin, FirstDelayMax);
        if (ship != null) ship.OnRespawned += ResetAll;
    }

    void OnDestroy()
    {
        if (ship != null) ship.OnRespawned -= ResetAll;
        if (_beams != null) Destroy(_beams.gameObject);
        TrackPath.WormholeStartS = float.PositiveInfinity;
        TrackPath.WormholeEndS = float.NegativeInfinity;
        Active = false;
    }

    /// <summary>Drops any run; a ship still in warp is released where it is.</summary>
    public void ResetAll()
    {
        if (ship != null && ship.warp && !ship.IsDead) ship.ReleaseWarp(_lat, _speed, _entrySpeed);
        TrackPath.WormholeStartS = float.PositiveInfinity;
        TrackPath.WormholeEndS = float.NegativeInfinity;
        _phase = Phase.Idle;
        Active = false;
        _runsThisRace = 0;
        _zoneIdx = 0;
        _hitGates.Clear();
        _timer = Random.Range(FirstDelayMin, FirstDelayMax);
    }

    bool Racing => ship != null && ship.inputEnabled && !ship.IsDead && !ship.IsFalling && !ship.cinematic;

    // The zone and its margins must stay clear of Leap zones and hard banks and end before the
    // end of the world.
    bool ZoneFits(float start)
    {
        float end = start + ZoneLength;
        if (end + ExitClear + 300f > TrackPath.WorldEndS) return false;
        for (float x = start - 450f; x <= end + 550f; x += 150f)
            if (TrackPath.InLeapZone(x) || TrackPath.HardBank01(x) > 0f) return false;
        return true;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        // Death, fall, cinematic or disabled input abort the run.
        if (_phase != Phase.Idle && !Racing) { ResetAll(); return; }

        switch (_phase)
        {
            case Phase.Idle:
                if (TrackPath.Layout != null)
                {
                    var ws = TrackPath.Layout.wormholes;
                    while (ws != null && _zoneIdx < ws.Length && ship.DistanceS > ws[_zoneIdx] + ZoneLength) _zoneIdx++;
                    if (Racing && !ObstacleRun.Active && ws != null && _zoneIdx < ws.Length
                        && ship.DistanceS > ws[_zoneIdx] - AnnounceLead)
                        Announce(ws[_zoneIdx++]);
                }
                else if (Racing && !ObstacleRun.Active && _runsThisRace < MaxPerRace
                    && !TrackPath.InLeapZone(ship.DistanceS))
                {
                    _timer -= dt;
                    if (_timer <= 0f)
                    {
                        float start = ship.DistanceS + AnnounceLead;
                        // No room ahead: try again in 6 s instead of dropping the event.
                        if (!ZoneFits(start)) { _timer = 6f; break; }
                        _runsThisRace++;
                        Announce(start);
                    }
                }
                break;

            case Phase.Announce:
                _textT -= dt;
                if (ship.DistanceS >= _start + Mouth) EnterWarp();
                break;

            case Phase.Warp:
                // Warp speed builds up over the unboosted top speed; under the song script the
                // pace follows the plan instead.
                float target = Mathf.Max(_entrySpeed, ship.MaxSpeedUnboosted) * WarpBoost;
                _speed = Mathf.MoveTowards(_speed, target, WarpAccel * dt);
                if (SongPilot.Engaged) _speed = SongPilot.CommandSpeed(ship.DistanceS, _speed, dt);
                ship.WarpAdvance(_speed * dt);
                float s = ship.DistanceS;
                Steer(s, dt);
                // Every gate passed this frame is judged once, in order.
                while (Gate(_nextGate, out float gs, out float gap) && gs <= s)
                {
                    JudgeGate(_nextGate, gap);
                    _nextGate++;
                }
                PlaceShip(s);
                if (s >= _end - ExitRun)
                {
                    _phase = Phase.Exit;
                    ship.ReleaseWarp(_lat, _speed, _entrySpeed);
                    if (sfx != null) sfx.Phaser(1600f, 300f, 0.8f, 1.5f, sfx.blipVolume, 10f);
                }
                break;

            case Phase.Exit:
                if (ship.DistanceS > _end + ExitClear)
                {
                    TrackPath.WormholeStartS = float.PositiveInfinity;
                    TrackPath.WormholeEndS = float.NegativeInfinity;
                    _phase = Phase.Idle;
                    Active = false;
                    _timer = Random.Range(MinInterval, MaxInterval);
                }
                break;
        }
    }

    void Announce(float start)
    {
        _phase = Phase.Announce;
        Active = true;
        _start = start;
        _end = start + ZoneLength;
        TrackPath.WormholeStartS = _start;
        TrackPath.WormholeEndS = _end;
        _textT = AnnounceTime;
        _hitGates.Clear();
        if (sfx != null) sfx.Beep(320f, 900f, 0.5f, 2f, sfx.countdownVolume);
        RobotVoice.Say("WORMHOLE");
    }

    void EnterWarp()
    {
        _phase = Phase.Warp;
        ship.warp = true;
        _lat = ship.Lateral;
        _entrySpeed = ship.Speed;
        _speed = ship.Speed;
        // Gates already behind the ship (a late entry) are not judged.
        _nextGate = 0;
        while (Gate(_nextGate, out float gs, out _) && gs <= ship.DistanceS) _nextGate++;
        if (sfx != null) sfx.Phaser(200f, 1800f, 1.2f, 1.5f, sfx.blipVolume, 18f);
    }

    // --- gates: positions from the zone start and the index only ----------

    bool Gate(int i, out float gs, out float gapLat)
    {
        var layout = TrackPath.Layout;
        float spacing = layout != null && layout.wormholeGateSpacing > 0f ? layout.wormholeGateSpacing : GateSpacing;
        // Gates stand one spacing apart from the mouth on (a song stage spaces them a bar apart).
        gs = _start + Mouth + (i + 1) * spacing;
        // The opening is seeded by the zone start and the gate index, so the pattern is the same
        // on every run of the same zone.
        int h = (int)(_start * 0.37f) + i * 17;
        float range = Mathf.Max(TrackPath.HalfWidth(gs) - GapWidth * 0.5f - 0.5f, 0f);
        gapLat = (H(h, 1) * 2f - 1f) * range;
        // The last gate stands 40 m before the release point.
        return gs < _end - ExitRun - 40f;
    }

    static float H(int i, int salt)
    {
        float v = Mathf.Sin(i * 127.1f + salt * 311.7f) * 43758.5453f;
        return v - Mathf.Floor(v);
    }

    void JudgeGate(int i, float gap)
    {
        if (Mathf.Abs(_lat - gap) > GapWidth * 0.5f - ShipHalf)
        {
            ship.HitWarpGate(HitDamage);
            _hitGates.Add(i);
            if (sfx != null) sfx.Beep(160f, 60f, 0.35f, 2f, sfx.weaponVolume);
        }
        else if (sfx != null) sfx.Beep(700f, 1400f, 0.1f, 1.2f, sfx.blipVolume);
    }

    // --- warp flight -------------------------------------------------------

    void Steer(float s, float dt)
    {
        float lim = Mathf.Max(TrackPath.HalfWidth(s) - EdgeMargin, 0f);
        if (ship.AutoPiloted)
        {
            // The autopilot heads for the next opening; the gate the song script misses is aimed
            // one opening width into its panel, toward the track centre.
            if (Gate(_nextGate, out _, out float gap))
            {
                float aim = _nextGate == SongPilot.WormholeGateMiss ? gap - Mathf.Sign(gap) * GapWidth : gap;
                _lat = Mathf.MoveTowards(_lat, aim, SteerSpeed * dt);
            }
        }
        else _lat += GameInput.Steer() * SteerSpeed * dt;
        _lat = Mathf.Clamp(_lat, -lim, lim);
    }

    /// <summary>The ship's pose at s, curled with the tube as ShipController does.</summary>
    void PlaceShip(float s)
    {
        TrackPath.Frame(s, out Vector3 c, out Vector3 fwd, out Vector3 right, out Vector3 up);
        Vector3 pos = c + right * _lat + up * ship.hoverHeight;
        Quaternion rot = Quaternion.LookRotation(fwd, up);
        if (TrackPath.WormholeCurl01(s) > 0f)
        {
            pos = TrackPath.WormholeWarpPoint(s, pos, c, fwd, right, up);
            float twist = TrackPath.WormholeWarpAngle(s, _lat);
            rot = Quaternion.AngleAxis(-twist * Mathf.Rad2Deg, fwd) * rot;
        }
        ship.transform.position = pos;
        ship.transform.rotation = rot;
    }

    // --- drawing -------------------------------------------------------------

    // Frame of the gate being drawn.
    float _gS;
    Vector3 _gC, _gF, _gR, _gU;
    bool _gCurl;

    void LateUpdate()
    {
        _beams.Clear();
        if (_phase == Phase.Announce || _phase == Phase.Warp)
        {
            float ps = ship.DistanceS;
            for (int i = 0; Gate(i, out float gs, out float gap); i++)
            {
                if (gs < ps - 10f) continue;
                if (gs > ps + DrawAhead) break;
                DrawGate(i, gs, gap);
            }
        }
        _beams.Apply();

        _text.Clear();
        if (_phase == Phase.Announce && _textT > 0f && vectorCamera != null && !ChaseCamera.CinematicNow)
        {
            // Height of the view at distance 1, so text size follows the field of view.
            float h = 2f * Mathf.Tan(vectorCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float flash = Mathf.Sin(Time.time * 9f) > 0f ? 1f : 0.25f;
            float sz = h * 0.055f, intensity = sz * 0.45f;
            VectorFont.Draw(_text, "WORMHOLE", -VectorFont.Measure("WORMHOLE", sz, intensity) * 0.5f,
                h * 0.4f, 2f, sz, h * 0.085f, intensity, flash);
        }
        _text.Apply();
    }

    /// <summary>Two panels across the tube, one each side of the opening.</summary>
    void DrawGate(int i, float gs, float gap)
    {
        TrackPath.Frame(gs, out _gC, out _gF, out _gR, out _gU);
        _gS = gs;
        _gCurl = TrackPath.WormholeCurl01(gs) > 0f;
        float hw = TrackPath.HalfWidth(gs);
        Color col = _hitGates.Contains(i) ? HitColor : GateColor;
        col.a = 0.7f + 0.3f * Mathf.Sin(Time.time * 7f + i * 1.3f);
        DrawPanel(-hw, gap - GapWidth * 0.5f, col);
        DrawPanel(gap + GapWidth * 0.5f, hw, col);
    }

    void DrawPanel(float x0, float x1, Color col)
    {
        if (x1 - x0 < 0.05f) return;
        // Bottom and top edges are split every 1.5 m or less so they follow the tube's curl.
        int n = Mathf.Max(1, Mathf.CeilToInt((x1 - x0) / 1.5f));
        Vector3 pb = Point(x0, 0f), pt = Point(x0, GateHeight);
        _beams.AddSegment(pb, pt, col);
        for (int k = 1; k <= n; k++)
        {
            float x = Mathf.Lerp(x0, x1, (float)k / n);
            Vector3 nb = Point(x, 0f), nt = Point(x, GateHeight);
            _beams.AddSegment(pb, nb, col);
            _beams.AddSegment(pt, nt, col);
            pb = nb; pt = nt;
        }
        _beams.AddSegment(pb, pt, col);
        // Diagonal: reads as a panel, not an empty frame.
        _beams.AddSegment(Point(x0, 0f), pt, col * 0.6f);
    }

    /// <summary>Point at lateral x and height y on the current gate, warped onto the tube.</summary>
    Vector3 Point(float x, float y)
    {
        Vector3 p = _gC + _gR * x + _gU * y;
        return _gCurl ? TrackPath.WormholeWarpPoint(_gS, p, _gC, _gF, _gR, _gU) : p;
    }
}
