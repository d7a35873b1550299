/*
 * Drives a chain of I/O modules over Modbus RTU on a serial line, with two GPIO pins used as a
 * request and interrupt handshake beside the bus. Start can rebroadcast baud rate and parity at
 * every supported serial setting, can hand bus addresses to modules that answer a broadcast probe,
 * and starts a background thread that waits on GPIO009 and asks the bus which module raised it.
 * InitializeModul records each module in an address map, which the thread and the address hand-out
 * both depend on, and then writes PWM and PID defaults. The port calls turn port types and config
 * codes into channel registers from the constant table. They also turn raw readings into port
 * values, handling fault markers, range limits and running totals.
 */
using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports.Torvonix;
using Lorralor.Assemble.Model.Compatibility;
using System.IO.Ports;
using System.Threading;


namespace Lorralor.Assemble.Model.Communication.Torvonix
{
    /// <summary>
    /// Ports of type PortTypes.Modbus are passed straight to the ModbusComPort base by every port
    /// method here. All other types are mapped onto the channel register blocks defined below.
    /// </summary>
    public class TorvonixModbusComPort : ModbusComPort
    {
        /// <summary>
        /// Field initializers run before this body, so Gpio008 and Gpio009 already carry their
        /// names and GPIO numbers when the driver allocates them. Both pins are used by Start and
        /// by the interrupt thread, so they must be allocated before either runs.
        /// </summary>
        public TorvonixModbusComPort()
        {
            ConnectionType = ConnectionTypes.RTU;
            GpioDriver.AllocatePin(Gpio008);
            GpioDriver.AllocatePin(Gpio009);
        }
        /// <summary>
        /// MODBUS_BROADCAST_ADDRESS (0xFF) is the slave address of every broadcast write and probe
        /// in this class, and GetFirstModulType reads from it too.
        /// MODBUS_BROADCAST_REQUEST_INTERRUPT_REGISTER (0) is the start register of the interrupt
        /// probe in ListenIntterupt. Start and InitializeModul use the same register as a literal
        /// 0x00.
        /// </summary>
        public const byte MODBUS_GENERAL_BROADCAST_ADDRESS = 0x00;
        public const byte MODBUS_BROADCAST_ADDRESS = 0xFF;
        public const byte MODBUS_BROADCAST_REQUEST_ADDRESS_BYTE = 0x03;
        public const byte MODBUS_BROADCAST_REQUEST_INTERRUPT_REGISTER = 0x00;
        /// <summary>
        /// Per-module setting registers. InitializeModul, ChangeAddress, ResetModul, SetPortConfig
        /// and SetPID010VConfig write to these numbers as they stand, with no channel offset added.
        /// </summary>
        public const ushort MODBUS_MODULE_TYPE = 0x0001;
        public const ushort MODBUS_MODULE_FIRMWARE = 0x0002;
        public const ushort MODBUS_COMMUNICATION_TYPE = 0x0003;
        public const ushort MODBUS_MODULE_ADDRESS = 0x0004;
        public const ushort MODBUS_MODULE_BAUDRATE = 0x0005;
        public const ushort MODBUS_MODULE_PARITY = 0x0006;
        public const ushort MODBUS_PWM_FREQUENCY_HZ = 0x0007;
        public const ushort MODBUS_IMPULSE_LITER = 0x0008;
        public const ushort MODBUS_PID_MODE = 0x000A;
        public const ushort MODBUS_PID_P = 0x000B;
        public const ushort MODBUS_PID_I = 0x000C;
        public const ushort MODBUS_PID_D = 0x000D;
        public const ushort MODBUS_PID_TEMPERATUR = 0x000E;
        public const ushort MODBUS_PID_DOWNPOS = 0x000F;
        public const ushort MODBUS_PID_FREIGABEINT = 0x0010;
        public const ushort MODBUS_PID_BEI_AP_START = 0x0011;
        public const ushort MODBUS_PID_AUSGANG_MIN = 0x0012;
        public const ushort MODBUS_PID_AUSGANG_MAX = 0x0013;
        public const ushort MODBUS_PID_EINGANG_MIN = 0x0014;
        public const ushort MODBUS_PID_EINGANG_MAX = 0x0015;
        public const ushort MODBUS_PID_FREQUENZ = 0x0016;
        /// <summary>
        /// First value block: base 0x0064 plus the channel number gives that channel's register.
        /// SetPort and GetPort therefore reach EA_n_VALUE1 as MODBUS_EA_BASIS_VALUE1 + MAddress.
        /// For MAddress 4 that is 0x0064 + 4 = 0x0068, the value of MODBUS_EA_4_VALUE1.
        /// </summary>
        public const ushort MODBUS_EA_BASIS_VALUE1 = 0x0064;
        public const ushort MODBUS_EA_1_VALUE1 = 0x0065;
        public const ushort MODBUS_EA_2_VALUE1 = 0x0066;
        public const ushort MODBUS_EA_3_VALUE1 = 0x0067;
        public const ushort MODBUS_EA_4_VALUE1 = 0x0068;
        public const ushort MODBUS_EA_5_VALUE1 = 0x0069;
        public const ushort MODBUS_EA_6_VALUE1 = 0x006A;
        public const ushort MODBUS_EA_7_VALUE1 = 0x006B;
        public const ushort MODBUS_EA_8_VALUE1 = 0x006C;
        public const ushort MODBUS_EA_9_VALUE1 = 0x006D;
        public const ushort MODBUS_EA_10_VALUE1 = 0x006E;
        public const ushort MODBUS_EA_11_VALUE1 = 0x006F;
        public const ushort MODBUS_EA_12_VALUE1 = 0x0070;
        /// <summary>
        /// Counter block with two registers per channel, so EA_n_VALUE1_SUM = 0x044D + (n - 1) * 2.
        /// Channel 3, for example, is 0x044D + 4 = 0x0451. GetPortValue reads these with a register
        /// count of 2 as 32-bit integers. The debit read of WMZ_Pulse_C2 uses 0x044C + 1, which
        /// equals MODBUS_EA_1_VALUE1_SUM.
        /// </summary>
        public const ushort MODBUS_EA_BASIS_VALUE1_SUM = 0x044C;
        public const ushort MODBUS_EA_1_VALUE1_SUM = 0x044D;
        public const ushort MODBUS_EA_2_VALUE1_SUM = 0x044F;
        public const ushort MODBUS_EA_3_VALUE1_SUM = 0x0451;
        public const ushort MODBUS_EA_4_VALUE1_SUM = 0x0453;
        public const ushort MODBUS_EA_5_VALUE1_SUM = 0x0455;
        public const ushort MODBUS_EA_6_VALUE1_SUM = 0x0457;
        public const ushort MODBUS_EA_7_VALUE1_SUM = 0x0459;
        public const ushort MODBUS_EA_8_VALUE1_SUM = 0x045B;
        public const ushort MODBUS_EA_9_VALUE1_SUM = 0x045D;
        public const ushort MODBUS_EA_10_VALUE1_SUM = 0x045F;
        public const ushort MODBUS_EA_11_VALUE1_SUM = 0x0461;
        public const ushort MODBUS_EA_12_VALUE1_SUM = 0x0463;
        /// <summary>
        /// Second value block, laid out like the first: 0x00C8 plus the channel. Only the
        /// WMZ_Pulse_C2 branch of GetPortValue reads it, for the absolute value.
        /// </summary>
        public const ushort MODBUS_EA_BASIS_VALUE2 = 0x00C8;
        public const ushort MODBUS_EA_1_VALUE2 = 0x00C9;
        public const ushort MODBUS_EA_2_VALUE2 = 0x00CA;
        public const ushort MODBUS_EA_3_VALUE2 = 0x00CB;
        public const ushort MODBUS_EA_4_VALUE2 = 0x00CC;
        public const ushort MODBUS_EA_5_VALUE2 = 0x00CD;
        public const ushort MODBUS_EA_6_VALUE2 = 0x00CE;
        public const ushort MODBUS_EA_7_VALUE2 = 0x00CF;
        public const ushort MODBUS_EA_8_VALUE2 = 0x00D0;
        public const ushort MODBUS_EA_9_VALUE2 = 0x00D1;
        public const ushort MODBUS_EA_10_VALUE2 = 0x00D2;
        public const ushort MODBUS_EA_11_VALUE2 = 0x00D3;
        public const ushort MODBUS_EA_12_VALUE2 = 0x00D4;
        /// <summary>
        /// Second counter block with the same two-register spacing: channel n sits at 0x04B1 + (n -
        /// 1) * 2. The WMZ_Pulse_C2 branch reads it for the running Total.
        /// </summary>
        public const ushort MODBUS_EA_BASIS_VALUE2_SUM = 0x04B0;
        public const ushort MODBUS_EA_1_VALUE2_SUM = 0x04B1;
        public const ushort MODBUS_EA_2_VALUE2_SUM = 0x04B3;
        public const ushort MODBUS_EA_3_VALUE2_SUM = 0x04B5;
        public const ushort MODBUS_EA_4_VALUE2_SUM = 0x04B7;
        public const ushort MODBUS_EA_5_VALUE2_SUM = 0x04B9;
        public const ushort MODBUS_EA_6_VALUE2_SUM = 0x04BB;
        public const ushort MODBUS_EA_7_VALUE2_SUM = 0x04BD;
        public const ushort MODBUS_EA_8_VALUE2_SUM = 0x04BF;
        public const ushort MODBUS_EA_9_VALUE2_SUM = 0x04C1;
        public const ushort MODBUS_EA_10_VALUE2_SUM = 0x04C3;
        public const ushort MODBUS_EA_11_VALUE2_SUM = 0x04C5;
        public const ushort MODBUS_EA_12_VALUE2_SUM = 0x04C7;
        /// <summary>
        /// Per-channel configuration codes live at 0x0834 plus the channel. SetPortConfig writes
        /// the code given by the helper GetPortConfig(PortTypes, byte), and
        /// GetPortConfig(BasicPortBaseMfc) reads it back. SetPortMode and GetPortMode reuse the
        /// same register to hold the MAddress of a Kombi port's selected partner.
        /// </summary>
        public const ushort MODBUS_EA_BASIS_CONFIG = 0x0834;
        public const ushort MODBUS_EA_1_CONFIG = 0x0835;
        public const ushort MODBUS_EA_2_CONFIG = 0x0836;
        public const ushort MODBUS_EA_3_CONFIG = 0x0837;
        public const ushort MODBUS_EA_4_CONFIG = 0x0838;
        public const ushort MODBUS_EA_5_CONFIG = 0x0839;
        public const ushort MODBUS_EA_6_CONFIG = 0x083A;
        public const ushort MODBUS_EA_7_CONFIG = 0x083B;
        public const ushort MODBUS_EA_8_CONFIG = 0x083C;
        public const ushort MODBUS_EA_9_CONFIG = 0x083D;
        public const ushort MODBUS_EA_10_CONFIG = 0x083E;
        public const ushort MODBUS_EA_11_CONFIG = 0x083F;
        public const ushort MODBUS_EA_12_CONFIG = 0x0840;
        /// <summary>
        /// Interrupt enable per channel, at 0x0C1C plus the channel. SetPortConfig writes 1 or 0
        /// here from the port's InterruptActive connector. InitializeModul zeroes channels 1 to 6
        /// (0x0C1D to 0x0C22) on PID modules with a single multi-register write.
        /// </summary>
        public const ushort MODBUS_EA_BASIS_INTERRUPT_CONFIG = 0x0C1C;
        public const ushort MODBUS_EA_1_INTERRUPT_CONFIG = 0x0C1D;
        public const ushort MODBUS_EA_2_INTERRUPT_CONFIG = 0x0C1E;
        public const ushort MODBUS_EA_3_INTERRUPT_CONFIG = 0x0C1F;
        public const ushort MODBUS_EA_4_INTERRUPT_CONFIG = 0x0C20;
        public const ushort MODBUS_EA_5_INTERRUPT_CONFIG = 0x0C21;
        public const ushort MODBUS_EA_6_INTERRUPT_CONFIG = 0x0C22;
        public const ushort MODBUS_EA_7_INTERRUPT_CONFIG = 0x0C23;
        public const ushort MODBUS_EA_8_INTERRUPT_CONFIG = 0x0C24;
        public const ushort MODBUS_EA_9_INTERRUPT_CONFIG = 0x0C25;
        public const ushort MODBUS_EA_10_INTERRUPT_CONFIG = 0x0C26;
        public const ushort MODBUS_EA_11_INTERRUPT_CONFIG = 0x0C27;
        public const ushort MODBUS_EA_12_INTERRUPT_CONFIG = 0x0C28;
        /// <summary>
        /// Writing 1 to 0x238C plus the channel clears that channel's counter on the module;
        /// channel 3, for example, uses 0x238F. GetPortValue sends this write when a counting
        /// port's Reset connector sits at its Max.
        /// </summary>
        public const ushort MODBUS_EA_ALL_RESET_SUM = 0x238c;
        public const ushort MODBUS_EA_1_RESET_SUM = 0x238d;
        public const ushort MODBUS_EA_2_RESET_SUM = 0x238e;
        public const ushort MODBUS_EA_3_RESET_SUM = 0x238f;
        public const ushort MODBUS_EA_4_RESET_SUM = 0x2390;
        public const ushort MODBUS_EA_5_RESET_SUM = 0x2391;
        public const ushort MODBUS_EA_6_RESET_SUM = 0x2392;
        public const ushort MODBUS_EA_7_RESET_SUM = 0x2393;
        public const ushort MODBUS_EA_8_RESET_SUM = 0x2394;
        public const ushort MODBUS_EA_9_RESET_SUM = 0x2395;
        public const ushort MODBUS_EA_10_RESET_SUM = 0x2396;
        public const ushort MODBUS_EA_11_RESET_SUM = 0x2397;
        public const ushort MODBUS_EA_12_RESET_SUM = 0x2398;
        /// <summary>
        /// MODBUS_INTERRUPTS_RESET receives a broadcast 1 at the start of address hand-out in
        /// Start. MODBUS_FACTORY_RESET receives 1 in ResetModul.
        /// </summary>
        public const ushort MODBUS_INTERRUPTS_RESET = 0x2454;
        public const ushort MODBUS_FACTORY_RESET = 0x270F;
        /// <summary>
        /// Each member holds the bit rate divided by 100, so 100 * (ushort)B9600 = 9600. Start
        /// walks the members in declaration order, and modules are sent rates in this same divided
        /// form through MODBUS_MODULE_BAUDRATE.
        /// </summary>
        public enum SupportedBaudrates : ushort
        {
            B1200 = 12,
            B2400 = 24,
            B4800 = 48,
            B9600 = 96,
            B19200 = 192,
            B38400 = 384,
            B57600 = 576,
            B115200 = 1152,
        }

