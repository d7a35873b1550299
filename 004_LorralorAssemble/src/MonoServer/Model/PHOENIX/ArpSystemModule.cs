/*
 * Drives an embedded PLC runtime through the native ArpPlcAnsiC calls: it starts the firmware,
 * loads and cold-starts the PLC application, tracks its state, and exchanges data with PLC
 * variables through ArpPlcIoContext buffers located by name in the global data space. Init must
 * run first, then Start, which waits for Running and only then resolves the diagnostic contexts
 * that Plc_OnAutoUpdated reads. Buffer reads go through CheckRunning, which at most once per 60
 * seconds refreshes the PLC state and repacks the error bits into DiagnoseStatus and
 * DiagnoseMessage. SendAndReceive layers a toggle-and-echo handshake over an output and input
 * context pair to push a message out in 17-byte rows and gather the reply.
 */
using System;
using System.Linq;
using System.Text;
using Lorralor.Assemble.Model.PHOENIX;
using Lorralor.Core.Logging;
using MonoServer.Model.PHOENIX.PLCnext;
using System.Runtime.InteropServices;
using Lorralor.Assemble.Model.Common;

namespace MonoServer.Model.PHOENIX
{
    /// <summary>
    /// ArpSystemModule
    /// </summary>
    public static class ArpSystemModule
    {
        /// <summary>
        /// Trace.
        /// </summary>
        public static bool Trace = false;
        /// <summary>
        /// ArpSystemModule PlcInfo
        /// </summary>
        private static TPlcState plcInfo = TPlcState.PlcState_None;
        /// <summary>
        /// ArpSystemModule PlcInfoOld
        /// </summary>
        private static TPlcState plcInfoOld = TPlcState.PlcState_None;
        /// <summary>
        /// ArpSystemModule lastPlcError
        /// </summary>
        static private string lastPlcError = string.Empty;
        /// <summary>
        /// ArpSystemModule lastPlcErrorOld
        /// </summary>
        static private string lastPlcErrorOld = string.Empty;
        /// <summary>
        /// ArpSystemModule autoTimeout
        /// </summary>
        static private long autoTimeout = TimeSpan.TicksPerSecond * 60;
        /// <summary>
        /// ArpSystemModule autoTimer
        /// </summary>
        static private long autoTimer = 0;
        /// <summary>
        /// DiagnoseStatus.
        /// </summary>
        public static long DiagnoseStatus = 0;
        /// <summary>
        /// DiagnoseMessage.
        /// </summary>
        public static string DiagnoseMessage = string.Empty;
        /// <summary>
        /// ArpSystemModule errorNumberHi
        /// </summary>
        static private Int16 errorNumberHi = 0;
        /// <summary>
        /// ArpSystemModule errorNumberLo
        /// </summary>
        static private Int16 errorNumberLo = 0;
        /// <summary>
        /// ArpSystemModule errorCommPort10
        /// </summary>
        static private bool errorCommPort10 = false;
        /// <summary>
        /// ArpSystemModule errorCommPort11
        /// </summary>
        static private bool errorCommPort11 = false;
        /// <summary>
        /// ArpSystemModule errorCommPort12
        /// </summary>
        static private bool errorCommPort12 = false;
        /// <summary>
        /// ArpSystemModule errorCommPort13
        /// </summary>
        static private bool errorCommPort13 = false;
        /// <summary>
        /// ArpSystemModule ioErrorNumberHi
        /// </summary>
        static private ArpPlcIoContext ioErrorNumberHi = null;
        /// <summary>
        /// ArpSystemModule ioErrorNumberLo
        /// </summary>
        static private ArpPlcIoContext ioErrorNumberLo = null;
        /// <summary>
        /// ArpSystemModule ioErrorCommPort10
        /// </summary>
        static private ArpPlcIoContext ioErrorCommPort10 = null;
        /// <summary>
        /// ArpSystemModule ioErrorCommPort11
        /// </summary>
        static private ArpPlcIoContext ioErrorCommPort11 = null;
        /// <summary>
        /// ArpSystemModule ioErrorCommPort12
        /// </summary>
        static private ArpPlcIoContext ioErrorCommPort12 = null;
        /// <summary>
        /// ArpSystemModule ioErrorCommPort13
        /// </summary>
        static private ArpPlcIoContext ioErrorCommPort13 = null;
        /// <summary>
        /// ArpSystemModule ioMedullaUUID
        /// </summary>
        static private ArpPlcIoContext ioMedullaUUID = null;
        /// <summary>
        /// ArpSystemModule autoRefresh
        /// </summary>
        static private bool autoRefresh = false;
        /// <summary>
        /// StateRefresh.
        /// </summary>
        public static bool StateRefresh { get { return autoRefresh; } set { autoRefresh = value; } }
        /// <summary>
        /// State.
        /// </summary>
        public static string State
        {
            get
            {
                // The text is the enum member name of the last state cached by GetPlcState,
                // Prepare or Start's polling, not a live query of the runtime.
                return plcInfo.ToString();
            }
        }
        /// <summary>
        /// IsStopped.
        /// </summary>
        public static bool IsStopped
        {
            get
            {
                // Reflects the cached plcInfo, which only changes when GetPlcState or Prepare
                // writes it.
                return (plcInfo == TPlcState.PlcState_Stop);
            }
        }
        /// <summary>
        /// IsReady.
        /// </summary>
        public static bool IsReady
        {
            get
            {
                return (plcInfo == TPlcState.PlcState_Ready);
            }
        }
        /// <summary>
        /// IsRunning.
        /// </summary>
        public static bool IsRunning
        {
            get
            {
                // Start's wait loop and CheckRunning both depend on this cached value; Prepare
                // sets it to Changing, so it reads false from the start of a reset until polling
                // sees Running again.
                return (plcInfo == TPlcState.PlcState_Running);
            }
        }
        /// <summary>
        /// UUID.
        /// </summary>
        public static byte[] UUID;
        /// <summary>
        /// Init.
        /// </summary>
        public static int Init()
        {
            // Logged before the native call so the three configured paths are visible even if
            // initialization then fails.
            if (Trace) Log.Debug("ArpPlcBinaryPath:" + XmlModule.ArpBinaryDir + ", ArpPlcApplication:" + XmlModule.ApplicationName + ", ArpFirmwareSettings:" + XmlModule.AcfSettingsPath);
            // Success returns 0 and any failure throws, so the return value carries no error
            // information.
            if (ArpPlcAnsiC.ArpPlcDomain_InitEx(XmlModule.ArpBinaryDir, XmlModule.ApplicationName, XmlModule.AcfSettingsPath))
            {
                if (Trace) Log.Debug("ArpFirmware started");
            }
            else
            {
                // The native error number separates a second concurrent runtime from other start
                // failures; both messages carry the paths.
                if (ArpPlcAnsiC.ArpPlc_GetErrorNumber() == (int)TPlcError.ErrorAlreadyInitialized)
                {
                    throw new ApplicationException("Cannot start ArpFirmware, another instance is already running!!! " +
                        "ArpPlcBinaryPath:" + XmlModule.ArpBinaryDir + ", ArpPlcApplication:" + XmlModule.ApplicationName + ", ArpFirmwareSettings:" + XmlModule.AcfSettingsPath);
                }
                else
                {
                    throw new ApplicationException("Cannot start ArpFirmware. " +
                        "ArpPlcBinaryPath:" + XmlModule.ArpBinaryDir + ", ArpPlcApplication:" + XmlModule.ApplicationName + ", ArpFirmwareSettings:" + XmlModule.AcfSettingsPath);
                }
            }

            return 0;
        }

