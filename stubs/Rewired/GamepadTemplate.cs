// Stand-in for the input library's core: the gamepad template over a joystick's standard gamepad elements.
namespace Rewired
{
    /// <summary>A gamepad seen through its standard elements, whatever its make.</summary>
    public interface IGamepadTemplate
    {
        IControllerTemplateThumbStick rightStick { get; }
    }

    public interface IControllerTemplateThumbStick
    {
        IControllerTemplateAxis horizontal { get; }
        IControllerTemplateAxis vertical { get; }
    }

    public interface IControllerTemplateAxis
    {
        /// <summary>The axis value this frame, -1..1 (right and up positive).</summary>
        float value { get; }
    }

    sealed class GamepadTemplate : IGamepadTemplate
    {
        public IControllerTemplateThumbStick rightStick { get; }

        public GamepadTemplate(Joystick joystick)
        {
            rightStick = new Stick(new Axis(joystick, GamepadLayout.RightStickX), new Axis(joystick, GamepadLayout.RightStickY));
        }

        sealed class Stick : IControllerTemplateThumbStick
        {
            public IControllerTemplateAxis horizontal { get; }
            public IControllerTemplateAxis vertical { get; }

            public Stick(IControllerTemplateAxis horizontal, IControllerTemplateAxis vertical)
            {
                this.horizontal = horizontal;
                this.vertical = vertical;
            }
        }

        sealed class Axis : IControllerTemplateAxis
        {
            readonly Joystick _joystick;
            readonly int _index;

            public Axis(Joystick joystick, int index)
            {
                _joystick = joystick;
                _index = index;
            }

            public float value => _joystick.GetAxis(_index);
        }
    }
}
