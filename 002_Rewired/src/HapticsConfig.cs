class HapticsConfig : HapticsSourceBase, IMotorCountProvider, IDeviceIdentifier, IDeviceHaptics
{
    public int Motors;

    /// <summary>
    /// The explicit DeviceIndex member returns the Motors count.
    /// </summary>
    int IMotorCountProvider.DeviceIndex {
        get {
            return Motors;
        }
    }
}
