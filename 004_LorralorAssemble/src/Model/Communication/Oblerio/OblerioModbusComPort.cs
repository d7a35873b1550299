/*
 * Runs a Modbus TCP port that mirrors 512 input words and 512 output words (the output words read
 * from register 512 on) in two images, which a background thread refreshes between Start and Stop.
 * GetPortValue takes its values from these images, while direct writes, DALI register bits and
 * power measurements talk to unit 1 at once. Requests for devices behind a module's register
 * window are tunnelled as Modbus RTU frames: WorkData copies a frame into the registers after a
 * control register and toggles a send bit, and ReceiveAnalog collects the reply as the device
 * toggles its ready bit. Both read the control state from the images, so they depend on the
 * polling thread running. DALI masters and M-Bus collectors get mailbox or tunnel objects in
 * modul.Parameter during InitializeModul, and their answers arrive through event handlers that
 * store them in the port connectors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using System.Linq;
using System.Net.Sockets;

using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Controlling;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Common.Xml;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Communication.MBus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Torvonix;
using Lorralor.Assemble.Model.OBLERIO.Dali;
using Lorralor.Assemble.Model.Communication.Dali;
using Lorralor.Assemble.Model.Ports.Oblerio;
using Lorralor.Assemble.Model.CrestronSimpl;
using Oblerio.MBusConnector.MBusTunnelProtocol;
using Oblerio.MBusConnector.MBusTunnelProtocol.Messages;
using Oblerio.DaliConfiguration.Communication;
using MBusArrayExtensions = Oblerio.MBusConnector.MBusTunnelProtocol.Extensions.ArrayExtensions;
using PinFlags = Lorralor.Assemble.Model.Communication.Phoenix.DigitalPins;


namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    /// <summary>
    /// Derives from ModbusComPort and overrides start and stop, port configuration, value
    /// conversion and module initialisation. The serial tunnel, DALI and M-Bus members below are
    /// entered through InitializeModul or through the internal methods, and all of them share the
    /// two images and the one Modbus client.
    /// </summary>
    public class OblerioModbusComPort : ModbusComPort
    {
        /// <summary>
        /// Loop condition of ThreadMethod. Start sets it before launching the thread and Stop
        /// clears it, so the thread leaves after its current cycle rather than at once.
        /// </summary>
        private bool _IsRunning = false;
        /// <summary>
        /// Serialises the image readers and the control-byte helpers of the tunnel handshake
        /// against each other.
        /// </summary>
        private readonly TraceLockObject _SyncRoot = new TraceLockObject("OblerioModbusComPort");
        /// <summary>
        /// The polling thread, or null once ThreadMethod has ended. Start waits for this to become
        /// null before it creates a new thread.
        /// </summary>
        private Thread _Thread = null;
        /// <summary>
        /// Filled by CreateIndexes. Its MaxInputIndex and MaxOutputIndex decide how many
        /// 120-register blocks ThreadMethod polls each cycle.
        /// </summary>
        private IndexManager _IndexManagerOblerio = new IndexManager();

        /// <summary>
        /// Input image: entry n holds holding register n as last polled. Register numbers therefore
        /// double as indexes here in GetPortValue and in the handshake helpers.
        /// </summary>
        internal Lorralor.Assemble.Model.Common.DoubleNEventList _kbusInput = new Lorralor.Assemble.Model.Common.DoubleNEventList(512);
        /// <summary>
        /// Output image: entry n holds holding register 512 + n. readDataFromOblerioOutput reads
        /// the tunnel control words from here.
        /// </summary>
        internal Lorralor.Assemble.Model.Common.DoubleNEventList _kbusOutput = new Lorralor.Assemble.Model.Common.DoubleNEventList(512);

        /// <summary>
        /// Counts consecutive ReceiveAnalog timeouts; the second timeout in a row reinitialises the
        /// module. ThreadMethod declares a local of the same name, so its polling failures never
        /// change this field.
        /// </summary>
        byte errorCounter = 0;
        /// <summary>
        /// Pause in milliseconds after each polling cycle, set by Start from the Custom1 setting.
        /// ReceiveAnalog sleeps half of it per idle step and UpdateCyclesAnalog twice of it, so it
        /// also paces the tunnel handshake.
        /// </summary>
        int sleepTimeBetween = 10;
        /// <summary>
        /// Milliseconds ReadPowerValues waits after writing a measurement command before it reads
        /// the reply registers.
        /// </summary>
        int sleepTimeMailbox = 50;

        /// <summary>
        /// Partial M-Bus payloads keyed by their transaction byte. A key lives from its first
        /// fragment until a fragment marked complete arrives.
        /// </summary>
        private Dictionary<byte, byte[]> _mbusFragments = new Dictionary<byte, byte[]>();
        /// <summary>
        /// Guards _mbusFragments and the telegram processing done while M-Bus tunnel messages are
        /// handled.
        /// </summary>
        private object _mbusLock = new object();

        public OblerioModbusComPort()
            : base()
        {
            // The client connects over TCP, and DisconnectAtTimeout is set to false for this port.
            ConnectionType = Modbus.ConnectionTypes.TCP;
            DisconnectAtTimeout = false;
        }

        public IndexManager IndexManagerOblerio
        {
            get { return _IndexManagerOblerio; }
        }

        /// <summary>
        /// Input words as last polled, indexed by register.
        /// </summary>
        internal Lorralor.Assemble.Model.Common.DoubleNEventList InputImage
        {
            get { return _kbusInput; }
        }

        /// <summary>
        /// Output words as last polled, indexed by register - 512.
        /// </summary>
        internal Lorralor.Assemble.Model.Common.DoubleNEventList OutputImage
        {
            get { return _kbusOutput; }
        }

        /// <summary>
        /// Writes length bytes as words (an odd last byte padded) from register on.
        /// </summary>
        internal void WriteData(byte[] data, UInt32 length, byte address, ushort register, bool lowByteFirst, ref int transferCount, ref bool result)
        {
            // One word per two bytes, rounded up: a length of 3 gives two words, and the last word
            // keeps 0 in its unused byte.
            ushort[] words = new ushort[(length + 1) / 2];
            for (int i = 0; i < length; i++)
            {
                // With lowByteFirst true, even indexes go to the low byte and odd indexes to the
                // high byte; false swaps them. Example: bytes 0x12, 0x34, 0x56 with lowByteFirst
                // true give words 0x3412 and 0x0056, and with false 0x1234 and 0x5600.
                words[i / 2] |= (ushort)(data[i] << (lowByteFirst == (i % 2 == 1) ? 8 : 0));
            }
            // address is used as the Modbus unit id. The whole block goes out in one
            // multi-register write, so it succeeds or fails as one request.
            result = _modbus.WriteMultiRegister(address, register, words, false);
            // transferCount reports the byte count rather than the word count, and 0 when the
            // write failed.
            transferCount = result ? (int)length : 0;
        }

        object IODoor = new object();
        /// <summary>
        /// Reads the pause setting and, unless a polling thread is already running, waits for an
        /// old thread to end and then starts a new one.
        /// </summary>
        protected override void Start()
        {
            // int.MinValue is the fallback when Custom1 is not set, and the test below turns it
            // into the default.
            int sleepTimeCustom = ConnectInfo.GetIntSetting(Lorralor.Assemble.Model.Communication.Interfaces.InterfaceSettingIndex.Custom1, int.MinValue);
            // Only values above 10 ms are taken. Zero, negatives, the int.MinValue fallback and 10
            // itself all give 10.
            if (sleepTimeCustom > 10)
            {
                sleepTimeBetween = sleepTimeCustom;
            }
            else
            {
                sleepTimeBetween = 10;
            }
            // A second Start while the loop runs only updates sleepTimeBetween, which the running
            // thread reads again at its next sleep.
            if (!_IsRunning)
            {
                int j;
                // Waits up to 100 × 100 ms = 10 s for a previous thread. After a Stop that thread
                // finishes its cycle and sets _Thread to null on its way out.
                for (j = 0; _Thread != null && j < 100; j++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                // If the old thread still has not ended after the wait, it is aborted and any
                // error from the abort is ignored, so only the new thread continues polling.
                if (_Thread != null)
                {
                    try
                    {
                        _Thread.Abort();
                    }
                    catch (Exception)
                    { }
                    _Thread = null;
                }
                // Set before the thread starts, so the first loop test in ThreadMethod sees true.
                _IsRunning = true;
                Thread t = new Thread(new ThreadStart(ThreadMethod));
                t.Name = "OblerioModbusComPort Start";
                t.Start();
                // Stored after the thread has started. The wait loop above uses this field to
                // detect a thread that is still running.
                _Thread = t;
            }
        }

        protected override void Stop()
        {
            // Only clears the flag. The thread ends after its current cycle and sleep, then clears
            // _Thread and resets the input image with NullReasons.None.
            _IsRunning = false;
        }

        /// <summary>
        /// Polling loop that refreshes the output image and then the input image from unit 1 until
        /// Stop clears _IsRunning.
        /// </summary>
        private void ThreadMethod()
        {
            LogMfc.Debug("Will start Thread with sleep " + sleepTimeBetween.ToString() + "ms for reading Data");
            // Local count of consecutive failed cycles. It hides the errorCounter field, which
            // only ReceiveAnalog uses.
            int errorCounter = 0;
            while (_IsRunning)
            {
                try
                {
                    // The first 120 output registers are read in every cycle. Each further block
                    // is read only when the index manager reports a higher index. Example:
                    // MaxOutputIndex 200 reads the blocks at 0 and 120 and skips 240 and later.
                    ReadOutputsOblerio(0, 120);
                    if (IndexManagerOblerio.MaxOutputIndex > 120) { ReadOutputsOblerio(120, 120); }
                    if (IndexManagerOblerio.MaxOutputIndex > 240) { ReadOutputsOblerio(240, 120); }
                    if (IndexManagerOblerio.MaxOutputIndex > 360) { ReadOutputsOblerio(360, 120); }
                    if (IndexManagerOblerio.MaxOutputIndex > 480) { ReadOutputsOblerio(480, 120); }

                    // Inputs are read after outputs, with the same block scheme, function 3 and
                    // unit 1.
                    ReadInputsOblerio(0, 120);
                    if (IndexManagerOblerio.MaxInputIndex > 120) { ReadInputsOblerio(120, 120); }
                    if (IndexManagerOblerio.MaxInputIndex > 240) { ReadInputsOblerio(240, 120); }
                    if (IndexManagerOblerio.MaxInputIndex > 360) { ReadInputsOblerio(360, 120); }
                    if (IndexManagerOblerio.MaxInputIndex > 480) { ReadInputsOblerio(480, 120); }

                    // Only a cycle without an exception sleeps and resets the failure count. A
                    // failed cycle goes straight to the next attempt.
                    System.Threading.Thread.Sleep(sleepTimeBetween);
                    errorCounter = 0;
                }
                catch (Exception e)
                {
                    LogMfc.Debug("ErrorAtReadInputOblerio:" + e.Message);
                    errorCounter++;
                    // From the eleventh consecutive failure on, every further failure writes the
                    // Offline reason into each input entry, so readers of the image see Offline
                    // instead of the last polled values.
                    if (errorCounter > 10)
                    {
                        InvalidateInputOffline(NullReasons.Offline);
                    }
                }
            }
            // Clearing _Thread lets a waiting Start go ahead. The input image is then reset with
            // NullReasons.None.
            _Thread = null;
            InvalidateInputOffline(NullReasons.None);
            LogMfc.Debug("Thread method exits");
        }
        /// <summary>
        /// Reads count holding registers of unit 1 from start and stores them at the same indexes
        /// in the input image.
        /// </summary>
        private void ReadInputsOblerio(ushort start, ushort count)
        {
            DoubleN[] res = _modbus.ReadMulti(1, ReadFunctions.F3_Read_Holding_Registers, start, count, false);
            _kbusInput.SetValues(res, start, count);
        }
        private void ReadOutputsOblerio(ushort start, ushort count)
        {
            // The device's output registers begin at 512, but the image stores them from index 0,
            // so register 512 + k lands in entry k.
            DoubleN[] res = _modbus.ReadMulti(1, ReadFunctions.F3_Read_Holding_Registers, (ushort)(start+512), count, false);
            _kbusOutput.SetValues(res, start, count);
        }
        private void InvalidateInputOffline(NullReasons nullReason)
        {
            // Only the input image is invalidated; the output image keeps its last polled values.
            for (int i = 0; i < _kbusInput.Length; i++)
            {
                _kbusInput.SetValue(i, (DoubleN)nullReason);
            }
        }

        /// <summary>
        /// Reconnects, then prepares serial-interface, M-Bus collector and DALI master modules.
        /// Other module types only get the reconnect.
        /// </summary>
        public override ResultInfo InitializeModul(AnyModulMfc modul)
        {
            // Without a Modbus client nothing is done. The method returns OK on this path as on
            // every other.
            if (_modbus != null)
            {
                // ReConnect runs before any type is handled. If it cannot continue, no
                // module-specific setup takes place.
                ResultInfo ocres = ReConnect();
                if (ocres.CanContinue)
                {
                    if (modul.ModulType == (int)ModulTypes.SerialInterface)
                    {
                        // The first IO port of the module supplies the register pair for the whole
                        // module. A module without an IO port is left as it is.
                        BasicPortBaseMfc firstInOut = (BasicPortBaseMfc)modul.PortListMfc.Values.FirstOrDefault(pp => pp.IsIO);
                        if (firstInOut != null)
                        {
                            ModbusPortConfigItem mspci = ((IModbusPortConfig)firstInOut).ModbusConfig.Items[0];
                            // Writes 0x04 into the module's output control register and waits for
                            // the input image to show the RS485Bits.two bit. Each wait polls up to
                            // 1000 times with 1 ms sleeps, but the image changes only when
                            // ThreadMethod has polled again.
                            _modbus.WriteRegister(1, mspci.RegisterIDOblerioOutput, 0x04, false);
                            System.Threading.Thread.Sleep(50);
                            int i = 0;
                            // The helper reads the input image at the index it is given, so the
                            // module's input register is passed here.
                            bool bl = readBitFromOblerioOutput(mspci.RegisterIDOblerioInput);
                            while (i < 1000 && !bl)
                            {
                                System.Threading.Thread.Sleep(1);
                                bl = readBitFromOblerioOutput(mspci.RegisterIDOblerioInput);
                                i++;
                            }
                            // The control register is then cleared to 0x00 and the same bit is
                            // awaited a second time. The outcome of neither wait changes the
                            // returned result.
                            _modbus.WriteRegister(1, mspci.RegisterIDOblerioOutput, 0x00, false);
                            System.Threading.Thread.Sleep(50);
                            i = 0;
                            bl = readBitFromOblerioOutput(mspci.RegisterIDOblerioInput);
                            while (i < 1000 && !bl)
                            {
                                System.Threading.Thread.Sleep(1);
                                bl = readBitFromOblerioOutput(mspci.RegisterIDOblerioInput);
                                i++;
                            }
                        }
                    }
                    else if (modul.ModulType == (int)ModulTypes.MBusCollector)
                    {
                        // M-Bus collectors and DALI masters get their own tunnel or mailbox
                        // objects, stored in modul.Parameter.
                        MBusInitializeModul(modul);
                    }
                    else if (modul.ModulType == (int)ModulTypes.DALI_Master)
                    {
                        DALInitializeModul(modul);
                    }
                }
            }
            return ResultInfo.OK;
        }
        /// <summary>
        /// Releases the tunnel or mailbox a module holds in Parameter. It reports OK in all cases,
        /// including when nothing was held.
        /// </summary>
        public override ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            if (modul.ModulType == (int)ModulTypes.MBusCollector)
            {
                if (modul.Parameter != null)
                {
                    AdditionalMModulSettings amms = (AdditionalMModulSettings)modul.Parameter;

                    // The handler is removed before the tunnel is closed, so messages from the
                    // closed tunnel no longer reach this port. Parameter is then cleared, and the
                    // Initialize methods test it to decide whether to tear down first.
                    amms.GetMBusTunnel().OnMbtMessageReceived -= mbust_OnMbtMessageReceived;
                    amms.GetMBusTunnel().CloseMBusTunnnel(true);
                    modul.Parameter = null;
                }
                return ResultInfo.OK;
            }
            else if (modul.ModulType == (int)ModulTypes.DALI_Master)
            {
                if (modul.Parameter != null)
                {
                    OblerioDaliConnector wbdc = (OblerioDaliConnector)modul.Parameter;
                    // Same order for DALI: unhook the handler, stop the mailbox, clear Parameter.
                    wbdc.OnMailBoxMessageRcvd -= wbdc_OnMailBoxMessageRcvd;
                    wbdc.StopMailBox();
                    modul.Parameter = null;
                }
                return ResultInfo.OK;
            }
            else
            {
                return ResultInfo.OK;
            }
        }

        /// <summary>
        /// Runs the module-specific setup for two port groups and otherwise defers to the base
        /// class.
        /// </summary>
        public override ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            // OblerioRBG ports read one input register (function 4) at 0x0C through the serial
            // tunnel, XOR the value with 0xAFDE and write the result to register 0x26. Example: a
            // read of 0x1234 is written as 0xBDEA.
            if (port.PortType == PortTypes.OblerioRBG)
            {
                try
                {
                    ModbusPortConfigItem mspci = ((IModbusPortConfig)port).ModbusConfig.Items[0];
                    // The module's Info1 setting, named ipStation here, is passed to Read as its
                    // timeout.
                    int ipStation = Convert.ToInt32(port.Modul.Settings[CustomSettingsType.Info1]);
                    // Read returns a value without HasValue when the tunnelled request throws or
                    // the reply fails validation, which leads to the error result below.
                    DoubleN data = Read(port.Modul, ipStation, (byte)port.MAddress, 0x0C, mspci.RegisterIDOblerioInput, mspci.RegisterIDOblerioOutput, ReadFunctions.F4_Read_Input_Registers, 1, port.Trace, DataTypes.UInt16, false, ByteOrders.BigEndian);
                    if (data.HasValue)
                    {
                        int tmpData = ((int)data.Value ^ 0xAFDE);

                        // Write sends function 6 through the tunnel and waits for the echo. It
                        // also sets the port's Current connector to 100 or 0.
                        if (Write(port, 0x26, (ushort)tmpData, port.Trace).CanContinue)
                        {

                            return ResultInfo.OK;
                        }
                        else
                        {
                            return new ResultInfo(SystemMessageId.InitializePortError, new string[] { ComPortMessages.StartComPortFailedModbus });
                        }
                    }
                    else
                    {
                        return new ResultInfo(SystemMessageId.InitializePortError, new string[] { ComPortMessages.StartComPortFailedModbus });
                    }
                }
                catch (Exception ex)
                {
                    LogMfc.DebugExc(ComPortMessages.SetPortPinInvalidExc, ex);
                    return new ResultInfo(SystemMessageId.InitializePortError, new string[] { ComPortMessages.StartComPortFailedModbus });
                }
            }
            else if (port.PortType == PortTypes.Analog || port.ConfigType == (int)AnalogPortType.Eingang_010V)
            {
                if (port.Modul.ModulType == (int)ModulTypes.Analog2)
                {
                    try
                    {
                        if (port.Modul.Settings.ContainsKey(CustomSettingsType.Info1))
                        {
                            ModbusPortConfigItem mspci = ((IModbusPortConfig)port).ModbusConfig.Items[0];
                            UInt16 number = Convert.ToUInt16(port.Modul.Settings[CustomSettingsType.Info1]);

                            // modus is 32 × 6 + 3 = 195. messwertArt is 0, so the high byte is 0
                            // and loads is 195.
                            ushort modus = (ushort)(32 * 6 + 3);
                            // The control register sits one below the output register, so register
                            // + 1 further down is the output register itself.
                            UInt16 register = (ushort)(mspci.RegisterIDOblerioOutput - 1);
                            byte messwertArt = 0x00;
                            ushort loads = (ushort)(modus + (messwertArt << 8));
                            bool succ = true;

                            // Four writes follow, each only after the previous one succeeded: 195
                            // to the control register, 195 to the output register, the Info1
                            // number to the output register, and finally 3 to the control
                            // register.
                            succ = _modbus.WriteRegister(1, register, loads, port.Trace);
                            if (succ)
                            {
                                succ = _modbus.WriteRegister(1, mspci.RegisterIDOblerioOutput, loads, port.Trace);
                            }
                            if (succ)
                            {
                                succ = _modbus.WriteRegister(1, (ushort)(register + 1), number, port.Trace);
                            }
                            if (succ)
                            {
                                // The final control word is 3 with a zero high byte.
                                int sendVal = 3;
                                messwertArt = 0x00;
                                loads = (ushort)(sendVal + (messwertArt << 8));
                                succ = _modbus.WriteRegister(1, register, loads, port.Trace);
                            }
                            if (succ)
                            {
                                return ResultInfo.OK;
                            }
                            else
                            {
                                return new ResultInfo(SystemMessageId.InitializePortError, new string[] { ComPortMessages.StartComPortFailedModbus });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMfc.DebugExc(ComPortMessages.SetPortPinInvalidExc, ex);
                        return new ResultInfo(SystemMessageId.InitializePortError, new string[] { ComPortMessages.StartComPortFailedModbus });
                    }
                }
            }
            // Analog2 modules with Info1 and OblerioRBG ports return before this point. Every
            // other port gets the base configuration.
            return base.SetPortConfig(port);

        }

        public override ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);
        }
        /// <summary>
        /// Writes a connector value with a single direct Modbus write to the module, without going
        /// through the tunnel.
        /// </summary>
        public override ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            if (_modbus == null || !_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { ComPortMessages.ClientNotOpen });
            }
            try
            {
                // The cast throws for ports without a Modbus configuration, and the outer catch
                // turns that into an exception result.
                IModbusPortConfig portConfig = (IModbusPortConfig)port;

                int configIndex = 0;
                // Multi-connector Modbus ports pick the config item that matches the connector,
                // with OUT1 at index 0. Other ports always use item 0.
                if (port is ModbusPortMfc) configIndex = connector.ConID - (int)PortConnector.IoConnectors.OUT1;

                ModbusPortConfigItem config = portConfig.ModbusConfig.Items[configIndex];
                // The config item is shared, so RegisterID points at the output register only for
                // this write and is restored on every exit. The finally block covers the early
                // returns and exceptions.
                ushort origRID = config.RegisterID;
                try
                {
                    config.RegisterID = config.RegisterIDOblerioOutput;
                    if (config.FunctionWrite > 0)
                    {
                        if (connector.Value.HasValue)
                        {
                            // Scaling depends on the module type; see ConvertDoubleNToModbusValue.
                            double value = ConvertDoubleNToModbusValue(
                                                                        connector.Value,
                                                                        config, connector, port
                                                                        );

                            try
                            {
                                // The module address is the Modbus unit id for this direct write.
                                if (_modbus.Write((byte)port.Modul.Address, config, value, port.Trace))
                                {
                                    if (port != null)
                                    {
                                        // The pin value records the converted register value, not
                                        // the value in connector units.
                                        port.Current.PinValue = (DoubleN)value;
                                    }
                                    config.RegisterID = origRID;
                                    return ResultInfo.OK;
                                }
                            }
                            catch (TimeoutException)
                            {
                                // A TimeoutException is logged and any other exception is dropped.
                                // Both end in the error result below.
                                LogMfc.Debug(string.Format(ComPortMessages.DebugTCP2, port.Modul.Address, config.Name, config.RegisterID, config.FunctionRead));
                            }
                            catch (Exception)
                            {
                            }
                            config.RegisterID = origRID;
                            // RegisterID is already restored here, so the message shows the
                            // config's own register rather than the output register.
                            return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { ComPortMessages.ErrorAtWriteRegister + config.RegisterID + ComPortMessages.ErrorAtWriteRegisterAdr + port.Modul.Address }, true);
                        }
                    }
                    else
                    {
                        if (port.Trace)
                        {
                            LogMfc.Debug(ComPortMessages.DebugTCP5 + port.Name + ComPortMessages.DebugTCP6);
                        }
                    }
                }
                finally
                {
                    config.RegisterID = origRID;
                }
                // A connector without a value, or a config without a write function, writes
                // nothing and still reports OK.
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { ComPortMessages.ExcAtSetPortValue });
            }
        }
        public override ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            return GetPortValue(port, port.Current);
        }
        /// <summary>
        /// Reads a connector value from the input image instead of from the device.
        /// </summary>
        public override ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            if (_modbus == null || !_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { ComPortMessages.ClientNotOpen });
            }
            try
            {
                IModbusPortConfig portConfig = (IModbusPortConfig)port;

                int configIndex = 0;
                if (port is ModbusPortMfc) configIndex = connector.ConID - (int)PortConnector.IoConnectors.OUT1;

                ModbusPortConfigItem config = portConfig.ModbusConfig.Items[configIndex];


                // The value is at most one polling cycle old. When polling has failed, the image
                // entries carry null reasons instead of readings.
                if (config.FunctionRead > 0)
                {
                    DoubleN[] arr = new DoubleN[config.Quantity];
                    // Copies Quantity consecutive image entries starting at the input register.
                    // Example: input register 10 with Quantity 2 takes entries 10 and 11.
                    for (int ii = config.RegisterIDOblerioInput; ii < config.RegisterIDOblerioInput + config.Quantity; ii++)
                    {
                        arr[ii - config.RegisterIDOblerioInput] = _kbusInput.GetValue(ii);
                    }
                    // Decode combines the copied words according to the config item.
                    DoubleN ret = _modbus.Decode(config, arr);
                    // Starts without a calibration offset; only temperature, custom temperature
                    // and mixing ports supply one.
                    DoubleN calibOffset = (DoubleN)(DummyClass)null;
                    PortConnector pcKalib = null;
                    // For temperature sensors the decoded reading is checked against the sensor
                    // type. Any reason other than HasValue replaces the reading, so SetGetRet
                    // passes it on unconverted.
                    if (port.PortType == PortTypes.Temperature && TemperatureUtils.IsTemperatureSensor(port.ConfigType))
                    {
                        pcKalib = ((TemperaturePortMfc)port).Kalibri;
                        NullReasons nrTemp = OblerioRTDHelper.CheckSensorValueByType((TemperaturePortType)port.ConfigType, ret);
                        if (nrTemp != NullReasons.HasValue) { ret = (DoubleN)nrTemp; }
                    }
                    // Custom temperature ports get their calibration offset but no sensor check.
                    if (port.PortType == PortTypes.TemperatureCustom)
                    {
                        pcKalib = ((TemperaturePortCustomMfc)port).Kalibri;
                    }
                    if (port.PortType == PortTypes.Mixing)
                    {
                        pcKalib = ((MixingPortMfc)port).Kalibri;
                        NullReasons nrTemp = OblerioRTDHelper.CheckSensorValueByType((TemperaturePortType)port.ConfigType, ret);
                        if (nrTemp != NullReasons.HasValue) { ret = (DoubleN)nrTemp; }
                    }
                    if (pcKalib != null)
                    {
                        calibOffset = pcKalib.Value;
                    }
                    // SetGetRet converts the value, adds the offset, range-checks it and stores
                    // the result in the connector.
                    SetGetRet(ret, config, connector, port, calibOffset);

                }
                else
                {
                    if (port.Trace)
                    {
                        LogMfc.Debug(ComPortMessages.DebugTCP4 + port.Name + ComPortMessages.DebugTCP6);
                    }
                }
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { ComPortMessages.ExcAtGetPortValue });
            }
        }

        /// <summary>
        /// Lists the values read from a fixed register block of unit 1 as strings.
        /// </summary>
        public override string[] GetAllModules()
        {
            // The array has 125 slots, but at most 64 are filled; the remaining slots stay null.
            string[] retList = new string[10 * 12 + 5];
            // Reads 64 holding registers of unit 1 starting at register 8240.
            DoubleN[] values = _modbus.ReadMulti(1, ReadFunctions.F3_Read_Holding_Registers, 8240, 64, false);
            for (int i = 0; i < values.Length; i++)
            {
                // Listing stops at the first entry that is null, has no value or is not above 0,
                // so entries after a gap are never listed.
                if (!(values[i] != (DummyClass)null) || !values[i].HasValueGT0) break;
                retList[i] = values[i].Value.ToString();
            }
            return retList;
        }

        /// <summary>
        /// Turns a connector value into the raw register value for the port's module type.
        /// </summary>
        protected override double ConvertDoubleNToModbusValue(DoubleN inValue, ModbusPortConfigItem config,
                                                                PortConnector connector, BasicPortBaseMfc port)
        {
            // Divisor scales first. Each branch below then maps the connector's Min..Max range
            // onto the module's raw range.
            double value = inValue.Value * config.Divisor;
            double faktor = 0;
            // Digital modules send the whole pin word of their register, built by SwitchBit,
            // instead of the value. Any value above 0 counts as on.
            if (port.Modul.ModulType == (int)ModulTypes.TimeCycles ||
                port.Modul.ModulType == (int)ModulTypes.Digital16Out ||
                port.Modul.ModulType == (int)ModulTypes.Digital8Out ||
                port.Modul.ModulType == (int)ModulTypes.Digital8In
                )
            {
                value = SwitchBit(value > 0, port, config);
            }
            else if (port.Modul.ModulType == (int)ModulTypes.Analog2)
            {
                // Maps Min..Max onto 0..32736 and keeps only the bits set in 32736. Example: Min 0
                // and Max 96 give faktor 341, so a value of 48 becomes 16368, which the mask
                // reduces to 16352.
                faktor = 32736 / (connector.Max - connector.Min);
                value = (value - connector.Min) * faktor;
                Int32 iValue2 = (Int32)value;
                iValue2 = iValue2 & 32736;
                if (iValue2 < 0) value = (ushort)((Int16)iValue2);
                else value = (ushort)iValue2;
            }
            else if (port.Modul.ModulType == (int)ModulTypes.Analog10_5Out)
            {
                // Uses the full 16-bit range. Example: Min 0 and Max 5 give faktor 13107, so 2
                // becomes 26214.
                faktor = 65535 / (connector.Max - connector.Min);
                value = (value - connector.Min) * faktor;
            }
            else if (port.Modul.ModulType == (int)ModulTypes.Analog10_2Out)
            {
                // Maps onto 0..65520. Example: Min 0 and Max 10 give faktor 6552, so 5 becomes
                // 32760.
                faktor = (65535-15) / (connector.Max - connector.Min);
                value = (value - connector.Min) * faktor;
            }
            else if (port.Modul.ModulType == (int)ModulTypes.GERAfriendlyWires)
            {
                // Maps onto 0..32768, and the top value is then capped by the check below.
                // Example: Min 0 and Max 16 give faktor 2048, so 16 becomes 32768 and is stored as
                // 32767.
                faktor = 32768 / (connector.Max - connector.Min);
                value = (value - connector.Min) * faktor;
                if (value == 32768d)//otherwise will be to 7F00 instead of 7FFF 
                {
                    value = 32767d;
                }
            }
            // faktor stays 0 in branches without scaling, and that drops it from the trace line.
            if (port.Trace)
            {
                LogMfc.Debug(ComPortMessages.ConVertToModbusValue + ((ModulTypes)port.Modul.ModulType).ToString() + ComPortMessages.ConVertToModbusValue3 + inValue.ToString() + (faktor == 0 ? string.Empty : ComPortMessages.ConVertToModbusValue2 + faktor.ToString()) + ComPortMessages.ConVertToModbusValue4 + value.ToString());
            }
            return value;
        }
        /// <summary>
        /// Turns a raw register value into connector units. For impulse modules it can also send a
        /// counter reset to the device.
        /// </summary>
        protected override DoubleN ConvertModbusValueToDoubleN(DoubleN inValue, ModbusPortConfigItem config,
                                                                PortConnector connector, BasicPortBaseMfc port)
        {
            double faktor = 0;
            // Each block below applies to its module types in turn. The Divisor is applied last,
            // for every type.
            double ret = inValue.Value;
            if (port.Modul.ModulType == (int)ModulTypes.TimeCycles)
            {
                // Time-cycle inputs report 100 for any raw value above 0, and 0 otherwise.
                ret = (ret > 0) ? 100 : 0;
            }
            if (port.Modul.ModulType == (int)ModulTypes.Impulse)
            {
                // Impulse ports turn the raw counter into a total through Total_Impulse.
                ImpulsPortMfc ipm = (ImpulsPortMfc)port;
                double responseOriginal = ret;
                ret = ipm.Total_Impulse(ResultInfo.OK, responseOriginal);

                // When the Reset connector is at its Max, bit 5 (as Bits.SetBit numbers it) is
                // pulsed in the control register below the output register: set, paused for 30 ms,
                // cleared. Resetted then records that the reset was sent.
                if (ipm.Reset.Value == (DoubleN)ipm.Reset.Max)
                {
                    byte resetByte = 0x00;
                    resetByte = Bits.SetBit(resetByte, 5, true);
                    _modbus.WriteRegister((byte)port.Modul.Address, (ushort)(config.RegisterIDOblerioOutput - 1), resetByte, port.Trace);
                    System.Threading.Thread.Sleep(30);
                    _modbus.WriteRegister((byte)port.Modul.Address, (ushort)(config.RegisterIDOblerioOutput - 1), 0x00, port.Trace);
                    ipm.Resetted = true;
                }
            }
            if (port.Modul.ModulType == (int)ModulTypes.AnalogPT ||
                port.Modul.ModulType == (int)ModulTypes.RTD ||
                port.Modul.ModulType == (int)ModulTypes.RTDShort ||
                port.Modul.ModulType == (int)ModulTypes.Thermocouple)
            {
                // These types deliver a pin word. ReadPinFromValue turns the port's pin,
                // TempMAddress, into 100 or 0.
                ret = ReadPinFromValue((DoubleN)ret, port.TempMAddress);
            }
            if (port.Modul.ModulType == (int)ModulTypes.Analog4InCurrent2 ||
                port.Modul.ModulType == (int)ModulTypes.GERAnalogCurrent)
            {
                // Maps the raw range 0..32767 back onto Min..Max, so raw 0 reads as Min.
                faktor = 32767 / (connector.Max - connector.Min);
                ret = ret / faktor + connector.Min;
            }
            if (port.Modul.ModulType == (int)ModulTypes.Analog2In ||
                port.Modul.ModulType == (int)ModulTypes.Analog2Virt)
            {
                // Example: Min 0 and Max 10 give faktor 3276, so raw 16380 reads as 5 before the
                // Divisor.
                faktor = 32760 / (connector.Max - connector.Min);
                ret = ret / faktor + connector.Min;
            }
            if (port.Modul.ModulType == (int)ModulTypes.Analog10_2Out)
            {
                // Analog10_2Out readback uses the same 32760 scale as the two-channel inputs.
                faktor = 32760 / (connector.Max - connector.Min);
                ret = ret / faktor + connector.Min;
            }
            else if (port.Modul.ModulType == (int)ModulTypes.Analog10_2Out)
            {
                faktor = 32766 / (connector.Max - connector.Min);
                ret = ret / faktor + connector.Min;
            }
            if (port.Modul.ModulType == (int)ModulTypes.Analog10_5Out)
            {
                // Full 16-bit scale. Example: Min 0 and Max 5 give faktor 13107, so raw 65535
                // reads as 5.
                faktor = 65535 / (connector.Max - connector.Min);
                ret = ret / faktor + connector.Min;
            }
            if (port.Modul.ModulType == (int)ModulTypes.Analog8InTypeK ||
                port.Modul.ModulType == (int)ModulTypes.Analog4InVoltage2)
            {

                // Fe_K, C_W5 and C_W3 sensors on temperature or mixing ports are divided by 100.
                // The Pt, Ni and Pt10 types in the next branch are divided by 10.
                if ((port.PortType == PortTypes.Temperature && (port.ConfigType == (int)TemperaturePortType.Fe_K || port.ConfigType == (int)TemperaturePortType.C_W5 || port.ConfigType == (int)TemperaturePortType.C_W3))
                    || (port.PortType == PortTypes.Mixing && (port.ConfigType == (int)TemperaturePortType.Fe_K || port.ConfigType == (int)TemperaturePortType.C_W5 || port.ConfigType == (int)TemperaturePortType.C_W3)))
                {
                    ret /= 100;
                }
                else if ((port.PortType == PortTypes.Temperature && (port.ConfigType == (int)TemperaturePortType.Pt1000C || port.ConfigType == (int)TemperaturePortType.Pt500 || port.ConfigType == (int)TemperaturePortType.Pt200 || port.ConfigType == (int)TemperaturePortType.NI100_DIN43760 || port.ConfigType == (int)TemperaturePortType.D_Pt50 || port.ConfigType == (int)TemperaturePortType.D_Pt100 || port.ConfigType == (int)TemperaturePortType.Pt100C || port.ConfigType == (int)TemperaturePortType.B_Pt10))
                    || (port.PortType == PortTypes.Mixing && (port.ConfigType == (int)TemperaturePortType.Pt1000C || port.ConfigType == (int)TemperaturePortType.Pt500 || port.ConfigType == (int)TemperaturePortType.Pt200 || port.ConfigType == (int)TemperaturePortType.NI100_DIN43760 || port.ConfigType == (int)TemperaturePortType.D_Pt50 || port.ConfigType == (int)TemperaturePortType.D_Pt100 || port.ConfigType == (int)TemperaturePortType.Pt100C || port.ConfigType == (int)TemperaturePortType.B_Pt10)))
                {
                    ret /= 10;
                }
                else if (port.PortType == PortTypes.Temperature && port.ConfigType == (int)TemperaturePortType._010V_2)
                {
                    // _010V_2 temperature ports divide by 20. Example: raw 200 reads as 10 before
                    // the Divisor.
                    faktor = 20;
                    ret = ret / faktor;
                }
            }
            // Dividing by Divisor here undoes the multiplication in ConvertDoubleNToModbusValue.
            ret /= config.Divisor;
            if (port.Trace)
            {
                LogMfc.Debug(ComPortMessages.ConVertToModbusValue5 + ((ModulTypes)port.Modul.ModulType).ToString() + ComPortMessages.ConVertToModbusValue3 + inValue.ToString() + (faktor == 0 ? string.Empty : ComPortMessages.ConVertToModbusValue2 + faktor.ToString()) + ComPortMessages.ConVertToModbusValue4 + ret.ToString());
            }
            return (DoubleN)ret;
        }

        /// <summary>
        /// Converts a decoded reading and stores it in the connector, applying the calibration
        /// offset and the range rules.
        /// </summary>
        private void SetGetRet(DoubleN data, ModbusPortConfigItem config, PortConnector connector, BasicPortBaseMfc port, DoubleN calibOffset)
        {
            // Null readings keep their reason and skip conversion.
            if (data.HasValue)
            {
                DoubleN val = ConvertModbusValueToDoubleN(data, config, connector, port);
                if (port.Trace)
                {
                    LogMfc.Debug(string.Format(ComPortMessages.DebugTCP, port.Modul.Address, config.RegisterIDOblerioInput, config.FunctionRead, data, connector.Min, connector.Max, val));
                }
                // The offset is added after conversion and before the range check, so it can move
                // a reading into or out of range.
                if (calibOffset != (DummyClass)null && calibOffset.HasValue)
                {
                    val = val + (DoubleN)calibOffset.Value;
                }
                // Readings outside Min..Max are clamped when they fall within the port's tolerance
                // band, and otherwise set to OutOfRange. Example: Min 0, Max 100 and an upper
                // tolerance of 5 store 103 as 100 and 106 as OutOfRange.
                if (val > (DoubleN)connector.Max || val < (DoubleN)connector.Min)
                {
                    if (val < (DoubleN)((double)connector.Min - connector.Port.OutOfRangeToleranceDown) ||
                        val > (DoubleN)((double)connector.Max + connector.Port.OutOfRangeToleranceUp))
                    {
                        connector.SetValueFromPin((DoubleN)NullReasons.OutOfRange, port.ReadBeforeWrite);
                        return;
                    }
                    else if (val < (DoubleN)connector.Min)
                    {
                        val = (DoubleN)connector.Min;
                        connector.SetValueFromPin(val, port.ReadBeforeWrite, true);
                        return;
                    }
                    else if (val > (DoubleN)connector.Max)
                    {
                        val = (DoubleN)connector.Max;
                        connector.SetValueFromPin(val, port.ReadBeforeWrite, true);
                        return;
                    }
                }
                else
                {
                    connector.SetValueFromPin(val, port.ReadBeforeWrite, true);
                    return;
                }
            }
            else
            {
                connector.SetValueFromPin(data, port.ReadBeforeWrite, true);
                return;
            }
        }
        /// <summary>
        /// Builds the register indexes for the modules on this interface and logs them.
        /// </summary>
        public override void CreateIndexes(CommunicationInterface interf)
        {
            List<AnyModulMfc> mlist = new List<AnyModulMfc>();
            // Only modules whose connection object is this interface are indexed.
            foreach (AnyModulMfc mm in interf.Schema.ModulesMfc.Values)
            {
                if (mm != null)
                {
                    if (mm.ConnectionObject.ID == interf.ID)
                    {
                        // Schemas before version 24 index every such module; later schemas only
                        // those whose HWSerie is Oblerio750.
                        if (interf.Schema.VersionNumber < 24 ||
                            mm.HWSerie == HWSeries.Oblerio750)
                        {
                            mlist.Add(mm);
                        }
                    }
                }
            }
            // With no matching module GenerateIndexes is not called, and the index manager keeps
            // whatever it held before.
            if (mlist.Count > 0)
            {
                LogMfc.Debug("OBLERIO FE_EnhancedFormatV1 Will start createLIndex with Modullist with count " + mlist.Count.ToString());
                // GenerateIndexes fills the manager whose MaxInputIndex and MaxOutputIndex
                // ThreadMethod reads in every cycle.
                IndexManagerOblerio.GenerateIndexes(mlist);
                LogMfc.Debug("OBLERIO FE_EnhancedFormatV1 Will start listing Indexes count " + IndexManagerOblerio.Cache.Count.ToString());
                foreach (string indRes in IndexManagerOblerio.Cache)
                {
                    LogMfc.Debug(indRes);
                }
            }
        }

        /// <summary>
        /// Returns 100 when the port's pin is set in a pin word, else 0.
        /// </summary>
        private int ReadPinFromValue(DoubleN value, ushort pin)
        {
            // The raw value is truncated to 16 bits and read as a set of pin flags.
            PinFlags flags = (PinFlags)(ushort)value.Value;
            PinFlags pinFlag = SetPinFlag(PinFlags.None, pin, true, false);
            // Pins outside 1..16 map to no flag and always read 0.
            if (pinFlag != PinFlags.None && (flags & pinFlag) == pinFlag)
            {
                return 100;
            }
            return 0;
        }

        /// <summary>
        /// Builds the complete pin word for the output register of config, because one register
        /// carries the pins of several ports and a write replaces all of them.
        /// </summary>
        private ushort SwitchBit(bool on, BasicPortBaseMfc port, ModbusPortConfigItem config)
        {
            PinFlags pins = PinFlags.None;
            foreach (BasicPortBaseMfc outPort in ConnectInfo.OutputPorts.Values)
            {
                if (outPort != null)
                {
                    ModbusPortConfigItem outConfig = ((IModbusPortConfig)outPort).ModbusConfig.Items[0];
                    // Every output port that shares this register contributes its pin, which is on
                    // when its Current value is above 0.
                    if (config.RegisterIDOblerioOutput == outConfig.RegisterIDOblerioOutput)
                    {
                        pins = SetPinFlag(pins, outPort.TempMAddress, outPort.Current.Value.HasValueGT0, port.Trace);
                        if (port.Trace)
                        {
                            LogMfc.Debug("SwitchBit port " + outPort.Name + " modul " + outPort.Modul.Address.ToString() + " pin " + outPort.TempMAddress.ToString() + " on " + outPort.Current.Value.HasValueGT0.ToString() + " pins " + pins.ToString());
                        }
                    }
                }
            }
            // The target port's own pin is applied last, so the new on state wins over its stored
            // Current value.
            pins = SetPinFlag(pins, port.TempMAddress, on, port.Trace);
            if (port.Trace)
            {
                LogMfc.Debug("SwitchBit port " + port.Name + " modul " + port.Modul.Address.ToString() + " pin " + port.TempMAddress.ToString() + " on " + on.ToString() + " result " + pins.ToString());
            }
            return (ushort)pins;
        }

        /// <summary>
        /// Pins 1..16 map to their flag. Any other pin gives None, which leaves the word unchanged
        /// when setting and when clearing.
        /// </summary>
        private PinFlags SetPinFlag(PinFlags pins, ushort pin, bool on, bool trace)
        {
            PinFlags pinFlag;
            switch (pin)
            {
                case 1: pinFlag = PinFlags.Pin1; break;
                case 2: pinFlag = PinFlags.Pin2; break;
                case 3: pinFlag = PinFlags.Pin3; break;
                case 4: pinFlag = PinFlags.Pin4; break;
                case 5: pinFlag = PinFlags.Pin5; break;
                case 6: pinFlag = PinFlags.Pin6; break;
                case 7: pinFlag = PinFlags.Pin7; break;
                case 8: pinFlag = PinFlags.Pin8; break;
                case 9: pinFlag = PinFlags.Pin9; break;
                case 10: pinFlag = PinFlags.Pin10; break;
                case 11: pinFlag = PinFlags.Pin11; break;
                case 12: pinFlag = PinFlags.Pin12; break;
                case 13: pinFlag = PinFlags.Pin13; break;
                case 14: pinFlag = PinFlags.Pin14; break;
                case 15: pinFlag = PinFlags.Pin15; break;
                case 16: pinFlag = PinFlags.Pin16; break;
                default: pinFlag = PinFlags.None; break;
            }
            if (on)
            {
                pins |= pinFlag;
            }
            else
            {
                pins &= ~pinFlag;
            }
            return pins;
        }

        /// <summary>
        /// Reads twelve measurements of one phase in three rounds. Each round writes a four-word
        /// command to the output register and then reads four 32-bit answers.
        /// </summary>
        public void GetThreePowerMeasureValues(ThreePowerMeasurePortMfc port)
        {
            ResultInfo ri = ResultInfo.OK;
            try
            {
                // ConfigType 2 and 3 make ReadPowerValues multiply Strom, Blindleistung,
                // Scheinleistung and Wirkleistung by 5.
                bool currentFactor = port.ConfigType == 2 || port.ConfigType == 3;
                // The phase index is MAddress - 1 and is added to every measurement id and to the
                // first command word. Example: MAddress 2 gives phase 1 and a first word of 257.
                byte phase = (byte)(port.MAddress - 1);
                ushort[] command = new ushort[4];
                command[0] = (ushort)(256 + phase);
                // The second command word depends on the module variant: 2560 for
                // ThreePowerMeasure2, 2304 otherwise.
                command[1] = port.Modul.ModulType == (int)ModulTypes.ThreePowerMeasure2 ? (ushort)2560 : (ushort)2304;
                command[2] = MakeRegisterValue(MetIds.Strom, MetIds.Spannung, phase);
                command[3] = MakeRegisterValue(MetIds.Blindleistung, MetIds.CosPhi, phase);
                ushort registerOut = port.ModbusConfig.Items[0].RegisterIDOblerioOutput;
                // The answers start four registers after the module's input register.
                ushort registerIn = (ushort)(port.ModbusConfig.Items[0].RegisterIDOblerioInput + 4);

                _modbus.WriteMultiRegister(1, registerOut, command, port.Trace);
                ReadPowerValues(port, registerIn, ri, port.Strom, currentFactor, port.Spannung, false, port.Blindleistung, currentFactor, port.cosphi, false);

                command[2] = MakeRegisterValue(MetIds.Frequenz, MetIds.Leistungsfaktor, phase);
                command[3] = MakeRegisterValue(MetIds.Scheinleistung, MetIds.Wirkenergie, phase);
                _modbus.WriteMultiRegister(1, registerOut, command, port.Trace);
                ReadPowerValues(port, registerIn, ri, port.Frequenz, false, port.Leistungsfaktor, false, port.Scheinleistung, currentFactor, port.Wirkenergie, false);

                // The fourth slot of the last round reads cosphi again, unless ConfigType 1 or 3
                // asks for StromNullleiter. StromNullleiter then also takes the factor of 5 when
                // currentFactor is set.
                MetIds lastId = MetIds.CosPhi;
                PortConnector lastConnector = port.cosphi;
                bool lastFactor = false;
                if (port.ConfigType == 1 || port.ConfigType == 3)
                {
                    lastFactor = currentFactor;
                    lastId = MetIds.StromNullleiter;
                    lastConnector = port.StromNullleiter;
                }
                command[2] = MakeRegisterValue(MetIds.WirkenergieBezug, MetIds.WirkenergieLieferung, phase);
                command[3] = MakeRegisterValue(MetIds.Wirkleistung, lastId, phase);
                _modbus.WriteMultiRegister(1, registerOut, command, port.Trace);
                ReadPowerValues(port, registerIn, ri, port.WirkenergieBezug, false, port.WirkenergieLieferung, false, port.Wirkleistung, currentFactor, lastConnector, lastFactor);

                // Current is set to 100 only when all three rounds ran without an exception. An
                // exception sets it to 0 and leaves the connectors of later rounds untouched.
                ConnectorValueSetInput(port.Current, 100, ri);
            }
            catch (Exception)
            {
                if (port.Current != null)
                {
                    ConnectorValueSetInput(port.Current, 0, ri);
                }
            }
        }

        /// <summary>
        /// Waits, reads eight registers and stores four signed 32-bit values, scaled by decimal
        /// places and an optional factor of 5.
        /// </summary>
        private void ReadPowerValues(ThreePowerMeasurePortMfc port, ushort register, ResultInfo ri,
                                     PortConnector first, bool firstFactor,
                                     PortConnector second, bool secondFactor,
                                     PortConnector third, bool thirdFactor,
                                     PortConnector fourth, bool fourthFactor)
        {
            // Gives the module sleepTimeMailbox ms to answer the command before the reply
            // registers are read. No handshake bit is checked.
            System.Threading.Thread.Sleep(sleepTimeMailbox);
            // Eight registers hold four 32-bit values, each as a low word followed by a high word.
            DoubleN[] values = _modbus.ReadMulti(1, ReadFunctions.F3_Read_Holding_Registers, register, 8, port.Trace);

            // The bytes of the low word come first, then those of the high word, and BitConverter
            // reads them as a signed 32-bit value on a little-endian host. Example: words 1000 and
            // 0 give 1000; with two DecimalPlaces and the factor of 5 the connector receives 50.
            byte[] raw = new byte[] { (byte)(values[0].Value % 256), (byte)(values[0].Value / 256), (byte)(values[1].Value % 256), (byte)(values[1].Value / 256) };
            // The pairs are assigned in the order second, first, fourth, third, matching
            // MakeRegisterValue, which puts the second id of each command word into the low byte.
            ConnectorValueSetInput(second, BitConverter.ToInt32(raw, 0) / Math.Pow(10, second.DecimalPlaces) * (secondFactor ? 5 : 1), ri);

            raw = new byte[] { (byte)(values[2].Value % 256), (byte)(values[2].Value / 256), (byte)(values[3].Value % 256), (byte)(values[3].Value / 256) };
            ConnectorValueSetInput(first, BitConverter.ToInt32(raw, 0) / Math.Pow(10, first.DecimalPlaces) * (firstFactor ? 5 : 1), ri);

            raw = new byte[] { (byte)(values[4].Value % 256), (byte)(values[4].Value / 256), (byte)(values[5].Value % 256), (byte)(values[5].Value / 256) };
            ConnectorValueSetInput(fourth, BitConverter.ToInt32(raw, 0) / Math.Pow(10, fourth.DecimalPlaces) * (fourthFactor ? 5 : 1), ri);

            raw = new byte[] { (byte)(values[6].Value % 256), (byte)(values[6].Value / 256), (byte)(values[7].Value % 256), (byte)(values[7].Value / 256) };
            ConnectorValueSetInput(third, BitConverter.ToInt32(raw, 0) / Math.Pow(10, third.DecimalPlaces) * (thirdFactor ? 5 : 1), ri);
        }

        /// <summary>
        /// Packs two measurement ids, each offset by the phase, into one command word.
        /// </summary>
        protected ushort MakeRegisterValue(MetIds metId1, MetIds metId2, byte phase)
        {
            // metId2 + phase is the low byte and metId1 + phase the high byte on a little-endian
            // host. Example: ids 0x10 and 0x20 with phase 1 give 0x1121.
            return BitConverter.ToUInt16(new byte[] { (byte)((byte)metId2 + phase), (byte)((byte)metId1 + phase) }, 0);
        }

        /// <summary>
        /// Stores a value in a connector with clamping and out-of-range handling, and returns the
        /// result with any message added.
        /// </summary>
        protected ResultInfo ConnectorValueSetInput(PortConnector pcon, double dValue, ResultInfo ri)
        {
            // A result that must stop marks the connector Offline without looking at the value.
            if (ri.MustStop)
            {
                pcon.SetValueFromPin((DoubleN)NullReasons.Offline, false);
                return ri;
            }
            // Same range rule as SetGetRet. Values outside the tolerance band also add a
            // ValueOutOfRange message to the returned result.
            if (dValue < pcon.Min || dValue > pcon.Max)
            {
                if (dValue < pcon.Min - pcon.Port.OutOfRangeToleranceDown || dValue > pcon.Max + pcon.Port.OutOfRangeToleranceUp)
                {
                    pcon.SetValueFromPin((DoubleN)NullReasons.OutOfRange, false);
                    ri = ResultInfo.Add(ri, new ResultInfo(SystemMessageId.ValueOutOfRange, new string[] { dValue.ToString(), pcon.Port.GetModulInfo() }, true));
                }
                else if (dValue < pcon.Min)
                {
                    dValue = pcon.Min;
                    pcon.SetValueFromPin((DoubleN)dValue, false);
                }
                else if (dValue > pcon.Max)
                {
                    dValue = pcon.Max;
                    pcon.SetValueFromPin((DoubleN)dValue, false);
                }
            }
            else
            {
                pcon.SetValueFromPin((DoubleN)dValue, false);
            }
            return ri;
        }

        #region DALI

        /// <summary>
        /// Creates the mailbox connector for a DALI master over the module's register pair and
        /// keeps it in modul.Parameter, from which the DALI methods below cast it back.
        /// </summary>
        internal void DALInitializeModul(AnyModulMfc modul)
        {
            // A module that already holds a connector is torn down first, so repeated
            // initialisation leaves one mailbox with one handler.
            if (modul.Parameter != null)
            {
                UnInitializeModul(modul);
            }
            BasicPortBaseMfc firstInOut = (BasicPortBaseMfc)modul.PortListMfc.Values.FirstOrDefault(pp => pp.IsIO);
            if (firstInOut != null)
            {
                // The connector gets a timeout of 10. The mailbox runs over the first IO port's
                // register pair and passes 1u where the M-Bus tunnel passes 2u.
                ushort timeout = 10;
                ModbusPortConfigItem mspci = ((IModbusPortConfig)firstInOut).ModbusConfig.Items[0];
                LogMfc.Debug(string.Format("DALI master {0} starts mailbox with timeout {1}", modul.Address, timeout));
                OblerioDaliConnector wbdc = new OblerioDaliConnector(new MailboxOverModbusTCP(modul, mspci.RegisterIDOblerioInput, mspci.RegisterIDOblerioOutput, 1u, 100, modul.Address), timeout);
                wbdc.OnMailBoxMessageRcvd += wbdc_OnMailBoxMessageRcvd;
                modul.Parameter = wbdc;
                // The handler is attached before StartMailBox, so replies that arrive right after
                // the start reach it.
                wbdc.StartMailBox();
            }
        }

        /// <summary>
        /// Replies are matched to the connector that sent the request through their protocol and
        /// sequence ids. The query methods therefore only send, and this handler stores the answer.
        /// </summary>
        private void wbdc_OnMailBoxMessageRcvd(object sender, MbxRcvMessage msg)
        {
            OblerioDaliConnector wbdc = (OblerioDaliConnector)sender;
            PortConnector connector = wbdc.GetConnectorForSequenceId(msg.ProtocolId, msg.SequenceId);
            if (connector != null && msg.ResponseData != null && msg.ResponseData.Length != 0)
            {
                BasicPortBaseMfc port = (BasicPortBaseMfc)connector.Port;
                DaliPortMfc daliPort = (DaliPortMfc)port;
                // Only the first response byte is used.
                byte response = msg.ResponseData[0];
                if (port.Trace || wbdc.Trace)
                {
                    LogMfc.Debug(string.Format("DALI response {0} modul {1} address {2} port {3} type {4} protocol {5} sequence {6}", response, port.Modul.Address, daliPort.MAddress, port.Name, (DaliPortType)port.ConfigType, msg.ProtocolId, msg.SequenceId));
                }
                // Individual ports store the raw byte in the connector that sent the command.
                if (daliPort.ConfigType == (int)DaliPortType.Individual)
                {
                    connector.SetValueFromPin((DoubleN)(double)response, port.ReadBeforeWrite, true);
                }
                else
                {
                    switch (GetQueryCommand(daliPort, connector))
                    {
                        case DaliCommandNumber.QueryStatus:
                            daliPort.State.SetValueFromPin((DoubleN)(double)response, port.ReadBeforeWrite, true);
                            // A status byte with bit 0, 1 or 7 set, as Bits numbers them, sets
                            // Error to 100; otherwise Error is 0.
                            if (Bits.IsBitSet(response, 0) || Bits.IsBitSet(response, 1) || Bits.IsBitSet(response, 7))
                            {
                                daliPort.Error.SetValueFromPin((DoubleN)100d, port.ReadBeforeWrite, true);
                            }
                            else
                            {
                                daliPort.Error.SetValueFromPin((DoubleN)0d, port.ReadBeforeWrite, true);
                            }
                            break;
                        case DaliCommandNumber.QueryActualLevel:
                            // Connector 14 takes the level itself. Otherwise non-actor ports put
                            // it into State, and actors do not store it.
                            if (connector.ConID == 14)
                            {
                                connector.SetValueFromPin((DoubleN)(double)response, port.ReadBeforeWrite, true);
                            }
                            else if (daliPort.ConfigType != (int)DaliPortType.Actor)
                            {
                                daliPort.State.SetValueFromPin((DoubleN)(double)response, port.ReadBeforeWrite, true);
                            }
                            break;
                        case DaliCommandNumber.QueryLampFailure:
                            // Any non-zero lamp-failure answer reads as 100.
                            if (response > 0)
                            {
                                connector.SetValueFromPin((DoubleN)100d, port.ReadBeforeWrite, true);
                            }
                            else
                            {
                                connector.SetValueFromPin((DoubleN)0d, port.ReadBeforeWrite, true);
                            }
                            break;
                    }
                }
            }
            else if (msg.ProtocolId == ProtocolId.StateTridonic)
            {
                wbdc.OnMailboxEvent(msg.ResponseData);
            }
            else if (connector != null)
            {
                // Without response data the second raw byte is used. Individual ports store it
                // through SetValueFromPin, and connector 15 gets it assigned to Value directly.
                if (msg.RawValue.Length > 1)
                {
                    if (connector.Port.ConfigType == (int)DaliPortType.Individual)
                    {
                        connector.SetValueFromPin((DoubleN)(double)msg.RawValue[1], false, true);
                    }
                    else if (connector.ConID == 15)
                    {
                        connector.Value = (DoubleN)(double)msg.RawValue[1];
                    }
                }
            }
        }

        private AddressType GetAddressType(DaliPortType type)
        {
            return GetAddressType(type, false);
        }

        /// <summary>
        /// dapc selects the direct-arc-power address form. Ports that are neither broadcast nor
        /// group use short addresses.
        /// </summary>
        private AddressType GetAddressType(DaliPortType type, bool dapc)
        {
            switch (type)
            {
                case DaliPortType.Broadcast:
                    return dapc ? AddressType.BcastAddressDapc : AddressType.BcastAddressCmd;
                case DaliPortType.Group:
                    return dapc ? AddressType.GroupAddressDapc : AddressType.GroupAddressCmd;
                default:
                    return dapc ? AddressType.ShortAddressDapc : AddressType.ShortAddressCmd;
            }
        }

        /// <summary>
        /// Parameter byte passed with every plain DALI command; it is always 0.
        /// </summary>
        private byte GetDefaultDaliParameter()
        {
            return 0;
        }

        /// <summary>
        /// Scene ports subtract 16 from the generator's address. ExecuteDaliCommand then treats the
        /// result as the scene number.
        /// </summary>
        private byte GetDaliAddress(DaliPortType type, DaliPortMfc port, byte mAddress)
        {
            byte address = DaliCommandGenerator.GetDaliAdressFromMAdress(port, mAddress);
            if (type == DaliPortType.Scene)
            {
                address -= 16;
            }
            return address;
        }

        /// <summary>
        /// Sends a DALI query and reports whether it was sent. The answer reaches the connector
        /// later through wbdc_OnMailBoxMessageRcvd.
        /// </summary>
        internal ResultInfo DaliGetPortValue(DaliPortMfc port, PortConnector connector)
        {
            ResultInfo ok = ResultInfo.OK;
            byte address = 0;
            DaliCommandNumber command = DaliCommandNumber.QueryActualLevel;
            try
            {
                OblerioDaliConnector wbdc = (OblerioDaliConnector)port.Modul.Parameter;
                DaliPortType type = (DaliPortType)port.ConfigType;
                address = GetDaliAddress(type, port, (byte)port.MAddress);
                if (port.ConfigType == (int)DaliPortType.Individual)
                {
                    DaliPortConfigItem item = null;
                    // Connector OUT1 maps to config item 0. A connector beyond the configured
                    // items reads NotAvailable, and no query is sent.
                    if (connector.ConID - (int)PortConnector.IoConnectors.OUT1 < port.Config.Items.Length)
                    {
                        item = port.Config.Items[connector.ConID - (int)PortConnector.IoConnectors.OUT1];
                    }
                    if (item == null)
                    {
                        connector.SetValueFromPin((DoubleN)NullReasons.NotAvailable, true);
                        return ResultInfo.OK;
                    }
                    command = item.Command;
                }
                else
                {
                    // Other ports query by connector: Value asks for the actual level, State for
                    // the status and Error for lamp failure. Any other connector gives None, which
                    // ExecuteDaliCommand does not send and reports as false.
                    command = GetQueryCommand(port, connector);
                }
                try
                {
                    bool succ = ExecuteDaliCommand(connector, wbdc, type, command, address, false);
                    if (succ)
                    {
                        // Sending succeeded, so Current shows the master as reachable.
                        ConnectorValueSetInput(port.Current, 100, ok);
                        return ok;
                    }
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("DALI query failed at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, type, address, command) }, true);
                }
                catch (TimeoutException)
                {
                    LogMfc.Debug(string.Format("DALI query timeout at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, type, address, command));
                    // Only a connector whose TimeoutCount is above 1 goes Offline, so a single
                    // timeout keeps its last value.
                    if (connector.TimeoutCount > 1)
                    {
                        connector.SetValueFromPin((DoubleN)NullReasons.Offline, true);
                    }
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("DALI query failed at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, type, address, command) }, true);
                }
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "Exception at DALI get port value" });
            }
        }

        /// <summary>
        /// Chooses the query that answers a connector of a non-individual DALI port.
        /// </summary>
        private DaliCommandNumber GetQueryCommand(DaliPortMfc port, PortConnector connector)
        {
            switch ((DaliPortMfc.Connectors)connector.ConID)
            {
                case DaliPortMfc.Connectors.Value:
                    return DaliCommandNumber.QueryActualLevel;
                case DaliPortMfc.Connectors.State:
                    return DaliCommandNumber.QueryStatus;
                case DaliPortMfc.Connectors.Error:
                    return DaliCommandNumber.QueryLampFailure;
                default:
                    return DaliCommandNumber.None;
            }
        }

        /// <summary>
        /// Reads the state and error bits of one DALI port straight from a device register, not
        /// from the image. Scene ports have no state bits and are skipped.
        /// </summary>
        internal void DaliGetStateFromRegister(DaliPortMfc port)
        {
            ResultInfo ok = ResultInfo.OK;
            try
            {
                if (port.ConfigType != (int)DaliPortType.Scene)
                {
                    ModbusPortConfigItem config = ((IModbusPortConfig)port).ModbusConfig.Items[0];
                    ushort register = GetDaliInputRegister(port, config);
                    int byteIndex = GetDaliByteIndex(port, config, register);
                    int stateBit = 0;
                    if (port.ConfigType == (int)DaliPortType.Actor)
                    {
                        // Each actor has two bits, state then error, and four actors share a byte.
                        // Example: MAddress 7 uses register input + 1, the high byte, state bit 2
                        // and error bit 3.
                        stateBit = (port.MAddress - 2) % 4 * 2;
                    }
                    if (port.ConfigType == (int)DaliPortType.Group)
                    {
                        // Groups follow the same layout from MAddress 66. Example: MAddress 70
                        // uses register input + 9, the high byte, state bit 0 and error bit 1.
                        stateBit = (port.MAddress - 66) % 4 * 2;
                    }
                    if (port.ConfigType == (int)DaliPortType.Broadcast)
                    {
                        // Broadcast uses bit 2 of the low byte of the base register and has no
                        // error bit.
                        stateBit = 2;
                    }
                    int errorBit = stateBit + 1;
                    DoubleN[] values = _modbus.ReadMulti(1, ReadFunctions.F3_Read_Holding_Registers, register, 1, port.Trace);
                    // Byte 0 is the low byte and byte 1 the high byte of the register.
                    byte[] data = new byte[] { (byte)(values[0].Value % 256), (byte)(values[0].Value / 256) };
                    ConnectorValueSetInput(port.State, Bits.GetBool(data[byteIndex], stateBit) ? 100 : 0, ok);
                    if (port.ConfigType != (int)DaliPortType.Broadcast)
                    {
                        ConnectorValueSetInput(port.Error, Bits.GetBool(data[byteIndex], errorBit) ? 100 : 0, ok);
                    }
                    ConnectorValueSetInput(port.Current, 100, ok);
                }
            }
            catch (Exception)
            {
                // Any failure of the read marks the module unreachable through Current.
                ConnectorValueSetInput(port.Current, 0, ok);
            }
        }

        /// <summary>
        /// Sends the DALI command that a connector change calls for and reports whether it was
        /// sent.
        /// </summary>
        internal ResultInfo DaliSetPortValue(DaliPortMfc port, PortConnector connector)
        {
            ResultInfo ok = ResultInfo.OK;
            try
            {
                OblerioDaliConnector wbdc = (OblerioDaliConnector)port.Modul.Parameter;
                DaliPortType type = (DaliPortType)port.ConfigType;
                DaliCommandNumber command = DaliCommandNumber.DirectArcPower;
                if (port.ConfigType == (int)DaliPortType.Individual)
                {
                    // Boolean connectors of individual ports act only on values above 0, so a
                    // change back to 0 sends nothing.
                    if (connector.ValueType == PortConnectorValueTypes.Boolean && !connector.Value.HasValueGT0)
                    {
                        return ResultInfo.OK;
                    }
                    DaliPortConfigItem item = null;
                    if (connector.ConID - (int)PortConnector.IoConnectors.OUT1 < port.Config.Items.Length)
                    {
                        item = port.Config.Items[connector.ConID - (int)PortConnector.IoConnectors.OUT1];
                    }
                    if (item == null)
                    {
                        connector.SetValueFromPin((DoubleN)NullReasons.NotAvailable, true);
                        return ResultInfo.OK;
                    }
                    command = item.Command;
                }
                else
                {
                    // Each connector selects a command. Step and scene connectors send only on a
                    // value above 0, OnOff sends Cmd254 or Off according to the value, and
                    // unmatched connectors keep DirectArcPower.
                    switch ((DaliPortMfc.Connectors)connector.ConID)
                    {
                        case DaliPortMfc.Connectors.OnDimmUp:
                            command = DaliCommandNumber.Cmd254;
                            break;
                        case DaliPortMfc.Connectors.OffDimmDown:
                            command = DaliCommandNumber.Off;
                            break;
                        case DaliPortMfc.Connectors.OnAndStepUp:
                            if (!connector.Value.HasValueGT0) return ResultInfo.OK;
                            command = DaliCommandNumber.OnAndStepUp;
                            break;
                        case DaliPortMfc.Connectors.StepDownAndOff:
                            if (!connector.Value.HasValueGT0) return ResultInfo.OK;
                            command = DaliCommandNumber.StepDownAndOff;
                            break;
                        case DaliPortMfc.Connectors.OnOff:
                            command = connector.Value.HasValueGT0 ? DaliCommandNumber.Cmd254 : DaliCommandNumber.Off;
                            break;
                        case DaliPortMfc.Connectors.Percentage:
                            command = DaliCommandNumber.DirectArcPower;
                            break;
                        case DaliPortMfc.Connectors.Switch:
                            if (!connector.Value.HasValueGT0) return ResultInfo.OK;
                            command = DaliCommandNumber.GoToScene0;
                            break;
                    }
                }
                // A connector without a value sends nothing and still reports OK.
                byte address = (byte)port.MAddress;
                if (connector.Value.HasValue)
                {
                    try
                    {
                        // The address conversion happens inside the try, so a failure there counts
                        // as a command failure.
                        address = GetDaliAddress(type, port, address);
                        if (port.Trace)
                        {
                            LogMfc.Debug(string.Format("DALI send at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, type, address, command));
                        }
                        bool succ = ExecuteDaliCommand(connector, wbdc, type, command, address, false);
                        if (succ)
                        {
                            ConnectorValueSetInput(port.Current, 100, ok);
                            return ok;
                        }
                    }
                    catch (TimeoutException)
                    {
                        LogMfc.Debug(string.Format("DALI timeout at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, type, address, command));
                    }
                    catch (Exception)
                    {
                    }
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("DALI command failed at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, type, address, command) }, true);
                }
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "Exception at DALI set port value" });
            }
        }

        /// <summary>
        /// Maps a DaliCommandNumber onto a connector call after reconnecting. result is what is
        /// returned for commands not listed, and the callers pass false.
        /// </summary>
        private bool ExecuteDaliCommand(PortConnector connector, OblerioDaliConnector wbdc, DaliPortType type, DaliCommandNumber command, byte address, bool result)
        {
            wbdc.Reconnect();
            if (!wbdc.IsOpen)
            {
                return false;
            }
            switch (command)
            {
                case DaliCommandNumber.DirectArcPower:
                    // Group addresses above 15 are virtual groups and use their own DAPC call.
                    if (type == DaliPortType.Group && address > 15)
                    {
                        // The connector value is cast to byte before GetDaliValue, so fractions
                        // are cut off.
                        result = wbdc.VirtualGroupDapcCommand(connector, address, DaliCommandGenerator.GetDaliValue((byte)connector.Value.Value));
                    }
                    else
                    {
                        result = wbdc.DirectArcPowerGear(connector, address, GetAddressType(type, true), DaliCommandGenerator.GetDaliValue((byte)connector.Value.Value));
                    }
                    break;
                case DaliCommandNumber.Off:
                    result = wbdc.SwitchGearOnOff(connector, address, GetAddressType(type), false);
                    break;
                case DaliCommandNumber.Cmd254:
                    result = wbdc.SwitchGearOnOff(connector, address, GetAddressType(type), true);
                    break;
                case DaliCommandNumber.StepUp:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.StepUp);
                    break;
                case DaliCommandNumber.StepDown:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.StepDown);
                    break;
                case DaliCommandNumber.Up:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.Up);
                    break;
                case DaliCommandNumber.Down:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.Down);
                    break;
                case DaliCommandNumber.OnAndStepUp:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.OnAndStepUp);
                    break;
                case DaliCommandNumber.StepDownAndOff:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.StepDownAndOff);
                    break;
                case DaliCommandNumber.RecallMaxLevel:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.RecallMaxLevel);
                    break;
                case DaliCommandNumber.RecallMinLevel:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.RecallMinLevel);
                    break;
                case DaliCommandNumber.GoToScene0:
                case DaliCommandNumber.GoToScene1:
                case DaliCommandNumber.GoToScene2:
                case DaliCommandNumber.GoToScene3:
                case DaliCommandNumber.GoToScene4:
                case DaliCommandNumber.GoToScene5:
                case DaliCommandNumber.GoToScene6:
                case DaliCommandNumber.GoToScene7:
                case DaliCommandNumber.GoToScene8:
                case DaliCommandNumber.GoToScene9:
                case DaliCommandNumber.GoToScene10:
                case DaliCommandNumber.GoToScene11:
                case DaliCommandNumber.GoToScene12:
                case DaliCommandNumber.GoToScene13:
                case DaliCommandNumber.GoToScene14:
                case DaliCommandNumber.GoToScene15:
                    // Scenes are recalled by broadcast. The address holds the scene number, which
                    // gives command 16 + scene. Example: scene address 3 sends command 19.
                    result = wbdc.SendDaliCommand(connector, 0, AddressType.BcastAddressCmd, 0, (GearCommand)(16 + address));
                    break;
                case DaliCommandNumber.AddToGroup0:
                case DaliCommandNumber.AddToGroup1:
                case DaliCommandNumber.AddToGroup2:
                case DaliCommandNumber.AddToGroup3:
                case DaliCommandNumber.AddToGroup4:
                case DaliCommandNumber.AddToGroup5:
                case DaliCommandNumber.AddToGroup6:
                case DaliCommandNumber.AddToGroup7:
                case DaliCommandNumber.AddToGroup8:
                case DaliCommandNumber.AddToGroup9:
                case DaliCommandNumber.AddToGroup10:
                case DaliCommandNumber.AddToGroup11:
                case DaliCommandNumber.AddToGroup12:
                case DaliCommandNumber.AddToGroup13:
                case DaliCommandNumber.AddToGroup14:
                case DaliCommandNumber.AddToGroup15:
                    // The connector value is the group number: adding uses 96 + group and removing
                    // 112 + group, so group 5 sends 101 or 117. Without a value nothing is sent
                    // and false is returned.
                    if (connector.Value.HasValue)
                    {
                        result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), (GearCommand)(96 + (byte)connector.Value.Value));
                    }
                    break;
                case DaliCommandNumber.RemoveFromGroup0:
                case DaliCommandNumber.RemoveFromGroup1:
                case DaliCommandNumber.RemoveFromGroup2:
                case DaliCommandNumber.RemoveFromGroup3:
                case DaliCommandNumber.RemoveFromGroup4:
                case DaliCommandNumber.RemoveFromGroup5:
                case DaliCommandNumber.RemoveFromGroup6:
                case DaliCommandNumber.RemoveFromGroup7:
                case DaliCommandNumber.RemoveFromGroup8:
                case DaliCommandNumber.RemoveFromGroup9:
                case DaliCommandNumber.RemoveFromGroup10:
                case DaliCommandNumber.RemoveFromGroup11:
                case DaliCommandNumber.RemoveFromGroup12:
                case DaliCommandNumber.RemoveFromGroup13:
                case DaliCommandNumber.RemoveFromGroup14:
                case DaliCommandNumber.RemoveFromGroup15:
                    if (connector.Value.HasValue)
                    {
                        result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), (GearCommand)(112 + (byte)connector.Value.Value));
                    }
                    break;
                case DaliCommandNumber.QueryStatus:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.QueryStatus);
                    break;
                case DaliCommandNumber.QueryLampFailure:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.QueryLampFailure);
                    break;
                case DaliCommandNumber.QueryActualLevel:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.QueryActualLevel);
                    break;
                case DaliCommandNumber.Cmd200:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.CMD200);
                    break;
                case DaliCommandNumber.Cmd205:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.CMD205);
                    break;
                case DaliCommandNumber.Cmd206:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.CMD206);
                    break;
                case DaliCommandNumber.Cmd210:
                    result = wbdc.SendDaliCommand(connector, address, GetAddressType(type), GetDefaultDaliParameter(), GearCommand.CMD210);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Starts dimming one gear. Connector 17 dims up and any other connector down, starting
        /// with StartWithMinLevel.
        /// </summary>
        internal ResultInfo DaliStartDimming(DaliPortMfc port, PortConnector connector)
        {
            ResultInfo ok = ResultInfo.OK;
            try
            {
                OblerioDaliConnector wbdc = (OblerioDaliConnector)port.Modul.Parameter;
                bool dimmUp = connector.ConID == 17;
                DimmCondition condition = DimmCondition.StartWithMinLevel;
                byte address = (byte)port.MAddress;
                if (connector.Value.HasValue)
                {
                    try
                    {
                        // The dimming, blink and group methods use MAddress - 2 as the address
                        // rather than GetDaliAddress. Example: MAddress 2 is address 0.
                        address -= 2;
                        if (port.Trace)
                        {
                            LogMfc.Debug(string.Format("DALI start dimming at modul {0} port {1} type {2} address {3} up {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, dimmUp));
                        }
                        bool succ = false;
                        // Reconnect is tried before each send. A mailbox that stays closed leaves
                        // succ false and leads to the error result.
                        wbdc.Reconnect();
                        if (wbdc.IsOpen)
                        {
                            succ = wbdc.StartDimming(connector, address, true, true, dimmUp, condition);
                        }
                        if (succ)
                        {
                            return ok;
                        }
                    }
                    catch (TimeoutException)
                    {
                        LogMfc.Debug(string.Format("DALI timeout at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "StartDimming"));
                    }
                    catch (Exception)
                    {
                    }
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("DALI command failed at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "StartDimming") }, true);
                }
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "Exception at DALI start dimming" });
            }
        }

        /// <summary>
        /// Stops dimming of one gear, addressed as MAddress - 2.
        /// </summary>
        internal ResultInfo DaliStopDimming(DaliPortMfc port, PortConnector connector)
        {
            ResultInfo ok = ResultInfo.OK;
            try
            {
                OblerioDaliConnector wbdc = (OblerioDaliConnector)port.Modul.Parameter;
                byte address = (byte)port.MAddress;
                if (connector.Value.HasValue)
                {
                    try
                    {
                        address -= 2;
                        if (port.Trace)
                        {
                            LogMfc.Debug(string.Format("DALI stop dimming at modul {0} port {1} type {2} address {3}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address));
                        }
                        bool succ = false;
                        wbdc.Reconnect();
                        if (wbdc.IsOpen)
                        {
                            succ = wbdc.StopDimming(connector, address);
                        }
                        if (succ)
                        {
                            return ok;
                        }
                    }
                    catch (TimeoutException)
                    {
                        LogMfc.Debug(string.Format("DALI timeout at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "StopDimming"));
                    }
                    catch (Exception)
                    {
                    }
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("DALI command failed at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "StopDimming") }, true);
                }
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "Exception at DALI stop dimming" });
            }
        }

        /// <summary>
        /// Starts blinking of one gear, addressed as MAddress - 2.
        /// </summary>
        internal ResultInfo DaliStartBlink(DaliPortMfc port, PortConnector connector)
        {
            ResultInfo ok = ResultInfo.OK;
            try
            {
                OblerioDaliConnector wbdc = (OblerioDaliConnector)port.Modul.Parameter;
                byte address = (byte)port.MAddress;
                if (connector.Value.HasValue)
                {
                    try
                    {
                        address -= 2;
                        bool succ = false;
                        wbdc.Reconnect();
                        if (wbdc.IsOpen)
                        {
                            succ = wbdc.StartBlink(connector, address);
                        }
                        if (succ)
                        {
                            return ok;
                        }
                    }
                    catch (TimeoutException)
                    {
                        LogMfc.Debug(string.Format("DALI timeout at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "StartBlink"));
                    }
                    catch (Exception)
                    {
                    }
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("DALI command failed at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "StartBlink") }, true);
                }
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "Exception at DALI start blink" });
            }
        }

        internal ResultInfo DaliStopBlink(DaliPortMfc port, PortConnector connector)
        {
            ResultInfo ok = ResultInfo.OK;
            try
            {
                OblerioDaliConnector wbdc = (OblerioDaliConnector)port.Modul.Parameter;
                byte address = (byte)port.MAddress;
                if (connector.Value.HasValue)
                {
                    try
                    {
                        address -= 2;
                        wbdc.Reconnect();
                        if (wbdc.IsOpen)
                        {
                            // The StopBlink result is not checked, so the method reports OK both
                            // after the call and when the mailbox stays closed.
                            wbdc.StopBlink(connector, address);
                        }
                        return ok;
                    }
                    catch (TimeoutException)
                    {
                        LogMfc.Debug(string.Format("DALI timeout at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "StopBlink"));
                    }
                    catch (Exception)
                    {
                    }
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("DALI command failed at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "StopBlink") }, true);
                }
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "Exception at DALI stop blink" });
            }
        }

        /// <summary>
        /// Assigns one gear to the group held in the connector value.
        /// </summary>
        internal ResultInfo DaliAddToGroup(DaliPortMfc port, PortConnector connector)
        {
            ResultInfo ok = ResultInfo.OK;
            try
            {
                OblerioDaliConnector wbdc = (OblerioDaliConnector)port.Modul.Parameter;
                byte address = (byte)port.MAddress;
                if (connector.Value.HasValue)
                {
                    try
                    {
                        address -= 2;
                        bool succ = false;
                        wbdc.Reconnect();
                        if (wbdc.IsOpen)
                        {
                            // Group numbers below 16 use standard group assignment; higher numbers
                            // use virtual groups.
                            if (connector.Value.Value < 16)
                            {
                                succ = wbdc.GroupAssignementStandard(connector, KindOfControl.ControlGear, address, AddressType.ShortAddressCmd, (byte)connector.Value.Value, true);
                            }
                            else
                            {
                                wbdc.VirtualGroupAssignment(connector, address, (byte)connector.Value.Value, true, false);
                            }
                        }
                        if (succ)
                        {
                            return ok;
                        }
                    }
                    catch (TimeoutException)
                    {
                        LogMfc.Debug(string.Format("DALI timeout at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "AddToGroup"));
                    }
                    catch (Exception)
                    {
                    }
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("DALI command failed at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "AddToGroup") }, true);
                }
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "AddToGroup" });
            }
        }

        /// <summary>
        /// Removes one gear from a group. The group comes as a parameter, so this runs even when
        /// the connector has no value.
        /// </summary>
        internal ResultInfo DaliRemoveFromGroup(DaliPortMfc port, PortConnector connector, double group)
        {
            ResultInfo ok = ResultInfo.OK;
            try
            {
                OblerioDaliConnector wbdc = (OblerioDaliConnector)port.Modul.Parameter;
                byte address = (byte)port.MAddress;
                try
                {
                    address -= 2;
                    bool succ = true;
                    wbdc.Reconnect();
                    if (wbdc.IsOpen)
                    {
                        if (group < 16)
                        {
                            succ = wbdc.GroupAssignementStandard(connector, KindOfControl.ControlGear, address, AddressType.ShortAddressCmd, (byte)group, false);
                        }
                        else
                        {
                            wbdc.VirtualGroupAssignment(connector, address, (byte)group, false, false);
                        }
                    }
                    if (succ)
                    {
                        return ok;
                    }
                }
                catch (TimeoutException)
                {
                    LogMfc.Debug(string.Format("DALI timeout at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "RemoveFromGroup"));
                }
                catch (Exception)
                {
                }
                return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("DALI command failed at modul {0} port {1} type {2} address {3} command {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, address, "RemoveFromGroup") }, true);
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "RemoveFromGroup" });
            }
        }

        /// <summary>
        /// Read-modify-write of one bit in an output register, because each register packs the bits
        /// of several ports.
        /// </summary>
        internal void DaliSetStateBit(DaliPortMfc port, PortConnector connector)
        {
            ResultInfo ok = ResultInfo.OK;
            try
            {
                ModbusPortConfigItem config = ((IModbusPortConfig)port).ModbusConfig.Items[0];
                ushort register = GetDaliOutputRegister(port, config);
                int byteIndex = GetDaliByteIndex(port, config, register);
                int bit = 0;
                // Broadcast uses bit 0 when switching on and bit 1 when switching off. The bit is
                // always written with the on state, so switching off clears bit 1.
                if (port.ConfigType == (int)DaliPortType.Broadcast)
                {
                    if (!connector.Value.HasValueGT0)
                    {
                        bit = 1;
                    }
                }
                // Actor and group state bits are used only for connector 13 and the scene bit only
                // for connector 12. Other connectors fall back to bit 0.
                if (port.ConfigType == (int)DaliPortType.Actor && connector.ConID == 13)
                {
                    bit = (port.MAddress - 2) % 4 * 2;
                }
                if (port.ConfigType == (int)DaliPortType.Group && connector.ConID == 13)
                {
                    bit = (port.MAddress - 66) % 4 * 2;
                }
                if (port.ConfigType == (int)DaliPortType.Scene && connector.ConID == 12)
                {
                    // Scenes take one bit each, eight per byte. Example: MAddress 91 uses register
                    // output + 11, the high byte and bit 1.
                    bit = (port.MAddress - 82) % 8;
                }
                // The current word is read from the device rather than the image, so the other
                // ports' bits are written back as they are now.
                DoubleN[] values = _modbus.ReadMulti(1, ReadFunctions.F3_Read_Holding_Registers, register, 1, port.Trace);
                byte[] data = new byte[] { (byte)(values[0].Value % 256), (byte)(values[0].Value / 256) };
                data[byteIndex] = Bits.SetBit(data[byteIndex], bit, connector.Value.HasValueGT0);
                // The word is rebuilt with byte 1 as the high byte, matching the split above.
                ushort value = (ushort)(data[1] * 256 + data[0]);
                _modbus.WriteRegister(1, register, value, port.Trace);
                ConnectorValueSetInput(port.Current, 100, ok);
            }
            catch (Exception)
            {
                ConnectorValueSetInput(port.Current, 0, ok);
            }
        }

        /// <summary>
        /// Selects the low (0) or high (1) byte of the register that holds the port's bits.
        /// </summary>
        private int GetDaliByteIndex(DaliPortMfc port, ModbusPortConfigItem config, ushort register)
        {
            switch ((DaliPortType)port.ConfigType)
            {
                case DaliPortType.Actor:
                    // Four actors share a byte, so MAddress 6..9 and the last four addresses of
                    // every eight-address register block fall into the high byte.
                    return ((port.MAddress - 2) / 4) % 2;
                // Groups use the actor layout from MAddress 66.
                case DaliPortType.Group:
                    return ((port.MAddress - 66) / 4) % 2;
                case DaliPortType.Scene:
                    // Scenes 82..89 are in the low byte, and 90 and above in the high byte.
                    return (port.MAddress - 82) / 8 >= 1 ? 1 : 0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Layout relative to the base input register: offset 0 for broadcast, eight actors per
        /// register from offset 1, groups from offset 9 and scenes at 11. Example: actor MAddress
        /// 10 is at base + 2 and group MAddress 74 at base + 10.
        /// </summary>
        private ushort GetDaliInputRegister(DaliPortMfc port, ModbusPortConfigItem config)
        {
            switch ((DaliPortType)port.ConfigType)
            {
                case DaliPortType.Broadcast:
                    return config.RegisterIDOblerioInput;
                case DaliPortType.Actor:
                    return (ushort)(config.RegisterIDOblerioInput + (port.MAddress - 2) / 8 + 1);
                case DaliPortType.Group:
                    return (ushort)(config.RegisterIDOblerioInput + (port.MAddress - 66) / 8 + 9);
                case DaliPortType.Scene:
                    return (ushort)(config.RegisterIDOblerioInput + 11);
                default:
                    // Other port types get register 0.
                    return 0;
            }
        }

        /// <summary>
        /// Same offsets on the output side, relative to the output register.
        /// </summary>
        private ushort GetDaliOutputRegister(DaliPortMfc port, ModbusPortConfigItem config)
        {
            switch ((DaliPortType)port.ConfigType)
            {
                case DaliPortType.Broadcast:
                    return config.RegisterIDOblerioOutput;
                case DaliPortType.Actor:
                    return (ushort)(config.RegisterIDOblerioOutput + (port.MAddress - 2) / 8 + 1);
                case DaliPortType.Group:
                    return (ushort)(config.RegisterIDOblerioOutput + (port.MAddress - 66) / 8 + 9);
                case DaliPortType.Scene:
                    return (ushort)(config.RegisterIDOblerioOutput + 11);
                default:
                    return 0;
            }
        }

        #endregion

        /// <summary>
        /// These three read one bit of an input-image entry, at RS485Bits.zero, one or two.
        /// </summary>
        private bool readPinFromOblerioOutput(ushort RegisterIDOblerioInputBits)
        {
            return readPinFromOblerioOutput(0, RS485Bits.zero, RegisterIDOblerioInputBits);
        }
        private bool readReadyFromOblerioOutput(ushort RegisterIDOblerioInputBits)
        {
            return readPinFromOblerioOutput(0, RS485Bits.one, RegisterIDOblerioInputBits);
        }
        private bool readBitFromOblerioOutput(ushort RegisterIDOblerioOutputBits)
        {
            return readPinFromOblerioOutput(0, RS485Bits.two, RegisterIDOblerioOutputBits);
        }
        private bool readPinFromOblerioOutput(int offset, RS485Bits Pos, ushort RegisterIDOblerioInputBits)
        {
            MonitorExt.Enter(_SyncRoot);
            try
            {
                // Only the low byte of the entry is examined, because the value is cast to byte
                // first.
                return Bits.GetBit((byte)(double)_kbusInput.GetValue(RegisterIDOblerioInputBits + offset), (byte)Pos) > 0;
            }
            finally { Monitor.Exit(_SyncRoot); }
        }
        /// <summary>
        /// Low byte of an input-image entry.
        /// </summary>
        private byte readValueFromOblerioOutput(ushort RegisterIDOblerioInputBits)
        {
            MonitorExt.Enter(_SyncRoot);
            try
            {
                return (byte)(double)_kbusInput.GetValue(RegisterIDOblerioInputBits);
            }
            finally { Monitor.Exit(_SyncRoot); }
        }
        /// <summary>
        /// Counts how many reply bytes the status register announces. Low-byte bits 3, 4 and 5
        /// weigh 1, 2 and 4, and high-byte bits 0, 1 and 2 weigh 8, 16 and 32, giving 0..63.
        /// </summary>
        private int readBitsFromOblerioOutput(ushort RegisterAdrOutput)
        {
            MonitorExt.Enter(_SyncRoot);
            int ret = 0;

            try
            {
                ushort iVal = (ushort)(double)_kbusInput.GetValue(RegisterAdrOutput);
                byte lPart = (byte)iVal;
                byte hPart = (byte)(iVal >> 8);
                if (Bits.IsBitSet(lPart, 3))
                    ret += 1;
                if (Bits.IsBitSet(lPart, 4))
                    ret += 2;
                if (Bits.IsBitSet(lPart, 5))
                    ret += 4;
                if (Bits.IsBitSet(hPart, 0))
                    ret += 8;
                if (Bits.IsBitSet(hPart, 1))
                    ret += 16;
                if (Bits.IsBitSet(hPart, 2))
                    ret += 32;
            }
            finally { Monitor.Exit(_SyncRoot); }
            return ret;
        }
        /// <summary>
        /// Splits the polled control word of an output register into its bytes, and returns false
        /// when the entry has no value.
        /// </summary>
        private bool readDataFromOblerioOutput(ushort RegisterIDOblerioInputReadData, out byte lowpart, out byte highpart)
        {
            MonitorExt.Enter(_SyncRoot);
            try
            {
                // Both bytes are 0 whenever false is returned.
                lowpart = 0;
                highpart = 0;

                // The output image is indexed from zero, while output register addresses start at
                // 512, matching the offset used in ReadOutputsOblerio.
                DoubleN daten = _kbusOutput.GetValue(RegisterIDOblerioInputReadData - 512);
                if (daten != (DummyClass)null && daten.HasValue)
                {
                    ushort iVal = (ushort)daten.Value;
                    lowpart = (byte)iVal;
                    highpart = (byte)(iVal >> 8);
                    return true;
                }
            }
            finally { Monitor.Exit(_SyncRoot); }
            return false;
        }

        /// <summary>
        /// These test a bit of a control byte that has already been read, not an image entry.
        /// </summary>
        private bool readPinsForOblerioInput(byte value)
        {
            return readPinsForOblerioInput(0, RS485Bits.zero, value, 0x00);
        }
        private bool readReadyForOblerioInput(byte value)
        {
            return readPinsForOblerioInput(0, RS485Bits.one, value, 0x00);
        }
        private bool readBitForOblerioInput(byte value)
        {
            return readPinsForOblerioInput(0, RS485Bits.two, value, 0x00);
        }
        /// <summary>
        /// Offset 0 tests value and offset 1 tests value2; any other offset gives false.
        /// </summary>
        private bool readPinsForOblerioInput(int offset, RS485Bits Pos, byte value, byte value2)
        {
            MonitorExt.Enter(_SyncRoot);
            try
            {
                if (offset == 0)
                {
                    return Bits.GetBit(value, (byte)Pos) > 0;
                }
                if (offset == 1)
                {
                    return Bits.GetBit(value2, (byte)Pos) > 0;
                }
            }
            finally { Monitor.Exit(_SyncRoot); }
            return false;
        }
        /// <summary>
        /// Writes length in binary into six control bits: high-byte bits 2, 1 and 0 for 32, 16 and
        /// 8, and low-byte bits 6, 5 and 4 for 4, 2 and 1. Example: 13 sets high bit 0 and low bits
        /// 6 and 4. Every length above 63 sets all six bits.
        /// </summary>
        private void setLengthBitsForOblerioInput(ref byte lowPart, ref byte highPart, int length)
        {
            MonitorExt.Enter(_SyncRoot);
            try
            {
                int rest = length;
                highPart = setBitsForOblerioInput(ref rest, highPart, 32, 2);
                highPart = setBitsForOblerioInput(ref rest, highPart, 16, 1);
                highPart = setBitsForOblerioInput(ref rest, highPart, 8, 0);
                lowPart = setBitsForOblerioInput(ref rest, lowPart, 4, 6);
                lowPart = setBitsForOblerioInput(ref rest, lowPart, 2, 5);
                lowPart = setBitsForOblerioInput(ref rest, lowPart, 1, 4);
            }
            finally { Monitor.Exit(_SyncRoot); }
        }
        /// <summary>
        /// Sets or clears one bit of a control byte held by the caller.
        /// </summary>
        private void setPinForOblerioInput(ref byte value, RS485Bits Pos, bool setToPin)
        {
            MonitorExt.Enter(_SyncRoot);
            try
            {
                value = Bits.SetBit(value, (int)Pos, setToPin);
            }
            finally { Monitor.Exit(_SyncRoot); }
        }

        private bool writeReadDataToOblerio(byte valueA, byte valueB, ushort RegisterIDOblerioOutput)
        {
            MonitorExt.Enter(_SyncRoot);
            try
            {
                // valueA is the low byte and valueB the high byte of the word written to unit 1.
                ushort hlpt = (ushort)(valueA + (ushort)(valueB << 8));
                bool ret = _modbus.WriteRegister(1, RegisterIDOblerioOutput, hlpt, false);
                return ret;
            }
            finally { Monitor.Exit(_SyncRoot); }
        }
        /// <summary>
        /// One greedy step: when value reaches boundary the bit is set and boundary subtracted,
        /// otherwise the bit is cleared.
        /// </summary>
        private byte setBitsForOblerioInput(ref int value, byte original, int boundary, byte bitPos)
        {
            MonitorExt.Enter(_SyncRoot);
            try
            {
                if (value >= boundary)
                {
                    original = Bits.SetBit(original, (int)bitPos, true);
                    value = value - boundary;
                }
                else
                {
                    original = Bits.SetBit(original, (int)bitPos, false);
                }
            }
            finally { Monitor.Exit(_SyncRoot); }
            return original;
        }
        /// <summary>
        /// Sends one Modbus RTU read request through the tunnel and decodes the single value of the
        /// reply. Any exception gives a null value.
        /// </summary>
        private DoubleN Read(AnyModulMfc modul, int timeout, byte address, ushort register, ushort registerIDOblerioInput, ushort registerIDOblerioOutput, ReadFunctions rinFunc, ushort quantity, bool trace, DataTypes dataType, bool isLittleEndian, ByteOrders byteOrder)
        {
            // Holds the module's connection lock for request and reply, so other methods taking
            // this lock wait until the exchange is over.
            MonitorExt.Enter(modul.ConnectionObject.LockObject);
            DoubleN ret = (DoubleN)(DummyClass)null;
            try
            {
                uint iOut = 0;
                byte[] senddata = null;
                // The frame carries the address, function, register and quantity. iOut receives
                // its length, and a zero length skips the send.
                senddata = ConnectModbusBase.BuildReadMessage(1,
                                                                    address,
                                                                    register,
                                                                    (byte)rinFunc, quantity,
                                                                    out iOut
                                                                    );
                if (senddata != null && iOut > 0 && WorkData(modul, senddata, iOut, address, registerIDOblerioOutput, registerIDOblerioInput, trace))
                {
                    // A read reply is address, function and byte count, two bytes per register and
                    // a two-byte CRC, so 2 × quantity + 5 bytes. Example: quantity 1 expects 7
                    // bytes.
                    int receiveLength = (int)(quantity * 2) + 5;
                    ret = Read(modul, timeout, receiveLength, registerIDOblerioInput, registerIDOblerioOutput, address, rinFunc, quantity, dataType, isLittleEndian, byteOrder, trace);
                }
            }
            catch (Exception)
            {

            }
            finally { Monitor.Exit(modul.ConnectionObject.LockObject); }
            return ret;
        }

        /// <summary>
        /// Reads a Modbus port through the tunnel under the connection lock and stores the decoded
        /// value or values in the connectors.
        /// </summary>
        internal ResultInfo GetModbusPortValue(ModbusPortMfc port, PortConnector connector)
        {
            MonitorExt.Enter(port.Modul.ConnectionObject.LockObject);
            ResultInfo ret = ResultInfo.OK;
            System.Diagnostics.Stopwatch st = new System.Diagnostics.Stopwatch();
            try
            {
                if (!_modbus.IsOpen())
                {
                    return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { ComPortMessages.ClientNotOpen });
                }
                ModbusPortConfigItem config = ((ModbusPortMfc.ModbusPortConnector)connector).Config;
                uint iOut = 0;
                byte[] sendData = null;
                if (config.FunctionRead > 0)
                {
                    ushort quantity = config.Quantity;
                    // A connector with MultiConfigs reads one span from the first item to the end
                    // of the last one. Example: first register 100 and last register 104 with
                    // Quantity 2 read 6 registers.
                    if (config.MultiConfigs.Count > 0)
                    {
                        ModbusPortConfigItem lastConfig = config.MultiConfigs.Last();
                        quantity = (ushort)(lastConfig.RegisterID - config.MultiConfigs.First().RegisterID + lastConfig.Quantity);
                    }
                    sendData = ConnectModbusBase.BuildReadMessage(1, (byte)port.MAddress, config.RegisterID, (byte)config.FunctionRead, quantity, out iOut);
                    if (Trace || port.Trace)
                    {
                        LogMfc.Debug("GetModbusPortValue after CreateCommand " + st.ElapsedMilliseconds.ToString());
                        st.Restart();
                    }
                    if (sendData != null && iOut > 0)
                    {
                        // The result of WorkData is not checked here. A failed send shows up as a
                        // reply that fails validation in GetRetAnalog.
                        WorkData(port.Modul, sendData, iOut, (byte)port.MAddress, config.RegisterIDOblerioOutput, config.RegisterIDOblerioInput, port.Trace);
                        if (Trace || port.Trace)
                        {
                            LogMfc.Debug("GetModbusPortValue after WorkData " + st.ElapsedMilliseconds.ToString());
                            st.Restart();
                        }
                        if (ret.CanContinue)
                        {
                            int receiveLength = quantity * 2 + 5;
                            // Info1 serves as the receive timeout for the tunnelled reply.
                            int timeout = Convert.ToInt32(port.Modul.Settings[CustomSettingsType.Info1]);
                            ret = ResultInfo.Add(ret, GetRetAnalog(port.Modul, timeout, config.RegisterIDOblerioInput, config.RegisterIDOblerioOutput, receiveLength, config, connector, port, port.Trace));
                        }
                        else
                        {
                            ret = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { ComPortMessages.ErrorAtWriteRegister + config.RegisterIDOblerioOutput + ComPortMessages.ErrorAtWriteRegisterAdr + port.Modul.Address }, true);
                        }
                        if (Trace || port.Trace)
                        {
                            LogMfc.Debug("GetModbusPortValue after GetRetAnalog " + st.ElapsedMilliseconds.ToString());
                            st.Restart();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // An exception marks the module unreachable through Current but leaves the
                // returned result unchanged.
                ConnectorValueSetInput(port.Current, 0, ret);
            }
            finally
            {
                st.Stop();
                Monitor.Exit(port.Modul.ConnectionObject.LockObject);
            }
            return ret;
        }

        /// <summary>
        /// Writes one register with function 6 through the tunnel and checks the echo.
        /// </summary>
        private ResultInfo Write(BasicPortBaseMfc port, ushort register, ushort value, bool trace)
        {
            MonitorExt.Enter(port.Modul.ConnectionObject.LockObject);
            ResultInfo result = ResultInfo.OK;
            try
            {
                ModbusPortConfigItem config = ((IModbusPortConfig)port).ModbusConfig.Items[0];
                int timeout = Convert.ToInt32(port.Modul.Settings[CustomSettingsType.Info1]);
                uint iOut = 0;
                byte[] sendData = null;

                sendData = ConnectModbusBase.BuildWriteMessage(1, (byte)port.MAddress, register, value, out iOut);
                if (sendData != null && iOut > 0)
                {
                    bool ret = WorkData(port.Modul, sendData, iOut, (byte)port.MAddress, config.RegisterIDOblerioOutput, config.RegisterIDOblerioInput, port.Trace);
                    if (ret)
                    {
                        // 0x06 is the function byte expected back in the echo.
                        ret = SetRetAnalog(port.Modul, timeout, config.RegisterIDOblerioInput, config.RegisterIDOblerioOutput, (byte)port.MAddress, 0x06, port.Trace);
                    }
                    if (ret)
                    {
                        // Current reflects the outcome: 100 after a matching echo, 0 otherwise.
                        ConnectorValueSetInput(port.Current, 100, result);
                    }
                    else
                    {
                        result = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { ComPortMessages.ErrorAtWriteRegister + config.RegisterIDOblerioOutput + ComPortMessages.ErrorAtWriteRegisterAdr + port.Modul.Address }, true);
                        ConnectorValueSetInput(port.Current, 0, result);
                    }
                }
            }
            catch (Exception)
            {
                ConnectorValueSetInput(port.Current, 0, result);
            }
            finally { Monitor.Exit(port.Modul.ConnectionObject.LockObject); }
            return result;
        }

        /// <summary>
        /// Writes a connector value to a Modbus port through the tunnel under the connection lock.
        /// </summary>
        internal ResultInfo SetModbusPortValue(ModbusPortMfc port, PortConnector connector)
        {
            MonitorExt.Enter(port.Modul.ConnectionObject.LockObject);
            ResultInfo result = ResultInfo.OK;
            try
            {
                if (!_modbus.IsOpen())
                {
                    return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { ComPortMessages.ClientNotOpen });
                }
                ModbusPortConfigItem config = ((ModbusPortMfc.ModbusPortConnector)connector).Config;
                int timeout = Convert.ToInt32(port.Modul.Settings[CustomSettingsType.Info1]);
                uint iOut = 0;
                byte[] sendData = null;
                if (config.FunctionWrite > 0)
                {
                    if (connector.Value.HasValue)
                    {
                        // Scaling uses the same conversion as the direct write path.
                        double value = ConvertDoubleNToModbusValue(connector.Value, config, connector, port);
                        sendData = ConnectModbusBase.BuildWriteMessage(1, (byte)port.MAddress, config, value, port.Trace, out iOut);
                        if (sendData != null && iOut > 0)
                        {
                            bool ret = WorkData(port.Modul, sendData, iOut, (byte)port.MAddress, config.RegisterIDOblerioOutput, config.RegisterIDOblerioInput, port.Trace);
                            if (ret)
                            {
                                // The echo must carry the port address and the config's write
                                // function.
                                ret = SetRetAnalog(port.Modul, timeout, config.RegisterIDOblerioInput, config.RegisterIDOblerioOutput, (byte)port.MAddress, (byte)config.FunctionWrite, port.Trace);
                            }
                            if (!ret)
                            {
                                result = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { ComPortMessages.ErrorAtWriteRegister + config.RegisterIDOblerioOutput + ComPortMessages.ErrorAtWriteRegisterAdr + port.Modul.Address }, true);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                ConnectorValueSetInput(port.Current, 0, result);
            }
            finally { Monitor.Exit(port.Modul.ConnectionObject.LockObject); }
            return result;
        }

        /// <summary>
        /// Sends a frame through the register window in chunks of 22 bytes. Each chunk goes into
        /// the eleven registers after the control register, and the control word is then rewritten
        /// with the frame length and a toggled send bit. Returns false as soon as a write or a
        /// control read fails.
        /// </summary>
        private bool WorkData(AnyModulMfc modul, byte[] senddata, uint length, byte address, ushort registerIDOblerioOutput, ushort registerIDOblerioInput, bool trace)
        {
            System.Diagnostics.Stopwatch st = new System.Diagnostics.Stopwatch();
            bool goOn;
            try
            {
                // Acknowledges a ready/acknowledge mismatch left from an earlier exchange before
                // the new frame goes out. Otherwise ReceiveAnalog would take that mismatch as a
                // fresh reply.
                UpdateCyclesAnalog(modul, registerIDOblerioInput, registerIDOblerioOutput);

                if (trace)
                {
                    LogMfc.Debug("WorkData after WriteReadData0 " + st.ElapsedMilliseconds.ToString());
                    st.Restart();
                }
                int i = 0;
                goOn = true;
                if (trace)
                {
                    string errorMessage = string.Empty;
                    for (int ii = 0; ii < (long)length; ii++)
                    {
                        errorMessage += "," + String.Format("0x{0:X2}", senddata[ii]);
                    }
                    LogMfc.Debug("WorkData SendData:" + errorMessage);
                }

                bool ready = false;

                // Example: an 8-byte frame is one chunk that fills four registers; a 30-byte frame
                // takes two chunks of 22 and 8 bytes.
                while (i < (long)length && goOn)
                {
                    WorkForHex(senddata, length, address, registerIDOblerioOutput, trace, ref i, ref goOn);
                    if (trace)
                    {
                        LogMfc.Debug("WorkData after WorkForHex " + st.ElapsedMilliseconds.ToString());
                        st.Restart();
                    }

                    byte bout;
                    byte cout;
                    // The control word comes from the output image, so it is the state
                    // ThreadMethod last polled.
                    goOn = readDataFromOblerioOutput(registerIDOblerioOutput, out bout, out cout);

                    if (goOn)
                    {
                        // The length written is the whole frame length, also for later chunks.
                        setLengthBitsForOblerioInput(ref bout, ref cout, (int)length);
                        // The send bit at RS485Bits.zero is set to the inverse of its polled
                        // state. This toggle is what the write below signals.
                        ready = !readPinsForOblerioInput(bout);
                        setPinForOblerioInput(ref bout, RS485Bits.zero, ready);
                        goOn = writeReadDataToOblerio(bout, cout, registerIDOblerioOutput);
                    }
                    else
                    {
                        goOn = false;
                    }
                }
                if (trace)
                {
                    LogMfc.Debug("WorkData WhileEnd Indexradus " + st.ElapsedMilliseconds.ToString());
                    st.Restart();
                }
            }
            finally { st.Stop(); }

            return goOn;
        }
        /// <summary>
        /// Packs up to 22 bytes from position i into eleven words, first byte low, and writes all
        /// eleven registers from registerIDOblerioOutput + 1 in one request. Words past the end of
        /// the frame are 0.
        /// </summary>
        internal void WorkForHex(byte[] senddata,
                                uint length,
                                byte address,
                                ushort registerIDOblerioOutput,
                                bool trace,
                                ref int i, ref bool goOn)
        {
            ushort[] loads = new ushort[11];
            for (ushort jj = 1; jj < 12; jj++)
            {
                if (i < (long)length)
                {
                    loads[jj - 1] = senddata[i];
                    i++;
                    if (i < (long)length)
                    {
                        loads[jj - 1] = (ushort)(loads[jj - 1] + (ushort)(senddata[i] << 8));
                        i++;
                    }
                }
            }
            // i has advanced past the bytes packed, so the next call continues from there.
            goOn = _modbus.WriteMultiRegister(address, (ushort)(registerIDOblerioOutput + 1), loads, false);
        }
        /// <summary>
        /// Writes the same packing one register at a time and stops at the first failed write.
        /// </summary>
        private void WorkForMax(byte[] senddata,
                                uint length,
                                byte address,
                                ushort registerIDOblerioOutput,
                                bool trace,
                                ref int i, ref bool goOn)
        {
            for (ushort jj = 1; jj < 12; jj++)
            {
                if (i < (long)length)
                {
                    ushort loads = senddata[i];
                    i++;
                    if (i < (long)length)
                    {
                        loads = (ushort)(loads + (ushort)(senddata[i] << 8));
                        i++;
                    }
                    goOn = _modbus.WriteRegister(address, (ushort)(registerIDOblerioOutput + jj), loads, trace);
                    if (!goOn) break;
                }
            }
        }

        #region SetGet Ret Analog

        /// <summary>
        /// Collects a reply for a port read and distributes the decoded values. The reply must have
        /// the expected length, the port address and read function in its first two bytes, and a
        /// valid CRC.
        /// </summary>
        private ResultInfo GetRetAnalog(AnyModulMfc modul, int timeout, ushort registerIDOblerioInput, ushort registerIDOblerioOutput, int receiveLength, ModbusPortConfigItem config, PortConnector connector, BasicPortBaseMfc port, bool trace)
        {
            byte[] arrRet;
            int iFinalRet = 0;
            ResultInfo toRet = ResultInfo.OK;
            arrRet = ReceiveAnalog(modul, registerIDOblerioInput, registerIDOblerioOutput, timeout, receiveLength, trace, out iFinalRet);
            if (iFinalRet == receiveLength && arrRet[0] == (byte)port.MAddress && arrRet[1] == (byte)config.FunctionRead && ArrayExt.CheckCRC(ref arrRet, iFinalRet))
            {
                try
                {
                    // With MultiConfigs, the span read by GetModbusPortValue is decoded into one
                    // value per item. Each item with an assigned connector gets its value, and
                    // items without a connector are skipped.
                    if (config.MultiConfigs.Count > 0)
                    {
                        ModbusPortConfigItem lastConfig = config.MultiConfigs.Last();
                        ushort count = (ushort)(lastConfig.RegisterID - config.MultiConfigs.First().RegisterID + lastConfig.Quantity);
                        DoubleN[] arrMulti = ConnectModbusBase.DecodeMultiValue(arrRet,
                                                                iFinalRet,
                                                                1,
                                                                (byte)port.MAddress,
                                                                config,
                                                                count
                                                                );

                        for (int ii = 0; ii < arrMulti.Length; ii++)
                        {
                            ModbusPortConfigItem mpci = config.MultiConfigs[ii];
                            PortConnector pc = mpci.AssignedConnector;
                            if (pc != null)
                            {
                                DoubleN value = arrMulti[ii];
                                // No calibration offset applies on this path.
                                SetGetRet(value, mpci, pc, port, (DummyClass)null);
                            }
                        }
                    }
                    else
                    {
                        DoubleN value = ConnectModbusBase.DecodeValue(arrRet,
                                                                iFinalRet,
                                                                1,
                                                                (byte)port.MAddress,
                                                                config);

                        SetGetRet(value, config, connector, port, (DummyClass)null);
                    }
                }
                catch (Exception ex)
                {
                    toRet = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { ComPortMessages.ErrorAtWriteRegister + ex.Message + ComPortMessages.ErrorAtWriteRegister2 + config.RegisterID + ComPortMessages.ErrorAtWriteRegisterAdr + port.Modul.Address }, true);
                }

            }
            else
            {
                toRet = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { ComPortMessages.ErrorAtWriteRegister + config.RegisterID + ComPortMessages.ErrorAtWriteRegisterAdr + port.Modul.Address }, true);
            }
            return toRet;
        }
        /// <summary>
        /// Collects and decodes the reply for Read.
        /// </summary>
        private DoubleN Read(AnyModulMfc modul, int timeout, int receiveLength, ushort registerIDOblerioInput, ushort registerIDOblerioOutput, byte address, ReadFunctions rinFunc, ushort quantity, DataTypes dataType, bool isLittleEndian, ByteOrders byteOrder, bool trace)
        {
            DoubleN ret = (DummyClass)null;
            int iFinalRet = 0;
            byte[] arrRet = ReceiveAnalog(modul, registerIDOblerioInput, registerIDOblerioOutput, timeout, receiveLength, trace, out iFinalRet);
            // Unlike GetRetAnalog, the address byte is only required to be non-zero, along with
            // the length, function and CRC checks.
            if (iFinalRet == receiveLength && arrRet[0] != 0x00 && arrRet[1] == (byte)rinFunc && ArrayExt.CheckCRC(ref arrRet, iFinalRet))
            {
                ret = ConnectModbusBase.DecodeValue(arrRet, iFinalRet, 1, address, rinFunc, quantity, dataType, isLittleEndian, byteOrder);
            }
            return ret;
        }
        /// <summary>
        /// Collects 7 bytes of a write echo and checks only the address and function bytes; the CRC
        /// is not checked.
        /// </summary>
        private bool SetRetAnalog(AnyModulMfc modul, int timeout, ushort registerIDOblerioInput, ushort registerIDOblerioOutput, byte address, byte write, bool trace)
        {
            int iRetFinal = 7;
            int iFinalRet = 0;
            byte[] arrRet = ReceiveAnalog(modul, registerIDOblerioInput, registerIDOblerioOutput, timeout, iRetFinal, trace, out iFinalRet);
            if (iFinalRet == iRetFinal && arrRet[0] == address && arrRet[1] == write)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collects reply bytes through the handshake. Whenever the device's ready bit differs from
        /// the acknowledge bit, the announced bytes are copied from the registers after the status
        /// register and the ready state is written back as the acknowledgement. Stops when
        /// receiveLength bytes are in or the waiting time reaches timeout.
        /// </summary>
        private byte[] ReceiveAnalog(AnyModulMfc modul, ushort registerIDOblerioInput, ushort registerIDOblerioOutput, int timeout, int receiveLength, bool trace, out int receiveCounter)
        {
            // Each idle pass sleeps half of sleepTimeBetween. Example: 10 ms gives 5 ms steps, so
            // a timeout of 100 allows 20 idle passes.
            int sleepStep = (sleepTimeBetween / 2);
            receiveCounter = 0;
            byte[] arrRet = new byte[receiveLength];
            byte lowPart, highPart;

            // then is the acknowledge bit of the polled control word, and ready is the device's
            // bit at the same position in its status register. Both come from the images, so their
            // changes show up only after ThreadMethod polls again.
            readDataFromOblerioOutput(registerIDOblerioOutput, out lowPart, out highPart);
            bool then = readReadyForOblerioInput(lowPart);
            bool ready = readReadyFromOblerioOutput(registerIDOblerioInput);

            int waited = 0;
            int timeToWait = 0;
            bool lastAck = then;
            while (receiveCounter < receiveLength && waited < timeout)
            {
                if (trace)
                {
                    LogMfc.Debug("1True_False ready " + ready.ToString() + " !" + then.ToString() + " last " + lastAck.ToString());
                }

                // then == lastAck skips the pass while the acknowledgement written last is not yet
                // visible in the polled output image, so the same data is not read twice.
                if (ready != then && then == lastAck)
                {
                    int int32MaxCount = readBitsFromOblerioOutput(registerIDOblerioInput);
                    if (trace)
                    {
                        LogMfc.Debug("TRACE_32BitsFromeFrame" + int32MaxCount.ToString());
                    }
                    if (int32MaxCount > 0)
                    {
                        // Bytes are packed two per register, low byte first. Example: 5 announced
                        // bytes read 3 registers and take low, high, low, high, low.
                        int words = (int32MaxCount / 2) + (int32MaxCount % 2);
                        for (int hlpInt = 0; hlpInt < words; hlpInt++)
                        {
                            ushort dataOfOblerio = (ushort)_kbusInput.GetValue(registerIDOblerioInput + hlpInt + 1).Value;
                            byte low = (byte)dataOfOblerio;
                            byte high = (byte)(dataOfOblerio >> 8);
                            // Bytes beyond receiveLength are dropped.
                            if (receiveCounter < receiveLength)
                            {
                                arrRet[receiveCounter] = low;
                                receiveCounter++;
                                int32MaxCount--;
                            }
                            if (receiveCounter < receiveLength && int32MaxCount > 0)
                            {
                                arrRet[receiveCounter] = high;
                                receiveCounter++;
                                int32MaxCount--;
                            }
                        }
                        lastAck = ready;
                        setPinForOblerioInput(ref lowPart, RS485Bits.one, ready);
                        writeReadDataToOblerio(lowPart, highPart, registerIDOblerioOutput);
                        // timeToWait only feeds the trace line. Passes that receive data do not
                        // count toward timeout.
                        timeToWait++;
                    }
                    else
                    {
                        waited += sleepStep;
                        timeToWait += sleepStep;
                        System.Threading.Thread.Sleep(sleepStep);
                    }
                }
                else
                {
                    waited += sleepStep;
                    timeToWait += sleepStep;
                    System.Threading.Thread.Sleep(sleepStep);
                }
                readDataFromOblerioOutput(registerIDOblerioOutput, out lowPart, out highPart);
                then = readReadyForOblerioInput(lowPart);
                ready = readReadyFromOblerioOutput(registerIDOblerioInput);
            }
            if (trace)
            {
                string errorMessage = string.Empty;
                for (int ii = 0; ii < arrRet.Length; ii++)
                {
                    errorMessage += "," + String.Format("0x{0:X2}", arrRet[ii]);
                }
                LogMfc.Debug("RetData:" + errorMessage + " ReceiveLength" + timeToWait.ToString());
            }
            readDataFromOblerioOutput(registerIDOblerioOutput, out lowPart, out highPart);
            then = readReadyForOblerioInput(lowPart);
            // After the loop, waits up to 2 × sleepTimeBetween passes of 1 ms for the polled
            // output image to show the last acknowledgement, so the next exchange starts from a
            // settled control word.
            for (int counterTime = 0, maxTime = sleepTimeBetween * 2; then != lastAck && counterTime < maxTime; counterTime++)
            {
                readDataFromOblerioOutput(registerIDOblerioOutput, out lowPart, out highPart);
                then = readReadyForOblerioInput(lowPart);
                System.Threading.Thread.Sleep(1);
            }
            // Two timeouts in a row reinitialise the module through InitializeModul. A reply
            // without timeout resets the count.
            if (waited >= timeout)
            {
                errorCounter++;
                LogMfc.Debug("ErrorCounter " + errorCounter.ToString());
                if (errorCounter > 1)
                {
                    LogMfc.Debug("WorkData Try Reconnect");
                    InitializeModul(modul);
                }
            }
            else
            {
                errorCounter = 0;
            }
            return arrRet;
        }
        /// <summary>
        /// While the device's ready bit and the acknowledge bit differ, copies ready into the
        /// acknowledge bit, writes it and waits 2 × sleepTimeBetween. counter adds the sleep time
        /// and stops at 1000. Example: 10 ms gives 20 ms steps and at most 50 passes.
        /// </summary>
        private void UpdateCyclesAnalog(AnyModulMfc modul, ushort registerIDOblerioInput, ushort registerIDOblerioOutput)
        {
            byte lowPart, highPart;

            readDataFromOblerioOutput(registerIDOblerioOutput, out lowPart, out highPart);

            bool ack = readReadyForOblerioInput(lowPart);
            bool ready = readReadyFromOblerioOutput(registerIDOblerioInput);
            int sleepTime = sleepTimeBetween * 2;
            int counter = 0;
            while (ready != ack && counter < 1000)
            {
                setPinForOblerioInput(ref lowPart, RS485Bits.one, ready);
                writeReadDataToOblerio(lowPart, highPart, registerIDOblerioOutput);
                System.Threading.Thread.Sleep(sleepTime);
                readDataFromOblerioOutput(registerIDOblerioOutput, out lowPart, out highPart);
                ready = readReadyFromOblerioOutput(registerIDOblerioInput);
                ack = readReadyForOblerioInput(lowPart);
                counter += sleepTime;
            }
        }

        #endregion

        #region MBus

        /// <summary>
        /// Creates the M-Bus tunnel for a collector module over its first IO port's register pair,
        /// and keeps it with the baud rate in modul.Parameter.
        /// </summary>
        internal void MBusInitializeModul(AnyModulMfc modul)
        {
            // A module that already holds a tunnel is torn down first, so only one tunnel and one
            // handler remain.
            if (modul.Parameter != null)
            {
                UnInitializeModul(modul);
            }
            BasicPortBaseMfc firstInOut = (BasicPortBaseMfc)modul.PortListMfc.Values.FirstOrDefault(pp => pp.IsIO);
            if (firstInOut != null)
            {
                ushort timeout = 10;
                // 2400 baud unless the module's Info1 setting gives another rate.
                int baudRate = 2400;
                if (modul.Settings.ContainsKey(CustomSettingsType.Info1))
                {
                    baudRate = Convert.ToInt32(modul.Settings[CustomSettingsType.Info1]);
                }
                ModbusPortConfigItem mspci = ((IModbusPortConfig)firstInOut).ModbusConfig.Items[0];
                LogMfc.Debug(string.Format("M-Bus master {0} starts tunnel with {1} baud and timeout {2}", modul.Address, baudRate, timeout));
                MBusTunnel mbust = new MBusTunnel(new MailboxOverModbusTCP(modul, mspci.RegisterIDOblerioInput, mspci.RegisterIDOblerioOutput, 2u, 100, modul.Address), global::Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations.ConnectionType.Tcpip, timeout);
                ((IMBusTunnel)mbust).OnMbtMessageReceived += mbust_OnMbtMessageReceived;
                AdditionalMModulSettings amms = new AdditionalMModulSettings(mbust, baudRate);
                modul.Parameter = amms;
                // Start runs after the handler is attached.
                amms.Start();
            }
        }

        /// <summary>
        /// Reassembles fragments per transaction and processes each complete telegram for the
        /// mailbox's module.
        /// </summary>
        private void mbust_OnMbtMessageReceived(object sender, MbtMessageReceivedEventArgs e)
        {
            MailboxOverModbusTCP mailbox = (MailboxOverModbusTCP)((MBusTunnel)sender).Mailbox;
            // The lock covers the fragment dictionary and the telegram processing that follows a
            // complete fragment.
            MonitorExt.Enter(_mbusLock);
            try
            {
                MbtIncomingMBusFragment fragment = e.Message as MbtIncomingMBusFragment;
                if (fragment != null)
                {
                    // A declined request is logged and dropped; the finally block still releases
                    // the lock.
                    if (fragment.TransactionDeclineType == MbtIncomingMBusFragment.MBusTransactionRequestDeclineType.Declined)
                    {
                        LogMfc.Debug("M-Bus transaction request declined");
                        return;
                    }
                    switch (fragment.FailureType)
                    {
                        case MbtIncomingMBusFragment.MBusFailureType.NoError:
                            // Empty payloads carry no transaction byte and are ignored.
                            if (fragment.Payload.Length == 0)
                            {
                                break;
                            }
                            byte transactionId = fragment.Payload[0];
                            LogMfc.Debug(string.Format("M-Bus fragment ({0}) transaction {1}: {2}", fragment.IsMessageComplete ? "complete" : "partial", transactionId, MBusArrayExtensions.ToHexString(fragment.Payload)));
                            // The first byte is the transaction id, and the second byte is skipped
                            // as well; only the rest joins the telegram. Example: fragments 7, x,
                            // a, b and then 7, x, c marked complete give the telegram a, b, c.
                            byte[] data = ArrayExt.CopyFromByteArray(fragment.Payload, 2, fragment.Payload.Length - 2);
                            if (!_mbusFragments.ContainsKey(transactionId))
                            {
                                _mbusFragments.Add(transactionId, data);
                            }
                            else
                            {
                                _mbusFragments[transactionId] = ArrayExt.AddByteArrays(_mbusFragments[transactionId], data);
                            }
                            // A complete telegram is removed before processing, so the next
                            // transaction with the same id starts empty.
                            if (fragment.IsMessageComplete)
                            {
                                byte[] telegram = _mbusFragments[transactionId];
                                _mbusFragments.Remove(transactionId);
                                ProcessMBusTelegram(mailbox.Klemme, telegram);
                            }
                            break;
                        // Failure fragments are only logged. Bytes already collected for a
                        // transaction stay until that transaction completes.
                        case MbtIncomingMBusFragment.MBusFailureType.ParityError:
                            LogMfc.Debug("M-Bus parity error");
                            break;
                        case MbtIncomingMBusFragment.MBusFailureType.Collision:
                            LogMfc.Debug("M-Bus collision");
                            break;
                        case MbtIncomingMBusFragment.MBusFailureType.ResponeTimeout:
                            LogMfc.Debug("M-Bus response timeout");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("Exception at M-Bus message received", ex);
            }
            finally { Monitor.Exit(_mbusLock); }
        }

        /// <summary>
        /// Parses a complete telegram, joins multi-telegram readings and writes the configured
        /// values into the port's MultiInputs.
        /// </summary>
        private void ProcessMBusTelegram(AnyModulMfc modul, byte[] telegram)
        {
            ResultInfo ri = ResultInfo.OK;
            LPDU lpdu = new LPDU(telegram);
            ri = ResultInfo.Add(ri, lpdu.Parse());
            // Single-character telegrams carry no data and end processing.
            if (lpdu.GetMsgType() == LPDU.MSG_TYPE.SIMPLE_CHAR)
            {
                return;
            }
            if (!ri.CanContinue || telegram.Length <= 5)
            {
                LogMfc.Debug("Invalid M-Bus telegram");
                return;
            }
            // The response object is built from byte 5 of the telegram, so the check above
            // requires at least six bytes.
            VariableDataResponse response = new VariableDataResponse(telegram[5]);
            // Device types above 8 are rejected.
            if (response.DeviceType > 8)
            {
                LogMfc.Debug("M-Bus device type " + response.DeviceType.ToString() + " is not supported");
                return;
            }
            response.Parse(lpdu.GetAPDU());
            // The port is found by the address in the response; telegrams for unknown addresses
            // are dropped.
            MBusPortMfc port = modul.FindMAddress(response.Address) as MBusPortMfc;
            if (port == null)
            {
                LogMfc.Debug("No M-Bus port with address " + response.Address.ToString() + " found");
                return;
            }
            // The parts of a multi-telegram reading accumulate in the port until a response no
            // longer asks for more records.
            if (port.MultiMessagePart == null)
            {
                port.MultiMessagePart = response;
            }
            else
            {
                port.MultiMessagePart.Append(response);
            }
            if (response.ReadMoreDataRecords)
            {
                if (port.Trace)
                {
                    LogMfc.Debug("M-Bus modul " + port.Modul.Address.ToString() + " requests more data records");
                }
                // Follow-up requests alternate between CF7B and CF5B, driven by
                // MultiMessageNextCommand, which MBusGetPortValue sets to CF5B after its first
                // CF7B.
                if (port.MultiMessageNextCommand == CFields.CF7B)
                {
                    SendMBusShortFrame(port, CFields.CF7B);
                    port.MultiMessageNextCommand = CFields.CF5B;
                    return;
                }
                SendMBusShortFrame(port, CFields.CF5B);
                port.MultiMessageNextCommand = CFields.CF7B;
                return;
            }
            response = port.MultiMessagePart;
            port.MultiMessagePart = null;
            VariableDataBlock[] blocks = response.GetVariableDataBlocks();
            for (int j = 0; j < blocks.Length; j++)
            {
                try
                {
                    // Each block is parsed to text for the trace. A block that throws stops
                    // processing, so no values are set for this reading.
                    string text = blocks[j].Parse(true);
                    if (text != string.Empty)
                    {
                        MsgMfc.SendTraceMessage((object)null, text);
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendTraceMessage((object)null, "M-Bus data block error: " + ex.Message);
                    return;
                }
            }
            MBusMeterData meterData = new MBusMeterData();
            if (response != null)
            {
                if (port.Trace)
                {
                    LogMfc.Debug("M-Bus reading meter values");
                }
                meterData.MeterAdress = response.Address.ToString();
                meterData.MeterID = response.GetMeterIDString();
                meterData.MeterMedium = response.DeviceType.ToString();
                // Values are picked by the 1-based ids in the port configuration.
                meterData.MeterValues = GetMeterValues(response, port.Config, port.Trace);
            }
            if (meterData.MeterValues != null && meterData.MeterValues.Length != 0)
            {
                if (port.Trace)
                {
                    LogMfc.Debug("M-Bus setting meter values");
                }
                for (int g = 0; g < port.MultiInputs.Length; g++)
                {
                    // Values map to MultiInputs by position. Inputs beyond the number of values
                    // are left unchanged.
                    if (port.MultiInputs[g] != null && g < meterData.MeterValues.Length)
                    {
                        double value = meterData.MeterValues[g];
                        if (port.MultiInputs[g].CanScale && port.MultiInputs[g].Scale != 1d)
                        {
                            // Scale divides only when the input can scale and Scale is not 1.
                            // Example: Scale 1000 turns 12345 into 12.345.
                            value /= port.MultiInputs[g].Scale;
                        }
                        ri = ConnectorValueSetInput(port.MultiInputs[g], value, ri);
                    }
                }
            }
            if (port.Trace)
            {
                LogMfc.Debug("M-Bus telegram processed");
            }
        }

        /// <summary>
        /// Collects the id of each config item; the count comes from config.Array and the ids from
        /// config.Items.
        /// </summary>
        private double[] GetMeterValues(VariableDataResponse response, MBusPortConfig config, bool trace)
        {
            int[] ids = new int[config.Array.Length];
            for (int g = 0; g < config.Array.Length; g++)
            {
                ids[g] = config.Items[g].Id;
            }
            return GetMeterValues(response, ids, trace);
        }

        private double[] GetMeterValues(VariableDataResponse response, int[] ids, bool trace)
        {
            double[] values = new double[ids.Length];
            for (int g = 0; g < ids.Length; g++)
            {
                // Ids are 1-based block numbers. A missing block, or one whose OutputData does not
                // convert, gives -1, which is then range-checked like any reading. Example: ids 1
                // and 3 with two blocks give the first block's value and -1.
                int blockIndex = ids[g] - 1;
                values[g] = -1d;
                if (response.GetVariableDataBlocks().Length > blockIndex)
                {
                    try
                    {
                        values[g] = Convert.ToDouble(response.GetVariableDataBlocks()[blockIndex].OutputData);
                    }
                    catch
                    {
                        values[g] = -1d;
                    }
                }
                if (trace)
                {
                    LogMfc.Debug(values[g].ToString());
                }
            }
            return values;
        }

        /// <summary>
        /// Only sends requests; the meter data arrives later through mbust_OnMbtMessageReceived.
        /// Current shows 100 once the frames are sent, and 0 when the tunnel is not established or
        /// sending throws.
        /// </summary>
        internal ResultInfo MBusGetPortValue(MBusPortMfc port)
        {
            MonitorExt.Enter(port.Modul.ConnectionObject.LockObject);
            ResultInfo ret = ResultInfo.OK;
            try
            {
                if (!_modbus.IsOpen())
                {
                    return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { ComPortMessages.ClientNotOpen });
                }
                AdditionalMModulSettings amms = port.Modul.Parameter as AdditionalMModulSettings;
                if (amms != null && amms.GetMBusTunnel().IsTunnelEstablished)
                {
                    CFields[] fields = port.Config.GetCFields();
                    for (int d = 0; d < fields.Length; d++)
                    {
                        // Zero C-fields in the configuration are skipped.
                        if (fields[d] != 0)
                        {
                            // CFMU sends CF40 and then CF7B, and prepares CF5B as the next
                            // follow-up of a multi-telegram reading.
                            if (fields[d] == CFields.CFMU)
                            {
                                SendMBusShortFrame(port, CFields.CF40);
                                SendMBusShortFrame(port, CFields.CF7B);
                                port.MultiMessageNextCommand = CFields.CF5B;
                            }
                            else
                            {
                                SendMBusShortFrame(port, fields[d]);
                            }
                        }
                    }
                    ConnectorValueSetInput(port.Current, 100, ret);
                }
                else
                {
                    if (port.Trace)
                    {
                        LogMfc.Debug("M-Bus tunnel not established");
                    }
                    ConnectorValueSetInput(port.Current, 0, ret);
                }
            }
            catch (Exception ex)
            {
                ConnectorValueSetInput(port.Current, 0, ret);
                if (port.Trace)
                {
                    LogMfc.Debug("Exception at M-Bus get port value: " + ex.Message);
                }
            }
            finally { Monitor.Exit(port.Modul.ConnectionObject.LockObject); }
            return ret;
        }

        /// <summary>
        /// Builds an M-Bus short frame: start byte 0x10, C-field, address, checksum and stop byte
        /// 0x16.
        /// </summary>
        private void SendMBusShortFrame(MBusPortMfc port, CFields field)
        {
            byte[] frame = new byte[5];
            frame[0] = 0x10;
            frame[1] = (byte)field;
            frame[2] = (byte)port.MAddress;
            // The checksum is the sum of C-field and address modulo 256. Example: 200 and 100 give
            // 300, stored as 44.
            frame[3] = (byte)((byte)field + (byte)port.MAddress);
            frame[4] = 0x16;
            if (port.Trace)
            {
                LogMfc.Debug("M-Bus modul " + port.Modul.Address.ToString() + " send " + MBusArrayExtensions.ToHexString(frame));
            }
            ((AdditionalMModulSettings)port.Modul.Parameter).Send(frame);
        }

        /// <summary>
        /// Low byte first, read in the host's byte order.
        /// </summary>
        private ushort MakeUShort(byte low, byte high)
        {
            return BitConverter.ToUInt16(new byte[] { low, high }, 0);
        }

        #endregion

    }
}
