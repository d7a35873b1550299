/*
 * Talks to a device over a serial line at 9600 baud, 8 data bits, no parity and one stop bit,
 * sending 8-byte request frames and decoding the replies into the connectors of a DundHPortMfc.
 * Connect first runs a sequence of Windows service commands when both Custom1 and Custom2 are set,
 * then opens the port; Disconnect closes it and reverses part of that sequence. GetPortValue polls
 * by calling Command for a series of requests, and each reply lands in the shared mCommand buffer.
 * A decoder then reads the reply and writes values through SetE. A failed write sets
 * mMustReConnect, so the next poll reconnects before sending.
 */
#region Usings

using System;
using System.IO.Ports;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;

#endregion

namespace Lorralor.Assemble.Model.Communication.DundH
{
    /// <summary>
    /// Klasser för att hantera portar av typen Dundh.
    /// </summary>
    public class DundHComPort : IComPortMfc
    {
        #region Declarations (PRIVATE)

        #region Fields

        /// <summary>
        /// Port name read from the COM setting in Connect; it is passed to SerialPort and, for a
        /// Kontakteinheit, also checked as a file path.
        /// </summary>
        private string        mPort;
        /// <summary>
        /// Every Connect call sets this to 9600; the settings are not consulted for it.
        /// </summary>
        private int           mBaudrate;
        /// <summary>
        /// Connect creates a new instance each time, and only Disconnect closes it; Command writes
        /// to and reads from it, so it must be open before GetPortValue sends anything.
        /// </summary>
        private SerialPort    mSerialPort;
        /// <summary>
        /// Class-wide trace switch: both Command overloads log frames when either this or the
        /// per-call trace flag is true.
        /// </summary>
        private bool          mTrace;
        /// <summary>
        /// Settings last given to Connect; ReConnect reuses them, and Disconnect reads Custom1 from
        /// them to stop the same service Connect started.
        /// </summary>
        private CommunicationInterface mConnectInfo;

        /// <summary>
        /// Single 8-byte frame buffer shared by both Command overloads and GetPortValue. It holds
        /// the outgoing request, is then zeroed, then receives the reply, so reply bytes are only
        /// valid until the next Command call overwrites them.
        /// </summary>
        private readonly byte[]    mCommand  = new byte[8];
        /// <summary>
        /// Read and write timeout in milliseconds given to the SerialPort; if a reply does not
        /// arrive within it, Read throws and Command returns an error.
        /// </summary>
        private int                   mtimeout  = 100; //[msek]
        /// <summary>
        /// Reset to 60 when the port requests a refresh, and adjusted by the poll interval after
        /// each pass of GetPortValue that gets past the reconnect check.
        /// </summary>
        private uint                  mTimer    = 60;  //[sek]
        /// <summary>
        /// True only after SerialPort.Open succeeded; when it and mMustReConnect are both false,
        /// GetPortValue refuses to poll.
        /// </summary>
        private bool                  mConnected;
        /// <summary>
        /// Command sets this when a write fails, and GetPortValue clears it once the reconnect it
        /// triggers leaves a result that can continue.
        /// </summary>
        private bool                  mMustReConnect;
        /// <summary>
        /// True when both Custom1 and Custom2 are non-empty; it decides whether Connect and
        /// Disconnect run the service commands.
        /// </summary>
        private bool                  mContactUnit;

        #endregion

        #endregion

        #region Declarations (PUBLIC)

        #region Constructors

        /// <summary>
        /// Konstruktor.
        /// </summary>
        public DundHComPort()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Spårning.
        /// </summary>
        public bool Trace
        {
            // Both Command overloads read this together with their per-call trace argument, so
            // setting it logs every frame sent on this connection.
            get { return mTrace; }
            set { mTrace = value; }
        }

        /// <summary>
        /// ConnectionInfo.
        /// </summary>
        public CommunicationInterface ConnectInfo
        {
            // Used by Connect() and ReConnect; Connect(info) overwrites it, so after CanConnect
            // the new settings are the ones ReConnect uses.
            get { return mConnectInfo; }
            set { mConnectInfo = value; }
        }

        #endregion

        #region Methods (PUBLIC)

        /// <summary>
        /// Upprätta en anslutning.
        /// </summary>
        /// <returns></returns>
        public ResultInfo Connect()
        {
            // ConnectInfo must be set before this call; with a null value, the first settings
            // lookup in Connect(info) throws a NullReferenceException.
            return Connect(ConnectInfo);
        }

        /// <summary>
        /// Upprätta en anslutning.
        /// </summary>
        /// <param name="oConnectInfo"></param>
        /// <returns></returns>
        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            // Starts as OK; each failing service step below replaces it with a ComPortMissing
            // error. Only its CanContinue decides whether the port is opened afterwards.
            ResultInfo result = ResultInfo.OK;

            // Stored before anything else, so a later Disconnect or ReConnect uses these settings
            // even if the rest of Connect fails.
            mConnectInfo = oConnectInfo;

            mPort         = oConnectInfo.GetStringSetting(InterfaceSettingIndex.COM);
            var Custom1 = oConnectInfo.GetStringSetting(InterfaceSettingIndex.Custom1);
            var Custom2 = oConnectInfo.GetStringSetting(InterfaceSettingIndex.Custom2);
            // The baud rate is fixed here rather than read from the settings; the value also
            // appears in every log line of this method.
            mBaudrate = 9600;
            // Both strings must be non-empty; if either is null or empty, the whole Kontakteinheit
            // block is skipped and only the serial port is opened.
            mContactUnit  = (!string.IsNullOrEmpty(Custom1) && !string.IsNullOrEmpty(Custom2));

            // The steps run in a fixed order: stop two fixed services, then run the Custom2
            // command with Custom1, then start the service named by Custom1. Last, a three-second
            // cmd timeout is launched when no file at mPort exists yet. Each step has its own try
            // block, so one failing step does not prevent the later ones.
            if (mContactUnit)
            {
                #region Kontakteinheit

                // Failures of this stop and the next one are only logged; they do not change the
                // result, so the port may still be opened.
                try
                {
                    System.Diagnostics.Process.Start("cmd.exe", "/c sc stop TimezeroService");
                    LogMfc.Debug($"Stoppa TimezeroService");
                }
                catch (Exception ex)
                {
                    LogMfc.Debug($"Fel vid ConnectKontakteinheit COMport:{mPort} Baudrate:{mBaudrate.ToString()} -> stoppa TimezeroService");
                    LogMfc.Debug(ex.Message);
                }

                try
                {
                    System.Diagnostics.Process.Start("cmd.exe", "/c sc stop pl2303_serialservice");
                    LogMfc.Debug($"Stoppa pl2303_serialservice");
                }
                catch (Exception ex)
                {
                    LogMfc.Debug($"Fel vid ConnectKontakteinheit COMport:{mPort} Baudrate:{mBaudrate.ToString()} -> stoppa pl2303_serialservice");
                    LogMfc.Debug(ex.Message);
                }

                try
                {
                    // Custom2 forms the start of the cmd.exe argument line, and Custom1 follows in
                    // double quotes via QuoteArgument; Custom1 = abc gives Custom2, a space and
                    // "abc".
                    System.Diagnostics.Process.Start("cmd.exe", Custom2 + " " + QuoteArgument(Custom1));
                    LogMfc.Debug($"Lägg till kontakteinheten {Custom1}");
                }
                catch (Exception ex)
                {
                    LogMfc.Debug($"Fel vid ConnectKontakteinheit COMport:{mPort} Baudrate:{mBaudrate.ToString()} -> Lägg till kontakteinheten {Custom1}");
                    LogMfc.Debug(ex.Message);
                    mConnected = false;
                    // From here on, a failed step sets mConnected to false and replaces result
                    // with an error; a later failing step overwrites the earlier error instead of
                    // adding to it.
                    result = new ResultInfo(ex, SystemMessageId.ComPortMissing, new[] { "Ingen anslutning" }, true);
                }

                try
                {
                    // Starts the Windows service named by Custom1 through net start; a failure
                    // here is reported the same way as in the previous step.
                    System.Diagnostics.Process.Start("cmd.exe", "/c " + "net start " + QuoteArgument(Custom1));
                    LogMfc.Debug($"Starta kontakteinheten {Custom1}");
                }
                catch (Exception ex)
                {
                    LogMfc.Debug($"Fel vid ConnectKontakteinheit COMport:{mPort} Baudrate:{mBaudrate.ToString()} -> Starta kontakteinheten {Custom1}");
                    LogMfc.Debug(ex.Message);
                    mConnected = false;
                    result = new ResultInfo(ex, SystemMessageId.ComPortMissing, new[] { "Ingen anslutning" }, true);
                }

                try
                {
                    // Looks for a file whose path is the port name, and launches the timeout
                    // command only when none exists. An exception from the check itself also ends
                    // in an error result.
                    if (!System.IO.File.Exists(mPort))
                    {
                        System.Diagnostics.Process.Start("cmd.exe", "/c " + "timeout 3 " + QuoteArgument(mPort));
                        LogMfc.Debug($"Starta kontakteinheten {Custom1} vänta 3 sekunder på filen {mPort}");
                    }
                }
                catch (Exception ex)
                {
                    LogMfc.Debug($"Fel vid ConnectKontakteinheit COMport:{mPort} Baudrate:{mBaudrate.ToString()} -> Starta kontakteinheten {Custom1}");
                    LogMfc.Debug(ex.Message);
                    mConnected = false;
                    result = new ResultInfo(ex, SystemMessageId.ComPortMissing, new[] { "Ingen anslutning" }, true);
                }

                #endregion
            }

            // Reached with or without the Kontakteinheit block; it is skipped only when one of the
            // steps above stored a result that cannot continue.
            if (result.CanContinue)
            {
                // A new SerialPort is created on every Connect, and a previous instance in
                // mSerialPort is not closed here. ReConnect and CanConnect call Disconnect before
                // Connect for that reason.
                mSerialPort   = new SerialPort(mPort, mBaudrate, Parity.None, 8, StopBits.One);
                try
                {
                    // The timeouts are set before Open; 100 ms bounds each Write and each Read
                    // done by Command.
                    mSerialPort.ReadTimeout  = mtimeout;
                    mSerialPort.WriteTimeout = mtimeout;
                    mSerialPort.Open();
                    // mConnected becomes true only after Open succeeds; an exception from Open
                    // leaves it false and returns ComPortMissing.
                    mConnected = true;
                    LogMfc.Debug($"Anslutningen upp till COMport:{mPort} Baudrate:{mBaudrate.ToString()}");
                }
                catch (Exception ex)
                {
                    LogMfc.Debug($"Fel vid upphandling av anslutning till COMport:{mPort} Baudrate:{mBaudrate.ToString()}");
                    mConnected = false;
                    result = new ResultInfo(ex, SystemMessageId.ComPortMissing, new[] { "Ingen anslutning" }, true);
                }
            }

