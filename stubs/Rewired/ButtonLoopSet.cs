// Stand-in for the input library's core: a device's button values, one set per engine loop.
using System;
using Rewired.Config;

namespace Rewired
{
    /// <summary>
    /// Button values kept once per enabled update loop, so a press and release between two updates of a
    /// loop is still seen in that loop. The device layer selects the loop (SetUpdateLoop) before it reads.
    /// </summary>
    public class ButtonLoopSet
    {
        readonly Set[] _sets;

        /// <summary>The set of the selected loop; null if that loop is not enabled.</summary>
        public Set Current { get; private set; }

        public ButtonLoopSet(UpdateLoopSetting updateLoop, int count)
        {
            _sets = new Set[Enum.GetValues(typeof(UpdateLoopType)).Length];
            for (int i = 0; i < _sets.Length; i++)
                if (((int)updateLoop & (1 << i)) != 0) _sets[i] = new Set(count);
            Current = Array.Find(_sets, s => s != null);
        }

        public void SetUpdateLoop(UpdateLoopType updateLoop) => Current = _sets[(int)updateLoop];

        /// <summary>Every loop's set takes the value.</summary>
        public void SetValue(int index, bool value, double timestamp)
        {
            foreach (Set s in _sets) s?.Write(index, value, value);
        }

        /// <summary>As SetValue; wasPressed: the button went down since the last read, even if it is up now.</summary>
        public void SetValue(int index, bool value, bool wasPressed)
        {
            foreach (Set s in _sets) s?.Write(index, value, wasPressed);
        }

        public class Set
        {
            readonly bool[] _value, _wasTrue;
            /// <summary>Per button: held now, or held at some time since the loop's last ClearWasTrueThisFrame.</summary>
            public readonly bool[] effectiveValue;

            public Set(int count)
            {
                _value = new bool[count];
                _wasTrue = new bool[count];
                effectiveValue = new bool[count];
            }

            internal void Write(int index, bool value, bool wasTrue)
            {
                _value[index] = value;
                _wasTrue[index] |= wasTrue;
                effectiveValue[index] = value || _wasTrue[index];
            }

            /// <summary>After a loop has read the values: from now on only presses after this count.</summary>
            public void ClearWasTrueThisFrame()
            {
                Array.Clear(_wasTrue, 0, _wasTrue.Length);
                Array.Copy(_value, effectiveValue, _value.Length);
            }
        }
    }
}