        /// <summary>
        /// Refreshes plcInfo from the runtime and fetches the last native error; the error text is
        /// logged only when it differs from the previous one, so a repeating error is reported once
        /// until another appears. Start's poll loop, the wait helpers and Plc_OnAutoUpdated all
        /// call this.
        /// </summary>
        public static void GetPlcState()
        {
            plcInfo = ArpPlcAnsiC.ArpPlcDomain_GetPlcState();
            OnStateChanged();
            int lasterrornumber;
            // lastPlcError is overwritten on every call, while lastPlcErrorOld keeps the last
            // distinct text for the comparison below.
            ArpPlcAnsiC.ArpPlc_GetLastError(out lastPlcError, out lasterrornumber);
            if ((lastPlcError != null) && (lastPlcError != lastPlcErrorOld))
            {
                lastPlcErrorOld = lastPlcError;
                if (Trace) Log.Error("Last PLC error: " + lastPlcError.ToString() + " (" + lasterrornumber.ToString());
            }
            if (Trace) Log.Debug("ArpPlcDomain_GetPlcState : " + State);
        }

        /// <summary>
        /// Edge detector: plcInfoOld lags plcInfo, so only a transition is logged. Start resets
        /// plcInfoOld to None, so the first state seen afterwards counts as a change unless it is
        /// None itself.
        /// </summary>
        private static void OnStateChanged()
        {
            if (plcInfo != plcInfoOld)
            {
                plcInfoOld = plcInfo;
                if (Trace) Log.Debug("State changed: " + State);
            }
        }

        /// <summary>
        /// Resets the PLC and blocks until the runtime reports Ready, not Stop. Prepare runs first
        /// so automatic polling stays quiet during the reset. Returns false if the reset call fails
        /// or Ready is not seen within about 20 seconds.
        /// </summary>
        public static bool Stop()
        {
            if (Trace) Log.Debug("ArpPlcDomain_Reset...");
            Prepare();
            bool result = ArpPlcAnsiC.ArpPlcDomain_Reset();

            if (result)
                result = WaitWhileReady();

            return result;
        }

        /// <summary>
        /// Quiets the module before a reset: StateRefresh is cleared so Start's loop stops polling,
        /// autoTimer is pushed 60 seconds ahead so CheckRunning skips Plc_OnAutoUpdated, and
        /// plcInfo is forced to Changing so IsRunning, IsReady and IsStopped all read false until
        /// the next GetPlcState.
        /// </summary>
        private static void Prepare()
        {
            StateRefresh = false;
            autoTimer = DateTime.UtcNow.Ticks + autoTimeout;
            plcInfo = TPlcState.PlcState_Changing;
            OnStateChanged();
        }

        /// <summary>
        /// Polls every 100 ms until the cached state is Stop and gives up with false after 200
        /// sleeps, about 20 seconds. The loop tests the cached state before the first sleep, so a
        /// state already cached as Stop returns at once.
        /// </summary>
        private static bool WaitWhileStopping()
        {
            int i = 0;

            while (!IsStopped)
            {
                if (Trace) Log.Debug("ArpPlcDomain_GetPlcState : " + State + ", Resetting...");
                System.Threading.Thread.Sleep(100);
                i++;
                if (i > 200)
                {
                    if (Trace) Log.Error("ArpPlcDomain_Reset ERROR");
                    return false;
                }
                if (!IsStopped) GetPlcState();
            }

            if (Trace) Log.Debug("Is stopped.");
            return true;
        }

        /// <summary>
        /// Same polling pattern for Ready. Stop and Restart call it right after Prepare has set
        /// Changing, so the loop sleeps at least once before the first fresh GetPlcState. The limit
        /// is 200 × 100 ms, about 20 seconds.
        /// </summary>
        private static bool WaitWhileReady()
        {
            int i = 0;

            while (!IsReady)
            {
                if (Trace) Log.Debug("ArpPlcDomain_GetPlcState : " + State + ", Loading completed...");
                System.Threading.Thread.Sleep(100);
                i++;
                if (i > 200)
                {
                    if (Trace) Log.Error("ArpPlcDomain_Load ERROR");
                    return false;
                }
                if (!IsReady) GetPlcState();
            }

            if (Trace) Log.Debug("Is ready.");
            return true;
        }

