/*
 * Filters input devices against an ordered rule list and reads single bits from native arrays of
 * pointer-sized words. A device is checked by source, vendor id, product id and connection flags;
 * the first matching rule decides, and a device that matches no rule is allowed. The static
 * constructor fixes the word size once, and both the array length calculation and the choice of
 * bit reader depend on it.
 */
using System;
using Rewired;
using Rewired.Utils;

static class DeviceFilters {
	public static readonly int PointerSize;

	private static DeviceRule[] rules;

	static DeviceFilters() {
		DeviceFilters.PointerSize = (SystemInfo.is64Bit ? 8 : 4);
	}

	/// <summary>
	/// Rounds up to whole words: on 64-bit, 70 bits gives 69/64+1 = 2 words and 64 bits gives 1.
	/// </summary>
	public static int GetBitArrayLength(int bitCount) {
		return (bitCount - 1) / (DeviceFilters.PointerSize * 8) + 1;
	}

	/// <summary>
	/// bits must point to at least GetBitArrayLength(n) words covering the index, and bit must be
	/// non-negative, because the index is used as given.
	/// </summary>
	public static bool IsBitSet(int bit, IntPtr bits) {
        if (SystemInfo.is64Bit)
        {
            return DeviceFilters.IsBitSet64(bit, ref bits);
        }
        return DeviceFilters.IsBitSet32(bit, ref bits);
	}

	private unsafe static bool IsBitSet32(int bit, ref IntPtr bits) {
		int* ptr = (int*)((void*)bits);
		// The word index is bit/32 and the position is bit%32, so bit 37 reads word 1, position 5.
		return (1L << bit % 32 & (long)ptr[bit / 32]) != 0L;
	}

	private unsafe static bool IsBitSet64(int bit, ref IntPtr bits) {
		long* ptr = (long*)((void*)bits);
		return (1L << bit % 64 & ptr[bit / 64]) != 0L;
	}

	private static DeviceRule[] Rules {
		get {
			if (DeviceFilters.rules == null) {
				DeviceFilters.rules = new DeviceRule[0];
			}
			return DeviceFilters.rules;
		}
	}

	/// <summary>
	/// An action other than Deny or Allow throws, and with an empty rule list every device is
	/// allowed.
	/// </summary>
	public static bool IsDeviceAllowed(InputSource source, ushort vendorId, ushort productId, ConnectionFlags flags) {
		for (int i = 0; i < DeviceFilters.Rules.Length; i++) {
			if (DeviceFilters.Rules[i].Matches(source, vendorId, productId, flags)) {
				DeviceRule.RuleAction action = DeviceFilters.Rules[i].Action;
				if (action != DeviceRule.RuleAction.Deny) {
					if (action == DeviceRule.RuleAction.Allow) {
						return true;
					}
				} else {
					return false;
				}
				throw new InvalidOperationException();
			}
		}
		return true;
	}

	private struct DeviceRule {
		public enum RuleAction
        {
			Deny,
			Allow
		}

		public enum MatchMode
        {
			MatchAnyProperty,
			MatchAllProperties,
			IgnoreProperties
		}

		public RuleAction Action;

		public InputSource[] Sources;

		public PidVid DeviceId;

		public ConnectionFlags RequiredFlags;

		public MatchMode Mode;

		public DeviceRule(RuleAction action, InputSource[] sources, PidVid deviceId, ConnectionFlags requiredFlags, MatchMode mode) {
			this.Action = action;
			this.Sources = sources;
			this.DeviceId = deviceId;
			this.RequiredFlags = requiredFlags;
			this.Mode = mode;
		}

		public bool Matches(InputSource source, ushort vendorId, ushort productId, ConnectionFlags flags) {
			// A null Sources array matches every source, while vendor and product ids must match
			// exactly.
			if (this.Sources != null && !ArrayTools.Contains(this.Sources, source)) {
				return false;
			}
			if (this.DeviceId.vendorId != vendorId) {
				return false;
			}
			if (this.DeviceId.productId != productId) {
				return false;
			}
			MatchMode mode = this.Mode;
			// With RequiredFlags USB|Bluetooth and flags USB, MatchAnyProperty matches but
			// MatchAllProperties does not; RequiredFlags None never matches under
			// MatchAnyProperty.
			switch (mode) {
			case MatchMode.MatchAnyProperty:
				return (this.RequiredFlags & flags) != ConnectionFlags.None;
			case MatchMode.MatchAllProperties:
				return this.RequiredFlags == flags;
			case MatchMode.IgnoreProperties:
				return true;
			default:
				throw new InvalidOperationException();
			}
		}
	}

	/// <summary>
	/// The values are distinct bits, so they can be OR-ed together.
	/// </summary>
	public enum ConnectionFlags
	{
		None,
		Bluetooth,
		USB,
		UsesCustomDriver = 4
	} 
}