        /// <summary>
        /// Maps a module's bus address to its model object. Start clears it, InitializeModul fills
        /// it, and the interrupt thread reads it to find the module that answered a probe.
        /// Dictionary.Add throws on a second module with the same address, and InitializeModul
        /// turns that exception into an error result.
        /// </summary>
        private Dictionary<ushort, AnyModulMfc> FModuleAddresses = new Dictionary<ushort, AnyModulMfc>();
        /// <summary>
        /// Set by any SetPortConfig call whose result can continue. From then on SetPortValue
        /// replaces a 0-10V value above the connector's Max with its Min before scaling.
        /// </summary>
        private bool FSetBaudrateParity;
        /// <summary>
        /// Rotating counter for PID010V reads. GetPortValue uses it to decide which of the slower
        /// PID channels to poll on each call. It is a single field, so every PID port on this
        /// interface shares one count.
        /// </summary>
        private int FPidCounter;
        /// <summary>
        /// Typed view of the base _modbus connection, assigned in Start. Every method that uses it
        /// relies on Start having run first; InitializeModul is the only method that checks it for
        /// null.
        /// </summary>
        private ConnectModbusRTU FModbusRTU;
        /// <summary>
        /// Protected, so derived classes use the same driver that allocated Gpio008 and Gpio009 in
        /// the constructor.
        /// </summary>
        protected FileConnectionDriver GpioDriver = new FileConnectionDriver();
        /// <summary>
        /// Output line. Start sets it high before reading GPIO009 and sending the address probe.
        /// </summary>
        private FilePinHandle Gpio008 = new FilePinHandle()
        {
            Name = "FuMfcMaster6.GPIO008",
            Gpio = 40
        };
        /// <summary>
        /// Input line. Start and InitializeModul read it before each address probe, and the
        /// interrupt thread waits for it to go high.
        /// </summary>
        private FilePinHandle Gpio009 = new FilePinHandle()
        {
            Name = "FuMfcMaster6.GPIO009",
            Gpio = 41,
        };
        /// <summary>
        /// True after a probe answer with bytes 0 and 3 both equal to 0xFF. Start or
        /// InitializeModul sets it; the next InitializeModul call consumes it and may set it again.
        /// </summary>
        private bool FAanouncedBroadcastRequest;
        /// <summary>
        /// True while the interrupt thread should keep looping. Start sets it true just before
        /// launching the thread, and Stop sets it false, which ends the loop after its current
        /// pass.
        /// </summary>
        private bool FStop;
        /// <summary>
        /// Handle of the most recently started interrupt thread, so a later Start can join it if it
        /// is still alive.
        /// </summary>
        private Thread FListenThread;
        /// <summary>
        /// One-register payload {1}, sent with every broadcast multi-register probe in Start,
        /// InitializeModul and ListenIntterupt.
        /// </summary>
        private ushort[] FAllModuleRegisters = { 1 };
        private DateTime FFirstOpenError = DateTime.MaxValue;

        /// <summary>
        /// Liefert den Zeitpunkt des ersten Lesefehlers (Timeout)
        /// </summary>
        public DateTime FirstOpenError
        {
            get { return FFirstOpenError; }
        }

        private DateTime FLastSuccessFullCommand = DateTime.MaxValue;

