using System;

/// <summary>
/// An output report to write to a HID device. The default value is an unset report.
/// </summary>
internal struct OutputReport
{
    public bool isSet;
    /// <summary>
    /// The report's bytes, and the size of the block they are in.
    /// </summary>
    public IntPtr outputReportData;
    public int outputReportBufferSize;
    /// <summary>
    /// Number of bytes of the report, report id included.
    /// </summary>
    public int Length;

    public IntPtr Buffer { get { return outputReportData; } }
}
