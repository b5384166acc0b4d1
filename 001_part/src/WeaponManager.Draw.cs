/*
 * Draws every weapon visual for one frame into the shared beam mesh _w: pads and turret pads near
 * the ship, projectiles by kind, spark bursts, EMP jam arcs, shield cages and the missile lock
 * reticle. Draw is the only entry point, and it also advances spark motion and the cage fade and
 * blow timers, so it keeps state between frames. Pads and track-bound projectiles are placed
 * through TrackPath.Frame from track distance, lateral offset and height, while sparks, cages and
 * the reticle work in world space.
 */
# nullable enable
using UnityEngine;

// Weapon pad, effect and projectile rendering, split from WeaponManager.cs.
public partial class WeaponManager
{
    /// <summary>
    /// Player cage opacity: while the ship is falling or dead it drops toward 0 at a rate that
    /// empties it in BlowDur seconds; otherwise it snaps back to 1.
    /// </summary>
    float _cageA = 1f;
    readonly float[] _rivalCageA = new float[MaxRivals];
    /// <summary>
    /// Player shield charge count seen last frame, so TrackBlow can tell a lost charge from a
    /// gained one.
    /// </summary>
    int _plPrevCharges;
    /// <summary>
    /// Seconds since the player last lost a shield charge; starting at BlowDur (0.7) means no blow
    /// ring shows before the first loss.
    /// </summary>
    float _plBlowT = 0.7f;
    readonly int[] _rivalPrevCharges = new int[MaxRivals];
    /// <summary>
    /// Per-rival blow timers, all starting at BlowDur so no rival shows a blow ring at first.
    /// </summary>
    readonly float[] _rivalBlowT = new float[] { 0.7f, 0.7f, 0.7f, 0.7f, 0.7f, 0.7f, 0.7f, 0.7f };