            // Returns OK or the last error recorded; callers use CanContinue on it to decide
            // whether the connection is usable.
            return result;
        }

        /// <summary>
        /// Bryt anslutningen.
        /// </summary>
        /// <returns></returns>
        public ResultInfo Disconnect()
        {
            // Closes the port only if Connect has created one; calling Disconnect before any
            // Connect goes straight to the Kontakteinheit check.
            if (mSerialPort != null)
            {
                mSerialPort.Close();
            }

            // Runs only if the last Connect saw both Custom settings. It stops the Custom1
            // service, restarts one of the services Connect stopped, then launches a five-second
            // cmd timeout.
            if(mContactUnit)
            {
                #region Kontakteinheit

                try
                {
                    // Custom1 is read again from the stored settings, not cached, so it matches
                    // the last Connect as long as ConnectInfo was not reassigned in between.
                    System.Diagnostics.Process.Start("cmd.exe", "/c net stop " + QuoteArgument(mConnectInfo.GetStringSetting(InterfaceSettingIndex.Custom1)));
                    LogMfc.Debug($"Stoppa kontakteinheten");
                }
                catch (Exception ex)
                {
                    LogMfc.Debug($"Fel vid DisconnectKontakteinheit COMport:{mPort} Baudrate:{mBaudrate.ToString()} -> Stoppa kontakteinheten");
                    LogMfc.Debug(ex.Message);
                }

                try
                {
                    // Of the two services stopped in Connect, only this one is started again here.
                    System.Diagnostics.Process.Start("cmd.exe", "/c sc start TimezeroService");
                    LogMfc.Debug($"Starta TimezeroService");
                }
                catch (Exception ex)
                {
                    LogMfc.Debug($"Fel vid DisconnectKontakteinheit COMport:{mPort} Baudrate:{mBaudrate.ToString()} -> Starta TimezeroService");
                    LogMfc.Debug(ex.Message);
                }

                try
                {
                    System.Diagnostics.Process.Start("cmd.exe", "/c " + "timeout 5");
                    LogMfc.Debug($"Vänta 5 sekunder");
                }
                catch (Exception ex)
                {
                    LogMfc.Debug($"Fel vid DisconnectKontakteinheit COMport:{mPort} Baudrate:{mBaudrate.ToString()} -> 5 Sekunders väntetid");
                    LogMfc.Debug(ex.Message);
                }

                #endregion
            }
            // Every step failure is only logged, so Disconnect reports OK in all cases.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Bryt OCH upprätta en anslutning förutsatt att anslutningen inte finns.
        /// </summary>
        /// <returns></returns>
        public ResultInfo ReConnect()
        {
            ResultInfo result = null;
            try
            {
                // Reconnects only when there is no port object or the port is closed; an open port
                // is left alone and OK is returned without touching the device.
                if(mSerialPort == null || !mSerialPort.IsOpen)
                {
                    // Disconnect runs first, so the Kontakteinheit service is stopped and the old
                    // port closed before Connect starts them again with the stored settings.
                    result = ResultInfo.Add(result, Disconnect());
                    result = ResultInfo.Add(result, Connect(ConnectInfo));
                }
                else
                {
                    result = ResultInfo.OK;
                }
            }
            catch(Exception ex)
            {
                // An exception from Disconnect or Connect becomes a result tagged with the port
                // name instead of propagating to the poller.
                result = ResultInfo.Add(result, new ResultInfo(ex, new[] { "ReConnect" + mPort }));
            }
            return result;
        }

        /// <summary>
        /// Bryt och upprätta anslutningen med nya settings.
        /// </summary>
        /// <param name="oConnectInfo"></param>
        /// <returns></returns>
        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            ResultInfo result = ResultInfo.OK;
            try
            {
                // Unlike ReConnect, this always disconnects and connects again, here with the
                // given settings, which also become ConnectInfo.
                if(oConnectInfo != null)
                {
                    result = ResultInfo.Add(result, Disconnect());
                    result = ResultInfo.Add(result, Connect(oConnectInfo));
                }
                else
                {
                    // A null settings object gives a CantConnect error without touching the
                    // current connection.
                    result = new ResultInfo(SystemMessageId.CantConnect, new[] { "Anslutningsinfo saknas" }, true);

                }
            }
            catch(Exception ex)
            {
                // Exceptions from Disconnect or Connect are folded into the result, with the
                // settings' DetailName as context.
                result = ResultInfo.Add(result, new ResultInfo(ex, new[] { "CanConnect" + oConnectInfo.DetailName }));
            }
            return result;
        }

        /// <summary>
        /// Normal initialisering.
        /// </summary>
        /// <returns></returns>
        public ResultInfo Initialize(SchemaMfc schema)
        {
            // Nothing is prepared per schema; the device is only queried in GetPortValue.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Initialisering av Modul.
        /// </summary>
        /// <param name="modul"></param>
        /// <returns></returns>
        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            // Modules need no setup on this connection; OK is returned so the caller continues.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Counterpart of InitializeModul with nothing to release; it returns OK in every case.
        /// </summary>
        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }

        #region GetPort/SetPort

