/*
 * Wraps one raw joystick source, turns its raw axes, buttons and hats into mapped axis and button
 * values through a hardware map, and reports identity and hardware details to the input manager.
 * The manager fills the descriptive fields, then calls InitializeHardware, which fetches the
 * hardware map through the map delegate, sizes the state buffers from the map's counts and takes a
 * first reading. Each later Update refreshes those buffers, and FillData copies them into a data
 * updater of the same shape. CompareWith and JoystickIdentityMap let a rescan give a reappearing
 * device its earlier IDs. The source's initialization event drives ReadyChanged, which the manager
 * turns into queued connection changes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils.Interfaces;
using CustomElement = Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element;
using CustomAxis = Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Axis;
using CustomButton = Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Button;

internal partial class JoystickInputManager2
{
    #region Classes

    private partial class JoystickHandle : IInputManagerJoystick, IInputManagerJoystickPublic, IGetValues<Controller.Extension>
    {
        /// <summary>
        /// Upper limits on raw element indices; an index must be below both these and the device's
        /// reported count before the source is read.
        /// </summary>
        private const int MaxRawAxisCount = 56;
        private const int MaxButtonCount = 256;
        private const int MaxHatCount = 4;
        /// <summary>
        /// Hat positions are in hundredths of a degree, so a full turn is 36000; used to wrap
        /// readings near UP into negative values.
        /// </summary>
        private const int HatFullCircle = 36000;

        /// <summary>
        /// Values of the sourceType field on Platform_Custom elements, compared as plain ints in
        /// the internal-driver reading path.
        /// </summary>
        private const int SourceTypeButton = 0;
        private const int SourceTypeAxis = 1;
        private const int SourceTypeHat = 2;

        /// <summary>
        /// Both IDs start at -1, meaning unassigned, until the manager assigns them or copies them
        /// from an earlier handle.
        /// </summary>
        private int rewiredId_value;
        private int inputManagerId_value;

        public Guid controllerTypeGuid;
        public string hardwareName;
        public readonly IButtonSource rawJoystick;
        public ControllerSource deviceKind;
        public string instanceName;
        public string productName;
        public string systemDeviceName;
        public int productId;
        public int hardwareSlot;
        public Guid instanceGuid_value;
        public Guid persistentGuid_value;
        public PidVid pidVid;
        public Guid hardwareHashGuid;
        public int sortOrder;

        public int axisCount; // mappable axis count
        public int buttonCount; // mappable button count

        public int hardwareAxisCount;
        public int hardwareButtonCount;
        public int hardwareHatCount;

        public bool isBluetooth;
        public bool supportsVibration;
        public int vibrationMotorCount;

        /// <summary>
        /// Allocated in InitializeHardware from the hardware map's counts, so they are null until
        /// that call; Update, FillData and CopyStateFrom all need them.
        /// </summary>
        private float[] axisValues;
        private bool[] buttonValues;

        private HardwareJoystickMap_InputManager hardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getMapDelegate;
        private bool isUnknownController;
        /// <summary>
        /// Once true it stays true: reads set it on the first non-zero axis or pressed button,
        /// virtual sources set it on their first Update, and FillData passes it to the updater.
        /// </summary>
        private bool hasReceivedInput;
        private bool isInitialized;
        /// <summary>
        /// Makes Release run once whether Dispose or the finalizer gets there first.
        /// </summary>
        private bool isReleased;

        public event Action<bool> ReadyChanged;

        public int rewiredId
        {
            get
            {
                return rewiredId_value;
            }
            set
            {
                rewiredId_value = value;
            }
        }
        public int inputManagerId
        {
            get
            {
                return inputManagerId_value;
            }
            set
            {
                inputManagerId_value = value;
            }
        }
        /// <summary>
        /// The name from the hardware map is used unless it is the "Unknown Controller"
        /// placeholder, in which case the source's product name is shown.
        /// </summary>
        public string name { get { return (hardwareName != "Unknown Controller") ? hardwareName : productName; } }
        /// <summary>
        /// A negative inputManagerId (the -1 default) is shown as no system ID.
        /// </summary>
        public long? systemId { get { return (inputManagerId < 0) ? null : new long?(inputManagerId); } }
        public int unityId { get { return 0; } }
        public Guid instanceGuid { get { return instanceGuid_value; } }
        public Guid persistentGuid { get { return persistentGuid_value; } }
        /// <summary>
        /// Only the first entry of the source's extension list is exposed here; GetValues below
        /// returns all of them.
        /// </summary>
        public Controller.Extension extension { get { return (rawJoystick == null) ? null : rawJoystick.Extensions[0]; } }

        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex)
        {
            rawJoystick.SetRumble(motorIndex, amount, false);
        }

        [CustomObfuscation(rename = false)]
        public void StopVibration()
        {
            rawJoystick.Refresh();
        }

        #region IGetValues<Controller.Extension> Members

        /// <summary>
        /// Appends every extension of the raw source to results and returns how many were appended,
        /// so an existing list is added to rather than cleared; a null list or a missing source
        /// yields 0.
        /// </summary>
        int IGetValues<Controller.Extension>.GetValues(IList<Controller.Extension> results)
        {
            if (results == null) return 0;
            if (rawJoystick == null) return 0;

            int startCount = results.Count;
            IList<Controller.Extension> items = rawJoystick.Extensions;
            int count = items.Count;
            for (int i = 0; i < count; i++)
            {
                results.Add(items[i]);
            }

            return results.Count - startCount;
        }

        #endregion

        public bool IsReady { get { return !isInitialized; } }

        /// <summary>
        /// isInitialized starts true and is replaced by the source's own state when it has an
        /// Initialization object, whose InitializedEvent is then subscribed until Release.
        /// </summary>
        public JoystickHandle(IButtonSource joystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getMapDelegate)
        {
            this.rawJoystick = joystick;
            this.getMapDelegate = getMapDelegate;
            this.inputManagerId_value = -1;
            this.rewiredId_value = -1;
            isInitialized = true;

            if (joystick != null && joystick.Initialization != null)
            {
                isInitialized = joystick.Initialization.IsInitialized;
                joystick.Initialization.InitializedEvent += OnInitialized;
            }
        }

        /// <summary>
        /// Must run after the manager has filled the descriptive fields, since the hash, the
        /// hardware info for map lookup and the counts all read them.
        /// </summary>
        public void InitializeHardware()
        {
            // Hashes the system device name joined with the product GUID from pidVid, so two units
            // of the same model with the same system name get the same value; CompareWith treats
            // that as an approximate match.
            hardwareHashGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(systemDeviceName + pidVid.ToProductGuid().ToString());

            axisCount = hardwareAxisCount;
            // Each hat counts as eight buttons, one per direction: 12 buttons and 1 hat give 20.
            // SetUpHardwareMap replaces both counts with the map's counts when it finds a map.
            buttonCount = hardwareButtonCount + (hardwareHatCount * 8);

            SetUpHardwareMap(); // Construct hardware map after info initialized

            controllerTypeGuid = hardwareMap.hardwareMapIdentifier.guid;
            hardwareName = hardwareMap.controllerName;
            // An empty controller type GUID from the map marks the device as unknown, which makes
            // GetUnknownControllerHats supply hat button indices.
            isUnknownController = controllerTypeGuid == Guid.Empty ? true : false;

            // Setup state buffers
            axisValues = new float[axisCount];
            buttonValues = new bool[buttonCount];

            // Takes a first reading so the buffers hold live values before the first FillData.
            Update();
        }

        // Takes over the IDs and the last pulled state of a previous instance of the same device
        public void CopyStateFrom(JoystickHandle m)
        {
            if (m == null)
            {
                return;
            }

            inputManagerId_value = m.inputManagerId_value;
            rewiredId_value = m.rewiredId_value;

            // Copy the previously pulled state
            for (int i = 0; i < Rewired.Utils.MathTools.Min(buttonValues.Length, m.buttonValues.Length); i++)
            {
                buttonValues[i] = m.buttonValues[i];
            }
            for (int i = 0; i < Rewired.Utils.MathTools.Min(axisValues.Length, m.axisValues.Length); i++)
            {
                axisValues[i] = m.axisValues[i];
            }
            hasReceivedInput = m.hasReceivedInput;
        }

        [CustomObfuscation(rename = false)]
        public void Update()
        {
            // Calls the axis and button refresh steps, then the virtual-source rule below.
            UpdateAxisValues();
            UpdateButtonValues();

            // Virtual sources count as having given input from their first Update, even with every
            // value at rest.
            if (!hasReceivedInput && rawJoystick.IsVirtual)
            {
                hasReceivedInput = true;
            }
        }

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater)
        {
            // Shouldn't happen, but can throw an exception to indicate the error
            if (axisCount != dataUpdater.axisCount || buttonCount != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");

            for (int i = 0; i < axisCount; i++)
            {
                dataUpdater.axisValues[i] = axisValues[i];
            }

            for (int i = 0; i < buttonCount; i++)
            {
                dataUpdater.buttonValues[i] = buttonValues[i];
            }

            // The updater's flag only moves from false to true here and is never cleared.
            if (hasReceivedInput && !dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true;
        }

        // Returns 2 for an exact match, 1 for an approximate match and 0 for no match
        public int CompareWith(JoystickHandle joystick)
        {
            // Matching rewiredIds win before any hardware check. Otherwise all three hardware
            // counts must agree, then a matching instance GUID scores 2 and a matching hardware
            // hash scores 1. Example: same counts, different instance GUID, same hash gives 1.
            if (joystick.rewiredId_value == rewiredId_value) return 2;

            if (hardwareAxisCount != joystick.hardwareAxisCount) return 0;
            if (hardwareButtonCount != joystick.hardwareButtonCount) return 0;
            if (hardwareHatCount != joystick.hardwareHatCount) return 0;

            if (joystick.instanceGuid_value == instanceGuid_value) return 2;

            if (joystick.hardwareHashGuid == hardwareHashGuid) return 1;

            return 0;
        }

        /// <summary>
        /// Builds the description that SetUpHardwareMap passes to the map delegate to pick this
        /// device's hardware map.
        /// </summary>
        private BridgedControllerHWInfo GetHardwareInfo()
        {
            BridgedControllerHWInfo hardwareInfo = new BridgedControllerHWInfo();
            FillHardwareInfo(hardwareInfo);

            return hardwareInfo;
        }

        // Gets controller info in the agreed format
        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController()
        {
            BridgedController info = new BridgedController();
            FillBridgedController(info);

            return info;
        }

        // Gets controller's info that we get on disconnect
        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
        {
            ControllerDisconnectedEventArgs disconnectEvent = new ControllerDisconnectedEventArgs(rewiredId_value);

            return disconnectEvent;
        }

        /// <summary>
        /// at is the slot in the mapped axis buffer; a slot past axisCount means the map lists more
        /// axes than the buffer holds.
        /// </summary>
        void SetAxisValue(HardwareJoystickMap.Platform_Linux_Base.Axis axis, int at)
        {
            if (at >= axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");

            axisValues[at] = GetAxisValue(axis);
        }

        void SetButtonValue(HardwareJoystickMap.Platform_Linux_Base.Button button, int at)
        {
            if (at >= buttonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");

            buttonValues[at] = GetButtonValue(button);
        }

        /// <summary>
        /// Reads a raw axis directly, turns a pressed button into +1 or -1 by its contribution
        /// pole, or turns a hat into -1, 0 or +1 along one direction; an out-of-range index or an
        /// unknown source type reads as 0.
        /// </summary>
        float GetAxisValue(HardwareJoystickMap.Platform_Linux_Base.Axis axis)
        {
            if (axis.sourceType == HardwareElementSourceTypeWithHat.Axis)
            {
                // Make sure we're in bounds
                int index = axis.sourceAxis;
                if ((index < 0) || (index >= hardwareAxisCount) || (index >= MaxRawAxisCount)) return 0f;

                return rawJoystick.ReadAxisValue(index);
            }
            else if (axis.sourceType == HardwareElementSourceTypeWithHat.Button)
            {
                int index = axis.sourceButton;
                if (index < 0 || index >= hardwareButtonCount || index >= MaxButtonCount) return 0f;
                // Read the button value
                if (!rawJoystick.IsButtonDown(index)) return 0f;

                // Create a +1 or -1 axis value based on the button
                return (axis.buttonAxisContribution == Pole.Positive) ? 1f : -1f;
            }
            else if (axis.sourceType == HardwareElementSourceTypeWithHat.Hat)
            {
                int index = axis.sourceHat;
                if (index < 0 || index >= hardwareHatCount || index >= MaxHatCount) return 0f;

                // A negative hat reading means the hat is centred and gives 0.
                int hatValue = rawJoystick.ReadHatDirection(index);

                if (hatValue < 0)
                {
                    return 0f;
                }

                // Hat values are in hundredths of a degree (0 = UP, 9000 = RIGHT)
                float val;
                if (axis.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Horizontal)
                {
                    val = GetHatDirection(hatValue, Rewired.Data.Mapping.AxisDirection.Horizontal);

                    // With a half range, the opposite side is cut to 0 before any inversion: a
                    // Positive range keeps 0 and +1, a Negative range keeps -1 and 0.
                    if (axis.sourceHatRange != AxisRange.Full) // semantic axis simulation
                    {
                        if (axis.sourceHatRange == AxisRange.Positive)
                        {
                            if (val < 0.0f) return 0.0f; // Valid ranges 0 (inclusive) to positive
                        }
                        else
                        {
                            if (val > 0.0f) return 0.0f;
                        }
                    }
                }
                else
                {
                    val = GetHatDirection(hatValue, Rewired.Data.Mapping.AxisDirection.Vertical);

                    if (axis.sourceHatRange != AxisRange.Full) // semantic axis simulation
                    {
                        if (axis.sourceHatRange == AxisRange.Positive)
                        {
                            if (val < 0.0f) return 0.0f; // Valid ranges 0 (inclusive) to positive
                        }
                        else
                        {
                            if (val > 0.0f) return 0.0f;
                        }
                    }
                }

                // If inverted, flip the value
                if (axis.invert)
                {
                    val *= -1.0f;
                }

                return val;
            }
            return 0f;
        }

        /// <summary>
        /// Mirrors GetAxisValue: a button source can be blocked by other pressed buttons or need
        /// several buttons at once; an axis source counts as pressed past its dead zone on the
        /// chosen side; a hat source compares the hat with one of eight directions.
        /// </summary>
        bool GetButtonValue(HardwareJoystickMap.Platform_Linux_Base.Button button)
        {
            if (button.sourceType == HardwareElementSourceTypeWithHat.Button)
            {
                // Check to see if we're ignoring commands when another button is on
                if (button.ignoreIfButtonsActive)
                {
                    // Any single listed button held down blocks this button, whatever its own
                    // source reads.
                    for (int i = 0; i < button.ignoreIfButtonsActiveButtons.Length; i++)
                    {
                        if (rawJoystick.IsButtonDown(button.ignoreIfButtonsActiveButtons[i])) return false;
                    }
                }

                if (button.requireMultipleButtons)
                {
                    // Every required button must be down; outFound only becomes true when the list
                    // has at least one entry, so an empty list reads as not pressed.
                    bool outFound = false;
                    for (int i = 0; i < button.requiredButtons.Length; i++)
                    {
                        if (!rawJoystick.IsButtonDown(button.requiredButtons[i])) return false;
                        outFound = true;
                    }

                    if (outFound) return true;
                    return false;
                }
                else
                {
                    // Make sure we're in bounds
                    int index = button.sourceButton;
                    if (index < 0 || index >= hardwareButtonCount || index >= MaxButtonCount) return false;

                    return rawJoystick.IsButtonDown(index);
                }
            }
            else if (button.sourceType == HardwareElementSourceTypeWithHat.Axis)
            {
                int index = button.sourceAxis;
                if ((index < 0) || (index >= hardwareAxisCount) || (index >= MaxRawAxisCount)) return false;

                // Get the value + direction
                float val = rawJoystick.ReadAxisValue(index);

                // Check the deadzone. Anything less than or equal to the deadzone is ignored
                if (Rewired.Utils.MathTools.Abs(val) <= button.axisDeadZone) return false;

                // Check the value against the direction
                if (button.sourceAxisPole == Pole.Positive)
                {
                    if (val < 0.0f) return false;
                }
                else
                {
                    if (val > 0.0f) return false;
                }

                return true;
            }
            else if (button.sourceType == HardwareElementSourceTypeWithHat.Hat)
            {
                int index = button.sourceHat;
                if (index < 0 || index >= hardwareHatCount || index >= MaxHatCount) return false;

                // Compare the stored direction against our desired index
                switch (button.sourceHatDirection)
                {
                    case HatDirection.Up:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 0, button.sourceHatType);
                    case HatDirection.UpRight:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 1, button.sourceHatType);
                    case HatDirection.Right:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 2, button.sourceHatType);
                    case HatDirection.DownRight:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 3, button.sourceHatType);
                    case HatDirection.Down:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 4, button.sourceHatType);
                    case HatDirection.DownLeft:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 5, button.sourceHatType);
                    case HatDirection.Left:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 6, button.sourceHatType);
                    case HatDirection.UpLeft:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 7, button.sourceHatType);
                    default: break;
                }
            }

            return false;
        }

        /// <summary>
        /// compareValue is the direction's position in hundredths of a degree. Eight-way hats match
        /// only that exact value; four-way hats match anything strictly within 9000 of it. Example:
        /// Right is 9000, so a four-way Right accepts 4500 through 13500 but not 0 or 18000.
        /// </summary>
        bool CompareHatDirection(int hatValue, int direction, Rewired.Data.Mapping.HatType hatType)
        {
            if (hatValue < 0)
            {
                return false;
            }

            // Handle unknown controllers discretely
            if (hardwareMap.isUnknownController)
            {
                if (!Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType))
                {
                    return false;
                }
            }

            // Direction 3 (DownRight) gives 13500 and direction 7 (UpLeft) gives 31500.
            int compareValue = 4500 * direction;

            // Eight-way hats only match the exact direction
            if (hatType == Rewired.Data.Mapping.HatType.EightWay)
            {
                if (hatValue != compareValue)
                {
                    return false;
                }
            }

            int min, neutral;
            if (hatType == Rewired.Data.Mapping.HatType.EightWay)
            {
                min = 31500;
                neutral = 4500;
            }
            else
            {
                min = 27000;
                neutral = 9000;
            }

            // Wrap values just counter-clockwise of UP around to negative
            if (direction == 0 && hatValue > min) hatValue -= HatFullCircle;

            return ((hatValue < (compareValue + neutral)) && (hatValue > (compareValue - neutral)));
        }

        /// <summary>
        /// Vertical gives +1 for the upper half and -1 for the lower half; horizontal gives +1 for
        /// the right half and -1 for the left half. Readings exactly on the dividing line give 0:
        /// 9000 and 27000 vertically, 0 and 18000 horizontally. 4500 gives +1 on both.
        /// </summary>
        float GetHatDirection(int hatValue, Rewired.Data.Mapping.AxisDirection axisDirection)
        {
            if (hatValue < 0)
            {
                return 0.0f;
            }

            if (axisDirection == Rewired.Data.Mapping.AxisDirection.Vertical)
            {
                if ((hatValue > 27000) || (hatValue < 9000)) return 1.0f;
                if ((hatValue < 27000) && (hatValue > 9000)) return -1.0f;
            }
            else
            {
                // if clockwise from UP || counterclockwise from DOWN
                if ((hatValue > 0) && (hatValue < 18000)) return 1.0f;
                if (hatValue > 18000) return -1.0f;
            }

            return 0.0f;
        }

        /// <summary>
        /// Any device kind other than the four listed maps to Unknown.
        /// </summary>
        ControlDeviceType ToControlDeviceType(ControllerSource m)
        {
            switch (m)
            {
                case ControllerSource.Keyboard: return ControlDeviceType.Keyboard;
                case ControllerSource.Joystick: return ControlDeviceType.Joystick;
                case ControllerSource.Gamepad: return ControlDeviceType.Gamepad;
                case ControllerSource.Mouse: return ControlDeviceType.Mouse;
                default: break;
            }
            return ControlDeviceType.Unknown;
        }

        /// <summary>
        /// Same checks as the Linux overload, and a non-zero value also sets hasReceivedInput.
        /// </summary>
        void SetAxisValue(HardwareJoystickMap.Platform_InternalDriver_Base.Axis axis, int at)
        {
            if (at >= axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");

            axisValues[at] = GetAxisValue(axis);

            // Check to see if any data was read in
            if (!hasReceivedInput && (axisValues[at] != 0.0f)) hasReceivedInput = true;
        }

        void SetButtonValue(HardwareJoystickMap.Platform_InternalDriver_Base.Button button, int at)
        {
            if (at >= buttonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");

            buttonValues[at] = GetButtonValue(button);

            // Check to see if any data was read in
            if (!hasReceivedInput && buttonValues[at]) hasReceivedInput = true;
        }

        /// <summary>
        /// The element is read through the Platform_Custom views, so sourceType is compared with
        /// the int constants declared above rather than with the Linux enum.
        /// </summary>
        float GetAxisValue(HardwareJoystickMap.Platform_InternalDriver_Base.Axis axis)
        {
            if (((CustomElement)axis).sourceType == SourceTypeAxis)
            {
                // Make sure we're in bounds
                int index = ((CustomElement)axis).sourceAxis;
                if ((index < 0) || (index >= hardwareAxisCount) || (index >= MaxRawAxisCount)) return 0f;

                return ReadRawAxis(index);
            }
            else if (((CustomElement)axis).sourceType == SourceTypeButton)
            {
                int index = ((CustomElement)axis).sourceButton;
                if (index < 0 || index >= hardwareButtonCount || index >= MaxButtonCount) return 0f;
                // Read the button value
                if (!rawJoystick.IsButtonDown(index)) return 0f;

                // Create a +1 or -1 axis value based on the button
                return (((CustomAxis)axis).buttonAxisContribution == Pole.Positive) ? 1f : -1f;
            }
            else if (((CustomElement)axis).sourceType == SourceTypeHat)
            {
                int index = axis.sourceHat;
                if (index < 0 || index >= hardwareHatCount || index >= MaxHatCount) return 0f;

                int hatValue = rawJoystick.ReadHatDirection(index);

                if (hatValue < 0)
                {
                    return 0f;
                }

                float val;
                if (axis.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Horizontal)
                {
                    val = GetHatDirection(hatValue, Rewired.Data.Mapping.AxisDirection.Horizontal);

                    if (axis.sourceHatRange != AxisRange.Full) // semantic axis simulation
                    {
                        if (axis.sourceHatRange == AxisRange.Positive)
                        {
                            if (val < 0.0f) return 0.0f; // Valid ranges 0 (inclusive) to positive
                        }
                        else
                        {
                            if (val > 0.0f) return 0.0f;
                        }
                    }
                }
                else
                {
                    val = GetHatDirection(hatValue, Rewired.Data.Mapping.AxisDirection.Vertical);

                    if (axis.sourceHatRange != AxisRange.Full) // semantic axis simulation
                    {
                        if (axis.sourceHatRange == AxisRange.Positive)
                        {
                            if (val < 0.0f) return 0.0f; // Valid ranges 0 (inclusive) to positive
                        }
                        else
                        {
                            if (val > 0.0f) return 0.0f;
                        }
                    }
                }

                // If inverted, flip the value
                if (((CustomAxis)axis).invert)
                {
                    val *= -1.0f;
                }

                return val;
            }
            return 0f;
        }

        float ReadRawAxis(int index)
        {
            return rawJoystick.ReadAxisValue(index);
        }

        /// <summary>
        /// Unlike the Linux overload, a button source has no blocking or multi-button options here;
        /// it reads the single source button after the bounds check.
        /// </summary>
        bool GetButtonValue(HardwareJoystickMap.Platform_InternalDriver_Base.Button button)
        {
            if (((CustomElement)button).sourceType == SourceTypeButton)
            {
                // Make sure we're in bounds
                int index = ((CustomElement)button).sourceButton;
                if (index < 0 || index >= hardwareButtonCount || index >= MaxButtonCount) return false;

                return rawJoystick.IsButtonDown(index);
            }
            else if (((CustomElement)button).sourceType == SourceTypeAxis)
            {
                int index = ((CustomElement)button).sourceAxis;
                if ((index < 0) || (index >= hardwareAxisCount) || (index >= MaxRawAxisCount)) return false;

                // Get the value + direction
                float val = ReadRawAxis(index);

                // Check the deadzone. Anything less than or equal to the deadzone is ignored
                if (Rewired.Utils.MathTools.Abs(val) <= ((CustomElement)button).axisDeadZone) return false;

                // Check the value against the direction
                if (((CustomButton)button).sourceAxisPole == Pole.Positive)
                {
                    if (val < 0.0f) return false;
                }
                else
                {
                    if (val > 0.0f) return false;
                }

                return true;
            }
            else if (((CustomElement)button).sourceType == SourceTypeHat)
            {
                int index = button.sourceHat;
                if (index < 0 || index >= hardwareHatCount || index >= MaxHatCount) return false;

                // Compare the stored direction against our desired index
                switch (button.sourceHatDirection)
                {
                    case HatDirection.Up:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 0, button.sourceHatType);
                    case HatDirection.UpRight:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 1, button.sourceHatType);
                    case HatDirection.Right:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 2, button.sourceHatType);
                    case HatDirection.DownRight:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 3, button.sourceHatType);
                    case HatDirection.Down:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 4, button.sourceHatType);
                    case HatDirection.DownLeft:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 5, button.sourceHatType);
                    case HatDirection.Left:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 6, button.sourceHatType);
                    case HatDirection.UpLeft:
                        return CompareHatDirection(rawJoystick.ReadHatDirection(index), 7, button.sourceHatType);
                    default: break;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same windows as CompareHatDirection but skips the unknown-controller step.
        /// </summary>
        bool CompareHatDirectionInternal(int hatValue, int direction, Rewired.Data.Mapping.HatType hatType)
        {
            if (hatValue < 0)
            {
                return false;
            }

            int compareValue = 4500 * direction;

            // Eight-way hats only match the exact direction
            if (hatType == Rewired.Data.Mapping.HatType.EightWay)
            {
                if (hatValue != compareValue)
                {
                    return false;
                }
            }

            int min, neutral;
            if (hatType == Rewired.Data.Mapping.HatType.EightWay)
            {
                min = 31500;
                neutral = 4500;
            }
            else
            {
                min = 27000;
                neutral = 9000;
            }

            // Wrap values just counter-clockwise of UP around to negative
            if (direction == 0 && hatValue > min) hatValue -= HatFullCircle;

            return ((hatValue < (compareValue + neutral)) && (hatValue > (compareValue - neutral)));
        }

        /// <summary>
        /// Gives the same results as GetHatDirection for every reading.
        /// </summary>
        float GetHatDirectionInternal(int hatValue, Rewired.Data.Mapping.AxisDirection axisDirection)
        {
            if (hatValue < 0)
            {
                return 0.0f;
            }

            if (axisDirection == Rewired.Data.Mapping.AxisDirection.Vertical)
            {
                if ((hatValue > 27000) || (hatValue < 9000)) return 1.0f;
                if ((hatValue < 27000) && (hatValue > 9000)) return -1.0f;
            }
            else
            {
                // if clockwise from UP || counterclockwise from DOWN
                if ((hatValue > 0) && (hatValue < 18000)) return 1.0f;
                if (hatValue > 18000) return -1.0f;
            }

            return 0.0f;
        }

        /// <summary>
        /// Passes this device's hardware info to the map delegate; when no map comes back it logs
        /// an error and leaves the counts as InitializeHardware set them.
        /// </summary>
        void SetUpHardwareMap()
        {
            hardwareMap = getMapDelegate(GetHardwareInfo());
            if (hardwareMap == null)
            {
                Rewired.Logger.LogError("Default hardware map not found!");
                return;
            }

            // Apply system controller name to hardware map
            if (hardwareMap.useSystemName)
            {
                if (!string.IsNullOrEmpty(systemDeviceName))
                {
                    // Trim whitespace down to 1 space
                    string bluetoothName = Regex.Replace(systemDeviceName, "\\s+", " ");
                    bluetoothName = bluetoothName.Trim(); // Remove all leading and trailing whitespace
                    if (!string.IsNullOrEmpty(bluetoothName))
                    {
                        hardwareMap.controllerName = bluetoothName;
                    }
                }

                if (hardwareMap.deviceLocalizationInfo.parentKeys.Count > 0 && !string.IsNullOrEmpty(hardwareMap.deviceLocalizationInfo.parentKeys[0]))
                {
                    string parentKey = hardwareMap.deviceLocalizationInfo.parentKeys[0]; // re-use key from XML
                    // Vendor and product IDs become four-digit hex joined by a colon, so vendor
                    // 0x12 and product 0x3 give "0012:0003".
                    string productId = string.Format("{0}:{1}", rawJoystick.PidVid.vendorId.ToString("x4"), rawJoystick.PidVid.productId.ToString("x4"));

                    // Parent 0 is always the hardware map's default. We need to insert the correct hash-name at index 0.
                    hardwareMap.deviceLocalizationInfo.InsertParentKey(0, Rewired.Internal.Localization.LocalizationManager.AppendToKeyAsPath(parentKey, productId));

                    if (!string.IsNullOrEmpty(rawJoystick.Name))
                    {
                        hardwareMap.deviceLocalizationInfo.InsertParentKey(1, Rewired.Internal.Localization.LocalizationManager.AppendToKeyAsPath(parentKey, rawJoystick.Name));
                    }

                    if (!string.IsNullOrEmpty(rawJoystick.Name))
                    {
                        // Example result: "Pad Pro [0012:0003]", or "[0012:0003]" when the source
                        // has no name.
                        hardwareMap.deviceLocalizationInfo.additionalIdentifyingInformation = string.Format("{0} [{1}]", rawJoystick.Name, productId);
                    }
                    else
                    {
                        hardwareMap.deviceLocalizationInfo.additionalIdentifyingInformation = string.Format("[{0}]", productId);
                    }
                }
            }

            // Set counts from controller to match hardware map
            axisCount = hardwareMap.axisCount; // max mappable axes, not hardware axes
            buttonCount = hardwareMap.buttonCount; // max mappable buttons, not hardware buttons
        }

        string GetHardwareIdentifier()
        {
            // Joins the current platform, the source kind, the product name and pidVid before
            // formatting them into one identifier string.
            string deviceIdentifier = Rewired.Utils.InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}", ReInput.currentPlatform.ToString(), rawJoystick.SourceKind, productName, pidVid.ToString()));

            return deviceIdentifier;
        }

        void FillHardwareInfo(BridgedControllerHWInfo hw)
        {
            hw.inputManagerSource = InputSource.Joystick_Linux;
            hw.inputSource = rawJoystick.SourceKind;
            hw.deviceType = ToControlDeviceType(deviceKind);
            hw.hardwareIdentifier = GetHardwareIdentifier();
            hw.hardwareAxisCount = hardwareAxisCount;
            hw.hardwareButtonCount = hardwareButtonCount;
            hw.hardwareHatCount = hardwareHatCount;
            hw.hw_productName = productName;
            hw.hw_deviceGuid = instanceGuid_value;
            hw.hw_productId = productId;
            hw.hw_pidVid = pidVid;
            hw.hw_vendorId = pidVid.vendorId;
            hw.hw_productId = pidVid.productId;
            hw.hw_isBluetoothDevice = isBluetooth;
            hw.hw_bluetoothDeviceName = systemDeviceName;
            hw.hw_systemDeviceName = systemDeviceName;
            hw.hw_supportsVibration = supportsVibration;
            hw.hw_localVibrationMotorCount = vibrationMotorCount;
        }

        void FillBridgedController(BridgedController info)
        {
            // Shares the hardware fields with GetHardwareInfo, then adds the map, names, mapped
            // counts and this handle as the source.
            FillHardwareInfo(info);

            info.sourceJoystick = this;
            info.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            info.instanceName = instanceName;
            info.productName = productName;
            info.axisCount = axisCount;
            info.buttonCount = buttonCount;
            info.unknownControllerHats = GetUnknownControllerHats();
            info.controllerTypeGuid = controllerTypeGuid;
            info.controllerExtensions = rawJoystick.Extensions;
        }

        /// <summary>
        /// Clears only up to the mapped counts, so the buffers must already be allocated.
        /// </summary>
        void ResetState()
        {
            for (int i = 0; i < buttonCount; i++)
            {
                buttonValues[i] = false;
            }
            for (int i = 0; i < axisCount; i++)
            {
                axisValues[i] = 0f;
            }
        }

        /// <summary>
        /// Known controllers return null. Unknown ones get two hats with eight button indices each,
        /// 128 to 135 and 136 to 143.
        /// </summary>
        UnknownControllerHat[] GetUnknownControllerHats()
        {
            if (!isUnknownController)
            {
                return null;
            }

            UnknownControllerHat[] hats = new UnknownControllerHat[2];

            for (int i = 0; i < 2; i++)
            {
                int startingIndex = (128 + (i * 8));

                UnknownControllerHat.HatButtons buttons = new UnknownControllerHat.HatButtons(new int[8] {startingIndex, startingIndex + 1, startingIndex + 2, startingIndex + 3,
                                                                                                        startingIndex + 4, startingIndex + 5, startingIndex + 6, startingIndex + 7});
                hats[i] = new UnknownControllerHat(buttons);
            }

            return hats;
        }

        /// <summary>
        /// isInitialized only ever becomes true here. IsReady is its negation, so this moves
        /// IsReady from true to false, and ReadyChanged fires only when the value read before the
        /// assignment differs.
        /// </summary>
        void OnInitialized()
        {
            bool originalState = this.IsReady;
            this.isInitialized = true; // must be initialized now

            // Fires event only if the state changed
            CheckReadyChanged(originalState);
        }

        void CheckReadyChanged(bool originalState)
        {
            if (originalState == this.IsReady) return; // no change

            // The delegate is copied to a local so that a handler removed between the check and
            // the call cannot leave a null delegate to invoke.
            Action<bool> handler = this.ReadyChanged;
            if (handler != null) handler(this.IsReady);
        }

        public void Dispose()
        {
            Release(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer releases without unsubscribing, as in the usual dispose pattern, where
        /// other managed objects may already have been finalized.
        /// </summary>
        ~JoystickHandle()
        {
            Release(false);
        }

        /// <summary>
        /// Only Dispose detaches OnInitialized from the source's initialization event; after the
        /// first call further calls do nothing.
        /// </summary>
        void Release(bool unsubscribe)
        {
            if (isReleased) return;

            if (unsubscribe && rawJoystick != null && rawJoystick.Initialization != null)
            {
                rawJoystick.Initialization.InitializedEvent -= OnInitialized;
            }

            isReleased = true;
        }

        #region Comparisons

        /// <summary>
        /// Plain ascending comparers for List.Sort; handles with equal keys compare as 0, and
        /// List.Sort does not keep their order.
        /// </summary>
        public static int CompareByInputManagerId(JoystickHandle x, JoystickHandle y)
        {
            if (x.inputManagerId_value < y.inputManagerId_value) return -1;
            if (x.inputManagerId_value > y.inputManagerId_value) return 1;
            return 0;
        }

        public static int CompareBySortOrder(JoystickHandle x, JoystickHandle y)
        {
            if (x.sortOrder < y.sortOrder) return -1;
            if (x.sortOrder > y.sortOrder) return 1;
            return 0;
        }

        #endregion
    }

    /// <summary>
    /// Remembers the IDs given to joysticks across rescans, one record per device, so a device that
    /// comes back can get its earlier rewiredId and inputManagerId.
    /// </summary>
    private class JoystickIdentityMap
    {
        private List<IdentityRecord> mappings;

        public JoystickIdentityMap()
        {
            mappings = new List<IdentityRecord>();
        }

        /// <summary>
        /// Updates the first record that matches exactly, or appends a new one, then removes every
        /// other record with the same rewiredId or instance GUID so each holds at most one record.
        /// </summary>
        public void Register(JoystickHandle joystick)
        {
            if (joystick == null) return;
            for (int i = 0, count = mappings.Count; i < count; i++)
            {
                if (mappings[i].Matches(joystick, MatchMode.Exact))
                {
                    // Update this entry
                    mappings[i].rewiredId = joystick.rewiredId;
                    mappings[i].instanceGuid = joystick.instanceGuid_value;
                    mappings[i].hardwareGuid = joystick.hardwareHashGuid;
                    mappings[i].inputManagerId = joystick.inputManagerId;
                    mappings[i].axisCount = joystick.hardwareAxisCount;
                    mappings[i].buttonCount = joystick.hardwareButtonCount;
                    mappings[i].hatCount = joystick.hardwareHatCount;
                    RemoveDuplicates(joystick.rewiredId, joystick.instanceGuid_value, i);
                    return;
                }
            }
            // Add a new entry
            var newmap = new IdentityRecord()
            {
                rewiredId = joystick.rewiredId,
                instanceGuid = joystick.instanceGuid_value,
                hardwareGuid = joystick.hardwareHashGuid,
                inputManagerId = joystick.inputManagerId,
                axisCount = joystick.hardwareAxisCount,
                buttonCount = joystick.hardwareButtonCount,
                hatCount = joystick.hardwareHatCount
            };
            mappings.Add(newmap);
            RemoveDuplicates(joystick.rewiredId, joystick.instanceGuid_value, mappings.Count - 1);
        }

        public bool Contains(JoystickHandle joystick, MatchMode matchMode)
        {
            for (int i = 0, count = mappings.Count; i < count; i++)
            {
                if (mappings[i].Matches(joystick, matchMode))
                {
                    return true;
                }
            }
            return false;
        }

        public IEnumerable<IdentityRecord> FindMatches(JoystickHandle joystick, MatchMode matchMode)
        {
            for (int i = 0, count = mappings.Count; i < count; i++)
            {
                if (mappings[i].Matches(joystick, matchMode))
                {
                    yield return mappings[i];
                }
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt never shifts an entry that has not been visited yet; the
        /// kept index is checked before any removal below it can shift it.
        /// </summary>
        private void RemoveDuplicates(int rewiredId, Guid instanceGuid, int keepIndex)
        {
            for (int i = mappings.Count - 1; i >= 0; i--)
            {
                if (i == keepIndex) continue;
                if (mappings[i].rewiredId == rewiredId || mappings[i].instanceGuid == instanceGuid)
                {
                    mappings.RemoveAt(i);
                }
            }
        }

        public class IdentityRecord
        {
            public int rewiredId;
            public Guid instanceGuid;
            public Guid hardwareGuid;
            public int inputManagerId;
            public int axisCount;
            public int buttonCount;
            public int hatCount;

            /// <summary>
            /// A matching rewiredId matches in either mode. Otherwise the three hardware counts
            /// must be equal, then Exact compares instance GUIDs and Approximate compares the
            /// hardware hash.
            /// </summary>
            public bool Matches(JoystickHandle joystick, MatchMode matchMode)
            {
                if (joystick.rewiredId == rewiredId) return true;

                if (axisCount != joystick.hardwareAxisCount) return false;
                if (buttonCount != joystick.hardwareButtonCount) return false;
                if (hatCount != joystick.hardwareHatCount) return false;

                if (matchMode == MatchMode.Exact)
                {
                    return instanceGuid == joystick.instanceGuid_value;
                }
                if (matchMode == MatchMode.Approximate)
                {
                    return hardwareGuid == joystick.hardwareHashGuid;
                }
                return false;
            }
        }

        public enum MatchMode
        {
            Exact = 0,
            Approximate = 1
        }
    }

    /// <summary>
    /// One queued connection change, built from a ReadyChanged notification and handled in the next
    /// Update.
    /// </summary>
    private struct JoystickConnectionChange
    {
        public JoystickHandle joystick;
        public bool isAdd;

        public JoystickConnectionChange(JoystickHandle joystick, bool isAdd)
        {
            this.joystick = joystick;
            this.isAdd = isAdd;
        }
    }

    #endregion
}