    /// <summary>
    /// Called from LateUpdate between _w.Clear and _w.Apply, and only while the opponent manager is
    /// active, so sparks age and cage timers advance only then; dt drives that motion, not the
    /// drawing.
    /// </summary>
    void Draw(OpponentManager om, float dt)
    {
        float ps = ship.DistanceS;
        float t = _time;

        // -------- pads: hexagon + revolving icon, amber --------
        CollectPads(ps - PadDrawBehind, ps + PadDrawAhead);

        // Taken pads glow at a fixed PadTakenGlow; the others pulse between 0.5 and 1.0, with a
        // phase offset by track distance so neighbouring pads do not pulse together. Only the
        // player's taken set dims a pad.
        foreach (var p in _pads)
        {
            bool pl = _playerTaken.Contains(p.id);
            Color pc = Amber * (pl ? PadTakenGlow : 0.75f + 0.25f * Mathf.Sin(t * 5f + p.s));
            TrackPath.Frame(p.s, out Vector3 pos, out Vector3 tg, out Vector3 rt, out Vector3 up);
            Vector3 c = pos + rt * p.lat + up * PadLift;
            Vector3 prev = Vector3.zero;
            // Seven vertices, with v = 6 landing back on angle 2π, close the outline, and the v >
            // 0 check draws exactly six edges.
            for (int v = 0; v <= 6; v++)
            {
                float ang = v * Mathf.PI / 3f; // flat-top hexagon
                Vector3 pz = c + rt * (Mathf.Cos(ang) * padRadius) + tg * (Mathf.Sin(ang) * padRadius);
                if (v > 0) _w.AddSegment(prev, pz, pc);
                prev = pz;
            }
            // Icon scale follows the pad radius: the default padRadius of 3 gives 0.7 * 3 / 2.1 =
            // 1.0.
            float sc = 0.7f * padRadius / 2.1f;
            Vector3 ic = c + up * (PadIconLift + sc);
            Quaternion iq = Quaternion.AngleAxis(t * PadIconSpin, up);
            // WeaponType.None marks a random pad whose weapon is rolled only at pickup.
            if (p.weapon != WeaponType.None) Weapons.DrawIcon(_w, p.weapon, ic, iq * rt, up, sc, pc);
            else
            {
                // random pad: a spinning diamond with a vertical bar
                Vector3 faceN = iq * rt;
                // A four-segment full ring forms the diamond.
                Weapons.Ring(_w, ic, faceN, up, sc, 0f, 360f, 4, pc);
                _w.AddSegment(ic - up * 0.17f, ic + up * 0.17f, pc);
            }
        }

        // -------- pad della TORRETTA: pick-up che carica la torretta;
        // spento se gia' raccolto o se la torretta e' gia' carica.
        if (TurretMode.Instance != null && !SongStage.Choreo)
        {
            // Same window as the classic pads, walked in turretCell steps: with ps 1000 the window
            // 970..1260 covers cells 0 and 1, and TurretPadInCell rejects cell 0.
            float pLo = ps - PadDrawBehind;
            float pHi = ps + PadDrawAhead;
            int tn0 = Mathf.FloorToInt(pLo / turretCell);
            int tn1 = Mathf.FloorToInt(pHi / turretCell);
            for (int k = tn0; k <= tn1; k++)
            {
                if (!TurretPadInCell(k, out float tts, out float ttl)) continue;
                // A cell can overlap the window while its pad lies outside it.
                if (tts < pLo || tts > pHi) continue;
                // Turret pad ids are offset by TurretPadId so they share _playerTaken with classic
                // pad ids; a pad also shows as spent while the turret is charged or engaged.
                bool avail = !_playerTaken.Contains(TurretPadId + k) && !TurretMode.Instance.HasCharge &&
                             !TurretMode.Engaged;
                float tv = avail ? 0.75f + 0.25f * Mathf.Sin(t * TurretPadPulse + tts) : PadTakenGlow;
                Color tcol = TurretGreen * tv;
                TrackPath.Frame(tts, out Vector3 tpos, out Vector3 ttg, out Vector3 trt, out Vector3 tup);
                Vector3 tcen = tpos + trt * ttl + tup * PadLift;
                // Square outline with its corners on the track tangent and right axes,
                // TurretPadScale times the pad radius from the centre.
                float E = padRadius * TurretPadScale;
                Vector3 ea = tcen + ttg * E, eb = tcen + trt * E;
                Vector3 ec = tcen - ttg * E, ed = tcen - trt * E;
                _w.AddSegment(ea, eb, tcol); _w.AddSegment(eb, ec, tcol);
                _w.AddSegment(ec, ed, tcol); _w.AddSegment(ed, ea, tcol);
                float tsc = 0.7f * padRadius / 2.1f;
                Quaternion tq = Quaternion.AngleAxis(t * PadIconSpin, tup);
                Weapons.DrawTurretIcon(_w, tcen + tup * (PadIconLift + tsc), tq * trt, tup, tsc, tcol);
            }
        }

        // -------- projectiles --------
        foreach (Proj p in _proj)
        {
            // Bullets live in world space (wp, wv); missiles, mines and EMPs are kept in track
            // coordinates and mapped through TrackPath every frame.
            switch (p.kind)
            {
                case PKind.Bullet:
                { // a bright dash along the velocity + two thin side traces
                    // Turret bullets carry the ship's velocity in wv, so their barrel direction
                    // tdir orients the streak.
                    Vector3 bDir = p.turret ? p.tdir : p.wv.normalized;
                    _w.AddSegment(p.wp, p.wp - bDir * 6f, p.col * 2f);
                    // velocity-aligned head: side = up x dir (no roll twist)
                    Vector3 side = Vector3.Cross(Vector3.up, bDir);
                    Vector3 so = (side.normalized) * 0.12f;
                    _w.AddSegment(p.wp + so, p.wp - bDir * 3f + so, p.col * 0.9f);
                    _w.AddSegment(p.wp - so, p.wp - bDir * 3f - so, p.col * 0.9f);
                    break;
                }
                case PKind.Missile:
                {
                    // freccetta appuntita con piume a coda + scia che resta
                    // dove e' passata (~0.3s).
                    Vector3 nose = TrackPoint(p.s + 1.8f, p.lat, p.h);
                    Vector3 tail = TrackPoint(p.s - 1.4f, p.lat, p.h);
                    Vector3 tg, rt, up;
                    TrackPath.Frame(p.s, out _, out tg, out rt, out up);
                    _w.AddSegment(tail, nose, p.col * 1.5f);
                    // Fins start at the tail and sweep back by 20% of the body length, 0.35 to
                    // each side and 0.2 up.
                    _w.AddSegment(tail, tail - (nose - tail) * 0.2f + rt * 0.35f + up * 0.2f, p.col);
                    _w.AddSegment(tail, tail - (nose - tail) * 0.2f - rt * 0.35f + up * 0.2f, p.col);
                    Vector3 pv = tail;
                    for (int k = 0; k < p.trN; k++)
                    {
                        // trW is the next write slot, so trW - 1 - k is the k-th newest sample;
                        // adding twice the length keeps the value positive before the modulo. With
                        // trW 0 and k 0: (0 - 1 + 20) % 10 = 9.
                        int ti = (p.trW - 1 - k + p.trS.Length * 2) % p.trS.Length;
                        Vector3 tp = TrackPoint(p.trS[ti], p.trL[ti], p.h);
                        // Brightness falls linearly with age: k 0 gets 0.6 and k 9 gets 0.06 of
                        // the missile colour; all trail points reuse the current height.
                        _w.AddSegment(pv, tp, p.col * (0.6f * (1f - (float)k / p.trS.Length)));
                        pv = tp;
                    }
                    break;
                }
                case PKind.Mine:
                {
                    TrackPath.Frame(p.s, out Vector3 pos, out Vector3 tg, out Vector3 rt, out Vector3 up);
                    Vector3 c = pos + rt * p.lat + up * p.h;
                    Quaternion mq = Quaternion.AngleAxis(t * 120f, up);
                    // dim while arming, then blinking
                    float bl = p.age < 0.6f ? 0.6f : Mathf.Sin(t * 14f) > 0f ? 1.4f : 0.5f;
                    Weapons.DrawIcon(_w, WeaponType.Mine, c, mq * rt, mq * tg, 1.6f, p.col * bl);
                    Weapons.DrawIcon(_w, WeaponType.Mine, c + up * 0.6f, mq * rt, up, 0.9f, p.col * bl * 0.7f);
                    // expanding proximity ring
                    float ph = Mathf.Repeat(t * 1.5f, 1f);
                    float rr = 2.2f + 0.6f * ph;
                    Weapons.Ring(_w, c, rt, tg, rr, 0f, 360f, 16, p.col * (0.9f * (1f - ph)));
                    // The upright stalk is 2.6 tall and turns red during the bright blink phase.
                    _w.AddSegment(c, c + up * 2.6f, (bl > 1f ? Red : p.col) * bl);
                    break;
                }
                case PKind.Emp:
                {
                    // fade runs from 1 at launch to 0 at the end of the EMP's life.
                    float fade = 1f - p.age / p.life;
                    // p.r is grown by StepEmp, so the drawn dome matches the radius used for
                    // jamming.
                    float er = p.r;
                    Color ec = p.col * (1.5f * fade);
                    TrackPath.Frame(p.s, out Vector3 pos, out Vector3 tg, out Vector3 rt, out Vector3 up);
                    Vector3 c = pos + rt * p.lat + up * 0.4f;
                    // three rotating rings stacked into a dome
                    for (int i = 0; i < 3; i++)
                    {
                        // Rings shrink to 78% and 56% of the radius and rise onto a half-ellipsoid
                        // of height 0.45 r: offsets 0, about 0.28 r and about 0.37 r. All three
                        // turn 40 degrees per second.
                        float f = 1f - i * 0.22f;
                        float off = er * 0.45f * Mathf.Sqrt(1f - f * f);
                        Weapons.Ring(_w, c + up * off, rt, tg, er * f, t * 40f, t * 40f + 360f, 40,
                            i == 0 ? ec : ec * 0.55f);
                    }
                    // four meridian arcs over the dome
                    for (int i = 0; i < 4; i++)
                    {
                        // Arcs sit 45 degrees apart and the set turns at 0.8 rad/s; each climbs in
                        // 8 steps from the rim to the top at 0.45 r.
                        float ang = i * Mathf.PI * 0.25f + t * 0.8f;
                        Vector3 along = rt * Mathf.Cos(ang) + tg * Mathf.Sin(ang);
                        Vector3 far = c + along * er;
                        for (int k = 1; k <= 8; k++)
                        {
                            float q = k / 8f * Mathf.PI * 0.5f;
                            Vector3 mid = c + along * (er * Mathf.Cos(q)) + up * (er * 0.45f * Mathf.Sin(q));
                            _w.AddSegment(far, mid, ec * 0.5f);
                            far = mid;
                        }
                    }
                    // five jagged bolts running outward
                    for (int i = 0; i < 5; i++)
                    {
                        // Bolts are re-randomised every frame with UnityEngine.Random, so they
                        // flicker and leave the Rand sequence untouched.
                        float ang = Random.value * Mathf.PI * 2f;
                        Vector3 along = rt * Mathf.Cos(ang) + tg * Mathf.Sin(ang);
                        Vector3 prev = c + up * 0.6f;
                        for (int k = 1; k <= 5; k++)
                        {
                            // Each bolt reaches the full radius in five hops, jittering up to ±0.8
                            // vertically and ±1.2 sideways.
                            Vector3 next = c + along * (er * k / 5f) +
                                    up * (0.6f + (Random.value - 0.5f) * 1.6f) +
                                    Vector3.Cross(along, up) * ((Random.value - 0.5f) * 2.4f);
                            _w.AddSegment(prev, next, Color.white * (1.2f * fade));
                            prev = next;
                        }
                    }
                    break;
                }
            }
        }

        // -------- spark bursts --------
        for (int i = _sparks.Count - 1; i >= 0; i--)
        {
            // Spark is a struct, so the copy is changed and written back below; the backward loop
            // keeps RemoveAt from skipping entries.
            Spark e = _sparks[i];
            e.life -= dt;
            if (e.life <= 0f) { _sparks.RemoveAt(i); continue; }
            // Drag: at dt 0.016 the velocity keeps 96% per frame.
            e.v *= 1f - 2.5f * dt;
            e.p += e.v * dt;
            _sparks[i] = e;
            float a = e.life / e.max;
            // Streak length is 0.04 s of travel, and brightness is 1.4 times the remaining share
            // of life.
            _w.AddSegment(e.p, e.p - e.v * 0.04f, e.c * (a * 1.4f));
        }

        Transform? cam = vectorCamera != null ? vectorCamera.transform : null;

        // ---- EMP jam visuals: arcs over anybody jammed ----
        if (ship.JamLeft > 0f && !CockpitView.Visible && !ship.IsDead && !ship.IsFalling)
            DrawJamArcs(ship.transform, Cyan);
        if (om.Running)
            foreach (OpponentManager.Opponent jo in om.All)
            {
                if (jo.jamT > 0f && jo.tf != null && jo.tf.gameObject.activeInHierarchy && jo.deadT <= 0f)
                    DrawJamArcs(jo.tf, Cyan);
            }

        // ---- energy cage (player, and active rivals) ----
        _cageA = ship.IsFalling || ship.IsDead ? Mathf.MoveTowards(_cageA, 0f, dt / BlowDur) : 1f;
        TrackBlow(ship.WeaponShield, ref _plPrevCharges, ref _plBlowT, dt);
        bool firstPersonCam = CockpitView.Visible && ChaseCamera.RivalCockpitNow < 0;
        if ((ship.WeaponShield > 0 || _plBlowT < BlowDur) && _cageA > 0.01f)
            DrawCage(ship.transform, ship.WeaponShield,
                Cyan * ((1f + 1.5f * _shieldFlash) * _cageA * (firstPersonCam ? 0.6f : 1f)),
                t, _plBlowT, firstPersonCam ? 1.7f : 1f);
        // Without a vector camera, drawing ends after the player cage, so rival cages and the
        // reticle are not drawn.
        if (cam == null) return;

        if (om.Running)
            for (int i = 0; i < om.All.Count && i < 8; i++)
            {
                var o = om.All[i];
                bool dying = o.dieAnimT > 0f;
                _rivalCageA[i] = dying ? Mathf.MoveTowards(_rivalCageA[i], 0f, dt / BlowDur) : 1f;
                // Timers advance before the liveness check so they stay in step for rivals skipped
                // this frame.
                TrackBlow(o.shieldCharges, ref _rivalPrevCharges[i], ref _rivalBlowT[i], dt);
                // Dead rivals are skipped, except those still in their death animation with deadT
                // not yet running, whose cage keeps fading.
                if (!RivalAlive(i, out _) && !(dying && o.deadT <= 0f)) continue;
                if ((o.shieldCharges > 0 || _rivalBlowT[i] < BlowDur) && o.tf != null &&
                    o.tf.gameObject.activeInHierarchy && _rivalCageA[i] > 0.01f)
                    DrawCage(o.tf, o.shieldCharges, o.col * ((1f + 1.2f * o.hitFlash) * _rivalCageA[i]),
                        t, _rivalBlowT[i], 1f);
            }

        // ---- lock-on reticle on target ----
        if (PlayerWeapon == WeaponType.Missile && _lockTarget >= 0 && !ChaseCamera.CinematicNow)
        {
            if (_lockTarget == BossTarget)
            {
                if (Boss != null) DrawReticle(Boss.WorldCenter, cam);
            }
            else if (RivalAlive(_lockTarget, out OpponentManager.Opponent lo))
                DrawReticle(lo.tf.position + lo.tf.up * 0.4f, cam);
        }
    }

