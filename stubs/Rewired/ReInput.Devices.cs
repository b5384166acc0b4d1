// Stand-in for the input library's core: ReInput's side of the platform device layer (Linux: SDL2, SDL3 or native).
using System;
using System.Collections.Generic;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using ElementMap = Rewired.Data.Mapping.HardwareJoystickMap.PlatformElementMap;

namespace Rewired
{
    public static partial class ReInput
    {
        /// <summary>A device the platform layer connected, and the joystick it is to the players.</summary>
        sealed class Device
        {
            public IInputManagerJoystickPublic source;
            public ControllerDataUpdater data;
            public Joystick joystick;
            public bool[] axisInverted;
        }

        static PlatformInputManager _platform;
        static Action<int, ControllerDataUpdater> _pullData;
        static readonly Dictionary<int, Device> _devices = new Dictionary<int, Device>();
        static int _nextRewiredId;

        /// <summary>Seconds since the start, on the engine's real-time clock.</summary>
        public static double realTime => UnityEngine.Time.realtimeSinceStartup;

        /// <summary>Raised when the Input Manager goes away, after its device layer has closed.</summary>
        public static event Action ShutDownEvent;

        /// <summary>The device layer's manager that owns the input source; null without a device layer.</summary>
        public static PlatformInputManager primaryInputManager => _platform?.primaryInputManager;

        public static UserData UserData => _manager.userData;
        public static ConfigVars configVars => UserData.ConfigVars;
        public static Platform currentPlatform => UnityTools.platform;

        /// <summary>
        /// The platform initializer's diagnostics tool for "SDL2", "SDL3" or "Linux" (else null). The caller gives it
        /// a text element (Initialize), then calls Start, Update once per frame and OnDestroy.
        /// </summary>
        public static IElementIdentifierTool CreateTool(string inputSource)
            => InputManagers.Initializer.GetPlatformInitializer().CreateTool(inputSource);

        /// <summary>A system id no device has had this session.</summary>
        public static int GetNewJoystickId() => _nextRewiredId++;

        /// <summary>
        /// The default hardware map of a device, never null. An SDL gamepad gets the standard gamepad map: SDL's gamepad
        /// axes and buttons come in <see cref="GamepadLayout"/>'s order, and its stick Y axes, which grow downward,
        /// are inverted. Any other device gets an unknown-controller map: its axes and buttons as they are, then eight
        /// buttons per hat, one per heading (hats of unknown controllers read four-way: the diagonal ones stay up).
        /// </summary>
        public static HardwareJoystickMap_InputManager GetHardwareJoystickMap_InputManager(BridgedControllerHWInfo hw)
        {
            bool native = hw.inputManagerSource == InputSource.Joystick_Linux;
            if (!native && hw.deviceType == ControlDeviceType.Gamepad)
            {
                var axes = new ElementMap.Axis[GamepadLayout.AxisCount];
                for (int i = 0; i < axes.Length; i++)
                    axes[i] = new ElementMap.Axis { sourceType = HardwareElementSourceTypeWithHat.Axis, sourceAxis = i };
                var buttons = new ElementMap.Button[GamepadLayout.ButtonCount];
                for (int i = 0; i < buttons.Length; i++)
                    buttons[i] = new ElementMap.Button { sourceType = HardwareElementSourceTypeWithHat.Button, sourceButton = i };
                var inverted = new bool[axes.Length];
                inverted[GamepadLayout.LeftStickY] = inverted[GamepadLayout.RightStickY] = true;
                var sdl = new HardwareJoystickMap.Platform_SDL_Base { platform = SdlMapPlatform, Axes_orig = axes, Buttons_orig = buttons };
                return new HardwareJoystickMap_InputManager(Consts.joystickGuid_standardizedGamepad, "Gamepad", sdl, axes.Length, buttons.Length, inverted, false);
            }
            ElementMap map = native ? new HardwareJoystickMap.Platform_Linux_Base()
                                    : new HardwareJoystickMap.Platform_SDL_Base { platform = SdlMapPlatform };
            int hatButtons = hw.hardwareHatCount * 8;
            map.Axes_orig = new ElementMap.Axis[hw.hardwareAxisCount];
            for (int i = 0; i < map.Axes_orig.Length; i++)
                map.Axes_orig[i] = new ElementMap.Axis { sourceType = HardwareElementSourceTypeWithHat.Axis, sourceAxis = i };
            map.Buttons_orig = new ElementMap.Button[hw.hardwareButtonCount + hatButtons];
            for (int i = 0; i < hw.hardwareButtonCount; i++)
                map.Buttons_orig[i] = new ElementMap.Button { sourceType = HardwareElementSourceTypeWithHat.Button, sourceButton = i };
            for (int i = 0; i < hatButtons; i++)
                map.Buttons_orig[hw.hardwareButtonCount + i] = new ElementMap.Button
                {
                    sourceType = HardwareElementSourceTypeWithHat.Hat, sourceHat = i / 8, sourceHatDirection = (HatDirection)(i % 8), sourceHatType = HatType.EightWay,
                };
            return new HardwareJoystickMap_InputManager(Guid.Empty, "Unknown Controller", map, map.Axes_orig.Length, map.Buttons_orig.Length,
                                                        new bool[map.Axes_orig.Length], true);
        }

