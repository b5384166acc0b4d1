/*
 * A debug display that writes live SDL2 joystick data into a GUIText each frame: the connected
 * device names, the selected device's properties, its raw and calibrated axes, hats and pressed
 * buttons. Initialize must supply the text before Update runs, and Start must find an SDL2 primary
 * input source or Update stays inert. The plus and minus keys step through devices with
 * wraparound. Connect and disconnect events only clear the selection and set a flag, so the list
 * is re-read at the start of the next Update rather than inside the event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rewired;
using Rewired.InputSources.SDL2;
using Rewired.Interfaces;
using Rewired.Internal;

/// <summary>
/// Element Identifier tool to display axis, button and hat values for a specific device
/// </summary>
sealed class Sdl2JoystickIdentifier : IElementIdentifierTool {

    /// <summary>
    /// Reused every frame. Setting Length to 0 empties it without allocating a new builder.
    /// </summary>
    readonly StringBuilder sb = new StringBuilder();
    GUIText text;
    /// <summary>
    /// Can briefly hold -1 or count after a key press, until Update wraps it.
    /// </summary>
    int currentIndex = 0;
    SDL2InputSource sdl2;
    /// <summary>
    /// Instance GUID of the device shown in the previous frame. It catches a different device
    /// appearing at the same index after a rescan.
    /// </summary>
    Guid currentDeviceId = Guid.Empty;
    /// <summary>
    /// Null before Start and after any connection change. Update treats null as zero devices.
    /// </summary>
    IList<IRumbleReceiver> joysticksSDL2 = null;
    bool doRescan = false;
    /// <summary>
    /// Stays false when Start finds no SDL2 source, so Update returns at once.
    /// </summary>
    bool isStarted = false;

    private void RefreshSDL2Devices() {
        joysticksSDL2 = sdl2.GetJoysticks<IRumbleReceiver>();
    }

    private void OnSystemDeviceConnectedEvent() {
        HandleDeviceConnectionChanged();
    }

    private void OnSystemDeviceDisconnectedEvent() {
        HandleDeviceConnectionChanged();
    }

    /// <summary>
    /// ResetState clears doRescan, so the flag must be set after that call, not before.
    /// </summary>
    private void HandleDeviceConnectionChanged() {
        ResetState();
        doRescan = true;
    }

    private void ResetState() {
        currentIndex = 0;
        currentDeviceId = Guid.Empty;
        joysticksSDL2 = null;
        doRescan = false;
    }

    public void Initialize(GUIText text) {
        this.text = text;
    }

    public void Start() {
        // The 'as' cast gives null when the primary input manager uses another source. The error
        // below is then the only output.
        sdl2 = ReInput.primaryInputManager.inputSource as SDL2InputSource;
        if(sdl2 == null) {
            Logger.LogError("Unable to initialize SDL2 element identifier! You must add a Rewired Input Manager to the scene and set the input mode to SDL2.");
            return;
        }
        // Handlers are added only after the source check passes, so a failed Start registers
        // nothing.
        ReInput.primaryInputManager.SystemDeviceConnectedEvent += OnSystemDeviceConnectedEvent;
        ReInput.primaryInputManager.SystemDeviceDisconnectedEvent += OnSystemDeviceDisconnectedEvent;
        RefreshSDL2Devices();
        isStarted = true;
    }

    public void Update() {
        if(!isStarted) return;

        sb.Length = 0;
        sb.Append("SDL2 Joystick Element Identifier\n\n");
        // The header alone is shown when the method returns early because there are no devices.
        this.text.text = sb.ToString();

        // Snapshots taken before any key handling, so the change test below compares against the
        // previous frame.
        int prevIndex = currentIndex;
        Guid prevDeviceId = currentDeviceId;
        
        // Each key adds or subtracts one. Pressing plus and minus in the same frame cancels out.
        if(ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Equals) || ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Plus) || ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.KeypadPlus)) {
            currentIndex++;
        }
        if(ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.KeypadMinus) || ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Minus)) {
            currentIndex--;
        }
        if(doRescan) {
            RefreshSDL2Devices();
            doRescan = false;
        }
        int count = joysticksSDL2 != null ? joysticksSDL2.Count : 0;
        // With devices present, the index wraps at both ends: with 3 devices, -1 becomes 2 and 3
        // becomes 0.
        if(count == 0) return;
        
        // Check limits
        if(currentIndex < 0) currentIndex = count - 1;
        else if(currentIndex >= count) currentIndex = 0;

        // Get the current device
        IRumbleReceiver currentDevice = joysticksSDL2[currentIndex];
        // Both index and GUID are compared, so a reordered list with an unchanged index still
        // counts as a change.
        currentDeviceId = currentDevice.deviceInstanceGuid;
        bool deviceChanged = false;
        if(prevIndex != currentIndex || prevDeviceId != currentDeviceId) { // device changed
            deviceChanged = true;
        }

        // Get list of SDL2 devices
        if(count > 0) {
            sb.Append(count).Append(" connected devices:\n");
        }
        for(int i = 0; i < count; i++) {
            sb.Append(joysticksSDL2[i].name + "\n");
        }
        sb.Append("\n");
        
        // Device info
        sb.Append("Current SDL2 device ").Append(currentIndex).Append(": \"").Append(currentDevice.name).Append("\"\n");
        sb.Append("(Press + or - to change monitored device id.)\n\n");
        // The quotes make an empty name, or one with edge spaces, visible.
        WriteElementIdentifierNameValueString("Product Name", "\"" + currentDevice.name + "\"");
        WriteElementIdentifierNameValueString("Is Bluetooth Device", currentDevice.isBluetoothDevice);
        WriteElementIdentifierNameValueString("Device Type", currentDevice.deviceType.ToString());
        WriteElementIdentifierNameValueString("Product Id", currentDevice.productId);
        WriteElementIdentifierNameValueString("Vendor Id", currentDevice.vendorId);
        WriteElementIdentifierNameValueString("Serial", currentDevice.serialNumber);
        WriteElementIdentifierNameValueString("Path", currentDevice.joystickPath);
        WriteElementIdentifierNameValueString("Motor Count", currentDevice.motorCount);
        sb.Append("\n");
        WriteElementIdentifierNameValueString("Axis Count", currentDevice.axisCount);
        WriteElementIdentifierNameValueString("Button Count", currentDevice.buttonCount);
        WriteElementIdentifierNameValueString("Hat Count", currentDevice.hatCount);
        sb.Append("\n");
        // Logged once per selection change, not once per frame.
        if(deviceChanged) {
            Logger.Log(
                "Device Name: \"" + currentDevice.name + "\"\n" +
                "Identifier: " + currentDevice.id + "\n"
                );
        }

        // Axes
        for(int i = 0; i < currentDevice.axisValueCount; i++) {
            // Each line reads raw value, then calibrated value in parentheses, e.g. "Axis 0 = raw
            // (calibrated)".
            WriteElementIdentifierNameValueString("Axis " + i, currentDevice.GetAxisRaw(i) + " (" + currentDevice.GetAxisCalibrated(i) + ")");
        }

        // Hats
        for(int i = 0; i < currentDevice.hatValueCount; i++) {
            WriteElementIdentifierNameValueString("Hat " + i, currentDevice.GetHat(i));
        }

        // Buttons
        string str = "";
        for(int i = 0; i < currentDevice.buttonValueCount; i++) {
            // Only pressed buttons are listed. Holding buttons 0 and 3 gives "0, 3", and no
            // pressed buttons gives an empty value.
            if(!currentDevice.GetButton(i)) continue;
            if(str != "") str += ", ";
            str += i.ToString();
        }
        WriteElementIdentifierNameValueString("Buttons ", str);
        // Replaces the header-only text set earlier in this frame.
        this.text.text = sb.ToString();
    }

    public void OnDestroy() {
        // nothing to do
    }

    /// <summary>
    /// Writes "name = value" plus a line terminator. Append(object) formats the value through its
    /// ToString.
    /// </summary>
    void WriteElementIdentifierNameValueString(string name, object value) {
        sb.Append(name).Append(" = ").Append(value).AppendLine();
    }
}
