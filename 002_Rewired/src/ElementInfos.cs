/*
 * Describes parsed HID report elements and turns an axis's raw report bits into a scaled integer.
 * HidReportItemBase holds the report id, usage and bit position that each element shares. HidAxis
 * normalizes the descriptor's logical range in its constructor and may set up sign extension. Each
 * read of Value then maps RawValue from that logical range onto the output range. HidRawAxis keeps
 * the same fields but returns RawValue without scaling.
 */
using Rewired.Utils;

/// <summary>
/// Base class for the elements of an input report.
/// </summary>
internal abstract class HidReportItemBase {
    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex;
    public readonly int BitSize;
    public readonly byte ReportId;

    /// <summary>
    /// Returns the element's raw state to a neutral value; HidAxis calls it at the end of its
    /// constructor.
    /// </summary>
    public abstract void ResetRawValue();

    public HidReportItemBase(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        this.ReportId = reportId;
        this.UsagePage = usagePage;
        this.Usage = usage;
        this.DataIndex = dataIndex;
        this.BitSize = bitSize;
    }
}

/// <summary>
/// Defines an axis's raw state and the ranges used to scale it.
/// </summary>
internal class HidAxis : HidReportItemBase {

    public readonly bool IsSigned;
    private int _signThreshold;
    private int _signOffset;
    private bool _extendSign;
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int Center;
    /// <summary>
    /// RawMin and RawMax are the target range for MapRange, not the device's range: -65535..65535
    /// by default, and 0..65535 for zero-based axes.
    /// </summary>
    public readonly int RawMin;
    public readonly int RawMax;
    public readonly int CenterOutput;
    public readonly uint Units;
    public readonly uint PhysicalMax;
    public readonly int UnitsExponent;

    /// <summary>
    /// Raw value from the device as read from the input report.
    /// </summary>
    public uint RawValue;

    /// <summary>
    /// The raw value scaled from the logical range to the output range.
    /// The center point is reported exactly as the center output.
    /// </summary>
    public virtual int Value {
        get {
            int value = (int)RawValue;
            // With BitSize 8 the threshold is 127 and the offset is -256, so a raw 200 becomes -56
            // while a raw 127 stays 127.
            if(IsSigned && _extendSign && value > _signThreshold) {
                // Extend the sign bit of values in the upper half of the bit range
                value += _signOffset;
            }
            // For an unsigned 0..255 axis, Center is 127 and reads as 0. A raw 128 maps to (128 -
            // 0) * 131070 / 255 - 65535 = 257, 0 maps to -65535 and 255 maps to 65535.
            if(value == Center) {
                return CenterOutput;
            }
            return (int)MapRange(value, LogicalMin, LogicalMax, RawMin, RawMax);
        }
    }

    public HidAxis(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int unitsExponent, bool zeroBased)
        : base(reportId, usagePage, usage, dataIndex, bitSize) {
        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.PhysicalMax = unitsExp;
        this.UnitsExponent = unitsExponent;
        IsSigned = logicalMin < 0 || logicalMax < 0;
        // A logical range that is reversed or spans fewer than two steps is replaced by one
        // derived from the bit size; for example, an unsigned 8-bit element gets 0..255 with
        // Center 128.
        if(logicalMin > logicalMax || logicalMax - logicalMin < 2) {
            // Zero minimums with negative maximums are treated as unsigned despite the negative
            // logical maximum.
            if(logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                IsSigned = false;
            }
            if(bitSize > 1 && bitSize < 32) {
                int defaultRange = 1 << bitSize;
                if(IsSigned) {
                    Center = 0;
                    this.LogicalMin = defaultRange * -1;
                    this.LogicalMax = defaultRange - 1;
                } else {
                    Center = defaultRange >> 1;
                    this.LogicalMin = 0;
                    this.LogicalMax = defaultRange - 1;
                }
            } else if(IsSigned) {
                Center = 0;
                this.LogicalMin = short.MinValue;
                this.LogicalMax = short.MaxValue;
            } else {
                Center = short.MaxValue + 1;
                this.LogicalMin = 0;
                this.LogicalMax = ushort.MaxValue;
            }
        } else {
            Center = (this.LogicalMax - this.LogicalMin) / 2;
        }
        CenterOutput = 0;
        RawMin = -ushort.MaxValue;
        RawMax = ushort.MaxValue;
        if(IsSigned) {
            SetupSignExtension();
            // Recomputed from the constructor arguments rather than the normalized fields; for
            // -128..127 this gives 127 + 1 - 128 = 0.
            Center = logicalMax + 1 + logicalMin;
        }
        if(zeroBased) {
            this.LogicalMin = 0;
            Center = 0;
            RawMin = 0;
        }
        // Starting RawValue at Center makes Value read CenterOutput until a report writes a real
        // value.
        ResetRawValue();
    }

    public override void ResetRawValue() {
        RawValue = (uint)Center;
    }

    private static float MapRange(float value, float inMin, float inMax, float outMin, float outMax) {
        float result;
        float inRange = inMax - inMin;
        // A degenerate input range returns outMin instead of dividing by zero.
        if(MathTools.Approximately(inRange, 0f)) {
            result = outMin;
        } else {
            float outRange = outMax - outMin;
            result = (value - inMin) * outRange / inRange + outMin;
        }
        return result;
    }

    private void SetupSignExtension() {
        // Bit sizes outside 1..31 leave _extendSign false, so such signed axes are never
        // sign-extended.
        if(BitSize <= 0 || BitSize >= 32) return;
        int range = 1 << BitSize;
        int half = range >> 1;
        _signThreshold = half - 1;
        _signOffset = range * -1;
        _extendSign = true;
    }
}

/// <summary>
/// An axis that reports its raw value unscaled.
/// </summary>
internal class HidRawAxis : HidAxis {

    public override int Value {
        get {
            return (int)RawValue;
        }
    }

    /// <summary>
    /// With all-zero descriptor values the base constructor takes the 16-bit unsigned fallback, so
    /// RawValue starts at 32768; Value then returns it unscaled.
    /// </summary>
    public HidRawAxis(HidDeviceInfoSource.HIDInfo info)
        : base(0, info.usagePage, info.usage, 0, 0, 0, 0, 0, 0, 0u, 0u, 0, false) {
    }
}