        /// <summary>The platform of SDL hardware maps, the one JoystickInputManager evaluates.</summary>
        const InputPlatform SdlMapPlatform = (InputPlatform)45;

        /// <summary>Starts the platform's device layer (null off Linux): its events first, since its first scan connects the devices.</summary>
        static void StartDeviceLayer()
        {
            _platform = InputManagers.Initializer.GetPlatformInitializer().Initialize(configVars) as PlatformInputManager;
            if (_platform == null) return;
            _platform.DeviceConnectedEvent += OnDeviceConnected;
            _platform.DeviceDisconnectedEvent += OnDeviceDisconnected;
            _platform.UpdateControllerInfoEvent += OnUpdateControllerInfo;
            _pullData = _platform.GetInputDataUpdateDelegate();
            _platform.Initialize();
        }

        /// <summary>Once per frame: the device layer updates, then each device's values become its joystick's.</summary>
        static void UpdateDeviceLayer()
        {
            if (_platform == null) return;
            _platform.Update(UpdateLoopType.Update);
            foreach (Device d in _devices.Values)
            {
                _pullData(d.source.inputManagerId, d.data);
                for (int i = 0; i < d.data.axisCount; i++)
                    d.joystick.axes[i] = d.axisInverted != null && i < d.axisInverted.Length && d.axisInverted[i] ? -d.data.axisValues[i] : d.data.axisValues[i];
                Array.Copy(d.data.buttonValues, d.joystick.buttons, d.data.buttonCount);
            }
        }

        static void StopDeviceLayer()
        {
            _platform?.OnDestroy();
            _platform = null;
            _pullData = null;
            _devices.Clear();
            ShutDownEvent?.Invoke();
        }

        static void OnDeviceConnected(BridgedController c)
        {
            int id = c.sourceJoystick.rewiredId;
            if (_devices.TryGetValue(id, out Device old)) controllers.RemoveJoystick(old.joystick);
            var d = new Device
            {
                source = c.sourceJoystick,
                data = new ControllerDataUpdater(c.inputManagerSource, c.axisCount, c.buttonCount),
                joystick = new Joystick(c.sourceJoystick.name, c.axisCount, c.buttonCount, c.controllerTypeGuid == Consts.joystickGuid_standardizedGamepad)
                {
                    deviceInstanceGuid = c.hw_deviceGuid,
                    source = c.sourceJoystick,
                },
                axisInverted = c.gameHardwareMap?.axisInverted,
            };
            _devices[id] = d;
            controllers.AddJoystick(d.joystick);
        }

        static void OnDeviceDisconnected(ControllerDisconnectedEventArgs args)
        {
            if (!_devices.TryGetValue(args.rewiredId, out Device d)) return;
            _devices.Remove(args.rewiredId);
            controllers.RemoveJoystick(d.joystick);
        }

        /// <summary>A device layer may hand over a new record of a device (e.g. after a rescan): its ids are read from it from now on.</summary>
        static void OnUpdateControllerInfo(UpdateControllerInfoEventArgs args)
        {
            if (args.sourceJoystick == null || !_devices.TryGetValue(args.sourceJoystick.rewiredId, out Device d)) return;
            d.source = d.joystick.source = args.sourceJoystick;
        }
    }
}
