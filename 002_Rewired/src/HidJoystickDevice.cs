/*
 * Exposes a hidraw-backed joystick as an input source whose element state comes from a HID device
 * driver. Create builds the instance and turns any construction failure into null. The constructor
 * opens the adapter, gets a driver, sizes the element arrays from the driver's counts and
 * registers the axes with _joyState. Reports reach OnReportReceived through the adapter's
 * ReportCallback; the driver parses them, and buttons, axes and hats are copied into local state
 * that the read methods serve. ProcessUpdate polls the adapter and advances button and gyroscope
 * state per update loop, and driver errors can raise a disconnect.
 */
using System;
using Rewired;
using Rewired.HID.Drivers;
using Rewired.Utils;

/// <summary>
/// A joystick input source that reads input reports from a hidraw device and parses them through a HID device driver.
/// </summary>
internal sealed class HidJoystickDevice : InputSourceBase {

    /// <summary>
    /// Signals that no driver was found; Create returns null for it without logging a warning.
    /// </summary>
    private class DeviceOpenException : Exception {
        public DeviceOpenException() { }
    }

    private ButtonLoopSet _buttonState;
    private HidAxis[] _axesCfg;
    private HidHat[] _hats;
    /// <summary>
    /// Holds the button index copied for each hat on every parsed report; entries stay -1 until the
    /// first such report.
    /// </summary>
    private int[] _hatVirtualButtonIndices;
    private HidAccelerometer[] _accelerometers;
    private HidGyroscope[] _gyroscopes;
    private HidTouchpad[] _touchpads;
    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;
    private int _accelerometerCount;
    private int _gyroscopeCount;
    private int _touchpadCount;
    private readonly HidDeviceAdapter _joystick;
    private HidAxisState _joyState;
    private bool isDisposed;

    #region Init

    /// <summary>
    /// Failed devices yield null instead of an exception: a missing driver fails silently, and any
    /// other failure has its message logged.
    /// </summary>
    public static HidJoystickDevice Create(ControllerDeviceInfo initialArgs, HIDDeviceDriver.DriverType typeToUse, Rewired.Config.UpdateLoopSetting updateLoopSetting, uint devId) {
        try {
            return new HidJoystickDevice(initialArgs, typeToUse, updateLoopSetting, devId);
        } catch(DeviceOpenException) {
            return null;
        } catch(Exception ex) {
            Logger.LogWarning(ex.Message, true);
            return null;
        }
    }

    private HidJoystickDevice(ControllerDeviceInfo initialArgs, HIDDeviceDriver.DriverType typeToUse, Rewired.Config.UpdateLoopSetting updateLoopSetting, uint devId) : base(initialArgs) {
        try {
            // Get device info
            if(!initialArgs.HidInterface.HasValue) throw new Exception("Device is not a HID device.");

            _joystick = new HidDeviceAdapter(initialArgs.HidInterface.Value, devId);
            _joystick.ReportCallback += new HidrawEvents.ReportReceivedHandler(OnReportReceived);

            // Open the joystick device
            if(!_joystick.WriteNonBlocking(HidDeviceHandle.WriteOptions.ReadWrite)) {
                throw new Exception("Failed to open hidraw device. Cannot support special features of " + deviceName + ".");
            }

            // Create the driver that parses the device's input reports
            HIDDeviceDriver driver = HIDDeviceDriver.GetDriver(typeToUse, new HIDDeviceDriver.InitArgs(
                updateLoopSetting,
                (initialArgs.IsVirtual ? HidInitFlags.Virtual : HidInitFlags.Default),
                (int)ushort.MaxValue,
                -(int)ushort.MaxValue,
                -1,
                4500,
                _joystick,
                new Action(SixaxisInitCallback)
            ));
            // Throwing here runs the catch below, which disposes the adapter before Create
            // converts the exception to null.
            if(driver == null) throw new DeviceOpenException();
            hidDeviceDriver = driver;

            var extension = driver?.CreateControllerExtension();
            if(extension != null) InsertExtension(0, extension);

            // _joyState must exist before CreateElements, which registers each axis with it.
            _joyState = new HidAxisState();

            // Set up
            UpdateCounts();
            // Relies on UpdateCounts having run, since every element array is sized from those
            // counts.
            CreateElements();
            _joyState.Update();
            ComputeIdentity();

            // Add listeners
            hidDeviceDriver.ErrorEvent += OnErrorEvent;
        } catch(Exception) {
            // Clean up in case of an error
            Dispose();
            // Dispose runs first so a half-built instance releases the adapter; the rethrow lets
            // Create choose between silent and logged failure.
            throw;
        }
    }

