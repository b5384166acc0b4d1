using System.Collections.Generic;
using System.Text;
using Rewired;
using UnityEngine;

/// <summary>
/// Logic of the CONTROLS screen on top of Rewired: the player's pad (remembered in GameSettings),
/// redefining the controls one action at a time, restoring the defaults, and the text of the
/// bindings. Redefining works on a copy of the pad's map: it is applied only after the last step, so a
/// cancel or a timeout changes nothing.
/// </summary>
public static class PadSetup
{
    public enum Phase
    {
        Idle = 0,
        Release = 1,   // waits until every control of the pad is let go
        Listen = 2,
        Done = 3,
    }

    /// <summary>
    /// One row per step: action, label in the controls table (empty = not listed), prompt, and how
    /// an axis binds: "full" = the whole stick axis (moved toward the prompt's direction), "half" =
    /// the half moved, "" = a button action (an axis then binds its half moved).
    /// </summary>
    public static readonly string[,] Bindable =
    {
        { RewiredInput.Steer, "STEER", "STEER RIGHT", "full" },
        { RewiredInput.Accelerate, "ACCELERATE", "ACCELERATE", "half" },
        { RewiredInput.Brake, "BRAKE", "BRAKE", "half" },
        { RewiredInput.Trim, "TRIM", "NOSE DOWN", "full" },
        { RewiredInput.Fire, "FIRE", "FIRE", "" },
        { RewiredInput.Turret, "TURRET", "TURRET", "" },
        { RewiredInput.AimPrev, "PREV WEAPON", "PREVIOUS WEAPON", "" },
        { RewiredInput.AimNext, "NEXT WEAPON", "NEXT WEAPON", "" },
        { RewiredInput.ViewToggle, "VIEW", "CHANGE VIEW", "" },
        { RewiredInput.AimX, "AIM", "AIM RIGHT", "full" },
        { RewiredInput.LookY, "", "AIM UP", "full" },
    };

    const float ListenTime = 6f;
    const float ConflictTime = 1.2f;
    // An axis counts as moved past this; the bind threshold is higher so a resting stick never binds.
    const float ActiveAxis = 0.5f;
    const float BindAxis = 0.6f;
    const int PadChosen = 1;   // GameSettings.padMode: 0 = the library's choice, 1 = padGuid/padName

    static Joystick _pad;
    static ControllerMap _work;
    static int _step;
    static float _t;

    public static Phase State { get; private set; }
    /// <summary>Message for the player once State is Done.</summary>
    public static string Result { get; private set; } = "";
    /// <summary>Above 0 while the last input was refused as already used.</summary>
    public static float ConflictFlash { get; private set; }
    public static float TimeLeft01 => State == Phase.Listen ? Mathf.Clamp01(_t / ListenTime) : 1f;
    public static int StepNumber => Mathf.Min(_step + 1, StepCount);
    public static int StepCount => Bindable.GetLength(0);
    public static string Prompt => _step < StepCount ? Bindable[_step, 2] : "";
    public static bool PromptIsAxis => _step < StepCount && Bindable[_step, 3].Length > 0;
    public static string PadName => _pad != null ? Clean(_pad.name) : "";

    static Player P => ReInput.isReady && ReInput.players.playerCount > 0 ? ReInput.players.Players[0] : null;

    /// <summary>On ReInput.InitializedEvent: the pad chosen in an earlier session is taken back whenever it connects.</summary>
    public static void Init()
    {
        GameSettings.Load();
        ReInput.ControllerConnectedEvent -= Connected;
        ReInput.ControllerConnectedEvent += Connected;
        foreach (Joystick j in ReInput.controllers.Joysticks) Connected(j);
        Close();
    }

    static void Connected(Joystick joystick)
    {
        if (GameSettings.padMode != PadChosen || P == null) return;
        // The guid tells two pads of one model apart; without one the name decides.
        bool same = GameSettings.padGuid.Length > 0 && joystick.deviceInstanceGuid != System.Guid.Empty
            ? joystick.deviceInstanceGuid.ToString() == GameSettings.padGuid
            : Clean(joystick.name) == Clean(GameSettings.padName);
        if (same) Give(joystick);
    }

    /// <summary>The player holds this joystick and no other.</summary>
    static void Give(Joystick joystick)
    {
        Player p = P;
        foreach (Joystick j in new List<Joystick>(p.controllers.Joysticks))
            if (j != joystick) p.controllers.RemoveController(j);
        p.controllers.AddController(joystick);
    }

