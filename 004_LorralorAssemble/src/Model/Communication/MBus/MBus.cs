/*
 * Drives M-Bus meters over a serial line for the port framework. Connect builds a serial connector
 * with even parity and one stop bit and wraps it in MBusSerial, which carries every later send and
 * receive. GetPortValue reads each configured C field through ReadMeter. ReadMeter sends short
 * frames, parses long replies into a VariableDataResponse, collects follow-up records, and then
 * maps selected data blocks into MeterValues by configured id. Those values are scaled and
 * range-checked into the port's inputs, and port.Current is set to 100 or 0 as a success marker,
 * while writing a port value triggers an application reset of the module.
 */
using System;
using System.IO;
using System.Threading;
using log4net;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Compatibility;
using System.IO.Ports;

namespace Lorralor.Assemble.Model.Communication.MBus
{
    public class MBus : IComPortMfc
    {

        /// <summary>
        /// Null until Connect runs. IsOpen and Disconnect handle null, but the Trace setter and
        /// SendReceiveMBUS use it directly, so Connect must come first.
        /// </summary>
        private MBusSerial port;
        private bool debug;
        /// <summary>
        /// Holds the result of the latest ReadMeter and is cleared when each read starts. The
        /// Actual* properties read through it and throw if it is null.
        /// </summary>
        public VariableDataResponse ActualVariableDataResponse;
        private string COMPort = string.Empty;
        /// <summary>
        /// Rebuilt by every ProcessMeterValues call, with one slot per configured id.
        /// </summary>
        private double[] MeterValues;

        /// <summary>
        /// Kept after the first Connect so that the parameterless Connect reuses it instead of
        /// building a new connector.
        /// </summary>
        private IProtocolConnector Conn;
        private bool trace = false;
        private CommunicationInterface _oConnectInfo;

        /// <summary>
        /// Subcode values for ApplicationReset(string, byte), which sends the chosen one as its
        /// single data byte.
        /// </summary>
        public static byte APL_RESET_ALL = 0;

        public static byte APL_RESET_USER_DATA = (byte)0x10;

        public static byte APL_RESET_SIMPLE_BILLING = (byte)0x20;

        public static byte APL_RESET_ENHANCED_BILLING = (byte)0x30;

        public static byte APL_RESET_MULTI_TARIF_BILLING = (byte)0x40;

        public static byte APL_RESET_INST_VALUES = (byte)0x50;

        public static byte APL_RESET_LOAD_MANAGEMENT = (byte)0x60;

        public static byte APL_RESET_INSTALLATION = (byte)0x80;

        public static byte APL_RESET_TESTING = (byte)0x90;

        public static byte APL_RESET_CALIBRATION = (byte)0xA0;

        public static byte APL_RESET_MANUFACTURING = (byte)0xB0;

        public static byte APL_RESET_DEVELOPMENT = (byte)0xC0;

        public static byte APL_RESET_SELFTEST = (byte)0xD0;



        public MBus()
        {

        }


        public bool IsOpen
        {
            get
            {
                if (port == null)
                {
                    return false;
                }
                else
                {
                    return port.IsOpen;
                }

            }
        }


