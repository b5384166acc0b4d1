using System.Reflection;
using Rewired;
using UnityEngine;
using Xunit;

// The input library's Input Manager prefab, the pad's element values reaching the game, the
// keyboard fallback, the CONTROLS screen's redefine/reset (PadSetup) and the uplink code (CodeChallenge).
[Collection("Engine")]
public class InputTests
{
    /// <summary>A fresh start in an empty scene, with the host's resources (the prefab among them) or with none.</summary>
    static void BootEmpty(bool hostResources)
    {
        Engine.Reset();
        Engine.PrefsPath = null;
        if (hostResources) Host.Scenes.Register();
        Engine.RegisterScene("empty", () => { });
        Engine.Boot("empty");
    }

    static Joystick AddPad()
    {
        var j = new Joystick("Test Pad", GamepadLayout.AxisCount, GamepadLayout.ButtonCount, true);
        ReInput.controllers.AddJoystick(j);
        Engine.Step();
        return j;
    }

    /// <summary>A pad button held for one frame, then let go for one.</summary>
    static void Tap(Joystick j, int button)
    {
        j.buttons[button] = true;
        Engine.Step();
        j.buttons[button] = false;
        Engine.Step();
    }

    /// <summary>A pad axis pushed for one frame, then back to rest for one.</summary>
    static void Push(Joystick j, int axis, float value)
    {
        j.axes[axis] = value;
        Engine.Step();
        j.axes[axis] = 0f;
        Engine.Step();
    }

    [Fact]
    public void PadStickAndDPadSteerThroughThePrefabAndKeysStillAdd()
    {
        BootEmpty(true);
        Joystick j = AddPad();
        Assert.True(RewiredInput.Ready);
        GameSettings.stickSensitivity = 1.5f;

        j.axes[GamepadLayout.LeftStickX] = -0.4f;
        Engine.Step();
        Assert.Equal(-0.4f, RewiredInput.Axis(RewiredInput.Steer), 3);
        Assert.Equal(-0.6f, GameInput.Steer(), 3);           // partial deflection scaled by the sensitivity
        Engine.SetKey(KeyCode.RightArrow, true);             // no keyboard map: GameInput adds the keys itself
        Engine.Step();
        Assert.Equal(0.4f, GameInput.Steer(), 3);
        Engine.SetKey(KeyCode.RightArrow, false);
        j.axes[GamepadLayout.LeftStickX] = 0f;
        j.buttons[GamepadLayout.DPadLeft] = true;            // the D-pad steers too
        Engine.Step();
        Assert.Equal(-1f, GameInput.Steer());
        GameSettings.stickSensitivity = 1f;
    }

    [Fact]
    public void WithoutThePrefabTheKeyboardSteers()
    {
        BootEmpty(false);
        Engine.Step();
        Assert.False(RewiredInput.Ready);
        Assert.Equal(0f, GameInput.Steer());
        Engine.SetKey(KeyCode.LeftArrow, true);
        Engine.Step();
        Assert.Equal(-1f, GameInput.Steer());
        Engine.SetKey(KeyCode.LeftArrow, false);
        Engine.SetKey(KeyCode.RightArrow, true);
        Engine.Step();
        Assert.Equal(1f, GameInput.Steer());
    }

