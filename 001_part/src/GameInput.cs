/*
 * Turns raw input into per-action values for gameplay and menus. Each public query returns a
 * neutral value while Driven is set. Otherwise it reads Rewired actions when RewiredInput.Ready is
 * true, and adds direct keyboard reads only when KbFallback says Rewired does not handle the
 * keyboard. Without Rewired it reads Unity Input Manager axes, keys and joystick buttons. Optional
 * axes are probed once through HasAxis into static flags shared by all queries, and SeqDirDown
 * keeps per-frame and previous-frame state for edge detection.
 */
using UnityEngine;

// Virtualni vstup pro hru: Rewired akce, jinak klavesnice (sipky/WASD/mezernik)
// a osy gamepadu z Input Manageru.
public static class GameInput
{
    /// <summary>
    /// While true, every query except ProbeText returns 0 or false, so no player input reaches the
    /// game.
    /// </summary>
    public static bool Driven;

    private const KeyCode FireButton = KeyCode.JoystickButton0;     // A
    private const KeyCode FireButtonAlt = KeyCode.JoystickButton5; // RB

    /// <summary>
    /// ProbeText scans these in order and stops at the first undefined one, so a later axis is
    /// reported only if all earlier ones exist.
    /// </summary>
    private static readonly string[] ProbeAxes =
    {
        "JoyAxis1", "JoyAxis2", "JoyAxis3", "JoyAxis4", "JoyAxis5", "JoyAxis6",
        "JoyAxis7", "JoyAxis8", "JoyAxis9", "JoyAxis10", "JoyAxis11", "JoyAxis12",
    };
    /// <summary>
    /// Shared buffer, emptied at the start of each ProbeText call.
    /// </summary>
    private static readonly System.Text.StringBuilder _probeSb = new System.Text.StringBuilder(64);
    /// <summary>
    /// Returning the same instance while the active set is unchanged avoids building a new string
    /// every call.
    /// </summary>
    private static string _probeLast = "";

    // Diagnostika gamepadu: jaka tlacitka/osy jsou zrovna aktivni.
    // Aktivita = stisk tlacitka nebo osa nad prahem 0.4.
    public static string ProbeText()
    {
        _probeSb.Length = 0;
        // Checks JoystickButton0 through JoystickButton19 by offsetting the enum, which relies on
        // those KeyCode values being consecutive.
        for (int i = 0; i < 20; i++)
        {
            if (Input.GetKey(KeyCode.JoystickButton0 + i))
            {
                _probeSb.Append("BTN").Append(i).Append(' ');
            }
        }
        for (int a = 0; a < ProbeAxes.Length; a++)
        {
            float v;
            // GetAxisRaw throws ArgumentException for an axis not set up in the Input Manager.
            try { v = Input.GetAxisRaw(ProbeAxes[a]); }
            catch (System.ArgumentException) { break; } // osa neni definovana -> konec
            if (Mathf.Abs(v) > 0.4f)
            {
                // Axis numbers are 1-based, e.g. JoyAxis3 at -0.8 appends "AX3- ".
                _probeSb.Append("AX").Append(a + 1).Append(v > 0f ? "+ " : "- ");
            }
        }
        if (_probeSb.Length == 0)
        {
            _probeLast = "";
            return "";
        }
        // retezec se vytvari znovu jen pri zmene stavu
        if (_probeLast.Length != _probeSb.Length || _probeLast != _probeSb.ToString())
        {
            _probeLast = _probeSb.ToString();
        }
        return _probeLast;
    }

    public static float Trim()
    {
        if (Driven) return 0f;
        // Falls back to the StickY Input Manager axis, or 0 when neither source exists.
        if (RewiredInput.Ready) return Mathf.Clamp(RewiredInput.Axis("Trim"), -1f, 1f);
        return HasAxis(ref _hasStickY, "StickY") ? Mathf.Clamp(Input.GetAxisRaw("StickY"), -1f, 1f) : 0f;
    }

    public static float MenuVertical()
    {
        if (Driven) return 0f;
        // Axis plus keyboard, e.g. 0.6 plus a held Up key gives 1.6, clamped to 1.
        if (RewiredInput.Ready) return Mathf.Clamp(RewiredInput.Axis("UIVertical") + KbVertical(), -1f, 1f);
        // Vertical, DPadY and StickY are summed, so sources pushed the same way saturate at 1 and
        // opposite ones cancel.
        float v = Input.GetAxisRaw("Vertical");
        if (HasAxis(ref _hasDPadY, "DPadY"))
        {
            v += Input.GetAxisRaw("DPadY");
        }
        if (HasAxis(ref _hasStickY, "StickY"))
        {
            v += Input.GetAxisRaw("StickY");
        }
        return Mathf.Clamp(v, -1f, 1f);
    }

