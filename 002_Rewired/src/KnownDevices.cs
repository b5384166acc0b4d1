/*
 * Holds a fixed table of known devices and answers lookups against it by vendor and product id or
 * by product name. Each query scans the table in array order and stops at the first match. Most
 * lookups accept a match on either the id pair or a non-empty exact name. The axis range lookups
 * match on ids alone and also require the entry to be supported.
 */
using System;

internal static class KnownDevices
{
    /// <summary>
    /// Every table entry uses this dead zone; GetDeadZone returns 0.0f, not this value, when no
    /// entry matches.
    /// </summary>
    private const float kDeadZone = 0.034f;

    private class DeviceEntry
    {
        public readonly ushort VendorId;
        public readonly ushort ProductId;
        public readonly string DeviceName;
        public readonly bool Supported;
        public readonly int MinRange;
        public readonly int MaxRange;
        public readonly int CenterOffset;
        public readonly float DeviceDeadZone;
        public DeviceEntry(ushort vendorId, ushort productId, string name, bool supported, int minRange, int maxRange, int centerOffset, float deadZone)
        {
            this.VendorId = vendorId;
            this.ProductId = productId;
            // A null name is stored as empty, and because Matches and HasName reject null or empty
            // input, an empty DeviceName never matches anything.
            if (string.IsNullOrEmpty(name)) name = String.Empty;
            this.DeviceName = name;
            this.Supported = supported;
            this.MinRange = minRange;
            this.MaxRange = maxRange;
            this.CenterOffset = centerOffset;
            this.DeviceDeadZone = deadZone;
        }
        public bool MatchesId(ushort vendorId, ushort productId)
        {
            return (VendorId == vendorId && ProductId == productId);
        }
        /// <summary>
        /// Either condition is enough, so (0x46d, 0x0000, "Space Explorer") matches the third entry
        /// by name even though its product id differs.
        /// </summary>
        public bool Matches(ushort vendorId, ushort productId, string name)
        {
            if ((VendorId == vendorId && ProductId == productId) ||
                (!string.IsNullOrEmpty(name) && DeviceName == name))
            {
                return true;
            }
            return false;
        }
        public bool HasName(string name)
        {
            return (!string.IsNullOrEmpty(name) && DeviceName == name);
        }
    }

    /// <summary>
    /// Returns false for unknown devices; every entry in the table is supported, so any match
    /// returns true.
    /// </summary>
    public static bool IsEnabled(ushort vendorId, ushort productId, string productName = null)
    {
        DeviceEntry entry = FindEntry(vendorId, productId, productName);
        if (entry == null) return false;
        return entry.Supported;
    }
    public static float GetDeadZone(ushort vendorId, ushort productId, string productName = null)
    {
        DeviceEntry entry = FindEntry(vendorId, productId, productName);
        if (entry == null) return 0.0f;
        return entry.DeviceDeadZone;
    }
    /// <summary>
    /// Passes a null name, so only the id pair can produce a match.
    /// </summary>
    public static bool TryGetAxisRange(ushort vendorId, ushort productId, out int axisXPos, out int axisYPos, out int axisZPos)
    {
        return TryFindAxisRange(vendorId, productId, null, out axisXPos, out axisYPos, out axisZPos);
    }
    /// <summary>
    /// productName is not used here. On a match, axisXPos gets MinRange, axisYPos gets MaxRange and
    /// axisZPos gets CenterOffset, so 0x46d/0xc626 gives -350, 350 and 0. With no match, all three
    /// are 0 and the result is false.
    /// </summary>
    public static bool TryFindAxisRange(ushort vendorId, ushort productId, string productName, out int axisXPos, out int axisYPos, out int axisZPos)
    {
        for (int i = 0; i < byDeviceInfo.Length; i++)
        {
            if (byDeviceInfo[i].MatchesId(vendorId, productId) && byDeviceInfo[i].Supported)
            {
                axisXPos = byDeviceInfo[i].MinRange;
                axisYPos = byDeviceInfo[i].MaxRange;
                axisZPos = byDeviceInfo[i].CenterOffset;
                return true;
            }
        }
        axisXPos = 0;
        axisYPos = 0;
        axisZPos = 0;
        return false;
    }
    public static bool ContainsDevice(ushort vendorId, ushort productId, string productName = null)
    {
        return IsOnList(vendorId, productId, productName);
    }
    private static bool IsOnList(ushort vendorId, ushort productId, string productName = null)
    {
        for (int i = 0; i < byDeviceInfo.Length; i++)
        {
            if (byDeviceInfo[i].Matches(vendorId, productId, productName))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// When the ids point to one entry and the name to another, the entry earlier in the array
    /// wins; the ids of the first entry paired with "Space Explorer" return the first entry.
    /// </summary>
    private static DeviceEntry FindEntry(ushort vendorId, ushort productId, string productName = null)
    {
        for (int i = 0; i < byDeviceInfo.Length; i++)
        {
            if (byDeviceInfo[i].Matches(vendorId, productId, productName))
            {
                return byDeviceInfo[i];
            }
        }
        return null;
    }
    /// <summary>
    /// Array order decides which entry wins when several entries match.
    /// </summary>
    private static DeviceEntry[] byDeviceInfo = new DeviceEntry[]{
        // SpaceNavigator
        new DeviceEntry(0x46d, 0xc626, "SpaceNavigator", true, -350, 350, 0, kDeadZone),
        new DeviceEntry(0x46d, 0xc628, "SpaceNavigator for Notebooks", true, -350, 350, 0, kDeadZone),
        new DeviceEntry(0x46d, 0xc627, "Space Explorer", true, -350, 350, 0, kDeadZone),
    };
}