        /// <summary>
        /// Returns an MBusMeterData whose fields stay null when no valid long reply arrives. On
        /// success it also replaces the shared state in ActualVariableDataResponse and MeterValues.
        /// </summary>
        public MBusMeterData ReadMeter(Lorralor.Assemble.Model.Ports.Extensions.MBusPortMfc port, CFields cfield)
        {


            MBusMeterData oReturn = new MBusMeterData();
            ActualVariableDataResponse = null;
            int Address = (int)port.Modul.Address;
            // CFMU gets an init exchange followed by a multi-telegram read. Any other C field is
            // sent once as it is.
            if (cfield == CFields.CFMU)
            {
                int Command;
                VariableDataResponse oResponse;
                int LoopCnt;

                // A missing reply, or a reply that is not a single character, is only logged, and
                // reading continues.
                LPDU Reply = SendShortFrameAndReceiveResponse(Address, LPDU.CMD_INIT, port.Trace);
                if ((Reply == null) || (Reply.GetMsgType() != LPDU.MSG_TYPE.SIMPLE_CHAR))
                {
                    LogMfc.Debug(svc_SI_KNZ_WIFI.zs(20262) + Address.ToString() + svc_SI_KNZ_WIFI.zs(20094));
                }

                // The literal 123 equals 0x7B, the CMD_RD1 value, so the first request uses RD1
                // while Command holds RD2 for the first follow-up. After that, each follow-up
                // flips between RD2 and RD1.
                Command = LPDU.CMD_RD2;
                oResponse = SendReceiveMBUS(Address, 123, port.Trace);
                if (oResponse == null)
                {

                    LogMfc.Debug(svc_SI_KNZ_WIFI.zs(20262) + Address.ToString() + svc_SI_KNZ_WIFI.zs(20334));
                    return oReturn;

                }
                // Allows at most 20 follow-up requests. If the meter still reports more records
                // after that, the records gathered so far are used.
                LoopCnt = 20;
                while (oResponse.ReadMoreDataRecords && LoopCnt > 0)
                {
                    LoopCnt--;
                    VariableDataResponse oResponse2 = SendReceiveMBUS(Address, Command, port.Trace);
                    // A failed follow-up discards everything read so far and returns the empty
                    // result.
                    if (oResponse2 == null)
                    {

                        LogMfc.Debug(svc_SI_KNZ_WIFI.zs(20262) + Address.ToString() + svc_SI_KNZ_WIFI.zs(20313));
                        return oReturn;

                    }
                    oResponse.Append(oResponse2);
                    if (Command == LPDU.CMD_RD2)
                    {
                        Command = LPDU.CMD_RD1;
                    }

                    else
                    {
                        Command = LPDU.CMD_RD2;
                    }
                }
                ActualVariableDataResponse = oResponse;
            }
            else
            {
                // Sends a single request with the C field as the command byte and fetches no
                // follow-up records.
                ActualVariableDataResponse = SendReceiveMBUS(Address, (byte)cfield, port.Trace);
            }

            if (ActualVariableDataResponse != null)
            {

                // Each block is parsed first, then ProcessPort converts the OutputData of the
                // blocks into MeterValues.
                ProcessReadings(ActualVariableDataResponse);
                ProcessPort(port.Config, port.Trace);
                oReturn.MeterAdress = ActualMeterAdress;
                oReturn.MeterID = ActualMeterID;
                oReturn.MeterMedium = ActualMeterMedium;
                // The clone gives the caller an array that does not change when the next read
                // replaces MeterValues.
                oReturn.MeterValues = (double[])ActualMeterValues.Clone();
                return oReturn;
            }
            return oReturn;
        }


        /// <summary>
        /// Makes a single pass (Try &lt; 1) on top of the two tries inside
        /// SendShortFrameAndReceiveResponse. Returns null when the port is closed, when nothing
        /// arrives, or when the reply is not a long frame, because only long frames carry an APDU
        /// to parse.
        /// </summary>
        private VariableDataResponse SendReceiveMBUS(int iAddress, int cField, bool Trace)
        {
            bool ready = false;
            int Try = 0;
            VariableDataResponse oReturn = null;
            while ((!ready) && (Try < 1))
            {
                Try++;
                if (port.IsOpen)
                {
                    LPDU ShortFrameResponse = SendShortFrameAndReceiveResponse(iAddress, cField, Trace);
                    if (ShortFrameResponse == null)
                    {
                        LogMfc.Debug(svc_SI_KNZ_WIFI.zs(20374) + Try.ToString() + svc_SI_KNZ_WIFI.zs(20040) + iAddress.ToString());
                    }
                    else
                    {


                        if (ShortFrameResponse.GetMsgType() == LPDU.MSG_TYPE.LONG_MSG)
                        {
                            // The address is cast to a byte, so only its low eight bits are kept.
                            // For example, 300 becomes 44.
                            oReturn = new VariableDataResponse((byte)iAddress);
                            oReturn.Parse(ShortFrameResponse.GetAPDU());
                        }
                    }
                    if (oReturn != null)
                    {
                        if (Trace)
                        {
                            LogMfc.Debug(svc_SI_KNZ_WIFI.zs(20374) + Try.ToString() + svc_SI_KNZ_WIFI.zs(20532) + iAddress.ToString() + svc_SI_KNZ_WIFI.zs(20371));
                        }
                        ready = true;

                        if (debug || Trace)
                        {
                            LogMfc.Debug(oReturn.ToString());
                        }
                        return oReturn;
                    }
                    LogMfc.Debug(svc_SI_KNZ_WIFI.zs(20374) + Try.ToString() + svc_SI_KNZ_WIFI.zs(20532) + iAddress.ToString() + svc_SI_KNZ_WIFI.zs(20334));

                }
            }
            return oReturn;
        }


