/*
 * Abstract input source built on HidControllerBase. Subclasses supply element counts, connection
 * state and per-index axis, button and hat reads, while the GUIDs, names, product id and
 * extensions forward to getters inherited from the base. At construction each instance takes the
 * next value of a shared static counter as its id. Slot, SortOrder and GetInstanceId report that
 * id until SetLed replaces it. Disposal is guarded so the base cleanup runs once.
 */
using System;

using Rewired;

abstract class InputSourceBase : HidControllerBase, IButtonSource, IAxisSource, IDisposable {

    private int m_instanceId;

    private bool m_IsDisposed;
    /// <summary>
    /// Shared by every instance and only ever incremented, so ids are not reused after an instance
    /// is disposed.
    /// </summary>
    private static int s_instanceCounter;

    public abstract int ButtonCount { get; }
    public abstract int AxisCount { get; }
    public abstract int HatCount { get; }
    public abstract bool IsConnected { get; }
    public abstract InputSource SourceKind { get; }
    public abstract bool IsVirtual { get; }

    public abstract float ReadAxisValue(int index);
    public abstract int ReadButtonCode(int index);
    public abstract bool IsButtonDown(int index);
    public abstract int ReadHatDirection(int index);
    public abstract void ReadSerialAndName(int identifierId, out string name, out string elementName);

    public Guid InstanceGuid { get { return GetHardwareGuid(); } }
    public Guid PersistentGuid { get { return GetDriverGuid(); } }
    public string Name { get { return GetProductName(); } }
    public string SystemName { get { return GetProductName(); } }
    public PidVid PidVid { get { return GetPidVid(); } }
    public int ProductId { get { return GetProductId(); } }
    public int Slot { get { return GetInstanceId(); } }
    public int SortOrder { get { return GetInstanceId(); } }
    // The HID interface's IsAvailable marks a Bluetooth connection (see ControllerDeviceInfo.DeviceIdentity).
    public bool IsBluetooth { get { return GetDeviceInfo().HidInterface.HasValue && GetDeviceInfo().HidInterface.Value.IsAvailable; } }
    public System.Collections.Generic.IList<Controller.Extension> Extensions { get { return GetExtensions(); } }
    public IDeviceInitialization Initialization { get { return null; } }

    protected Rewired.HID.Drivers.HIDDeviceDriver driver { get { return hidDeviceDriver; } }
    protected string deviceName { get { return GetProductName(); } }
    protected ControllerDeviceInfo HidDriverLookup { get { return GetDeviceInfo(); } }

    protected InputSourceBase(ControllerDeviceInfo m) : base(m) {
		m_instanceId = NextInstanceId;
    }

	public int GetInstanceId() {
		return m_instanceId;
    }

	/// <summary>
	/// Overwrites the construction-time id, so after SetLed(3), Slot, SortOrder and GetInstanceId
	/// all return 3.
	/// </summary>
	public void SetLed(int value) {
		m_instanceId = value;
	}

    protected override void Dispose(bool disposing) {
        // The flag makes repeated calls return early, so the base Dispose runs at most once.
        if(m_IsDisposed) return;
        m_IsDisposed = true;
        base.Dispose(disposing);
    }

    private static int NextInstanceId {
        // Post-increment hands out the current value, so the first instance gets 0 and the next
        // gets 1.
        get { return s_instanceCounter++; }
    }
}
