namespace Lorralor.Assemble.Model.Communication.Torvonix
{
    /// <summary>
    /// Trace- und Meldungstexte des TorvonixModbusComPort
    /// </summary>
    internal static class Constants
    {
        public const string CheckConnectionEnd = "TorvonixModbus: check connection end";
        public const string CheckConnectionException = "TorvonixModbus: check connection exception";
        public const string CheckConnectionStart = "TorvonixModbus: check connection start";
        public const string ClearModuleInterruptsStart = "TorvonixModbus: clear module interrupts start";
        public const string FindNewModulesEnd = "TorvonixModbus: find new modules end";
        public const string FindNewModulesStart = "TorvonixModbus: find new modules start";
        public const string FuMFcMaster6_Interrupts_Announced = "TorvonixModbus: interrupts announced";
        public const string FuMfcMaster6GetPortConfigOpen = "TorvonixModbus: get port config open";
        public const string FuMfcMaster6GetPortMode = "TorvonixModbus: get port mode";
        public const string FuMfcMaster6GetPortValue = "TorvonixModbus: get port value";
        public const string FuMfcMaster6GetPortValueException = "TorvonixModbus: get port value exception";
        public const string FuMfcMaster6GetPortValuePort2 = "TorvonixModbus: get port value port2";
        public const string FuMfcMaster6GetPortValuePort6 = "TorvonixModbus: get port value port6";
        public const string FuMfcMaster6InitModul = "TorvonixModbus: init modul";
        public const string FuMfcMaster6InterruptsListenDelay = "TorvonixModbus: interrupts listen delay";
        public const string FuMfcMaster6ModuleNotFound = "Module ";
        public const string FuMfcMaster6ModuleNotFound2 = " not found";
        public const string FuMfcMaster6ModulePort = "Module initialize on ";
        public const string FuMfcMaster6SetPortConfigDValue = " value ";
        public const string FuMfcMaster6SetPortConfigModul = "Module ";
        public const string FuMfcMaster6SetPortConfigRegister = " register ";
        public const string FuMfcMaster6SetPortModeModul = "TorvonixModbus: set port mode modul";
        public const string FuMfcMaster6SetPortValueModul = "TorvonixModbus: set port value modul";
        public const string FuMfcMaster6_Address = " address ";
        public const string FuMfcMaster6_CheckConnectionBaudrateParity = "Check connection: {0} baud, parity {1} (interface {2}00 baud, parity {3})";
        public const string FuMfcMaster6_GetModulType = "TorvonixModbus: get modul type";
        public const string FuMfcMaster6_GetModuleTypeException = "TorvonixModbus: get module type exception";
        public const string FuMfcMaster6_InitModuleCompletePIDBeiStart = "TorvonixModbus: init module complete pidbei start";
        public const string FuMfcMaster6_InitModuleCompletePIDMode = "TorvonixModbus: init module complete pidmode";
        public const string FuMfcMaster6_InterruptsListen = "TorvonixModbus interrupts";
        public const string FuMfcMaster6_InterruptsListenEnd = "TorvonixModbus: interrupts listen end";
        public const string FuMfcMaster6_InterruptsListenStart = "TorvonixModbus: interrupts listen start";
        public const string FuMfcMaster6_Interrupts_Announced_From = "Interrupt announced from module ";
        public const string FuMfcMaster6_ModuleInitialize = "Initialize module ";
        public const string FuMfcMaster6_Module_PWM = "TorvonixModbus: module pwm";
        public const string FuMfcMaster6_Port = "Port ";
        public const string FuMfcMaster6_Register = " register ";
        public const string FuMfcMaster6_RequestBroadcastAnswer = "Broadcast answer: ";
        public const string FuMfcMaster6_Value = " value ";
        public const string FumfcMaster6_ResetModulException = "Exception on reset of module ";
        public const string GetPortConfigException = "TorvonixModbus: get port config exception";
        public const string GetPortConfigModulConfigType = "Module config type ";
        public const string GetPortConfigModulConfigType2 = " not supported";
        public const string KombiPortSwitch = "Kombi port switch ";
        public const string KombiPortSwitch2 = " to ";
        public const string ListenIntterruptException = "Exception while listening for interrupts: ";
        public const string RequestBroadcastException = "TorvonixModbus: request broadcast exception";
        public const string RequestBroadcastSent = "TorvonixModbus: request broadcast sent";
        public const string SetModuleModeBroadcastStart = "TorvonixModbus: set module mode broadcast start";
        public const string SetPortModeModulMissing = "TorvonixModbus: set port mode modul missing";
        public const string TraceMessageEnd = ";";
    }
}