        /// <summary>
        /// This and the next two properties dereference ActualVariableDataResponse, so they throw
        /// unless the last ReadMeter got a response.
        /// </summary>
        public string ActualMeterID
        {
            get
            {
                return ActualVariableDataResponse.GetMeterIDString();
            }
        }

        public string ActualMeterAdress
        {
            get
            {
                return ActualVariableDataResponse.Address.ToString();
            }
        }


        public string ActualMeterMedium
        {
            get
            {
                return ActualVariableDataResponse.DeviceType.ToString();
            }
        }

        public double[] ActualMeterValues
        {
            get
            {
                return MeterValues;
            }
        }

        /// <summary>
        /// Runs up to two send/receive rounds. Each round sends the short frame, waits port.Sleep
        /// milliseconds before reading, and returns the LPDU from the first receive whose result
        /// allows continuing. After two failed rounds it returns null.
        /// </summary>
        private LPDU SendShortFrameAndReceiveResponse(int iAddress, int iCField, bool Trace)
        {
            int i = 0;
            LPDU oReturn = null;
            while (i < 2)
            {
                i++;
                if (debug || Trace)
                {
                    LogMfc.Debug(svc_SI_KNZ_WIFI.zs(20374) + i.ToString() + svc_SI_KNZ_WIFI.zs(19944) + iAddress.ToString() + svc_SI_KNZ_WIFI.zs(19885) + iCField.ToString(svc_SI_KNZ_WIFI.zs(20127)));
                }

                // Pushes the caller's trace flag into the serial layer before every send,
                // overriding any value set through the Trace property.
                port.Trace = Trace;
                port.SendShortMessage(iAddress, iCField);
                Thread.Sleep(port.Sleep);
                ResultInfo iRes = port.ReceiveMessage();
                if (iRes.CanContinue)
                {
                    oReturn = port.GetLPDU();
                    return oReturn;
                }
                if (debug || Trace)
                {
                    LogMfc.Debug(iRes);
                }
            }
            return null;
        }

        /// <summary>
        /// Parses every data block, with tracing when debug or trace is on. A non-empty parse
        /// message is sent as a trace message.
        /// </summary>
        private void ProcessReadings(VariableDataResponse Response)
        {
            VariableDataBlock[] DataBlock = Response.GetVariableDataBlocks();
            for (int i = 0; i < DataBlock.Length; i++)
            {
                try
                {
                    string msg = DataBlock[i].Parse(debug || trace);
                    if (msg != string.Empty)
                    {
                        MsgMfc.SendTraceMessage((object)null, msg);
                    }

                }
                /* catch all errors to be able to read back faulty written data*/
                catch (Exception e)
                {
                    MsgMfc.SendTraceMessage((object)null, svc_SI_KNZ_WIFI.zs(20427) + e.Message);
                }
            }
        }

        private  void ProcessPort(MBusPortConfig pConfig, bool bShow)
        {
            // Builds one id per entry of pConfig.Array, taking each id from pConfig.Items at the
            // same index.
            int[] iaIds = new int[pConfig.Array.Length];
            for (int i = 0; i < pConfig.Array.Length; i++)
            {
                iaIds[i] = pConfig.Items[i].Id;
            }

            ProcessMeterValues(iaIds, bShow);
        }



