using System;
using Rewired.Config;
using Rewired.Data;
using Rewired.Interfaces;

namespace Rewired.InputSources.SDL2
{
    /// <summary>
    /// The SDL2 device layer: the joystick manager over an SDL2InputSource. The constructor throws if SDL2
    /// cannot be loaded or initialized.
    /// </summary>
    internal sealed class Sdl2InputSourceImpl : JoystickInputManager
    {
        public Sdl2InputSourceImpl(ConfigVars configVars, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getDefaultHardwareJoystickMap, Func<int> getUnusedRewiredSystemId, bool useJoystickIds, bool useControllerLayouts, bool produceJoystickSnapshotEvents)
            : base(configVars, getDefaultHardwareJoystickMap, getUnusedRewiredSystemId, useJoystickIds, useControllerLayouts, produceJoystickSnapshotEvents)
        {
        }

        /// <summary>
        /// The source the SDL devices report (JoystickHaptics).
        /// </summary>
        public override InputSource inputSourceType { get { return (InputSource)19; } }

        /// <summary>
        /// Called from the base constructor, before this class's own constructor body.
        /// </summary>
        protected override IInputSource CreateInputSource(UpdateLoopSetting updateLoop, bool handleJoysticks, bool handleGamepads, bool pollForJoysticks, bool listenForJoysticks)
        {
            return new SDL2InputSource(updateLoop, handleJoysticks, handleGamepads, pollForJoysticks, listenForJoysticks);
        }
    }
}
