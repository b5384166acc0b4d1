using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Config;

namespace Rewired.HID.Drivers
{
    /// <summary>
    /// Turns a HID device's input reports into button, axis and hat values. The generic driver takes the report
    /// layout from the device's report descriptor: buttons (usage page 9), the hat switch and the axes of the
    /// generic desktop and simulation controls pages. It has no output (vibration) and no motion sensors.
    /// </summary>
    internal class HIDDeviceDriver : IDisposable
    {
        /// <summary>
        /// The device a driver reads and writes.
        /// </summary>
        public interface IHIDDevice
        {
            HIDProperties properties { get; }
        }

        public sealed class HIDProperties
        {
            public readonly ushort vendorId;
            public readonly ushort productId;
            /// <summary>
            /// The kernel name of the interface ("hidraw0").
            /// </summary>
            public readonly string interfaceName;
            public readonly string serial;
            public readonly ushort usagePage;
            public readonly ushort usage;
            public readonly int maxInputLength;
            public readonly int maxOutputLength;
            public readonly int maxFeatureLength;

            public HIDProperties(ushort vendorId, ushort productId, string interfaceName, string serial, ushort usagePage, ushort usage, int maxInputLength, int maxOutputLength, int maxFeatureLength)
            {
                this.vendorId = vendorId;
                this.productId = productId;
                this.interfaceName = interfaceName;
                this.serial = serial;
                this.usagePage = usagePage;
                this.usage = usage;
                this.maxInputLength = maxInputLength;
                this.maxOutputLength = maxOutputLength;
                this.maxFeatureLength = maxFeatureLength;
            }
        }

        public enum DriverType
        {
            /// <summary>
            /// Any joystick or gamepad, read through its report descriptor.
            /// </summary>
            Generic,
        }

        [Flags]
        public enum ErrorFlags
        {
            None = 0,
            /// <summary>
            /// The device finishes initializing later (InitArgs.initializedCallback); not an error.
            /// </summary>
            AsyncInitialization = 1,
        }

        public sealed class InitArgs
        {
            public readonly UpdateLoopSetting updateLoop;
            public readonly HidInitFlags flags;
            /// <summary>
            /// The range drivers that scale their axes scale to, the value of a centred hat and the heading
            /// step of a hat, in hundredths of a degree.
            /// </summary>
            public readonly int axisMax;
            public readonly int axisMin;
            public readonly int hatCentre;
            public readonly int hatStep;
            public readonly IHIDDevice device;
            public readonly Action initializedCallback;

            public InitArgs(UpdateLoopSetting updateLoop, HidInitFlags flags, int axisMax, int axisMin, int hatCentre, int hatStep, IHIDDevice device, Action initializedCallback)
            {
                this.updateLoop = updateLoop;
                this.flags = flags;
                this.axisMax = axisMax;
                this.axisMin = axisMin;
                this.hatCentre = hatCentre;
                this.hatStep = hatStep;
                this.device = device;
                this.initializedCallback = initializedCallback;
            }
        }

        private const ushort GenericDesktopPage = 0x01;
        private const ushort SimulationControlsPage = 0x02;
        private const ushort ButtonPage = 0x09;
        private const ushort HatSwitch = 0x39;
        private const ushort FirstAxis = 0x30;  // X
        private const ushort LastAxis = 0x38;   // Wheel

        public HidAxisInfo[] axes;
        public HidHatInfo[] hats;
        public HidButtonInfo[] buttons;
        public HidAccelerometer[] accelerometers = new HidAccelerometer[0];
        public HidGyroscope[] gyroscopes = new HidGyroscope[0];
        public HidTouchpad[] touchpads = new HidTouchpad[0];
        private bool _usesReportIds;

        public event Action<ErrorFlags> ErrorEvent;

        public int VibrationMotorCount { get { return 0; } }
        public int ButtonCount { get { return buttons.Length; } }
        public int AxisCount { get { return axes.Length; } }
        public int HatCount { get { return hats.Length; } }
        public int AccelerometerCount { get { return accelerometers.Length; } }
        public int GyroscopeCount { get { return gyroscopes.Length; } }
        public int TouchpadCount { get { return touchpads.Length; } }

        /// <summary>
        /// The driver of that type for the device, or null if the device is not supported (no readable report
        /// descriptor, or no button, axis or hat in it).
        /// </summary>
        public static HIDDeviceDriver GetDriver(DriverType type, InitArgs args)
        {
            if (type != DriverType.Generic) return null;
            byte[] descriptor = HidDeviceInfoSource.ReadReportDescriptor(args.device.properties.interfaceName);
            if (descriptor == null) return null;
            HIDDeviceDriver driver = new HIDDeviceDriver(descriptor);
            if (driver.ButtonCount == 0 && driver.AxisCount == 0 && driver.HatCount == 0) return null;
            return driver;
        }

        /// <summary>
        /// Every error but the asynchronous-initialization notice loses the device.
        /// </summary>
        public static bool IsCriticalError(ErrorFlags flags)
        {
            return (flags & ~ErrorFlags.AsyncInitialization) != 0;
        }

