using System.Collections.Generic;

namespace Lorralor.Assemble.Model.Compatibility
{
    public enum LEDBERT
    {
        Runtime,
        Schema,
        IsOnline
    }

    /// <summary>
    /// Stand-in for the LEDs of the BERT board: the device has none, so on, off and blinking are
    /// only kept.
    /// </summary>
    public static class LEDReder
    {
        private static readonly Dictionary<LEDBERT, bool> states = new Dictionary<LEDBERT, bool>();
        private static readonly HashSet<LEDBERT> blinking = new HashSet<LEDBERT>();

        public static void SetState(LEDBERT led, bool on)
        {
            lock (states)
            {
                blinking.Remove(led);
                states[led] = on;
            }
        }

        public static void StartBlink(LEDBERT led)
        {
            lock (states)
            {
                blinking.Add(led);
            }
        }

        public static bool GetState(LEDBERT led)
        {
            lock (states)
            {
                return states.TryGetValue(led, out bool on) && on;
            }
        }
    }
}
