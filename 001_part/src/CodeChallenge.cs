using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Uplink code challenge. At the song plan's uplinkT the ship gets an uplink request: a code of
/// uplinkLen arrows is shown, then the player transmits it on the D-pad or the keypad (the Seq
/// actions, GameInput.SeqDirDown) before the window closes. A wrong arrow or the timeout loses the
/// signal. Under race choreography the code enters itself, one arrow per beat.
/// </summary>
public class CodeChallenge : MonoBehaviour
{
    public enum Phase
    {
        Idle = 0,
        Request = 1,
        Input = 2,
        Result = 3,
    }

    /// <summary>In the order of GameInput.SeqDirDown's directions (1 = Left ... 4 = Down).</summary>
    public enum Arrow
    {
        Left = 0,
        Right = 1,
        Up = 2,
        Down = 3,
    }

    public ShipController ship;
    public SfxSound sfx;

    [Tooltip("How long the request shows the code before input opens (s).")]
    public float requestTime = 1.5f;
    [Tooltip("Input time allowed per arrow of the code (s).")]
    public float secondsPerArrow = 1.2f;
    [Tooltip("How long the result stays on screen (s).")]
    public float resultTime = 2f;

    private readonly List<Arrow> _code = new List<Arrow>();
    private float _t;
    private float _window;
    private bool _done;

    public static CodeChallenge Instance { get; private set; }

    /// <summary>The player is entering the code: the D-pad does not steer meanwhile.</summary>
    public static bool Inputting => Instance != null && Instance.State == Phase.Input;

    public Phase State { get; private set; }
    public IReadOnlyList<Arrow> Code => _code;
    /// <summary>Arrows entered correctly so far.</summary>
    public int Entered { get; private set; }
    public bool Success { get; private set; }
    /// <summary>Index of the wrong (or missing) arrow on failure, -1 otherwise.</summary>
    public int FailedAt { get; private set; } = -1;
    public string ResultText { get; private set; } = "";
    public float TimeLeft01 => _window > 0f ? Mathf.Clamp01(_t / _window) : 0f;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void ResetRace()
    {
        Abort();
        SongPlan plan = SongStage.Plan;
        // Only a song stage with an uplink at or after GO requests one; a start skipped past it does not.
        _done = !SongStage.Active || plan == null || !(plan.uplinkT >= 0f) || !(plan.uplinkT >= SongStage.GoAt);
    }

    /// <summary>Drops the challenge at once, whatever its phase.</summary>
    public void Abort()
    {
        State = Phase.Idle;
        _code.Clear();
        Entered = 0;
        Success = false;
        FailedAt = -1;
        _t = 0f;
        _window = 0f;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        // Paused frames advance nothing.
        if (dt <= 0f) return;
        if (State != Phase.Idle && State != Phase.Result && (ship == null || ship.IsDead))
        {
            Abort();
            return;
        }
        switch (State)
        {
            case Phase.Idle:
                SongPlan plan = SongStage.Plan;
                if (!_done && plan != null && SongClock.Running && VectorRaceGame.RacingNow && SongClock.Time >= plan.uplinkT)
                {
                    _done = true;
                    Request(plan.uplinkLen);
                }
                break;

            case Phase.Request:
                _t -= dt;
                if (_t <= 0f)
                {
                    State = Phase.Input;
                    _window = secondsPerArrow * _code.Count;
                    _t = _window;
                }
                break;

            case Phase.Input:
                _t -= dt;
                int dir = SongStage.Choreo ? ScriptedDir() : GameInput.SeqDirDown();
                if (dir != 0) Enter((Arrow)(dir - 1));
                else if (_t <= 0f) Finish(false);
                break;

            case Phase.Result:
                _t -= dt;
                if (_t <= 0f) Abort();
                break;
        }
    }

    private void Request(int length)
    {
        _code.Clear();
        for (int i = 0; i < Mathf.Max(1, length); i++) _code.Add((Arrow)Random.Range(0, 4));
        Entered = 0;
        Success = false;
        FailedAt = -1;
        ResultText = "";
        State = Phase.Request;
        _t = requestTime;
        RobotVoice.Say("UPLINK REQUEST");
        if (sfx) sfx.Beep(660f, 990f, 0.25f, 1f, sfx.uiVolume);
    }

    private void Enter(Arrow a)
    {
        if (a != _code[Entered])
        {
            Finish(false);
            return;
        }
        Entered++;
        if (sfx) sfx.Stab(520f + Entered * 80f, sfx.uiVolume * 0.5f, 0.12f);
        if (Entered == _code.Count) Finish(true);
    }

    /// <summary>Choreography: the next arrow goes in on each beat of the input window.</summary>
    private int ScriptedDir()
    {
        float beat = Mathf.Max(SongStage.Plan != null ? SongStage.Plan.beatSec : 0.5f, 0.1f);
        return _window - _t >= (Entered + 1) * beat ? (int)_code[Entered] + 1 : 0;
    }

    private void Finish(bool ok)
    {
        Success = ok;
        FailedAt = ok ? -1 : Entered;
        ResultText = ok ? "UPLINK ESTABLISHED" : "";
        State = Phase.Result;
        _t = resultTime;
        _window = 0f;
        RobotVoice.Say(ok ? "UPLINK ESTABLISHED" : "SIGNAL LOST");
        if (sfx)
        {
            if (ok) sfx.Phaser(500f, 1400f, 0.4f, 1f, sfx.uiVolume, 12f);
            else sfx.Beep(400f, 120f, 0.5f, 1.5f, sfx.uiVolume);
        }
    }
}
