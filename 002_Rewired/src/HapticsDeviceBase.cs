/*
 * Holds the latest input state of one SDL joystick or gamepad, with element counts fixed at
 * construction. Raw axis, hat and ball values are kept in short arrays, and buttons in a
 * ButtonLoopSet tied to an update loop. Input arrives through SetElement, which routes each event
 * by element type to a private updater. That updater marks the device as having received input and
 * drops indices beyond the device's counts. Readers such as GetAxis, GetButton and GetHat
 * bounds-check the index and convert raw values through the subclass's NormalizeAxis and
 * NormalizeHat. The many one-line properties expose the same counts and the identity data from
 * DeviceInfo under the names several interfaces expect.
 */
using System;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.InputSources.SDL;
using UnityEngine;

internal abstract class HapticsDeviceBase : SdlControllerBase, JoystickDevice, ISdlDevice, System.IDisposable
{
	// FIELDS
	
	public readonly int ButtonCount;
	public readonly int AxisCount;
	public readonly int HatCount;
	public readonly int BallCount;
	public readonly DeviceKind Kind;
	/// <summary>
	/// Null when the device has no axes; every read and write checks AxisCount first, so the null
	/// array is never indexed.
	/// </summary>
	public readonly short[] axisValues;
	private readonly ButtonLoopSet buttons;
	public readonly short[] hatValues;
	/// <summary>
	/// Null when BallCount is zero; otherwise allocated with two slots per ball.
	/// </summary>
	public readonly short[] ballValues;
	/// <summary>
	/// Set by any element event, even one whose index is out of range, and never cleared in this
	/// class; HasReceivedElements reports it.
	/// </summary>
	bool hasUpdate;

	// ABSTRACT METHODS

	protected abstract void BindHandle(DeviceHandle handle);
	/// <summary>
	/// Converts a stored raw axis value into the float that GetAxis returns.
	/// </summary>
	protected abstract float NormalizeAxis(int value);
	/// <summary>
	/// Maps a stored raw hat value to the result of GetHat; out-of-range hat ids bypass this and
	/// yield -1.
	/// </summary>
	protected abstract int NormalizeHat(short value);

	// PROPERTIES
	
	public bool[] ButtonStates { get { return buttons.Current == null ? null : buttons.Current.effectiveValue; } }
	
	// METHODS

	public HapticsDeviceBase(DeviceHandle handle, HapticsSourceBase info)
		: this(handle, info, DeviceKind.Joystick) { }

	/// <summary>
	/// Asks SDL for the element counts through the handle, so the handle must already be an opened
	/// SDL joystick when this runs.
	/// </summary>
	protected HapticsDeviceBase(DeviceHandle handle, HapticsSourceBase info, DeviceKind kind)
		: this(handle, info, kind, Rewired.InputSources.SDL2.SdlNative.SDL_JoystickNumButtons((IntPtr)handle), Rewired.InputSources.SDL2.SdlNative.SDL_JoystickNumAxes((IntPtr)handle), Rewired.InputSources.SDL2.SdlNative.SDL_JoystickNumHats((IntPtr)handle), Rewired.InputSources.SDL2.SdlNative.SDL_JoystickNumBalls((IntPtr)handle)) { }

	/// <summary>
	/// A count of zero leaves the matching array null. Buttons are the exception: their
	/// ButtonLoopSet is always created, using the update loop from the current Rewired
	/// configuration.
	/// </summary>
	protected HapticsDeviceBase(DeviceHandle handle, HapticsSourceBase info, DeviceKind kind, int buttons, int axes, int hats, int balls)
		: base(handle, info, ToSdlDeviceType(kind))
	{
		this.Kind = kind;
		this.ButtonCount = buttons;
		this.AxisCount = axes;
		this.HatCount = hats;
		this.BallCount = balls;

		// Axes
		if(axes > 0)
		{
			axisValues = new short[axes];
		}

		// Buttons
		this.buttons = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, buttons);
		
		// Hats
		if(hats > 0)
		{
			this.hatValues = new short[hats];
		}

