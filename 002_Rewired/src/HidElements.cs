using System.Collections.Generic;
using Rewired;

/// <summary>
/// A hat switch of an input report. The report gives its position as a value in the logical range (one step
/// per direction, clockwise from up); any value outside that range is the centre.
/// </summary>
internal class HidHat : HidReportItemBase
{
    public readonly int LogicalMin;
    public readonly int LogicalMax;

    /// <summary>
    /// The hat value last read from a report.
    /// </summary>
    public uint previousButtonStates;

    /// <summary>
    /// The hat's heading in hundredths of a degree clockwise from up, or -1 when centred.
    /// </summary>
    public int buttonIndex
    {
        get
        {
            long position = (long)previousButtonStates - LogicalMin;
            long positions = (long)LogicalMax - LogicalMin + 1;
            if (position < 0 || position >= positions) return -1;
            return (int)(position * 36000 / positions);
        }
    }

    public HidHat(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int unitsExponent)
        : base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        ResetRawValue();
    }

    public override void ResetRawValue()
    {
        previousButtonStates = uint.MaxValue;
    }
}

/// <summary>
/// The axes of a device, read as values scaled to -1..1 (0..1 for zero-based axes). A null axis reads 0.
/// </summary>
internal class HidAxisState
{
    private readonly List<HidAxis> _axes = new List<HidAxis>();

    public void AddAxis(HidAxis axis)
    {
        _axes.Add(axis);
    }

    /// <summary>
    /// Sets every axis back to its centre.
    /// </summary>
    public void Update()
    {
        for (int i = 0; i < _axes.Count; i++)
        {
            if (_axes[i] != null) _axes[i].ResetRawValue();
        }
    }

    public float GetAxisValue(int index)
    {
        HidAxis axis = _axes[index];
        if (axis == null) return 0f;
        return (float)axis.Value / axis.RawMax;
    }

    public int GetAxisRawValue(int index)
    {
        HidAxis axis = _axes[index];
        if (axis == null) return 0;
        return (int)axis.RawValue;
    }
}

/// <summary>
/// A field of a device's input report as its report descriptor declares it.
/// </summary>
internal class HidElementInfo
{
    public ushort usagePage;
    public ushort usage;
    /// <summary>
    /// Bit offset of the field in its report, after the report id byte.
    /// </summary>
    public int dataIndex;
    public int bitSize;
    public int logicalMin;
    public int logicalMax;
    public int physicalMin;
    public int physicalMax;
    public uint units;
    public uint unitsExp;
}

/// <summary>
/// An axis of a HID driver and its last raw value.
/// </summary>
internal class HidAxisInfo
{
    public byte reportId;
    public HidElementInfo element;
    public int rawValue;
}

/// <summary>
/// A hat of a HID driver and its last value.
/// </summary>
internal class HidHatInfo
{
    public byte reportId;
    public HidElementInfo element;
    public int buttonState;
}

/// <summary>
/// A button of a HID driver: held now, and pressed at some time since the last report was taken.
/// </summary>
internal class HidButtonInfo
{
    public byte reportId;
    public HidElementInfo element;
    public bool pressed;
    public bool wasPressed;
}

/// <summary>
/// An accelerometer of a HID device.
/// </summary>
internal class HidAccelerometer
{
}

/// <summary>
/// A gyroscope of a HID device; a driver with motion data updates it each loop.
/// </summary>
internal class HidGyroscope
{
    public virtual void Update(UpdateLoopType updateLoop)
    {
    }
}

/// <summary>
/// A touchpad of a HID device.
/// </summary>
internal class HidTouchpad
{
}

internal enum HidInitFlags
{
    Default = 0,
    /// <summary>
    /// The device is not a physical one.
    /// </summary>
    Virtual = 1,
}

/// <summary>
/// What a HID device says of itself: its report descriptor, read from sysfs.
/// </summary>
internal static class HidDeviceInfoSource
{
    /// <summary>
    /// A usage: the device's, or an element's.
    /// </summary>
    public struct HIDInfo
    {
        public ushort usagePage;
        public ushort usage;
    }

    /// <summary>
    /// One short item of a report descriptor: type 0 main, 1 global, 2 local; data as unsigned and sign-extended.
    /// </summary>
    public struct Item
    {
        public int type;
        public int tag;
        public int size;
        public uint data;
        public int signedData;
    }

    /// <summary>
    /// The report descriptor of a hidraw interface ("hidraw0"), or null if it cannot be read.
    /// </summary>
    public static byte[] ReadReportDescriptor(string interfaceName)
    {
        try
        {
            return System.IO.File.ReadAllBytes("/sys/class/hidraw/" + interfaceName + "/device/report_descriptor");
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The short items of a report descriptor, in order; long items are skipped.
    /// </summary>
    public static IEnumerable<Item> ReadItems(byte[] descriptor)
    {
        int i = 0;
        while (i < descriptor.Length)
        {
            byte prefix = descriptor[i];
            if (prefix == 0xFE)
            {
                i += 3 + (i + 1 < descriptor.Length ? descriptor[i + 1] : 0);
                continue;
            }
            Item item = new Item();
            item.size = (prefix & 3) == 3 ? 4 : prefix & 3;
            item.type = (prefix >> 2) & 3;
            item.tag = prefix >> 4;
            for (int k = 0; k < item.size && i + 1 + k < descriptor.Length; k++)
            {
                item.data |= (uint)descriptor[i + 1 + k] << (8 * k);
            }
            item.signedData = item.size == 1 ? (sbyte)item.data : item.size == 2 ? (short)item.data : (int)item.data;
            i += 1 + item.size;
            yield return item;
        }
    }

    /// <summary>
    /// The usage of the descriptor's first collection (Generic Desktop 4 joystick, 5 gamepad...).
    /// </summary>
    public static HIDInfo GetTopUsage(byte[] descriptor)
    {
        HIDInfo info = new HIDInfo();
        foreach (Item item in ReadItems(descriptor))
        {
            if (item.type == 1 && item.tag == 0) info.usagePage = (ushort)item.data;
            else if (item.type == 2 && item.tag == 0) info.usage = (ushort)item.data;
            else if (item.type == 0 && item.tag == 0xA) break;
        }
        return info;
    }
}

/// <summary>
/// Classifies HID elements by usage.
/// </summary>
internal static class ControllerElementIdentifierTools
{
    private const ushort SimulationControlsPage = 0x02;

    /// <summary>
    /// True for an axis that rests at zero and moves one way: the throttle (0xBB), accelerator (0xC4), brake
    /// (0xC5) and clutch (0xC6) of the simulation controls page.
    /// </summary>
    public static bool GetAxisTypeByUsagePageUsage(ushort usagePage, ushort usage)
    {
        if (usagePage != SimulationControlsPage) return false;
        return usage == 0xBB || usage == 0xC4 || usage == 0xC5 || usage == 0xC6;
    }
}