        /// <summary>
        /// Hämta aktuellt värde (uppdatering).
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            // Delegates using the port's Current connector; GetPortValue decodes into the named
            // connectors of the DundHPortMfc.
            return GetPortValue(port, port.Current);
        }

        /// <summary>
        /// Hämta aktuellt värde (uppdatering) för specificerad connector.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="connector"></param>
        /// <returns></returns>
        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            // Polling is allowed when connected, or when an earlier write failure asked for a
            // reconnect; in the latter case the reconnect happens further down, before any request
            // is sent.
            if (!mConnected && !mMustReConnect)
            {
                return new ResultInfo(SystemMessageId.ComPortMissing, new[] { "Ingen anslutning" }, true);
            }

            // A port without a module gets the same no-connection error, before any frame is sent.
            if (port.Modul == null)
            {
                return new ResultInfo(SystemMessageId.ComPortMissing, new[] { "Ingen anslutning" }, true);
            }

            var result = ResultInfo.OK;
            // l1 records whether the 0x05 request ended without an error; when true, the method
            // returns OK at the end, whatever the later requests did.
            bool l1 = false;
            byte a1;
            byte b1;
            byte b2;
            byte b3;
            byte b4;
            try
            {
                // Only DundH ports are cast to DundHPortMfc; any other type ends in an
                // InvalidPortType error naming the type.
                if (port.PortType == PortTypes.DundH)
                {
                    DundHPortMfc p = (DundHPortMfc)port;

                    #region Refresh
                    // A refresh value above zero resets mTimer to 60; with the adjustment after
                    // the pass, mTimer then ends as 60 - 60 + GetValueInterval, which is the
                    // port's interval.
                    if (p.Refresh.Value.HasValueGT0)
                    {
                        mTimer = 60;
                    }
                    #endregion

                    #region ReConnect

                    // A write failure in an earlier poll set this flag. ReConnect only reopens
                    // when the port is missing or closed; otherwise it returns OK and polling goes
                    // on with the existing port.
                    if (mMustReConnect)
                    {
                        LogMfc.Debug("ReConnectFalse");
                        result = ReConnect();
                    }

                    #endregion

                    //Om inte result.CanContinue( är fel) fortsätt inte utan mMustReConnect är true
                    if (result.CanContinue)
                    {
                        // Cleared only once a usable result is in hand; if ReConnect failed, the
                        // flag stays set and the next poll tries again.
                        mMustReConnect = false;

                        #region Kontaktor

                        // The 0x00 request runs only while Selector0Asked is false; byte 5 of its
                        // reply holds the bits that decide which Linie and Group connectors the
                        // later decoders update.
                        if (result.CanContinue && !p.Selector0Asked)
                        {
                            if (port.Trace)
                            {
                                LogMfc.Debug("P1_0_AskKontaktorControllerValues");
                            }
                            // The module address comes from port.MAddress and is cast to a byte,
                            // so the frame carries it as a single byte.
                            result = ResultInfo.Add(result, Command((byte)port.MAddress, (byte)0x00, port.Trace));
                            if (result.CanContinue)
                            {
                                if (port.Trace)
                                {
                                    LogMfc.Debug("P1_0_GetKontaktorControllerValues");
                                }
                                // mCommand now holds the reply, so its bytes must be read before
                                // the next Command call overwrites them.
                                GetKontaktorControllerValues(p, result, mCommand[5]);
                            }

                            if (port.Trace)
                            {
                                LogMfc.Debug("P1_0_ResultInfo.CanContinue=" + result.CanContinue);
                            }
                        }

                        #endregion

                        #region 1_5_Kanal1, 2

                        if (port.Trace)
                        {
                            LogMfc.Debug("1_5_Kanal1_2");
                        }
                        // From here, each request assigns result instead of adding to it. An error
                        // from the 0x00 request therefore does not block this one, and each later
                        // check sees only the latest reply.
                        result = Command((byte)port.MAddress, (byte)0x05, port.Trace);
                        if (result.CanContinue)
                        {
                            if (port.Trace)
                            {
                                LogMfc.Debug("1_5_GetKanal1Values");
                            }
                            // Passes reply bytes 3, 4 and 6; byte 5 is not used by this decoder.
                            GetKanal1Values(p, result, mCommand[3], mCommand[4], mCommand[6]);
                        }

                        if (port.Trace)
                        {
                            LogMfc.Debug("1_5_ResultInfo.CanContinue=" + result.CanContinue);
                        }

                        // l1 captures the outcome of this request alone, and it later decides
                        // whether the method returns OK.
                        if (result.IsERROR())
                        {
                            l1 = false;
                        }
                        else
                        {
                            l1 = true;
                        }
                        #endregion

                        // The remaining requests run only if the 0x05 request could continue;
                        // otherwise the pass ends here, and mTimer is still adjusted.
                        if (result.CanContinue)
                        {
                            #region 1_1_AskLinie 1

                            if (port.Trace)
                            {
                                LogMfc.Debug("1_1_AskLinie_1");
                            }
                            // The 0x01 reply feeds GetLinie1Values with bytes 3 to 6; a failure
                            // here does not stop the 0x02 request, because the next call replaces
                            // result.
                            result = Command((byte)port.MAddress, (byte)0x01, port.Trace);
                            if (result.CanContinue)
                            {
                                if (port.Trace)
                                {
                                    LogMfc.Debug("1_1_GetLinie1Values");
                                }
                                GetLinie1Values(p, result, mCommand[3], mCommand[4], mCommand[5], mCommand[6]);
                            }

                            if (port.Trace)
                            {
                                LogMfc.Debug("1_1_ResultInfo.CanContinue=" + result.CanContinue);
                            }
                            #endregion

                            #region 1_2_AskLinie 2

                            if (port.Trace)
                            {
                                LogMfc.Debug("1_2_AskLinie_2");
                            }
                            // Each following request runs whatever the previous one's outcome; on
                            // failure, only the decoding right after it is skipped.
                            result = Command((byte)port.MAddress, (byte)0x02, port.Trace);
                            if (result.CanContinue)
                            {
                                if (port.Trace)
                                {
                                    LogMfc.Debug("1_2_GetLinie2Values");
                                }
                                // Only reply bytes 3 and 4 carry data for this decoder.
                                GetLinie2Values(p, result, mCommand[3], mCommand[4]);
                            }

                            if (port.Trace)
                            {
                                LogMfc.Debug("1_2_ResultInfo.CanContinue=" + result.CanContinue);
                            }
                            #endregion

                            #region 1_4_Gruppe 1, 2, 3

                            if (port.Trace)
                            {
                                LogMfc.Debug("1_4_Gruppe1_2_3");
                            }
                            result = Command((byte)port.MAddress, (byte)0x04, port.Trace);
                            if (result.CanContinue)
                            {
                                if (port.Trace)
                                {
                                    LogMfc.Debug("1_4_GetGruppeValues");
                                }
                                // Bytes 3, 4 and 5 go to GetGruppeValues, which maps them to the
                                // wire-fault, direction, status and alarm connectors.
                                GetGruppeValues(p, result, mCommand[3], mCommand[4], mCommand[5]);
                            }

                            if (port.Trace)
                            {
                                LogMfc.Debug("1_4_ResultInfo.CanContinue=" + result.CanContinue);
                            }
                            #endregion

                            #region 1_6_GerätBetriebCounter

                            if (port.Trace)
                            {
                                LogMfc.Debug("1_6_GerätBetriebCounter");
                            }
                            result = Command((byte)port.MAddress, (byte)0x06, port.Trace);
                            if (result.CanContinue)
                            {
                                if (port.Trace)
                                {
                                    LogMfc.Debug("1_6_GeräteBetriebCounter");
                                }
                                // The 0x06 reply feeds GetAkkuValues: byte 3 as status bits, and
                                // bytes 4 and 5 as raw values from 0 to 255 that are scaled there.
                                GetAkkuValues(p, result, mCommand[3], mCommand[4], mCommand[5]);
                            }

                            if (port.Trace)
                            {
                                LogMfc.Debug("1_6_ResultInfo.CanContinue=" + result.CanContinue);
                            }
                            #endregion

                            // The two ConfigType blocks below exclude each other. For any other
                            // ConfigType value neither runs, and the switch-based decoders above
                            // also write nothing for it.
                            if ( port.ConfigType == 0 )
                            {
                                #region 1_9_Zählerkonfiguration

                                if (port.Trace)
                                {
                                    LogMfc.Debug("1_9_Zählerkonfiguration");
                                }
                                // Here the result is added to the previous one, so an error from
                                // the earlier requests also blocks this decoding.
                                result = ResultInfo.Add(result, Command((byte)port.MAddress, (byte)0x09, port.Trace));
                                if (result.CanContinue)
                                {
                                    if (port.Trace)
                                    {
                                        LogMfc.Debug("1_9_GetCounteringfigValues");
                                    }
                                    GetCounteringfigValues(p, result, mCommand[3], mCommand[4], mCommand[5]);
                                }

                                if (port.Trace)
                                {
                                    LogMfc.Debug("1_9_ResultInfo.CanContinue=" + result.CanContinue);
                                }

                                #endregion

                                #region 1_7_FirmwareVersion

                                if (port.Trace)
                                {
                                    LogMfc.Debug("P1_7_FirmwareVersion");
                                }
                                // This overload sends the request, then reads every reply frame
                                // waiting in the input buffer and decodes each one by its byte 2;
                                // nothing is decoded here afterwards.
                                result = Command((byte)port.MAddress, (byte)0x07, port.Trace, p);
                                if (port.Trace)
                                {
                                    LogMfc.Debug("P1_7_ResultInfo.CanContinue=" + result.CanContinue);
                                }

                                #endregion
                            }

                            if (port.ConfigType == 1)
                            {
                                #region 1_32_L1DIL1

                                if (port.Trace)
                                {
                                    LogMfc.Debug("1_32_L1DIL1");
                                }
                                // a1 goes into frame byte 3 and b1 into frame byte 5 of each 0x32
                                // request; b1 is built up bit by bit below.
                                b1 = 0;
                                b1 = Bits.SetBit(b1, 1, true); //DI-Verzögerung in Millisekunden (stufenlos einstellbar)
                                b1 = Bits.SetBit(b1, 4, true); //DI-Steuerung wird von der Zentrale durchgeführt
                                a1 = 0x49;
                                // This first 0x32 request is sent with bit 1 of b1 set; the reads
                                // below run only if it succeeds.
                                result = Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace);
                                if (port.Trace)
                                {
                                    LogMfc.Debug("1_31_ResultInfo.CanContinue=" + result.CanContinue);
                                }
                                if (result.CanContinue)
                                {

                                    if (port.Trace)
                                    {
                                        LogMfc.Debug("1_31_GetGerätValues");
                                    }
                                    // Bit 1 is cleared again, and b1 then stays the same for all
                                    // following 0x32 requests, which differ only in a1.
                                    b1 = Bits.SetBit(b1, 1, false);
                                    a1 = 0x49;
                                    result = Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace);
                                    // Byte 4 of each reply is copied at once, because the next
                                    // Command overwrites mCommand; b2, b3 and b4 then hold the
                                    // low, middle and high byte passed to a decoder.
                                    b2 = mCommand[4];
                                    a1 = 0x4a;
                                    // Add combines both replies, so the decoder runs only if
                                    // neither of the two requests failed.
                                    result = ResultInfo.Add(result, Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace));
                                    b3 = mCommand[4];
                                    if (result.CanContinue)
                                    {
                                        if (port.Trace)
                                        {
                                            LogMfc.Debug("1_31_GetL1GerätValues");
                                        }
                                        // With b2 = 44 and b3 = 1, GetServiceTimerValues stores 1
                                        // * 256 + 44 = 300.
                                        GetServiceTimerValues(p, result, b2, b3);
                                    }
                                    if (port.Trace)
                                    {
                                        LogMfc.Debug("1_31_ResultInfo.CanContinue=" + result.CanContinue);
                                    }

                                    if (port.Trace)
                                    {
                                        LogMfc.Debug("1_32_L2DIL1");
                                    }
                                    a1 = 0x4b;
                                    // Each group starts with an assignment, so an error in the
                                    // previous group does not block this one; within a group, the
                                    // results are added together.
                                    result = Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace);
                                    b2 = mCommand[4];
                                    a1 = 0x4c;
                                    result = ResultInfo.Add(result, Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace));
                                    b3 = mCommand[4];
                                    a1 = 0x4d;
                                    result = ResultInfo.Add(result, Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace));
                                    b4 = mCommand[4];
                                    if (result.CanContinue)
                                    {
                                        if (port.Trace)
                                        {
                                            LogMfc.Debug("1_31_GetL2GerätValues");
                                        }
                                        // Three consecutive a1 values give one three-byte counter:
                                        // b2 is the low, b3 the middle and b4 the high byte.
                                        GetDilZaehlerAlarmL1Values(p, result, b2, b3, b4);
                                    }
                                    if (port.Trace)
                                    {
                                        LogMfc.Debug("1_31_ResultInfo.CanContinue=" + result.CanContinue);
                                    }

                                    if (port.Trace)
                                    {
                                        LogMfc.Debug("1_32_DILZentrale");
                                    }
                                    a1 = 0x4e;
                                    result = Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace);
                                    b2 = mCommand[4];
                                    a1 = 0x4f;
                                    result = ResultInfo.Add(result, Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace));
                                    b3 = mCommand[4];
                                    a1 = 0x50;
                                    result = ResultInfo.Add(result, Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace));
                                    b4 = mCommand[4];
                                    if (result.CanContinue)
                                    {
                                        if (port.Trace)
                                        {
                                            LogMfc.Debug("1_31_GetZentraleGerätValues");
                                        }
                                        // Same three-byte pattern as above, stored through
                                        // GetDilZaehlerStoerungValues.
                                        GetDilZaehlerStoerungValues(p, result, b2, b3, b4);
                                    }
                                    if (port.Trace)
                                    {
                                        LogMfc.Debug("1_31_ResultInfo.CanContinue=" + result.CanContinue);
                                    }

                                    if (port.Trace)
                                    {
                                        LogMfc.Debug("1_32_G1DIL1");
                                    }
                                    a1 = 0x51;
                                    result = Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace);
                                    b2 = mCommand[4];
                                    a1 = 0x52;
                                    result = ResultInfo.Add(result, Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace));
                                    b3 = mCommand[4];
                                    a1 = 0x53;
                                    result = ResultInfo.Add(result, Command((byte)port.MAddress, (byte)0x32, a1, b1, port.Trace));
                                    b4 = mCommand[4];
                                    if (result.CanContinue)
                                    {
                                        if (port.Trace)
                                        {
                                            LogMfc.Debug("1_31_GetG1GerätValues");
                                        }
                                        // Last group of the ConfigType 1 pass; its counter goes to
                                        // ZaehlerGruppe1.
                                        GetDilZaehlerGruppe1Values(p, result, b2, b3, b4);
                                    }
                                    if (port.Trace)
                                    {
                                        LogMfc.Debug("1_31_ResultInfo.CanContinue=" + result.CanContinue);
                                    }
                                }

                                #endregion
                            }
                        }
                        // Runs after every pass that got past the reconnect check, even if the
                        // 0x05 request failed. Example: 60 becomes 60 - 60 + 30 = 30 with an
                        // interval of 30.
                        mTimer -= 60;
                        mTimer += port.GetValueInterval;
                    }
                }
                else
                {
                    // Reached for every port whose type is not DundH; no frame is sent.
                    result = new ResultInfo(SystemMessageId.InvalidPortType, new string[] { port.PortType.ToString() }, true);
                }
            }
            catch (Exception ex)
            {
                // Any exception during the pass is added to the result instead of propagating to
                // the caller.
                result = ResultInfo.Add(result, new ResultInfo(ex, new[] { "GetPortValue" }));
            }
            // With the port's trace on, the current value is sent as a message after every poll,
            // whether or not it succeeded.
            if (port.Trace)
            {
                MsgMfc.SendMessage(port, SystemMessageId.CurrentPortValue, new[] { port.Current.Value.ToString() });
            }

            // l1 overrides everything else: once the 0x05 request ended without an error, OK is
            // returned even if later requests or the exception handler recorded errors. Otherwise
            // the last result is returned.
            if (l1)
            {
                return ResultInfo.OK;
            }
            else
            {
                return result;
            }

        }


        /// <summary>
        /// Shorthand for requests without parameters: frame bytes 3 and 5 are sent as zero.
        /// </summary>
        private ResultInfo Command(byte a1, byte a2, bool trace)
        {
            return Command(a1, a2, (byte)0, (byte)0, trace);
        }

        /// <summary>
        /// Builds an 8-byte frame in mCommand: 0xAA, address a1, request a2, a3, zero, a4, zero,
        /// then a Crc8 checksum over bytes 1 to 6. It discards pending input, writes the frame,
        /// clears the buffer and reads one reply of up to 8 bytes into it. The reply is checked for
        /// length and checksum, and callers then read its bytes from mCommand.
        /// </summary>
        private ResultInfo Command(byte a1, byte a2, byte a3, byte a4, bool trace)
        {
            var result = ResultInfo.OK;
            var indata = 0;
            int i;
            int j;

            mCommand[0] = 0xAA;
            mCommand[1] = a1;
            mCommand[2] = a2;
            mCommand[3] = a3;
            mCommand[4] = 0x00;
            mCommand[5] = a4;
            mCommand[6] = 0x00;
            // The checksum covers bytes 1 to 6 only; the leading 0xAA is excluded, and the same
            // rule is applied to the reply below.
            mCommand[7] = Crc8.ComputeChecksum(new byte[] { mCommand[1], mCommand[2], mCommand[3], mCommand[4], mCommand[5], mCommand[6] });

            // Bytes are logged in decimal, so the leading 0xAA appears as 170.
            if (Trace || trace)
            {
                string text = string.Empty;
                for (i = 0; i < mCommand.Length; i++)
                    text = text + mCommand[i].ToString() + " ";
                LogMfc.Debug("Write " + text);
            }
            try
            {
                // Drops bytes already received, so a leftover reply from an earlier request is not
                // read as this one's.
                mSerialPort.DiscardInBuffer();
                mSerialPort.Write(mCommand, 0, mCommand.Length);
            }
            catch (System.IO.IOException ex)
            {
                result = ResultInfo.Add(result, new ResultInfo(ex, "mSerialPort.Write, skickat:"));
                // Only a write failure marks the connection for reconnection; in that case
                // mCommand still holds the outgoing frame.
                mMustReConnect = true;

                return result;
            }
            catch (Exception ex)
            {
                result = ResultInfo.Add(result, new ResultInfo(ex, "mSerialPort.Write -> mMustReConnect = true"));
                mMustReConnect = true;

                return result;
            }
            // Zeroing the buffer means a short reply leaves zeros, not request bytes, in the
            // positions it did not fill.
            for (j = 0; j < mCommand.Length; j++)
                mCommand[j] = 0x00;
            try
            {
                // Read returns once some bytes are available, so a reply can come back with fewer
                // than 8 bytes. A timeout after mtimeout throws and is handled below, without
                // setting mMustReConnect.
                indata = mSerialPort.Read(mCommand, 0, 8);
                if (Trace || trace)
                {
                    string text = string.Empty;
                    for (int x = 0; x < indata; x++)
                        text = text + mCommand[x].ToString() + " ";
                    LogMfc.Debug("Read  " + text);
                }
            }
            catch (Exception ex)
            {
                result = ResultInfo.Add(result, new ResultInfo(ex, "mSerialPort.Read, skickat:"));
                if (Trace)
                {
                    LogMfc.Debug("Read, exception=" + ex.Message);
                }
                return result;
            }
            // Any count other than 8 is an error that carries the received count, such as
            // "Mottagna bytes:5"; the checksum is not checked in that case.
            if (indata != 8)
            {
                result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "Mottagna bytes:" + indata.ToString() }, true));
                if (Trace)
                {
                    LogMfc.Debug("mtimeout " + indata.ToString() + " skickat " + 8.ToString());
                }
                return result;
            }
            // The checksum is recomputed over reply bytes 1 to 6 and compared with byte 7; a
            // mismatch adds an error, but the bytes stay in mCommand.
            byte tempc = Crc8.ComputeChecksum(new byte[] { mCommand[1], mCommand[2], mCommand[3], mCommand[4], mCommand[5], mCommand[6] });
            if (tempc != mCommand[7])
            {
                result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "Mottagna bytes CRC" + tempc.ToString() + " inte lika med mottaget checksum " + mCommand[7].ToString() }, true));
                if (Trace)
                {
                    LogMfc.Debug("Read, A2 krc checksum fel");
                }
            }

            // OK here means a full 8-byte reply with a matching checksum.
            return result;
        }

        /// <summary>
        /// Sends a request with all parameter bytes zero, like the other overload, but reads the
        /// answer differently. After a 100 ms pause it reads frames of up to 8 bytes for as long as
        /// bytes are waiting, and decodes each one by its byte 2. Some counters span two frames, so
        /// bytes are carried from one frame to the next in sw4 and sw7.
        /// </summary>
        private ResultInfo Command(byte a1, byte a2, bool trace, DundHPortMfc p)
        {
            var result = ResultInfo.OK;
            var indata = 0;
            int i;
            int j;

            mCommand[0] = 0xAA;
            mCommand[1] = a1;
            mCommand[2] = a2;
            mCommand[3] = 0x00;
            mCommand[4] = 0x00;
            mCommand[5] = 0x00;
            mCommand[6] = 0x00;
            mCommand[7] = Crc8.ComputeChecksum(new byte[] { mCommand[1], mCommand[2], mCommand[3], mCommand[4], mCommand[5], mCommand[6] });

            if (Trace || trace)
            {
                string text = string.Empty;
                for (i = 0; i < mCommand.Length; i++)
                    text = text + mCommand[i].ToString() + " ";
                LogMfc.Debug("Write " + text);
            }
            try
            {
                // Input is discarded before writing, as in the other overload, so the loop below
                // only sees frames that arrived after this request.
                mSerialPort.DiscardInBuffer();
                mSerialPort.Write(mCommand, 0, mCommand.Length);
            }
            catch (System.IO.IOException ex)
            {
                result = ResultInfo.Add(result, new ResultInfo(ex, "mSerialPort.Write, skickat:"));
                mMustReConnect = true;

                return result;
            }
            catch (Exception ex)
            {
                result = ResultInfo.Add(result, new ResultInfo(ex, "mSerialPort.Write -> mMustReConnect = true"));
                mMustReConnect = true;

                return result;
            }
            // The buffer is zeroed once before the loop; each Read overwrites from index 0, so
            // bytes beyond a short read keep the previous frame's values.
            for (j = 0; j < mCommand.Length; j++)
                mCommand[j] = 0x00;
            try
            {
                indata = 0;
                byte sw4 = 0;
                byte sw7 = 0;
                // The pause gives the device time to start sending; if nothing has arrived after
                // it, the loop does not run and OK is returned with nothing decoded.
                System.Threading.Thread.Sleep(100);

                // The loop ends as soon as the input buffer is empty between reads; after each
                // frame, a 50 ms pause lets further bytes arrive.
                while (mSerialPort.BytesToRead > 0)
                {
                    indata = mSerialPort.Read(mCommand, 0, 8);
                    if ((Trace || trace) && indata > 0)
                    {
                        // Only frames with one of these four byte-2 values are logged, although
                        // six values are decoded below.
                        if (mCommand[2] == 0xB4 || mCommand[2] == 0xB8 || mCommand[2] == 0xC4 || mCommand[2] == 0xDC)
                        {
                            string text = string.Empty;
                            for (int x = 0; x < indata; x++)
                                text = text + mCommand[x].ToString() + " ";
                            LogMfc.Debug("Read  " + text);
                        }
                    }

                    // Each frame is matched on byte 2; a frame matching none of the six values is
                    // skipped, and a zero-length read matches none.
                    if (indata > 0 && mCommand[2] == 0xB4)
                    {
                        if (p.Trace)
                        {
                            LogMfc.Debug("Fälttiming CommandTypes.P0");
                        }
                        GetZaehlerAlarmL1Values(p, result, mCommand[3], mCommand[4], mCommand[5]);
                        // Byte 6 of this frame is kept in sw4 and becomes the low byte of the next
                        // counter.
                        sw4 = mCommand[6];
                    }
                    if (indata > 0 && mCommand[2] == 0xB8)
                    {
                        if (p.Trace)
                        {
                            LogMfc.Debug("CommandTypes.P1");
                        }
                        // The counter is assembled as sw4 from the previous frame, plus 256 * byte
                        // 3, plus 65536 * byte 4; if no earlier frame in this call set sw4, the
                        // low byte is 0.
                        GetZaehlerAlarmL2Values(p, result, sw4, mCommand[3], mCommand[4]);
                        sw4 = mCommand[6];
                    }
                    if (indata > 0 && mCommand[2] == 0xBC)
                    {
                        if (p.Trace)
                        {
                            LogMfc.Debug("CommandTypes.P2");
                        }
                        // Same carry: the low byte comes from sw4, then bytes 3 and 4. Bytes 5 and
                        // 6 are kept for the next frame's counter.
                        GetZaehlerGruppe1Values(p, result, sw4, mCommand[3], mCommand[4]);
                        sw4 = mCommand[5];
                        sw7 = mCommand[6];
                    }
                    if (indata > 0 && mCommand[2] == 0xC0)
                    {
                        if (p.Trace)
                        {
                            LogMfc.Debug("CommandTypes.P4_1");
                        }
                        // GetZaehlerGruppe2Values receives sw4, sw7 and byte 3 as low, middle and
                        // high byte; sw4 = 16, sw7 = 2 and byte 3 = 1 give 16 + 512 + 65536 =
                        // 66064.
                        GetZaehlerGruppe2Values(p, result, sw4, sw7, mCommand[3]);
                        if (p.Trace)
                        {
                            LogMfc.Debug("CommandTypes.P4_2");
                        }
                        // Bytes 4 to 6 of the same frame form a second, complete three-byte
                        // counter.
                        GetZaehlerGruppe3Values(p, result, mCommand[4], mCommand[5], mCommand[6]);
                        // The carries are reset, so a later frame cannot reuse bytes from this
                        // sequence.
                        sw4 = 0;
                        sw7 = 0;
                    }
                    if (indata > 0 && mCommand[2] == 0xC4)
                    {
                        if (p.Trace)
                        {
                            LogMfc.Debug("CommandTypes.P5");
                        }
                        GetZaehlerStoerungValues(p, result, mCommand[3], mCommand[4], mCommand[5]);
                    }
                    if (indata > 0 && mCommand[2] == 0xDC)
                    {
                        if (p.Trace)
                        {
                            LogMfc.Debug("CommandTypes.P6");
                        }
                        GetGeräteBetriebCounter(p, result, mCommand[3], mCommand[4]);
                    }
                    System.Threading.Thread.Sleep(50);
                }
            }
            catch (Exception ex)
            {
                // A read exception ends the loop; counters decoded from earlier frames stay
                // written, and mMustReConnect is not set.
                result = ResultInfo.Add(result, new ResultInfo(ex, "mSerialPort.Read, skickat:"));
                if (Trace || trace)
                {
                    LogMfc.Debug("Read, exception=" + ex.Message);
                }
                return result;
            }
            // Returns the starting OK unless an exception occurred; the decoders in the loop do
            // not change this local result.
            return result;
        }
        #endregion

        #region P0

        /// <summary>
        /// Decodes byte 5 of the 0x00 reply: bits 0 to 4 switch Linie1Active, Linie2Active,
        /// Group1Active, Group2Active and Group3Active. Most other decoders are gated by these
        /// flags, so they use whatever the flags currently hold.
        /// </summary>
        private void GetKontaktorControllerValues(DundHPortMfc p, ResultInfo result, byte a)
        {
            SetE(p.Linie1Active, Bits.IsBitSet(a, 0), result);
            SetE(p.Linie2Active, Bits.IsBitSet(a, 1), result);
            SetE(p.Group1Active, Bits.IsBitSet(a, 2), result);
            SetE(p.Group2Active, Bits.IsBitSet(a, 3), result);
            SetE(p.Group3Active, Bits.IsBitSet(a, 4), result);

            if (p.Trace)
            {
                LogMfc.Debug("Linie1Active=" + p.Linie1Active.Value.HasValueGT0.ToString() + " Linie2Active=" + p.Linie2Active.Value.HasValueGT0.ToString());
                LogMfc.Debug("Group1Active=" + p.Group1Active.Value.HasValueGT0.ToString() + " Group2Active=" + p.Group2Active.Value.HasValueGT0.ToString() + " Group3Active=" + p.Group3Active.Value.HasValueGT0.ToString());
            }
        }

        #endregion

        #region 1_5

        /// <summary>
        /// Decodes the 0x05 reply. Which bits mean what depends on ConfigType, and connectors of
        /// inactive Groups or Linien are left unchanged.
        /// </summary>
        private void GetKanal1Values(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            DundHPortMfc.ErrorControllerValues t;
            int i;

            var controller = p.ConfigType;
            switch (controller)
            {
                case 0:
                    {
                        if (p.Group1Active.Value.HasValueGT0)
                        {
                            // Two bits give a three-state value: bit 0 set gives 2, otherwise bit
                            // 1 set gives 1, otherwise 0. With both bits set, bit 0 wins and the
                            // value is 2.
                            i = 0;
                            if (Bits.IsBitSet(a, 0))
                                i = 2;
                            else if (Bits.IsBitSet(a, 1))
                                i = 1;
                            SetE(p.G1StatusLaufrichtung, i, result);
                        }

                        if (p.Group2Active.Value.HasValueGT0)
                        {
                            i = 0;
                            if (Bits.IsBitSet(a, 2))
                                i = 2;
                            else if (Bits.IsBitSet(a, 3))
                                i = 1;
                            SetE(p.G2StatusLaufrichtung, i, result);
                        }

                        if (p.Group3Active.Value.HasValueGT0)
                        {
                            i = 0;
                            if (Bits.IsBitSet(a, 4))
                                i = 2;
                            else if (Bits.IsBitSet(a, 5))
                                i = 1;
                            SetE(p.G3StatusLaufrichtung, i, result);
                        }

                        // StatusServiceTimerOn and StoerungNetzausfall are written regardless of
                        // the active flags; the Linie alarms below are gated.
                        SetE(p.StatusServiceTimerOn, Bits.IsBitSet(a, 6), result);
                        SetE(p.StoerungNetzausfall, Bits.IsBitSet(b, 1), result);
                        if (p.Linie1Active.Value.HasValueGT0)
                        {
                            SetE(p.L1AlarmRM, Bits.IsBitSet(b, 2), result);
                            SetE(p.L1AlarmRT, Bits.IsBitSet(b, 3), result);
                            SetE(p.L1AlarmBUS, Bits.IsBitSet(b, 4), result);
                        }
                        if (p.Linie2Active.Value.HasValueGT0)
                        {
                            SetE(p.L2AlarmRM, Bits.IsBitSet(b, 5), result);
                            SetE(p.L2AlarmRT, Bits.IsBitSet(b, 6), result);
                            SetE(p.L2AlarmBUS, Bits.IsBitSet(b, 7), result);
                        }

                        // ErrorController is read back and changed bit by bit, so bits this reply
                        // does not carry keep their stored value; a stored null counts as 0.
                        t = (DundHPortMfc.ErrorControllerValues)(int)(p.ErrorController.Value.HasValue ? p.ErrorController.Value.Value : 0d);
                        // Bit 1 of byte c is copied into bit 5, and bit 0 is copied inverted into
                        // bit 8. Example: stored 0 and c = 0 give bit 8 only, so 256 is stored; c
                        // = 3 gives bit 5 only, so 32.
                        if (!Bits.IsBitSet(c, 1))
                            t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (5)));
                        else
                            t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (5)));
                        if (Bits.IsBitSet(c, 0))
                            t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (8)));
                        else
                            t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (8)));
                        SetE(p.ErrorController, (double)(int)t, result);
                    }
                    break;
                // ConfigType 1 writes neither StatusServiceTimerOn nor ErrorController here, and
                // the Linie1 alarms are written without checking Linie1Active.
                case 1:
                    {
                        if (p.Group1Active.Value.HasValueGT0)
                        {
                            i = 0;
                            if (Bits.IsBitSet(a, 0))
                                i = 2;
                            else if (Bits.IsBitSet(a, 1))
                                i = 1;
                            SetE(p.G1StatusLaufrichtung, i, result);
                        }

                        if (p.Group2Active.Value.HasValueGT0)
                        {
                            i = 0;
                            if (Bits.IsBitSet(a, 2))
                                i = 2;
                            else if (Bits.IsBitSet(a, 3))
                                i = 1;
                            SetE(p.G2StatusLaufrichtung, i, result);
                        }

                        if (p.Group3Active.Value.HasValueGT0)
                        {
                            i = 0;
                            if (Bits.IsBitSet(a, 4))
                                i = 2;
                            else if (Bits.IsBitSet(a, 5))
                                i = 1;
                            SetE(p.G3StatusLaufrichtung, i, result);
                        }

                        // For ConfigType 1, only the RM alarm of Linie2 is decoded here.
                        SetE(p.StoerungNetzausfall, Bits.IsBitSet(b, 1), result);
                        SetE(p.L1AlarmRM, Bits.IsBitSet(b, 2), result);
                        SetE(p.L1AlarmRT, Bits.IsBitSet(b, 3), result);
                        SetE(p.L1AlarmBUS, Bits.IsBitSet(b, 4), result);
                        if (p.Linie2Active.Value.HasValueGT0)
                        {
                            SetE(p.L2AlarmRM, Bits.IsBitSet(b, 5), result);
                        }
                    }
                    break;
            }
        }

        #endregion

        #region 1_1

        /// <summary>
        /// Decodes the 0x01 reply into the DIL bit fields. Each field is read back and only the
        /// mapped bits are replaced, and the mapping differs between ConfigType 0 and 1.
        /// </summary>
        private void GetLinie1Values(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c, byte d)
        {
            DundHPortMfc.DILG1Values g;
            DundHPortMfc.DILZentraleValues z;
            DundHPortMfc.DILL1Values l;

            var controller = p.ConfigType;
            switch (controller)
            {
                case 0:
                    {
                        if (p.Group1Active.Value.HasValueGT0)
                        {
                            // For ConfigType 0, each Group byte maps bits 0 to 3 straight across,
                            // bits 4, 5 and 6 to bits 5, 6 and 7, and bit 7 to bit 4.
                            g = (DundHPortMfc.DILG1Values)(int)(p.G1DIL.Value.HasValue ? p.G1DIL.Value.Value : 0d);
                            if (!Bits.IsBitSet(a, 0))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (0)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (0)));
                            if (!Bits.IsBitSet(a, 1))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (1)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (1)));
                            if (!Bits.IsBitSet(a, 2))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (2)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (2)));
                            if (!Bits.IsBitSet(a, 3))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (3)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (3)));
                            if (!Bits.IsBitSet(a, 4))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (5)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (5)));
                            if (!Bits.IsBitSet(a, 5))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (6)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (6)));
                            if (!Bits.IsBitSet(a, 6))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (7)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (7)));
                            // Example: stored 0 and a = 0x80 set only bit 4, so G1DIL becomes 16;
                            // a = 0x10 sets bit 5 instead, giving 32.
                            if (!Bits.IsBitSet(a, 7))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (4)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (4)));
                            SetE(p.G1DIL, (double)(int)g, result);
                        }

                        if (p.Group2Active.Value.HasValueGT0)
                        {
                            // Group2 uses byte b and Group3 byte c, with the same mapping as
                            // Group1, all stored in the DILG1Values layout.
                            g = (DundHPortMfc.DILG1Values)(int)(p.G2DIL.Value.HasValue ? p.G2DIL.Value.Value : 0d);
                            if (!Bits.IsBitSet(b, 0))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (0)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (0)));
                            if (!Bits.IsBitSet(b, 1))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (1)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (1)));
                            if (!Bits.IsBitSet(b, 2))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (2)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (2)));
                            if (!Bits.IsBitSet(b, 3))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (3)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (3)));
                            if (!Bits.IsBitSet(b, 4))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (5)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (5)));
                            if (!Bits.IsBitSet(b, 5))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (6)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (6)));
                            if (!Bits.IsBitSet(b, 6))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (7)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (7)));
                            if (!Bits.IsBitSet(b, 7))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (4)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (4)));
                            SetE(p.G2DIL, (double)(int)g, result);
                        }

                        if (p.Group3Active.Value.HasValueGT0)
                        {
                            g = (DundHPortMfc.DILG1Values)(int)(p.G3DIL.Value.HasValue ? p.G3DIL.Value.Value : 0d);
                            if (!Bits.IsBitSet(c, 0))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (0)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (0)));
                            if (!Bits.IsBitSet(c, 1))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (1)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (1)));
                            if (!Bits.IsBitSet(c, 2))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (2)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (2)));
                            if (!Bits.IsBitSet(c, 3))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (3)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (3)));
                            if (!Bits.IsBitSet(c, 4))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (5)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (5)));
                            if (!Bits.IsBitSet(c, 5))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (6)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (6)));
                            if (!Bits.IsBitSet(c, 6))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (7)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (7)));
                            if (!Bits.IsBitSet(c, 7))
                                g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (4)));
                            else
                                g = (DundHPortMfc.DILG1Values)((int)g | (1 << (4)));
                            SetE(p.G3DIL, (double)(int)g, result);
                        }

                        // DILZentrale is updated on every ConfigType 0 reply, regardless of the
                        // active flags: bits 0 to 3 go straight across, bit 5 to 6, bit 6 to 5 and
                        // bit 7 to 4.
                        z = (DundHPortMfc.DILZentraleValues)(int)(p.DILZentrale.Value.HasValue ? p.DILZentrale.Value.Value : 0d);
                        if (!Bits.IsBitSet(d, 0))
                            z = (DundHPortMfc.DILZentraleValues)((int)z & ~(1 << (0)));
                        else
                            z = (DundHPortMfc.DILZentraleValues)((int)z | (1 << (0)));
                        if (!Bits.IsBitSet(d, 1))
                            z = (DundHPortMfc.DILZentraleValues)((int)z & ~(1 << (1)));
                        else
                            z = (DundHPortMfc.DILZentraleValues)((int)z | (1 << (1)));
                        if (!Bits.IsBitSet(d, 2))
                            z = (DundHPortMfc.DILZentraleValues)((int)z & ~(1 << (2)));
                        else
                            z = (DundHPortMfc.DILZentraleValues)((int)z | (1 << (2)));
                        if (!Bits.IsBitSet(d, 3))
                            z = (DundHPortMfc.DILZentraleValues)((int)z & ~(1 << (3)));
                        else
                            z = (DundHPortMfc.DILZentraleValues)((int)z | (1 << (3)));
                        if (!Bits.IsBitSet(d, 5))
                            z = (DundHPortMfc.DILZentraleValues)((int)z & ~(1 << (6)));
                        else
                            z = (DundHPortMfc.DILZentraleValues)((int)z | (1 << (6)));
                        if (!Bits.IsBitSet(d, 6))
                            z = (DundHPortMfc.DILZentraleValues)((int)z & ~(1 << (5)));
                        else
                            z = (DundHPortMfc.DILZentraleValues)((int)z | (1 << (5)));
                        if (!Bits.IsBitSet(d, 7))
                            z = (DundHPortMfc.DILZentraleValues)((int)z & ~(1 << (4)));
                        else
                            z = (DundHPortMfc.DILZentraleValues)((int)z | (1 << (4)));
                        SetE(p.DILZentrale, (double)(int)z, result);
                        // Bit 4 of byte d is not part of DILZentrale; it is stored inverted, so a
                        // cleared bit sets StoerungErdschluss.
                        SetE(p.StoerungErdschluss, !Bits.IsBitSet(d, 4), result);
                    }
                    break;
                case 1:
                    {
                        // For ConfigType 1, all data comes from byte a. Bits 0, 2, 3, 4 and 5 go
                        // to G1DIL bits 6, 4, 3, 0 and 1; bit 1 goes to L1DIL bit 2, and bit 6 to
                        // DILZentrale bit 2.
                        g = (DundHPortMfc.DILG1Values)(int)(p.G1DIL.Value.HasValue ? p.G1DIL.Value.Value : 0d);
                        if (!Bits.IsBitSet(a, 0))
                            g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (6)));
                        else
                            g = (DundHPortMfc.DILG1Values)((int)g | (1 << (6)));
                        if (!Bits.IsBitSet(a, 2))
                            g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (4)));
                        else
                            g = (DundHPortMfc.DILG1Values)((int)g | (1 << (4)));
                        if (!Bits.IsBitSet(a, 3))
                            g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (3)));
                        else
                            g = (DundHPortMfc.DILG1Values)((int)g | (1 << (3)));
                        if (!Bits.IsBitSet(a, 4))
                            g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (0)));
                        else
                            g = (DundHPortMfc.DILG1Values)((int)g | (1 << (0)));
                        if (!Bits.IsBitSet(a, 5))
                            g = (DundHPortMfc.DILG1Values)((int)g & ~(1 << (1)));
                        else
                            g = (DundHPortMfc.DILG1Values)((int)g | (1 << (1)));

                        l = (DundHPortMfc.DILL1Values)(int)(p.L1DIL.Value.HasValue ? p.L1DIL.Value.Value : 0d);
                        if (!Bits.IsBitSet(a, 1))
                            l = (DundHPortMfc.DILL1Values)((int)l & ~(1 << (2)));
                        else
                            l = (DundHPortMfc.DILL1Values)((int)l | (1 << (2)));

                        z = (DundHPortMfc.DILZentraleValues)(int)(p.DILZentrale.Value.HasValue ? p.DILZentrale.Value.Value : 0d);
                        if (!Bits.IsBitSet(a, 6))
                            z = (DundHPortMfc.DILZentraleValues)((int)z & ~(1 << (2)));
                        else
                            z = (DundHPortMfc.DILZentraleValues)((int)z | (1 << (2)));

                        // All three fields are written after the whole mapping, without checking
                        // the active flags.
                        SetE(p.G1DIL, (double)(int)g, result);
                        SetE(p.L1DIL, (double)(int)l, result);
                        SetE(p.DILZentrale, (double)(int)z, result);
                    }
                    break;
            }
        }

        #endregion

        #region 1_2

        /// <summary>
        /// Decodes the 0x02 reply. ConfigType 0 reads byte a for Linie1 and byte b for Linie2;
        /// ConfigType 1 uses byte a for Linie1 status and byte b as ErrorController bits.
        /// </summary>
        private void GetLinie2Values(DundHPortMfc p, ResultInfo result, byte a, byte b)
        {
            DundHPortMfc.ErrorControllerValues t;
            DundHPortMfc.DILL1Values l;

            var controller = p.ConfigType;
            switch (controller)
            {
                case 0:
                    {
                        if (p.Linie1Active.Value.HasValueGT0)
                        {
                            SetE(p.L1StatusReset, Bits.IsBitSet(a, 0), result);
                            // The Schluss alarm is the inverse of bit 1: a cleared bit raises it.
                            SetE(p.L1AlarmSchluss, !Bits.IsBitSet(a, 1), result);
                            SetE(p.L1StatusRTZUTaste, Bits.IsBitSet(a, 2), result);
                            // Bits 4 to 7 of the byte replace bits 1 to 4 of the stored L1DIL; its
                            // bit 0 and higher bits are kept.
                            l = (DundHPortMfc.DILL1Values)(int)(p.L1DIL.Value.HasValue ? p.L1DIL.Value.Value : 0d);
                            if (!Bits.IsBitSet(a, 4))
                                l = (DundHPortMfc.DILL1Values)((int)l & ~(1 << (1)));
                            else
                                l = (DundHPortMfc.DILL1Values)((int)l | (1 << (1)));
                            if (!Bits.IsBitSet(a, 5))
                                l = (DundHPortMfc.DILL1Values)((int)l & ~(1 << (2)));
                            else
                                l = (DundHPortMfc.DILL1Values)((int)l | (1 << (2)));
                            if (!Bits.IsBitSet(a, 6))
                                l = (DundHPortMfc.DILL1Values)((int)l & ~(1 << (3)));
                            else
                                l = (DundHPortMfc.DILL1Values)((int)l | (1 << (3)));
                            if (!Bits.IsBitSet(a, 7))
                                l = (DundHPortMfc.DILL1Values)((int)l & ~(1 << (4)));
                            else
                                l = (DundHPortMfc.DILL1Values)((int)l | (1 << (4)));
                            SetE(p.L1DIL, (double)(int)l, result);
                        }

                        if (p.Linie2Active.Value.HasValueGT0)
                        {
                            SetE(p.L2StatusReset, Bits.IsBitSet(b, 0), result);
                            SetE(p.L2AlarmSchluss, !Bits.IsBitSet(b, 1), result);
                            SetE(p.L2StatusRTZUTaste, Bits.IsBitSet(b, 2), result);
                            l = (DundHPortMfc.DILL1Values)(int)(p.L2DIL.Value.HasValue ? p.L2DIL.Value.Value : 0d);
                            if (!Bits.IsBitSet(b, 4))
                                l = (DundHPortMfc.DILL1Values)((int)l & ~(1 << (1)));
                            else
                                l = (DundHPortMfc.DILL1Values)((int)l | (1 << (1)));
                            if (!Bits.IsBitSet(b, 5))
                                l = (DundHPortMfc.DILL1Values)((int)l & ~(1 << (2)));
                            else
                                l = (DundHPortMfc.DILL1Values)((int)l | (1 << (2)));
                            if (!Bits.IsBitSet(b, 6))
                                l = (DundHPortMfc.DILL1Values)((int)l & ~(1 << (3)));
                            else
                                l = (DundHPortMfc.DILL1Values)((int)l | (1 << (3)));
                            if (!Bits.IsBitSet(b, 7))
                                l = (DundHPortMfc.DILL1Values)((int)l & ~(1 << (4)));
                            else
                                l = (DundHPortMfc.DILL1Values)((int)l | (1 << (4)));
                            SetE(p.L2DIL, (double)(int)l, result);
                        }
                    }
                    break;
                case 1:
                    {
                        // Here L1StatusAbgeschaltet is the inverse of bit 0.
                        SetE(p.L1StatusAbgeschaltet, !Bits.IsBitSet(a, 0), result);
                        SetE(p.StatusServiceNotwendig, Bits.IsBitSet(a, 1), result);
                        SetE(p.L1StatusRTZUTaste, Bits.IsBitSet(a, 2), result);

                        // Byte b is copied bit for bit into bits 0 to 7 of ErrorController, and
                        // bits 8 and above are kept. Example: stored 256 and b = 0x05 give 256 + 5
                        // = 261.
                        t = (DundHPortMfc.ErrorControllerValues)(int)(p.ErrorController.Value.HasValue ? p.ErrorController.Value.Value : 0d);
                        if (!Bits.IsBitSet(b, 0))
                            t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (0)));
                        else
                            t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (0)));
                        if (!Bits.IsBitSet(b, 1))
                            t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (1)));
                        else
                            t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (1)));
                        if (!Bits.IsBitSet(b, 2))
                            t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (2)));
                        else
                            t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (2)));
                        if (!Bits.IsBitSet(b, 3))
                            t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (3)));
                        else
                            t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (3)));
                        if (!Bits.IsBitSet(b, 4))
                            t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (4)));
                        else
                            t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (4)));
                        if (!Bits.IsBitSet(b, 5))
                            t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (5)));
                        else
                            t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (5)));
                        if (!Bits.IsBitSet(b, 6))
                            t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (6)));
                        else
                            t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (6)));
                        if (!Bits.IsBitSet(b, 7))
                            t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (7)));
                        else
                            t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (7)));
                        SetE(p.ErrorController, (double)(int)t, result);
                    }
                    break;
            }
        }

        #endregion

        #region 1_4

        /// <summary>
        /// Decodes the 0x04 reply into wire-fault, direction, reset, OK and alarm connectors. For
        /// ConfigType 0, each Group and Linie is gated by its active flag; ConfigType 1 writes no
        /// Group2, Group3 or Linie2 connector and gates nothing.
        /// </summary>
        private void GetGruppeValues(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            int i;

            var controller = p.ConfigType;
            switch (controller)
            {
                case 0:
                    {
                        if (p.Group1Active.Value.HasValueGT0)
                        {
                            // The wire fault is raised when bit 0 is cleared.
                            SetE(p.G1AlarmWireFault, !Bits.IsBitSet(a, 0), result);
                            // The direction value is ordered the other way from GetKanal1Values:
                            // bit 1 gives 1, otherwise bit 2 gives 2, otherwise 0. With both bits
                            // set, the value is 1.
                            i = 0;
                            if (Bits.IsBitSet(a, 1))
                                i = 1;
                            else if (Bits.IsBitSet(a, 2))
                                i = 2;
                            SetE(p.G1StatusLTLaufrichtung, i, result);
                        }

                        if (p.Linie1Active.Value.HasValueGT0)
                        {
                            SetE(p.L1StatusReset, Bits.IsBitSet(a, 3), result);
                            SetE(p.L1StatusOk, Bits.IsBitSet(a, 6), result);
                        }

                        if (p.Linie2Active.Value.HasValueGT0)
                        {
                            SetE(p.L2StatusReset, Bits.IsBitSet(a, 4), result);
                            SetE(p.L2StatusOk, Bits.IsBitSet(a, 7), result);
                        }

                        SetE(p.AlarmTemperatur, Bits.IsBitSet(a, 5), result);

                        if (p.Group2Active.Value.HasValueGT0)
                        {
                            SetE(p.G2AlarmWireFault, !Bits.IsBitSet(b, 0), result);
                            i = 0;
                            if (Bits.IsBitSet(b, 1))
                                i = 1;
                            else if (Bits.IsBitSet(b, 2))
                                i = 2;
                            SetE(p.G2StatusLTLaufrichtung, i, result);
                        }

                        if (p.Group3Active.Value.HasValueGT0)
                        {
                            SetE(p.G3AlarmWireFault, !Bits.IsBitSet(b, 4), result);
                            i = 0;
                            if (Bits.IsBitSet(b, 5))
                                i = 1;
                            else if (Bits.IsBitSet(b, 6))
                                i = 2;
                            SetE(p.G3StatusLTLaufrichtung, i, result);
                        }

                        // Byte c carries the per-Group and per-Linie alarms; StatusZentraleOk from
                        // bit 7 is written in any case.
                        if (p.Group3Active.Value.HasValueGT0)
                        {
                            SetE(p.G3Alarm, Bits.IsBitSet(c, 2), result);
                        }

                        if (p.Linie1Active.Value.HasValueGT0)
                        {
                            SetE(p.L1Alarm, Bits.IsBitSet(c, 0), result);
                            SetE(p.L1AlarmBruch, Bits.IsBitSet(c, 3), result);
                            SetE(p.L1AlarmSchluss, Bits.IsBitSet(c, 4), result);
                        }

                        if (p.Linie2Active.Value.HasValueGT0)
                        {
                            SetE(p.L2Alarm, Bits.IsBitSet(c, 1), result);
                            SetE(p.L2AlarmBruch, Bits.IsBitSet(c, 5), result);
                            SetE(p.L2AlarmSchluss, Bits.IsBitSet(c, 6), result);
                        }

                        SetE(p.StatusZentraleOk, Bits.IsBitSet(c, 7), result);
                    }
                    break;
                // For ConfigType 1, StoerungErdschluss is set when bit 4 of byte a is set, unlike
                // the inverted reading in GetLinie1Values for ConfigType 0.
                case 1:
                    {
                        SetE(p.G1AlarmWireFault, !Bits.IsBitSet(a, 0), result);
                        i = 0;
                        if (Bits.IsBitSet(a, 1))
                            i = 1;
                        else if (Bits.IsBitSet(a, 2))
                            i = 2;
                        SetE(p.G1StatusLTLaufrichtung, i, result);
                        SetE(p.L1StatusReset, Bits.IsBitSet(a, 3), result);
                        SetE(p.StoerungErdschluss, Bits.IsBitSet(a, 4), result);
                        SetE(p.AlarmTemperatur, Bits.IsBitSet(a, 5), result);
                        SetE(p.L1StatusOk, Bits.IsBitSet(a, 6), result);
                        SetE(p.L1Alarm, Bits.IsBitSet(c, 0), result);
                        SetE(p.L1AlarmBruch, Bits.IsBitSet(c, 3), result);
                        SetE(p.L1AlarmSchluss, Bits.IsBitSet(c, 4), result);
                        SetE(p.StatusZentraleOk, Bits.IsBitSet(c, 7), result);
                    }
                    break;
            }
        }

        #endregion

        #region 1_6

        /// <summary>
        /// Decodes the 0x06 reply: AkkuStatus is the first set bit of byte a in a fixed order, and
        /// bytes b and c are scaled from their 0 to 255 range.
        /// </summary>
        private void GetAkkuValues(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            int i;
            byte controller = p.ConfigType;
            switch (controller)
            {
                case 0:
                    {
                        // Bits are tested in the order 2, 6, 5, 1, 3 and give 1 to 5; the first
                        // set bit wins, and if none is set the result is 0. Example: a = 0x44 has
                        // bits 2 and 6 set and gives 1.
                        i = 0;
                        if (Bits.IsBitSet(a, 2))
                            i = 1;
                        else if (Bits.IsBitSet(a, 6))
                            i = 2;
                        else if (Bits.IsBitSet(a, 5))
                            i = 3;
                        else if (Bits.IsBitSet(a, 1))
                            i = 4;
                        else if (Bits.IsBitSet(a, 3))
                            i = 5;
                        SetE(p.AkkuStatus, i, result);
                        // Both raw bytes are scaled so that 255 maps to 30: b = 204 gives 204 * 30
                        // / 255 = 24. SetE then checks the result against the connector range.
                        SetE(p.AkkuSpannungLeerlauf, b * 30d / 255d, result);
                        SetE(p.AkkuSpannung, c * 30d / 255d, result);
                    }
                    break;
                case 1:
                    {
                        i = 0;
                        if (Bits.IsBitSet(a, 2))
                            i = 1;
                        else if (Bits.IsBitSet(a, 6))
                            i = 2;
                        else if (Bits.IsBitSet(a, 5))
                            i = 3;
                        else if (Bits.IsBitSet(a, 1))
                            i = 4;
                        SetE(p.AkkuStatus, i, result);
                        // ConfigType 1 uses only byte c, with 255 mapping to 15.6383, and does not
                        // write AkkuSpannungLeerlauf. Bit 3 is not in the status order here, so
                        // the status ranges from 0 to 4.
                        SetE(p.AkkuSpannung, c * 15.6383 / 255d, result);
                    }
                    break;
            }
        }

        /// <summary>
        /// Used by the streaming 0x07 read for frames whose byte 2 is 0xDC, and only for ConfigType
        /// 0.
        /// </summary>
        private void GetGeräteBetriebCounter(DundHPortMfc p, ResultInfo result, byte a, byte b)
        {
            double value;
            bool enabled;

            if (p.ConfigType != 0)
            {
                return;
            }

            // The timer value is twice the raw byte, so a = 45 gives 90, and the range is 0 to
            // 510.
            value = a * 2;
            enabled = Bits.IsBitSet(b, 0);

            if (p.Trace)
            {
                LogMfc.Debug("a = " + a.ToString() + " b = " + b.ToString() + " timer = " + value.ToString());
            }

            SetE(p.StatusServiceTimer, value, result);
            SetE(p.StatusServiceTimerOn, enabled, result);
            // StatusServiceNotwendig is raised only when the timer is enabled and has reached
            // exactly 0.
            SetE(p.StatusServiceNotwendig, enabled && value == 0, result);
        }

        #endregion

        #region 1_9

        /// <summary>
        /// Decodes the 0x09 reply, which GetPortValue only requests for ConfigType 0; the early
        /// return makes any other call do nothing.
        /// </summary>
        private void GetCounteringfigValues(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            DundHPortMfc.ErrorControllerValues t;

            if (p.ConfigType != 0)
            {
                return;
            }

            if (p.Linie1Active.Value.HasValueGT0)
            {
                if (p.Trace)
                {
                    LogMfc.Debug("a = " + a.ToString());
                }
                // For each active Linie, bits 0 to 3 give the RM and RT break and short faults,
                // and bit 5 gives the Abgeschaltet status; Linie1 reads byte a and Linie2 byte b.
                SetE(p.L1StoerungRMLeitungsbruch, Bits.IsBitSet(a, 0), result);
                SetE(p.L1StoerungRMKurzschluss, Bits.IsBitSet(a, 1), result);
                SetE(p.L1StoerungRTLeitungsbruch, Bits.IsBitSet(a, 2), result);
                SetE(p.L1StoerungRTKurzschluss, Bits.IsBitSet(a, 3), result);
                SetE(p.L1StatusAbgeschaltet, Bits.IsBitSet(a, 5), result);
            }

            if (p.Linie2Active.Value.HasValueGT0)
            {
                if (p.Trace)
                {
                    LogMfc.Debug("L2 a = " + a.ToString());
                }
                SetE(p.L2StoerungRMLeitungsbruch, Bits.IsBitSet(b, 0), result);
                SetE(p.L2StoerungRMKurzschluss, Bits.IsBitSet(b, 1), result);
                SetE(p.L2StoerungRTLeitungsbruch, Bits.IsBitSet(b, 2), result);
                SetE(p.L2StoerungRTKurzschluss, Bits.IsBitSet(b, 3), result);
                SetE(p.L2StatusAbgeschaltet, Bits.IsBitSet(b, 5), result);
            }

            if (p.Trace)
            {
                LogMfc.Debug("Zentrale a = " + a.ToString());
            }
            // Byte c is used regardless of the active flags: bits 2 and 5 go straight to the
            // faults, and bits 3 and 4 go into ErrorController bits 0 and 5.
            SetE(p.StoerungNetzausfall, Bits.IsBitSet(c, 2), result);
            SetE(p.StoerungErdschluss, Bits.IsBitSet(c, 5), result);

            // The read-modify-write keeps every other ErrorController bit, including bit 8 from
            // GetKanal1Values. Example: stored 256 and c = 0x18 give 256 + 1 + 32 = 289.
            t = (DundHPortMfc.ErrorControllerValues)(int)(p.ErrorController.Value.HasValue ? p.ErrorController.Value.Value : 0d);
            if (!Bits.IsBitSet(c, 3))
                t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (0)));
            else
                t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (0)));
            if (!Bits.IsBitSet(c, 4))
                t = (DundHPortMfc.ErrorControllerValues)((int)t & ~(1 << (5)));
            else
                t = (DundHPortMfc.ErrorControllerValues)((int)t | (1 << (5)));
            SetE(p.ErrorController, (double)(int)t, result);
        }

        #endregion

        #region P7 Zähler

        /// <summary>
        /// The counter decoders in this region only run for ConfigType 0 and combine three bytes
        /// with a as the lowest: value = a + 256 * b + 65536 * c. Example: a = 0x10, b = 0x02 and c
        /// = 0x01 give 16 + 512 + 65536 = 66064, and the largest possible value is 16777215.
        /// </summary>
        private void GetZaehlerAlarmL1Values(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            double value;

            if (p.ConfigType != 0)
            {
                return;
            }

            value = c * 256 * 256 + b * 256 + a;
            if (p.Trace)
            {
                LogMfc.Debug("a = " + a.ToString() + " b = " + b.ToString() + " c = " + c.ToString() + " value = " + value.ToString());
            }
            // The value goes through SetE, so a value outside the connector's Min..Max range is
            // replaced by a ValueOutOfRange null reason.
            SetE(p.ZaehlerAlarmL1, value, result);
        }

        /// <summary>
        /// Called with the carried sw4 as its low byte, so its value depends on the frame before
        /// it.
        /// </summary>
        private void GetZaehlerAlarmL2Values(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            double value;

            if (p.ConfigType != 0)
            {
                return;
            }

            value = c * 256 * 256 + b * 256 + a;
            if (p.Trace)
            {
                LogMfc.Debug("a = " + a.ToString() + " b = " + b.ToString() + " c = " + c.ToString() + " value = " + value.ToString());
            }
            SetE(p.ZaehlerAlarmL2, value, result);
        }

        private void GetZaehlerGruppe1Values(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            double value;

            if (p.ConfigType != 0)
            {
                return;
            }

            value = c * 256 * 256 + b * 256 + a;
            if (p.Trace)
            {
                LogMfc.Debug("a = " + a.ToString() + " b = " + b.ToString() + " c = " + c.ToString() + " value = " + value.ToString());
            }
            SetE(p.ZaehlerGruppe1, value, result);
        }

        /// <summary>
        /// Receives bytes from two frames: the low and middle bytes carried in sw4 and sw7, and the
        /// high byte from byte 3 of the 0xC0 frame.
        /// </summary>
        private void GetZaehlerGruppe2Values(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            double value;

            if (p.ConfigType != 0)
            {
                return;
            }

            value = c * 256 * 256 + b * 256 + a;
            if (p.Trace)
            {
                LogMfc.Debug("a = " + a.ToString() + " b = " + b.ToString() + " c = " + c.ToString() + " value = " + value.ToString());
            }
            SetE(p.ZaehlerGruppe2, value, result);
        }

        private void GetZaehlerGruppe3Values(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            double value;

            if (p.ConfigType != 0)
            {
                return;
            }

            value = c * 256 * 256 + b * 256 + a;
            if (p.Trace)
            {
                LogMfc.Debug("a = " + a.ToString() + " b = " + b.ToString() + " c = " + c.ToString() + " value = " + value.ToString());
            }
            SetE(p.ZaehlerGruppe3, value, result);
        }

        /// <summary>
        /// Fed from a single 0xC4 frame, bytes 3 to 5.
        /// </summary>
        private void GetZaehlerStoerungValues(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            double value;

            if (p.ConfigType != 0)
            {
                return;
            }

            value = c * 256 * 256 + b * 256 + a;
            if (p.Trace)
            {
                LogMfc.Debug("a = " + a.ToString() + " b = " + b.ToString() + " c = " + c.ToString() + " value = " + value.ToString());
            }
            SetE(p.ZaehlerStoerung, value, result);
        }

        #endregion

        #region 1_32/33

        /// <summary>
        /// The decoders in this region are the ConfigType 1 counterparts, fed by the 0x32 reads;
        /// each does nothing for other ConfigType values.
        /// </summary>
        private void GetServiceTimerValues(DundHPortMfc p, ResultInfo result, byte a, byte b)
        {
            if (p.ConfigType == 1)
            {
                if (p.Trace)
                {
                    LogMfc.Debug("a = " + a.ToString() + " b = " + b.ToString());
                }
                // Two bytes form the timer, a low and b high, so a = 44 and b = 1 give 300. Unlike
                // GetGeräteBetriebCounter, there is no doubling and no enabled flag.
                SetE(p.StatusServiceTimer, (double)(b * 256 + a), result);
            }
        }

        private void GetDilZaehlerAlarmL1Values(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            if (p.ConfigType == 1)
            {
                if (p.Trace)
                {
                    LogMfc.Debug("a = " + a.ToString() + " b = " + b.ToString() + " c = " + c.ToString());
                }
                // Same three-byte layout as the ConfigType 0 counters, writing to the same
                // ZaehlerAlarmL1 connector.
                SetE(p.ZaehlerAlarmL1, (double)(c * 256 * 256 + b * 256 + a), result);
            }
        }

        /// <summary>
        /// Writes ZaehlerStoerung from the bytes of the reads with a1 = 0x4e, 0x4f and 0x50 in
        /// GetPortValue.
        /// </summary>
        private void GetDilZaehlerStoerungValues(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            if (p.ConfigType == 1)
            {
                if (p.Trace)
                {
                    LogMfc.Debug("a = " + a.ToString() + " b = " + b.ToString() + " c = " + c.ToString());
                }
                SetE(p.ZaehlerStoerung, (double)(c * 256 * 256 + b * 256 + a), result);
            }
        }

        /// <summary>
        /// Writes ZaehlerGruppe1 from the last three 0x32 reads of a ConfigType 1 pass.
        /// </summary>
        private void GetDilZaehlerGruppe1Values(DundHPortMfc p, ResultInfo result, byte a, byte b, byte c)
        {
            if (p.ConfigType == 1)
            {
                if (p.Trace)
                {
                    LogMfc.Debug("a = " + a.ToString() + " b = " + b.ToString() + " c = " + c.ToString());
                }
                SetE(p.ZaehlerGruppe1, (double)(c * 256 * 256 + b * 256 + a), result);
            }
        }

        #endregion

        /// <summary>
        /// SetE.
        /// </summary>
        /// <param name="pin"></param>
        /// <param name="iValue"></param>
        private ResultInfo SetE(PortConnector pin, double iValue, ResultInfo result)
        {
            // Once the result says to stop, the connector gets a NoConnect null reason instead of
            // the decoded value.
            if (result.MustStop)
            {
                pin.SetValueFromPin((DoubleN)NullReasons.NoConnect, false);
                return result;
            }

            // Values outside the connector's Min..Max range are not stored. Instead the connector
            // gets a ValueOutOfRange null reason, and an error naming the value and the module is
            // added.
            if(iValue < pin.Min || iValue > pin.Max)
            {
                pin.SetValueFromPin((DoubleN)NullReasons.ValueOutOfRange, false);
                result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ValueOutOfRange, new string[] { iValue.ToString(), pin.Port.GetModulInfo() }, true));
            }
            else
            {
                pin.SetValueFromPin((DoubleN)iValue, false);
            }

            // The combined result is returned, though the decoders in this class call SetE without
            // using the return value.
            return result;
        }

        /// <summary>
        /// Boolean form: true stores the connector's Max and false its Min, giving 1 and 0 for a
        /// 0..1 connector; both ends lie in range, so no range check is made.
        /// </summary>
        private void SetE(PortConnector pin, bool iValue, ResultInfo result)
        {
            if (result.MustStop)
            {
                pin.SetValueFromPin((DoubleN)NullReasons.NoConnect, false);

                return;
            }
            pin.SetValueFromPin((DoubleN)(iValue ? pin.Max : pin.Min), false);
        }

        private static string QuoteArgument(string value)
        {
            // Wraps the value in double quotes after removing any embedded double quotes, so ab"c
            // becomes "abc"; null is treated like an empty string.
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }
        #endregion

        #region Methods (Not Implemented)

        /// <summary>
        /// Inte gjort.
        /// </summary>
        /// <param name="iOldAddress"></param>
        /// <param name="iNewAddress"></param>
        /// <returns></returns>
        public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            // The members in this region throw NotSupportedException, so callers going through
            // IComPortMfc must not use them for DundH ports.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Inte gjort.
        /// </summary>
        /// <returns></returns>
        public ResultInfo GetModulType(int timeout, ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Inte gjort.
        /// </summary>
        /// <returns></returns>
        public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Inte gjort.
        /// </summary>
        /// <param name="iAddress"></param>
        /// <returns></returns>
        public ResultInfo ResetModul(ulong iAddress)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Inte gjort.
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Inte gjort.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="connector"></param>
        /// <returns></returns>
        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            throw new System.NotSupportedException();
        }
        #endregion

        #region Stubs (Implemented with no code)

        /// <summary>
        /// Stub.
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            // Configuration is not exchanged with the device; OK is returned so callers continue.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Stub.
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// Inte gjort.
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            // Port modes are not supported; this throws NotSupportedException like the other
            // unsupported members.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Inte gjort.
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            throw new System.NotSupportedException();
        }

        #endregion

        #endregion
    }
}
