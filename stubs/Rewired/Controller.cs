// Stand-in for the input library's core: controllers (joysticks) and their element values.
namespace Rewired
{
    public enum ControllerType
    {
        Keyboard = 0,
        Mouse = 1,
        Joystick = 2,
    }

    public enum ControllerElementType
    {
        Axis = 0,
        Button = 1,
    }

    /// <summary>An input device as the players see it.</summary>
    public partial class Controller
    {
        public readonly string name;
        public readonly ControllerType type;
        /// <summary>Unique among the connected controllers of its type.</summary>
        public int id { get; internal set; }

        protected Controller(string name, ControllerType type)
        {
            this.name = name;
            this.type = type;
        }
    }

    /// <summary>
    /// A joystick. The device layer (or a test) writes <see cref="axes"/> and <see cref="buttons"/>;
    /// the Input Manager latches them once per frame, and the Get* methods read the latched values.
    /// </summary>
    public class Joystick : Controller
    {
        /// <summary>Axis values: sticks -1..1 with right and up positive, triggers 0..1.</summary>
        public readonly float[] axes;
        public readonly bool[] buttons;
        /// <summary>The elements follow <see cref="GamepadLayout"/>: the gamepad template and default maps apply.</summary>
        public readonly bool isGamepad;
        /// <summary>Identifies this device across connections, if the device layer knows it (else empty).</summary>
        public System.Guid deviceInstanceGuid;

        readonly float[] _axes;
        readonly bool[] _held, _was;
        GamepadTemplate _template;
        /// <summary>The device layer's record of this joystick, if a device layer connected it.</summary>
        internal Interfaces.IInputManagerJoystickPublic source;

        public Joystick(string name, int axisCount, int buttonCount, bool isGamepad) : base(name, ControllerType.Joystick)
        {
            axes = new float[axisCount];
            buttons = new bool[buttonCount];
            _axes = new float[axisCount];
            _held = new bool[buttonCount];
            _was = new bool[buttonCount];
            this.isGamepad = isGamepad;
        }

        public int axisCount => axes.Length;
        public int buttonCount => buttons.Length;

        public float GetAxis(int index) => _axes[index];
        public bool GetButton(int index) => _held[index];
        public bool GetButtonDown(int index) => _held[index] && !_was[index];

        public bool GetAnyButton()
        {
            for (int i = 0; i < _held.Length; i++) if (_held[i]) return true;
            return false;
        }

        public bool GetAnyButtonDown()
        {
            for (int i = 0; i < _held.Length; i++) if (_held[i] && !_was[i]) return true;
            return false;
        }

        /// <summary>The template of type T this joystick supports, or null (only gamepads have the gamepad template).</summary>
        public T GetTemplate<T>() where T : class
        {
            if (!isGamepad) return null;
            return (_template ??= new GamepadTemplate(this)) as T;
        }

        /// <summary>Sets a vibration motor's level (0..1) on the device, if it has that motor.</summary>
        public void SetVibration(int motorIndex, float motorLevel) => source?.SetVibration(motorLevel, motorIndex);

        /// <summary>This frame's values become the ones the Get* methods read; the old ones give the down edges.</summary>
        internal void Latch()
        {
            System.Array.Copy(_held, _was, _held.Length);
            System.Array.Copy(buttons, _held, buttons.Length);
            System.Array.Copy(axes, _axes, axes.Length);
        }
    }

    /// <summary>Element indices of a joystick with the standard gamepad layout, and their names.</summary>
    public static class GamepadLayout
    {
        public const int LeftStickX = 0, LeftStickY = 1, RightStickX = 2, RightStickY = 3, LeftTrigger = 4, RightTrigger = 5;
        public const int AxisCount = 6;

        public const int A = 0, B = 1, X = 2, Y = 3, Back = 4, Guide = 5, Start = 6, LeftStick = 7, RightStick = 8,
            LeftShoulder = 9, RightShoulder = 10, DPadUp = 11, DPadDown = 12, DPadLeft = 13, DPadRight = 14;
        public const int ButtonCount = 15;

        public static readonly string[] AxisNames = { "LS X", "LS Y", "RS X", "RS Y", "LT", "RT" };
        public static readonly string[] ButtonNames =
        {
            "A", "B", "X", "Y", "BACK", "GUIDE", "START", "LS", "RS", "LB", "RB",
            "DPAD UP", "DPAD DOWN", "DPAD LEFT", "DPAD RIGHT",
        };
    }
}
