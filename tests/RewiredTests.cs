using System.Collections.Generic;
using Rewired;
using Rewired.Internal;
using Rewired.Platforms;
using UnityEngine;
using Xunit;

// The gamepad, rumble, diagnostics and source-fallback jobs: a pad reaches the game through the Linux device layer; SDL2's virtual joystick stands in for it.
[Collection("Engine")]
public class RewiredTests
{
    /// <summary>Boots an empty scene with the game's Input Manager prefab set to that Linux device layer.</summary>
    static void Boot(LinuxStandalonePrimaryInputSource source = LinuxStandalonePrimaryInputSource.SDL2)
    {
        // Drops the resources and scenes of the previous test before these are registered.
        Engine.Reset();
        Engine.RegisterResource(RewiredInput.PrefabName, () =>
        {
            GameObject go = RewiredPrefab.Create();
            // The source is set in the factory, so each instance of the prefab picks it up before
            // it starts.
            go.GetComponent<InputManager_Base>().userData.ConfigVars.linux_primaryInputSource = source;
            return go;
        });
        Engine.RegisterScene("empty", () => { });
        Engine.Boot("empty");
    }

    /// <summary>Attaches a virtual pad and runs the frames the layer needs to connect it.</summary>
    static int AttachPad()
    {
        int pad = VirtualJoystick.Attach("Test Pad");
        // Two frames: tests that read ReInput.controllers right after AttachPad rely on both.
        Engine.Step();
        Engine.Step();
        return pad;
    }

    [Fact]
    public void AttachedPadIsConnected()
    {
        Boot();
        AttachPad();
        Joystick j = Assert.Single(ReInput.controllers.Joysticks);
        Assert.Equal("Test Pad", j.name);
        Assert.True(j.isGamepad);
        Assert.Contains(j, ReInput.players.Players[0].controllers.Joysticks);
    }

    [Fact]
    public void StickMovesSteer()
    {
        Boot();
        int pad = AttachPad();
        VirtualJoystick.SetAxis(pad, GamepadLayout.LeftStickX, 0.5f);
        Engine.Step();
        Assert.Equal(0.5f, RewiredInput.Axis(RewiredInput.Steer), 2);
        VirtualJoystick.SetAxis(pad, GamepadLayout.LeftStickY, 1f); // up is positive for the game
        Engine.Step();
        Assert.Equal(1f, RewiredInput.Axis(RewiredInput.Trim), 2);
    }

    [Fact]
    public void ButtonPressIsButtonDownOfItsAction()
    {
        Boot();
        int pad = AttachPad();
        VirtualJoystick.SetButton(pad, GamepadLayout.A, true);
        Engine.Step();
        Assert.True(RewiredInput.Down(RewiredInput.Fire));
        // Down holds for the press frame only; Held stays true while the button is held.
        Engine.Step();
        Assert.False(RewiredInput.Down(RewiredInput.Fire));
        Assert.True(RewiredInput.Held(RewiredInput.Fire));
    }

    [Fact]
    public void DetachedPadIsDisconnected()
    {
        Boot();
        int pad = AttachPad();
        Assert.Single(ReInput.controllers.Joysticks);
        VirtualJoystick.Detach(pad);
        Engine.Step();
        Engine.Step();
        Assert.Empty(ReInput.controllers.Joysticks);
        Assert.Empty(ReInput.players.Players[0].controllers.Joysticks);
    }

    [Fact]
    public void RumbleReachesThePad()
    {
        Boot();
        int pad = AttachPad();
        ReInput.controllers.Joysticks[0].SetVibration(0, 1f);
        // Each motor's 0..1 level is scaled to 0..65535 and truncated: 0.5 gives 32767. The tuple
        // is ordered by motor index.
        Assert.Equal(((ushort)65535, (ushort)0), VirtualJoystick.GetRumble(pad));
        ReInput.controllers.Joysticks[0].SetVibration(1, 0.5f);
        Assert.Equal(((ushort)65535, (ushort)32767), VirtualJoystick.GetRumble(pad));
    }

    [Fact]
    public void IdentifierToolNamesTheDevice()
    {
        Boot();
        AttachPad();
        var text = new GUIText();
        var tool = ReInput.CreateTool("SDL2");
        tool.Initialize(text);
        tool.Start();
        tool.Update();
        Assert.Contains("Product Name = \"Test Pad\"", text.text);
        // Lowercase gives null instead of a tool.
        Assert.Null(ReInput.CreateTool("sdl2")); // names are exact
    }

    [Fact]
    public void AbsentSdl3FallsBackToSdl2()
    {
        var errors = new List<string>();
        // Only errors are kept. The handler is removed in finally, so a failing Boot leaves no
        // listener for later tests.
        void Log(string type, string message) { if (type == "Error") errors.Add(message); }
        Engine.Logged += Log;
        try
        {
            Boot(LinuxStandalonePrimaryInputSource.SDL3);
        }
        finally
        {
            Engine.Logged -= Log;
        }
        Assert.Contains(errors, e => e.Contains("SDL3 could not be initialized"));
        // After the failed SDL3 start, the config reports SDL2 and pads still connect through it.
        Assert.Equal(LinuxStandalonePrimaryInputSource.SDL2, ReInput.configVars.linux_primaryInputSource);
        AttachPad();
        Assert.Single(ReInput.controllers.Joysticks);
    }
}