        /// <summary>
        /// Brings the application to Running and then resolves the variables used for diagnostics.
        /// loadId picks which 100 ms iteration issues the load; Restart passes 1, so its load runs
        /// on the second pass. The loop gives up after 401 iterations, about 40 seconds, and throws
        /// if the cold start call is rejected.
        /// </summary>
        public static bool Start(int loadId)
        {
            if (Trace) Log.Debug("ArpPlcDomain_Start...");

            // The runtime calls this delegate on state operations; it only reruns change detection
            // on the cached state and does not query the runtime.
            ArpPlcAnsiC.ArpPlcDomain_SetHandler(new FPtr(operation => OnStateChanged()));
            // Clearing the timer and the old-value caches makes the first CheckRunning after start
            // refresh diagnostics at once, and lets the first state, error text and nonzero
            // DiagnoseStatus be logged anew.
            autoTimer = 0;
            DiagnoseStatus = 0;
            lastPlcErrorOld = string.Empty;
            plcInfoOld = TPlcState.PlcState_None;

            bool starting = false;
            int sec = 0;
            while (!IsRunning)
            {
                // The cold start is issued once, the first time the cached state is Stop; the
                // starting flag also blocks any load after that.
                if (!starting && IsStopped)
                {
                    starting = true;
                    if (Trace) Log.Debug("ArpPlcDomain_Start(Cold)...");
                    if (!ArpPlcAnsiC.ArpPlcDomain_Start(TPlcStartKind.PlcStartKind_Cold))
                    {
                        throw new InvalidOperationException("Cannot start PLC application");
                    }
                }

                // The load happens only on the iteration equal to loadId and only before the cold
                // start. A successful load turns on StateRefresh, which lets the loop below poll
                // the runtime. A loadId outside 0..400 never matches, so no load is issued.
                if ((sec == loadId) && (!starting))
                {
                    Log.Debug("ArpPlcDomain_Load(" + sec.ToString());
                    if (ArpPlcAnsiC.ArpPlcDomain_Load()) StateRefresh = true;
                    else
                    {
                        Log.Error("ArpPlcDomain_Load ERROR");
                        return false;
                    }
                }

                System.Threading.Thread.Sleep(100);
                // Until StateRefresh is set, this loop does not refresh the cached state itself.
                if ((!IsRunning) && (StateRefresh))
                {
                    GetPlcState();
                }
                sec++;
                if (sec > 400)
                {
                    if (Trace) Log.Error("ArpPlcDomain_Start ERROR");
                    return false;
                }
            }

            // Contexts are resolved only once the runtime runs; until then ioErrorNumberLo stays
            // null, which Plc_OnAutoUpdated takes as its signal to skip the diagnostic reads.
            if (IsRunning)
            {
                // The native call fills the 32-byte array allocated in GetUniqueHardwareId, and
                // UUID is replaced on each start that reaches Running.
                GetUniqueHardwareId(out UUID);

                // Each word-sized value is a high-byte context whose Low points at the low-byte
                // context, the pairing that ReadWordHiLow and ReadIoBuffer rely on.
                ioMedullaUUID = GetIoContext("<MedullaUUID.hi>", ArpPlcDataTypes.BYTE);
                ioMedullaUUID.Low = GetIoContext("<MedullaUUID.lo>", ArpPlcDataTypes.BYTE);
                ioErrorCommPort10 = GetIoContext("[PPserver]::Main.PortR[0][1]", ArpPlcDataTypes.BOOL);
                ioErrorCommPort11 = GetIoContext("[PPserver]::Main.PortR[1][1]", ArpPlcDataTypes.BOOL);
                ioErrorCommPort13 = GetIoContext("[PPserver]::Main.PortR[2][1]", ArpPlcDataTypes.BOOL);
                ioErrorCommPort12 = GetIoContext("[PPserver]::Main.PortR[3][1]", ArpPlcDataTypes.BOOL);
                ioErrorNumberHi = GetIoContext("[Firmware]::ARP.Device.Firmware.Diagnosis_t.Error_Number.hi", ArpPlcDataTypes.BYTE);
                ioErrorNumberHi.Low = GetIoContext("<Error_Number.hi.Low>", ArpPlcDataTypes.BYTE);
                ioErrorNumberLo = GetIoContext("[Firmware]::ARP.Device.Firmware.Diagnosis_t.Error_Number.lo", ArpPlcDataTypes.BYTE);
                ioErrorNumberLo.Low = GetIoContext("<Error_Number.lo.Low>", ArpPlcDataTypes.BYTE);
            }

            if (Trace) Log.Debug("ArpPlcDomain_Start... OK");
            return true;
        }

        /// <summary>
        /// Maps each native operation to whether polling should be on. Stop, unload and reset leave
        /// StateRefresh untouched. Load, none and setup turn it off, and the three start kinds turn
        /// it on. Other values pass through without change.
        /// </summary>
        private static void Plc_OnStateUpdated(PlcOperation plcOperation)
        {
            switch (plcOperation)
            {
                case PlcOperation.PlcOperation_Stop:
                case PlcOperation.PlcOperation_Unload:
                case PlcOperation.PlcOperation_Reset:
                    return;
            }

            try
            {
                if (Trace) Log.Debug("plcOperation: " + plcOperation.ToString());

                switch (plcOperation)
                {
                    case PlcOperation.PlcOperation_Load: StateRefresh = false; break;
                    case PlcOperation.PlcOperation_None: StateRefresh = false; break;
                    case PlcOperation.PlcOperation_Setup: StateRefresh = false; break;
                    case PlcOperation.PlcOperation_StartCold: StateRefresh = true; break;
                    case PlcOperation.PlcOperation_StartHot: StateRefresh = true; break;
                    case PlcOperation.PlcOperation_StartWarm: StateRefresh = true; break;
                    
                }
            }
            catch (Exception ex)
            {
                if (Trace) Log.Error("Error: ", ex);
            }
        }

        /// <summary>
        /// Allocates the 32-byte buffer that the native call fills and returns the native success
        /// flag.
        /// </summary>
        private static bool GetUniqueHardwareId(out byte[] id)
        {
            if (Trace) Log.Debug("State=" + State.ToString());

            id = new byte[32];
            return ArpPlcAnsiC.ArpPlcDevice_GetUniqueHardwareId(id);
        }