    #endregion

    #region Property Overrides

    public override ControllerSource Handle {
        get {
            return ControllerSource.Joystick;
        }
    }

    public override int ButtonCount {
        get {
            return _buttonCount;
        }
    }

    public override int AxisCount {
        get {
            return _axisCount;
        }
    }

    public override int HatCount {
        get {
            return _hatCount;
        }
    }

    public override bool IsConnected {
        get {
            // True when the driver exposed at least one button, axis or hat; these counts are set
            // once during construction.
            if(_buttonCount > 0) return true;
            if(_axisCount > 0) return true;
            if(_hatCount > 0) return true;
            return false;
        }
    }

    public override InputSource SourceKind {
        get {
            return (InputSource)49;
        }
    }

    public override bool IsVirtual {
        get {
            return true;
        }
    }

    public override bool IsEnabled {
        get {
            return driver.VibrationMotorCount > 0;
        }
    }

    public override int SourceCount {
        get {
            return driver.VibrationMotorCount;
        }
    }

    #endregion

    #region Methods

    public override void ProcessUpdate(UpdateLoopType updateLoop) {
        base.ProcessUpdate(updateLoop);
        // The base update runs before the adapter is polled; button state and each gyroscope are
        // then advanced for the same update loop.
        _joystick.Poll();
        _buttonState.SetUpdateLoop(updateLoop);
        for(var i = 0; i < _gyroscopeCount; i++) {
            _gyroscopes[i].Update(updateLoop);
        }
    }

    public override void Start() {
        _buttonState.Current.ClearWasTrueThisFrame();
    }

    public override bool HasPendingInput() {
        return _joystick.IsOpen;
    }

    public override void SetRumble(int motorIndex, float value, bool stopOthers) {
    }

    public void SetVibration(float leftMotorValue, float rightMotorValue) {
    }

    public override void Refresh() {
    }

    public override float ReadAxisValue(int index) {
        // Out-of-range indices read as 0 instead of throwing.
        if(index < 0 || index >= _axisCount) return 0f;
        return _joyState.GetAxisValue(index);
    }

    public override int ReadButtonCode(int index) {
        if(index < 0 || index >= _axisCount) return 0;
        return _joyState.GetAxisRawValue(index);
    }

    public override bool IsButtonDown(int index) {
        if(index < 0 || index >= _buttonCount) return false;
        return _buttonState.Current.effectiveValue[index];
    }

    public override int ReadHatDirection(int index) {
        // Out-of-range hats report -1, the same value that unset entries in
        // _hatVirtualButtonIndices hold.
        if(index < 0 || index >= _hatCount) return -1;
        return _hats[index].buttonIndex;
    }

    public override void ReadSerialAndName(int index, out string serial, out string name) {
        serial = null;
        name = null;
    }

    #endregion

    #region Set up

    private void UpdateCounts() {
        var driver = this.driver;

        _buttonCount = driver.ButtonCount;
        _axisCount = driver.AxisCount;
        _hatCount = driver.HatCount;
        _accelerometerCount = driver.AccelerometerCount;
        _gyroscopeCount = driver.GyroscopeCount;
        _touchpadCount = driver.TouchpadCount;
    }

    private void CreateElements() {
        var driver = this.driver;

        _buttonState = new ButtonLoopSet(ReInput.configVars.updateLoop, _buttonCount);
        _axesCfg = new HidAxis[_axisCount];
        _hats = new HidHat[_hatCount];
        _hatVirtualButtonIndices = new int[_hatCount];
        ArrayTools.Fill(_hatVirtualButtonIndices, -1);

        // Members
        _accelerometers = driver.accelerometers;
        _gyroscopes = driver.gyroscopes;
        _touchpads = driver.touchpads;

        // Init element data
        for(int i = 0; i < _axisCount; i++) {
            // Each HidAxis is kept in _axesCfg, where UpdateAxes writes RawValue, and is also
            // registered with _joyState, which ReadAxisValue queries.
            _axesCfg[i] = CreateAxis(driver.axes[i]);
            _joyState.AddAxis(_axesCfg[i]);
        }
        for(int i = 0; i < _hatCount; i++) {
            _hats[i] = CreateHat(driver.hats[i]);
        }
    }