        /// <summary>
        /// Liefert den Zeitpunkt der letzte erfolgreichen Übertragung
        /// </summary>
        public DateTime LastSuccessFullCommand
        {
            get { return FLastSuccessFullCommand; }
        }
        /// <summary>
        /// F7101 Start Communication
        /// </summary>
        protected override void Start()
        {
            // Emptying the map here lets InitializeModul add modules again after a restart without
            // Dictionary.Add throwing on an address left over from the previous run.
            FModuleAddresses.Clear();
            // The cast throws InvalidCastException if the base connection is not a
            // ConnectModbusRTU. Every later use of FModbusRTU depends on this assignment.
            FModbusRTU = (ConnectModbusRTU)_modbus;
            // Custom2 enables a bus-wide serial resync. The port is reopened at each supported
            // combination, and each time the values FModbusRTU reports for Baudrate and Parity are
            // broadcast, so modules listening at any of those settings receive them.
            if (_connectInfo.GetBoolSetting(InterfaceSettingIndex.Custom2))
            {
                try
                {
                    LogMfc.Debug(Constants.CheckConnectionStart);
                    // 8 bit rates times the three parities left after skipping Mark and Space
                    // (None, Odd, Even) gives 24 passes. Each pass reconnects the port and sends
                    // two broadcasts.
                    foreach (SupportedBaudrates iBaudrate in Enum.GetValues(typeof(SupportedBaudrates)))
                    {
                        foreach (Parity iParity in Enum.GetValues(typeof(Parity)))
                        {
                            if (iParity == Parity.Space || iParity == Parity.Mark) continue;
                            FModbusRTU.Disconnect();
                            // Connect takes the rate in bit/s, so B19200 (192) opens at 100 * 192
                            // = 19200. The two further arguments of 20 are the same on every pass.
                            FModbusRTU.Connect(100 * (ushort)iBaudrate, iParity, 20, 20);
                            // This inner try swallows the failure of one combination, so the
                            // remaining combinations are still tried.
                            try
                            {
                                LogMfc.Debug(string.Format(Constants.FuMfcMaster6_CheckConnectionBaudrateParity, 100 * (ushort)iBaudrate, Enum.GetName(typeof(Parity), iParity), (ushort)(FModbusRTU.Baudrate / 100), (byte)FModbusRTU.Parity));
                                // Broadcast writes expect no answer. The 30 ms pause spaces the
                                // baud-rate write from the parity write on the bus.
                                FModbusRTU.WriteBroadcastRegisterWithoutAnswer(MODBUS_BROADCAST_ADDRESS, MODBUS_MODULE_BAUDRATE,  (ushort)(FModbusRTU.Baudrate / 100),  Trace);
                                Thread.Sleep(30);
                                FModbusRTU.WriteBroadcastRegisterWithoutAnswer(MODBUS_BROADCAST_ADDRESS, MODBUS_MODULE_PARITY, (byte)FModbusRTU.Parity,  Trace);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    Thread.Sleep(30);
                }
                catch (Exception ex)
                {
                    // Only failures outside the inner try, such as a Connect that throws, reach
                    // this catch. They end the loop early, and the finally still reopens the port.
                    LogMfc.DebugExc(Constants.CheckConnectionException, ex);
                }
                finally
                {
                    LogMfc.Debug(Constants.CheckConnectionEnd);
                    // Runs after success or an exception alike, so the port is always reopened
                    // with the parameterless Connect instead of being left at the last combination
                    // tried.
                    FModbusRTU.Disconnect();
                    FModbusRTU.Connect();
                }
            }
            // Custom1 together with controller interrupt support starts the address hand-out.
            // Module interrupts are cleared, every module's address register is set to 0xFF by
            // broadcast, and GPIO008 is raised. If GPIO009 then reads high, a probe broadcast
            // decides whether a module is waiting for an address.
            if (_connectInfo.GetBoolSetting(InterfaceSettingIndex.Custom1))
            {
                try
                {
                    if (GlobalsMfc.ControllerHasInterruptSupport)
                    {
                        LogMfc.Debug(Constants.FindNewModulesStart);
                        LogMfc.Debug(Constants.ClearModuleInterruptsStart);
                        // Each broadcast is followed by 100 ms, since no reply marks its
                        // completion.
                        FModbusRTU.WriteBroadcastRegisterWithoutAnswer(MODBUS_BROADCAST_ADDRESS, MODBUS_INTERRUPTS_RESET, 1,  Trace);
                        Thread.Sleep(100);

                        LogMfc.Debug(Constants.SetModuleModeBroadcastStart);
                        FModbusRTU.WriteBroadcastRegisterWithoutAnswer(MODBUS_BROADCAST_ADDRESS, MODBUS_MODULE_ADDRESS, 0xFF,   Trace);
                        Thread.Sleep(100);

                        GpioDriver.WriteGpio(Gpio008, true);
                        // Without GPIO009 high, no probe is sent and FAanouncedBroadcastRequest
                        // stays as it was, so InitializeModul broadcasts no address.
                        if (GpioDriver.ReadGpio(Gpio009) == true)
                        {
                            LogMfc.Debug(Constants.RequestBroadcastSent);
                            // The answer bytes are indexed directly. Only when bytes 0 and 3 are
                            // both 0xFF is FAanouncedBroadcastRequest set, which makes the next
                            // InitializeModul broadcast its module's address. An answer shorter
                            // than four bytes throws IndexOutOfRangeException, and the catch below
                            // logs it.
                            byte[] iAnswers = FModbusRTU.WriteBroadcastMultiRegister(MODBUS_BROADCAST_ADDRESS, 0x00,  FAllModuleRegisters,  Trace);
                            LogMfc.Debug(Constants.FuMfcMaster6_RequestBroadcastAnswer + iAnswers[0].ToString());
                            if (iAnswers[0] == 0xFF && iAnswers[3] == 0xFF)
                            {
                                FAanouncedBroadcastRequest = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMfc.DebugExc(Constants.RequestBroadcastException, ex);
                }
                finally
                {
                    LogMfc.Debug(Constants.FindNewModulesEnd);
                }
            }
            // The thread is started only when no listener is flagged to run. A previous thread
            // that is still alive, because Stop cleared FStop but its loop has not yet noticed, is
            // joined first, so at most one listener from this object runs afterwards.
            if (GlobalsMfc.ControllerHasInterruptSupport)
            {
                if (!FStop)
                {
                    if (FListenThread != null && FListenThread.IsAlive)
                    {
                        FListenThread.Join();
                    }
                    // FStop must be true before Start is called on the thread, otherwise the new
                    // loop would exit at once.
                    FStop = true;
                    Thread iThread = new Thread(ListenIntterupt);
                    iThread.Name = Constants.FuMfcMaster6_InterruptsListen;
                    FListenThread = iThread;
                    iThread.Start();
                }
            }
        }
        /// <summary>
        /// F7102 Stop Communication
        /// </summary>
        protected override void Stop()
        {
            // Only clears the run flag. The listener finishes its current pass, a GPIO wait or a 2
            // s sleep, and then leaves the loop; it is not joined here.
            FStop = false;
        }

        /// <summary>
        /// F7107 Listen modules interupts
        /// </summary>

        private void ListenIntterupt()
        {
            // Body of the interrupt thread, looping while FStop is true. Until the schema is
            // running, no longer starting and start-completed, each pass sleeps 2 s. After that,
            // the first pass waits one more second, and each pass then waits for GPIO009, probes
            // the bus for the module that raised it, and copies that module's interrupt inputs
            // into its ports.
            AnyModulMfc iModul;
            ushort iModuleAddress;
            bool iNotSend = true;

            LogMfc.Debug(Constants.FuMfcMaster6_InterruptsListenStart);
            while (FStop)
            {
                try
                {
                    // Interrupt handling requires a fully started schema; otherwise the else
                    // branch sleeps 2 s and checks again.
                    if (_connectInfo.Schema.IsRunning && !_connectInfo.Schema.IsStarting && _connectInfo.Schema.StartCompleted)
                    {
                        // iNotSend makes the 1 s delay happen only on the first pass of this
                        // thread that finds the schema running.
                        if (iNotSend)
                        {
                            LogMfc.Debug(Constants.FuMfcMaster6InterruptsListenDelay);
                            iNotSend = false;
                            Thread.Sleep(1000);
                        }
                        byte[] iAnswers;
                        byte iModuleRespondsFrom;
                        bool iWaitFinished = false;
                        // WaitGpio receives 1000 and 2 as given. A false return skips to the next
                        // pass, where FStop and the schema state are checked again.
                        if (GpioDriver.WaitGpio(Gpio009, true, 1000, 2, ref iWaitFinished, Trace))
                        {
                            // The probe and the port updates run under FModbusRTU.PriorityMonitor,
                            // taken with 200. The finally block releases it even when the probe or
                            // an update throws.
                            FModbusRTU.PriorityMonitor.Lock(200);
                            try
                            {
                                if (Trace)
                                {
                                    LogMfc.Debug(Constants.FuMFcMaster6_Interrupts_Announced);
                                }
                                iAnswers = FModbusRTU.WriteBroadcastMultiRegister(MODBUS_BROADCAST_ADDRESS, MODBUS_BROADCAST_REQUEST_INTERRUPT_REGISTER, FAllModuleRegisters, Trace);
                                // Byte 3 of the probe answer is taken as the address of the module
                                // that raised the line. It is looked up in the map filled by
                                // InitializeModul; an address not in the map is only logged.
                                iModuleRespondsFrom = iAnswers[3];
                                if (Trace)
                                {
                                    LogMfc.Debug(Constants.FuMfcMaster6_Interrupts_Announced_From + iModuleRespondsFrom);
                                }
                                if (FModuleAddresses.ContainsKey(iModuleRespondsFrom))
                                {
                                    iModul = FModuleAddresses[iModuleRespondsFrom];
                                    for (ushort i = 0; i < iModul.PortListMfc.Count; i++)
                                    {
                                        PortBaseMfc iPort = iModul.PortListMfc.Values[i];
                                        // Only FastDI ports and Temperature ports configured as
                                        // DigitalInterrupt take their value from the probe answer.
                                        // Other ports of the module are left untouched.
                                        if (iPort.PortType == PortTypes.FastDI || (iPort.PortType == PortTypes.Temperature && iPort.ConfigType == (byte)TemperaturePortType.DigitalInterrupt))
                                        {
                                            // Answer index for the port is MAddress * 2 + 3, so
                                            // MAddress 1 reads byte 5 and MAddress 4 reads byte
                                            // 11. An index past the end of the answer throws; the
                                            // outer catch logs it after ports earlier in the list
                                            // were already updated.
                                            iModuleAddress = (ushort)((iPort.MAddress) * 2 + 0x02 + 1);
                                            if (Trace)
                                            {
                                                LogMfc.Debug(Constants.FuMfcMaster6_Port + iPort.MAddress + Constants.FuMfcMaster6_Register + iModuleAddress + Constants.FuMfcMaster6_Value + iAnswers[iModuleAddress]);
                                            }
                                            try
                                            {
                                                // SendImmediately is on only for this one
                                                // assignment, and the finally block turns it off
                                                // even if the setter throws. A nonzero byte sets the
                                                // value to 100, a zero byte sets it to 0.
                                                iPort.Current.SendImmediately = true;
                                                iPort.Current.Value = iAnswers[iModuleAddress] > 0 ? 100 : 0;
                                            }
                                            finally
                                            {
                                                iPort.Current.SendImmediately = false;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    LogMfc.Debug(Constants.FuMfcMaster6ModuleNotFound + iModuleRespondsFrom + Constants.FuMfcMaster6ModuleNotFound2);
                                }
                            }
                            finally
                            {
                                FModbusRTU.PriorityMonitor.Unlock();
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(2000);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and the loop continues, so one bad answer does not end
                    // the thread.
                    LogMfc.Debug(Constants.ListenIntterruptException + ex.Message);
                }
            }
            LogMfc.Debug(Constants.FuMfcMaster6_InterruptsListenEnd);
            iNotSend = true;
        }
        /// <summary>
        /// F7103 Initialize Port
        /// </summary>
        public override ResultInfo InitializeModul(AnyModulMfc modul)
        {
            // Registers the module, serves a pending address request, and then, if the bus is
            // open, writes PWM and PID defaults. Each write's outcome goes out as a MsgMfc message
            // rather than into the return value. The result carries only exceptions, such as the
            // one thrown for a duplicate address.
            ResultInfo iResult = ResultInfo.OK;
            try
            {
                LogMfc.Debug(Constants.FuMfcMaster6_ModuleInitialize + ((ModulTypes)modul.ModulType).ToString() + Constants.FuMfcMaster6_Address + (ushort)modul.Address);
                
                // Add throws ArgumentException for an address already in the map. The catch turns
                // it into an error result, and nothing below runs for that module.
                FModuleAddresses.Add((ushort)modul.Address, modul);

                if (_connectInfo.GetBoolSetting(InterfaceSettingIndex.Custom1) && GlobalsMfc.ControllerHasInterruptSupport)
                {
                    // Hand-out step. The configured address of this module is broadcast to
                    // MODBUS_MODULE_ADDRESS, the flag is cleared, and GPIO009 is checked again. A
                    // new 0xFF/0xFF answer sets the flag once more for the next call, so waiting
                    // modules receive addresses in the order InitializeModul is called.
                    if (FAanouncedBroadcastRequest)
                    {
                        Thread.Sleep(30);
                        LogMfc.Debug(Constants.FuMfcMaster6InitModul + (ushort)modul.Address);
                        ConnectModbusRTU iModbusRTU = (ConnectModbusRTU)_modbus;
                        iModbusRTU.WriteBroadcastRegisterWithoutAnswer(MODBUS_BROADCAST_ADDRESS, MODBUS_MODULE_ADDRESS, (ushort)modul.Address, Trace);
                        FAanouncedBroadcastRequest = false;
                        Thread.Sleep(30);

                        if (GpioDriver.ReadGpio(Gpio009) == true)
                        {
                            LogMfc.Debug(Constants.RequestBroadcastSent);
                            byte[] iAnswers = iModbusRTU.WriteBroadcastMultiRegister(MODBUS_BROADCAST_ADDRESS, 0x00,  FAllModuleRegisters,  Trace);
                            if (iAnswers[0] == 0xFF && iAnswers[3] == 0xFF)
                            {
                                LogMfc.Debug(Constants.FuMfcMaster6_RequestBroadcastAnswer + iAnswers[0].ToString());
                                FAanouncedBroadcastRequest = true;
                            }
                        }
                    }
                }
                // With no connection, or a closed one, the module stays registered and an address
                // may already have been broadcast. No configuration is written, and OK is
                // returned.
                if (FModbusRTU == null || !FModbusRTU.IsOpen()) { return iResult; }

                // PWM is written for PID modules, and for impulse input modules whose FirmwareID
                // is 8 or higher.
                if (modul.ModulType == (byte)ModulTypes.TORVONIX_PID0_20VDC_1ANALOG_2INPUTS || (modul.ModulType == (byte)ModulTypes.TORVONIX_IMPULS_INPUT_MODUL && modul.FirmwareID > 7))
                {
                    if (modul.Settings.ContainsKey((CustomSettingsType)0x00))
                    {
                        // Setting key 0 is converted to ushort; a value above 65535 throws
                        // OverflowException, which the catch below reports. The register takes the
                        // value divided by 100 with integer division, so 2500 is written as 25 and
                        // 150 as 1. A missing key is reported as an init error, and no default is
                        // written.
                        ushort iPwmFrequence = Convert.ToUInt16(modul.Settings[(CustomSettingsType)0x00]);
                        if (FModbusRTU.WriteRegisterDouble((byte)modul.Address, MODBUS_PWM_FREQUENCY_HZ, (ushort)(iPwmFrequence / 100), Trace))
                        {
                            MsgMfc.SendMessage(modul, SystemMessageId.InitializePort, Constants.FuMfcMaster6_Module_PWM + iPwmFrequence);
                        }
                        else
                        {
                            MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, Constants.FuMfcMaster6_Module_PWM + iPwmFrequence);
                        }
                    }
                    else
                    {
                        MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, "Module PWM missing");
                    }
                }
                if (modul.ModulType == (byte)ModulTypes.TORVONIX_PID0_20VDC_1ANALOG_2INPUTS)
                {
                    // 0xFFFF in MODBUS_PID_MODE is the same value SetPID010VConfig writes when the
                    // PID port has no Temperatur value or FreigabeExt is false.
                    if (FModbusRTU.WriteRegisterDouble((byte)modul.Address, MODBUS_PID_MODE, 0xFFFF, Trace))
                    {
                        MsgMfc.SendMessage(modul, SystemMessageId.InitializePort, Constants.FuMfcMaster6_InitModuleCompletePIDMode);
                    }
                    else
                    {
                        MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, Constants.FuMfcMaster6_InitModuleCompletePIDMode);
                    }
                }
                if (modul.ModulType == (byte)ModulTypes.TORVONIX_PID0_20VDC_1ANALOG_2INPUTS)
                {
                    // new ushort[6] is six zeros written from 0x0C1D onwards. This clears the
                    // interrupt configuration of channels 1 to 6.
                    if (FModbusRTU.WriteMultiRegisterDouble((byte)modul.Address, MODBUS_EA_1_INTERRUPT_CONFIG, new ushort[6], Trace))
                    {
                        MsgMfc.SendMessage(modul, SystemMessageId.InitializePort, Constants.FuMfcMaster6_InitModuleCompletePIDBeiStart);
                    }
                    else
                    {
                        MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, Constants.FuMfcMaster6_InitModuleCompletePIDBeiStart);
                    }
                }
            }
            catch (Exception ex)
            {
                iResult = ResultInfo.Add(iResult, new ResultInfo(ex, Constants.FuMfcMaster6ModulePort + _connectInfo.DetailName));
            }
            return iResult;
        }
        /// <summary>
        /// F7104 UnInitializeModul
        /// </summary>
        public override ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            // Nothing is written to the module. Its address map entry stays until the next Start
            // clears the map.
            return ResultInfo.OK;
        }
        /// <summary>
        /// F7100 Modul address change
        /// </summary>
        public override ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            // Writes the new address into register 0x0004, which is MODBUS_MODULE_ADDRESS, on the
            // module at the old address. Both ulongs are cast to byte, so only their low 8 bits
            // are used; 300, for example, becomes 44.
            if (_modbus.WriteRegister((byte)iOldAddress, 0x0004, (byte)iNewAddress, Trace))
            {
                return ResultInfo.OK;
            }
            return new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + iOldAddress + Constants.FuMfcMaster6SetPortConfigRegister + (ushort)MODBUS_MODULE_ADDRESS + Constants.FuMfcMaster6SetPortConfigDValue + iNewAddress);
        }

        /// <summary>
        /// F7105 GetFirstModuleType
        /// </summary>
        public override ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            // Out values are set to defaults first, so on failure the caller sees 0 and empty
            // strings. strFullFirmware is not filled on any path.
            iAddress = 0;
            iTorvonixType = 0;
            strFirmware = string.Empty;
            strFullFirmware = string.Empty;

            ResultInfo iResult = null;
            try
            {
                // All three reads go to address 0xFF. The module's own address is read from
                // MODBUS_MODULE_ADDRESS, and its type and firmware from the next two registers,
                // each as one register, low register first.
                DoubleN @Value = _modbus.Read(0xFF, MODBUS_MODULE_ADDRESS, ReadFunctions.F3_Read_Holding_Registers, 1, Trace, DataTypes.Integer,true, ByteOrders.Low_Reg_High_Byte);
                DoubleN iType = _modbus.Read(0xFF, MODBUS_MODULE_TYPE, ReadFunctions.F3_Read_Holding_Registers, 1, Trace, DataTypes.Integer, true, ByteOrders.Low_Reg_High_Byte);
                DoubleN iFirmware = _modbus.Read(0xFF, MODBUS_MODULE_FIRMWARE, ReadFunctions.F3_Read_Holding_Registers, 1, Trace, DataTypes.Integer, true, ByteOrders.Low_Reg_High_Byte);
                iAddress = Convert.ToUInt64(Value.Value);
                iTorvonixType = Convert.ToInt32(iType.Value);
                // Firmware is formatted with two decimals in the current culture, so a raw 3
                // becomes 3.00.
                strFirmware = iFirmware.Value.ToString("0.00");
            }
            catch (TimeoutException)
            {
                // timeout appears only in this message text; the reads above do not receive it.
                iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ComPortTimeout, timeout.ToString() + " ms", "FuMfcMaster.GetFirstModulType"));
                return iResult;
            }
            catch (Exception ex)
            {
                iResult = ResultInfo.Add(iResult, new ResultInfo(ex, "FuMfcMaster.GetFirstModulType"));
                return iResult;
            }
            return ResultInfo.OK;
        }
        /// <summary>
        /// F7106 modul poll
        /// </summary>
        public override ResultInfo GetModulType(int timeout, ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            // Same type and firmware reads as GetFirstModulType, but aimed at iAddress cast to a
            // byte instead of 0xFF. strFullFirmware stays empty here too.
            iTorvonixType = 0;
            strFirmware = string.Empty;
            strFullFirmware = string.Empty;

            ResultInfo iResult = null;
            try
            {
                DoubleN iType = _modbus.Read((byte)iAddress, MODBUS_MODULE_TYPE, ReadFunctions.F3_Read_Holding_Registers, 1, Trace, DataTypes.Integer,true, ByteOrders.Low_Reg_High_Byte);
                DoubleN iFirmware = _modbus.Read((byte)iAddress, MODBUS_MODULE_FIRMWARE, ReadFunctions.F3_Read_Holding_Registers, 1, Trace, DataTypes.Integer,true, ByteOrders.Low_Reg_High_Byte);
                iTorvonixType = Convert.ToInt32(iType.Value);
                strFirmware = iFirmware.Value.ToString("0.00");
            }
            catch (TimeoutException)
            {
                iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ComPortTimeout, timeout + " ms", Constants.FuMfcMaster6_GetModulType));
                return iResult;
            }
            catch (Exception ex)
            {
                iResult = ResultInfo.Add(iResult, new ResultInfo(ex, Constants.FuMfcMaster6_GetModuleTypeException));
                return iResult;
            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// F7108 Reset modul
        /// </summary>
        public override ResultInfo ResetModul(ulong iAddress)
        {
            // Writes 1 to MODBUS_FACTORY_RESET (0x270F) at the given address. A rejected write
            // returns a command error that names module, register and value. An exception is
            // merged into the OK result.
            ResultInfo iResult = ResultInfo.OK;
            try
            {
                if (_modbus.WriteRegister((byte)iAddress, MODBUS_FACTORY_RESET, 0x0001, Trace))
                {
                    return iResult;
                }
                return new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + iAddress + Constants.FuMfcMaster6SetPortConfigRegister + (ushort)MODBUS_FACTORY_RESET + Constants.FuMfcMaster6SetPortConfigDValue + 1);
            }
            catch (Exception ex)
            {
                iResult = ResultInfo.Add(iResult, new ResultInfo(ex, Constants.FumfcMaster6_ResetModulException + iAddress));
            }
            return iResult;
        }

        /// <summary>
        /// F7109 Set port configuration
        /// </summary>
        public override ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            // Three paths. Modbus ports go to the base class. PID010V ports get a fixed channel
            // layout plus their PID parameters. Every other type has its config code compared with
            // what the module reports, and the code is rewritten only when the two differ or the
            // read must stop. Inputs are then zeroed, and interrupt-capable ports get their
            // interrupt enable written.
            try
            {
                if (port.Modul == null) { return new ResultInfo(SystemMessageId.ComPortMissing, Constants.FuMfcMaster6SetPortConfigModul, true); }
                if (port.PortType == PortTypes.Modbus) { return base.SetPortConfig(port); }
                if (port.PortType == PortTypes.PID010V)
                {
                    PID010VPortMfc iPid = (PID010VPortMfc)port;
                    ResultInfo iResult1 = ResultInfo.OK;
                    // PID010V modules use fixed channels: 2 for iCurrentState, 5 for the
                    // temperature sub-state and 6 for the mode sub-state. 0x21 and 0x24 are the
                    // codes the helper table uses for NTC_10K and DigitalInterrupt on
                    // temperature-type channels. GetPortValue later reads the PID values from
                    // these same three channels.
                    ushort iCurrentState = MODBUS_EA_2_CONFIG;
                    ushort iSubStateTemperature = MODBUS_EA_5_CONFIG;
                    ushort iSubStateModus = MODBUS_EA_6_CONFIG;
                    // Failures are collected, and the remaining writes still run, so one rejected
                    // register does not skip the others.
                    if (!FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, iSubStateTemperature, 0x0021, port.Trace || Trace))
                    {
                        iResult1 = ResultInfo.Add(iResult1, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + port.Modul.Address + Constants.FuMfcMaster6SetPortConfigRegister + iSubStateTemperature + Constants.FuMfcMaster6SetPortConfigDValue + 0x0021));
                    }
                    if (!FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, iSubStateModus, 0x0024, port.Trace || Trace))
                    {
                        iResult1 = ResultInfo.Add(iResult1, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + port.Modul.Address + Constants.FuMfcMaster6SetPortConfigRegister + iSubStateModus + Constants.FuMfcMaster6SetPortConfigDValue + 0x0024));
                    }
                    // ConfigType 2 selects code 0x91, which the analog table maps to Vernier_Low.
                    // Any other ConfigType selects 0x20, the 0_10V code.
                    if (iPid.ConfigType == 2)
                    {
                        if (!FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, iCurrentState, 0x0091, port.Trace || Trace))
                        {
                            iResult1 = ResultInfo.Add(iResult1, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + port.Modul.Address + Constants.FuMfcMaster6SetPortConfigRegister + iCurrentState + Constants.FuMfcMaster6SetPortConfigDValue + 0x0091));
                        }
                    }
                    else if (!FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, iCurrentState, 0x0020, port.Trace || Trace))
                    {
                        iResult1 = ResultInfo.Add(iResult1, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + port.Modul.Address + Constants.FuMfcMaster6SetPortConfigRegister + iCurrentState + Constants.FuMfcMaster6SetPortConfigDValue + 0x0020));
                    }
                    // PinFreigabe is set to the opposite of FreigabeInt. Unless SetPID010VConfig
                    // returns early, it therefore sees a difference and rewrites
                    // MODBUS_PID_FREIGABEINT during configuration.
                    iPid.PinFreigabe = !iPid.FreigabeInt;
                    iResult1 = ResultInfo.Add(iResult1, SetPID010VConfig(port));
                    return iResult1;
                }

                ResultInfo iResult = ResultInfo.OK;
                // The wanted ConfigType is saved because GetPortConfig overwrites port.ConfigType
                // with what the module reports, and the two are then compared. Example: the port
                // wants NTC_10K and the module reports NTC_20K. The saved value is restored, and
                // 0x21 is written to 0x0834 + MAddress.
                byte iTempConfigType = port.ConfigType;
                ResultInfo iResult2 = GetPortConfig(port);
                // A read result that must stop also forces the rewrite, so a channel whose code
                // could not be read, or was unknown, is configured anyway.
                if (iTempConfigType != port.ConfigType || iResult2.MustStop)
                {
                    port.ConfigType = iTempConfigType;
                    ushort iChannelAddress = (ushort)(MODBUS_EA_BASIS_CONFIG + port.MAddress);
                    int iData = GetPortConfig(port.PortType, port.ConfigType);
                    // A code of 0 means the helper has no entry for this type and ConfigType.
                    // Nothing is written, and an init error names the channel register.
                    if (iData != 0)
                    {
                        if (FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, iChannelAddress, (ushort)iData, port.Trace || Trace))
                        {
                            if (port.PortType == PortTypes.Wmz)
                            {
                                WmzPortMfc iWMZ = (WmzPortMfc)port;
                                if (iWMZ.Liter.Value.HasValue)
                                {                                    
                                    // Liter is sent in tenths: 2.5 becomes 25. The ushort cast
                                    // truncates, so 2.57 gives 25.7 and then 25. Liter is written
                                    // only after the channel code was accepted.
                                    ushort iLiter = (ushort)(((double)(iWMZ.Liter.Value * 10)));
                                    if (!FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, MODBUS_IMPULSE_LITER, iLiter, port.Trace || Trace))
                                    {
                                        iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + port.Modul.Address + Constants.FuMfcMaster6SetPortConfigRegister + MODBUS_IMPULSE_LITER + Constants.FuMfcMaster6SetPortConfigDValue + iLiter));
                                    }
                                }
                            }
                        }
                        else
                        {
                            iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + port.Modul.Address + Constants.FuMfcMaster6SetPortConfigRegister + iChannelAddress + Constants.FuMfcMaster6SetPortConfigDValue + iData));
                        }
                    }
                    else
                    {
                        iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.InitializePortError, Constants.FuMfcMaster6SetPortConfigModul + port.Modul.Address + Constants.FuMfcMaster6SetPortConfigRegister + iChannelAddress + Constants.FuMfcMaster6SetPortConfigDValue + iData));
                    }
                }
                else if (port.Current.IsInput)
                {
                    // When the module already holds the right code, an input port still gets 0
                    // written to its value register, MODBUS_EA_BASIS_VALUE1 + MAddress.
                    iResult = ResultInfo.Add(iResult, SetPort(port, (ushort)0));       
                }
                // The final steps run only if the result so far can continue. They set
                // FSetBaudrateParity, reset the recorded pin value to 0, refresh input ports
                // through SetPortValue, and write the interrupt enable.
                if (iResult.CanContinue)
                {
                    FSetBaudrateParity = true;
                    port.Current.PinValue = 0;
                    if (port.Current.IsInput)
                    {
                        port.SetPortValue();
                    }
                    if (port is IInterruptMfc)
                    {
                        PortConnector iInterruptActive = ((IInterruptMfc)port).InterruptActive;
                        // The interrupt enable is 1 only when InterruptActive has a value above 0.
                        // No value, or 0, writes 0. The target is 0x0C1C + MAddress.
                        iResult = ResultInfo.Add(iResult, this.SetPort(port, (ushort)(iInterruptActive.Value.HasValue ? (iInterruptActive.Value.Value > 0 ? 1 : 0) : 0), MODBUS_EA_BASIS_INTERRUPT_CONFIG));
                    }
                }
                return iResult;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, Constants.FuMfcMaster6SetPortConfigModul);
            }
        }


        private ResultInfo SetPID010VConfig(BasicPortBaseMfc port)
        {
            // Writes the PID settings in a fixed order and stops at the first result that must
            // stop. With no Temperatur value, or with FreigabeExt false, it only writes PID mode
            // 0xFFFF and returns, skipping every parameter and the release register.
            ResultInfo iResult = ResultInfo.OK;
            PID010VPortMfc iPid = (PID010VPortMfc)port;

            if (!iPid.Temperatur.Value.HasValue || !iPid.FreigabeExt)
            {
                if (FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, MODBUS_PID_MODE, 0xFFFF, port.Trace || Trace))
                {
                    return new ResultInfo(SystemMessageId.InitializePort, Constants.FuMfcMaster6_InitModuleCompletePIDMode);
                }
                return new ResultInfo(SystemMessageId.InitializePortError, Constants.FuMfcMaster6_InitModuleCompletePIDMode);
            }
            // Each SetProcessValue call writes only when the connector's Value differs from its
            // last written PinValue, so repeated calls send nothing for parameters that did not
            // change.
            iResult = ResultInfo.Add(iResult, SetProcessValue((byte)port.Modul.Address, MODBUS_PID_P, iPid.ParaP, port.Trace || Trace));
            if (iResult.MustStop) { return iResult; }
            iResult = ResultInfo.Add(iResult, SetProcessValue((byte)port.Modul.Address, MODBUS_PID_I, iPid.ParaI, port.Trace || Trace));
            if (iResult.MustStop) { return iResult; }
            iResult = ResultInfo.Add(iResult, SetProcessValue((byte)port.Modul.Address, MODBUS_PID_D, iPid.ParaD, port.Trace || Trace));
            if (iResult.MustStop) { return iResult; }
            iResult = ResultInfo.Add(iResult, SetProcessValue((byte)port.Modul.Address, MODBUS_PID_AUSGANG_MIN, iPid.OutputMin, port.Trace || Trace));
            if (iResult.MustStop) { return iResult; }
            iResult = ResultInfo.Add(iResult, SetProcessValue((byte)port.Modul.Address, MODBUS_PID_AUSGANG_MAX, iPid.OutputMax, port.Trace || Trace));
            if (iResult.MustStop) { return iResult; }
            iResult = ResultInfo.Add(iResult, SetProcessValue((byte)port.Modul.Address, MODBUS_PID_EINGANG_MIN, iPid.ProcessValueMin, port.Trace || Trace));
            if (iResult.MustStop) { return iResult; }
            iResult = ResultInfo.Add(iResult, SetProcessValue((byte)port.Modul.Address, MODBUS_PID_EINGANG_MAX, iPid.ProcessValueMax, port.Trace || Trace));
            if (iResult.MustStop) { return iResult; }
            iResult = ResultInfo.Add(iResult, SetProcessValue((byte)port.Modul.Address, MODBUS_PID_DOWNPOS, iPid.DownPos, port.Trace || Trace));
            if (iResult.MustStop) { return iResult; }
            iResult = ResultInfo.Add(iResult, SetProcessValue((byte)port.Modul.Address, MODBUS_PID_BEI_AP_START, iPid.StartAtDownPosition, port.Trace || Trace));
            if (iResult.MustStop) { return iResult; }
            iResult = ResultInfo.Add(iResult, SetProcessValue((byte)port.Modul.Address, MODBUS_PID_FREQUENZ, iPid.Frequence, port.Trace || Trace));
            if (iResult.MustStop) { return iResult; }
            iResult = ResultInfo.Add(iResult, SetProcessValue((byte)port.Modul.Address, MODBUS_PID_TEMPERATUR, iPid.Temperatur, port.Trace || Trace));
            if (iResult.MustStop) { return iResult; }

            // The release register is written as 1 or 0 only when FreigabeInt differs from
            // PinFreigabe, a difference SetPortConfig forces during configuration. A successful
            // write records the new state.
            if (iPid.FreigabeInt != iPid.PinFreigabe)
            {
                if (FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, MODBUS_PID_FREIGABEINT, (ushort)(iPid.FreigabeInt == true ? 1 : 0), port.Trace || Trace))
                {
                    iPid.PinFreigabe = iPid.FreigabeInt;
                }
                else
                {
                    iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + port.Modul.Address + Constants.FuMfcMaster6SetPortConfigRegister + MODBUS_PID_FREIGABEINT + Constants.FuMfcMaster6SetPortConfigDValue + (ushort)(iPid.FreigabeInt == true ? 1 : 0)));
                }
                if (iResult.MustStop) { return iResult; }
            }
            // PID mode is written on every call that gets this far, as the byte value of
            // CurrentPortMode. Success mirrors it into PinPortMode.
            if (FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, MODBUS_PID_MODE, (ushort)(byte)iPid.CurrentPortMode, port.Trace || Trace))
            {
                iPid.PinPortMode = iPid.CurrentPortMode;
            }
            else
            {
                iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + port.Modul.Address + Constants.FuMfcMaster6SetPortConfigRegister + MODBUS_PID_MODE + Constants.FuMfcMaster6SetPortConfigDValue + (ushort)(byte)iPid.CurrentPortMode));
            }
            return iResult;
        }
        private ResultInfo SetProcessValue(byte iAddress, ushort iRegister, PortConnector iValue, bool Trace)
        {
            // Writes one PID parameter if it has a value that differs from PinValue. The value
            // passes through ConvertDoubleNToModbusValue with this connector and is then cast to
            // ushort. Success updates PinValue. Failure leaves PinValue unchanged, so the next
            // call tries again, and adds a command error.
            ResultInfo iResult = ResultInfo.OK;
            if (iValue.Value.HasValue && iValue.PinValue != iValue.Value)
            {
                ushort iData = (ushort)ConvertDoubleNToModbusValue(iValue.Value, iValue);
                if (FModbusRTU.WriteRegisterDouble(iAddress, iRegister, iData, Trace))
                {
                    iValue.PinValue = iValue.Value;
                }
                else
                {
                    iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + iAddress + Constants.FuMfcMaster6SetPortConfigRegister + iRegister + Constants.FuMfcMaster6SetPortConfigDValue + iData));
                }
            }
            return iResult;
        }

        /// <summary>
        /// F7110 Get port configuration
        /// </summary>
        public override ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            // Reads the module's view of a port's configuration into the port. For analog, FastDI
            // and temperature-family ports, the config code is mapped back to a ConfigType. For
            // PID010V ports, each PID parameter is read into its connector. Relais and TimeRelais
            // ports have nothing to read and return OK; any other type is an invalid port type.
            if (!_modbus.IsOpen()) { return new ResultInfo(SystemMessageId.PortGetValueFailed, Constants.FuMfcMaster6GetPortConfigOpen); }
            ResultInfo iResult = ResultInfo.OK;
            try
            {
                if (port.Modul == null) { return new ResultInfo(SystemMessageId.ComPortMissing, true); }
                if (port.PortType == PortTypes.Modbus) { return base.GetPortConfig(port); }
                if (port.PortType == PortTypes.Analog || port.PortType == PortTypes.FastDI)
                {
                    double iValue = -1;
                    // Reads 0x0834 + MAddress. The same code can mean different things per family:
                    // 0x24 is DigitalInterrupt_DCF here but DigitalInterrupt for temperature
                    // ports, and 0x25 is ModbusDI_C2 here but WMZ_Pulse_C1_DI there.
                    iResult = this.GetPort(port, out iValue, MODBUS_EA_BASIS_CONFIG);
                    switch ((int)iValue)
                    {
                        case 0x20: //Modbus 0-10V
                            port.ConfigType = (byte)AnalogPortType._0_10V;
                            break;
                        case 0x70: //Digital 0/24V
                            port.ConfigType = (byte)AnalogPortType.Digital_0_24V;
                            break;
                        case 0x80: //Digital 0/10V
                            port.ConfigType = (byte)AnalogPortType.Digital_0_10V;
                            break;
                        case 0x91: //Impuls-Zähler (Low)
                            port.ConfigType = (byte)AnalogPortType.Vernier_Low;
                            break;
                        case 0x90: //Impuls-Zähler (High)
                            port.ConfigType = (byte)AnalogPortType.Vernier_High;
                            break;
                        case 0x24:
                            port.ConfigType = (byte)AnalogPortType.DigitalInterrupt_DCF;
                            break;
                        case 0x25:
                            port.ConfigType = (byte)AnalogPortType.ModbusDI_C2;
                            break;
                        default:
                            // An unknown code leaves ConfigType unchanged and adds an error with
                            // the true flag. SetPortConfig rewrites the channel when that result
                            // must stop.
                            iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.GetPortConfigModulConfigType + iValue + Constants.GetPortConfigModulConfigType2, true));
                            break;
                    }
                }
                else if (port.PortType == PortTypes.Relais || port.PortType == PortTypes.TimeRelais)
                {
                }
                else if (port.PortType == PortTypes.Temperature ||
                      port.PortType == PortTypes.TemperatureCustom || port.PortType == PortTypes.Impuls ||
                      port.PortType == PortTypes.Wmz || port.PortType == PortTypes.Mixing)
                {
                    double iValue = -1;
                    iResult = this.GetPort(port, out iValue, MODBUS_EA_BASIS_CONFIG);
                    switch ((int)iValue)
                    {
                        case 0x28:
                            port.ConfigType = (byte)TemperaturePortType.WMZ_Pulse_C2;
                            double iDebit;
                            // For a WMZ_Pulse_C2 channel the liter setting is read as well. It is
                            // stored in the port's Liter connector only if that read can continue,
                            // and its result is merged either way.
                            ResultInfo iResult2 = this.GetPort(port, out iDebit, MODBUS_IMPULSE_LITER);
                            if (iResult2.CanContinue)
                            {
                                ((WmzPortMfc)port).Liter.SetValueFromPin(iDebit, port.ReadBeforeWrite);
                            }
                            iResult = ResultInfo.Add(iResult, iResult2);
                            break;
                        case 0x25:
                            port.ConfigType = (byte)TemperaturePortType.WMZ_Pulse_C1_DI;
                            break;
                        case 0x22://NTC20K
                            port.ConfigType = (byte)TemperaturePortType.NTC_20K;
                            break;
                        case 0x21: //NTC10K
                            port.ConfigType = (byte)TemperaturePortType.NTC_10K;
                            break;
                        case 0x23: //NTC1K
                            port.ConfigType = (byte)TemperaturePortType.NTC_1K;
                            break;
                        case 0x24: //DigitalInterrupt
                            port.ConfigType = (byte)TemperaturePortType.DigitalInterrupt;
                            break;
                        case 0x20:
                            port.ConfigType = (byte)TemperaturePortType.None;
                            break;
                        case 0x27:
                            port.ConfigType = (byte)TemperaturePortType.DigitalInterrupt_Pulsecounter_C2;
                            break;

                        default:
                            iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.GetPortConfigModulConfigType + iValue + Constants.GetPortConfigModulConfigType2, true));
                            break;
                    }
                }
                else if (port.PortType == PortTypes.PID010V)
                {
                    PID010VPortMfc iPID = (PID010VPortMfc)port;
                    double iValue = 0;
                    // PID parameters are read one at a time. Each connector is updated only when
                    // its own read can continue, and all results are merged, so one failed
                    // register does not stop the others.
                    ResultInfo iResult1 = this.GetPort(port, out iValue, MODBUS_PID_P);
                    if (iResult1.CanContinue)
                    {
                        iPID.ParaP.SetValueFromPin(iValue, port.ReadBeforeWrite);
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                    iResult1 = this.GetPort(port, out iValue, MODBUS_PID_I);
                    if (iResult1.CanContinue)
                    {
                        iPID.ParaI.SetValueFromPin(iValue, port.ReadBeforeWrite);
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                    iResult1 = this.GetPort(port, out iValue, MODBUS_PID_D);
                    if (iResult1.CanContinue)
                    {
                        iPID.ParaD.SetValueFromPin(iValue, port.ReadBeforeWrite);
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                    iResult1 = this.GetPort(port, out iValue, MODBUS_PID_MODE);
                    if (iResult1.CanContinue)
                    {
                        // The mode the module reports is stored only as PinPortMode, cast through
                        // byte to CpuPIDPortModes; CurrentPortMode is not changed.
                        iPID.PinPortMode = (CpuPIDPortModes)(byte)iValue;
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                    iResult1 = this.GetPort(port, out iValue, MODBUS_PID_AUSGANG_MIN);
                    if (iResult1.CanContinue)
                    {
                        iPID.OutputMin.SetValueFromPin(iValue, port.ReadBeforeWrite);
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                    iResult1 = this.GetPort(port, out iValue, MODBUS_PID_AUSGANG_MAX);
                    if (iResult1.CanContinue)
                    {
                        iPID.OutputMax.SetValueFromPin(iValue, port.ReadBeforeWrite);
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                    iResult1 = this.GetPort(port, out iValue, MODBUS_PID_EINGANG_MIN);
                    if (iResult1.CanContinue)
                    {
                        iPID.ProcessValueMin.SetValueFromPin(iValue, port.ReadBeforeWrite);
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                    iResult1 = this.GetPort(port, out iValue, MODBUS_PID_EINGANG_MAX);
                    if (iResult1.CanContinue)
                    {
                        iPID.ProcessValueMax.SetValueFromPin(iValue, port.ReadBeforeWrite);
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                    iResult1 = this.GetPort(port, out iValue, MODBUS_PID_DOWNPOS);
                    if (iResult1.CanContinue)
                    {
                        iPID.DownPos.SetValueFromPin(iValue, port.ReadBeforeWrite);
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                    iResult1 = this.GetPort(port, out iValue, MODBUS_PID_FREQUENZ);
                    if (iResult1.CanContinue)
                    {
                        iPID.Frequence.SetValueFromPin(iValue, port.ReadBeforeWrite);
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                    iResult1 = this.GetPort(port, out iValue, MODBUS_PID_BEI_AP_START);
                    if (iResult1.CanContinue)
                    {
                        iPID.StartAtDownPosition.SetValueFromPin(iValue, port.ReadBeforeWrite);
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                    iResult1 = this.GetPort(port, out iValue, MODBUS_PID_TEMPERATUR);
                    if (iResult1.CanContinue)
                    {
                        iPID.Temperatur.SetValueFromPin(iValue, port.ReadBeforeWrite);
                    }
                    iResult = ResultInfo.Add(iResult, iResult1);

                }
                else
                {
                    iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.InvalidPortType, port.PortType.ToString(), true)); //Invalid PortType
                }
            }
            catch (Exception ex)
            {
                iResult = ResultInfo.Add(iResult, new ResultInfo(ex, Constants.GetPortConfigException));
            }
            return iResult;
        }
        /// <summary>
        /// F7111 Set port mode
        /// </summary>
        public override ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            // Writes the Kombi selection into the port's config register: the partner's MAddress
            // when the mode is Only1Of2, otherwise 0. On success, the pin values of this port and
            // of its partner, if any, are reset to 0.
            if (!_modbus.IsOpen()) { return new ResultInfo(SystemMessageId.PortSetValueFailed, Constants.FuMfcMaster6GetPortConfigOpen); }
            try
            {
                if (port.Modul == null) { return new ResultInfo(SystemMessageId.ComPortMissing, Constants.SetPortModeModulMissing, true); }
                if (port.PortType == PortTypes.Modbus) { return base.SetPortMode(port); }

                ResultInfo iResult = null;
                if (port.CurrentPortMode == KombiPortModes.Only1Of2)
                {
                    iResult = SetPort((BasicPortBaseMfc)port, port.CurrentKombiMAddress, MODBUS_EA_BASIS_CONFIG);
                }
                else
                {
                    iResult = SetPort((BasicPortBaseMfc)port, 0, MODBUS_EA_BASIS_CONFIG);
                }
                if (iResult.CanContinue)
                {
                    port.Current.PinValue = 0;
                    if (port.KombiPort != null)
                    {
                        port.KombiPort.Current.PinValue = 0;
                    }
                }
                return iResult;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, Constants.FuMfcMaster6SetPortModeModul);
            }
        }
        /// <summary>
        /// F7112 Get port mode
        /// </summary>
        public override ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            if (!_modbus.IsOpen()) { return new ResultInfo(SystemMessageId.PortGetValueFailed, Constants.FuMfcMaster6GetPortConfigOpen); }
            try
            {
                if (port.Modul == null) { return new ResultInfo(SystemMessageId.ComPortMissing, Constants.SetPortModeModulMissing, true); }
                if (port.PortType == PortTypes.Modbus) { return base.GetPortMode(port); }
                int iConfigType = (int)AnalogPortType.Vernier_Low;
                double iValue2;
                // Reads the config register back and treats any value above 0 as the MAddress of
                // the selected partner, which marks the mode as Vernier_High.
                ResultInfo iResult = this.GetPort((BasicPortBaseMfc)port, out iValue2, MODBUS_EA_BASIS_CONFIG);
                if (iValue2 > 0)
                {
                    iConfigType = (int)AnalogPortType.Vernier_High;
                }
                if (iResult.CanContinue)
                {
                    // If a port with the read MAddress exists and differs from
                    // CurrentKombiMAddress, the mode is first set to Clear. If the value was above
                    // 0, it then switches to Only1Of2 with that partner. Example: register 3,
                    // current partner 5, gives Only1Of2 with partner 3. A register of 0 that
                    // matches a port at MAddress 0 only clears the mode.
                    KombiPortBaseMfc iPort = (KombiPortBaseMfc)port.Modul.FindMAddress((int)iValue2);
                    if (iPort != null && iPort.MAddress != port.CurrentKombiMAddress)
                    {
                        port.CurrentPortMode = KombiPortModes.Clear;
                        if (iConfigType == (int)AnalogPortType.Vernier_High)
                        {
                            if (Trace)
                            {
                                MsgMfc.SendTraceMessage(iPort, Constants.KombiPortSwitch + port.Modul.Address + Constants.KombiPortSwitch2 + port.MAddress);
                            }
                            port.CurrentKombiMAddress = iPort.MAddress;
                            port.CurrentPortMode = KombiPortModes.Only1Of2;
                        }
                    }
                }
                return iResult;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, Constants.FuMfcMaster6GetPortMode);
            }
        }

        /// <summary>
        /// F7113 Search alle modules
        /// </summary>
        public override string[] GetAllModules()
        {
            // Returns an array of 125 null entries without any bus access.
            return new string[125];
        }

        /// <summary>
        /// F7114 Write port value
        /// </summary>
        public override ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);
        }

        /// <summary>
        /// F7115 Write port value
        /// </summary>
        public override ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            // Writes a value to the module for relay, analog/FastDI and PID010V ports. The steps
            // are an optional read-back whose errors are only reported, then choosing the value,
            // then skipping it if it equals the last written PinValue unless IgnoreSameValue is
            // set, then scaling by type and recording PinValue on success.
            if (_modbus == null || !_modbus.IsOpen()) { return new ResultInfo(SystemMessageId.PortSetValueFailed, Constants.FuMfcMaster6GetPortConfigOpen); }
            try
            {
                if (port.Modul == null) { return new ResultInfo(SystemMessageId.ComPortMissing, Constants.SetPortModeModulMissing, true); }
                if (port.PortType == PortTypes.Modbus) { return base.SetPortValue(port, connector); }
                ResultInfo iResult = null;
                if (port.ReadBeforeWrite)
                {
                    // The read-back refreshes the port from the module before writing. A failure
                    // is sent as a message, does not stop the write, and is merged into the final
                    // result.
                    iResult = GetPortValue(port);
                    if (!iResult.CanContinue)
                    {
                        MsgMfc.SendResult(port, iResult);
                    }
                }
                // A null Value falls back to Current.Min, so a relay with no value is switched to
                // its Min state and written as 0.
                DoubleN iValue = port.Current.Value;
                if (!iValue.HasValue)
                {
                    iValue = (DoubleN)port.Current.Min;
                }
                if (port.PortType == PortTypes.Relais || port.PortType == PortTypes.TimeRelais)
                {
                    if (!port.IgnoreSameValue && iValue == port.Current.PinValue) return ResultInfo.OK;
                    // Relays are on/off. Exactly Min writes 0, and anything else writes 0x64
                    // (100). GetPortValue maps these same raw values back to Min and Max.
                    if (iValue == (DoubleN)port.Current.Min)
                    {
                        iResult = ResultInfo.Add(iResult, SetPort(port, (ushort)0x0));
                    }
                    else
                    {
                        iResult = ResultInfo.Add(iResult, SetPort(port, (ushort)0x64));
                    }
                    if (iResult.CanContinue)
                    {
                        port.Current.PinValue = iValue;
                    }
                    if (port.Trace) { MsgMfc.SendMessage(port, SystemMessageId.CurrentPortValue, iValue.ToString()); }
                    return iResult;
                }
                if (port.PortType == PortTypes.Analog ||
                    port.PortType == PortTypes.FastDI)
                {
                    if (!port.IgnoreSameValue && iValue == port.Current.PinValue) return ResultInfo.OK;
                    switch (port.ConfigType)
                    {
                        case (byte)AnalogPortType._0_10V: //Modbus 0-10V
                            // After a SetPortConfig call has set FSetBaudrateParity, a value above
                            // Max is replaced by Min. The value is then multiplied by 10, so 7.5
                            // becomes 75, before SetPort converts it through
                            // ConvertDoubleNToModbusValue.
                            if (FSetBaudrateParity && iValue.HasValue && iValue.Value > port.Current.Max)
                            {
                                iValue = (DoubleN)port.Current.Min;
                            }
                            iValue = iValue * (DoubleN)10d;
                            iResult = ResultInfo.Add(iResult, SetPort(port, iValue));
                            if (iResult.CanContinue)
                            {
                                port.Current.PinValue = iValue;
                            }
                            if (port.Trace)
                            {
                                MsgMfc.SendMessage(port, SystemMessageId.CurrentPortValue, iValue.ToString());
                            }
                            return iResult;
                        case (byte)AnalogPortType.Vernier_Low: //Impuls-Zähler (Low)
                            // Vernier_Low writes the value truncated to ushort without scaling, so
                            // 12.9 becomes 12.
                            iResult = ResultInfo.Add(iResult, SetPort(port, (ushort)((double)iValue)));
                            if (iResult.CanContinue)
                            {
                                port.Current.PinValue = iValue;
                            }
                            if (port.Trace)
                            {
                                MsgMfc.SendMessage(port, SystemMessageId.CurrentPortValue, iValue.ToString());
                            }
                            return iResult;
                        default:
                            // Any other analog config type returns InvalidPortType without
                            // writing.
                            return new ResultInfo(SystemMessageId.InvalidPortType, port.ConfigType.ToString()); //Invalid PortType
                    }
                }
                if (port.PortType == PortTypes.PID010V)
                {
                    // PID010V ports write their whole parameter set; SetPID010VConfig skips the
                    // parameters that did not change.
                    return SetPID010VConfig(port);
                }
                return new ResultInfo(SystemMessageId.InvalidPortType, port.PortType.ToString(), true); //Invalid PortType
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, Constants.FuMfcMaster6SetPortValueModul);
            }
        }
        ResultInfo SetPort(BasicPortBaseMfc port, DoubleN iValue)
        {
            // Converts through ConvertDoubleNToModbusValue with the port's Current connector, then
            // casts to ushort.
            return SetPort(port, (ushort)ConvertDoubleNToModbusValue(iValue, port.Current));
        }
        /// <summary>
        /// F7116 Write mudel value by input value
        /// </summary>
        ResultInfo SetPort(BasicPortBaseMfc port, ushort iValue)
        {
            // The default target is the first value block, so a port at MAddress 4 is written at
            // 0x0064 + 4 = 0x0068.
            return SetPort(port, iValue, MODBUS_EA_BASIS_VALUE1);
        }
        ResultInfo SetPort(BasicPortBaseMfc port, ushort iValue, ushort iRegisterBase)
        {
            return SetPort(port, iValue, iRegisterBase, port.MAddress);
        }
        ResultInfo SetPort(BasicPortBaseMfc port, ushort iValue, ushort iRegisterBase, ushort iAddress)
        {
            ResultInfo iResult = ResultInfo.OK;
            // Every SetPort overload ends here: the channel register is base plus channel, written
            // to the port's module with 100 as the last argument. A failed write becomes a command
            // error that names module, register and value.
            ushort iChannelAddress = (ushort)(iRegisterBase + iAddress);
            if (!FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, iChannelAddress, iValue, port.Trace || Trace, 100))
            {
                iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + port.Modul.Address + Constants.FuMfcMaster6SetPortConfigRegister + iChannelAddress + Constants.FuMfcMaster6SetPortConfigDValue + iValue));
            }
            return iResult;
        }

        /// <summary>
        /// F7117 Read port value
        /// </summary>
        public override ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            return GetPortValue(port, port.Current);
        }

        /// <summary>
        /// F7118 Read modul port value
        /// </summary>
        public override ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            // Reads a module port and stores the result in its connectors. It branches by port
            // type and then by ConfigType. Most cases read one register through GetPort and pass
            // the raw reading to a SetPortValue helper that handles fault markers and range.
            // Counter types keep running totals across calls, PID010V ports poll their channels on
            // a rotating schedule, and the Current value is traced at the end.
            if (_modbus == null || !_modbus.IsOpen()) { return new ResultInfo(SystemMessageId.PortGetValueFailed, Constants.FuMfcMaster6GetPortConfigOpen); }
            if (port.Modul == null) { return new ResultInfo(SystemMessageId.ComPortMissing, Constants.SetPortModeModulMissing, true); }
            if (port.PortType == PortTypes.Modbus) { return base.GetPortValue(port, connector); }
            ResultInfo iResult = null;
            
            try
            {
                double iValue = 0;                
                double iValue2 = 0;
                double iDebit = 0;
                if (port.PortType == PortTypes.Temperature || port.PortType == PortTypes.Impuls ||
                    port.PortType == PortTypes.Wmz)
                {
                    switch (port.ConfigType)
                    {
                        case (byte)TemperaturePortType.NTC_20K:
                        case (byte)TemperaturePortType.NTC_10K:
                            iResult = GetPort(port, out iValue);
                            // For NTC_20K and NTC_10K, the port's Kalibri value is added before
                            // the range check. The other temperature codes pass no correction.
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, ((TemperaturePortMfc)port).Kalibri.Value);
                            break;
                        case (int)TemperaturePortType.DigitalInterrupt_Pulsecounter_C2:
                            iResult = GetPort(port, out iValue);
                            // Pulse counter C2 readings are multiplied by 10, so a reading of 7 is
                            // stored as 70.
                            iValue *= 10;
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, null);
                            break;
                        case (int)TemperaturePortType.NTC_1K:
                            iResult = GetPort(port, out iValue);
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, null);
                            break;
                        case (int)TemperaturePortType.DigitalInterrupt:
                            iResult = GetPort(port, out iValue);
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, null);
                            break;
                        case (int)TemperaturePortType.WMZ_Pulse_C1_DI:
                            // Reads the channel value as a raw register (iLongInt true skips
                            // conversion) and the 32-bit counter at 0x044D + (MAddress - 1) * 2.
                            // MAddress 2, for example, reads 0x044F and 0x0450.
                            iResult = GetPort(port, out iValue, MODBUS_EA_BASIS_VALUE1, port.MAddress, port.Current, 1, false, true);
                            
                            iResult = ResultInfo.Add(iResult, GetPort(port, out iValue2, MODBUS_EA_1_VALUE1_SUM, (ushort)((port.MAddress-1) * 2), port.Current, 2, false, true));
                            ImpulsPortMfc iImpulsPort1 = (ImpulsPortMfc)port;                            
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, null); // IO-Value is set before gleams are manipulated
                            // Total_Impulse receives the merged result and the raw counter; the
                            // totalling for this type is done inside ImpulsPortMfc.
                            iImpulsPort1.Total_Impulse(iResult, iValue2);
                            // Note possibility for auto reset by set value!
                            if (iImpulsPort1.Reset.Value == (DoubleN)iImpulsPort1.Reset.Max)
                            {
                                // A Reset connector at its Max requests a counter clear: 1 is
                                // written to 0x238C + MAddress, so MAddress 2 gives 0x238E.
                                // Resetted records whether that write succeeded.
                                ushort iAddress = (ushort)(MODBUS_EA_ALL_RESET_SUM + port.MAddress);
                                bool iReset = _modbus.WriteRegister((byte)port.Modul.Address, iAddress, 1, port.Trace || Trace);
                                iImpulsPort1.Resetted = iReset;
                            }
                            break;

                        case (int)TemperaturePortType.WMZ_Pulse_C2:
                            // WMZ_Pulse_C2 keeps two running totals. Total comes from the second
                            // blocks. DFTotal comes from the first blocks scaled by Liter. Each
                            // total is built from the module counter and the counter value stored
                            // on the previous call (TotStart, DFTotStart).
                            WmzPortMfc iWMZPort = (WmzPortMfc)port;
                            // --------------- Absolutwert ------------------
                            iResult = GetPort(port, out iValue, MODBUS_EA_BASIS_VALUE2, port.MAddress, port.Current, 1, false, true); //Wert aus EA-Memory/Register holen
                            // The counter for the absolute total is read from 0x04B1 + (MAddress -
                            // 1) * 2 as 32 bits, without conversion.
                            iResult = ResultInfo.Add(iResult, GetPort(port, out iValue2, MODBUS_EA_1_VALUE2_SUM, (ushort)((port.MAddress - 1) * 2), port.Current, 2, false, true)); //Wert aus EA-Memory/Register holen
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, null);
                            if (!iResult.CanContinue)
                            {
                                break;
                            }
                            // After a counter clear, the module counter becomes the new total.
                            // Resetted is left set here so the debit part below also restarts, and
                            // it is cleared there.
                            if(iWMZPort.Resetted)
                            {
                                iValue = iValue2;
                                if (port.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "W" + iValue.ToString(), false);
                                }
                            }
                            else
                            {
                                // Otherwise the total grows by the counter's increase. Example:
                                // Total 500, TotStart 120, counter 150 adds 30 to give 530. If the
                                // counter has fallen below TotStart, say to 30, the whole counter
                                // is added, giving 530 again. With no TotStart yet, the counter is
                                // added in full.
                                iValue = 0;
                                if (iWMZPort.Total.Value.HasValue) // If last valid was measured
                                {
                                    iValue = iWMZPort.Total.Value.Value;
                                }
                                if (iWMZPort.TotStart.Value.HasValue) // If there ever was a valid measurement
                                {
                                    if (iWMZPort.TotStart.Value.Value > iValue2)
                                    {
                                        iValue += iValue2;
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "F" + iValue.ToString() + "S" + iWMZPort.TotStart.Value.Value.ToString() + "C" + iValue2.ToString(), false);
                                        }
                                    }
                                    else
                                    {
                                        iValue += (iValue2 - iWMZPort.TotStart.Value.Value);
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "M" + iValue.ToString() + "S" + iWMZPort.TotStart.Value.Value.ToString() + "C" + iValue2.ToString(), false);
                                        }
                                    }
                                }
                                else
                                {
                                    iValue += iValue2;
                                    if (port.Trace)
                                    {
                                        MsgMfc.SendTraceMessage(port, "T" + iValue.ToString() + "C" + iValue2.ToString(), false);
                                    }
                                }
                            }
                            iWMZPort.Total.SetValueFromPin(iValue, port.ReadBeforeWrite);
                            // The current counter is stored as the start point for the difference
                            // on the next call.
                            iWMZPort.TotStart.SetValueFromPin(iValue2, port.ReadBeforeWrite);

                            // Debit
                            iResult = GetPort(port, out iValue, MODBUS_EA_BASIS_VALUE1, port.MAddress, port.Current, 1, false, true); //Wert aus EA-Memory/Register holen
                            // 0x044C + 1 + (MAddress - 1) * 2 is the same register as
                            // EA_n_VALUE1_SUM for channel n, read as 32 bits.
                            iResult = ResultInfo.Add(iResult, GetPort(port, out iValue2, MODBUS_EA_BASIS_VALUE1_SUM + 1, (ushort)((port.MAddress - 1) * 2), port.Current, 2, false, true)); //Wert aus EA-Memory/Register holen

                            if (iWMZPort.Liter.Value.HasValue)
                            {
                                // When Liter has a value, both the rate and its counter are
                                // multiplied by it, so 40 impulses at 2.5 give 100.
                                iValue     = iValue  * iWMZPort.Liter.Value.Value;
                                iValue2    = iValue2 * iWMZPort.Liter.Value.Value;
                            }
                            // The scaled rate goes to DFCurrent, not Current. A failure here ends
                            // the case before DFTotal is touched.
                            iResult = SetPortValue(iWMZPort.DFCurrent, iValue, iResult, port.ReadBeforeWrite, null);
                            if (!iResult.CanContinue)
                            {
                                break;
                            }
                            if (iWMZPort.Resetted)
                            {
                                // The debit part completes the reset: it clears Resetted and sets
                                // the Reset connector back to Min, so later calls accumulate
                                // again.
                                iWMZPort.Resetted = false;
                                iValue = iValue2;
                                iWMZPort.Reset.Value = (DoubleN)iWMZPort.Reset.Min;
                                if (port.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "W" + iValue.ToString(), false);
                                }
                            }
                            else
                            {
                                iValue = 0;
                                if (iWMZPort.DFTotal.Value.HasValue) // If last valid was measured
                                {
                                    iValue = iWMZPort.DFTotal.Value.Value;
                                }
                                if (iWMZPort.DFTotStart.Value.HasValue) // If there ever was a valid measurement
                                {
                                    if (iWMZPort.DFTotStart.Value.Value > iValue2)
                                    {
                                        iValue += iValue2;
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "F" + iValue.ToString() + "S" + iWMZPort.DFTotStart.Value.Value.ToString() + "C" + iValue2.ToString(), false);
                                        }
                                    }
                                    else
                                    {
                                        iValue += (iValue2 - iWMZPort.DFTotStart.Value.Value);
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "M" + iValue.ToString() + "S" + iWMZPort.DFTotStart.Value.Value.ToString() + "C" + iValue2.ToString(), false);
                                        }
                                    }
                                }
                                else
                                {
                                    iValue += iValue2;
                                    if (port.Trace)
                                    {
                                        MsgMfc.SendTraceMessage(port, "T" + iValue.ToString() + "C" + iValue2.ToString(), false);
                                    }
                                }
                            }
                            iWMZPort.DFTotal.SetValueFromPin(iValue, port.ReadBeforeWrite);
                            iWMZPort.DFTotStart.SetValueFromPin(iValue2, port.ReadBeforeWrite);
                            // Note possibility for auto reset by set value!
                            if (iWMZPort.Reset.Value == (DoubleN)iWMZPort.Reset.Max)
                            {
                                // Same clear request as for WMZ_Pulse_C1_DI: 1 is written to
                                // 0x238C + MAddress, and success sets Resetted for the next call.
                                ushort iAddress = (ushort)(MODBUS_EA_ALL_RESET_SUM + port.MAddress);
                                bool iReset = FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, iAddress, 1, port.Trace || Trace);
                                iWMZPort.Resetted = iReset;
                            }
                            break;

                        case (int)TemperaturePortType.None:
                            // For unconfigured and unknown types, InvalidPortType is reported only
                            // while the NullReason is not yet ConfigError. Later calls still set
                            // the ConfigError null value but repeat no error.
                            if (port.Current.NullReason != NullReasons.ConfigError)
                            {
                                iResult = new ResultInfo(SystemMessageId.InvalidPortType, TemperaturePortType.None.ToString()); // nicht initialisiert
                            }
                            port.Current.SetValueFromPin(NullReasons.ConfigError, port.ReadBeforeWrite);
                            break;
                        default:
                            if (port.Current.NullReason != NullReasons.ConfigError)
                            {
                                iResult = new ResultInfo(SystemMessageId.InvalidPortType, port.ConfigType.ToString()); //Invalid PortType
                            }
                            port.Current.SetValueFromPin(NullReasons.ConfigError, port.ReadBeforeWrite);
                            break;

                    }
                }
                else if (port.PortType == PortTypes.TemperatureCustom)
                {
                    // TemperatureCustom readings go through the port's scale list. -272 and -273
                    // are the sensor and input markers. Any other reading is multiplied by 10,
                    // converted by ConvertLine, corrected by Kalibri and range-checked. A null
                    // ConvertLine result is stored as it comes. With fewer than two scale entries
                    // the value is NoLine.
                    DoubleN iLine = NullReasons.NoLine;
                    TemperaturePortCustomMfc iTemp = (TemperaturePortCustomMfc)port;
                    iResult = GetPort(port, out iValue);
                    if(iResult.MustStop)
                    {
                        // A read that must stop sets CommunicationError at once and returns,
                        // without the one-miss grace the shared helper gives other types.
                        port.Current.SetValueFromPin(NullReasons.CommunicationError, port.ReadBeforeWrite);
                        return iResult;
                    }
                    if (iValue == -272) //Sensor not connected
                    {
                        if (port.Current.NullReason != NullReasons.NoInputSensor)
                        {
                            iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.SensorNotConnected, true));
                        }
                        port.Current.SetValueFromPin(NullReasons.NoInputSensor, port.ReadBeforeWrite);
                    }
                    else if (iValue == -273) //Input not connected
                    {
                        if (port.Current.NullReason != NullReasons.NoInputResult)
                        {
                            iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.InputNotConnected, true));
                        }
                        port.Current.SetValueFromPin(NullReasons.NoInputResult, port.ReadBeforeWrite);
                    }
                    else if (iTemp.ScaleList.Count > 1) //Note conditions in ConvertLine!
                    {
                        iValue *= 10;
                        iLine = iTemp.ScaleList.ConvertLine(iValue, port.Current.DecimalPlaces);
                        if (iLine.HasValue)
                        {
                            if (port.Trace)
                            {
                                MsgMfc.SendTraceMessage(this, "toline:" + iLine.Value + "calc:" + iValue + Constants.TraceMessageEnd); // debug message
                            }
                            DoubleN iCorrection = iTemp.Kalibri.Value;
                            if (iCorrection != null && iCorrection.HasValue)
                            {
                                iLine += iCorrection.Value; //!Korrekturwert
                            }
                            // No tolerance band applies here: anything outside Min..Max is
                            // OutOfRange.
                            if (iLine < port.Current.Min || iLine > port.Current.Max)
                            {
                                port.Current.SetValueFromPin(NullReasons.OutOfRange, port.ReadBeforeWrite);
                                iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ValueOutOfRange, new string[] { iLine.ToString(), port.GetModulInfo() }, true)); //Wert außerhalb des Bereichs
                            }
                            else
                            {
                                port.Current.SetValueFromPin(iLine, port.ReadBeforeWrite);
                            }
                        }
                        else
                        {
                            if (port.Trace)
                            {
                                MsgMfc.SendTraceMessage(this, "NullReason:" + iValue + Constants.TraceMessageEnd); // debug message
                            }
                            port.Current.SetValueFromPin(iLine, port.ReadBeforeWrite);
                        }
                    }
                    else
                    {
                        port.Current.SetValueFromPin(NullReasons.NoLine, port.ReadBeforeWrite);
                    }
                }
                else if (port.PortType == PortTypes.Analog ||
                    port.PortType == PortTypes.FastDI)
                {
                    switch (port.ConfigType)
                    {
                        case (byte)AnalogPortType._0_10V: //Modbus 0-10V
                            iResult = GetPort(port, out iValue);
                            // 0-10V channels are read in tenths, so a raw 75 becomes 7.5. This
                            // case and Vernier_Low use the four-argument helper, which treats -1
                            // as an unconnected output and applies no correction.
                            iValue = iValue /10;
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite);
                            break;
                        case (byte)AnalogPortType.Digital_0_24V: //Digital
                            iResult = GetPort(port, out iValue);
                            // Digital 0/24V is also divided by 10, so 240 gives 24.
                            iValue = iValue / 10;
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, null);
                            break;
                        case (byte)AnalogPortType.Digital_0_10V:
                            iResult = GetPort(port, out iValue);
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, null);
                            break;
                        case (byte)AnalogPortType.Vernier_Low: //Impuls-Zähler (Low)
                            iResult = GetPort(port, out iValue);
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite);
                            break;
                        case (byte)AnalogPortType.Vernier_High: //Impuls-Zähler (High)
                            iResult = GetPort(port, out iValue);
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, null);
                            break;
                        case (byte)AnalogPortType.DigitalInterrupt_DCF:
                            iResult = GetPort(port, out iValue);
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, null);
                            break;
                        case (byte)AnalogPortType.ModbusDI_C2:
                            // ModbusDI_C2 keeps Total and TotStart from the 32-bit counter at
                            // 0x044D + (MAddress - 1) * 2 in the same way as the WMZ totals. After
                            // a counter clear it resets Resetted and Reset itself.
                            iResult = GetPort(port, out iValue, MODBUS_EA_BASIS_VALUE1, port.MAddress, port.Current, 1, false, true); //Wert aus EA-Memory/Register holen
                            iResult = ResultInfo.Add(iResult, GetPort(port, out iValue2, MODBUS_EA_1_VALUE1_SUM, (ushort)((port.MAddress - 1) * 2), port.Current, 2, false, true)); //Wert aus EA-Memory/Register holen
                            AnalogPortMfc iAnalogPort = (AnalogPortMfc)port;
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, null);
                            if (!iResult.CanContinue)
                            {
                                break;
                            }
                            if (iAnalogPort.Resetted)
                            {
                                iAnalogPort.Resetted = false;
                                iValue = iValue2;
                                iAnalogPort.Reset.Value = (DoubleN)iAnalogPort.Reset.Min;
                                if (port.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "W" + iValue.ToString(), false);
                                }
                            }
                            else
                            {
                                iValue = 0;
                                if (iAnalogPort.Total.Value.HasValue) // If last valid was measured
                                {
                                    iValue = iAnalogPort.Total.Value.Value;
                                }
                                if (iAnalogPort.TotStart.Value.HasValue) // If there ever was a valid measurement
                                {
                                    if (iAnalogPort.TotStart.Value.Value > iValue2)
                                    {
                                        iValue += iValue2;
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "F" + iValue.ToString() + "S" + iAnalogPort.TotStart.Value.Value.ToString() + "C" + iValue2.ToString(), false);
                                        }
                                    }
                                    else
                                    {
                                        iValue += (iValue2 - iAnalogPort.TotStart.Value.Value);
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "M" + iValue.ToString() + "S" + iAnalogPort.TotStart.Value.Value.ToString() + "C" + iValue2.ToString(), false);
                                        }
                                    }
                                }
                                else
                                {
                                    iValue += iValue2;
                                    if (port.Trace)
                                    {
                                        MsgMfc.SendTraceMessage(port, "T" + iValue.ToString() + "C" + iValue2.ToString(), false);
                                    }
                                }
                            }
                            iAnalogPort.Total.SetValueFromPin(iValue, port.ReadBeforeWrite);
                            iAnalogPort.TotStart.SetValueFromPin(iValue2, port.ReadBeforeWrite);

                            // Note possibility for auto reset by set value!
                            if (iAnalogPort.Reset.Value == (DoubleN)iAnalogPort.Reset.Max)
                            {
                                ushort iAddress = (ushort)(MODBUS_EA_ALL_RESET_SUM + port.MAddress);
                                bool iReset = FModbusRTU.WriteRegisterDouble((byte)port.Modul.Address, iAddress, 1, port.Trace || Trace);
                                iAnalogPort.Resetted = iReset;
                            }
                            break;

                        case (int)AnalogPortType.None:
                            if (port.Current.NullReason != NullReasons.ConfigError)
                            {
                                iResult = new ResultInfo(SystemMessageId.InvalidPortType, AnalogPortType.None.ToString()); // nicht initialisiert
                            }
                            port.Current.SetValueFromPin(NullReasons.ConfigError, port.ReadBeforeWrite);
                            break;
                        default:
                            if (port.Current.NullReason != NullReasons.ConfigError)
                            {
                                iResult = new ResultInfo(SystemMessageId.InvalidPortType, port.ConfigType.ToString()); //Invalid PortType
                            }
                            port.Current.SetValueFromPin(NullReasons.ConfigError, port.ReadBeforeWrite);
                            break;
                        
                    }
                }
                else if (port.PortType == PortTypes.Mixing)
                {
                    MixingPortMfc iMixer = (MixingPortMfc)port;
                    switch (port.ConfigType)
                    {
                        // Every mixing config type reads one register and applies Kalibri; Hot,
                        // Args, Mixing_Durchgang, Cold and Rücklauf are handled identically.
                        case (int)MixingPortType.Hot:
                        case (int)MixingPortType.Args:
                        case (int)MixingPortType.Mixing_Durchgang:
                            iResult = GetPort(port, out iValue);
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, iMixer.Kalibri.Value);
                            break;
                        case (int)MixingPortType.Cold:
                            iResult = GetPort(port, out iValue);
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, iMixer.Kalibri.Value);
                            break;
                        case (int)MixingPortType.Rücklauf:
                            iResult = GetPort(port, out iValue);
                            iResult = SetPortValue(port.Current, iValue, iResult, port.ReadBeforeWrite, iMixer.Kalibri.Value);
                            break;
                        case (int)MixingPortType.None:
                            if (port.Current.NullReason != NullReasons.ConfigError)
                            {
                                iResult = new ResultInfo(SystemMessageId.InvalidPortType, MixingPortType.None.ToString()); // nicht initialisiert
                            }
                            port.Current.SetValueFromPin(NullReasons.ConfigError, port.ReadBeforeWrite);
                            break;
                        default:
                            if (port.Current.NullReason != NullReasons.ConfigError)
                            {
                                iResult = new ResultInfo(SystemMessageId.InvalidPortType, port.ConfigType.ToString()); //Invalid PortType
                            }
                            port.Current.SetValueFromPin(NullReasons.ConfigError, port.ReadBeforeWrite);
                            break;

                    }
                }
                else if(port.PortType == PortTypes.PID010V)
                {
                    // The counter is read once and written back at the end. Current (channel 5,
                    // 0x0069) is read on every call, Ventil (channel 2, 0x0066) when the counter
                    // is even, and Stroemung (channel 6, 0x006A) when it is divisible by 3. Count
                    // 0 reads all three. Then 1 reads only Current, 2 adds Ventil, 3 Stroemung, 4
                    // Ventil, 5 nothing extra, and 6 both, resetting to 0, so calls then cycle
                    // through 1 to 6.
                    int iCounter = FPidCounter;
                    PID010VPortMfc iPID = (PID010VPortMfc)port;
                    if (iPID.Trace)
                    {
                        LogMfc.Debug(Constants.FuMfcMaster6GetPortValue);
                    }
                    iResult = GetPort(port, out iValue, MODBUS_EA_BASIS_VALUE1, 0x0005);
                    iResult = SetPortValue(iPID.Current, iValue, iResult, port.ReadBeforeWrite, null);
                    // A result that must stop returns before FPidCounter is advanced, so the next
                    // call repeats the same step.
                    if (iResult.MustStop) { return iResult; }
                    if (iCounter % 2 == 0)
                    {
                        if (iPID.Trace)
                        {
                            LogMfc.Debug(Constants.FuMfcMaster6GetPortValuePort2);
                        }
                        // Ventil uses the four-argument helper: -1 means no output, and no
                        // correction is applied.
                        ResultInfo iResultVentil = GetPort(port, out iValue, MODBUS_EA_BASIS_VALUE1, 0x0002, iPID.Ventil);
                        iResultVentil = SetPortValue(iPID.Ventil, iValue, iResultVentil, port.ReadBeforeWrite);
                        iResult = ResultInfo.Add(iResult, iResultVentil);
                        if (iResult.MustStop) { return iResult; }
                    }
                    if (iCounter % 3 == 0)
                    {
                        if (iPID.Trace)
                        {
                            LogMfc.Debug(Constants.FuMfcMaster6GetPortValuePort6);
                        }
                        ResultInfo iResultStroemung = GetPort(port, out iValue, MODBUS_EA_BASIS_VALUE1, 0x0006, iPID.Stroemung);
                        iResultStroemung = SetPortValue(iPID.Stroemung, iValue, iResultStroemung, port.ReadBeforeWrite, null);
                        iResult = ResultInfo.Add(iResult, iResultStroemung);
                        if (iResult.MustStop) { return iResult; }
                        if (iCounter >= (2 * 3))
                        {
                            iCounter = 0;
                        }
                    }
                    iCounter++;
                    FPidCounter = iCounter;
                }
                else if (port.PortType == PortTypes.Relais ||
                    port.PortType == PortTypes.TimeRelais)
                {
                    iResult = GetPort(port, out iValue);
                    if (iResult.CanContinue)
                    {
                        // Relay readings must be exactly 100 or 0, which map to Max and Min.
                        // Anything else is out of range, reported only while the NullReason is not
                        // already OutOfRange.
                        if (iValue == 100)
                        {
                            port.Current.SetValueFromPin(port.Current.Max, port.ReadBeforeWrite);
                        }
                        else if (iValue == 0)
                        {
                            port.Current.SetValueFromPin(port.Current.Min, port.ReadBeforeWrite);
                        }
                        else
                        {
                            if (port.Current.NullReason != NullReasons.OutOfRange)
                            {
                                iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ValueOutOfRange, new string[] { iValue.ToString(), port.GetModulInfo() }, true)); // Wert außerhalb des Bereichs von iValue: port
                            }
                            port.Current.SetValueFromPin(NullReasons.OutOfRange, port.ReadBeforeWrite);
                        }
                    }
                    else
                    {
                        // A failed relay read sets CommunicationError at once.
                        port.Current.SetValueFromPin(NullReasons.CommunicationError, port.ReadBeforeWrite);
                    }
                }
                else
                {
                    iResult = new ResultInfo(SystemMessageId.InvalidPortType, port.PortType.ToString(), true); //Invalid PortType
                }

            }
            catch (Exception ex)
            {
                iResult = ResultInfo.Add(iResult, new ResultInfo(ex, Constants.FuMfcMaster6GetPortValueException));
            }
            if (port.Trace)
            {
                MsgMfc.SendMessage(port, SystemMessageId.CurrentPortValue, port.Current.Value.ToString());
            }
            return iResult;
        }

        ResultInfo GetPort(BasicPortBaseMfc port, out double iValue)
        {
            // Default read: first value block at 0x0064 + MAddress, one register, converted with
            // port.Current.
            return GetPort(port, out iValue, MODBUS_EA_BASIS_VALUE1);
        }

        ResultInfo GetPort(BasicPortBaseMfc port, out double iValue, ushort iRegisterBase)
        {
            return GetPort(port, out iValue, iRegisterBase, port.MAddress);
        }

        ResultInfo GetPort(BasicPortBaseMfc port, out double iValue, ushort iRegister, ushort iAddress)
        {
            // Passes a register count of 1 to the overload that takes iRegisterCount.
            return GetPort(port, out iValue, iRegister, iAddress, (ushort)1);
        }

        ResultInfo GetPort(BasicPortBaseMfc port, out double iValue, ushort iRegister, ushort iAddress, PortConnector connector)
        {
            // Reads one register and converts it through the given connector instead of
            // port.Current; the PID Ventil and Stroemung reads use this.
            return GetPort(port, out iValue, iRegister, iAddress, connector, 1, true, false);
        }

        ResultInfo GetPort(BasicPortBaseMfc port, out double iValue, ushort iRegister, ushort iAddress, ushort iRegisterCount)
        {
            // Forwards to the full overload with port.Current, one register and conversion
            // enabled.
            return GetPort(port, out iValue, iRegister, iAddress, port.Current, 1, true, false);
        }

        /// <summary>
        /// Single read path. A count of 2 reads a 32-bit Integer, 4 an Integer64, and anything else
        /// one Register, all as F3 holding registers with the low register first. Unless iLongInt
        /// is set, ConvertModbusValueToDoubleN converts the raw value, but -32768 and -32767 pass
        /// through unchanged so the SetPortValue helpers can recognise them. Any exception becomes
        /// a CommunicationError reading with iValue 0, and that null reason produces a command
        /// error result.
        /// </summary>
        ResultInfo GetPort(BasicPortBaseMfc port, out double iValue, ushort iRegister, ushort iAddress, PortConnector connector, ushort iRegisterCount, bool plusTemperatur, bool iLongInt)
        {
            ResultInfo iResult = ResultInfo.OK;
            DoubleN iReadValue;
            ushort iChannelAddress = (ushort)(iRegister + iAddress);
            try
            {
                DataTypes iDataType = DataTypes.Register;
                if (iRegisterCount == 2)
                {
                    iDataType = DataTypes.Integer;
                }
                else if (iRegisterCount == 4)
                {
                    iDataType = DataTypes.Integer64;
                }
                iReadValue = FModbusRTU.ReadDouble((byte)port.Modul.Address, iChannelAddress, ReadFunctions.F3_Read_Holding_Registers, iRegisterCount, port.Trace || Trace, iDataType, true, ByteOrders.Low_Reg_High_Byte);
                if (!iLongInt && iReadValue != short.MinValue && iReadValue != short.MinValue + 1)
                {
                    iReadValue = ConvertModbusValueToDoubleN(iReadValue, connector);
                }
                iValue = iReadValue.Value;
            }
            catch (Exception)
            {
                iReadValue = NullReasons.CommunicationError;
                iValue = 0;
            }
            if (iReadValue.NullReason == NullReasons.CommunicationError)
            {
                iResult = ResultInfo.Add(iResult, new ResultInfo(SystemMessageId.ComPortCommandError, Constants.FuMfcMaster6SetPortConfigModul + port.Modul.Address + Constants.FuMfcMaster6SetPortConfigRegister + iChannelAddress + Constants.FuMfcMaster6SetPortConfigDValue + iValue));
            }
            return iResult;
        }

        public DoubleN[] ReadRegister(byte address, ushort register, ushort count)
        {
            // Public helpers for direct register access. Each returns null or false when the
            // connection is closed, instead of sending.
            if (!_modbus.IsOpen()) { return null; }
            return FModbusRTU.ReadMultiDouble(address, ReadFunctions.F3_Read_Holding_Registers, register, count, true);
        }
        public DoubleN ReadInteger(byte address, ushort register)
        {
            if (!_modbus.IsOpen()) { return null; }
            // Reads two registers as a 32-bit integer, low register first, with true in the trace
            // position and false where GetPort passes true.
            return FModbusRTU.ReadDouble(address, register, ReadFunctions.F3_Read_Holding_Registers, 2, true, DataTypes.Integer, false, ByteOrders.Low_Reg_High_Byte);
        }/// <summary>
        /// Write single Register
        /// </summary>
        public bool WriteRegister(byte address, ushort register, ushort value)
        {
            if (!_modbus.IsOpen()) { return false; }
            // Writes one register with true in the trace position; the boolean result is returned
            // unchanged.
            return FModbusRTU.WriteRegisterDouble(address, register, value, true);
        }
        #region //not revised
        /// <summary>
        /// Helper for sensor inputs, checking in this order. A result that must stop marks a
        /// communication error through the grace helper below. -32768 means no sensor and -32767 no
        /// input, each reported only when first seen. Otherwise the correction is added and the
        /// value checked against the port's tolerances. Example: Min 0, Max 100, tolerance up 5:
        /// 103 is clamped to 100, while 106 becomes OutOfRange.
        /// </summary>
        ResultInfo SetPortValue(PortConnector connector, double value, ResultInfo result, bool readBeforeWrite, DoubleN correction)
        {
            if (result.MustStop)
            {
                SetPortValue(connector, NullReasons.CommunicationError, readBeforeWrite);
                return result;
            }
            if (value == short.MinValue)
            {
                if (connector.NullReason != NullReasons.NoInputSensor)
                {
                    result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.SensorNotConnected, true)); // Temperatursensor nicht angeschlossen!
                }
                SetPortValue(connector, NullReasons.NoInputSensor, readBeforeWrite);
            }
            else if (value == short.MinValue + 1)
            {
                if (connector.NullReason != NullReasons.NoInputResult)
                {
                    result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.InputNotConnected, true));
                }
                SetPortValue(connector, NullReasons.NoInputResult, readBeforeWrite);
            }
            else
            {
                if (correction != null && correction.HasValue)
                {
                    value += correction.Value; //!Korrekturwert
                }
                if (value < connector.Min || value > connector.Max)
                {
                    // Inside the tolerance band the value is clamped to the nearer limit instead
                    // of being rejected.
                    if (value < connector.Min - connector.Port.OutOfRangeToleranceDown || value > connector.Max + connector.Port.OutOfRangeToleranceUp)
                    {
                        SetPortValue(connector, NullReasons.OutOfRange, readBeforeWrite);
                        result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ValueOutOfRange, new string[] { value.ToString(), connector.Port.GetModulInfo() }, true)); //Wert außerhalb des Bereichs
                    }
                    else
                    {
                        if (value < connector.Min)
                        {
                            // Setting SetNull to false after a usable value gives the static
                            // helper its one-miss grace again.
                            connector.SetNull = false;
                            value = connector.Min;
                            connector.SetValueFromPin(value, readBeforeWrite);
                        }
                        else
                        {
                            connector.SetNull = false;
                            value = connector.Max;
                            connector.SetValueFromPin(value, readBeforeWrite);
                        }
                    }
                }
                else
                {
                    connector.SetValueFromPin(value, readBeforeWrite);
                    connector.SetNull = false;
                }
            }
            return result;
        }
        /// <summary>
        /// Applies a null reason only on the second call in a row. The first call sets SetNull and
        /// leaves the last value in place, so a single failed read does not blank the port. While
        /// SetNull stays true, every further call applies the reason.
        /// </summary>
        private static void SetPortValue(PortConnector connector, NullReasons reason, bool readBeforeWrite)
        {
            if (connector.SetNull)
            {
                connector.SetValueFromPin(reason, readBeforeWrite);
                return;
            }
            else
            {
                connector.SetNull = true;
            }
        }

        /// <summary>
        /// Variant for outputs and counters. A result that must stop sets CommunicationError at
        /// once. -1 means no output connected and is reported when first seen. Any value outside
        /// Min..Max is OutOfRange, with no tolerance and no correction.
        /// </summary>
        ResultInfo SetPortValue(PortConnector connector, double value, ResultInfo result, bool readBeforeWrite)
        {
            if (result.MustStop)
            {
                connector.SetValueFromPin(NullReasons.CommunicationError, readBeforeWrite);
                return result;
            }
            if (value == -1)
            {
                if (connector.NullReason != NullReasons.NoOutputResult)
                {
                    result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.OutputNotConnected, true));
                }
                connector.SetValueFromPin(NullReasons.NoOutputResult, readBeforeWrite);
            }
            else
            {
                if (value < connector.Min || value > connector.Max)
                {
                    connector.SetValueFromPin(NullReasons.OutOfRange, readBeforeWrite);
                    result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ValueOutOfRange, new string[] { value.ToString(), connector.Port.GetModulInfo() }, true)); //Wert außerhalb des Bereichs
                }
                else
                {
                    connector.SetValueFromPin(value, readBeforeWrite);
                }
            }
            return result;
        }
        #endregion
        #region //Help functions
        /// <summary>
        /// Reverse of the code mapping in GetPortConfig(BasicPortBaseMfc): turns a ConfigType into
        /// the code SetPortConfig writes. A return of 0 means no code exists, and the caller then
        /// writes nothing. The analog and temperature tables reuse 0x24 and 0x25 with different
        /// meanings.
        /// </summary>
        private int GetPortConfig(PortTypes iType, byte iConfigType)
        {
            if (iType == PortTypes.Analog || iType == PortTypes.FastDI)
            {
                switch (iConfigType)
                {
                    case (int)AnalogPortType._0_10V: // 0x20:
                        return 0x20;
                    case (int)AnalogPortType.Digital_0_24V: //Modbus 0/24V
                        return 0x70;
                    case (int)AnalogPortType.Digital_0_10V: //Modbus 0-10V
                        return 0x80;
                    case (int)AnalogPortType.Vernier_Low: //Impuls-Zähler (Low)
                        return 0x91;
                    case (int)AnalogPortType.Vernier_High: //Impuls-Zähler (High)
                        return 0x90;
                    case (int)AnalogPortType.ModbusDI_C2:
                        return 0x25;
                    case (int)AnalogPortType.DigitalInterrupt_DCF:
                        return 0x24;
                    default:
                        return 0;
                }

            }
            else if (iType == PortTypes.Temperature ||
             iType == PortTypes.TemperatureCustom ||
             iType == PortTypes.Impuls ||
             iType == PortTypes.Wmz ||
             iType == PortTypes.Mixing)
            {
                switch (iConfigType)
                {
                    case (int)TemperaturePortType.NTC_20K:
                        return 0x22;
                    case (int)TemperaturePortType.NTC_10K:
                        return 0x21;
                    case (int)TemperaturePortType.NTC_1K:
                        return 0x23;
                    case (int)TemperaturePortType.DigitalInterrupt:
                        return 0x24;
                    case (int)TemperaturePortType.WMZ_Pulse_C1_DI:
                        return 0x25;
                    case (int)TemperaturePortType.DigitalInterrupt_Pulsecounter_C2:
                        return 0x27;
                    case (int)TemperaturePortType.WMZ_Pulse_C2:
                        return 0x28;
                    default:
                        return 0;
                }

            }
            else if (iType == PortTypes.PID010V)
            {
                // PID010V returns 0x0f for any ConfigType. SetPortConfig handles PID ports before
                // it reaches this helper.
                return 0x0f;
            }

            return 0;
        }
        #endregion
    }
}
