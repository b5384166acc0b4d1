using Rewired;
using UnityEngine;

/// <summary>
/// The "RewiredInputManager" prefab that RewiredInput.Bootstrap loads from Resources: an Input
/// Manager holding every action of RewiredInput.AllActions and the default gamepad map. There is no
/// keyboard map, so GameInput reads the keyboard itself. The host registers Create as that resource.
/// </summary>
public static class RewiredPrefab
{
    public static GameObject Create()
    {
        var go = new GameObject(RewiredInput.PrefabName);
        // Filled while inactive, so a manager made outside the resource loader wakes with its data.
        go.SetActive(false);
        var im = go.AddComponent<InputManager_Base>();
        im.actions = new InputAction[RewiredInput.AllActions.Length];
        for (int i = 0; i < im.actions.Length; i++) im.actions[i] = new InputAction(i, RewiredInput.AllActions[i]);

        var pad = new ControllerMap(ControllerType.Joystick);
        Axis(pad, RewiredInput.Steer, GamepadLayout.LeftStickX);
        Axis(pad, RewiredInput.Trim, GamepadLayout.LeftStickY);
        Axis(pad, RewiredInput.Accelerate, GamepadLayout.RightTrigger);
        Axis(pad, RewiredInput.Brake, GamepadLayout.LeftTrigger);
        Axis(pad, RewiredInput.AimX, GamepadLayout.RightStickX);
        Axis(pad, RewiredInput.LookY, GamepadLayout.RightStickY);
        Axis(pad, RewiredInput.UIVertical, GamepadLayout.LeftStickY);
        Button(pad, RewiredInput.UIVertical, GamepadLayout.DPadUp);
        Button(pad, RewiredInput.UIVertical, GamepadLayout.DPadDown, true);
        Button(pad, RewiredInput.Fire, GamepadLayout.A);
        Button(pad, RewiredInput.Turret, GamepadLayout.X);
        Button(pad, RewiredInput.AimPrev, GamepadLayout.LeftShoulder);
        Button(pad, RewiredInput.AimNext, GamepadLayout.RightShoulder);
        Button(pad, RewiredInput.ViewToggle, GamepadLayout.Back);
        Button(pad, RewiredInput.Pause, GamepadLayout.Start);
        Button(pad, RewiredInput.UIConfirm, GamepadLayout.A);
        Button(pad, RewiredInput.UIBack, GamepadLayout.B);
        Button(pad, RewiredInput.UIMenu, GamepadLayout.B);
        Button(pad, RewiredInput.SeqLeft, GamepadLayout.DPadLeft);
        Button(pad, RewiredInput.SeqRight, GamepadLayout.DPadRight);
        Button(pad, RewiredInput.SeqUp, GamepadLayout.DPadUp);
        Button(pad, RewiredInput.SeqDown, GamepadLayout.DPadDown);
        im.joystickMaps = new[] { pad };
        im.keyboardMaps = new ControllerMap[0];
        go.SetActive(true);
        return go;
    }

    static int Id(string action) => System.Array.IndexOf(RewiredInput.AllActions, action);

    static void Axis(ControllerMap map, string action, int axis)
        => map.elementMaps.Add(new ActionElementMap(Id(action), ControllerElementType.Axis, axis));

    static void Button(ControllerMap map, string action, int button, bool negative = false)
        => map.elementMaps.Add(new ActionElementMap(Id(action), ControllerElementType.Button, button, AxisRange.Full, negative));
}
