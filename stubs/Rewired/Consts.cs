// Stand-in for the input library's core: the GUIDs of the known controller types.
using System;
using Rewired.Utils;

namespace Rewired
{
    /// <summary>Controller type GUIDs (hardware map identities); each is the name's SHA-1 GUID.</summary>
    public static class Consts
    {
        /// <summary>The map of any device that has the standard gamepad layout (SDL's gamepads).</summary>
        public static readonly Guid joystickGuid_standardizedGamepad = Id("standardizedGamepad");
        public static readonly Guid joystickGuid_SonyDualShock2 = Id("SonyDualShock2");
        public static readonly Guid joystickGuid_SonyDualShock3 = Id("SonyDualShock3");
        public static readonly Guid joystickGuid_SonyDualShock4 = Id("SonyDualShock4");
        public static readonly Guid joystickGuid_SonyDualSense = Id("SonyDualSense");
        public static readonly Guid joystickGuid_Xbox360Controller = Id("Xbox360Controller");
        public static readonly Guid joystickGuid_XboxOneController = Id("XboxOneController");
        public static readonly Guid joystickGuid_NintendoSwitchProController = Id("NintendoSwitchProController");
        public static readonly Guid joystickGuid_NintendoSwitch2ProController = Id("NintendoSwitch2ProController");
        public static readonly Guid joystickGuid_NintendoSwitchJoyConL = Id("NintendoSwitchJoyConL");
        public static readonly Guid joystickGuid_NintendoSwitchJoyConR = Id("NintendoSwitchJoyConR");
        public static readonly Guid joystickGuid_NintendoSwitchJoyConDual = Id("NintendoSwitchJoyConDual");

        static Guid Id(string name) => MiscTools.CreateGuidHashSHA1("controller:" + name);
    }
}
