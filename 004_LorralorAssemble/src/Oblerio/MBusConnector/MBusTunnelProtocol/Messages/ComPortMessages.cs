namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    /// <summary>
    /// Trace and message texts of OblerioModbusComPort.
    /// </summary>
    public static class ComPortMessages
    {
        public const string ClientNotOpen = "Modbus client not open";
        public const string ConVertToModbusValue = "ConvertToModbusValue modul ";
        public const string ConVertToModbusValue2 = " factor ";
        public const string ConVertToModbusValue3 = " in ";
        public const string ConVertToModbusValue4 = " out ";
        public const string ConVertToModbusValue5 = "ConvertModbusValue modul ";
        public const string DebugTCP = "Oblerio modul {0} register {1} function {2} data {3} min {4} max {5} value {6}";
        public const string DebugTCP2 = "Oblerio modul {0} item {1} register {2} function {3}: timeout";
        public const string DebugTCP4 = "Oblerio get port value ";
        public const string DebugTCP5 = "Oblerio set port value ";
        public const string DebugTCP6 = ": no value";
        public const string ErrorAtWriteRegister = "Error at write register ";
        public const string ErrorAtWriteRegister2 = " register ";
        public const string ErrorAtWriteRegisterAdr = " modul address ";
        public const string ExcAtGetPortValue = "Exception at get port value";
        public const string ExcAtSetPortValue = "Exception at set port value";
        public const string SetPortPinInvalidExc = "Exception at set port config";
        public const string StartComPortFailedModbus = "Start of Modbus com port failed";
    }
}
