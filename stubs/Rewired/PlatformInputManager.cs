// Stand-in for the input library's core: the contract between a platform's device layer and the Input Manager.
using System;
using System.Collections.Generic;
using Rewired.Interfaces;

namespace Rewired
{
    /// <summary>
    /// A platform's device layer as the Input Manager drives it: subscribe to the events, Initialize (the first
    /// scan raises the connect events), Update every frame, then pull each device's values with the
    /// input-data delegate.
    /// </summary>
    public abstract class PlatformInputManager
    {
        protected Action<BridgedController> _DeviceConnectedEvent;
        protected Action<ControllerDisconnectedEventArgs> _DeviceDisconnectedEvent;
        protected Action<UpdateControllerInfoEventArgs> _UpdateControllerInfoEvent;
        protected Action _SystemDeviceConnectedEvent;
        protected Action _SystemDeviceDisconnectedEvent;

        public event Action<BridgedController> DeviceConnectedEvent { add { _DeviceConnectedEvent += value; } remove { _DeviceConnectedEvent -= value; } }
        public event Action<ControllerDisconnectedEventArgs> DeviceDisconnectedEvent { add { _DeviceDisconnectedEvent += value; } remove { _DeviceDisconnectedEvent -= value; } }
        public event Action<UpdateControllerInfoEventArgs> UpdateControllerInfoEvent { add { _UpdateControllerInfoEvent += value; } remove { _UpdateControllerInfoEvent -= value; } }
        public event Action SystemDeviceConnectedEvent { add { _SystemDeviceConnectedEvent += value; } remove { _SystemDeviceConnectedEvent -= value; } }
        public event Action SystemDeviceDisconnectedEvent { add { _SystemDeviceDisconnectedEvent += value; } remove { _SystemDeviceDisconnectedEvent -= value; } }

        public abstract int deviceCount { get; }
        /// <summary>The manager that owns the input source (itself, or the one a composite wraps).</summary>
        public abstract PlatformInputManager primaryInputManager { get; }
        public abstract IInputSource inputSource { get; }
        /// <summary>The key of this manager's devices (ControllerDataUpdater.source).</summary>
        public abstract InputSource inputSourceType { get; }

        public abstract void Initialize();
        public abstract void Update(UpdateLoopType updateLoop);
        public abstract void OnDestroy();
        /// <summary>(inputManagerId, data): fills data with that device's values.</summary>
        public abstract Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate();
        public abstract void UpdateControllerData(int inputManagerId, ControllerDataUpdater data);
        public abstract void SystemDeviceConnected();
        public abstract void SystemDeviceDisconnected();
        public abstract void SetUnityJoystickId(int joystickId, int unityJoystickId);
        public abstract IUnifiedMouseSource GetUnifiedMouseSource();
        public abstract IUnifiedKeyboardSource GetUnifiedKeyboardSource();
    }

    /// <summary>What a device layer knows of a device's hardware.</summary>
    public class BridgedControllerHWInfo
    {
        public InputSource inputManagerSource;
        public InputSource inputSource;
        public ControlDeviceType deviceType;
        public string hardwareIdentifier;
        public int hardwareAxisCount;
        public int hardwareButtonCount;
        public int hardwareHatCount;
        public string hw_productName;
        public Guid hw_deviceGuid;
        public int hw_productId;
        public int hw_vendorId;
        public PidVid hw_pidVid;
        public bool hw_isBluetoothDevice;
        public string hw_bluetoothDeviceName;
        public string hw_systemDeviceName;
        public bool hw_supportsVibration;
        public bool hw_isSDL2Gamepad;
        public int hw_localVibrationMotorCount;
        public object userCustomIdentifier;
    }

    /// <summary>A connected device as a device layer hands it over: its hardware, its map and its controller element counts.</summary>
    public class BridgedController : BridgedControllerHWInfo
    {
        public IInputManagerJoystickPublic sourceJoystick;
        public HardwareControllerMap_Game gameHardwareMap;
        public string instanceName;
        public string productName;
        public int axisCount;
        public int buttonCount;
        public UnknownControllerHat[] unknownControllerHats;
        public Guid controllerTypeGuid;
        public Controller.Extension controllerExtension;
        public IList<Controller.Extension> controllerExtensions;
    }

