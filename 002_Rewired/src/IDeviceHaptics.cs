/// <summary>
/// Identity of a device: instance id, two names and a vendor/product pair.
/// </summary>
internal interface IDeviceHaptics
{
    int InstanceId { get; }
    string DisplayName { get; }
    string HardwareName { get; }
    Rewired.PidVid VendorProductId { get; }
}
