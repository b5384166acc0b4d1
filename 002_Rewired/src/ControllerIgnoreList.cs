/*
 * Decides, from SDL environment variables, which controllers (by vendor and product id) match its
 * ignore rules, and defines the SDL controller base that holds device info, handle and per-motor
 * haptic levels. The decision logic only activates once a native Steam API call succeeds: the
 * check runs lazily on first read of IsSteamAvailable and, on success, fills both id lists. A
 * controller takes its identity from an SdlDeviceInfo attached in its constructor. A subclass then
 * calls Initialize to size the level array that SetLevel and Pause work on.
 */
using Rewired;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

internal static class ControllerIgnoreList {
	private const string SteamApiLibrary = "libsteam_api";

	private const ushort ValveVendorId = 10462;

	private static readonly List<Rewired.PidVid> s_ignoreDevices = new List<Rewired.PidVid>();

	private static readonly List<Rewired.PidVid> s_ignoreDevicesExcept = new List<Rewired.PidVid>();

	/// <summary>
	/// True only if the native call returned without throwing; set once and never reset.
	/// </summary>
	private static bool s_steamAvailable;

	private static bool s_checked;

	private static bool IsSteamAvailable {
		get {
			if (!s_checked) {
				// Set before LoadIgnoreLists runs, so the IsSteamAvailable read inside
				// ParseDeviceList returns the cached value instead of recursing.
				s_checked = true;
				try {
					// The returned bool is discarded; only whether the call throws matters. A
					// missing library throws, so the flag stays false and both lists stay empty.
					ControllerIgnoreList.IsSteamRunning();
					s_steamAvailable = true;
				}
				catch {
				}
				if (s_steamAvailable) {
					ControllerIgnoreList.LoadIgnoreLists();
				}
			}
			return s_steamAvailable;
		}
	}

	[DllImport("libsteam_api", EntryPoint = "SteamAPI_IsSteamRunning")]
	private static extern bool IsSteamRunning();

	/// <summary>
	/// Returns false whenever Steam is unavailable. With an empty except-list it returns true only
	/// for a pair found in s_ignoreDevices. Otherwise it returns true for every device except those
	/// with the Valve vendor id and those listed in the except-list, and s_ignoreDevices is not
	/// consulted.
	/// </summary>
	internal static bool IsDeviceAllowed(ushort vendorId, ushort productId) {
		if (!ControllerIgnoreList.IsSteamAvailable) {
			return false;
		}
		int count = ControllerIgnoreList.s_ignoreDevicesExcept.Count;
		if (count <= 0) {
			count = ControllerIgnoreList.s_ignoreDevices.Count;
			for (int i = 0; i < count; i++) {
				Rewired.PidVid pidVid = ControllerIgnoreList.s_ignoreDevices[i];
				if (pidVid.productId == productId && pidVid.vendorId == vendorId) {
					return true;
				}
			}
			return false;
		}
		// Same value as ValveVendorId, checked before the except-list.
		if (vendorId == 10462) {
			return false;
		}
		for (int j = 0; j < count; j++) {
			Rewired.PidVid pidVid = ControllerIgnoreList.s_ignoreDevicesExcept[j];
			if (pidVid.productId == productId && pidVid.vendorId == vendorId) {
				return false;
			}
		}
		return true;
	}

	internal static void EnsureInitialized() {
		// Reading the property triggers the one-time Steam check and list load.
		bool isSteamAvailable = ControllerIgnoreList.IsSteamAvailable;
	}

