// Stand-in for the input library's core: the Input Manager component that makes the library ready and runs it.
using UnityEngine;

namespace Rewired
{
    /// <summary>
    /// Holds the actions and the default maps. On Awake it makes <see cref="ReInput"/> ready (a second
    /// manager destroys itself) and survives scene loads; each frame, before the game's scripts, it
    /// turns the joysticks' element values into the players' action values.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public class InputManager_Base : MonoBehaviour
    {
        public InputAction[] actions;
        /// <summary>Default maps of a gamepad (<see cref="GamepadLayout"/> element indices).</summary>
        public ControllerMap[] joystickMaps;
        /// <summary>Default keyboard maps (element index = KeyCode).</summary>
        public ControllerMap[] keyboardMaps;
        /// <summary>The settings (e.g. which Linux device layer to use).</summary>
        public Data.UserData userData = new Data.UserData();

        void Awake()
        {
            if (ReInput.isReady)
            {
                Destroy(gameObject);
                return;
            }
            DontDestroyOnLoad(gameObject);
            ReInput.Initialize(this);
        }

        void Update()
        {
            if (ReInput.manager == this) ReInput.Update();
        }

        void OnDestroy()
        {
            ReInput.ShutDown(this);
        }
    }
}