        /// <summary>
        /// Refreshes diagnostics at most once per autoTimeout, 60 seconds counted in UTC ticks.
        /// Until Start has resolved the contexts, it returns after GetPlcState without moving the
        /// timer, so each call polls the state. The timer moves before the reads because they go
        /// through ReadIoBuffer and CheckRunning, which reenter this method; the new deadline makes
        /// those nested calls return at once.
        /// </summary>
        private static void Plc_OnAutoUpdated()
        {
            if (DateTime.UtcNow.Ticks > autoTimer)
            {
                GetPlcState();
                if (ioErrorNumberLo == null)
                    return;
                autoTimer = DateTime.UtcNow.Ticks + autoTimeout;
                errorNumberHi = ReadWordHiLow(ioErrorNumberHi);
                errorNumberLo = ReadWordHiLow(ioErrorNumberLo);
                ReadIoBuffer(ioErrorCommPort10);
                errorCommPort10 = ioErrorCommPort10.IoBit;
                ReadIoBuffer(ioErrorCommPort11);
                errorCommPort11 = ioErrorCommPort11.IoBit;
                ReadIoBuffer(ioErrorCommPort12);
                errorCommPort12 = ioErrorCommPort12.IoBit;
                ReadIoBuffer(ioErrorCommPort13);
                errorCommPort13 = ioErrorCommPort13.IoBit;
                // The port flags form a nibble: COM10 is bit 0, COM11 bit 1, COM12 bit 2 and COM13
                // bit 3.
                byte p = 0;
                if (errorCommPort10) p++;
                if (errorCommPort11) p += 2;
                if (errorCommPort12) p += 4;
                if (errorCommPort13) p += 8;
                // Packs the nibble above the two 16-bit error words. For example, COM10 and COM12
                // set with hi 0x0001 and lo 0x0002 give p = 5 and 0x0000000500010002. Only a
                // change in this value rebuilds the message.
                Int64 nextDiagnoseStatus = ((Int64)p << 32) + ((Int64)errorNumberHi << 16) + ((Int64)errorNumberLo);
                if (DiagnoseStatus != nextDiagnoseStatus)
                {
                    // The message is rebuilt only on a change, so DiagnoseMessage keeps the UTC
                    // time at which the current status first appeared; each word prints as four
                    // hex digits.
                    Int16 arpPlcFirmwareType = ReadWordHiLow(ioMedullaUUID);
                    DiagnoseStatus = nextDiagnoseStatus;
                    StringBuilder message = new StringBuilder("Medulla-UUID: ");
                    message.Append(DateTime.UtcNow.ToString());
                    message.Append(' ');
                    message.Append(arpPlcFirmwareType.ToString("X4"));
                    message.Append(", Error: ");
                    message.Append(errorNumberHi.ToString("X4"));
                    message.Append(",");
                    message.Append(errorNumberLo.ToString("X4"));
                    message.Append(": ");
                    if (errorCommPort10) message.Append("Error_COM10; ");
                    if (errorCommPort11) message.Append("Error_COM11; ");
                    if (errorCommPort12) message.Append("Error_COM12; ");
                    if (errorCommPort13) message.Append("Error_COM13; ");
                    DiagnoseMessage = message.ToString();
                    if (Trace) Log.Debug(DiagnoseMessage);
                }
            }
        }

        /// <summary>
        /// Finds a named variable on the "[Firmware]" port and wraps its buffer pointer and offset
        /// in a context. BOOL variables get an array index and bit offset plus boolMin/boolMax;
        /// other types get a byte offset with count, digits and the com-port flag. Returns null
        /// when the buffer lookup fails. When only the offset lookup fails, a context is still
        /// returned and the failure is logged.
        /// </summary>
        public static ArpPlcIoContext GetIoContext(string nodeIdName, ArpPlcDataTypes dataType, int digits = 0, int dataCount = 1, double boolMin = 0, double boolMax = 1, bool isComPort = false)
        {
            // The lookup uses the node name with a leading colon, so "<Error_Number.hi.Low>"
            // becomes ":<Error_Number.hi.Low>"; the context keeps the name without it.
            string variableName = ":" + nodeIdName;
            ArpPlcIoContext result = null;
            bool success = ArpPlcAnsiC.ArpPlcIo_GetBufferPtrByPortName("[Firmware]", variableName, out nint gdsBuffer);
            bool ok = false;
            if (success)
            {
                if (dataType == ArpPlcDataTypes.BOOL)
                {
                    ok = ArpPlcAnsiC.ArpPlcGds_GetVariableBitOffset(gdsBuffer, variableName, out nint arrayIndex, out nint bitOffset);
                    result = new ArpPlcIoContext(nodeIdName, gdsBuffer, arrayIndex, bitOffset, boolMin, boolMax);
                }
                else
                {
                    ok = ArpPlcAnsiC.ArpPlcGds_GetVariableOffset(gdsBuffer, variableName, out nint offset);
                    result = new ArpPlcIoContext(nodeIdName, gdsBuffer, offset, dataType, dataCount, digits, isComPort);
                }
            }
            // Failed lookups are always logged, successful ones only under Trace.
            if (Trace || !ok)
                LogIoContext("GetIoContext", dataType, variableName, result, success, gdsBuffer, ok);
            return result;
        }

        /// <summary>
        /// Builds one log line. A missing context reports creation failure, and a failed offset
        /// lookup reports the buffer. A success is logged only under Trace and adds the offset
        /// plus, depending on the context, the bit offset, scaling ranges or min/max.
        /// </summary>
        private static void LogIoContext(string logPrefix, ArpPlcDataTypes dataType, string variableName, ArpPlcIoContext context, bool success, nint gdsBuffer, bool ok)
        {
            string logMessage = logPrefix + " Name:" + variableName + " DataType:" + dataType.ToString();
            if (success && context != null)
            {
                logMessage += " DataCount:" + context.DataCount.ToString();
                if (ok)
                {
                    if (Trace)
                    {
                        if (context.DataType == ArpPlcDataTypes.BOOL)
                            Log.Debug(logMessage + " Buffer:" + gdsBuffer.ToString() + " Offset:" + context.Offset.ToString() + " BitOffset:" + context.BitOffset.ToString());
                        else if (context.IsScaling)
                            Log.Debug(logMessage + " Buffer:" + gdsBuffer.ToString() + " Offset:" + context.Offset.ToString() + " ScaleFromMin:" + context.ScaleFromMin.ToString() + " ScaleFromMax:" + context.ScaleFromMax.ToString() + " ScaleToMin:" + context.ScaleToMin.ToString() + " ScaleToMax" + context.ScaleToMax.ToString());
                        else if (context.ScaleFromMin != context.ScaleFromMax)
                            Log.Debug(logMessage + " Buffer:" + gdsBuffer.ToString() + " Offset:" + context.Offset.ToString() + " ScaleMin:" + context.ScaleFromMin.ToString() + " ScaleMax:" + context.ScaleFromMax.ToString());
                        else
                            Log.Debug(logMessage + " Buffer:" + gdsBuffer.ToString() + " Offset:" + context.Offset.ToString());
                    }
                }
                else
                {
                    Log.Debug(logMessage + " GDS access for buffer " + gdsBuffer.ToString() + " failed. -> Offset/BitOffset not correct.");
                }
            }
            else
            {
                Log.Debug(logMessage + " Context creation failed.");
            }
        }

