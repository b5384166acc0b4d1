/*
 * Describes a connected controller device and derives stable identifiers for it by joining its
 * IDs, paths, names and serials into strings and hashing them into Guids with SHA-256.
 * ControllerDeviceInfo holds the raw device fields and caches one DeviceIdentity, which builds a
 * driver-scoped key and a hardware key from those fields. HidControllerBase wraps one device info,
 * computes its own pair of Guids, keeps an ordered list of extensions starting with a udev
 * extension, and forwards updates and disposal to an optional HID driver. Disconnect handlers are
 * stored in one delegate field that is updated without locks and invoked once the device is
 * flagged as disconnected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using Rewired;
using static Rewired.Controller;
using Rewired.HID.Drivers;
using Rewired.Platforms.Linux.Udev;
using Rewired.Utils;

internal class ControllerDeviceInfo {
	public sealed class DeviceKeySet {
		public string LookupKeyA;
		public string LookupKeyB;
		public string LookupKeyC;
		public string LookupKeyD;
		public string LookupKeyE;
		public string LookupKeyF;
		public string LookupKeyG;
		public string LookupKeyH;
		public string LookupKeyI;
	}

	public sealed class DeviceIdentity {
		public enum IdentityScope {
			Default,
			Driver,
		}

		private static readonly string[] InvalidAddresses = new string[]{"00:00:00:00:00:00", "ff:ff:ff:ff:ff:ff", "00:00:00:00", "ff:ff:ff:ff"};
		private ControllerDeviceInfo deviceInfo;
		public readonly ControllerDeviceInfo.DeviceIdentity.IdentityScope Scope;
		private Guid driverIdentity;
		private Guid hardwareIdentity;
		private string identityText;

		public Guid DriverIdentity {
			get {
				return driverIdentity;
			}
			private set { driverIdentity = value; }
		}

		public Guid HardwareIdentity {
			get {
				return hardwareIdentity;
			}
			private set { hardwareIdentity = value; }
		}

		public string IdentityText {
			get {
				return identityText;
			}
			private set { identityText = value; }
		}

		public DeviceIdentity(ControllerDeviceInfo info, IdentityScope scope) {
			deviceInfo = info;
			Scope = scope;
			Build();
		}

		/// <summary>
		/// Builds two strings and hashes each: m (decimal product and vendor IDs plus either HID
		/// interface details or device path, description, serial and udev path) becomes
		/// DriverIdentity, and n becomes HardwareIdentity. The HID branch of m is used only in
		/// Driver scope with a HID interface present. In n the IDs are four-digit lowercase hex, so
		/// product 1476 and vendor 1356 give "05c4054c".
		/// </summary>
		private void Build() {
			StringBuilder m = new StringBuilder(new StringBuilder().Append(deviceInfo.DeviceIds.productId).Append('_').Append(deviceInfo.DeviceIds.vendorId).ToString());
			if (Scope == IdentityScope.Driver && deviceInfo.HidInterface.HasValue) {
				HidDeviceInfo o = deviceInfo.HidInterface.Value;
				m.Append('_').Append(o.DevicePath);
				if (!string.IsNullOrEmpty(o.ManufacturerName)) {
					m.Append('_').Append(o.ManufacturerName);
				}
				if (!string.IsNullOrEmpty(o.ProductName)) {
					m.Append('_').Append(o.ProductName);
				}
				m.Append('_').Append(o.IsAvailable ? "BT" : "USB").Append('_').Append(o.InputReportLength);
			} else {
				m.Append('_').Append(deviceInfo.DevicePath);
				if (!string.IsNullOrEmpty(deviceInfo.Description)) {
					m.Append('_').Append(deviceInfo.Description);
				}
				if (!string.IsNullOrEmpty(deviceInfo.Serial)) {
					m.Append('_').Append(deviceInfo.Serial);
				}
				if (!string.IsNullOrEmpty(deviceInfo.UdevSysPath)) {
					m.Append('_').Append(deviceInfo.UdevSysPath);
				}
			}
			StringBuilder n = new StringBuilder();
			string p, q;
			// Picks the identifying value and source tag for n: the HID product name with
			// "hidraw", or the udev sys path with "udev".
			if (deviceInfo.HidInterface.HasValue) {
				p = "hidraw";
				q = deviceInfo.HidInterface.Value.ProductName;
			} else {
				p = "udev";
				q = deviceInfo.UdevSysPath;
			}
			n
				.Append(deviceInfo.DeviceIds.productId.ToString("x4"))
				.Append(deviceInfo.DeviceIds.vendorId.ToString("x4"))
				.Append('_').Append(!string.IsNullOrEmpty(q) ? q : "null");
			// The device path is added only when the chosen value can't tell devices apart, so
			// that two such devices still hash differently.
			if (!IsMeaningfulId(q)) {
				n.Append('_').Append(deviceInfo.DevicePath);
			}
			n.Append('_').Append(!string.IsNullOrEmpty(deviceInfo.Serial) ? deviceInfo.Serial : "null").Append('_').Append(p);
			DriverIdentity = Rewired.Utils.MiscTools.CreateGuidHashSHA256(m.ToString());
			HardwareIdentity = Rewired.Utils.MiscTools.CreateGuidHashSHA256(n.ToString());
			IdentityText = HardwareIdentity.ToString();
		}

		/// <summary>
		/// Returns false for null or empty input, for any listed placeholder address compared
		/// case-insensitively, and for whole numbers 0 or 1. The regex check runs first and returns
		/// true if the colon pattern occurs anywhere in the string. Any other text counts as
		/// meaningful.
		/// </summary>
		private static bool IsMeaningfulId(string id) {
			if (string.IsNullOrEmpty(id)) {
				return false;
			}
			int i;
			for (i = 0; i < InvalidAddresses.Length; i++) {
				if (string.Equals(id, InvalidAddresses[i], System.StringComparison.OrdinalIgnoreCase)) {
					return false;
				}
			}
			if (Regex.IsMatch(id, "[a-fA-F0-9]:[a-fA-F0-9]:[a-fA-F0-9]:[a-fA-F0-9]:[a-fA-F0-9]:[a-fA-F0-9]")) {
				return true;
			}
			ulong number;
			if (ulong.TryParse(id, out number) && number <= 1) {
				return false;
			}
			return true;
		}
	}
	public string DisplayName;
	public readonly ControllerDeviceInfo.DeviceKeySet Keys;
	public readonly IdentityCache Identities;
	public string Description;
	public string Revision;
	public string Location;
	public string DevicePath;
	public string PhysicalPath;
	public string ProductName;
	public bool IsWireless;
	public bool IsVirtual;
	public string Serial;
	public string Hint;
	public string Tag;
	public int VendorId;
	public int ProductId;
	public string UniqueId;
	public string Manufacturer;
	public string UdevSysPath;
	public HidDeviceInfo? HidInterface;
	private DeviceIdentity identity;

	/// <summary>
	/// Built fresh on each read; the casts to ushort keep only the low 16 bits, so 65536 becomes 0.
	/// </summary>
	public PidVid DeviceIds {
		get {
			return new PidVid((ushort)ProductId, (ushort)VendorId);
		}
	}

	/// <summary>
	/// Caches one identity and rebuilds it only when a different scope is asked for. Field changes
	/// made after the build are not reflected while the same scope keeps being requested.
	/// </summary>
	public DeviceIdentity GetIdentity(DeviceIdentity.IdentityScope m) {
		if (identity == null || identity.Scope != m) {
			identity = new DeviceIdentity(this, m);
		}
		return identity;
	}

	public ControllerDeviceInfo() {
		Keys = new DeviceKeySet();
		Identities = new IdentityCache();
	}

	/// <summary>
	/// Compares IDs, manufacturer, virtual flag, device path and HID interface presence, using
	/// ordinal string equality. HID device paths are compared only when both sides have an
	/// interface.
	/// </summary>
	public bool IsEquivalentTo(ControllerDeviceInfo m) {
		if (m == null) {
			return false;
		}
		if (VendorId != m.VendorId) {
			return false;
		}
		if (ProductId != m.ProductId) {
			return false;
		}
		if (Manufacturer != m.Manufacturer) {
			return false;
		}
		if (IsVirtual != m.IsVirtual) {
			return false;
		}
		if (DevicePath != m.DevicePath) {
			return false;
		}
		if (HidInterface.HasValue != m.HidInterface.HasValue) {
			return false;
		}
		if (HidInterface.HasValue && !string.Equals(HidInterface.Value.DevicePath, m.HidInterface.Value.DevicePath)) {
			return false;
		}
		return true;
	}

}

internal abstract class HidControllerBase : IAxisSource, IDisposable {
	protected const int DefaultLimit = 50;

	private readonly ControllerDeviceInfo deviceInfo;

	protected HIDDeviceDriver hidDeviceDriver;
	private readonly List<Extension> extensions;
	private readonly ReadOnlyCollection<Extension> extensionsReadOnly;
	private Guid hardwareGuid;
	private Guid driverGuid;
	protected Extension primaryExtension;
	private bool isDisconnected;
	private Action disconnectedHandlers;
	private bool isDisposed;

	public abstract ControllerSource Handle {
		get;
	}

	public abstract bool IsEnabled {
		get;
	}

	public abstract int SourceCount {
		get;
	}

	public abstract void Start();

	public abstract bool HasPendingInput();

	/// <summary>
	/// ComputeIdentity runs before any subclass can set hidDeviceDriver, so here it always takes
	/// the non-HID branch and both Guids come out equal. The udev extension is always the first
	/// entry in the list.
	/// </summary>
	public HidControllerBase(ControllerDeviceInfo m) {
		if (m == null) {
			throw new ArgumentNullException("deviceInfo");
		}
		deviceInfo = m;
		ComputeIdentity();
		extensions = new List<Extension>();
		extensionsReadOnly = new ReadOnlyCollection<Extension>(extensions);
		extensions.Add(new UdevControllerExtension(this));
	}

	public ControllerDeviceInfo GetDeviceInfo() {
		return deviceInfo;
	}

	public string GetProductName() {
		return deviceInfo.ProductName;
	}

	public string GetManufacturer() {
		return deviceInfo.Manufacturer;
	}

	public string GetUniqueId() {
		return deviceInfo.UniqueId;
	}

	public int GetVendorId() {
		return deviceInfo.VendorId;
	}

	public int GetProductId() {
		return deviceInfo.ProductId;
	}

	public PidVid GetPidVid() {
		return deviceInfo.DeviceIds;
	}

	public Guid GetHardwareGuid() {
		return hardwareGuid;
	}

	public Guid GetDriverGuid() {
		return driverGuid;
	}

	public bool ReadVirtualFlag() {
		return deviceInfo.IsVirtual;
	}

	public HIDDeviceDriver GetHidDeviceDriver() {
		return hidDeviceDriver;
	}

	/// <summary>
	/// The read-only wrapper is a view over the live list, so later inserts show through it.
	/// </summary>
	public IList<Extension> GetExtensions() {
		return extensionsReadOnly;
	}

	public virtual bool IsConnected2() {
		return !isDisconnected;
	}

	public bool IsDisconnected() {
		return isDisconnected;
	}

	/// <summary>
	/// Lock-free update: combines the handler with the current delegate and publishes the result
	/// only if the field still holds the value that was read. Otherwise it retries with the newer
	/// value, so concurrent adds are not lost.
	/// </summary>
	public void AddDisconnectedHandler(Action m) {
		Action n = disconnectedHandlers, o;
		do {
			o = n;
			Action p = (Action)Delegate.Combine(o, m);
			n = System.Threading.Interlocked.CompareExchange(ref disconnectedHandlers, p, o);
		} while (n != o);
	}

	/// <summary>
	/// Same compare-and-swap retry as adding; removing a handler that was never added leaves the
	/// delegate unchanged.
	/// </summary>
	public void RemoveDisconnectedHandler(Action m) {
		Action n = disconnectedHandlers, o;
		do {
			o = n;
			Action p = (Action)Delegate.Remove(o, m);
			n = System.Threading.Interlocked.CompareExchange(ref disconnectedHandlers, p, o);
		} while (n != o);
	}

	/// <summary>
	/// Does nothing until a driver has been assigned.
	/// </summary>
	public virtual void ProcessUpdate(UpdateLoopType m) {
		if (hidDeviceDriver != null) {
			hidDeviceDriver.Update(m);
		}
	}

	public abstract void SetRumble(int p0, float p1, bool p2);

	public abstract void Refresh();

	public void Stop() {
	}

	public void Poll() {
	}

	/// <summary>
	/// Returns true right away when a driver exists and both infos have HID interfaces with the
	/// same path. Otherwise it falls back to the field-by-field comparison.
	/// </summary>
	public bool TrySendReport(ControllerDeviceInfo m) {
		if (m == null) {
			return false;
		}
		if (hidDeviceDriver != null && m.HidInterface.HasValue && deviceInfo.HidInterface.HasValue && string.Equals(m.HidInterface.Value.DevicePath, deviceInfo.HidInterface.Value.DevicePath)) {
			return true;
		}
		return deviceInfo.IsEquivalentTo(m);
	}

	/// <summary>
	/// The flag is set before handlers run, so they already see IsDisconnected as true. The
	/// delegate is read into a local once, so a concurrent removal can't null it between the check
	/// and the call.
	/// </summary>
	protected void RaiseDisconnected() {
		isDisconnected = true;
		Action m = disconnectedHandlers;
		if (m != null) {
			m.Invoke();
		}
	}

	/// <summary>
	/// In the HID branch, m and n share the interface details but only m gets the input report
	/// length, so hardwareGuid changes with report length while driverGuid does not. Without a
	/// driver or interface, n is set equal to m and both Guids match.
	/// </summary>
	protected void ComputeIdentity() {
		string m, n;
		PidVid o = deviceInfo.DeviceIds;
		string r = o.productId.ToString();
		const string s = "_";
		o = deviceInfo.DeviceIds;
		n = m = r + s + o.vendorId.ToString();
		if (hidDeviceDriver != null && deviceInfo.HidInterface.HasValue) {
			HidDeviceInfo p = deviceInfo.HidInterface.Value;
			string q = "";
			q = q + "_" + p.DevicePath;
			if (!string.IsNullOrEmpty(p.ManufacturerName)) {
				q = q + "_" + p.ManufacturerName;
			}
			if (!string.IsNullOrEmpty(p.ProductName)) {
				q = q + "_" + p.ProductName;
			}
			q = q + "_" + (p.IsAvailable ? "BT" : "USB");
			n = n + q;
			m = m + q;
			m = m + "_" + p.InputReportLength;
		} else {
			m = m + "_" + deviceInfo.DevicePath;
			if (!string.IsNullOrEmpty(deviceInfo.Description)) {
				m = m + "_" + deviceInfo.Description;
			}
			if (!string.IsNullOrEmpty(deviceInfo.Serial)) {
				m = m + "_" + deviceInfo.Serial;
			}
			if (!string.IsNullOrEmpty(deviceInfo.UdevSysPath)) {
				m = m + "_" + deviceInfo.UdevSysPath;
			}
			n = m;
		}
		hardwareGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA256(m);
		driverGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA256(n);
	}

	/// <summary>
	/// Null and already-present extensions are ignored. A negative index is treated as 0, and an
	/// index at or past the end appends, so with two entries index 5 places it at position 2.
	/// </summary>
	protected void InsertExtension(int index, Extension extension) {
		if (extension == null) {
			return;
		}
		if (extensions.Contains(extension)) {
			return;
		}
		if (index < 0) {
			index = 0;
		} else if (index >= extensions.Count) {
			extensions.Add(extension);
			return;
		}
		extensions.Insert(index, extension);
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Passes false so the driver is not touched from the finalizer thread.
	/// </summary>
	~HidControllerBase() {
		Dispose(false);
	}

	/// <summary>
	/// The isDisposed flag makes repeated calls no-ops. The driver is disposed only on the explicit
	/// path.
	/// </summary>
	protected virtual void Dispose(bool disposing) {
		if (isDisposed) {
			return;
		}
		if (disposing && hidDeviceDriver != null) {
			((IDisposable)hidDeviceDriver).Dispose();
		}
		isDisposed = true;
	}
}