    // A lost charge blows (blowT from 0 to BlowDur); a regained one skips
    // the blow.
    static void TrackBlow(int charges, ref int prev, ref float blowT, float dt)
    {
        // A drop restarts the blow at 0; a gain jumps straight to BlowDur so nothing animates; no
        // change advances the timer up to BlowDur. Example: charges 3 to 2 sets blowT to 0, and
        // 0.35 s later the blown ring is halfway through.
        if (charges < prev) blowT = 0f;
        else if (charges > prev) blowT = BlowDur;
        else blowT = Mathf.Min(blowT + dt, BlowDur);
        prev = charges;
    }

    // Per-shell tilt (radians) of the gyroscope rings.
    static readonly Vector2[] GyroAxes = new Vector2[]
    {
        new Vector2(0f, 0f),
        new Vector2(1.1f, 0.5f),
        new Vector2(-1.1f, -0.5f),
    };

    // Gyroscope cage: one spinning ring per charge. A ring just lost
    // expands outward, whitens and fades over BlowDur.
    void DrawCage(Transform tf, int charges, Color c, float t, float blowT, float scale = 1f)
    {
        // While a blow runs, one extra shell is drawn for the ring just lost: 2 charges with blowT
        // 0.3 gives 3 shells, slot 2 being the blown one.
        int shells = Mathf.Max(charges, blowT < BlowDur ? charges + 1 : 0);
        for (int slot = 0; slot < shells; slot++)
        {
            bool blown = slot >= charges;
            float bt = blowT / BlowDur;
            // A blown ring grows from 1 to 2.2 times its size; intact rings step out 8% per group
            // of three slots (integer slot / 3), so slots 0 to 2 share one size.
            float push = blown ? 1f + 1.2f * bt : 1f + 0.08f * (slot / 3);
            Color col = blown ? Color.Lerp(c, Color.white, 0.6f) * (1.3f * (1f - bt))
                              : c * (slot == charges - 1 ? 1f : 0.6f);
            Vector2 ax = GyroAxes[slot % GyroAxes.Length];
            // Each ring yaws at 0.3 rad/s, alternating direction by slot, and pitches at 0.9 + 0.4
            // * slot rad/s, so no two rings turn in step.
            Quaternion rot = Quaternion.AngleAxis((ax.y + t * 0.3f * (slot % 2 == 0 ? -1f : 1f)) * Mathf.Rad2Deg, Vector3.up) *
                             Quaternion.AngleAxis((ax.x + t * (0.9f + slot * 0.4f)) * Mathf.Rad2Deg, Vector3.right);
            Vector3 prev = Vector3.zero;
            // 29 points give 28 segments, with k = 28 closing the loop.
            for (int k = 0; k <= 28; k++)
            {
                float ang = k * Mathf.PI * 2f / 28f;
                Vector3 lp = rot * new Vector3(Mathf.Cos(ang) * 2.1f * push, Mathf.Sin(ang) * 1.05f * push, 0f) * scale;
                // The ellipse is lifted 0.3 and stretched 1.25 along local z, then placed by the
                // ship's transform, so the cage follows its position, rotation and scale.
                Vector3 p = tf.TransformPoint(new Vector3(lp.x, 0.3f + lp.y, lp.z * 1.25f));
                if (k > 0) _w.AddSegment(prev, p, col);
                prev = p;
            }
        }
    }

