namespace Lorralor.Assemble.Model.Compatibility
{
    public enum LEDState
    {
        None,
        Green,
        GreenYellow,
        Yellow,
        YellowRed,
        Red
    }

    /// <summary>
    /// Stand-in for the controller's status LED: the device has none, so the state is only kept.
    /// </summary>
    public static class LED
    {
        public static LEDState State { get; private set; }

        /// <summary>
        /// On while a communication interface runs a polling cycle.
        /// </summary>
        public static bool GreenActive { get; private set; }

        public static void SetState(LEDState state)
        {
            State = state;
        }

        public static void ActivateGreen()
        {
            GreenActive = true;
        }

        public static void DeactivateGreen()
        {
            GreenActive = false;
        }

        public static void CheckWarning()
        {
            SetState(State);
        }
    }
}