        /// <summary>
        /// Ids are 1-based block positions, so id 1 reads block 0. An id past the last block, or a
        /// value that fails to convert, yields -1; for example, with three blocks, ids 2 and 5 give
        /// block 1's value and -1. An id of 0 or less gives a negative index, which throws inside
        /// the try and also ends as -1.
        /// </summary>
        private void ProcessMeterValues(int[] Data, bool bShow)
        {
            MeterValues = new double[Data.Length];
            for (int i = 0; i < Data.Length; i++)
            {
                int index = Data[i] - 1;
                if (ActualVariableDataResponse.GetVariableDataBlocks().Length > index)
                {
                    try
                    {
                        MeterValues[i] = Convert.ToDouble(ActualVariableDataResponse.GetVariableDataBlocks()[index].OutputData);
                        if (bShow || debug)
                        {
                            LogMfc.Debug(MeterValues[i].ToString());
                        }
                    }
                    catch
                    {
                        MeterValues[i] = -1;
                        if (bShow || debug)
                        {
                            LogMfc.Debug(MeterValues[i].ToString());
                        }
                    }
                }
                else
                {
                    MeterValues[i] = -1;
                    if (bShow || debug)
                    {
                        LogMfc.Debug(MeterValues[i].ToString());
                    }
                }
            }
        }


        /// <summary>
        /// Sends an application-reset long frame with an optional one-byte subcode, then expects a
        /// single-character reply. For address type 1 the frame goes straight to the parsed
        /// address. Otherwise the meter is first chosen with SelectComponent and the frame goes to
        /// 0xfd. A failed selection throws out of this method, while receive errors and a wrong
        /// reply type are caught below and only logged.
        /// </summary>
        private void ApplicationReset(string meterAddr, bool subcodeSelected, byte subCode)
        {

            int iLen;
            byte[] iSubData;
            if (subcodeSelected)
            {
                iLen = 1;
                iSubData = new byte[1];
                iSubData[0] = subCode;
            }
            else
            {
                iLen = 0;
                iSubData = null;
            }

            if (Util.GetAddrType(meterAddr) == 1)
            {
                port.SendLongMessage(Util.GetAddress(meterAddr), 0x53, 0x50, iLen, iSubData);
            }
            else
            {
                if (port.SelectComponent(Util.GetAddress(meterAddr), 0xffff, 0xff, 0xff))
                {
                    port.SendLongMessage(0xfd, 0x53, 0x50, iLen, iSubData);
                }
                else
                {
                    throw new Exception(svc_SI_KNZ_WIFI.zs(20568));
                }
            }

            try
            {


                ResultInfo iRes = port.ReceiveMessage();
                // When the receive result does not allow continuing, the reply is neither parsed
                // nor logged.
                if (iRes.CanContinue)
                {
                    LPDU response = port.GetLPDU();
                    response.Parse();
                    if (debug)
                    {
                        LogMfc.Debug(response.ToString());
                    }
                    if (response.GetMsgType() != LPDU.MSG_TYPE.SIMPLE_CHAR)
                    {
                        throw new IOException(svc_SI_KNZ_WIFI.zs(20554));

                    }


                }
            }
            catch (Exception e)
            {
                LogMfc.Debug(svc_SI_KNZ_WIFI.zs(20586) + e.Message + svc_SI_KNZ_WIFI.zs(20480) + e.StackTrace);
            }
        }


        public void ApplicationReset(string meterAddr)
        {
            ApplicationReset(meterAddr, false, (byte)0);
        }

        public void ApplicationReset(string meterAddr, byte subCode)
        {
            ApplicationReset(meterAddr, true, subCode);
        }

        /// <summary>
        /// The setter forwards the value to port, so it needs a prior Connect.
        /// </summary>
        public bool Trace
        {
            get
            {
                return trace;
            }
            set
            {
                trace = value;
                port.Trace = value;
            }
        }

        /// <summary>
        /// Reuses the existing connector when there is one, so its settings stay those of the last
        /// Connect(CommunicationInterface).
        /// </summary>
        public ResultInfo Connect()
        {
            if (Conn == null)
            {
                return Connect(ConnectInfo);
            }
            else
            {
                return Conn.Connect();
            }
        }

