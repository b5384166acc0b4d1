// Stand-in for the input library's core: the Input Manager's settings that the device layers read.
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Platforms;

namespace Rewired.Data
{
    /// <summary>The Input Manager's data: its settings.</summary>
    public class UserData
    {
        public ConfigVars ConfigVars = new ConfigVars();
    }

    /// <summary>Settings of the Input Manager. The host or a test may change them before the Input Manager wakes.</summary>
    public class ConfigVars : IConfigVars_Internal
    {
        /// <summary>The Linux device layer: SDL2 by default; the initializer rewrites it when it falls back.</summary>
        public LinuxStandalonePrimaryInputSource linux_primaryInputSource { get; set; } = LinuxStandalonePrimaryInputSource.SDL2;
        public UpdateLoopSetting updateLoop = UpdateLoopSetting.Update;

        // Linux platform options: no native mouse or keyboard, no XR controllers; the native layer
        // reads HID devices through its own drivers.
        public bool GetPlatformVar_useNativeMouse() => false;
        public bool GetPlatformVar_useNativeKeyboard() => false;
        public bool GetPlatformVar_useEnhancedDeviceSupport() => true;
        public bool GetPlatformVar_supportXRControllers() => false;
        public bool IsSupportXRControllersAllowed(Platform platform) => false;
    }
}