    /// <summary>Makes the joystick the player's pad and remembers it (GameSettings.Save writes it).</summary>
    public static void UsePad(Joystick joystick)
    {
        if (P == null) return;
        Give(joystick);
        GameSettings.padMode = PadChosen;
        GameSettings.padGuid = joystick.deviceInstanceGuid == System.Guid.Empty ? "" : joystick.deviceInstanceGuid.ToString();
        GameSettings.padName = joystick.name;
    }

    /// <summary>Steps through AUTO and the connected pads; AUTO gives the player the first pad.</summary>
    public static void CyclePad(int dir)
    {
        Player p = P;
        if (p == null) return;
        IList<Joystick> joys = ReInput.controllers.Joysticks;
        int n = joys.Count + 1;
        int cur = 0;
        if (GameSettings.padMode == PadChosen && p.controllers.joystickCount > 0)
            cur = joys.IndexOf(p.controllers.Joysticks[0]) + 1;
        int next = ((cur + dir) % n + n) % n;
        if (next > 0)
        {
            UsePad(joys[next - 1]);
            return;
        }
        GameSettings.padMode = 0;
        GameSettings.padGuid = "";
        GameSettings.padName = "";
        if (joys.Count > 0) Give(joys[0]);
    }

    /// <summary>Label of the CONTROLLER row: AUTO or the chosen pad's name.</summary>
    public static string ChoiceLabel()
    {
        return GameSettings.padMode == PadChosen && GameSettings.padName.Length > 0 ? Clean(GameSettings.padName) : "AUTO";
    }

    /// <summary>Any connected pad has a button held or an axis pushed.</summary>
    public static bool AnyPadActive()
    {
        if (!ReInput.isReady) return false;
        foreach (Joystick j in ReInput.controllers.Joysticks)
            if (Active(j)) return true;
        return false;
    }

    static bool Active(Joystick j)
    {
        if (j.GetAnyButton()) return true;
        for (int i = 0; i < j.axisCount; i++)
            if (Mathf.Abs(j.GetAxis(i)) > ActiveAxis) return true;
        return false;
    }

    /// <summary>The pad on which a button went down this frame, or null.</summary>
    public static Joystick PolledPad()
    {
        if (!ReInput.isReady) return null;
        foreach (Joystick j in ReInput.controllers.Joysticks)
            if (j.GetAnyButtonDown()) return j;
        return null;
    }

