using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Rewired;
using Rewired.HID.Drivers;
using Rewired.Utils.Classes.Utility;

/// <summary>
/// Finds the joysticks and gamepads among the hidraw devices (sysfs /sys/class/hidraw) and opens each through
/// the generic HID driver. Rescans once a second; a change raises DevicesChangedEvent. Without enhanced device
/// support nothing is opened, since only HID drivers read devices here.
/// </summary>
internal sealed class LinuxDeviceManager : IDisposable
{
    private const string HidrawClassPath = "/sys/class/hidraw";
    private const double ScanInterval = 1.0;
    private const uint MaxReportLength = 4096;
    private const int BusBluetooth = 0x05;
    private const ushort GenericDesktopPage = 0x01;
    private const ushort JoystickUsage = 0x04;
    private const ushort GamepadUsage = 0x05;
    private const ushort MultiAxisControllerUsage = 0x08;

    private readonly Rewired.Data.ConfigVars _config;
    private readonly bool _useEnhancedDeviceSupport;
    private readonly TimerAbs _scanTimer;
    /// <summary>
    /// Every hidraw interface of the last scan, with its opened device (null if it is not one).
    /// </summary>
    private readonly Dictionary<string, IButtonSource> _interfaces = new Dictionary<string, IButtonSource>();
    private uint _nextDeviceId;

    public event Action DevicesChangedEvent;

    public LinuxDeviceManager(Rewired.Data.ConfigVars config, bool useEnhancedDeviceSupport)
    {
        _config = config;
        _useEnhancedDeviceSupport = useEnhancedDeviceSupport;
        _scanTimer = new TimerAbs(ScanInterval);
        Scan();
    }

    public void Update()
    {
        if (!_scanTimer.Update()) return;
        _scanTimer.Start();
        if (Scan() && DevicesChangedEvent != null) DevicesChangedEvent();
    }

    /// <summary>
    /// The opened devices, as a new list.
    /// </summary>
    public List<IButtonSource> GetJoysticks()
    {
        List<IButtonSource> joysticks = new List<IButtonSource>();
        foreach (IButtonSource joystick in _interfaces.Values)
        {
            if (joystick != null) joysticks.Add(joystick);
        }
        return joysticks;
    }

    /// <summary>
    /// Drops the interfaces that are gone and opens the new ones. Returns true if the set of interfaces changed.
    /// </summary>
    private bool Scan()
    {
        HashSet<string> names = new HashSet<string>();
        if (Directory.Exists(HidrawClassPath))
        {
            foreach (string path in Directory.GetFileSystemEntries(HidrawClassPath)) names.Add(Path.GetFileName(path));
        }
        bool changed = false;
        foreach (string name in new List<string>(_interfaces.Keys))
        {
            if (names.Contains(name)) continue;
            if (_interfaces[name] != null) _interfaces[name].Dispose();
            _interfaces.Remove(name);
            changed = true;
        }
        foreach (string name in names)
        {
            if (_interfaces.ContainsKey(name)) continue;
            _interfaces.Add(name, Open(name));
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// The joystick on the interface, or null if it is not a joystick, gamepad or multi-axis controller, is
    /// filtered out, or cannot be opened.
    /// </summary>
    private IButtonSource Open(string interfaceName)
    {
        if (!_useEnhancedDeviceSupport) return null;
        byte[] descriptor = HidDeviceInfoSource.ReadReportDescriptor(interfaceName);
        if (descriptor == null) return null;
        HidDeviceInfoSource.HIDInfo usage = HidDeviceInfoSource.GetTopUsage(descriptor);
        if (usage.usagePage != GenericDesktopPage || (usage.usage != JoystickUsage && usage.usage != GamepadUsage && usage.usage != MultiAxisControllerUsage)) return null;

        // uevent: HID_ID=<bus>:<vendor>:<product> in hex, HID_NAME, HID_UNIQ (serial or address)
        Dictionary<string, string> uevent = new Dictionary<string, string>();
        try
        {
            foreach (string line in File.ReadAllLines(Path.Combine(HidrawClassPath, interfaceName, "device", "uevent")))
            {
                int equals = line.IndexOf('=');
                if (equals > 0) uevent[line.Substring(0, equals)] = line.Substring(equals + 1);
            }
        }
        catch (Exception)
        {
            return null;
        }
        string id, name, uniq;
        uevent.TryGetValue("HID_ID", out id);
        uevent.TryGetValue("HID_NAME", out name);
        uevent.TryGetValue("HID_UNIQ", out uniq);
        string[] ids = id != null ? id.Split(':') : new string[0];
        if (ids.Length != 3) return null;
        int bus = int.Parse(ids[0], NumberStyles.HexNumber);
        ushort vendorId = (ushort)uint.Parse(ids[1], NumberStyles.HexNumber);
        ushort productId = (ushort)uint.Parse(ids[2], NumberStyles.HexNumber);
        DeviceFilters.ConnectionFlags connection = (bus == BusBluetooth ? DeviceFilters.ConnectionFlags.Bluetooth : DeviceFilters.ConnectionFlags.USB) | DeviceFilters.ConnectionFlags.UsesCustomDriver;
        if (!DeviceFilters.IsDeviceAllowed((InputSource)49, vendorId, productId, connection)) return null;

        HidDeviceInfo hid = new HidDeviceInfo();
        hid.DevicePath = "/dev/" + interfaceName;
        hid.InterfaceName = interfaceName;
        hid.ProductName = name;
        hid.VendorId = vendorId;
        hid.ProductId = productId;
        hid.SerialNumber = uniq;
        hid.UsagePage = usage.usagePage;
        hid.Usage = usage.usage;
        hid.IsAvailable = bus == BusBluetooth;
        hid.MaxInputLength = MaxReportLength;

        ControllerDeviceInfo info = new ControllerDeviceInfo();
        info.ProductName = name;
        info.VendorId = vendorId;
        info.ProductId = productId;
        info.Serial = uniq;
        info.IsWireless = bus == BusBluetooth;
        info.DevicePath = hid.DevicePath;
        info.UdevSysPath = Path.Combine(HidrawClassPath, interfaceName);
        info.HidInterface = hid;
        return HidJoystickDevice.Create(info, HIDDeviceDriver.DriverType.Generic, _config.updateLoop, _nextDeviceId++);
    }

    public void Dispose()
    {
        foreach (IButtonSource joystick in _interfaces.Values)
        {
            if (joystick != null) joystick.Dispose();
        }
        _interfaces.Clear();
    }
}