        /// <summary>
        /// Stores oConnectInfo as ConnectInfo and builds a fresh connector and MBusSerial from it.
        /// Int32.MinValue marks a missing setting, and a missing receive timeout leaves the value
        /// already in MBusSerial.
        /// </summary>
        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            _oConnectInfo = oConnectInfo;
            COMPort = oConnectInfo.GetStringSetting(InterfaceSettingIndex.COM);
            int baudRate = oConnectInfo.GetIntSetting(InterfaceSettingIndex.BaudRate, Int32.MinValue);
            Conn = new SerialPortProtocolConnector(COMPort, baudRate, Parity.Even , StopBits.One);
            port = new MBusSerial(Conn);
            port.Sleep = oConnectInfo.GetIntSetting(InterfaceSettingIndex.SleepTime, Int32.MinValue);
            int receiveTimeout = _oConnectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, Int32.MinValue);
            if (receiveTimeout != Int32.MinValue)
            {
                port.ReceiveTimeout = receiveTimeout;
            }
            return port.Connect();
        }

        public ResultInfo Disconnect()
        {
            if (port == null)
            {
                return ResultInfo.OK;
            }
            else
            {
                return port.Disconnect();
            }

        }

        /// <summary>
        /// Returns OK without doing anything while the port is open. Otherwise it disconnects and
        /// connects again from ConnectInfo, folding both results and any exception into one
        /// ResultInfo.
        /// </summary>
        public ResultInfo ReConnect()
        {
            ResultInfo ri = null;
            try
            {
                if ((port == null) || (!port.IsOpen))
                {
                    ri = ResultInfo.Add(ri, Disconnect());
                    ri = ResultInfo.Add(ri, Connect(ConnectInfo));
                }
                else
                {
                    ri = ResultInfo.OK;
                }
            }
            catch (Exception exception)
            {

                ri = ResultInfo.Add(ri, new ResultInfo(exception, new string[] { svc_SI_KNZ_WIFI.zs(20550) + COMPort }));
            }
            return ri;
        }

        public CommunicationInterface ConnectInfo
        {
            get
            {
                return _oConnectInfo;
            }
            set
            {
                _oConnectInfo = value;
            }
        }

        /// <summary>
        /// Tests a setting by actually reconnecting with it, which also makes it the stored
        /// ConnectInfo. A null setting returns CantConnect without touching the port.
        /// </summary>
        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            ResultInfo oReturn = ResultInfo.OK;
            try
            {
                if (oConnectInfo != null)
                {
                    oReturn = ResultInfo.Add(oReturn, Disconnect());
                    oReturn = ResultInfo.Add(oReturn, Connect(oConnectInfo));
                }
                else
                {

                    oReturn = new ResultInfo(SystemMessageId.CantConnect, new string[] { svc_SI_KNZ_WIFI.zs(20628) }, true);
                }
            }
            catch (Exception exception)
            {

                oReturn = ResultInfo.Add(oReturn, new ResultInfo(exception, new string[] { svc_SI_KNZ_WIFI.zs(20636) + oConnectInfo.DetailName }));
            }
            return oReturn;

        }


        /// <summary>
        /// Modules need no setup or teardown here, so both calls return OK.
        /// </summary>
        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }


        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }


        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);
        }


        /// <summary>
        /// For an M-Bus port, writing means an application reset of the module's address, passed
        /// with a fixed string prefix. Reply errors from the reset are only logged, so OK is
        /// returned. Other port types give InvalidPortType.
        /// </summary>
        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {

            try
            {
                if (port.Modul == null)
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { svc_SI_KNZ_WIFI.zs(20588) }, true);
                }
                ResultInfo oReturn = ResultInfo.OK;
                if (port.PortType == PortTypes.MBus)
                {

                    this.ApplicationReset(svc_SI_KNZ_WIFI.zs(20570) + port.Modul.Address.ToString());

                    return oReturn;
                }

                return new ResultInfo(SystemMessageId.InvalidPortType, new string[] { port.PortType.ToString() }, true);
            }
            catch (Exception exception)
            {

                return new ResultInfo(exception, new string[] { svc_SI_KNZ_WIFI.zs(20680) });
            }

        }



        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            return GetPortValue(port, port.Current);
        }


        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {

            // Makes one Connect attempt when closed, and gives ComPortMissing if the port is still
            // closed or has no module.
            if (!IsOpen)
            {
                Connect();
            }

            if (!IsOpen)
            {
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { svc_SI_KNZ_WIFI.zs(20588) }, true);

            }

            if (port.Modul == null)
            {
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { svc_SI_KNZ_WIFI.zs(20588) }, true);

            }

            ResultInfo oReturn = ResultInfo.OK;
            try
            {
                if (port.PortType == PortTypes.MBus)
                {
                    MBusPortMfc Port = (MBusPortMfc)port;

                    int i;
                    int cFld;
                    MBusMeterData oRead;

                    CFields[] oCFields = Port.Config.GetCFields();
                    bool bResultFromMeter = false;


                    // Reads each non-zero configured C field in turn. Value i goes to
                    // MultiInputs[i] when that input exists, so a later C field overwrites inputs
                    // that an earlier one set. For example, three values and four inputs fill
                    // inputs 0 to 2 and leave input 3 untouched.
                    for (cFld = 0; cFld < oCFields.Length; cFld++)
                    {
                        if (((byte)oCFields[cFld]) != 0)
                        {

                            CFields cFlda = oCFields[cFld];
                            oRead = this.ReadMeter(Port, cFlda);

                            if ((oRead.MeterValues != null) && (oRead.MeterValues.Length > 0))
                            {
                                bResultFromMeter = true;
                                for (i = 0; i < Port.MultiInputs.Length; i++)
                                {
                                    if (Port.MultiInputs[i] != null)
                                    {
                                        if (i < oRead.MeterValues.Length)
                                        {
                                            oReturn = SetPortValue(Port.MultiInputs[i], oRead.MeterValues[i], oReturn, port.ReadBeforeWrite);
                                        }
                                    }
                                }
                            }

                        }
                    }
                    // port.Current reports the outcome: 100 when at least one read returned values
                    // and no error stopped processing, and 0 otherwise, including after an
                    // exception.
                    if (oReturn.CanContinue && bResultFromMeter)
                    {
                        SetPortValue(port.Current, 100d, oReturn, port.ReadBeforeWrite);
                    }
                    else
                    {
                        SetPortValue(port.Current, 0d, oReturn, port.ReadBeforeWrite);
                    }
                }
                else
                {
                    oReturn = new ResultInfo(SystemMessageId.InvalidPortType, new string[] { port.PortType.ToString() }, true);
                }

            }
            catch (Exception exception)
            {
                SetPortValue(port.Current, 0d, oReturn, port.ReadBeforeWrite);
                oReturn = ResultInfo.Add(oReturn, new ResultInfo(exception, new string[] { svc_SI_KNZ_WIFI.zs(20698) }));
            }
            // With tracing on, the final value of Current is reported whether the read succeeded
            // or not.
            if (port.Trace)
            {

                MsgMfc.SendMessage((object)port, SystemMessageId.CurrentPortValue, new string[] { port.Current.Value.ToString() });
            }
            return oReturn;
        }

        /// <summary>
        /// Once riAll says to stop, the connector is marked null with ReadOnWriteMode and no value
        /// is written. Otherwise a scaling connector divides by Scale, and the result must lie
        /// within Min to Max inclusive. For example, 250 with Scale 10 gives 25, which with Max 20
        /// marks the connector null with Conversion and adds ValueOutOfRange.
        /// </summary>
        private ResultInfo SetPortValue(PortConnector connector, double val, ResultInfo riAll, bool ReadBeforeWrite)
        {
            if (riAll.MustStop)
            {
                connector.SetValueFromPin(NullReasons.ReadOnWriteMode, ReadBeforeWrite);
                return riAll;
            }

            if (connector.CanScale)
            {
                if (connector.Scale != 1.0)
                {
                    val = val / connector.Scale;
                }
            }

            if ((val < connector.Min) || (val > connector.Max))
            {
                connector.SetValueFromPin(NullReasons.Conversion, ReadBeforeWrite);
                riAll = ResultInfo.Add(riAll, new ResultInfo(SystemMessageId.ValueOutOfRange, new string[] { System.Convert.ToString(val), connector.Port.GetModulInfo() }, true));
            }
            else
            {
                connector.SetValueFromPin(val, ReadBeforeWrite);
            }
            return riAll;
        }





        public ResultInfo Initialize(SchemaMfc schema)
        {
            return ResultInfo.OK;
        }


        /// <summary>
        /// This method and every method below it throw NotSupportedException.
        /// </summary>
        public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            throw new NotSupportedException();
        }


        public ResultInfo ResetModul(ulong iAddress)
        {
            throw new NotSupportedException();
        }


        public ResultInfo GetModulType(int timeout, ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new NotSupportedException();
        }


        public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new NotSupportedException();
        }


        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            throw new NotSupportedException();
        }


        public ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            throw new NotSupportedException();
        }


        public ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            throw new NotSupportedException();
        }


        public ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            throw new NotSupportedException();
        }








    }
}