    #endregion

    #region Element Updating

    private void UpdateButtonsState(HIDDeviceDriver driver) {
        if(_buttonCount == 0) return;
        var buttons = driver.buttons;
        for(int i = 0; i < _buttonCount; i++) {
            _buttonState.SetValue(i, buttons[i].pressed, buttons[i].wasPressed);
        }
    }

    private void UpdateHats(HIDDeviceDriver driver) {
        if(_hatCount == 0) return;
        for(int i = 0; i < _hatCount; i++) {
            _hats[i].previousButtonStates = (uint)driver.hats[i].buttonState;
            _hatVirtualButtonIndices[i] = _hats[i].buttonIndex;
        }
    }

    private void UpdateAxes(HIDDeviceDriver driver) {
        if(_axisCount == 0) return;
        for(int i = 0; i < _axisCount; i++) {
            // Only the raw bits are stored here; scaling happens in HidAxis.Value when the axis is
            // read.
            _axesCfg[i].RawValue = (uint)driver.axes[i].rawValue;
        }
    }

    private HidAxis CreateAxis(HidAxisInfo info) {
        if(info == null) return null;
        var element = info.element;
        // unitsExponent is always 0 here, and the zero-based flag comes from the axis type
        // resolved from the usage page and usage.
        return new HidAxis(info.reportId, element.usagePage, element.usage, element.dataIndex, element.bitSize, element.logicalMin, element.logicalMax, element.physicalMin, element.physicalMax, element.units, element.unitsExp, 0, ControllerElementIdentifierTools.GetAxisTypeByUsagePageUsage(element.usagePage, element.usage));
    }

    private HidHat CreateHat(HidHatInfo info) {
        if(info == null) return null;
        var element = info.element;
        return new HidHat(info.reportId, element.usagePage, element.usage, element.dataIndex, element.bitSize, element.logicalMin, element.logicalMax, element.physicalMin, element.physicalMax, element.units, element.unitsExp, 0);
    }

    #endregion

    #region Event Handlers

    private void OnReportReceived(IntPtr data, int length, double timestamp) {
        // Empty reports are dropped before they reach the driver.
        if(length <= 0) return;
        HIDDeviceDriver driver = this.driver;
        // State is copied only when the driver accepts the report, so a rejected report leaves the
        // previous buttons, axes and hats in place.
        if(driver.ParseInputReport(data, length, timestamp)) {
            UpdateButtonsState(driver);
            UpdateAxes(driver);
            UpdateHats(driver);
        }
    }

    private void OnErrorEvent(HIDDeviceDriver.ErrorFlags flags) {
        // An asynchronous initialization error is recorded in the input history under the driver
        // identity; SixaxisInitCallback clears that entry when initialization completes.
        if((flags & HIDDeviceDriver.ErrorFlags.AsyncInitialization) != 0) {
            HidDeviceAdapter.InputHistory.Instance.Record(HidDriverLookup.GetIdentity(ControllerDeviceInfo.DeviceIdentity.IdentityScope.Driver).IdentityText, HidDeviceAdapter.InputHistory.EntryFlags.AsyncInitialization);
        }
        // Checked independently of the flag above, so one event can both record history and
        // disconnect.
        if(HIDDeviceDriver.IsCriticalError(flags)) {
            RaiseDisconnected();
        }
    }

    /// <summary>
    /// Called when special initialization is finished (such as initializing some sixaxis devices).
    /// </summary>
    private void SixaxisInitCallback() {
        HidDeviceAdapter.InputHistory.Instance.ClearKey(HidDriverLookup.GetIdentity(ControllerDeviceInfo.DeviceIdentity.IdentityScope.Driver).IdentityText);
    }

    #endregion

    #region Destructor

    protected override void Dispose(bool disposing) {
        // Repeated calls return here; the constructor's failure path may reach this point with
        // _joystick or hidDeviceDriver still null.
        if(isDisposed) return;

        if(disposing) {

            // Remove listeners
            if(hidDeviceDriver != null) hidDeviceDriver.ErrorEvent -= OnErrorEvent;

            // Dispose joystick
            if(_joystick != null) _joystick.Dispose();
        }
        // Marks the instance disposed even when disposing is false, so any later call returns at
        // the guard.
        isDisposed = true;
        base.Dispose(disposing);
    }

    #endregion
}