		// Balls
		if(balls > 0)
		{
			ballValues = new short[balls * 2];
		}
	}
	
	public override void SetUpdateLoop(UpdateLoopType updateLoop)
	{
		this.buttons.SetUpdateLoop(updateLoop);
	}

	/// <summary>
	/// Update only reselects the button set for the given loop; element values are pushed in
	/// through SetElement rather than read here.
	/// </summary>
	public override void Update(UpdateLoopType updateLoop) { SetUpdateLoop(updateLoop); }
	void JoystickDevice.SetScratchpad(UpdateLoopType updateLoop) { SetUpdateLoop(updateLoop); }

	public override void Initialize()
	{
		// Acts only on the button set currently selected; axis, hat and ball values keep whatever
		// was last written.
		this.buttons.Current.ClearWasTrueThisFrame();
	}
	
	// Joystick Info
	
	DeviceKind JoystickDevice.DeviceKind { get { return this.Kind; } }
	public int GetInstanceId() { return DeviceIndex; }
	public System.Guid GetUniqueGuid() { return ((IDeviceIdentifier)this.DeviceInfo).UniqueGuid; }
	public System.Guid GetDeviceGuid() { return ((IDeviceIdentifier)this.DeviceInfo).DeviceGuid; }
	public string GetName() { return ((IDeviceIdentifier)this.DeviceInfo).Name; }
	public string GetDisplayName() { return ((IDeviceIdentifier)this.DeviceInfo).DisplayName; }
	public int GetButtonCount() { return this.ButtonCount; }
	public int GetAxisCount() { return this.AxisCount; }
	public int GetHatCount() { return this.HatCount; }
	public int GetBallCount() { return this.BallCount; }
	public int GetVendorId2() { return ((IDeviceIdentifier)this.DeviceInfo).VendorId; }
	public int GetProductId2() { return ((IDeviceIdentifier)this.DeviceInfo).ProductId; }
	public int GetProductVersion() { return ((IDeviceIdentifier)this.DeviceInfo).ProductVersion; }
	public int GetSlotIndex() { return ((IDeviceIdentifier)this.DeviceInfo).SlotIndex; }

	// The same values under the names JoystickDevice, ISdlDevice and IRumbleReceiver give them

	DeviceHandle JoystickDevice.Handle { get { return this.DeviceHandle; } }
	DeviceKind JoystickDevice.Kind { get { return this.Kind; } }
	public bool IsConnected { get { return IsHandleValid(); } }
	public int InstanceId { get { return this.DeviceInfo.InstanceId; } }
	public int id { get { return InstanceId; } }
	public int instanceId { get { return InstanceId; } }
	public string name { get { return GetName(); } }
	string ISdlDevice.Name { get { return GetName(); } }
	public InputSource inputSource { get { return this.InputSource; } }
	public System.Guid instanceGuid { get { return GetUniqueGuid(); } }
	public System.Guid deviceInstanceGuid { get { return GetUniqueGuid(); } }
	public System.Guid productGuid { get { return GetDeviceGuid(); } }
	public string productName { get { return GetName(); } }
	public string customName { get { return GetDisplayName(); } }
	public PidVid pidVid { get { return GetPidVid(); } }
	public int productId { get { return GetProductId(); } }
	public int vendorId { get { return GetVendorId(); } }
	public int productRevision { get { return GetProductVersion(); } }
	public SDLDeviceType deviceType { get { return GetDeviceType(); } }
	public int sortKey { get { return GetDeviceIndex(); } }
	public int hardwareAxisCount { get { return this.AxisCount; } }
	public int hardwareButtonCount { get { return this.ButtonCount; } }
	public int hardwareHatCount { get { return this.HatCount; } }
	public int axisCount { get { return this.AxisCount; } }
	public int buttonCount { get { return this.ButtonCount; } }
	public int hatCount { get { return this.HatCount; } }
	public int axisValueCount { get { return this.AxisCount; } }
	public int buttonValueCount { get { return this.ButtonCount; } }
	public int hatValueCount { get { return this.HatCount; } }
	// An SDL GUID starts with the bus type, 0x0005 for Bluetooth.
	public bool isBluetooth { get { return GetDeviceGuid().ToString("N").StartsWith("0500", StringComparison.Ordinal); } }
	public bool isBluetoothDevice { get { return isBluetooth; } }
	public bool supportsVibration { get { return HasHaptics(); } }
	public int localVibrationMotorCount { get { return GetHapticCount(); } }
	public int motorCount { get { return GetHapticCount(); } }
	public Controller.Extension extension { get { return GetExtension(); } }
	public bool hasReceivedInput { get { return HasReceivedElements(); } }
	public string joystickPath { get { return GetDevicePath(); } }
	public string serialNumber { get { return ((SdlDeviceInfo)this.DeviceInfo).Serial; } }

	public bool HasElements()
	{
		return this.ButtonCount > 0 || this.AxisCount > 0 || this.HatCount > 0 || this.BallCount > 0;
	}

	// Values
	
	public bool HasReceivedElements() { return hasUpdate; }
		
	public float GetAxis(int id)
	{
		// Out-of-range ids read as 0 instead of throwing, which also covers devices with no axes,
		// whose array is null.
		if(id < 0 || id >= AxisCount) return 0.0f;
		return NormalizeAxis(axisValues[id]);
	}

	public int GetAxisRaw(int id)
	{
		// Returns the unconverted short widened to int, skipping NormalizeAxis.
		if(id < 0 || id >= AxisCount) return 0;
		return axisValues[id];
	}

	public bool GetButton(int id)
	{
		if(id < 0 || id >= ButtonCount) return false;
		// Reads from the button set of the currently selected update loop.
		return buttons.Current.effectiveValue[id];
	}

	public int GetHat(int id)
	{
		if(id < 0 || id >= HatCount) return -1;
		return NormalizeHat(hatValues[id]);
	}

	public Vector2 GetBall(int id)
	{
		return Vector2.zero;
	}

	public int GetHatHeading(int id) { return GetHat(id); }
	public float GetAxisCalibrated(int id) { return GetAxis(id); }
	Vector2 JoystickDevice.GetBallDelta(int id) { return GetBall(id); }
	
	// Updating
	
	public void SetElement(ElementType elementType, byte elementIndex, short value, double timestamp)
	{
		// Button events count as pressed only when value is positive, so 0 and any negative value
		// both release. An element type outside the four handled here throws
		// ArgumentOutOfRangeException.
		switch(elementType)
		{
		case ElementType.Button:
			UpdateButton(elementIndex, value > 0, timestamp);
			break;
		case ElementType.Axis:
			UpdateAxis(elementIndex, value, timestamp);
			break;
		case ElementType.Hat:
			UpdateHat(elementIndex, value, timestamp);
			break;
		case ElementType.Ball:
			UpdateBall(elementIndex, value, timestamp);
			break;
		default:
			throw new ArgumentOutOfRangeException("elementType");
		}
	}
	
	protected override void OnStart()
	{
		// Handle is cast with as, so a handle of any other type reaches BindHandle as null.
		BindHandle(Handle as DeviceHandle);
	}
	
	void JoystickDevice.SetElementValue(ElementType elementType, byte elementIndex, short value, double timestamp) { SetElement(elementType, elementIndex, value, timestamp); }

	private void UpdateButton(byte deviceElement, bool value, double timestamp)
	{
		// Marked before the range check, so an event for a nonexistent element still counts as
		// received input; the axis, hat and ball updaters do the same.
		hasUpdate = true;
		if(deviceElement >= ButtonCount) return;
		// Only buttons pass the timestamp on; the axis, hat and ball updaters store the value
		// alone.
		this.buttons.SetValue(deviceElement, value, timestamp);
	}

	private void UpdateAxis(byte deviceElement, short value, double timestamp)
	{
		hasUpdate = true;
		if(deviceElement >= AxisCount) return;
		this.axisValues[deviceElement] = value;
	}

	private void UpdateHat(byte deviceElement, short value, double timestamp)
	{
		hasUpdate = true;
		if(deviceElement >= HatCount) return;
		this.hatValues[deviceElement] = value;
	}

	private void UpdateBall(byte deviceElement, short value, double timestamp)
	{
		hasUpdate = true;
		if(deviceElement >= BallCount) return;
		this.ballValues[deviceElement] = value;
	}

	/// <summary>
	/// Only Joystick and Gamepad are accepted. Any other kind throws from the base-constructor
	/// call, before any field of this class is set.
	/// </summary>
	private static SDLDeviceType ToSdlDeviceType(DeviceKind kind)
	{
		switch(kind)
		{
		case DeviceKind.Joystick:
			return SDLDeviceType.Joystick;
		case DeviceKind.Gamepad:
			return SDLDeviceType.Gamepad;
		default:
			throw new ArgumentOutOfRangeException("kind");
		}
	}
}
