/*
 * Write options that can be combined: None is 0, and both flags together make 3.
 */
using System;

[Flags]
internal enum HidWriteFlags
{
    None = 0,
    WriteDirect = 1,
    IgnoreExpectedReportSize = 2,
}
