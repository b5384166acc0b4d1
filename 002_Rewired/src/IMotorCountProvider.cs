/// <summary>
/// Combines IDeviceIdentifier and IDeviceHaptics members with an added DeviceIndex.
/// </summary>
internal interface IMotorCountProvider : IDeviceIdentifier, IDeviceHaptics
{
    int DeviceIndex { get; }
}
