// Stand-in for the input library's core: controller maps, the bindings of actions to controller elements.
using System.Collections.Generic;

namespace Rewired
{
    /// <summary>Which part of an axis a binding reads.</summary>
    public enum AxisRange
    {
        Full = 0,
        Positive = 1,
        Negative = 2,
    }

    /// <summary>One binding: an element of the controller drives an action.</summary>
    public class ActionElementMap
    {
        public int actionId;
        public ControllerElementType elementType;
        public int elementIndex;
        /// <summary>Axis elements only: Full gives -1..1, Positive or Negative gives that half as 0..1.</summary>
        public AxisRange axisRange;
        /// <summary>Flips the sign of the value (a button or half axis then pushes the action negative).</summary>
        public bool invert;

        public ActionElementMap(int actionId, ControllerElementType elementType, int elementIndex,
                                AxisRange axisRange = AxisRange.Full, bool invert = false)
        {
            this.actionId = actionId;
            this.elementType = elementType;
            this.elementIndex = elementIndex;
            this.axisRange = axisRange;
            this.invert = invert;
        }

        /// <summary>This binding's contribution to its action, from an element value (button: 1 or 0).</summary>
        internal float Value(float element)
        {
            float v = elementType == ControllerElementType.Button ? element
                    : axisRange == AxisRange.Positive ? System.Math.Max(0f, element)
                    : axisRange == AxisRange.Negative ? System.Math.Max(0f, -element)
                    : element;
            return invert ? -v : v;
        }
    }

    /// <summary>The bindings of one controller for a player; a disabled map gives nothing.</summary>
    public class ControllerMap
    {
        public ControllerType controllerType;
        public bool enabled = true;
        /// <summary>Keyboard maps: element index = the UnityEngine.KeyCode value, always a button.</summary>
        public readonly List<ActionElementMap> elementMaps = new List<ActionElementMap>();

        public ControllerMap(ControllerType controllerType)
        {
            this.controllerType = controllerType;
        }

        public ControllerMap Clone()
        {
            var m = new ControllerMap(controllerType) { enabled = enabled };
            foreach (ActionElementMap a in elementMaps)
                m.elementMaps.Add(new ActionElementMap(a.actionId, a.elementType, a.elementIndex, a.axisRange, a.invert));
            return m;
        }
    }
}
