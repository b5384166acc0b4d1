// Stand-in for the input library's core: platforms and the platform initializer the Input Manager starts a device layer with.
using System;
using Rewired.Interfaces;

namespace Rewired.Platforms
{
    public enum Platform
    {
        Generic = 0,
        Linux = 1,
    }

    /// <summary>The OS the editor runs on.</summary>
    public enum EditorPlatform
    {
        Windows = 0,
        OSX = 1,
    }

    /// <summary>The device layer the Linux initializer tries first.</summary>
    public enum LinuxStandalonePrimaryInputSource
    {
        Native = 0,
        SDL2 = 1,
        SDL3 = 2,
    }

    /// <summary>Makes a platform's device layer (a PlatformInputManager, or null) and its diagnostics tools.</summary>
    public abstract class PlatformInitializer
    {
        public abstract object Initialize(IConfigVars_Internal configVars);
        /// <summary>The element identifier tool for that input source name, or null.</summary>
        public abstract IElementIdentifierTool CreateTool(string inputSourceString);
    }
}

namespace Rewired.Platforms.UnityInputSystem
{
    public class UnityInputSystemInputSourceInitOptions
    {
        public bool xrDevicesOnlyMode { get; set; }
    }

    /// <summary>The device layer over the engine's Input System package, which this engine does not have.</summary>
    public static class UnityInputSystemInputManager
    {
        /// <summary>Null: there is no Input System to read (callers treat null as "not available").</summary>
        public static PlatformInputManager Create(UnityInputSystemInputSourceInitOptions options,
                                                  Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap,
                                                  Func<int> getNewJoystickId) => null;
    }
}