    public static float Steer()
    {
        if (Driven) return 0f;
        if (RewiredInput.Ready)
        {
            float r = RewiredInput.Axis("Steer");
            // Sensitivity scales only partial deflection, e.g. 0.5 with sensitivity 1.5 gives
            // 0.75, while a full 1.0 keeps full steer even with low sensitivity.
            if (Mathf.Abs(r) < 0.999f)
            {
                r *= GameSettings.stickSensitivity;
            }
            // D-pad steering is left out while CodeChallenge.Inputting, so the D-pad then serves
            // only the sequence input read by SeqDirDown.
            return Mathf.Clamp(r + KbHorizontal() + (CodeChallenge.Inputting ? 0f : DPadHorizontal()), -1f, 1f);
        }
        float s = Input.GetAxisRaw("Horizontal");
        if (Mathf.Abs(s) < 0.999f)
        {
            // citlivost jen pri castecnem vychyleni
            s *= GameSettings.stickSensitivity;
        }
        // Same D-pad exclusion as in the Rewired branch.
        if (HasAxis(ref _hasDPadX, "DPadX") && !CodeChallenge.Inputting)
        {
            s += Input.GetAxisRaw("DPadX");
        }
        return Mathf.Clamp(s, -1f, 1f);
    }

    public static float Throttle()
    {
        if (Driven) return 0f;
        if (RewiredInput.Ready)
        {
            // Accelerate minus Brake: both fully pressed give 0, and keyboard Up adds 1 while Down
            // subtracts 1.
            return Mathf.Clamp(RewiredInput.Axis("Accelerate") - RewiredInput.Axis("Brake") + KbVertical(), -1f, 1f);
        }
        float t = Input.GetAxisRaw("Vertical");
        // RT adds and LT subtracts, each only if that axis is defined.
        if (HasAxis(ref _hasRT, "RT")) t += Input.GetAxisRaw("RT"); // akcelerace
        if (HasAxis(ref _hasLT, "LT")) t -= Input.GetAxisRaw("LT"); // brzda
        return Mathf.Clamp(t, -1f, 1f);
    }