    [Fact]
    public void ControlsScreenRedefinesRefusesAnElementInUseAndResets()
    {
        Play.Boot(Host.Scenes.Race);
        Joystick j = AddPad();
        Play.Press(KeyCode.Escape);                          // hangar pause
        Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.Return);                          // OPTIONS
        Play.Press(KeyCode.UpArrow);
        Play.Press(KeyCode.UpArrow);
        Play.Press(KeyCode.Return);                          // CONTROLS
        Assert.Equal("Controls", Play.Game.MenuState);
        Assert.Equal("LS X", PadSetup.BindingText(RewiredInput.Steer));
        Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.Return);                          // REDEFINE CONTROLS
        Assert.Equal(PadSetup.Phase.Listen, PadSetup.State);

        Push(j, GamepadLayout.RightStickX, 1f);              // STEER RIGHT
        Push(j, GamepadLayout.RightTrigger, 1f);             // ACCELERATE
        Push(j, GamepadLayout.RightTrigger, 1f);             // BRAKE on the accelerator: refused
        Assert.True(PadSetup.ConflictFlash > 0f);
        Assert.Equal(3, PadSetup.StepNumber);
        Push(j, GamepadLayout.LeftTrigger, 1f);              // BRAKE
        Push(j, GamepadLayout.LeftStickY, -1f);              // NOSE DOWN
        Tap(j, GamepadLayout.Y);                             // FIRE
        Tap(j, GamepadLayout.X);                             // TURRET
        Tap(j, GamepadLayout.LeftShoulder);                  // PREVIOUS WEAPON
        Tap(j, GamepadLayout.RightShoulder);                 // NEXT WEAPON
        Tap(j, GamepadLayout.Back);                          // CHANGE VIEW
        Push(j, GamepadLayout.LeftStickX, 1f);               // AIM RIGHT
        Push(j, GamepadLayout.RightStickY, 1f);              // AIM UP
        Assert.Equal(PadSetup.Phase.Idle, PadSetup.State);   // the screen closed the session
        Assert.Equal("NEW CONTROLS SET", PadSetup.Result);
        Assert.Equal("RS X", PadSetup.BindingText(RewiredInput.Steer));
        Assert.Equal("Y", PadSetup.BindingText(RewiredInput.Fire));
        Assert.Equal("LB", PadSetup.BindingText(RewiredInput.AimPrev));
        Assert.Equal("A", PadSetup.BindingText(RewiredInput.UIConfirm));   // menu actions keep theirs
        j.axes[GamepadLayout.RightStickX] = 0.5f;
        j.axes[GamepadLayout.LeftStickY] = -1f;
        Engine.Step();
        Assert.Equal(0.5f, RewiredInput.Axis(RewiredInput.Steer), 3);
        Assert.Equal(1f, RewiredInput.Axis(RewiredInput.Trim), 3);         // NOSE DOWN was pushed back: bound inverted
        j.axes[GamepadLayout.RightStickX] = j.axes[GamepadLayout.LeftStickY] = 0f;

        Engine.Run(2.5f);                                    // the message closes by itself
        Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.Return);                          // RESET TO DEFAULT
        Assert.Equal("LS X", PadSetup.BindingText(RewiredInput.Steer));
        Assert.Equal("A", PadSetup.BindingText(RewiredInput.Fire));
        j.axes[GamepadLayout.LeftStickX] = 0.5f;
        Engine.Step();
        Assert.Equal(0.5f, RewiredInput.Axis(RewiredInput.Steer), 3);
    }

    static readonly int[] DPad = { GamepadLayout.DPadLeft, GamepadLayout.DPadRight, GamepadLayout.DPadUp, GamepadLayout.DPadDown };
    static readonly KeyCode[] Keypad = { KeyCode.Keypad4, KeyCode.Keypad6, KeyCode.Keypad8, KeyCode.Keypad2 };

    /// <summary>
    /// Nothing in the game sets SongPlan.uplinkT, so no race reaches the request: the test makes the
    /// request the scene's "Uplink" object would make at that time, with a code of four arrows.
    /// </summary>
    static CodeChallenge Request()
    {
        CodeChallenge c = CodeChallenge.Instance;
        typeof(CodeChallenge).GetMethod("Request", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { 4 });
        return c;
    }

    [Fact]
    public void UplinkCodeEnteredRightConnectsAndWrongOrLateLosesTheSignal()
    {
        Play.Boot(Host.Scenes.Race);
        Joystick j = AddPad();

        CodeChallenge c = Request();
        Assert.Equal(CodeChallenge.Phase.Request, c.State);
        j.buttons[GamepadLayout.DPadRight] = true;           // held before input opens: it steers
        Engine.Step();
        Assert.Equal(1f, GameInput.Steer());
        Engine.Run(c.requestTime);
        Assert.Equal(CodeChallenge.Phase.Input, c.State);
        Assert.Equal(0f, GameInput.Steer());                 // the D-pad enters the code now, it does not steer
        Assert.Equal(0, c.Entered);                          // a held button is no arrow
        j.buttons[GamepadLayout.DPadRight] = false;
        Engine.Step();
        foreach (CodeChallenge.Arrow a in c.Code) Tap(j, DPad[(int)a]);
        Assert.Equal(CodeChallenge.Phase.Result, c.State);
        Assert.True(c.Success);
        Assert.Equal("UPLINK ESTABLISHED", c.ResultText);

        c = Request();                                       // the keypad: first arrow right, second wrong
        Engine.Run(c.requestTime + 0.1f);
        Play.Press(Keypad[(int)c.Code[0]]);
        Play.Press(Keypad[((int)c.Code[1] + 1) % 4]);
        Assert.Equal(CodeChallenge.Phase.Result, c.State);
        Assert.False(c.Success);
        Assert.Equal(1, c.FailedAt);
        Engine.Run(c.resultTime + 0.1f);
        Assert.Equal(CodeChallenge.Phase.Idle, c.State);

        c = Request();                                       // nothing entered before the window closes
        Engine.Run(c.requestTime + c.secondsPerArrow * 4 + 0.1f);
        Assert.Equal(CodeChallenge.Phase.Result, c.State);
        Assert.False(c.Success);
        Assert.Equal(0, c.FailedAt);
    }
}
