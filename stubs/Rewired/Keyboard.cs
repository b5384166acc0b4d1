// Stand-in for the input library's core: the keyboard controller and controller extensions.
namespace Rewired
{
    public partial class Controller
    {
        /// <summary>Device-specific features a device layer attaches to a controller.</summary>
        public abstract class Extension
        {
        }
    }

    /// <summary>The keyboard, read through the engine's input.</summary>
    public sealed class Keyboard : Controller
    {
        internal Keyboard() : base("Keyboard", ControllerType.Keyboard)
        {
        }

        public bool GetKeyDown(KeyboardKeyCode key) => UnityEngine.Input.GetKeyDown((UnityEngine.KeyCode)(int)key);
    }
}