	internal static void LoadIgnoreLists() {
		ControllerIgnoreList.ParseDeviceList(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES"), ControllerIgnoreList.s_ignoreDevices);
		ControllerIgnoreList.ParseDeviceList(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT"), ControllerIgnoreList.s_ignoreDevicesExcept);
	}

	private static void ParseDeviceList(string value, List<Rewired.PidVid> devices) {
		if (ControllerIgnoreList.IsSteamAvailable) {
			// Cleared first so a reload replaces entries rather than appending duplicates.
			devices.Clear();
			if (!string.IsNullOrEmpty(value)) {
				string[] array = value.Split(',');
				if (array.Length != 0) {
					for (int i = 0; i < array.Length; i++) {
						string str = array[i];
						// Case-sensitive, so "0X" prefixes lose only the X in the next step. For
						// example, "0X045E/0X028E" becomes "0045E0028E", whose ten characters fail
						// the length check.
						str = Regex.Replace(str, "0x", "");
						str = Regex.Replace(str, "[^a-fA-F0-9]", "");
						// Each comma-separated entry must leave exactly eight hex digits. For
						// example, "0x045e/0x028e" becomes "045e028e", and shorter or longer
						// entries are skipped.
						if (!string.IsNullOrEmpty(str) && str.Length == 8) {
							Rewired.PidVid pidVid;
							try {
								// The last four digits become the first constructor argument and
								// the first four the second. In the example, "028e" and "045e" are
								// parsed as hex.
								pidVid = new Rewired.PidVid(ushort.Parse(str.Substring(4, 4), NumberStyles.HexNumber), ushort.Parse(str.Substring(0, 4), NumberStyles.HexNumber));
							}
							catch (Exception) {
								continue;
							}
							devices.Add(pidVid);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Calls are compiled out unless DEBUG_THIS is defined.
	/// </summary>
	[Conditional("DEBUG_THIS")]
	private static void DebugLog(object message) {
		Logger.Log(message, true);
	}
}

/// <summary>
/// Typed wrappers over a native pointer, letting handles be told apart by class while sharing
/// IntPtrWrapper's validity check.
/// </summary>
internal abstract class DeviceHandleBase : Rewired.Utils.Classes.Data.IntPtrWrapper {
	public DeviceHandleBase(nint handle) : base(handle) {
	}
}

internal class DeviceHandle : DeviceHandleBase {
	public DeviceHandle(nint handle) : base(handle) {
	}
}

internal class NativeDeviceHandle : DeviceHandle {
	public NativeDeviceHandle(nint handle) : base(handle) {
	}
}

internal class DeviceRefWrapper : Rewired.Utils.Classes.Data.IntPtrWrapper {
	public DeviceRefWrapper(nint handle) : base(handle) {
	}
}

internal abstract class SdlControllerBase : ISdlController, IDisposable {
	public readonly DeviceHandleBase Handle;

	public readonly Rewired.InputSources.SDL.SDLDeviceType DeviceType;

	public readonly int DeviceIndex;

	private SdlDeviceInfo _deviceInfo;

	private bool _started;

	private SdlControllerBase.HapticCapabilities _capabilities;

	private DeviceRefWrapper _deviceRef;

	private int _hapticCount;

	private float[] _levels;

	private bool _disposed;

	public abstract Rewired.InputSource InputSource {
		get;
	}

	protected DeviceRefWrapper DeviceRef {
		get {
			return this._deviceRef;
		}
	}

	protected SdlControllerBase.HapticCapabilities Capabilities {
		get {
			return this._capabilities;
		}
	}

	protected int HapticCount {
		get {
			return this._hapticCount;
		}
	}

	protected float[] Levels {
		get {
			return this._levels;
		}
	}

	protected IDeviceHaptics DeviceInfo {
		get {
			return this._deviceInfo;
		}
	}

	protected SdlControllerBase(DeviceHandleBase handle, SdlDeviceInfo deviceInfo, Rewired.InputSources.SDL.SDLDeviceType deviceType) {
		this.Handle = handle;
		this.DeviceType = deviceType;
		this._deviceInfo = deviceInfo;
		// Attach is invoked before DeviceIndex is copied, so a subclass override can prepare the
		// info first.
		this._deviceInfo.Attach();
		this.DeviceIndex = deviceInfo.DeviceIndex;
	}

	public abstract void Update(Rewired.UpdateLoopType updateLoop);

	public abstract void SetUpdateLoop(Rewired.UpdateLoopType updateLoop);

	public abstract void Initialize();

	public abstract void SetRepeat(int motorIndex, float level, bool repeat);

	protected abstract void OnStart();

	protected abstract void OnStop();

	public abstract bool IsReady();

	protected bool isAvailable {
		get {
			return this.IsHandleValid();
		}
	}

	public bool IsHandleValid() {
		if (this.Handle == null) {
			return false;
		}
		return this.Handle.IsValid;
	}

	public virtual void Start() {
		// If OnStart throws, _started stays false.
		this.OnStart();
		this._started = true;
	}

	protected void Initialize(DeviceRefWrapper deviceRef, SdlControllerBase.HapticCapabilities capabilities, int hapticCount) {
		// Reset runs first, so a second Initialize fully replaces the earlier device reference,
		// capabilities and count.
		this.Reset();
		this._deviceRef = deviceRef;
		this._hapticCount = hapticCount;
		this._capabilities = capabilities;
		this._levels = new float[this._hapticCount];
	}

	protected void InitializeWithoutDevice(SdlControllerBase.HapticCapabilities capabilities, int hapticCount) {
		this.Initialize(null, capabilities, hapticCount);
	}

	public virtual void Pause() {
		// Also keeps Array.Clear off a null array before Initialize, since a fresh instance has
		// None capabilities and no levels.
		if (this._capabilities == SdlControllerBase.HapticCapabilities.None) {
			return;
		}
		Array.Clear(this._levels, 0, this._levels.Length);
	}

	public virtual void Resume() {
		this.Reset();
		this.OnStop();
	}

	protected void SetLevel(int index, float level) {
		// After Reset, _hapticCount is 0, so every index is ignored even though the old array
		// remains.
		if (index < 0 || index >= this._hapticCount) {
			return;
		}
		// Clamped to [0,1]; for example 1.5 is stored as 1 and -0.2 as 0.
		this._levels[index] = Rewired.Utils.MathTools.Clamp01(level);
	}

	protected virtual void Reset() {
		// _levels is left as is; only the count guarding it is zeroed.
		this._deviceRef = null;
		this._capabilities = SdlControllerBase.HapticCapabilities.None;
		this._hapticCount = 0;
	}

	public int GetDeviceIndex() {
		return this.DeviceIndex;
	}

	public DeviceHandle DeviceHandle {
		get {
			// Null when Handle is a DeviceHandleBase subclass outside the DeviceHandle branch.
			return this.Handle as DeviceHandle;
		}
	}

	public string GetDeviceName() {
		return this._deviceInfo.ProductName;
	}

	public string GetDevicePath() {
		return this._deviceInfo.DevicePath;
	}

	public int GetVendorId() {
		return this._deviceInfo.DevicePidVid.vendorId;
	}

	public int GetProductId() {
		return this._deviceInfo.DevicePidVid.productId;
	}

	public Rewired.PidVid GetPidVid() {
		return this._deviceInfo.DevicePidVid;
	}

	public virtual Rewired.InputSources.SDL.SDLDeviceType GetDeviceType() {
		return this.DeviceType;
	}

	public bool IsVirtual() {
		return false;
	}

	public Rewired.Controller.Extension GetExtension() {
		return null;
	}

	public bool HasHaptics() {
		return this._hapticCount > 0;
	}

	public int GetHapticCount() {
		return this._hapticCount;
	}

	public void Activate() {
	}

	public void Deactivate() {
	}

	public void Dispose() {
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	~SdlControllerBase() {
		this.Dispose(false);
	}

	/// <summary>
	/// Only marks the instance disposed; subclasses override to release their own resources.
	/// </summary>
	protected virtual void Dispose(bool disposing) {
		if (!this._disposed) {
			this._disposed = true;
		}
	}

	/// <summary>
	/// Values are distinct bits, so they can be combined, and Pause treats any non-None value as
	/// having haptics.
	/// </summary>
	protected enum HapticCapabilities {
		None = 0,
		Haptic = 1,
		HapticRumble = 2,
		GamepadRumble = 4,
		GamepadRumbleTriggers = 8
	}
}

internal abstract class SdlDeviceInfo : IDeviceHaptics {
	public int DeviceIndex;

	public string ProductName;

	public string DevicePath;

	public Rewired.PidVid DevicePidVid;

	public int InstanceId;

	public string Serial;

	/// <summary>
	/// Explicit implementations expose the public fields through IDeviceHaptics, mapping
	/// DisplayName to ProductName and HardwareName to DevicePath.
	/// </summary>
	int IDeviceHaptics.InstanceId {
		get {
			return this.InstanceId;
		}
	}

	string IDeviceHaptics.DisplayName {
		get {
			return this.ProductName;
		}
	}

	string IDeviceHaptics.HardwareName {
		get {
			return this.DevicePath;
		}
	}

	Rewired.PidVid IDeviceHaptics.VendorProductId {
		get {
			return this.DevicePidVid;
		}
	}

	protected SdlDeviceInfo() {
	}

	/// <summary>
	/// No-op hook called by SdlControllerBase's constructor.
	/// </summary>
	public virtual void Attach() {
	}
}