        /// <summary>
        /// Scaling variant of GetIoContext with the same lookup and logging rules; for BOOL,
        /// scaleToMin/scaleToMax become the bool range and the source range is not used.
        /// </summary>
        public static ArpPlcIoContext GetIoContext(string nodeIdName, ArpPlcDataTypes dataType, int dataCount, int digits, double scaleFromMin, double scaleFromMax, double scaleToMin, double scaleToMax)
        {
            string variableName = ":" + nodeIdName;
            ArpPlcIoContext result = null;
            bool ok = false;
            bool success = ArpPlcAnsiC.ArpPlcIo_GetBufferPtrByPortName("[Firmware]", variableName, out nint gdsBuffer);
            if (success)
            {
                if (dataType == ArpPlcDataTypes.BOOL)
                {
                    ok = ArpPlcAnsiC.ArpPlcGds_GetVariableBitOffset(gdsBuffer, variableName, out nint arrayIndex, out nint bitOffset);
                    result = new ArpPlcIoContext(nodeIdName, gdsBuffer, arrayIndex, bitOffset, scaleToMin, scaleToMax);
                }
                else
                {
                    ok = ArpPlcAnsiC.ArpPlcGds_GetVariableOffset(gdsBuffer, variableName, out nint offset);
                    result = new ArpPlcIoContext(nodeIdName, gdsBuffer, offset, dataType, dataCount, digits, scaleFromMin, scaleFromMax, scaleToMin, scaleToMax);
                }
            }
            if (Trace || !ok)
                LogIoContext("GetIoContext", dataType, variableName, result, success, gdsBuffer, ok);
            return result;
        }

        /// <summary>
        /// Read ArpPlcIoContext.
        /// </summary>
        public static bool ReadIoBuffer(ArpPlcIoContext context)
        {
            // The signal name joins the node name and buffer pointer and appears only in failure
            // logs.
            string signalName = context.NodeIdName + ":" + context.GdsBuffer.ToString();
            // CheckRunning may first run the periodic diagnostic refresh, so one read can trigger
            // other buffer reads; nothing is read unless the cached state is Running.
            bool result = CheckRunning();
            if (result)
            {
                // BeginRead yields a pointer to the buffer data, and ReadBytes copies from it
                // before EndRead releases it, so the copy must stay between the two calls.
                result = ArpPlcAnsiC.ArpPlcGds_BeginRead(context.GdsBuffer, out nint pdata);
                if (result)
                {
                    context.ReadBytes(pdata);
                    result = ArpPlcAnsiC.ArpPlcGds_EndRead(context.GdsBuffer);
                    if (!result)
                        Log.Error(string.Format("ReadIoBuffer(" + signalName + ") ArpPlcGds_EndRead FAILED!"));
                }
                else
                    Log.Debug(string.Format("ReadIoBuffer(" + signalName + ") ArpPlcGds_BeginRead FAILED!"));
                // A chained Low context is read recursively, and when present its result replaces
                // the result of this read; reading a high-byte context thus also refreshes its
                // low-byte partner.
                if (context.Low != null)
                    return ReadIoBuffer(context.Low);
            }

            return result;
        }

        /// <summary>
        /// Copies the context's bytes into its buffer between BeginWrite and EndWrite. Unlike
        /// ReadIoBuffer, it checks only the cached IsRunning and does not trigger the diagnostic
        /// refresh. Returns false when not running or when either native call fails.
        /// </summary>
        public static bool WriteIoBuffer(ArpPlcIoContext context)
        {
            bool result = IsRunning;

            if (result)
                if (ArpPlcAnsiC.ArpPlcGds_BeginWrite(context.GdsBuffer, out nint pdata))
                {
                    context.WriteBytes(pdata);
                    result = ArpPlcAnsiC.ArpPlcGds_EndWrite(context.GdsBuffer);
                    if (!result)
                        Log.Error(string.Format("WriteIoBuffer ArpPlcGds_EndWrite Error."));
                }
                else
                {
                    result = false;
                    Log.Error(string.Format("WriteIoBuffer ArpPlcGds_BeginWrite Error."));
                }

            return result;
        }

        /// <summary>
        /// Joins a high-byte context and its Low partner into a 16-bit value. The bytes are ordered
        /// low then high for BitConverter, so on a little-endian host hi 0x12 and lo 0x34 give
        /// 0x1234. Returns -1 when a read fails, and both the context and its Low must be non-null.
        /// </summary>
        public static Int16 ReadWordHiLow(ArpPlcIoContext ioContextByte)
        {

            if (Trace) Log.Debug("ReadWord:");

            // ReadIoBuffer already follows the Low chain, so the second read below refreshes the
            // low byte again just before it is combined.
            if (ReadIoBuffer(ioContextByte))
            {
                if (ReadIoBuffer(ioContextByte.Low))
                {
                    return BitConverter.ToInt16(new byte[] { ioContextByte.Low.IoBuffer[0], ioContextByte.IoBuffer[0] }, 0);
                }
                else
                {
                    if (Trace) Log.Error("Error ReadIoBuffer " + ioContextByte.Low.NodeIdName + ".");
                }
            }
            else
            {
                if (Trace) Log.Error("Error ReadIoBuffer " + ioContextByte.NodeIdName + ".");
            }

            return -1;
        }

