namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    /// <summary>
    /// Meldungstexte der seriellen DALI-Schnittstelle (OblerioSrcDaliComPort).
    /// </summary>
    public static class RS232_Constants
    {
        public static class ConnectionErrors
        {
            public const string CouldNotConnect = "Could not connect to serial interface ";
        }
    }

    public static class IComPortMfcConst
    {
        public static class Messages
        {
            public const string NotSerialHandlerComponent = "No serial handler component for the DALI interface";
            public const string ComPortConnectionError = "Connection error at serial DALI interface ";
        }

        public static class CommandErrors
        {
            public const string GetPortValue = "DALI command error in GetPortValue";
            public const string StartDimming = "DALI command error in StartDimming";
            public const string StopDimming = "DALI command error in StopDimming";
            public const string StartBlinking = "DALI command error in StartBlinking";
            public const string StopBlinking = "DALI command error in StopBlinking";
            public const string AddToGroup = "DALI command error in AddToGroup";
            public const string RemoveFromGroup = "DALI command error in RemoveFromGroup";
        }
    }
}
