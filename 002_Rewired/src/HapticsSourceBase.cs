/*
 * Identity record for one SDL device, exposing its public fields through IDeviceIdentifier; both
 * the InstanceGuid and DeviceGuid views return InstanceGuid. Attach completes the record after the
 * base attach.
 */
using System;
using Rewired.Utils;

internal abstract class HapticsSourceBase : SdlDeviceInfo, IDeviceIdentifier, IDeviceHaptics
{
	// FIELDS

	public bool IsAvailable;
	public Guid InstanceGuid;
	public string Name;
	public string DisplayName2;
	public int VendorId;
	public int ProductId;
	public int ProductVersion;
	public int SlotIndex;
	public Guid UniqueGuid;

	// Device Info

	bool IDeviceIdentifier.IsAvailable { get { return IsAvailable; } }
	Guid IDeviceIdentifier.InstanceGuid { get { return InstanceGuid; } }
	Guid IDeviceIdentifier.UniqueGuid { get { return UniqueGuid; } }
	Guid IDeviceIdentifier.DeviceGuid { get { return InstanceGuid; } }
	string IDeviceIdentifier.Name { get { return Name; } }
	string IDeviceIdentifier.DisplayName { get { return DisplayName2; } }
	int IDeviceIdentifier.VendorId { get { return VendorId; } }
	int IDeviceIdentifier.ProductId { get { return ProductId; } }
	int IDeviceIdentifier.ProductVersion { get { return ProductVersion; } }
	int IDeviceIdentifier.SlotIndex { get { return SlotIndex; } }

	// METHODS

	public override void Attach()
	{
		base.Attach();
		// Hashing the instance GUID together with the device index gives identical devices at
		// different indices different UniqueGuid values; for index 2, the hashed text is the GUID
		// string followed by "_2".
		UniqueGuid = MiscTools.CreateGuidHashSHA256(InstanceGuid.ToString() + "_" + DeviceIndex.ToString());
		if(string.IsNullOrEmpty(DevicePath))
		{
			// A null or empty DevicePath falls back to the product name.
			DevicePath = ProductName;
		}
	}
}
