// Stand-in for the input library's core: a player, its controllers and maps, and its action values.
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    /// <summary>
    /// A player: the controllers it holds, a map per controller, and each frame the value of every
    /// action, combined over the enabled maps (the value of largest magnitude wins).
    /// </summary>
    public class Player
    {
        /// <summary>A button reads as pressed above this value.</summary>
        const float ButtonThreshold = 0.5f;

        public readonly int id;
        public readonly string name;
        public readonly ControllerHelper controllers;

        Dictionary<int, float> _now = new Dictionary<int, float>();
        Dictionary<int, float> _before = new Dictionary<int, float>();

        internal Player(int id, string name)
        {
            this.id = id;
            this.name = name;
            controllers = new ControllerHelper();
        }

        public float GetAxisRaw(string actionName) => Value(_now, actionName);
        public bool GetButton(string actionName) => Value(_now, actionName) > ButtonThreshold;
        public bool GetButtonDown(string actionName) => GetButton(actionName) && Value(_before, actionName) <= ButtonThreshold;

        static float Value(Dictionary<int, float> values, string actionName)
        {
            InputAction a = ReInput.mapping.GetAction(actionName);
            return a != null && values.TryGetValue(a.id, out float v) ? v : 0f;
        }

        /// <summary>Once per frame, after the joysticks are latched: this frame's action values.</summary>
        internal void Update()
        {
            (_before, _now) = (_now, _before);
            _now.Clear();
            foreach (Joystick j in controllers._joysticks)
                foreach (ControllerMap m in controllers.maps.GetMaps(ControllerType.Joystick, j.id))
                    if (m.enabled)
                        foreach (ActionElementMap a in m.elementMaps)
                            Add(a, a.elementType == ControllerElementType.Button ? (j.GetButton(a.elementIndex) ? 1f : 0f) : j.GetAxis(a.elementIndex));
            if (!controllers.hasKeyboard) return;
            foreach (ControllerMap m in controllers.maps.GetMaps(ControllerType.Keyboard, 0))
                if (m.enabled)
                    foreach (ActionElementMap a in m.elementMaps)
                        Add(a, Input.GetKey((KeyCode)a.elementIndex) ? 1f : 0f);
        }

        void Add(ActionElementMap a, float element)
        {
            float v = a.Value(element);
            if (!_now.TryGetValue(a.actionId, out float old) || System.Math.Abs(v) > System.Math.Abs(old)) _now[a.actionId] = v;
        }

        /// <summary>The controllers a player holds (the keyboard and joysticks) and their maps.</summary>
        public sealed class ControllerHelper
        {
            internal readonly List<Joystick> _joysticks = new List<Joystick>();
            bool _hasKeyboard;

            public readonly MapHelper maps;

            internal ControllerHelper()
            {
                maps = new MapHelper(this);
            }

            /// <summary>Giving the keyboard loads its default maps; taking it away drops them.</summary>
            public bool hasKeyboard
            {
                get => _hasKeyboard;
                set
                {
                    if (_hasKeyboard == value) return;
                    _hasKeyboard = value;
                    if (value) maps.LoadDefaultMaps(ControllerType.Keyboard);
                    else maps._maps.Remove((ControllerType.Keyboard, 0));
                }
            }

            public IList<Joystick> Joysticks => _joysticks.AsReadOnly();
            public int joystickCount => _joysticks.Count;

            public bool ContainsController(Joystick joystick) => _joysticks.Contains(joystick);

            /// <summary>The player takes the joystick (from any other player) with its default maps.</summary>
            public void AddController(Joystick joystick)
            {
                if (_joysticks.Contains(joystick)) return;
                foreach (Player p in ReInput.players.Players) p.controllers.RemoveController(joystick);
                _joysticks.Add(joystick);
                maps._maps[(ControllerType.Joystick, joystick.id)] = maps.Defaults(joystick);
            }

            public void RemoveController(Joystick joystick)
            {
                if (_joysticks.Remove(joystick)) maps._maps.Remove((ControllerType.Joystick, joystick.id));
            }

            /// <summary>The maps of the player's controllers.</summary>
            public sealed class MapHelper
            {
                internal readonly Dictionary<(ControllerType, int), List<ControllerMap>> _maps = new Dictionary<(ControllerType, int), List<ControllerMap>>();
                readonly ControllerHelper _owner;

                internal MapHelper(ControllerHelper owner)
                {
                    _owner = owner;
                }

                /// <summary>The maps of a controller the player holds (the keyboard is controller 0), or null.</summary>
                public IList<ControllerMap> GetMaps(ControllerType type, int controllerId)
                    => _maps.TryGetValue((type, controllerId), out List<ControllerMap> list) ? list : null;

                /// <summary>Every held controller of that type gets fresh copies of the Input Manager's default maps.</summary>
                public void LoadDefaultMaps(ControllerType type)
                {
                    if (type == ControllerType.Keyboard)
                    {
                        if (_owner._hasKeyboard) _maps[(type, 0)] = Copies(ReInput.manager.keyboardMaps);
                        return;
                    }
                    if (type == ControllerType.Joystick)
                        foreach (Joystick j in _owner._joysticks) _maps[(type, j.id)] = Defaults(j);
                }

                /// <summary>Default joystick maps apply to gamepads only: other joysticks start unmapped.</summary>
                internal List<ControllerMap> Defaults(Joystick joystick)
                    => joystick.isGamepad ? Copies(ReInput.manager.joystickMaps) : new List<ControllerMap>();

                static List<ControllerMap> Copies(ControllerMap[] defaults)
                {
                    var list = new List<ControllerMap>();
                    if (defaults != null) foreach (ControllerMap m in defaults) list.Add(m.Clone());
                    return list;
                }
            }
        }
    }
}
