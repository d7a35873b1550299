/*
 * Implements the module communication interface without any serial hardware, answering every call
 * from in-memory state. Connecting stores the port name from the connection settings, marks the
 * port open and then probes a pseudo-random module address and type, so callers see one plausible
 * module. _isDemoConnected is set to true and never changed here, so CheckConnection reports
 * success, and so does every port and module operation that only forwards to it. Disconnect clears
 * the open and valid flags, and ReConnect reopens the port name last stored by Connect.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Languages;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Language;
using System;

namespace Lorralor.Assemble.Model.Communication.Torvonix
{
    public class NoComPort : IComPortMfc
    {
        #region Felder

        private bool _isComValid = false;
        /// <summary>
        /// Connect(string,int) sets this when the port name changes or when the same port was
        /// closed, and Disconnect clears it.
        /// </summary>
        private bool _isOpen = false;
        private bool _trace = false;
        private CommunicationInterface _oConnectSubject;
        /// <summary>
        /// Decides what CheckConnection returns. With true, every forwarded operation returns
        /// ResultInfo.OK; with false, each returns a ComPortCommandError carrying the demo text.
        /// </summary>
        private bool _isDemoConnected = true;

        /// <summary>
        /// The last port name given to Connect. Because it starts empty, the first Connect with a
        /// non-empty name counts as a port change, and ReConnect before any Connect reuses the
        /// empty name.
        /// </summary>
        private string _comport = string.Empty;
        private Random _rand = new Random();

        #endregion


        #region Construction, Destruction

        public NoComPort()
        {
            this._comport = string.Empty;
        }

        #endregion


        #region Properties

        public bool Trace
        {
            get { return _trace; }
            set { this._trace = value; }
        }

        public CommunicationInterface ConnectInfo
        {
            get { return this._oConnectSubject; }
            set { this._oConnectSubject = value; }
        }

        #endregion


        #region Private Methoden



        /// <summary>
        /// Reports type 0 for any address and timeout, and GetModulType treats a type that is not
        /// above 0 as out of range.
        /// </summary>
        private int CheckModul(ulong oAdress, int timeout)
        {
            return 0;
        }

        /// <summary>
        /// The full firmware string wraps the short one, giving "DEMO1.0IOP".
        /// </summary>
        private void GetModulInfo(ulong oAdress, out string strFirmware, out string strFullFirmware)
        {
            strFirmware = "1.0";
            strFullFirmware = "DEMO" + strFirmware + "IOP";
        }

        /// <summary>
        /// There are three cases: a different name disconnects, stores the new name and opens; the
        /// same name reopens only if it was closed; the same name while open changes nothing. For
        /// example, COM3 after COM4 clears both flags through Disconnect, stores COM3 and sets
        /// _isOpen. The result always comes from CheckConnection.
        /// </summary>
        private ResultInfo Connect(string comport, int iBaudrate)
        {
            bool bNeedConnect = false;
            bool bNeedInit = false;

            if (this._comport != comport)
            {
                this.Disconnect();
                this.Dispose();
                bNeedConnect = true;
            }
            else
                bNeedInit = !this._isOpen;

            if (bNeedConnect)
            {
                this._comport = comport;
                bNeedInit = true;
            }

            if (bNeedInit)
            {
                this._isOpen = true;
            }

            return this.CheckConnection();
        }

        private ResultInfo CheckConnection()
        {
            if (_isDemoConnected)
                return ResultInfo.OK;
            else
                return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { LanguageSingelton.Instance.Text.NoComPortDemo });
        }


        /// <summary>
        /// The outputs start at 0 and are filled only when CheckConnection allows it. Random.Next
        /// excludes its upper bound, so the address falls in 10 to 254 and the type in 20 to 24.
        /// </summary>
        private ResultInfo DetectAddress(out ulong oModulAdress,
                                            out int iTorvonixType)
        {
            oModulAdress = (ulong)0;
            iTorvonixType = 0;
            ResultInfo result = this.CheckConnection();

            if (result.CanContinue)
            {
                oModulAdress = (ushort)_rand.Next((int)10, (int)255);
                int iType = new System.Random().Next((int)20, (int)25);
                iTorvonixType = (int)iType;
            }

            return result;
        }

        #endregion


        #region IComPort Member

        public ResultInfo Initialize(SchemaMfc schema)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// Uses the stored ConnectInfo, so a value set through the property or by an earlier
        /// Connect is reused.
        /// </summary>
        public ResultInfo Connect()
        {
            return this.Connect(ConnectInfo);
        }

        public ResultInfo Connect(CommunicationInterface connection)
        {
            this._oConnectSubject = connection;

            return this.CanConnect(connection);
        }

        /// <summary>
        /// Reopens the stored port name at 9600 baud and records whether the result allows
        /// continuing.
        /// </summary>
        public ResultInfo ReConnect()
        {
            ResultInfo result = this.Connect(_comport, 9600);
            this._isComValid = result.CanContinue;

            return result;
        }

        /// <summary>
        /// Keeps the stored port name so that ReConnect can reopen it.
        /// </summary>
        public ResultInfo Disconnect()
        {
            this._isOpen = false;
            this._isComValid = false;

            return ResultInfo.OK;
        }

        public void Dispose()
        {
        }

        public ResultInfo ChangeAddress(ulong OldAddress, ulong NewAddress)
        {
            return this.CheckConnection();
        }

        public ResultInfo ResetModul(ulong iAddress)
        {
            return this.CheckConnection();
        }

        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            return this.CheckConnection();
        }

        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return this.CheckConnection();
        }



        /// <summary>
        /// Reads the COM name and the baud rate (int.MinValue when unset) and opens through
        /// Connect(string,int). Only if that can continue does it merge in a DetectAddress probe,
        /// whose address and type are discarded. Any exception becomes an initialization error
        /// result instead of propagating.
        /// </summary>
        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            ResultInfo result;

            try
            {
                string osPort = oConnectInfo.GetStringSetting(InterfaceSettingIndex.COM);
                int iBaud = oConnectInfo.GetIntSetting(InterfaceSettingIndex.BaudRate, int.MinValue);

                result = this.Connect(osPort, iBaud);

                if (result.CanContinue)
                {
                    ulong iAddress = 0;
                    int iType = 0;
                    result = ResultInfo.Add(result, this.DetectAddress(out iAddress, out iType));
                }
            }
            catch (Exception ex)
            {
                result = new ResultInfo(ex, LanguageSingelton.Instance.Text.Exception_ComPortInitialize);
            }

            return result;
        }

        /// <summary>
        /// The outputs are cleared first so they are defined on every return path. Only a type
        /// above 0 leads to firmware strings and OK; otherwise the message carries the type number.
        /// </summary>
        public ResultInfo GetModulType(int timeout,
            ulong iModulAddress,
            out int iTorvonixType,
            out string strFirmware,
            out string strFullFirmware)
        {
            strFirmware = string.Empty;
            strFullFirmware = string.Empty;
            iTorvonixType = 0;

            try
            {
                iTorvonixType = this.CheckModul(iModulAddress, timeout);

                if (iTorvonixType > 0)
                {
                    // get modul infos
                    this.GetModulInfo(iModulAddress, out strFirmware, out strFullFirmware);
                    return ResultInfo.OK;
                }
                else
                {
                    return new ResultInfo(SystemMessageId.AddressOutOfRange, new string[] { LanguageSingelton.Instance.Text.ARGUMENT_OUT_OF_RANGE + " " + iTorvonixType.ToString() });
                }
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, LanguageSingelton.Instance.Text.Exception_GetModulType);
            }
        }

        /// <summary>
        /// On success returns the simulated address and type plus the fixed firmware strings. If
        /// the connection check fails, its result comes back with address and type at 0 and empty
        /// strings.
        /// </summary>
        public ResultInfo GetFirstModulType(int timeout, out ulong address, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            address = 0;
            strFirmware = string.Empty;
            strFullFirmware = string.Empty;
            iTorvonixType = 0;

            try
            {
                ResultInfo result = this.DetectAddress(out address, out iTorvonixType);

                if (result.CanContinue)
                {
                    // get modul infos
                    this.GetModulInfo(address, out strFirmware, out strFullFirmware);
                    return ResultInfo.OK;
                }

                return result;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, LanguageSingelton.Instance.Text.Exception_GetModulType);
            }
        }

        /// <summary>
        /// The overloads without a connector use port.Current. Like the config and mode methods,
        /// they then only report the connection state.
        /// </summary>
        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);
        }

        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            return this.CheckConnection();
        }

        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            return GetPortValue(port, port.Current);
        }

        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            return this.CheckConnection();
        }

        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            return this.CheckConnection();
        }

        public ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            return this.CheckConnection();
        }

        public ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            return this.CheckConnection();
        }

        public ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            return this.CheckConnection();
        }

        #endregion
    }
}