    /// <summary>A joystick name as the vector font can draw it: capitals, digits and single spaces, at most 24 characters.</summary>
    public static string Clean(string name)
    {
        var sb = new StringBuilder();
        foreach (char ch in (name ?? "").ToUpperInvariant())
        {
            bool keep = (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '-';
            if (keep) sb.Append(ch);
            else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
        }
        string s = sb.ToString().Trim();
        if (s.Length > 24) s = s.Substring(0, 24).TrimEnd();
        return s.Length > 0 ? s : "GAMEPAD";
    }

    /// <summary>Starts redefining the player's pad; false when the player has none.</summary>
    public static bool Begin()
    {
        Player p = P;
        if (p == null || p.controllers.joystickCount == 0) return false;
        _pad = p.controllers.Joysticks[0];
        IList<ControllerMap> maps = p.controllers.maps.GetMaps(ControllerType.Joystick, _pad.id);
        _work = maps != null && maps.Count > 0 ? maps[0].Clone() : new ControllerMap(ControllerType.Joystick);
        // Every bindable action is asked for again; the others (menus, code entry, pause) keep theirs.
        _work.elementMaps.RemoveAll(a => IsBindable(a.actionId));
        _step = 0;
        ConflictFlash = 0f;
        Result = "";
        // The press that started this is still held.
        State = Phase.Release;
        return true;
    }

    public static void Update(float dt)
    {
        if (State != Phase.Release && State != Phase.Listen) return;
        ConflictFlash = Mathf.Max(0f, ConflictFlash - dt);
        if (P == null || !ReInput.controllers.Joysticks.Contains(_pad))
        {
            Cancel("CONTROLLER LOST - NOTHING CHANGED");
            return;
        }
        if (State == Phase.Release)
        {
            if (!Active(_pad))
            {
                State = Phase.Listen;
                _t = ListenTime;
            }
            return;
        }
        _t -= dt;
        if (_t <= 0f)
        {
            Cancel("TIMED OUT - NOTHING CHANGED");
            return;
        }
        ActionElementMap b = Heard();
        if (b == null) return;
        if (InUse(b))
        {
            ConflictFlash = ConflictTime;
            return;
        }
        _work.elementMaps.Add(b);
        ConflictFlash = 0f;
        if (++_step < StepCount)
        {
            State = Phase.Release;
            return;
        }
        IList<ControllerMap> maps = P.controllers.maps.GetMaps(ControllerType.Joystick, _pad.id);
        if (maps.Count > 0)
        {
            _work.enabled = maps[0].enabled;
            maps[0] = _work;
        }
        else maps.Add(_work);
        Result = "NEW CONTROLS SET";
        State = Phase.Done;
    }

    /// <summary>The binding the player gave for this step: a button pressed, else an axis pushed.</summary>
    static ActionElementMap Heard()
    {
        int action = ActionId(Bindable[_step, 0]);
        for (int i = 0; i < _pad.buttonCount; i++)
            if (_pad.GetButtonDown(i)) return new ActionElementMap(action, ControllerElementType.Button, i);
        for (int i = 0; i < _pad.axisCount; i++)
        {
            float v = _pad.GetAxis(i);
            if (Mathf.Abs(v) < BindAxis) continue;
            // A stick pushed the wrong way for the prompt's direction binds inverted.
            if (Bindable[_step, 3] == "full") return new ActionElementMap(action, ControllerElementType.Axis, i, AxisRange.Full, v < 0f);
            return new ActionElementMap(action, ControllerElementType.Axis, i, v > 0f ? AxisRange.Positive : AxisRange.Negative);
        }
        return null;
    }

    /// <summary>The element is already bound to a bindable action in this session (a full axis covers both halves).</summary>
    static bool InUse(ActionElementMap b)
    {
        foreach (ActionElementMap a in _work.elementMaps)
        {
            if (!IsBindable(a.actionId) || a.elementType != b.elementType || a.elementIndex != b.elementIndex) continue;
            if (b.elementType == ControllerElementType.Button || a.axisRange == AxisRange.Full
                || b.axisRange == AxisRange.Full || a.axisRange == b.axisRange) return true;
        }
        return false;
    }

    public static void Cancel(string message)
    {
        if (State == Phase.Idle) return;
        _work = null;
        Result = message;
        State = Phase.Done;
    }

    public static void Close()
    {
        State = Phase.Idle;
        _pad = null;
        _work = null;
        ConflictFlash = 0f;
    }

    /// <summary>The player's pads get the Input Manager's default map again.</summary>
    public static void ResetToDefault()
    {
        Player p = P;
        if (p != null) p.controllers.maps.LoadDefaultMaps(ControllerType.Joystick);
    }

    public static string RowBinding(int row) => BindingText(Bindable[row, 0]);

    /// <summary>The pad elements bound to an action, e.g. "RB" or "A/X"; "-" when none.</summary>
    public static string BindingText(string action)
    {
        Player p = P;
        if (p == null || p.controllers.joystickCount == 0) return "-";
        Joystick pad = p.controllers.Joysticks[0];
        IList<ControllerMap> maps = p.controllers.maps.GetMaps(ControllerType.Joystick, pad.id);
        int id = ActionId(action);
        var sb = new StringBuilder();
        foreach (ControllerMap m in maps)
            foreach (ActionElementMap a in m.elementMaps)
            {
                if (a.actionId != id) continue;
                if (sb.Length > 0) sb.Append('/');
                sb.Append(ElementName(pad, a));
            }
        return sb.Length > 0 ? sb.ToString() : "-";
    }

    static string ElementName(Joystick pad, ActionElementMap a)
    {
        string s;
        if (a.elementType == ControllerElementType.Button)
            s = pad.isGamepad && a.elementIndex < GamepadLayout.ButtonCount ? GamepadLayout.ButtonNames[a.elementIndex] : "BUTTON " + (a.elementIndex + 1);
        else
            s = pad.isGamepad && a.elementIndex < GamepadLayout.AxisCount ? GamepadLayout.AxisNames[a.elementIndex] : "AXIS " + (a.elementIndex + 1);
        if (a.elementType == ControllerElementType.Axis && a.axisRange != AxisRange.Full)
            s += a.axisRange == AxisRange.Positive ? "+" : "-";
        return s;
    }

    static int ActionId(string action)
    {
        InputAction a = ReInput.mapping.GetAction(action);
        return a != null ? a.id : -1;
    }

    static bool IsBindable(int actionId)
    {
        for (int g = 0; g < Bindable.GetLength(0); g++)
            if (ActionId(Bindable[g, 0]) == actionId) return true;
        return false;
    }
}
