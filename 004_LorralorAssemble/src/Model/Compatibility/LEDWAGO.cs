using System.Collections.Generic;

namespace Lorralor.Assemble.Model.Compatibility
{
    public enum LEDPFC
    {
        Green
    }

    /// <summary>
    /// Stand-in for the LEDs of the WAGO PFC controller: the device has none, so the state is
    /// only kept.
    /// </summary>
    public static class LEDWAGO
    {
        private static readonly Dictionary<LEDPFC, bool> states = new Dictionary<LEDPFC, bool>();

        public static void SetState(LEDPFC led, bool on)
        {
            lock (states)
            {
                states[led] = on;
            }
        }

        public static bool GetState(LEDPFC led)
        {
            lock (states)
            {
                return states.TryGetValue(led, out bool on) && on;
            }
        }
    }
}
