using System;

/// <summary>
/// Identity of an SDL device: its GUIDs, names, ids and slot.
/// </summary>
internal interface IDeviceIdentifier
{
    bool IsAvailable { get; }
    Guid InstanceGuid { get; }
    /// <summary>
    /// Distinct for identical devices in different slots.
    /// </summary>
    Guid UniqueGuid { get; }
    Guid DeviceGuid { get; }
    string Name { get; }
    string DisplayName { get; }
    int VendorId { get; }
    int ProductId { get; }
    int ProductVersion { get; }
    int SlotIndex { get; }
}