    // Spinning diamond that shrinks onto the target while locking; once
    // locked it stops, gains four ticks and a "LOCK" label.
    void DrawReticle(Vector3 target, Transform cam)
    {
        Vector3 right = cam.right, up = cam.up;
        float dist = Vector3.Distance(cam.position, target);
        float lock01 = Mathf.Clamp01(_lockT / LockTime);
        bool locked = lock01 >= 1f;
        // Size scales with distance, which keeps the screen size roughly constant, and shrinks
        // from 2.2 to 1 times as the lock builds: at 100 m and half locked, 100 * 0.035 * 1.6 =
        // 5.6.
        float size = dist * 0.035f * Mathf.Lerp(2.2f, 1f, lock01);
        float spin = locked ? 0f : _time * 4f;
        // a and b are perpendicular half-diagonals in the camera plane, rotated by spin.
        Vector3 a = (right * Mathf.Cos(spin) + up * Mathf.Sin(spin)) * size;
        Vector3 b = (-right * Mathf.Sin(spin) + up * Mathf.Cos(spin)) * size;
        Color col = locked ? Red * 1.4f : Red * 0.7f;
        _w.AddSegment(target + b, target + a, col);
        _w.AddSegment(target + a, target - b, col);
        _w.AddSegment(target - b, target - a, col);
        _w.AddSegment(target - a, target + b, col);
        if (!locked) return;

        // Each tick runs from one tick length beyond the diamond corner to 0.4 of a tick inside
        // it.
        float tick = size * 0.45f;
        _w.AddSegment(target + up * (size + tick), target + up * (size - tick * 0.4f), col);
        _w.AddSegment(target - up * (size + tick), target - up * (size - tick * 0.4f), col);
        _w.AddSegment(target + right * (size + tick), target + right * (size - tick * 0.4f), col);
        _w.AddSegment(target - right * (size + tick), target - right * (size - tick * 0.4f), col);

        float height = size * 0.32f;
        float advance = size * 0.5f;
        float stroke = height * 0.45f;
        // The label sits above the top tick and is centred by subtracting half its measured width.
        Vector3 at = target + up * (size + tick + advance * 0.4f) -
                     right * (VectorFont.Measure("LOCK", height, stroke) * 0.5f);
        VectorFont.DrawOriented(_w, "LOCK", at, right, up, height, advance, stroke, col);
    }


    // ---------------- EMP ----------------

    // Random electric zig-zags around a jammed ship.
    void DrawJamArcs(Transform tf, Color col)
    {
        // Four arcs, each of four segments, start at random points in a 3 by 1.2 by 3 local box
        // around the ship.
        for (int i = 0; i < 4; i++)
        {
            Vector3 p = tf.TransformPoint(new Vector3(
                (Random.value - 0.5f) * 3f,
                Random.value * 1.2f,
                (Random.value - 0.5f) * 3f));
            for (int k = 0; k < 4; k++)
            {
                Vector3 q = p + new Vector3(
                    (Random.value - 0.5f) * 1.4f,
                    (Random.value - 0.5f) * 1.2f,
                    (Random.value - 0.5f) * 1.4f);
                // Colours alternate between white and the given colour; UnityEngine.Random
                // reshapes the arcs every frame and leaves the Rand sequence untouched.
                _w.AddSegment(p, q, (k % 2 == 0 ? Color.white : col) * 1.3f);
                p = q;
            }
        }
    }

}
