using Rewired.Data.Mapping;

internal partial class JoystickInputManager2
{
    private partial class JoystickHandle
    {
        /// <summary>
        /// Evaluates every axis of the hardware map into axisValues: axis i of the map gives value i.
        /// </summary>
        private void UpdateAxisValues()
        {
            // hardwareMap.map is read only after this check, so a handle with no axes or no map
            // leaves axisValues as it is.
            if (axisCount <= 0 || hardwareMap == null) return;
            HardwareJoystickMap.Platform_Linux_Base linuxMap = hardwareMap.map as HardwareJoystickMap.Platform_Linux_Base;
            if (linuxMap != null && linuxMap.Axes_orig != null)
            {
                for (int i = 0; i < linuxMap.Axes_orig.Length; i++)
                {
                    SetAxisValue(linuxMap.Axes_orig[i], i);
                }
            }
            // Both platform casts are tried in turn. A map of neither type sets no value, and each
            // loop runs to the length of the map's own array, not to axisCount.
            HardwareJoystickMap.Platform_InternalDriver_Base driverMap = hardwareMap.map as HardwareJoystickMap.Platform_InternalDriver_Base;
            if (driverMap != null && driverMap.Axes_orig != null)
            {
                for (int i = 0; i < driverMap.Axes_orig.Length; i++)
                {
                    SetAxisValue(driverMap.Axes_orig[i], i);
                }
            }
        }

        /// <summary>
        /// Evaluates every button of the hardware map into buttonValues: button i of the map gives value i.
        /// </summary>
        private void UpdateButtonValues()
        {
            if (buttonCount <= 0 || hardwareMap == null) return;
            HardwareJoystickMap.Platform_Linux_Base linuxMap = hardwareMap.map as HardwareJoystickMap.Platform_Linux_Base;
            if (linuxMap != null && linuxMap.Buttons_orig != null)
            {
                for (int i = 0; i < linuxMap.Buttons_orig.Length; i++)
                {
                    SetButtonValue(linuxMap.Buttons_orig[i], i);
                }
            }
            // As with axes, the loop length comes from Buttons_orig, not from buttonCount.
            HardwareJoystickMap.Platform_InternalDriver_Base driverMap = hardwareMap.map as HardwareJoystickMap.Platform_InternalDriver_Base;
            if (driverMap != null && driverMap.Buttons_orig != null)
            {
                for (int i = 0; i < driverMap.Buttons_orig.Length; i++)
                {
                    SetButtonValue(driverMap.Buttons_orig[i], i);
                }
            }
        }
    }
}
