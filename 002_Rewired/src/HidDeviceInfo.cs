/*
 * Plain data record for one HID device: its path, identifiers, names, usage and report sizes. As a
 * struct, assignment copies every field.
 */
using System.Runtime.CompilerServices;

internal struct HidDeviceInfo
{
    public string DevicePath;
    public string ManufacturerName;
    public ushort VendorId;
    public ushort ProductId;
    public string ProductName;
    public ushort VersionNumber;
    public string SerialNumber;
    public string InterfaceName;
    public ushort UsagePage;
    public ushort Usage;
    public bool IsAvailable;
    public int InputReportLength;
    public uint MaxInputLength;
    public uint MaxOutputLength;
    public uint MaxFeatureLength;
}