        /// <summary>
        /// Same scheme for a 32-bit value from two word contexts, each holding its bytes high
        /// first. With a high IoBuffer of {0x12, 0x34} and a low one of {0x56, 0x78}, the array is
        /// {0x78, 0x56, 0x34, 0x12}, which a little-endian host reads as 0x12345678. Returns -1
        /// when a read fails.
        /// </summary>
        public static int ReadIntHiLow(ArpPlcIoContext ioContextWord)
        {

            if (Trace) Log.Debug("ReadDWord:");

            if (ReadIoBuffer(ioContextWord))
            {
                if (ReadIoBuffer(ioContextWord.Low))
                {
                    return BitConverter.ToInt32(
                        new byte[] { ioContextWord.Low.IoBuffer[1], ioContextWord.Low.IoBuffer[0], ioContextWord.IoBuffer[1], ioContextWord.IoBuffer[0] }, 0);
                }
                else
                {
                    if (Trace) Log.Error("Error ReadIoBuffer " + ioContextWord.Low.NodeIdName + ".");
                }
            }
            else
            {
                if (Trace) Log.Error("Error ReadIoBuffer " + ioContextWord.NodeIdName + ".");
            }


            return -1;
        }

        /// <summary>
        /// Runs one request/response exchange over a context's Out and Inp partners, each falling
        /// back to the context itself when unset. It cancels and waits until the transmit side is
        /// empty, drains pending receive data, sends the message, waits for transmission to finish,
        /// then collects reply rows until an error-flagged PLC answer arrives or
        /// expectedAnswerlength bytes are held. Setup or send failures return null; a receive
        /// timeout or error returns the bytes so far with result false.
        /// </summary>
        static public byte[] SendAndReceive(ArpPlcIoContext ioContext, byte[] message, uint messageLen, int expectedAnswerlength, out bool result)
        {
            ComStatusbits status;
            ArpPlcIoContext ioContextOut = (ioContext.Out == null) ? ioContext : ioContext.Out;
            ArpPlcIoContext ioContextInp = (ioContext.Inp == null) ? ioContext : ioContext.Inp;
            int timeoutOut = ioContextOut.Timeout;
            int timeoutInp = ioContextInp.Timeout;
            result = false;
            try
            {
                status = CommunicationCancel(ioContextOut, "CommunicationCancel(out)", ref timeoutInp);
                // Each wait step is a tenth of the input timeout, so 1000 ms gives 100 ms steps,
                // and Timeout deducts each step from the remaining budget passed in.
                int sleepTimeoutIncrement = ioContextInp.Timeout / 10;
                // The wait loops run only while the status lacks the Error bit, so any error row
                // ends the waiting and reaches the error checks below.
                while (((status & ComStatusbits.Error) != ComStatusbits.Error) &&
                    ((status & ComStatusbits.TxBufNotEmpty) == ComStatusbits.TxBufNotEmpty))
                {
                    Log.Warn("Outp-buffer not empty, cancel communication.");
                    if (!Timeout(ref timeoutOut, sleepTimeoutIncrement))
                    {
                        if (Trace) Log.Error("Timeout on cancel communication.");
                        return null;
                    }
                    status = CommunicationCancel(ioContextOut, "Clear inp-buffer", ref timeoutOut);
                }

                // Each TransferOut here is a read request; repeating it pulls rows out until the
                // receive-buffer-not-empty bit clears.
                while (((status & ComStatusbits.Error) != ComStatusbits.Error) &&
                    ((status & ComStatusbits.RxBufNotEmpty) == ComStatusbits.RxBufNotEmpty))
                {
                    status = TransferOut(ioContextOut, "Clear inp-buffer", ref timeoutOut);
                    if (!Timeout(ref timeoutOut, sleepTimeoutIncrement))
                    {
                        if (Trace) Log.Error("Timeout on clear inp-buffer.");
                        return null;
                    }
                }

                // An empty message sends no row and TransferOut reports Error, so this returns
                // null.
                status = TransferOut(ioContextOut, message, messageLen, "TransferOut", ref timeoutOut);
                if ((status & ComStatusbits.Error) == ComStatusbits.Error)
                {
                    if (Trace) Log.Debug("Error on transfer.");
                    return null;
                }
                while (((status & ComStatusbits.Error) != ComStatusbits.Error) &&
                    ((status & ComStatusbits.TxBufNotEmpty) == ComStatusbits.TxBufNotEmpty))
                {
                    if (Trace) Log.Debug("Wait until all bytes are transmitted.");
                    if (!Timeout(ref timeoutOut, sleepTimeoutIncrement))
                    {
                        if (Trace) Log.Error("Timeout on wait until all bytes are transmitted.");
                        return null;
                    }
                    status = CommunicationCancel(ioContextOut, "TransferOut", ref timeoutOut);
                }
                if ((status & ComStatusbits.Error) == ComStatusbits.Error)
                {
                    if (Trace) Log.Debug("Error on wait until all bytes are transmitted.");
                    return null;
                }

                // Collecting the reply: the inner loops first wait until data is flagged, then
                // read rows while data is flagged or the last row reported a FIFO overrun,
                // appending each successful row.
                bool fifoOverun;
                byte[] answerBytes = Receive(ioContextOut, ref timeoutInp, out status, "Receive", out fifoOverun);

                // A null from Receive comes with an Error status, so this condition stops before
                // the array is touched.
                while (((status & ComStatusbits.Error) != ComStatusbits.Error) &&
                    !isPLCnextAnswer(answerBytes) && (answerBytes.Length < expectedAnswerlength))
                {
                    while (!fifoOverun && ((status & ComStatusbits.Error) != ComStatusbits.Error) &&
                        ((status & ComStatusbits.RxBufNotEmpty) != ComStatusbits.RxBufNotEmpty))
                    {
                        if (!Timeout(ref timeoutInp, sleepTimeoutIncrement))
                        {
                            if (Trace) Log.Error("Timeout on receive.");
                            return answerBytes;
                        }
                        status = CommunicationCancel(ioContextOut, "Receive", ref timeoutOut);
                    }

                    while (((status & ComStatusbits.Error) != ComStatusbits.Error) &&
                        ((fifoOverun) || ((status & ComStatusbits.RxBufNotEmpty) == ComStatusbits.RxBufNotEmpty)))
                    {
                        byte[] receiveBytes = Receive(ioContextOut, ref timeoutInp, out status, "Receive", out fifoOverun);
                        if ((status & ComStatusbits.Error) != ComStatusbits.Error)
                            answerBytes = answerBytes.AddByteArrays(receiveBytes);
                    }
                }

                if ((status & ComStatusbits.Error) == ComStatusbits.Error)
                {
                    if (Trace) Log.Debug("Error on receive.");
                    return answerBytes;
                }
                else
                {
                    result = true;
                    return answerBytes;
                }

            }
            catch (Exception ex)
            {
                Log.Error("Error", ex);
                return null;
            }
            finally
            {
                // Elapsed times are the initial timeout minus the remaining budget, so they count
                // deducted wait steps rather than wall-clock time.
                if (Trace) Log.Debug("SendAndReceive: " + (result ? "OK" : "ERROR") + ", Outmilliseconds " + (ioContextOut.Timeout - timeoutOut).ToString() +
                    ", Inpmilliseconds " + (ioContextInp.Timeout - timeoutInp).ToString() + ".");
            }
        }

