// Stand-in for the input library's core: the interfaces between the Input Manager and the device layers.
using System;
using System.Collections.Generic;

namespace Rewired.Interfaces
{
    /// <summary>A source of devices (SDL, the native Linux layer).</summary>
    public interface IInputSource
    {
        event Action DeviceChangedEvent;
        void SystemDeviceConnected();
        void SystemDeviceDisconnected();
        void Update();
        void UpdateDevices(UpdateLoopType updateLoop);
        void UpdateFinished();
        /// <summary>The connected devices that are a T.</summary>
        IList<T> GetJoysticks<T>() where T : class;
    }

    /// <summary>A device as a device layer shows it to the Input Manager.</summary>
    public interface IInputManagerJoystickPublic
    {
        int rewiredId { get; }
        /// <summary>The id the input-data delegate takes.</summary>
        int inputManagerId { get; }
        string name { get; }
        long? systemId { get; }
        int unityId { get; }
        Guid instanceGuid { get; }
        Guid persistentGuid { get; }
        Controller.Extension extension { get; }
        void SetVibration(float amount, int motorIndex);
        void StopVibration();
    }

    /// <summary>A device layer's own device record.</summary>
    public interface IInputManagerJoystick
    {
    }

    public interface IUnifiedMouseSource
    {
    }

    public interface IUnifiedKeyboardSource
    {
    }

    /// <summary>A diagnostics tool that writes the devices' details into a text element each frame.</summary>
    public interface IElementIdentifierTool
    {
        void Initialize(Internal.GUIText text);
        void Start();
        void Update();
        void OnDestroy();
    }

    /// <summary>The settings handed to a platform initializer.</summary>
    public interface IConfigVars_Internal
    {
    }
}

namespace Rewired.Internal
{
    /// <summary>A text element a tool writes into.</summary>
    public class GUIText
    {
        public string text { get; set; }
    }
}

namespace Rewired.Internal.Localization
{
    public static class LocalizationManager
    {
        /// <summary>"parent/child".</summary>
        public static string AppendToKeyAsPath(string parentKey, string child) => parentKey + "/" + child;
    }
}
