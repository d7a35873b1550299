/*
 * PLC control vocabulary: a callback taking a PlcOperation, operations numbered from load to
 * unload, three start kinds, and a state word.
 */
namespace MonoServer.Model.PHOENIX.PLCnext
{
    public delegate void FPtr(PlcOperation value);

    public enum PlcOperation
    {
        PlcOperation_None = 0,
        PlcOperation_Load = 1,
        PlcOperation_Setup = 2,
        PlcOperation_StartCold = 3,
        PlcOperation_StartWarm = 4,
        PlcOperation_StartHot = 5,
        PlcOperation_Stop = 6,
        PlcOperation_Reset = 7,
        PlcOperation_Unload = 8,
    }

    public enum TPlcStartKind
    {
        PlcStartKind_Cold = 1,
        PlcStartKind_Warm = 2,
        PlcStartKind_Hot = 3,
    }

    public enum TPlcState
    {
        /// <summary>
        /// 63 covers the low six bits where base states 0 to 4 sit; for example 67 &amp; 63 = 3,
        /// Running, with Warning (64) also set.
        /// </summary>
        PlcState_StateMask = 63,
        PlcState_None = 0,
        PlcState_Ready = 1,
        PlcState_Stop = 2,
        PlcState_Running = 3,
        PlcState_Halt = 4,
        PlcState_DcgNotPossible = 1073741824,
        PlcState_DcgRealTimeViolation = -2147483648,
        PlcState_Warning = 64,
        PlcState_Error = 128,
        PlcState_SuspendedBySwitch = 256,
        PlcState_Changing = 65536,
    }
}
