/*
 * Draws the race HUD each frame as glowing line segments on a plane at depth `distance` in front
 * of the parent camera. Start finds the camera and managers and creates two BeamMesh objects: one
 * for the pilot face and its readout, one for everything else. LateUpdate clears the face mesh,
 * runs the HUD pass and then applies the face mesh. The HUD pass clears the main mesh and draws
 * one of three sets: a reduced set in cockpit view, nothing during cinematics, or the full HUD of
 * gauges, timer, score, status lines, weapon slot, warnings and turret overlay. Text lines are
 * cached in fields and rebuilt only when the value they show changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Vector HUD drawn in 3D on planes in front of the vector camera, via BeamMesh.
/// Update: indicators (shield bar, speed bar, checkpoint timer and progress, score, booster multiplier,
/// invictus countdown, projectile code challenge) and the transient messages (checkpoint result popup,
/// gate notices, incoming missile warning).
/// </summary>
public class VectorHUD : MonoBehaviour
{
    /// <summary>
    /// Needed for any drawing: the HUD pass returns at once without it. The respawn handler is
    /// subscribed in Start only if this is already set then.
    /// </summary>
    public ShipController ship;
    public Material beamMaterial;
    /// <summary>
    /// Left empty, Start fills this and `music` with the first matching object found in the scene.
    /// </summary>
    public CheckpointManager checkpoints;
    public MusicPlayer music;
    /// <summary>Blasting notice: shown this much time after the HUD is enabled.</summary>
    const float MusicLabelDelay = 3f;
    /// <summary>Blasting notice: how long it stays visible, then fades out.</summary>
    const float MusicLabelHold = 5.0f, MusicLabelFade = 0.9f;

    /// <summary>
    /// Every HUD point is placed at depth `distance`, and every size is a fraction of the visible
    /// half extent at that depth, so changing this moves the plane without changing the HUD's size
    /// on screen.
    /// </summary>
    [Header("Layout")]
    [Tooltip("Distanza del piano HUD dalla camera (unita' mondo).")]
    public float distance = 2f;
    /// <summary>
    /// Compared against ship.Shield01, a 0..1 fraction, so 0.25 means a quarter of full shield.
    /// </summary>
    [Tooltip("Sotto questa frazione di scudo l'indicatore lampeggia fisso (in sync con SfxSound.lowShieldThreshold).")]
    public float lowShieldThreshold = 0.25f;
    /// <summary>
    /// Tick count for every segmented gauge. A tick is lit when its centre fraction is at or below
    /// the gauge value: with 12 ticks and value 0.5, tick 5 (centre 0.458) is lit and tick 6
    /// (centre 0.542) is not, so 6 are lit.
    /// </summary>
    public int ticks = 12;
    /// <summary>
    /// Intensity of the unlit ticks, so the empty part of a gauge stays faintly visible.
    /// </summary>
    [Range(0f, 0.4f)]
    public float ghostIntensity = 0.12f;

    [Header("Punteggio")]
    public int scoreDigits = 6;

    /// <summary>
    /// Main HUD mesh; it is null until Start has run.
    /// </summary>
    public BeamMesh Beams => _beams;

    // Runtime state.
    float _hudTime;
    /// <summary>
    /// Camera found in Start; its field of view and aspect set the plane's half extents each frame.
    /// </summary>
    Camera _cam;
    BeamMesh _beams;
    /// <summary>
    /// Seconds left of the hit blink on the shield gauge. Any drop in shield sets it to 0.5 and it
    /// counts down to 0.
    /// </summary>
    float _blink;
    /// <summary>
    /// Shield value from the previous frame, used to spot a drop.
    /// </summary>
    float _prevShield = 1f;

    /// <summary>
    /// Text and remaining seconds of the pickup popup. Only one popup exists at a time.
    /// </summary>
    string _popupText;
    float _popupT;
    /// <summary>
    /// Cached text lines, each rebuilt only when its key field no longer matches.
    /// </summary>
    string _cpLine, _multLine, _takeoffLine, _invLine, _mcLine, _blastLine, _cpStage;
    /// <summary>
    /// Keys start at -1 so the first comparison always rebuilds the line.
    /// </summary>
    int _cpLineKey = -1, _invLineKey = -1, _mcLineKey = -1;
    /// <summary>
    /// Float key compared by exact equality against the current score multiplier.
    /// </summary>
    float _multLineKey = -1f;
    /// <summary>
    /// Text and remaining seconds of the upper-screen notice.
    /// </summary>
    string _noticeText;
    float _noticeT;
    /// <summary>
    /// Seconds a notice stays up: full intensity, then a linear fade over the last 0.6 s.
    /// </summary>
    const float NoticeDuration = 2.8f;

    /// <summary>
    /// Resolves references and creates both meshes. Both meshes are created here, and LateUpdate
    /// clears and applies the face mesh around the HUD pass.
    /// </summary>
    void Start()
    {
        // GetComponentInParent also checks this object, so the camera may sit on it or on any
        // parent. Without a camera nothing is drawn.
        _cam = GetComponentInParent<Camera>();
        if (_cam == null) Debug.LogError("VectorHUD: va messo sotto la vector camera.");
        if (checkpoints == null) checkpoints = FindFirstObjectByType<CheckpointManager>();
        if (music == null) music = FindFirstObjectByType<MusicPlayer>();
        // The face has its own mesh so it can be cleared and applied once per frame outside the
        // HUD pass. Modes that skip DrawPilot then leave it empty.
        _beams = BeamMesh.Create("HUDBeams", transform, beamMaterial);
        _faceBeams = BeamMesh.Create("HUDPilotBeams", transform, beamMaterial);
        // Subscribed once here and removed in OnDestroy, so the face monitor resets each time the
        // ship respawns.
        if (ship != null) ship.OnRespawned += HandleRespawn;
    }

    void OnDestroy()
    {
        if (ship != null) ship.OnRespawned -= HandleRespawn;
    }

    /// <summary>
    /// Restarts the face monitor from the shield value the ship has just after respawn.
    /// </summary>
    void HandleRespawn() => _face.Reset(ship.Shield01);

    /// <summary>
    /// A second call before the first popup ends replaces its text and restarts the 0.9 s timer.
    /// There is no queue.
    /// </summary>
    public void ShowPickup(string text)
    {
        _popupText = text;
        _popupT = PopupDuration;
    }

    /// <summary>
    /// Same as ShowPickup but for the notice line, with its 2.8 s timer.
    /// </summary>
    public void ShowNotice(string text)
    {
        _noticeText = text;
        _noticeT = NoticeDuration;
    }

    /// <summary>
    /// Also the divisor for the popup fade, so a fresh popup starts at full intensity.
    /// </summary>
    const float PopupDuration = 0.9f;

    /// <summary>
    /// Resets the music label clock, so the label appears MusicLabelDelay seconds into each enable.
    /// _face is set by a field initializer, so it can be reset here before Start has run.
    /// </summary>
    void OnEnable()
    {
        _hudTime = 0f;
        // Removing before adding keeps at most one subscription across repeated enables. The map
        // listens only while the minimap is toggled on.
        TrackPath.OnOriginShift -= HandleMapShift;
        if (_mapOn) TrackPath.OnOriginShift += HandleMapShift;
        // Zero forces a minimap rebuild on the next frame it is drawn.
        _mapT = 0f;
        // With no ship assigned yet, the face starts from a full shield of 1.
        _face.Reset(ship != null ? ship.Shield01 : 1f);
    }
    /// <summary>
    /// Drops the map subscription so a disabled HUD does not react to origin shifts.
    /// </summary>
    void OnDisable() => TrackPath.OnOriginShift -= HandleMapShift;

    // The face mesh is cleared and applied once per frame around the HUD pass.
    // _faceBeams is created in Start; guard.
    void LateUpdate()
    {
        // Cleared before the HUD pass. If the pass returns early or never reaches DrawPilot, the
        // face mesh is applied empty and the face disappears.
        if (_faceBeams != null) _faceBeams.Clear();
        LateUpdateHud();
        if (_faceBeams != null) _faceBeams.Apply();
    }

    void LateUpdateHud()
    {
        // Returns before the main mesh is cleared, so nothing below runs this frame.
        if (ship == null || _cam == null) return;
        // The 0.0001 margin keeps tiny float changes from starting a blink. Any real drop restarts
        // the full 0.5 s blink.
        if (ship.Shield01 < _prevShield - 0.0001f) _blink = 0.5f;
        _prevShield = ship.Shield01;
        // Counts down in frame time and is floored at 0, so a positive value means the blink is
        // still running.
        _blink = Mathf.Max(0f, _blink - Time.deltaTime);
        // The face monitor advances in every mode, so its animation stays current while the face
        // is hidden.
        _face.Update(ship, Time.deltaTime);

        // Half the visible height of the plane at `distance`: with a 60° field of view and
        // distance 2, 2·tan(30°) ≈ 1.155. hw scales it by aspect (≈2.05 at 16:9), so ±hw and ±hh
        // are the screen edges and all layout below is a fraction of them.
        float hh = distance * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float hw = hh * _cam.aspect;
        // Bottom row sits 86% of the way from centre to the bottom edge.
        float yBar = -hh * 0.86f;
        // Gauge tick height, 5.5% of the half height.
        float tick = hh * 0.055f;

        // The main mesh is rebuilt from nothing every frame. Every path below ends with Apply.
        _beams.Clear();

        // Cockpit view draws only popups, threat and code cues and the turret overlay, then
        // returns. Gauges, score, status lines and the pilot face (left in an empty mesh) are
        // skipped.
        if (CockpitView.Visible)
        {
            DrawPopupAndNotice(hh);
            DrawIncoming(hh, hw);     // keep threat cues
            DrawCode(hh);             // keep input cues
            DrawTurret(hh, hw);       // weapon-chip carry gauge is part of the weapon
            // The ready prompt goes top right here because the weapon slot, which normally holds
            // it, is not drawn in this mode.
            if (TurretReadyShown()) DrawTurretReady(hw * 0.92f, hh * 0.86f, hh);
            _beams.Apply();
            return;
        }

        // Cinematics hide the whole HUD; transient timers keep running down.
        if (ChaseCamera.CinematicNow)
        {
            // This check runs after the cockpit check, so cockpit view wins when both hold.
            // DrawPopupAndNotice normally runs these timers down and is skipped here, so they are
            // run down directly and do not resume after the cinematic.
            _popupT = Mathf.Max(0f, _popupT - Time.deltaTime);
            _noticeT = Mathf.Max(0f, _noticeT - Time.deltaTime);
            // Applying the just-cleared mesh hides the whole HUD for this frame.
            _beams.Apply();
            return;
        }

        // Row 1 (bottom): speed 0-100%
        DrawGauge(new Vector2(-hw * 0.92f, yBar), new Vector2(-hw * 0.45f, yBar),
                  ship.Speed01, tick, ramp: true, pulse: 1f);

        // Now-playing label on the left, above the speed gauge.
        _hudTime += Time.deltaTime;
        // The label clock only advances in full HUD mode. The label shows while tm is in (0, 5.9):
        // it fades in over 0.4 s, holds, and fades over the last 0.9 s at 0.6 peak. At tm = 5.45,
        // fade = 0.45/0.9 = 0.5, so intensity is 0.3. Once the window has passed, a new track
        // label is not shown.
        if (music != null && music.CurrentLabel.Length > 0)
        {
            float tm = _hudTime - MusicLabelDelay;
            if (tm > 0f && tm < MusicLabelHold + MusicLabelFade)
            {
                float vis = Mathf.Clamp01(tm / 0.4f), fade = Mathf.Clamp01((MusicLabelHold + MusicLabelFade - tm) / MusicLabelFade);
                float bk = Mathf.Min(vis, fade) * 0.6f;
                // The line is rebuilt only when it no longer ends with the current label, which
                // avoids a string allocation every frame.
                if (_blastLine == null || !_blastLine.EndsWith(music.CurrentLabel)) _blastLine = "BLASTING: " + music.CurrentLabel;
                float bbk = hh * 0.038f;
                VectorFont.Draw(_beams, _blastLine, -hw * 0.92f, yBar + hh * 0.1f, distance, bbk, hh * 0.058f, bbk * 0.45f, bk);
            }
        }

        // Row 1 (bottom right): shield gauge, then the pilot face and the weapon slot.
        {
            // For 0.5 s after a hit the gauge flickers smoothly between 0 and 1 at 45 rad/s.
            float shieldIntensity = _blink > 0f
                ? (Mathf.Sin(Time.time * 45f) * 0.5f + 0.5f)   // hit blink
                : 1f;
            // Below the low-shield fraction on a live ship, a square wave switches between 1 and
            // 0.15. Taking the minimum keeps the dimmer of the two effects when both apply.
            if (ship.Shield01 < lowShieldThreshold && !ship.IsDead)
                shieldIntensity = Mathf.Min(shieldIntensity,
                    Mathf.Sin(Time.time * 12f) > 0f ? 1f : 0.15f); // low shield: dim pulse
            // Mirrors the speed gauge on the right half. ramp is false, so all ticks have equal
            // height, unlike the rising speed ticks.
            DrawGauge(new Vector2(hw * 0.45f, yBar), new Vector2(hw * 0.92f, yBar),
                      ship.Shield01, tick, ramp: false, pulse: shieldIntensity);
        }
        // The pilot is drawn into the face mesh, the weapon slot into the main mesh.
        DrawPilot(hh, hw);
        DrawWeaponSlot(hh, hw);

        DrawIncoming(hh, hw);

        // Invincibility indicator: box around the shield gauge
        if (ship.invincible)
        {
            // Box around the shield gauge with a margin of 0.6 tick. Its top at tick + margin
            // clears the gauge end posts, which rise 1.25 tick.
            float s = tick * 0.6f;
            Vector3 p0 = L(hw * 0.45f - s, yBar - s);
            Vector3 p1 = L(hw * 0.92f + s, yBar - s);
            Vector3 p2 = L(hw * 0.92f + s, yBar + tick + s);
            Vector3 p3 = L(hw * 0.45f - s, yBar + tick + s);
            _beams.AddSegment(p0, p1, 0.55f);
            _beams.AddSegment(p1, p2, 0.55f);
            _beams.AddSegment(p2, p3, 0.55f);
            _beams.AddSegment(p3, p0, 0.55f);
        }

        // Checkpoint indicators
        if (checkpoints != null)
        {
            // Top-left row at 78% of the half height, holding the checkpoint gauge, timer and
            // lines below it.
            float yTop = hh * 0.78f;
            // Progress gauge towards the next checkpoint
            DrawGauge(new Vector2(-hw * 0.92f, yTop), new Vector2(-hw * 0.52f, yTop),
                      checkpoints.Progress01, tick, ramp: false, pulse: 1f);
            // Timer seconds (2 digits), blinking under warning
            int secs = Mathf.Clamp(Mathf.CeilToInt(checkpoints.TimeLeft), 0, 99);
            // The timer is rounded up and clamped to 0..99 so two digits always suffice: 0.2 s
            // shows 01. While warping or in a wormhole zone the digits pulse smoothly between 0.05
            // and 0.85. Under warnTime they blink 1/0.08. Otherwise they hold at 0.85.
            float timerIntensity = ship.warp || TrackPath.InWormholeZone(ship.DistanceS)
                ? 0.45f + 0.4f * Mathf.Sin(Time.time * 4f)      // timer frozen: dim pulse
                : (checkpoints.TimeLeft <= checkpoints.warnTime
                   ? (Mathf.Sin(Time.time * 12f) > 0f ? 1f : 0.08f)
                   : 0.85f);
            // Seven-segment digit box: width 0.06 hh, height 0.1 hh, half a width between digits.
            float larghezza = hh * 0.06f, altezza = hh * 0.1f, gap = larghezza * 0.5f;
            float xTimer = -hw * 0.47f;
            // Tens digit then units digit: secs = 37 draws 3, then 7 one width and one gap further
            // right.
            DrawDigit(xTimer, yTop - altezza * 0.25f, larghezza, altezza, secs / 10, timerIntensity);
            DrawDigit(xTimer + larghezza + gap, yTop - altezza * 0.25f, larghezza, altezza, secs % 10, timerIntensity);
            // Stage + checkpoint count line under the progress gauge (rebuilt on stage switch or new count)
            int key = checkpoints.Passed * 1000 + (checkpoints.endless ? 999 : checkpoints.totalCheckpoints);
            // The key packs the passed count and total into one int, with 999 for endless: 3
            // passed of 12 gives 3012. The line is also rebuilt when the stage name changes.
            if (_cpLineKey != key || _cpStage != VectorRaceGame.CurrentStageName || _cpLine == null)
            {
                _cpLineKey = key;
                _cpStage = VectorRaceGame.CurrentStageName;
                // D2 pads counts to two digits, so 3 of 12 reads 03/12. Endless mode shows a fixed
                // symbol in place of the total.
                _cpLine = VectorRaceGame.CurrentStageName + "  " + checkpoints.Passed.ToString("D2") + "/"
                          + (checkpoints.endless ? "\u221e" : checkpoints.totalCheckpoints.ToString("D2"));
            }
            // Character width and gap for the checkpoint line; the gap is 45% of a width, as in
            // most text here.
            float cpCw = hh * 0.042f, cpGap = cpCw * 0.45f;
            VectorFont.Draw(_beams, _cpLine, -hw * 0.92f, yTop - hh * 0.16f, distance,
                            cpCw, hh * 0.065f, cpGap, 0.55f);

            // Position line: under the checkpoint line.
            OpponentManager om = OpponentManager.Instance;
            // Position shows only while opponents are active. The total is the opponent count plus
            // one for the player.
            if (om != null && om.Active)
            {
                // The cached line is rebuilt when the player's rank changes.
                if (_posLine == null || _posKey != om.PlayerRank)
                {
                    _posKey = om.PlayerRank;
                    _posLine = "POS " + om.PlayerRank + "/" + (om.All.Count + 1);
                }
                float posCh = hh * 0.052f;
                VectorFont.Draw(_beams, _posLine, -hw * 0.92f, yTop - hh * 0.28f, distance,
                                posCh, hh * 0.08f, posCh * 0.45f, om.PlayerRank == 1 ? 0.95f : 0.6f);
            }
        }

        // Transient messages, notices and the score readout
        DrawPopupAndNotice(hh);

        // Projectile code challenge below the center
        DrawCode(hh);

        // Turret activation gauge (weapon-chip carry; independent of incoming)
        DrawTurret(hh, hw);

        // Score: zero-padded digits, right-aligned
        float sDigits = hh * 0.085f;
        // Digit height, gap and left edge are chosen so the last digit ends at 0.92 hw. The row is
        // scoreDigits·(width + gap) − gap wide.
        float sHeight = hh * 0.14f;
        float sGap = sDigits * 0.5f;
        float scoreX = hw * 0.92f - scoreDigits * (sDigits + sGap) + sGap;
        float yScore = hh * 0.68f;
        // The fractional part of the score is dropped.
        int v = Mathf.FloorToInt(ship.Score);
        // Digits are drawn from the rightmost, peeling v % 10 each time. Once v reaches 0 the rest
        // draw as zeros, and digits beyond scoreDigits are not shown: 1234567 with six digits
        // reads 234567.
        for (int i = scoreDigits - 1; i >= 0; i--)
        {
            DrawDigit(scoreX + i * (sDigits + sGap), yScore, sDigits, sHeight, v % 10, 0.85f);
            v /= 10;
        }

        // Boosting: multiplier readout under the score digits
        float statusY = yScore - hh * 0.115f;
        // Status lines stack downward from just under the score, each taking 0.095 hh: adrenaline,
        // takeoff, invictus, then mind control. A line that is off leaves no gap.
        if (ship.IsBoosting)
        {
            // The text is rebuilt when the multiplier value changes. "0.##" in invariant culture
            // gives 1.5 as "1.5" and 2 as "2", with a dot in any locale.
            if (_multLineKey != ship.CurrentScoreMult || _multLine == null)
            {
                _multLineKey = ship.CurrentScoreMult;
                _multLine = "ADRENALINE X" + ship.CurrentScoreMult.ToString("0.##", CultureInfo.InvariantCulture);
            }
            // abs(sin) keeps the pulse between 0.5 and 1, so the line's intensity ranges 0.7..1.
            float pulse = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(Time.time * 8f));
            DrawStatusLine(_multLine, statusY, 0.4f + 0.6f * pulse, hh, hw);
            statusY -= hh * 0.095f;
        }

        // Takeoff multiplier readout (pit exit ramp)
        if (ship.TakeoffMultActive)
        {
            // Built on first use and then kept, so the text shows takeoffScoreMult as it was at
            // that moment.
            if (_takeoffLine == null)
                _takeoffLine = "TAKEOFF X" + ship.takeoffScoreMult.ToString("0.##", CultureInfo.InvariantCulture);
            float pulse = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(Time.time * 8f));
            DrawStatusLine(_takeoffLine, statusY, 0.4f + 0.6f * pulse, hh, hw);
            statusY -= hh * 0.095f;
        }

        // Invictus countdown (post-respawn grace period)
        if (ship.IsInvictus)
        {
            // Rounded up so the count reaches 0 only at the end: 2.1 s left shows 3 until it drops
            // to 2.0.
            int sInv = Mathf.CeilToInt(ship.InvictusLeft);
            if (_invLineKey != sInv || _invLine == null)
            {
                _invLineKey = sInv;
                _invLine = "INVICTUS " + sInv;
            }
            DrawStatusLine(_invLine, statusY, 0.85f, hh, hw);
            statusY -= hh * 0.095f;
        }

        // Mind-control swap countdown (pulsing)
        if (ship.IsMindControl)
        {
            // Same rounding as the invictus countdown. As the last status line, it does not move
            // statusY down.
            int sMc = Mathf.CeilToInt(ship.MindControlLeft);
            if (_mcLineKey != sMc || _mcLine == null)
            {
                _mcLineKey = sMc;
                _mcLine = "MIND CONTROL " + sMc;
            }
            // A full sine pulse at 3 rad/s gives intensity 0.4..0.9.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 3f);
            DrawStatusLine(_mcLine, statusY, 0.4f + 0.5f * pulse, hh, hw);
        }

        // Returns immediately while the minimap flag is off.
        DrawMinimap(hh, hw);

        // Uploads every segment added this frame.
        _beams.Apply();
    }

    // ---------------- transient popups ----------------
    void DrawPopupAndNotice(float hh)
    {
        // A checkpoint passed while dead returns no popup - don't leave one pending to surface at respawn
        if (ship.IsDead) _popupT = 0f;

        // k falls from 1 to 0 over PopupDuration. The text rises by up to 0.14 hh and its
        // intensity is k², so it fades faster than it rises: halfway through it has risen 0.07 hh
        // at intensity 0.25.
        if (_popupT > 0f && _popupText != null)
        {
            // This method is the only place the timers count down outside cinematics, so it must
            // be called once per frame in both cockpit and full modes.
            _popupT -= Time.deltaTime;
            float k = Mathf.Clamp01(_popupT / PopupDuration);
            float rise = (1f - k) * hh * 0.14f;
            float cw = hh * 0.055f, gap = cw * 0.45f;
            VectorFont.Draw(_beams, _popupText,
                -VectorFont.Measure(_popupText, cw, gap) * 0.5f,
                -hh * 0.24f + rise, distance, cw, hh * 0.085f, gap, k * k);
        }
        if (_noticeT > 0f && _noticeText != null)
        {
            _noticeT -= Time.deltaTime;
            // The notice holds at 0.6 until its last 0.6 s, then fades linearly: 0.3 s left gives
            // 0.3.
            float k = Mathf.Min(1f, _noticeT / 0.6f) * 0.6f;
            float cw = hh * 0.036f, gap = cw * 0.45f;
            VectorFont.Draw(_beams, _noticeText,
                -VectorFont.Measure(_noticeText, cw, gap) * 0.5f,
                hh * 0.5f, distance, cw, hh * 0.055f, gap, k);
        }
    }

    // ---------------- weapon slot: icon + readiness (player, bottom-right) ----------------
    /// <summary>
    /// Single weapon slot, bottom right. Shows nothing unless a weapon is held,
    /// shield chips are carried or the turret is ready.
    /// </summary>
    void DrawWeaponSlot(float hh, float hw)
    {
        // The slot belongs to the race-with-opponents mode and is hidden whenever opponents are
        // inactive.
        WeaponManager wm = WeaponManager.Instance;
        OpponentManager om = OpponentManager.Instance;
        if (wm == null || om == null || !om.Active)
            return;
        WeaponType t = wm.PlayerWeapon;
        int carried = ship.WeaponShield;
        bool pulseReady = TurretReadyShown();
        // Draws nothing unless a weapon is held, chips are carried or the turret prompt is due.
        if (t == WeaponType.None && carried <= 0 && !pulseReady)
            return;

        // Slot row: bottom, flush right.
        float y = -hh * 0.94f;
        // x is a cursor starting at the right margin. Each element is drawn to its left, then x
        // moves past it.
        float cw = hh * 0.022f, ch = hh * 0.034f, gap = cw * 0.45f;
        float x = hw * 0.92f;

        if (t != WeaponType.None)
        {
            // Weapon icon + name + ammo bar
            float iconR = hh * 0.028f;
            // Icon centred one radius left of the cursor. The cursor then moves 2.8 radii to clear
            // it.
            Weapons.DrawIcon(_beams, t, L(x - iconR, y), Vector3.right, Vector3.up, iconR, HudWhite);
            x -= iconR * 2.8f;
            string name = Weapons.Name(t);
            float nameW = VectorFont.Measure(name, cw, gap);
            VectorFont.Draw(_beams, name, x - nameW, y - ch * 0.5f, distance, cw, ch, gap, 0.75f);
            // Machine gun ammo: a dim line under the whole name plus a brighter line from its left
            // end in proportion to MgAmmo01.
            if (t == WeaponType.MachineGun)
            {
                float ammoY = y - ch * 0.5f - hh * 0.014f;
                _beams.AddSegment(L(x - nameW, ammoY), L(x, ammoY), 0.25f);
                _beams.AddSegment(L(x - nameW, ammoY), L(Mathf.Lerp(x - nameW, x, wm.MgAmmo01), ammoY), 0.9f);
            }
            x -= nameW + cw * 1.2f;
            // Missile lock cue while holding one
            if (t == WeaponType.Missile && wm.Locked)
            {
                float lockW = VectorFont.Measure("LOCK", cw, gap);
                // Visible while sin > −0.3, about 60% of each cycle, so the lock cue blinks mostly
                // on.
                bool blink = Mathf.Sin(Time.time * 14f) > -0.3f;
                if (blink) VectorFont.Draw(_beams, "LOCK", x - lockW, y - ch * 0.5f, distance, cw, ch, gap, HudRed);
                x -= lockW + cw * 1.2f;
            }
        }

        // Carried chip rings
        for (int i = 0; i < carried; i++)
        {
            // Rings step 0.042 hh leftward per carried chip, starting just left of the cursor.
            Vector3 c = L(x - hh * 0.018f - i * hh * 0.042f, y);
            Weapons.Ring(_beams, c, Vector3.right, Vector3.up, hh * 0.016f, 30f, 390f, 6, HudWhite);
        }
        // Moves the cursor past all rings plus a small space, so the turret prompt lands further
        // left.
        if (carried > 0) x -= carried * hh * 0.042f + cw * 1.2f;

        // Turret ready prompt
        if (pulseReady) DrawTurretReady(x, y, hh);
    }

    /// <summary>
    /// Shows the prompt while a turret instance has charge, is not engaged and no cinematic is
    /// running.
    /// </summary>
    static bool TurretReadyShown()
    {
        TurretMode tm = TurretMode.Instance;
        return tm != null && tm.HasCharge && !TurretMode.Engaged && !ChaseCamera.CinematicNow;
    }

    /// <summary>Square blink: 1 while sin(time * rate) is above threshold, otherwise low.</summary>
    static float Blink(float rate, float threshold, float low) =>
        Mathf.Sin(Time.time * rate) > threshold ? 1f : low;

    /// <summary>Draws text horizontally centered on x.</summary>
    void DrawCentered(string text, float x, float y, float cw, float ch, float gap, Color c) =>
        VectorFont.Draw(_beams, text, x - VectorFont.Measure(text, cw, gap) * 0.5f, y, distance, cw, ch, gap, c);
    /// <summary>
    /// Same as the overload above but with a plain intensity instead of a colour.
    /// </summary>
    void DrawCentered(string text, float x, float y, float cw, float ch, float gap, float k) =>
        VectorFont.Draw(_beams, text, x - VectorFont.Measure(text, cw, gap) * 0.5f, y, distance, cw, ch, gap, k);

    // ---------------- turret layout ----------------
    const float TurretSmallCw = 0.022f;
    const float TurretSmallCh = 0.034f;
    const float TurretIconR = 0.026f;
    const float TurretCw = 0.034f;
    const float TurretCh = 0.052f;
    const float TurretBigText = 1.6f;
    const float TurretOfflineText = 1.3f;
    const float TurretOfflineY = 0.5f;
    const float TurretHeadY = 0.82f;
    const float TurretSecsY = 0.66f;
    const float TurretBarY = 0.62f;
    const float TurretBarW = 0.36f;
    const float TurretFooterY = -0.9f;
    const float TurretMinorText = 0.8f;
    const float ReticleR = 0.065f;
    const float ReticleTickIn = 0.55f;
    const float ReticleTickOut = 1.5f;
    const float LockCorner = 1.8f;
    const float LockCornerLen = 0.6f;
    const float ArrowX = 0.93f;
    const float ArrowSize = 0.04f;
    const float ArrowStep = 0.1f;
    const float TurretHudFrom = 0.8f;
    const float TurretHurryTime = 3f;
    const float TurretKeyRefresh = 2f;
    const int TurretKeyMaxLen = 8;

    // ---------------- turret readiness prompt ----------------
    void DrawTurretReady(float xRight, float yc, float hh)
    {
        // Refreshes the key label first, so the drawn text reflects the binding read at most 2 s
        // ago.
        RefreshTurretKey();
        bool ok = TurretMode.Instance.CanActivate;
        // Unity multiplies all four colour channels by a scalar, so the 0.3..1 pulse dims alpha as
        // well as colour. When activation is not possible the prompt turns a steady grey.
        Color col = ok ? TurretCol * (0.65f + 0.35f * Mathf.Sin(Time.time * 6f)) : TurretOffCol;
        float cw = hh * 0.022f, ch = hh * 0.034f, gap = cw * 0.45f;
        float w = VectorFont.Measure(_turretLabel, cw, gap);
        // Text is right-aligned to xRight. The icon sits 1.6 radii further left.
        VectorFont.Draw(_beams, _turretLabel, xRight - w, yc - ch * 0.5f, distance, cw, ch, gap, col);
        float r = hh * 0.026f;
        Weapons.DrawTurretIcon(_beams, L(xRight - w - r * 1.6f, yc), Vector3.right, Vector3.up, r, col);
    }

    /// <summary>
    /// Key label shown when no pad binding is found.
    /// </summary>
    string _turretKey = "T";
    string _turretLabel = "TURRET [T]";
    /// <summary>
    /// Seconds until the binding is read again. It starts at 0, so the first call reads at once.
    /// </summary>
    float _turretKeyT;
    string _turretSecs = "";
    string _turretHits = "";
    float _turretSecsKey = -1f;
    int _turretHitsKey = -1;

    /// <summary>
    /// Uses unscaled time so the refresh keeps going when game time is slowed or paused. An empty
    /// binding or "-" falls back to T, and longer bindings are cut to 8 characters to keep the
    /// prompt short.
    /// </summary>
    void RefreshTurretKey()
    {
        // Re-read the pad binding every 2 s
        _turretKeyT -= Time.unscaledDeltaTime;
        if (_turretKeyT > 0f) return;
        _turretKeyT = 2f;
        string key = PadSetup.AnyPadActive() ? PadSetup.BindingText("Turret") : "";
        _turretKey = string.IsNullOrEmpty(key) || key == "-" ? "T" : key;
        if (_turretKey.Length > 8) _turretKey = _turretKey.Substring(0, 8);
        _turretLabel = "TURRET [" + _turretKey + "]";
    }

    // ---------------- turret mode overlay ----------------
    void DrawTurret(float hh, float hw)
    {
        // The offline flash is drawn whether or not the turret is engaged. Everything else needs
        // Engaged.
        TurretMode tm = TurretMode.Instance;
        if (tm == null) return;
        float cw = hh * TurretCw, ch = hh * TurretCh, gap = cw * 0.45f;

        if (tm.OfflineT > 0f) DrawTurretOffline(tm, hh, cw, ch, gap);
        if (!TurretMode.Engaged) return;

        // Overlay intensity ramps from 0 to 1 as View01 goes from 0.8 to 1: 0.9 gives 0.5. At or
        // below 0.8 nothing more is drawn.
        float k = Mathf.InverseLerp(0.8f, 1f, TurretMode.View01);
        if (k <= 0f) return;

        DrawTurretCountdown(tm, hh, hw, cw, ch, gap, k);
        // The reticle appears only in the Active and TurnIn phases. The countdown, rival arrows
        // and footer show in any engaged phase.
        if (tm.State == TurretMode.Phase.Active || tm.State == TurretMode.Phase.TurnIn)
            DrawTurretReticle(tm, hh, hw, cw, ch, gap, k);
        DrawOffscreenRivals(tm, hh, hw, k);
        DrawTurretFooter(tm, hh, hw, cw, ch, gap, k);
    }

    // Offline flash: headline + reason, fading out over the last 0.5 s.
    void DrawTurretOffline(TurretMode tm, float hh, float cw, float ch, float gap)
    {
        float a = Mathf.Min(1f, tm.OfflineT / 0.5f) * Blink(12f, -0.4f, 0.4f);
        float f = 1.3f;
        float y = hh * 0.5f;
        DrawCentered("TURRET OFFLINE", 0f, y, cw * f, ch * f, gap * f, HudRed * a);
        DrawCentered(tm.OfflineReason ?? "", 0f, y - ch * f * 1.5f, cw, ch, gap, 0.6f * a);
    }

    // Phase countdown: label, seconds and remaining-time bar.
    void DrawTurretCountdown(TurretMode tm, float hh, float hw, float cw, float ch, float gap, float k)
    {
        // Under 3 s in the Active phase, the seconds and bar blink between 1 and 0.35.
        bool hurry = tm.TimeLeft < 3f && tm.State == TurretMode.Phase.Active;
        float pulse = hurry ? Blink(12f, 0f, 0.35f) : 1f;
        DrawCentered("TURRET", 0f, hh * 0.82f, cw, ch, gap, 0.75f * k);

        // Rounds up to tenths: 4.23 s gives 43 and the text "04.3". The string is rebuilt only
        // when the tenth changes.
        float tsecs = Mathf.Ceil(tm.TimeLeft * 10f);
        if (tsecs != _turretSecsKey)
        {
            _turretSecsKey = tsecs;
            _turretSecs = (tsecs / 10f).ToString("00.0", CultureInfo.InvariantCulture);
        }
        float f = 1.6f;
        DrawCentered(_turretSecs, 0f, hh * 0.66f, cw * f, ch * f, gap * f, TurretCol * (k * pulse));

        // The bar is 0.36 hw wide and centred. A dim full-length track runs under a fill that
        // grows from its left end by TimeLeft01.
        float halfW = hw * 0.18f, barY = hh * 0.62f;
        _beams.AddSegment(L(-halfW, barY), L(halfW, barY), 0.2f * k);
        _beams.AddSegment(L(-halfW, barY), L(-halfW + halfW * 2 * tm.TimeLeft01, barY), TurretCol * (k * pulse));
    }

    // Cursor reticle + axis ticks + lock brackets when a target is locked.
    void DrawTurretReticle(TurretMode tm, float hh, float hw, float cw, float ch, float gap, float k)
    {
        // The reticle position is scaled by the half extents, so (1, 1) would be the top right
        // corner.
        float cx = tm.Reticle.x * hw, cy = tm.Reticle.y * hh;
        float r = hh * 0.065f;
        // A negative LockTarget means no target. Any index of 0 or more turns the reticle red and
        // adds brackets.
        bool locked = tm.LockTarget >= 0;
        Color col = (locked ? HudRed : TurretCol) * k;
        Weapons.Ring(_beams, L(cx, cy), Vector3.right, Vector3.up, r, 0f, 360f, 20, col);
        float tickIn = r * 0.55f, tickOut = r * 1.5f;
        // Four ticks from 0.55 r to 1.5 r off centre, leaving a gap inside the ring.
        _beams.AddSegment(L(cx, cy + tickIn), L(cx, cy + tickOut), col);
        _beams.AddSegment(L(cx, cy - tickIn), L(cx, cy - tickOut), col);
        _beams.AddSegment(L(cx - tickIn, cy), L(cx - tickOut, cy), col);
        _beams.AddSegment(L(cx + tickIn, cy), L(cx + tickOut, cy), col);
        if (!locked) return;
        // Brackets sit at ±1.8 r. Each corner draws two arms of 0.6 r pointing back toward the
        // centre, one per axis, across the four sign pairs.
        float ri = r * 1.8f, arm = r * 0.6f;
        for (int sx = -1; sx <= 1; sx += 2)
            for (int sy = -1; sy <= 1; sy += 2)
            {
                _beams.AddSegment(L(cx + sx * ri, cy + sy * ri), L(cx + sx * (ri - arm), cy + sy * ri), col);
                _beams.AddSegment(L(cx + sx * ri, cy + sy * ri), L(cx + sx * ri, cy + sy * (ri - arm)), col);
            }
        float lch = ch * 0.8f;
        // Label placed just above the top brackets.
        DrawCentered("LOCK", cx, cy + ri + lch * 0.4f, cw * 0.8f, lch, gap * 0.8f, col);
    }

    // Edge arrows for offscreen rivals, stacked per side from the center.
    void DrawOffscreenRivals(TurretMode tm, float hh, float hw, float k)
    {
        OpponentManager om = OpponentManager.Instance;
        if (om == null) return;
        // Separate counters per side. The post-increment puts the first arrow on a side at height
        // 0 and each further one 0.1 hh lower.
        int nl = 0, nr = 0;
        float s = hh * 0.04f;
        for (int i = 0; i < om.All.Count; i++)
        {
            // Zero means the rival is on screen; otherwise the sign gives the edge.
            int side = tm.OffscreenSide(i);
            if (side == 0) continue;
            int n = side < 0 ? nl++ : nr++;
            float ex = side * hw * 0.93f, ey = -n * hh * 0.1f;
            // Chevron with its tip at 0.93 hw on the rival's side and its arms reaching s back
            // toward the centre, so it points outward.
            _beams.AddSegment(L(ex - side * s, ey + s), L(ex, ey), HudRed * k);
            _beams.AddSegment(L(ex, ey), L(ex - side * s, ey - s), HudRed * k);
        }
    }

    // Footer: AUTOPILOT cue centered, hit count on the right.
    void DrawTurretFooter(TurretMode tm, float hh, float hw, float cw, float ch, float gap, float k)
    {
        const float f = 0.8f;
        float cw2 = cw * f, ch2 = ch * f, gap2 = gap * f;
        float y = -hh * 0.9f;
        // AUTOPILOT pulses between 0.15 and 0.45, scaled by k.
        DrawCentered("AUTOPILOT", 0f, y, cw2, ch2, gap2, (0.3f + 0.15f * Mathf.Sin(Time.time * 3f)) * k);
        // The hit count is hidden until at least one hit. Its text is rebuilt only when the count
        // changes, then right-aligned at 0.92 hw.
        if (tm.Hits <= 0) return;
        if (_turretHitsKey != tm.Hits) { _turretHitsKey = tm.Hits; _turretHits = "HITS " + tm.Hits; }
        VectorFont.Draw(_beams, _turretHits, hw * 0.92f - VectorFont.Measure(_turretHits, cw2, gap2), y, distance, cw2, ch2, gap2, 0.7f * k);
    }

    // ---------------- incoming missile warning ----------------
    void DrawIncoming(float hh, float hw)
    {
        WeaponManager wm = WeaponManager.Instance;
        // An IncomingSide of 0 means no missile. Its sign picks the edge. Nothing shows while the
        // ship is dead.
        if (wm == null || wm.IncomingSide == 0f || ship.IsDead) return;
        // Urgency: blink rate rises with proximity
        float rate = Mathf.Lerp(16f, 5f, wm.IncomingDist / 160f);
        if (Mathf.Sin(Time.time * rate) < -0.2f) return;
        float side = wm.IncomingSide;
        float xArrow = side * hw * 0.93f;
        float a = hh * 0.06f;
        float y = 0f;
        // Two chevrons on the threat side + MISSILE label
        for (int i = 0; i < 2; i++)
        {
            // Outer chevron sits 0.2 a beyond the arrow anchor, the second 0.7 a further inward.
            // Both point toward the threat side.
            float xi = xArrow + side * a * 0.2f - side * i * a * 0.7f;
            Vector3 tip = L(xi, y);
            Vector3 back = L(xi - side * a, y + a);
            Vector3 back2 = L(xi - side * a, y - a);
            _beams.AddSegment(back, tip, HudRed);
            _beams.AddSegment(tip, back2, HudRed);
        }
        float cw = hh * 0.04f, ch = hh * 0.062f, gap = cw * 0.45f;
        float w = VectorFont.Measure("MISSILE", cw, gap);
        // The label goes on the inner side of the chevrons: right-aligned 2 a left of them for a
        // right-side threat, starting 2 a right of them for a left-side one.
        float mx = side > 0f ? xArrow - a * 2f - w : xArrow + a * 2f;
        VectorFont.Draw(_beams, "MISSILE", mx, y + a * 1.4f, distance, cw, ch, gap, HudRed);
    }

    /// <summary>
    /// Right-aligns a line at 0.92 hw, the same margin as the score, so status lines line up under
    /// it.
    /// </summary>
    void DrawStatusLine(string text, float y, float intensity, float hh, float hw)
    {
        float cw = hh * 0.05f, gap = cw * 0.45f;
        float w = VectorFont.Measure(text, cw, gap);
        VectorFont.Draw(_beams, text, hw * 0.92f - w, y, distance, cw, hh * 0.08f, gap, intensity);
    }

    // ---------------- 7-segment digit (indicator style) ----------------
    // Mask bits: 0=top 1=top-right 2=bottom-right 3=bottom 4=bottom-left 5=top-left 6=middle
    static readonly int[] SegMask = { 0b0111111, 0b0000110, 0b1011011, 0b1001111, 0b1100110,
                                      0b1101101, 0b1111101, 0b0000111, 0b1111111, 0b1101111 };

    /// <summary>
    /// Alpha below 1 here also multiplies with any scalar applied later, such as the pulses and k
    /// factors.
    /// </summary>
    static readonly Color HudWhite = new Color(1f, 1f, 1f, 0.9f);
    static readonly Color HudRed = new Color(1f, 0.25f, 0.2f, 0.95f);
    static readonly Color TurretCol = new Color(0.49f, 1f, 0.69f, 0.9f);
    static readonly Color TurretOffCol = new Color(0.6f, 0.6f, 0.6f, 0.5f);
    static readonly Color FaceCol = new Color(1f, 1f, 1f, 0.8f);

    /// <summary>
    /// (x, y) is the bottom-left corner and ym the midline. digit indexes SegMask directly, so it
    /// must be 0..9.
    /// </summary>
    void DrawDigit(float x, float y, float w, float h, int digit, float k)
    {
        int m = SegMask[digit];
        float ym = y + h * 0.5f, yt = y + h;
        if ((m & 1) != 0) _beams.AddSegment(L(x, yt), L(x + w, yt), k);   // top
        if ((m & 2) != 0) _beams.AddSegment(L(x + w, yt), L(x + w, ym), k);   // top-right
        if ((m & 4) != 0) _beams.AddSegment(L(x + w, ym), L(x + w, y), k);    // bottom-right
        if ((m & 8) != 0) _beams.AddSegment(L(x, y), L(x + w, y), k);         // bottom
        if ((m & 16) != 0) _beams.AddSegment(L(x, ym), L(x, y), k);           // bottom-left
        if ((m & 32) != 0) _beams.AddSegment(L(x, yt), L(x, ym), k);          // top-left
        if ((m & 64) != 0) _beams.AddSegment(L(x, ym), L(x + w, ym), k);      // middle
    }

    // ---------------- projectile code challenge (player side) ----------------
    void DrawCode(float hh)
    {
        CodeChallenge c = CodeChallenge.Instance;
        // Nothing is drawn while idle or when the code is empty.
        if (c == null || c.State == CodeChallenge.Phase.Idle || c.Code.Count == 0) return;

        int n = c.Code.Count;
        float slot = hh * 0.09f, gap = slot * 0.3f;
        // Slots are centred on screen. With 4 arrows, the width is 4·0.09 + 3·0.027 = 0.441 hh.
        float total = n * slot + (n - 1) * gap;
        float xStart = -total * 0.5f, yTop = hh * 0.3f;

        float blink = Mathf.Sin(Time.time * 16f) > 0f ? 1f : 0.3f;
        bool result = c.State == CodeChallenge.Phase.Result;
        bool input = c.State == CodeChallenge.Phase.Input;

        for (int i = 0; i < n; i++)
        {
            float x = xStart + i * (slot + gap);
            float k;
            // On result, all slots are lit on success, and on failure the failed slot blinks with
            // the others at 0.25. Before input every slot is 0.9. During input, entered slots dim
            // to 0.2, the next one blinks and the rest hold 0.7.
            if (result) k = c.Success ? 1f : (i == c.FailedAt ? blink : 0.25f);
            else if (!input) k = 0.9f;                                   // ready to transmit
            else k = i < c.Entered ? 0.2f : (i == c.Entered ? blink : 0.7f);
            // Slot frames use half of the arrow's intensity so the arrows stand out.
            _beams.AddSegment(L(x, yTop), L(x + slot, yTop), k * 0.5f);
            _beams.AddSegment(L(x + slot, yTop), L(x + slot, yTop + slot), k * 0.5f);
            _beams.AddSegment(L(x + slot, yTop + slot), L(x, yTop + slot), k * 0.5f);
            _beams.AddSegment(L(x, yTop + slot), L(x, yTop), k * 0.5f);
            DrawArrow(c.Code[i], x + slot * 0.5f, yTop + slot * 0.5f, slot * 0.34f, k);
        }

        // Remote input window progress bar
        if (input)
            _beams.AddSegment(L(xStart, yTop - slot * 0.3f), L(xStart + total * c.TimeLeft01, yTop - slot * 0.3f), 0.75f);

        // Label by phase: result text or SIGNAL LOST after the attempt, TRANSMIT CODE during
        // input, UPLINK REQUEST before it. During input a bar under the slots also shrinks with
        // the time left.
        string label = result
            ? (c.Success ? c.ResultText : "SIGNAL LOST")
            : (input ? "TRANSMIT CODE" : "UPLINK REQUEST");
        float cw = hh * 0.034f, cgap = cw * 0.45f;
        VectorFont.Draw(_beams, label,
            -VectorFont.Measure(label, cw, cgap) * 0.5f,
            yTop + slot * 1.35f, distance, cw, hh * 0.052f, cgap, result ? 0.9f : 0.6f);
    }

    void DrawArrow(CodeChallenge.Arrow a, float cx, float cy, float r, float k)
    {
        // Any value other than Up, Right or Left draws as a down arrow.
        Vector2 dir = a == CodeChallenge.Arrow.Up ? Vector2.up
                    : a == CodeChallenge.Arrow.Right ? Vector2.right
                    : a == CodeChallenge.Arrow.Left ? Vector2.left : Vector2.down;
        // The direction turned 90° counter-clockwise, used to spread the wings.
        Vector2 perp = new Vector2(-dir.y, dir.x);
        Vector2 tip = new Vector2(cx, cy) + dir * r;
        Vector2 tail = new Vector2(cx, cy) - dir * r;
        // Wings start 0.7 r back from the tip and 0.6 r to each side. The shaft spans 2 r from
        // tail to tip.
        Vector2 wingL = tip - dir * (r * 0.7f) + perp * (r * 0.6f);
        Vector2 wingR = tip - dir * (r * 0.7f) - perp * (r * 0.6f);
        _beams.AddSegment(L(tail.x, tail.y), L(tip.x, tip.y), k);
        _beams.AddSegment(L(tip.x, tip.y), L(wingL.x, wingL.y), k);
        _beams.AddSegment(L(tip.x, tip.y), L(wingR.x, wingR.y), k);
    }

    // ---------------- indicator: horizontal segmented bar ----------------
    void DrawGauge(Vector2 a, Vector2 b, float value, float tickH, bool ramp, float pulse)
    {
        // Frame
        _beams.AddSegment(L(a.x, a.y), L(b.x, b.y), 0.45f);
        // End posts rise 1.25 tick heights, a bit above the tallest tick.
        _beams.AddSegment(L(a.x, a.y), L(a.x, a.y + tickH * 1.25f), 0.45f);
        _beams.AddSegment(L(b.x, b.y), L(b.x, b.y + tickH * 1.25f), 0.45f);
        for (int i = 0; i < ticks; i++)
        {
            // Ticks sit at cell centres, so none is drawn on an end post.
            float t = (i + 0.5f) / ticks;
            float x = Mathf.Lerp(a.x, b.x, t);
            // With ramp, heights grow from 0.45 to 1 of tickH along the gauge: the centre tick is
            // about 0.725 tickH.
            float h = tickH * (ramp ? 0.45f + 0.55f * t : 1f);
            // A value of 0 leaves every tick ghosted. A value of 1 or more lights them all.
            float intensity = (t <= value) ? pulse : ghostIntensity;
            _beams.AddSegment(L(x, a.y), L(x, a.y + h), intensity);
        }
    }

    // ---------------- pilot face, EKG and neural readout (bottom right) ----------------
    readonly PilotFace.Monitor _face = new PilotFace.Monitor();
    /// <summary>
    /// Separate mesh that LateUpdate clears and applies around the HUD pass.
    /// </summary>
    BeamMesh _faceBeams;
    string _neuralLine;
    int _neuralKey = -1;
    /// <summary>
    /// Exposes the face monitor that this HUD resets and updates each frame.
    /// </summary>
    public PilotFace.Monitor Pilot => _face;

    void DrawPilot(float hh, float hw)
    {
        Vector2 pos; float s;
        // PilotFace supplies the face's position and scale. Offsets and sizes below are multiples
        // of s.
        PilotFace.HudLayout(hh, hw, out pos, out s);

        PilotFace.Damage dmg = _face.Level;
        PilotFace.Expr expr = _face.Expression;
        bool flatline = dmg == PilotFace.Damage.Flatline;
        bool critical = dmg == PilotFace.Damage.Critical;

        // Glow pass: an offset copy while jolted or critical, none on flatline.
        float jolt = _face.Jolt;
        // Glow alpha is 0 on flatline. Otherwise it is the larger of 0.3·jolt and, when critical,
        // a 0.28 flicker visible while sin(23t) > −0.3.
        float glow = flatline ? 0f : Mathf.Max(0.3f * jolt, critical ? (Mathf.Sin(Time.time * 23f) > -0.3f ? 0.28f : 0f) : 0f);
        if (glow > 0f)
        {
            // The copy is offset sideways while jolted, and diagonally when only the critical
            // flicker drives it.
            Vector2 goff = jolt > 0f ? new Vector2(+8f * s, 0f) : new Vector2(+6f * s, +3f * s);
            PilotFace.Draw(_faceBeams, pos + goff, s, distance, expr, dmg,
                new Color(1f, 1f, 1f, glow), new Color(HudRed.r, HudRed.g, HudRed.b, glow), underlay: false);
        }
        // The main face shifts left in proportion to jolt, opposite to the glow copy.
        PilotFace.Draw(_faceBeams, pos - new Vector2(4f * s * jolt, 0f), s, distance, expr, dmg,
            FaceCol, HudRed, underlay: false);

        // EKG + readout; red only on critical or flatline.
        Color col = (critical || flatline) ? HudRed : new Color(1f, 1f, 1f, 0.7f);
        // The EKG runs from the shield gauge's left edge to 185 s left of the face.
        float xl = pos.x - 185f * s;
        _face.DrawEcg(_faceBeams, hw * 0.45f, xl, -hh * 0.7f, hh * 0.045f, distance, col);

        // Flatline uses −1 as its key, so switching to and from it rebuilds the line. Otherwise
        // the shield is rounded to a percent: 0.456 gives "NEURAL 46%".
        int neuralPct = flatline
            ? -1
            : Mathf.Clamp(Mathf.RoundToInt((ship != null ? ship.Shield01 : 1f) * 100f), 0, 100);
        if (neuralPct != _neuralKey || _neuralLine == null) { _neuralKey = neuralPct; _neuralLine = flatline ? "NEURAL SHOCK" : "NEURAL " + neuralPct + "%"; }
        // On flatline the readout blinks between 1 and 0.2. The text keeps 75% of the EKG colour's
        // alpha.
        float nk = flatline ? (Mathf.Sin(Time.time * 10f) > 0f ? 1f : 0.2f) : 1f;
        float nc = hh * 0.026f;
        VectorFont.Draw(_faceBeams, _neuralLine, hw * 0.45f, -hh * 0.615f, distance, nc,
            hh * 0.04f, nc * 0.45f, new Color(col.r, col.g, col.b, 0.75f * nk));
    }

    /// <summary>
    /// Places a 2D HUD coordinate on the plane at depth `distance`. Every segment drawn here passes
    /// through it.
    /// </summary>
    Vector3 L(float x, float y) => new Vector3(x, y, distance);

    // MINIMAP is a DEV OVERLAY, default OFF (_mapOn): toggle with Tab or pad buttons 8/9.
    // It rebuilds every 2 s so the cost is negligible. Disabled entirely while MinimapEnabled is false.
    // ---------------- minimap: top-down track line ----------------
    static readonly bool MinimapEnabled = false;

    /// <summary>
    /// Samples per minimap build. The three arrays below share this index.
    /// </summary>
    const int MapSamples = 240;
    /// <summary>
    /// Per sample: the track centre's x/z position, its track distance and its zone code.
    /// </summary>
    readonly Vector2[] _mapXZ = new Vector2[MapSamples];
    readonly float[] _mapS = new float[MapSamples];
    readonly byte[] _mapC = new byte[MapSamples];
    /// <summary>
    /// Track distances of checkpoint gates, filled only for races with a finite count.
    /// </summary>
    readonly List<float> _mapGates = new List<float>();
    /// <summary>
    /// Rank cache for the position line under the checkpoint line.
    /// </summary>
    int _posKey = -1;
    string _posLine;
    /// <summary>
    /// Last probe string, compared by reference to decide a status line rebuild.
    /// </summary>
    string _mapProbeLast = "";
    int _mapStatusKey = -1;
    string _mapStatusLine;
    string _mapStatusName;
    int _mapCount;
    UnityEngine.Vector2 _mapMin;
    UnityEngine.Vector2 _mapMax;
    static readonly UnityEngine.Color MapBase = new UnityEngine.Color(0.5f, 0.75f, 0.95f);
    static readonly UnityEngine.Color MapLeap = new UnityEngine.Color(1f, 0.6f, 0.15f);
    static readonly UnityEngine.Color MapWorm = new UnityEngine.Color(0.3f, 0.85f, 1f);
    static readonly UnityEngine.Color MapObst = new UnityEngine.Color(1f, 0.3f, 0.25f);
    /// <summary>
    /// Starts off, and toggling is only read while MinimapEnabled is true.
    /// </summary>
    bool _mapOn;
    float _mapT;
    /// <summary>
    /// The shift amount is ignored. Zeroing the timer makes the next minimap frame rebuild from
    /// current positions.
    /// </summary>
    void HandleMapShift(float dz) => _mapT = 0f; // world origin rebased: current map buffer is stale

    // Code per track meter: leap = 1, wormhole = 2, obstacle = 3, plain track = 0.
    byte MapCodeAt(float s)
    {
        // Checked in order and the first match wins: leap, main wormhole, layout wormholes, layout
        // obstacles, then the path's obstacle range.
        if (TrackPath.InLeapZone(s)) return 1;
        // Wormhole windows start 400 before the wormhole (50 − 450). Layout wormholes end 1900
        // after it: w = 5000 covers 4600..6900.
        if (s > TrackPath.WormholeStartS + 50f - 450f && s < TrackPath.WormholeEndS) return 2;
        TrackLayout L = TrackPath.Layout;
        if (L != null)
        {
            if (L.wormholes != null)
                foreach (float w in L.wormholes)
                    if (s > w + 50f - 450f && s < w + 1900f) return 2;
            if (L.obstacleZones != null)
                foreach (float z in L.obstacleZones)
                    if (s >= z && s < z + 620f) return 3;
        }
        // PositiveInfinity marks that the path has no obstacle range.
        if (TrackPath.ObstacleStartS < float.PositiveInfinity && s >= TrackPath.ObstacleStartS && s < TrackPath.ObstacleEndS) return 3;
        return 0;
    }

    void BuildMap()
    {
        // Endless mode, or no checkpoint manager, samples a moving window from 400 behind to 2600
        // ahead of the ship. Otherwise it samples the whole track from 0 to at least 1000.
        bool ed = checkpoints == null || checkpoints.endless;
        float from = ed ? Mathf.Max(0f, ship.DistanceS - 400f) : 0f;
        float to = ed ? ship.DistanceS + 2600f : Mathf.Max(TrackPath.WorldEndS, 1000f);
        // Even spacing over MapSamples points: the endless window at s = 1000 spans 600..3600, so
        // ds = 3000/239 ≈ 12.55.
        float ds = (to - from) / (MapSamples - 1);
        _mapCount = MapSamples;
        // Bounds start inverted so the first sample sets both.
        _mapMin = new UnityEngine.Vector2(float.MaxValue, float.MaxValue);
        _mapMax = new UnityEngine.Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < MapSamples; i++)
        {
            float s = from + i * ds;
            UnityEngine.Vector3 c = TrackPath.Center(s);
            _mapXZ[i] = new UnityEngine.Vector2(c.x, c.z);
            _mapS[i] = s;
            _mapC[i] = MapCodeAt(s);
            _mapMin = UnityEngine.Vector2.Min(_mapMin, _mapXZ[i]);
            _mapMax = UnityEngine.Vector2.Max(_mapMax, _mapXZ[i]);
        }
        // Pads the bounds by 30 units on every side so the line does not touch the panel frame.
        _mapMin -= UnityEngine.Vector2.one * 30f;
        _mapMax += UnityEngine.Vector2.one * 30f;
        _mapGates.Clear();
        // Gates within 1 of the previous kept gate are skipped, so duplicate gate positions draw
        // one tick.
        if (!ed && checkpoints != null)
        {
            float last = float.NegativeInfinity;
            for (int k = 1; k <= checkpoints.totalCheckpoints; k++)
            {
                float gs = checkpoints.GateS(k);
                if (gs - last < 1f) continue; // shortcut duplicates
                last = gs; _mapGates.Add(gs);
            }
        }
    }

    UnityEngine.Vector2 MapToHud(UnityEngine.Vector2 xz, UnityEngine.Rect r)
    {
        // One scale for both axes, set by the axis that fills the rect first, then the drawing is
        // centred. With extent 200×100 in a 0.7×1.2 rect, sc = 0.0035, the width fills and y is
        // offset (1.2 − 0.35)/2 = 0.425. Extents below 1 are treated as 1.
        UnityEngine.Vector2 ext = _mapMax - _mapMin;
        float sc = UnityEngine.Mathf.Min(r.width / UnityEngine.Mathf.Max(ext.x, 1f), r.height / UnityEngine.Mathf.Max(ext.y, 1f));
        return new UnityEngine.Vector2(
            r.x + (r.width - ext.x * sc) * 0.5f,
            r.y + (r.height - ext.y * sc) * 0.5f) + (xz - _mapMin) * sc;
    }

    void DrawMinimap(float hh, float hw)
    {
        // Returns before reading any keys, so the toggle does nothing while the flag is off.
        if (!MinimapEnabled) return;
        // Tab or either pad button toggles the map and forces a rebuild. The origin-shift listener
        // is attached only while the map is on.
        if (DevKeys.Down(UnityEngine.KeyCode.Tab) || DevKeys.Down(UnityEngine.KeyCode.JoystickButton8) || DevKeys.Down(UnityEngine.KeyCode.JoystickButton9))
        {
            _mapOn = !_mapOn; _mapT = 0f;
            TrackPath.OnOriginShift -= HandleMapShift;
            if (_mapOn) TrackPath.OnOriginShift += HandleMapShift;
        }
        // Also hidden while the ship is hidden for a menu. The rebuild timer does not run then.
        if (!_mapOn || ship.HiddenForMenu) return;
        _mapT -= UnityEngine.Time.deltaTime;
        // Rebuilds every 2 s, or at once after a toggle, enable or origin shift.
        if (_mapT <= 0f) { BuildMap(); _mapT = 2f; }
        if (_mapCount < 2) return;

        // Panel on the right
        UnityEngine.Rect panel = new UnityEngine.Rect(hw * 0.6f, -hh * 0.52f, hw * 0.34f, hh * 1.12f);
        // Dim rectangle framing the right-hand panel.
        _beams.AddSegment(L(panel.xMin, panel.yMin), L(panel.xMax, panel.yMin), 0.22f);
        _beams.AddSegment(L(panel.xMax, panel.yMin), L(panel.xMax, panel.yMax), 0.22f);
        _beams.AddSegment(L(panel.xMax, panel.yMax), L(panel.xMin, panel.yMax), 0.22f);
        _beams.AddSegment(L(panel.xMin, panel.yMax), L(panel.xMin, panel.yMin), 0.22f);

        // Each segment takes the code of its end sample. Alpha is 0.9 in special zones and 0.7 on
        // plain track, cut to 32% for track still ahead of the ship.
        UnityEngine.Vector2 prev = MapToHud(_mapXZ[0], panel);
        for (int i = 1; i < _mapCount; i++)
        {
            UnityEngine.Vector2 p = MapToHud(_mapXZ[i], panel);
            UnityEngine.Color col = _mapC[i] == 1 ? MapLeap : _mapC[i] == 2 ? MapWorm : _mapC[i] == 3 ? MapObst : MapBase;
            col.a = (_mapC[i] != 0 ? 0.9f : 0.7f) * (_mapS[i] <= ship.DistanceS ? 1f : 0.32f);
            _beams.AddSegment(L(prev.x, prev.y), L(p.x, p.y), col);
            prev = p;
        }
        // Gate ticks within the sampled range
        foreach (float gs in _mapGates)
        {
            // Gates outside the sampled range are skipped. Gates already passed are drawn
            // brighter.
            if (gs < _mapS[0] || gs > _mapS[_mapCount - 1]) continue;
            UnityEngine.Vector3 gp = TrackPath.Center(gs);
            UnityEngine.Vector2 gh = MapToHud(new UnityEngine.Vector2(gp.x, gp.z), panel);
            float tk = hh * 0.008f;
            float gint = gs <= ship.DistanceS ? 0.85f : 0.4f;
            _beams.AddSegment(L(gh.x - tk, gh.y), L(gh.x + tk, gh.y), gint);
            _beams.AddSegment(L(gh.x, gh.y - tk), L(gh.x, gh.y + tk), gint);
        }
        // Ship marker + heading
        UnityEngine.Vector3 here = TrackPath.Center(ship.DistanceS);
        UnityEngine.Vector2 hp = MapToHud(new UnityEngine.Vector2(here.x, here.z), panel);
        UnityEngine.Vector3 fwd = TrackPath.Tangent(ship.DistanceS);
        UnityEngine.Vector2 fd = new UnityEngine.Vector2(fwd.x, fwd.z).normalized;
        float m = hh * 0.012f;
        _beams.AddSegment(L(hp.x - m, hp.y), L(hp.x, hp.y + m), 1f);
        _beams.AddSegment(L(hp.x, hp.y + m), L(hp.x + m, hp.y), 1f);
        _beams.AddSegment(L(hp.x + m, hp.y), L(hp.x, hp.y - m), 1f);
        _beams.AddSegment(L(hp.x, hp.y - m), L(hp.x - m, hp.y), 1f);
        UnityEngine.Vector2 hd = hp + fd * (m * 2.6f);
        _beams.AddSegment(L(hp.x, hp.y), L(hd.x, hd.y), 0.8f);
        // Rivals
        OpponentManager om = OpponentManager.Instance;
        if (om != null && om.Active)
            foreach (OpponentManager.Opponent o in om.All)
            {
                // Rivals outside the sampled range are skipped. The rest are drawn as X marks in
                // their own colour at alpha 0.95.
                if (o.s < _mapS[0] || o.s > _mapS[_mapCount - 1]) continue;
                UnityEngine.Vector3 op = TrackPath.Center(o.s);
                UnityEngine.Vector2 oh = MapToHud(new UnityEngine.Vector2(op.x, op.z), panel);
                float q = hh * 0.008f;
                UnityEngine.Color oc = o.col; oc.a = 0.95f;
                _beams.AddSegment(L(oh.x - q, oh.y - q), L(oh.x + q, oh.y + q), oc);
                _beams.AddSegment(L(oh.x - q, oh.y + q), L(oh.x + q, oh.y - q), oc);
            }

        // Status line: section, track distance (10 m steps), checkpoint estimate and the pad probe readout.
        // Rebuilt whenever any of them changes.
        {
            // Distance in 10 m steps: 1234.5 gives 123, shown as "S 1230 M". The CP estimate is
            // DistanceS/600 in one-decimal current-culture format.
            int decam = UnityEngine.Mathf.FloorToInt(ship.DistanceS / 10f);
            string section = MapSectionName(ship.DistanceS);
            string pb = GameInput.ProbeText();
            // Rebuilt on a new 10 m step, a new section name, or a different probe string
            // instance.
            if (_mapStatusLine == null || decam != _mapStatusKey || section != _mapStatusName || !object.ReferenceEquals(pb, _mapProbeLast))
            {
                _mapStatusKey = decam; _mapStatusName = section; _mapProbeLast = pb;
                _mapStatusLine = section + "  -  S " + (decam * 10) + " M  (CP " + (ship.DistanceS / 600f).ToString("F1") + ")"
                    + (pb.Length > 0 ? "  -  PAD " + pb : "");
            }
            float cw2 = hh * 0.026f;
            // Centred at the bottom edge.
            VectorFont.Draw(_beams, _mapStatusLine, -VectorFont.Measure(_mapStatusLine, cw2, cw2 * 0.45f) * 0.5f, -hh * 0.975f, distance, cw2, hh * 0.038f, cw2 * 0.45f, 0.5f);
        }
    }

    string MapSectionName(float s)
    {
        // Section names follow the same first-match order as MapCodeAt. Layout features are
        // checked only when a layout exists; otherwise the path's own blend functions decide.
        if (TrackPath.InLeapZone(s)) return "LEAP OF FAITH";
        if (s > TrackPath.WormholeStartS + 50f - 450f && s < TrackPath.WormholeEndS) return "WORMHOLE";
        TrackLayout L = TrackPath.Layout;
        if (L != null)
        {
            if (L.wormholes != null)
                foreach (float w in L.wormholes)
                    if (s > w + 50f - 450f && s < w + 1900f) return "WORMHOLE";
            if (L.obstacleZones != null)
                for (int i = 0; i < L.obstacleZones.Length; i++)
                    if (s >= L.obstacleZones[i] && s < L.obstacleZones[i] + 620f) return i == 0 ? "OSTACOLI 1" : "OSTACOLI 2";
            if (L.sweeps != null)
                foreach (TrackLayout.SweepDef sw in L.sweeps)
                    if (s >= sw.start && s < sw.start + sw.len) return sw.hardRoll >= 0.5f ? "CURVONE" : "HARD BANK";
            if (L.plunges != null)
                foreach (TrackLayout.PlungeDef p in L.plunges)
                    if (s >= p.start && s < p.start + p.dive + p.rise) return "PICCHIATA";
            if (L.valleys != null)
                foreach (TrackLayout.ValleyDef v in L.valleys)
                    if (s >= v.start && s < v.start + v.len) return "GOLA";
            if (L.screws != null)
                foreach (float sc in L.screws)
                    if (s >= sc && s < sc + 300f) return "AVVITAMENTO";
            if (L.ridges != null)
                foreach (TrackLayout.RidgeDef r in L.ridges)
                    if (s >= r.start && s < r.start + r.up + r.top + r.down) return "CRINALE";
            if (L.esses != null)
                foreach (TrackLayout.EsseDef e in L.esses)
                    if (s >= e.start && s < e.start + e.len) return "ESSE";
            if (L.bends != null)
                foreach (TrackLayout.BendDef b in L.bends)
                    if (s >= b.start && s < b.start + b.len) return "TORNANTE";
        }
        else
        {
            // Without a layout, any positive blend value at s counts as inside that feature.
            if (TrackPath.ObstacleStartS < float.PositiveInfinity && s >= TrackPath.ObstacleStartS && s < TrackPath.ObstacleEndS) return "OSTACOLI";
            if (TrackPath.HardBank01(s) > 0f) return "HARD BANK";
            if (TrackPath.SweepBlend01(s) > 0f) return "CURVONE";
            if (TrackPath.ScrewBlend01(s) > 0f) return "AVVITAMENTO";
        }
        // Returned when s lies in no known zone.
        return "TRATTO LIBERO";
    }
}
