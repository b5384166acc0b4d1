using System;

namespace Rewired.InputSources.SDL3
{
    /// <summary>
    /// What SDL3InputSource reads of a device, stored where the device's readers look for it.
    /// </summary>
    internal sealed class DeviceInfo : HapticsSourceBase
    {
        public bool IsGamepad;
        public SdlNative.JoystickType JoystickType;

        public string JoystickName { get { return ProductName; } set { ProductName = value; } }
        public string Path { get { return DevicePath; } set { DevicePath = value; } }
        public Guid JoystickGuid { get { return InstanceGuid; } set { InstanceGuid = value; } }
        public ushort FirmwareVersion { get { return (ushort)ProductVersion; } set { ProductVersion = value; } }
        public PidVid PidVid { get { return DevicePidVid; } set { DevicePidVid = value; VendorId = value.vendorId; ProductId = value.productId; } }

        /// <summary>
        /// SDL3 has no device indices: the instance id stands in for one.
        /// </summary>
        public override void Attach()
        {
            DeviceIndex = InstanceId;
            base.Attach();
        }
    }
}