        private HIDDeviceDriver(byte[] descriptor)
        {
            List<HidAxisInfo> axisList = new List<HidAxisInfo>();
            List<HidHatInfo> hatList = new List<HidHatInfo>();
            List<HidButtonInfo> buttonList = new List<HidButtonInfo>();
            Dictionary<byte, int> reportBits = new Dictionary<byte, int>();
            HidElementInfo state = new HidElementInfo();
            List<uint> usages = new List<uint>();
            uint usageMin = 0, usageMax = 0;
            int reportSize = 0, reportCount = 0;
            byte reportId = 0;
            foreach (HidDeviceInfoSource.Item item in HidDeviceInfoSource.ReadItems(descriptor))
            {
                if (item.type == 1)
                {
                    // Global items. A maximum is unsigned when its minimum is not negative.
                    switch (item.tag)
                    {
                        case 0: state.usagePage = (ushort)item.data; break;
                        case 1: state.logicalMin = item.signedData; break;
                        case 2: state.logicalMax = state.logicalMin >= 0 ? (int)item.data : item.signedData; break;
                        case 3: state.physicalMin = item.signedData; break;
                        case 4: state.physicalMax = state.physicalMin >= 0 ? (int)item.data : item.signedData; break;
                        case 5: state.unitsExp = item.data; break;
                        case 6: state.units = item.data; break;
                        case 7: reportSize = (int)item.data; break;
                        case 8: reportId = (byte)item.data; _usesReportIds = true; break;
                        case 9: reportCount = (int)item.data; break;
                    }
                }
                else if (item.type == 2)
                {
                    // Local items: a usage without a page takes the current one.
                    uint usage = item.size == 4 ? item.data : ((uint)state.usagePage << 16) | item.data;
                    if (item.tag == 0) usages.Add(usage);
                    else if (item.tag == 1) usageMin = usage;
                    else if (item.tag == 2) usageMax = usage;
                }
                else if (item.type == 0)
                {
                    int bit;
                    reportBits.TryGetValue(reportId, out bit);
                    // Input items: only variable, non-constant fields are elements.
                    if (item.tag == 8 && (item.data & 3) == 2)
                    {
                        for (int i = 0; i < reportCount; i++)
                        {
                            uint usage = usages.Count > 0 ? usages[Math.Min(i, usages.Count - 1)] : (uint)Math.Min(usageMin + i, usageMax);
                            HidElementInfo element = new HidElementInfo()
                            {
                                usagePage = (ushort)(usage >> 16), usage = (ushort)usage, dataIndex = bit + i * reportSize, bitSize = reportSize,
                                logicalMin = state.logicalMin, logicalMax = state.logicalMax, physicalMin = state.physicalMin, physicalMax = state.physicalMax,
                                units = state.units, unitsExp = state.unitsExp
                            };
                            if (element.usagePage == ButtonPage)
                            {
                                buttonList.Add(new HidButtonInfo() { reportId = reportId, element = element });
                            }
                            else if (element.usagePage == GenericDesktopPage && element.usage == HatSwitch)
                            {
                                hatList.Add(new HidHatInfo() { reportId = reportId, element = element, buttonState = -1 });
                            }
                            else if ((element.usagePage == GenericDesktopPage && element.usage >= FirstAxis && element.usage <= LastAxis) || element.usagePage == SimulationControlsPage)
                            {
                                axisList.Add(new HidAxisInfo() { reportId = reportId, element = element });
                            }
                        }
                    }
                    if (item.tag == 8) reportBits[reportId] = bit + reportSize * reportCount;
                    usages.Clear();
                    usageMin = usageMax = 0;
                }
            }
            axes = axisList.ToArray();
            hats = hatList.ToArray();
            buttons = buttonList.ToArray();
        }

        /// <summary>
        /// The generic driver adds no controller features.
        /// </summary>
        public virtual Controller.Extension CreateControllerExtension()
        {
            return null;
        }

        /// <summary>
        /// A new loop starts: presses seen so far have been taken.
        /// </summary>
        public void Update(UpdateLoopType updateLoop)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].wasPressed = buttons[i].pressed;
            }
        }

        /// <summary>
        /// Reads the elements of the report (the report id in the first byte when the device has report ids).
        /// Returns false if no element is in this report.
        /// </summary>
        public bool ParseInputReport(IntPtr data, int length, double timestamp)
        {
            byte reportId = 0;
            int start = 0;
            if (_usesReportIds)
            {
                reportId = Marshal.ReadByte(data);
                start = 1;
            }
            bool read = false;
            for (int i = 0; i < axes.Length; i++)
            {
                if (axes[i].reportId != reportId) continue;
                axes[i].rawValue = (int)ReadBits(data, length, start, axes[i].element);
                read = true;
            }
            for (int i = 0; i < hats.Length; i++)
            {
                if (hats[i].reportId != reportId) continue;
                hats[i].buttonState = (int)ReadBits(data, length, start, hats[i].element);
                read = true;
            }
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i].reportId != reportId) continue;
                buttons[i].pressed = ReadBits(data, length, start, buttons[i].element) != 0;
                buttons[i].wasPressed |= buttons[i].pressed;
                read = true;
            }
            return read;
        }

        /// <summary>
        /// The element's bits, least significant first; bits past the report's end read 0.
        /// </summary>
        private static uint ReadBits(IntPtr data, int length, int start, HidElementInfo element)
        {
            uint value = 0;
            for (int b = 0; b < element.bitSize && b < 32; b++)
            {
                int bit = element.dataIndex + b;
                int index = start + (bit >> 3);
                if (index >= length) break;
                if ((Marshal.ReadByte(data, index) & (1 << (bit & 7))) != 0) value |= 1u << b;
            }
            return value;
        }

        public void Dispose()
        {
            ErrorEvent = null;
        }
    }
}
