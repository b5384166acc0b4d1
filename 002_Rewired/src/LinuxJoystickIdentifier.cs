using System;
using System.Collections.Generic;
using System.Text;
using Rewired;
using Rewired.Interfaces;
using Rewired.Internal;

/// <summary>
/// Element identifier tool to display axis, button and hat values of a native Linux device, as the SDL ones do.
/// </summary>
sealed class LinuxJoystickIdentifier : IElementIdentifierTool
{
    readonly StringBuilder sb = new StringBuilder();
    GUIText text;
    int currentIndex = 0;
    JoystickSource source;
    Guid currentDeviceId = Guid.Empty;
    IList<IButtonSource> joysticks = null;
    bool doRescan = false;
    bool isStarted = false;

    public void Initialize(GUIText text)
    {
        this.text = text;
    }

    /// <summary>
    /// If the primary input source is not the native one, this returns before subscribing to events, and
    /// Update does nothing.
    /// </summary>
    public void Start()
    {
        // The cast gives null when the primary input source is of another type, which is what
        // happens outside Native mode.
        source = ReInput.primaryInputManager.inputSource as JoystickSource;
        if (source == null)
        {
            Logger.LogError("Unable to initialize Linux element identifier! You must add a Rewired Input Manager to the scene and set the input mode to Native.");
            return;
        }
        // isStarted is set only after this subscription, so OnDestroy unsubscribes only what was
        // subscribed.
        source.DeviceChangedEvent += OnDeviceConnectionChanged;
        joysticks = source.GetJoysticks<IButtonSource>();
        isStarted = true;
    }

    /// <summary>
    /// Only clears the state; the list is read again in the next Update.
    /// </summary>
    private void OnDeviceConnectionChanged()
    {
        currentIndex = 0;
        currentDeviceId = Guid.Empty;
        // Clearing the list makes Update see zero devices until the rescan below, so no stale
        // handle is indexed.
        joysticks = null;
        doRescan = true;
    }

    public void Update()
    {
        if (!isStarted) return;

        // The header goes to the text before the early return on zero devices, so an empty list
        // shows the header instead of the last device's values.
        sb.Length = 0;
        sb.Append("Linux Joystick Element Identifier\n\n");
        this.text.text = sb.ToString();

        // The previous index and id are kept so the device is logged only when the selection
        // changes.
        int prevIndex = currentIndex;
        Guid prevDeviceId = currentDeviceId;
        if (ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Equals) || ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Plus) || ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.KeypadPlus))
        {
            currentIndex++;
        }
        if (ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.KeypadMinus) || ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Minus))
        {
            currentIndex--;
        }
        if (doRescan)
        {
            joysticks = source.GetJoysticks<IButtonSource>();
            doRescan = false;
        }
        int count = joysticks != null ? joysticks.Count : 0;
        if (count == 0) return;
        // Wraps around. With 3 devices, minus from 0 gives 2 and plus from 2 gives 0.
        if (currentIndex < 0) currentIndex = count - 1;
        else if (currentIndex >= count) currentIndex = 0;

        IButtonSource currentDevice = joysticks[currentIndex];
        currentDeviceId = currentDevice.InstanceGuid;
        // After a connection change the id was cleared to Empty, so the first device read after it
        // always counts as changed, even at the same index.
        bool deviceChanged = prevIndex != currentIndex || prevDeviceId != currentDeviceId;

        sb.Append(count).Append(" connected devices:\n");
        for (int i = 0; i < count; i++)
        {
            sb.Append(joysticks[i].Name + "\n");
        }
        sb.Append("\n");

        string serial, name;
        currentDevice.ReadSerialAndName(0, out serial, out name);
        sb.Append("Current Linux device ").Append(currentIndex).Append(": \"").Append(currentDevice.Name).Append("\"\n");
        sb.Append("(Press + or - to change monitored device id.)\n\n");
        WriteElementIdentifierNameValueString("Product Name", "\"" + currentDevice.Name + "\"");
        WriteElementIdentifierNameValueString("Is Bluetooth Device", currentDevice.IsBluetooth);
        WriteElementIdentifierNameValueString("Device Type", currentDevice.Handle.ToString());
        WriteElementIdentifierNameValueString("Product Id", currentDevice.PidVid.productId);
        WriteElementIdentifierNameValueString("Vendor Id", currentDevice.PidVid.vendorId);
        WriteElementIdentifierNameValueString("Serial", serial);
        WriteElementIdentifierNameValueString("Motor Count", currentDevice.SourceCount);
        sb.Append("\n");
        WriteElementIdentifierNameValueString("Axis Count", currentDevice.AxisCount);
        WriteElementIdentifierNameValueString("Button Count", currentDevice.ButtonCount);
        WriteElementIdentifierNameValueString("Hat Count", currentDevice.HatCount);
        sb.Append("\n");
        if (deviceChanged)
        {
            Logger.Log("Device Name: \"" + currentDevice.Name + "\"\nIdentifier: " + currentDevice.InstanceGuid + "\n");
        }

        for (int i = 0; i < currentDevice.AxisCount; i++)
        {
            WriteElementIdentifierNameValueString("Axis " + i, currentDevice.ReadButtonCode(i) + " (" + currentDevice.ReadAxisValue(i) + ")");
        }
        for (int i = 0; i < currentDevice.HatCount; i++)
        {
            WriteElementIdentifierNameValueString("Hat " + i, currentDevice.ReadHatDirection(i));
        }
        string str = "";
        // Lists only the buttons held down, comma separated, for example "0, 3". It is empty when
        // none are down.
        for (int i = 0; i < currentDevice.ButtonCount; i++)
        {
            if (!currentDevice.IsButtonDown(i)) continue;
            if (str != "") str += ", ";
            str += i.ToString();
        }
        WriteElementIdentifierNameValueString("Buttons ", str);
        this.text.text = sb.ToString();
    }

    public void OnDestroy()
    {
        // Start may have returned before subscribing, leaving source null.
        if (!isStarted) return;
        source.DeviceChangedEvent -= OnDeviceConnectionChanged;
    }

    void WriteElementIdentifierNameValueString(string name, object value)
    {
        sb.Append(name).Append(" = ").Append(value).AppendLine();
    }
}
