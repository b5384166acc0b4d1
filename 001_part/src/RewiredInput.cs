using System.Collections.Generic;
using Rewired;
using UnityEngine;

/// Ponte unico verso Rewired: si chiede l'intenzione del giocatore, non il tasto fisico.
/// - Bootstrap: prima del caricamento della scena, se non esiste un Input Manager di Rewired
///   lo istanzia dal prefab in Resources.
/// - Mappe vecchie: se l'Input Manager non contiene le azioni piu' recenti, Ready resta
///   falso, i chiamanti scendono sul legacy e la console dice di rilanciare
///   Tools > VectrexFX > Rewired.
public static class RewiredInput
{
    public const string Steer = "Steer";
    public const string Trim = "Trim";
    public const string Accelerate = "Accelerate";
    public const string Brake = "Brake";
    public const string Fire = "Fire";
    public const string AimX = "AimX";
    public const string ViewToggle = "ViewToggle";
    public const string Pause = "Pause";
    public const string UIVertical = "UIVertical";
    public const string UIConfirm = "UIConfirm";
    public const string UIBack = "UIBack";
    public const string UIMenu = "UIMenu";
    public const string AimPrev = "AimPrev";
    public const string AimNext = "AimNext";
    public const string Turret = "Turret";
    public const string LookY = "LookY";
    public const string SeqLeft = "SeqLeft";
    public const string SeqRight = "SeqRight";
    public const string SeqUp = "SeqUp";
    public const string SeqDown = "SeqDown";
    public static readonly string[] AllActions =
    {
        Steer, Trim, Accelerate, Brake, Fire, AimX, ViewToggle, Pause,
        UIVertical, UIConfirm, UIBack, UIMenu, AimPrev, AimNext, Turret, LookY,
        SeqLeft, SeqRight, SeqUp, SeqDown
    };

    public const string PrefabName = "RewiredInputManager";
    static bool _mapChecked;
    static bool _mapOk;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Bootstrap()
    {
        ReInput.InitializedEvent -= PadSetup.Init; // difesa: se questo metodo girasse piu' di una volta
        ReInput.InitializedEvent += PadSetup.Init;
        // An Input Manager already in the scene wins; the prefab is only a fallback, and a missing
        // prefab leaves Ready false.
        if (Object.FindAnyObjectByType<InputManager_Base>() != null) return;
        var prefab = Resources.Load<GameObject>(PrefabName);
        if (prefab == null) return;
        Object.Instantiate(prefab).name = prefab.name; // niente "(Clone)" nel nome
    }

    public static bool Ready => ReInput.isReady && ReInput.players.playerCount > 0 && MapUpToDate();

    static bool MapUpToDate()
    {
        if (!_mapChecked)
        {
            // Checked once per session: later changes to the map are not seen until statics reset.
            _mapChecked = true;
            // UIMenu and SeqLeft serve as markers for the newest actions; if either is missing the
            // whole map is treated as outdated.
            _mapOk = ReInput.mapping.GetAction(UIMenu) != null && ReInput.mapping.GetAction(SeqLeft) != null;
            if (!_mapOk)
                Debug.LogWarning("RewiredInput: Input Manager vecchio, rilancia Tools > VectrexFX > Rewired: crea mappa controller (resto sul legacy)");
        }
        return _mapOk;
    }

    static Player P => ReInput.players.Players[0];

    /// Asse [-1..1], zero se Rewired non e' pronto: chi chiama scende sul Legacy.
    public static float Axis(string action) => Ready ? P.GetAxisRaw(action) : 0f;

    /// Tastiera disponibile anche quando il giocatore usa un gamepad: true quando Rewired
    /// ha la tastiera tra i controller del player e la sua mappa e' abilitata.
    /// Controllato una volta per frame.
    static int _kbFrame = -1;
    static bool _kbLive;

    public static bool KeyboardLive
    {
        get
        {
            // Caches per frame because EnsureKeyboard may change controller state and load maps.
            if (_kbFrame != Time.frameCount)
            {
                _kbFrame = Time.frameCount;
                _kbLive = Ready && EnsureKeyboard();
            }
            return _kbLive;
        }
    }

    static bool EnsureKeyboard()
    {
        var ctrl = P.controllers;
        // Forces the keyboard onto the player even when a gamepad is in use, so both stay live.
        if (!ctrl.hasKeyboard) ctrl.hasKeyboard = true;
        IList<ControllerMap> maps = ctrl.maps.GetMaps(ControllerType.Keyboard, 0);
        if (maps == null || maps.Count == 0)
        {
            ctrl.maps.LoadDefaultMaps(ControllerType.Keyboard); // difesa se il manager e' vecchio
            maps = ctrl.maps.GetMaps(ControllerType.Keyboard, 0);
        }
        if (maps == null || maps.Count == 0) return false;
        for (int i = 0; i < maps.Count; i++)
            if (!maps[i].enabled) maps[i].enabled = true;
        return true;
    }

    static readonly Dictionary<string, bool> _has = new Dictionary<string, bool>();

    /// Vero se la mappa di Rewired definisce l'azione: altrimenti i chiamanti restano sul Legacy.
    public static bool Has(string action)
    {
        if (!Ready) return false;
        // Results are cached per action name, including false, so a missing action is looked up
        // only once.
        if (!_has.TryGetValue(action, out bool v)) _has[action] = v = ReInput.mapping.GetAction(action) != null;
        return v;
    }

    /// Joystick destro su Y dai pad con template gamepad: vince il valore di modulo maggiore.
    public static float GamepadRightY()
    {
        if (!Ready) return 0f;
        float v = 0f;
        foreach (var joy in P.controllers.Joysticks)
        {
            var gp = joy.GetTemplate<IGamepadTemplate>();
            if (gp != null)
            {
                float y = gp.rightStick.vertical.value;
                // Several pads: the stick pushed furthest wins, keeping the sign, so a resting pad
                // cannot cancel an active one.
                if (Mathf.Abs(y) > Mathf.Abs(v)) v = y;
            }
        }
        return v;
    }

    public static bool Held(string action) => Ready && P.GetButton(action);
    public static bool Down(string action) => Ready && P.GetButtonDown(action);

    /// Qualsiasi pulsante di un joystick collegato premuto in questo frame.
    public static bool AnyPadButtonDown()
    {
        if (!Ready) return false;
        var joys = ReInput.controllers.Joysticks;
        for (int i = 0; i < joys.Count; i++) if (joys[i].GetAnyButtonDown()) return true;
        return false;
    }
}