    /// <summary>A device's controller element values, filled by the device layer's input-data delegate.</summary>
    public class ControllerDataUpdater
    {
        public readonly InputSource source;
        public readonly float[] axisValues;
        public readonly bool[] buttonValues;
        public bool hasReceivedInput { get; set; }

        public ControllerDataUpdater(InputSource source, int axisCount, int buttonCount)
        {
            this.source = source;
            axisValues = new float[axisCount];
            buttonValues = new bool[buttonCount];
        }

        public int axisCount => axisValues.Length;
        public int buttonCount => buttonValues.Length;
    }

    public class ControllerDisconnectedEventArgs
    {
        public readonly int rewiredId;

        public ControllerDisconnectedEventArgs(int rewiredId)
        {
            this.rewiredId = rewiredId;
        }
    }

    public class UpdateControllerInfoEventArgs
    {
        public readonly IInputManagerJoystickPublic sourceJoystick;

        public UpdateControllerInfoEventArgs(IInputManagerJoystickPublic sourceJoystick)
        {
            this.sourceJoystick = sourceJoystick;
        }
    }

    /// <summary>A hat of a device without a known map, read as eight buttons (one per heading).</summary>
    public class UnknownControllerHat
    {
        public readonly HatButtons buttons;

        public UnknownControllerHat(HatButtons buttons)
        {
            this.buttons = buttons;
        }

        public class HatButtons
        {
            /// <summary>Button indices for the headings Up, UpRight, ... UpLeft.</summary>
            public readonly int[] eightButtonIndices;

            public HatButtons(int[] eightButtonIndices)
            {
                this.eightButtonIndices = eightButtonIndices;
            }
        }
    }

    /// <summary>The game's side of a hardware map: how the controller's element values are calibrated.</summary>
    public sealed class HardwareControllerMap_Game
    {
        /// <summary>Per controller axis: the value is negated (e.g. SDL's stick Y grows downward, the controller's upward).</summary>
        public readonly bool[] axisInverted;

        public HardwareControllerMap_Game(bool[] axisInverted)
        {
            this.axisInverted = axisInverted;
        }
    }

    /// <summary>The hardware map a device layer evaluates for a device, with the identity and names the Input Manager gives it.</summary>
    public class HardwareJoystickMap_InputManager
    {
        public readonly Identifier hardwareMapIdentifier;
        public string controllerName { get; set; }
        public readonly Data.Mapping.HardwareJoystickMap.PlatformMap map;
        public readonly bool isUnknownController;
        /// <summary>The device's own name replaces the map's.</summary>
        public bool useSystemName;
        public readonly LocalizationInfo deviceLocalizationInfo = new LocalizationInfo();
        public readonly int axisCount;
        public readonly int buttonCount;
        readonly bool[] _axisInverted;

        public HardwareJoystickMap_InputManager(Guid guid, string controllerName, Data.Mapping.HardwareJoystickMap.PlatformMap map,
                                                int axisCount, int buttonCount, bool[] axisInverted, bool isUnknownController)
        {
            hardwareMapIdentifier = new Identifier(guid);
            this.controllerName = controllerName;
            this.map = map;
            this.axisCount = axisCount;
            this.buttonCount = buttonCount;
            _axisInverted = axisInverted;
            this.isUnknownController = isUnknownController;
        }

        public HardwareControllerMap_Game ToGameHardwareControllerMap() => new HardwareControllerMap_Game((bool[])_axisInverted.Clone());

        public class Identifier
        {
            public readonly Guid guid;

            public Identifier(Guid guid)
            {
                this.guid = guid;
            }
        }

        /// <summary>Keys under which the controller's element names are looked up, most specific first.</summary>
        public class LocalizationInfo
        {
            public readonly List<string> parentKeys = new List<string>();
            public string additionalIdentifyingInformation { get; set; }

            public void InsertParentKey(int index, string key) => parentKeys.Insert(index, key);
        }
    }
}
