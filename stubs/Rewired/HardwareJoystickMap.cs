// Stand-in for the input library's core: hardware joystick maps, which turn a device's elements into the controller's elements.
namespace Rewired.Data.Mapping
{
    public enum HardwareElementSourceTypeWithHat
    {
        Button = 0,
        Axis = 1,
        Hat = 2,
    }

    /// <summary>Which component of a hat an axis reads.</summary>
    public enum AxisDirection
    {
        Vertical = 0,
        Horizontal = 1,
    }

    /// <summary>Hat headings, clockwise from up (heading n = n * 45 degrees).</summary>
    public enum HatDirection
    {
        Up, UpRight, Right, DownRight, Down, DownLeft, Left, UpLeft,
    }

    /// <summary>EightWay: a direction needs its exact heading; FourWay: a diagonal also counts for its two neighbours.</summary>
    public enum HatType
    {
        FourWay = 0,
        EightWay = 1,
    }

    /// <summary>A controller's hardware map per platform: for each controller element, the device element it reads.</summary>
    public sealed class HardwareJoystickMap
    {
        /// <summary>The map of one platform.</summary>
        public abstract class PlatformMap
        {
            public InputPlatform platform;
        }

        /// <summary>A map whose controller axis i reads Axes_orig[i] and button i reads Buttons_orig[i].</summary>
        public abstract class PlatformElementMap : PlatformMap
        {
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;

            public class Axis
            {
                public HardwareElementSourceTypeWithHat sourceType;
                public int sourceAxis;
                public int sourceButton;
                public Pole buttonAxisContribution;
                public int sourceHat;
                public AxisDirection sourceHatDirection;
                public AxisRange sourceHatRange;
                public bool invert;
            }

            public class Button
            {
                public HardwareElementSourceTypeWithHat sourceType;
                public bool ignoreIfButtonsActive;
                public int[] ignoreIfButtonsActiveButtons;
                public bool requireMultipleButtons;
                public int[] requiredButtons;
                public int sourceButton;
                public int sourceAxis;
                public float axisDeadZone;
                public Pole sourceAxisPole;
                public int sourceHat;
                public HatDirection sourceHatDirection;
                public HatType sourceHatType;
            }
        }

        /// <summary>SDL devices.</summary>
        public class Platform_SDL_Base : PlatformElementMap
        {
            public class MatchingCriteria
            {
                /// <summary>What the SDL layer tells a map lookup about the device.</summary>
                public class SDLDeviceMatchingProperties
                {
                    public int deviceType;
                }
            }
        }

        /// <summary>Linux native devices.</summary>
        public class Platform_Linux_Base : PlatformElementMap
        {
        }

        /// <summary>Devices read by the library's own HID drivers; the elements carry the custom fields.</summary>
        public class Platform_InternalDriver_Base : PlatformMap
        {
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;

            public class Axis : Platform_Custom.Element
            {
                public int sourceHat;
                public AxisDirection sourceHatDirection;
                public AxisRange sourceHatRange;
            }

            public class Button : Platform_Custom.Element
            {
                public int sourceHat;
                public HatDirection sourceHatDirection;
                public HatType sourceHatType;
            }
        }

        /// <summary>User-made maps; sourceType is 0 button, 1 axis, 2 hat.</summary>
        public class Platform_Custom
        {
            public class Element
            {
                public int sourceType;
                public int sourceAxis;
                public int sourceButton;
                public float axisDeadZone;
            }

            public class Axis : Platform_InternalDriver_Base.Axis
            {
                public Pole buttonAxisContribution;
                public bool invert;
            }

            public class Button : Platform_InternalDriver_Base.Button
            {
                public Pole sourceAxisPole;
            }
        }
    }
}
