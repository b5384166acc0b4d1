// Stand-in for the input library's core: the static entry point (ready flag, players, actions, joysticks).
using System;
using System.Collections.Generic;

namespace Rewired
{
    /// <summary>
    /// Entry point of the input library. An <see cref="InputManager_Base"/> makes it ready; a device
    /// layer (or a test) adds and removes joysticks through <see cref="controllers"/>.
    /// </summary>
    public static partial class ReInput
    {
        static InputManager_Base _manager;
        static readonly List<InputAction> _actions = new List<InputAction>();
        static readonly List<Player> _players = new List<Player>();
        static readonly List<Joystick> _joysticks = new List<Joystick>();
        static int _nextJoystickId;

        /// <summary>True between the Input Manager's Awake and its destruction.</summary>
        public static bool isReady => _manager != null;

        /// <summary>Raised once the Input Manager has made the library ready.</summary>
        public static event Action InitializedEvent;

        /// <summary>Raised when a joystick is added, after it has been given to a player if one was free.</summary>
        public static event Action<Joystick> ControllerConnectedEvent;

        public static readonly PlayerHelper players = new PlayerHelper();
        public static readonly MappingHelper mapping = new MappingHelper();
        public static readonly ControllerHelper controllers = new ControllerHelper();

        public sealed class PlayerHelper
        {
            public int playerCount => _players.Count;
            public IList<Player> Players => _players.AsReadOnly();
        }

        public sealed class MappingHelper
        {
            /// <summary>The action with this name, or null.</summary>
            public InputAction GetAction(string name)
            {
                foreach (InputAction a in _actions)
                    if (a.name == name) return a;
                return null;
            }
        }

        public sealed class ControllerHelper
        {
            /// <summary>Every connected joystick, in connection order.</summary>
            public IList<Joystick> Joysticks => _joysticks.AsReadOnly();

            public Keyboard Keyboard { get; } = new Keyboard();

            /// <summary>Connects a joystick: it gets an id and goes to the first player without one.</summary>
            public void AddJoystick(Joystick joystick)
            {
                if (_joysticks.Contains(joystick)) return;
                joystick.id = _nextJoystickId++;
                _joysticks.Add(joystick);
                AssignFreeJoysticks();
                ControllerConnectedEvent?.Invoke(joystick);
            }

            /// <summary>Disconnects a joystick: its player loses it and takes a free one if any.</summary>
            public void RemoveJoystick(Joystick joystick)
            {
                if (!_joysticks.Remove(joystick)) return;
                foreach (Player p in _players) p.controllers.RemoveController(joystick);
                AssignFreeJoysticks();
            }
        }

        /// <summary>
        /// Called by the Input Manager's Awake: takes its actions, makes one player, starts the platform's device
        /// layer (which connects the devices present), raises InitializedEvent.
        /// </summary>
        internal static void Initialize(InputManager_Base manager)
        {
            _manager = manager;
            _actions.Clear();
            if (manager.actions != null) _actions.AddRange(manager.actions);
            _players.Clear();
            _players.Add(new Player(0, "Player0"));
            AssignFreeJoysticks();
            StartDeviceLayer();
            InitializedEvent?.Invoke();
        }

        /// <summary>Called when the Input Manager goes away: the device layer closes, the library is no longer ready and forgets its devices.</summary>
        internal static void ShutDown(InputManager_Base manager)
        {
            if (_manager != manager) return;
            StopDeviceLayer();
            _manager = null;
            _actions.Clear();
            _players.Clear();
            _joysticks.Clear();
        }

        internal static InputManager_Base manager => _manager;

        /// <summary>Once per frame: the device layer's values, then the joysticks' latched values, then each player's action values.</summary>
        internal static void Update()
        {
            UpdateDeviceLayer();
            foreach (Joystick j in _joysticks) j.Latch();
            foreach (Player p in _players) p.Update();
        }

        /// <summary>A joystick no player holds goes to the first player that holds none.</summary>
        static void AssignFreeJoysticks()
        {
            foreach (Joystick j in _joysticks)
            {
                bool held = false;
                foreach (Player p in _players) held |= p.controllers.ContainsController(j);
                if (held) continue;
                foreach (Player p in _players)
                {
                    if (p.controllers.joystickCount > 0) continue;
                    p.controllers.AddController(j);
                    break;
                }
            }
        }
    }
}