    // Pedaly samostatne; pri drzeni klavesy vraci 0.
    public static float PadAccelerate()
    {
        if (Driven) return 0f;
        // The key check comes before both branches, so a held Up or W overrides the trigger;
        // negative readings clamp to 0.
        if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W)) return 0f;
        if (RewiredInput.Ready) return Mathf.Clamp01(RewiredInput.Axis("Accelerate"));
        return HasAxis(ref _hasRT, "RT") ? Mathf.Clamp01(Input.GetAxisRaw("RT")) : 0f;
    }

    public static float PadBrake()
    {
        if (Driven) return 0f;
        // Mirrors PadAccelerate with Down or S and the brake trigger.
        if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S)) return 0f;
        if (RewiredInput.Ready) return Mathf.Clamp01(RewiredInput.Axis("Brake"));
        return HasAxis(ref _hasLT, "LT") ? Mathf.Clamp01(Input.GetAxisRaw("LT")) : 0f;
    }

    public static bool FireHeld()
    {
        if (Driven) return false;
        if (RewiredInput.Ready)
        {
            // Mouse button 0 fires in both branches; here Space and LeftControl count only when
            // KbFallback is true.
            return RewiredInput.Held("Fire") || Input.GetMouseButton(0)
                || (KbFallback && (Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.LeftControl)));
        }
        // Without Rewired, joystick buttons 0 and 5 also fire.
        return Input.GetKey(FireButton) || Input.GetKey(FireButtonAlt)
            || Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.LeftControl) || Input.GetMouseButton(0);
    }

    public static bool FireDown()
    {
        // Uses down-edge reads, so it is true only on the press frame, unlike FireHeld.
        if (Driven) return false;
        if (RewiredInput.Ready)
        {
            return RewiredInput.Down("Fire") || Input.GetMouseButtonDown(0)
                || (KbFallback && (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.LeftControl)));
        }
        return Input.GetKeyDown(FireButton) || Input.GetKeyDown(FireButtonAlt)
            || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.LeftControl) || Input.GetMouseButtonDown(0);
    }

    // Mireni pravym stickem (-1..1). Bez sticku je 0.
    private static bool _hasRStickX;
    /// <summary>
    /// Both right-stick flags are filled by the one-time probe in HasAxis, like the other axis
    /// flags.
    /// </summary>
    private static bool _hasRStickY;

    public static float AimX()
    {
        if (Driven) return 0f;
        if (RewiredInput.Ready) return Mathf.Clamp(RewiredInput.Axis("AimX"), -1f, 1f);
        return HasAxis(ref _hasRStickX, "RStickX")
            ? Mathf.Clamp(Input.GetAxisRaw("RStickX"), -1f, 1f)
            : 0f;
    }

    // Svisla osa praveho sticku (elevace zbrane).
    public static float LookY()
    {
        if (Driven) return 0f;
        float y;
        // Precedence: a dedicated LookY action, checked with Has rather than Ready, then the raw
        // right stick Y from Rewired, then the RStickY axis.
        if (RewiredInput.Has("LookY")) y = RewiredInput.Axis("LookY");
        else if (RewiredInput.Ready) y = RewiredInput.GamepadRightY();
        else y = HasAxis(ref _hasRStickY, "RStickY") ? Input.GetAxisRaw("RStickY") : 0f;
        return Mathf.Clamp(y, -1f, 1f);
    }

    // Prepinani zbrani. Vraci -1 (predchozi), +1 (dalsi) nebo 0.
    // Klavesnice: Q = predchozi, E = dalsi.
    public static int AimCycleDown()
    {
        if (Driven) return 0;
        if (RewiredInput.Ready)
        {
            // Previous is checked first, so Q and E in the same frame give -1.
            if (RewiredInput.Down("AimPrev") || KbDown(KeyCode.Q)) return -1;
            if (RewiredInput.Down("AimNext") || KbDown(KeyCode.E)) return 1;
            return 0;
        }
        if (Input.GetKeyDown(KeyCode.Q)) return -1;
        if (Input.GetKeyDown(KeyCode.E)) return 1;
        return 0;
    }

    public static bool TurretDown()
    {
        if (Driven) return false;
        // Depends on the Turret action existing, not on Ready; otherwise it falls back to T and
        // joystick button 2.
        if (RewiredInput.Has("Turret"))
        {
            return RewiredInput.Down("Turret") || KbDown(KeyCode.T);
        }
        return Input.GetKeyDown(KeyCode.T) || Input.GetKeyDown(KeyCode.JoystickButton2);
    }

    public static bool ViewToggleDown()
    {
        if (Driven) return false;
        if (RewiredInput.Ready) return RewiredInput.Down("ViewToggle") || KbDown(KeyCode.V);
        return Input.GetKeyDown(KeyCode.V) || Input.GetKeyDown(KeyCode.JoystickButton6);
    }

    private static float DPadHorizontal()
    {
        if (RewiredInput.Ready)
        {
            // SeqRight minus SeqLeft, so both held give 0.
            return (RewiredInput.Held("SeqRight") ? 1f : 0f) - (RewiredInput.Held("SeqLeft") ? 1f : 0f);
        }
        if (!HasAxis(ref _hasDPadX, "DPadX")) return 0f;
        return Input.GetAxisRaw("DPadX");
    }

    private static bool _axesChecked;
    private static bool _hasDPadX, _hasRT, _hasLT, _hasDPadY, _hasStickY;
    /// <summary>
    /// Returns whichever flag is passed by ref; the first call probes all seven optional axes at
    /// once, whichever one is asked for.
    /// </summary>
    private static bool HasAxis(ref bool cached, string name)
    {
        if (!_axesChecked)
        {
            _hasDPadX = AxisDefined("DPadX");
            _hasRT = AxisDefined("RT");
            _hasLT = AxisDefined("LT");
            _hasDPadY = AxisDefined("DPadY");
            _hasStickY = AxisDefined("StickY");
            _hasRStickX = AxisDefined("RStickX");
            _hasRStickY = AxisDefined("RStickY");
            _axesChecked = true;
        }
        return cached;
    }
    private static bool AxisDefined(string name)
    {
        // An axis counts as defined when GetAxisRaw does not throw; the value read is discarded.
        try { Input.GetAxisRaw(name); return true; }
        catch (System.ArgumentException) { return false; }
    }

    // Smer kroku sekvence: vlevo(1), vpravo(2), nahoru(3), dolu(4).
    private static int _seqFrame = -1;
    private static int _seqDir;

    public static int SeqDirDown()
    {
        if (Driven) return 0;
        // Later calls in the same frame return the stored direction, so the edge reads run once
        // per frame and every caller sees the same result.
        if (_seqFrame == Time.frameCount) return _seqDir;
        _seqFrame = Time.frameCount;
        int dir = 0;
        // numericka klavesnice
        if (Input.GetKeyDown(KeyCode.Keypad4)) dir = 1;
        else if (Input.GetKeyDown(KeyCode.Keypad6)) dir = 2;
        else if (Input.GetKeyDown(KeyCode.Keypad8)) dir = 3;
        else if (Input.GetKeyDown(KeyCode.Keypad2)) dir = 4;
        // A keypad press wins, and Rewired is checked only when none was pressed.
        if (dir == 0 && RewiredInput.Ready)
        {
            if (RewiredInput.Down("SeqLeft")) dir = 1;
            else if (RewiredInput.Down("SeqRight")) dir = 2;
            else if (RewiredInput.Down("SeqUp")) dir = 3;
            else if (RewiredInput.Down("SeqDown")) dir = 4;
        }
        else if (dir == 0)
        {
            // D-pad jako osy: reaguje jen na prechod pres prah
            float dx = HasAxis(ref _hasDPadX, "DPadX") ? Input.GetAxisRaw("DPadX") : 0f;
            float dy = HasAxis(ref _hasDPadY, "DPadY") ? Input.GetAxisRaw("DPadY") : 0f;
            // Fires only on crossing 0.5, e.g. previous 0 and now -1 gives 1, but -1 again next
            // frame gives 0; priority is left, right, up, down.
            if (dx < -0.5f && _dpxPrev >= -0.5f) dir = 1;
            else if (dx > 0.5f && _dpxPrev <= 0.5f) dir = 2;
            else if (dy > 0.5f && _dpyPrev <= 0.5f) dir = 3;
            else if (dy < -0.5f && _dpyPrev >= -0.5f) dir = 4;
            // Previous values update only when this branch runs, i.e. no keypad key and no
            // Rewired.
            _dpxPrev = dx;
            _dpyPrev = dy;
        }
        _seqDir = dir;
        return dir;
    }

    /// <summary>
    /// Previous-frame D-pad readings for the crossing test; they start at 0.
    /// </summary>
    private static float _dpxPrev, _dpyPrev;

    public static bool PauseDown()
    {
        if (Driven) return false;
        if (RewiredInput.Ready) return RewiredInput.Down("Pause") || KbDown(KeyCode.Escape);
        return Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton7);
    }

    public static bool MenuDown()
    {
        if (Driven) return false;
        if (RewiredInput.Ready) return RewiredInput.Down("UIMenu") || KbDown(KeyCode.M);
        // Joystick button 1 maps to both MenuDown and BackDown, so one press reports both.
        return Input.GetKeyDown(KeyCode.M) || Input.GetKeyDown(KeyCode.JoystickButton1);
    }

    public static bool ConfirmDown()
    {
        if (Driven) return false;
        if (RewiredInput.Ready)
        {
            return RewiredInput.Down("UIConfirm") || KbDown(KeyCode.Return) || KbDown(KeyCode.Space);
        }
        // Button 0 is also FireButton and button 7 also Pause, so such a press reports both
        // actions.
        return Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space)
            || Input.GetKeyDown(KeyCode.JoystickButton0) || Input.GetKeyDown(KeyCode.JoystickButton7);
    }

    public static bool BackDown()
    {
        if (Driven) return false;
        if (RewiredInput.Ready) return RewiredInput.Down("UIBack") || KbDown(KeyCode.Escape);
        return Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton1);
    }

    // Klavesnice se cte primo jen tehdy, kdyz ji Rewired neobsluhuje.
    private static bool KbFallback => !RewiredInput.KeyboardLive;

    /// <summary>
    /// Always false while RewiredInput.KeyboardLive is true.
    /// </summary>
    private static bool KbDown(KeyCode k) => KbFallback && Input.GetKeyDown(k);

    private static float KbHorizontal()
    {
        if (!KbFallback) return 0f;
        float h = 0f;
        // Left and right held together cancel to 0.
        if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) h--;
        if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) h++;
        return h;
    }

    private static float KbVertical()
    {
        if (!KbFallback) return 0f;
        float v = 0f;
        // Down and up held together cancel to 0.
        if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S)) v--;
        if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W)) v++;
        return v;
    }
}