        /// <summary>
        /// A reply of at least 5 bytes whose second byte has the 0x80 bit set counts as a complete
        /// error answer from the PLC and ends the receive loop early; the third byte is the failure
        /// number logged under Trace. Shorter or null replies never count.
        /// </summary>
        static private bool isPLCnextAnswer(byte[] answer)
        {
            if (answer == null)
                return false;
            if (answer.Length < 5)
                return false;
            if ((answer[1] & 0x80) == 0x80)
            {
                if (Trace) Log.Debug("PDO-error: " + answer[2].ToString() +
                    ((answer[2] == 1) ? "(illegal response length)" :
                    ((answer[2] == 2) ? "(illegal crc)" :
                    ((answer[2] == 3) ? "(illegal length of rx-data)" :
                    ((answer[2] == 6) ? "(unknown command)" : "(no documented failure-no)")))));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requests one receive row. Byte 0 alternates between two request codes through LastRead,
        /// so each request differs from the previous one, and the handshake waits for the input to
        /// echo it. Returns null, with status left at Error, when the handshake fails or the echo
        /// does not match.
        /// </summary>
        static private byte[] Receive(ArpPlcIoContext ioContextInp, ref int timeout, out ComStatusbits status, string logPrefix, out bool fifoOverrun)
        {
            byte[] receiveBytes = new byte[0];
            status = ComStatusbits.Error;
            fifoOverrun = false;

            // The buffer is cleared first so no bytes from an earlier row go back out.
            ioContextInp.FillIoBuffer(0);
            if (ioContextInp.LastRead == 0x30)
                ioContextInp.IoBuffer[0] = 0x70;
            else
                ioContextInp.IoBuffer[0] = 0x30;
            ioContextInp.LastRead = ioContextInp.IoBuffer[0];
            ioContextInp.IoBuffer[1] = 0;
            if (!EndSignalToPLCnext(ioContextInp, logPrefix + " TransferOut error", ref timeout))
            {
                return null;
            }

            byte[] receiveRow = ioContextInp.Inp.IoBuffer;
            if (receiveRow[0] != ioContextInp.IoBuffer[0])
            {
                Log.Error(logPrefix + " response error. IN=" + receiveRow[0].ToString() + ", OUT=" + ioContextInp.IoBuffer[0].ToString());
                return null;
            }

            // Reply row layout: byte 0 echo, byte 1 status bits, byte 2 payload length with 0x80
            // as the overrun flag, then the payload from byte 3. A byte 2 of 0x85 sets fifoOverrun
            // and copies the 5 bytes at indices 3 to 7.
            status = (ComStatusbits)receiveRow[1];
            int receiveLength = receiveRow[2];
            if ((receiveLength & 0x80) == 0x80)
            {
                receiveLength -= 0x80;
                fifoOverrun = true;
            }
            if (receiveLength > 0)
            {
                receiveBytes = new byte[receiveLength];
                for (int i = 0; i < receiveLength; i++)
                    receiveBytes[i] = receiveRow[i + 3];
            }

            return receiveBytes;
        }

        /// <summary>
        /// Uses up one wait step of a budget: it sleeps the full step, or the smaller remainder,
        /// then deducts the full step. With 250 ms left and 100 ms steps it sleeps 100, 100 and 50,
        /// leaving -50, and the fourth call returns false without sleeping.
        /// </summary>
        static private bool Timeout(ref int milliseconds, int sleepTimeoutIncrement)
        {
            if (milliseconds > sleepTimeoutIncrement)
            {
                System.Threading.Thread.Sleep(sleepTimeoutIncrement);
            }
            else
            {
                if (milliseconds > 0)
                {
                    System.Threading.Thread.Sleep(milliseconds);
                }
                else
                {
                    return false;
                }
            }
            milliseconds -= sleepTimeoutIncrement;
            return true;
        }

        /// <summary>
        /// Sends a message in rows of at most 17 payload bytes, each passed over with its own
        /// handshake, so a 40-byte message goes out as 17, 17 and 6 bytes. Byte 0 alternates
        /// between two codes through LastWrite, and byte 2 holds the row length. Returns the status
        /// of the last acknowledged row. messageLength must not exceed message.Length; zero sends
        /// nothing and returns Error.
        /// </summary>
        static private ComStatusbits TransferOut(ArpPlcIoContext ioContextOut, byte[] message, uint messageLength, string logPrefix, ref int timeout)
        {
            int index;
            uint bytesToSend;
            uint dataCount = 0;
            ComStatusbits status = ComStatusbits.Error;
            byte[] answerRow;
            // Byte 1 is cleared once before the loop. Rows rewrite only byte 0, byte 2 and their
            // payload, so bytes beyond a short final row keep data from earlier rows.
            ioContextOut.IoBuffer[1] = 0;
            while (messageLength > 0)
            {
                if (ioContextOut.LastWrite == 0x10)
                    ioContextOut.IoBuffer[0] = 0x50;
                else
                    ioContextOut.IoBuffer[0] = 0x10;
                ioContextOut.LastWrite = ioContextOut.IoBuffer[0];
                bytesToSend = ((messageLength > 17) ? 17U : messageLength);
                messageLength -= bytesToSend;
                ioContextOut.IoBuffer[2] = (byte)bytesToSend;
                for (index = 0; index < bytesToSend; index++)
                {
                    ioContextOut.IoBuffer[index + 3] = message[index + dataCount];
                }
                dataCount += bytesToSend;
                if (!EndSignalToPLCnext(ioContextOut, logPrefix + "...", ref timeout))
                {
                    return ComStatusbits.Error;
                }
                answerRow = ioContextOut.Inp.IoBuffer;
                if (answerRow[0] != ioContextOut.IoBuffer[0])
                {
                    Log.Error(logPrefix + " response Error. IN=" + answerRow[0].ToString() + ", OUT=" + ioContextOut.IoBuffer[0].ToString());
                    return ComStatusbits.Error;
                }

                status = (ComStatusbits)answerRow[1];
            }
            return status;
        }

        /// <summary>
        /// Handshake core: writes the output buffer, then polls the input about every millisecond
        /// until its first byte equals the output's first byte. Setting the cached input byte to
        /// 0xFF first stops an echo left from the previous row from passing the check before a
        /// fresh read. Fails when a write or read fails or the caller's budget runs out; each poll
        /// deducts 1 ms from that same budget.
        /// </summary>
        static private bool EndSignalToPLCnext(ArpPlcIoContext ioContext, string logPrefix, ref int timeout)
        {
            ioContext.Inp.IoBuffer[0] = 0xFF;
            bool result = WriteIoBuffer(ioContext);
            if (!result)
            {
                Log.Error(logPrefix + " can not write to outp-buffer.");
            }
            int sleepCount = 0;
            while (result && (ioContext.IoBuffer[0] != ioContext.Inp.IoBuffer[0]))
            {
                if (Timeout(ref timeout, 1))
                {
                    sleepCount++;
                    result = ReadIoBuffer(ioContext.Inp);
                    if (!result)
                    {
                        Log.Error(logPrefix + " can not read inp-buffer.");
                    }
                }
                else
                {
                    result = false;
                    Log.Error(logPrefix + " no change from PLCnext detected.");
                }
            }
            return result;
        }

        /// <summary>
        /// Read-request variant used for draining: it toggles the request code through LastRead
        /// like Receive but keeps the rest of the buffer, and reports only the status bits without
        /// copying the payload.
        /// </summary>
        static private ComStatusbits TransferOut(ArpPlcIoContext ioContext, string logPrefix, ref int timeout)
        {
            if (ioContext.LastRead == 0x30)
                ioContext.IoBuffer[0] = 0x70;
            else
                ioContext.IoBuffer[0] = 0x30;
            ioContext.LastRead = ioContext.IoBuffer[0];
            if (!EndSignalToPLCnext(ioContext, logPrefix + " TransferOut error", ref timeout))
            {
                return ComStatusbits.Error;
            }

            byte[] receiveRow = ioContext.Inp.IoBuffer;
            if (receiveRow[0] != ioContext.IoBuffer[0])
            {
                Log.Error(logPrefix + " response error. " + "IN=" + receiveRow[0].ToString() + ", OUT=" + ioContext.IoBuffer[0].ToString());
                return ComStatusbits.Error;
            }

            int receiveLength = receiveRow[2];
            ComStatusbits receiveStatusbits = (ComStatusbits)receiveRow[1];
            if (Trace)
                if ((receiveLength > 0) || (receiveStatusbits != ComStatusbits.None))
                {
                    Log.Debug(logPrefix + " receive: " + receiveStatusbits.ToString() + " 'recStatus', " + receiveLength.ToString());
                }

            return receiveStatusbits;
        }

        /// <summary>
        /// Sends an all-zero row and expects a zero echo, then returns the reply's status bits.
        /// Bytes 2 and 3 form a big-endian count used only in the trace, so 0x01 and 0x02 give 258.
        /// SendAndReceive uses it both to cancel and to poll status without moving data.
        /// </summary>
        static private ComStatusbits CommunicationCancel(ArpPlcIoContext ioContext, string logPrefix, ref int timeout)
        {
            ioContext.FillIoBuffer(0);
            ioContext.IoBuffer[0] = 0x00;
            if (!EndSignalToPLCnext(ioContext, logPrefix + " cancel...", ref timeout))
            {
                return ComStatusbits.Error;
            }

            byte[] receiveRow = ioContext.Inp.IoBuffer;
            if (receiveRow[0] != 0)
            {
                Log.Error(logPrefix + " response error. " + "IN=" + receiveRow[0].ToString() + ", OUT=" + ioContext.IoBuffer[0].ToString());
                return ComStatusbits.Error;
            }

            int receiveLength = (receiveRow[2] << 8) + receiveRow[3];
            ComStatusbits receiveStatusbits = (ComStatusbits)receiveRow[1];
            if (Trace)
                if ((receiveLength > 0) || (receiveStatusbits != ComStatusbits.None))
                {
                    Log.Debug(logPrefix + " receive: " + receiveStatusbits.ToString() + "'recStatus', " + receiveLength.ToString());
                }

            return receiveStatusbits;
        }

        /// <summary>
        /// ReadIoBuffer calls this on every read, so the diagnostic refresh is driven by data reads
        /// rather than by a timer of its own.
        /// </summary>
        static public bool CheckRunning()
        {
            Plc_OnAutoUpdated();
            return IsRunning;
        }

        /// <summary>
        /// Resets only when running, otherwise skips straight to starting. Start(1) always runs
        /// afterwards, loading on its second iteration. The result is true only when both the
        /// reset, with its wait for Ready, and the start succeed.
        /// </summary>
        public static bool Restart()
        {
            if (Trace) Log.Debug("ArpPlcDomain_Reset...");
            bool result = true;
            if (IsRunning)
            {
                Prepare();
                result = ArpPlcAnsiC.ArpPlcDomain_Reset();

                if (result)
                    result = WaitWhileReady();
            }
            if (Trace) Log.Debug("ArpPlcDomain_Reset... OK");

            bool resultLoad = Start(1);
            return (result & resultLoad);
        }
    }

}
