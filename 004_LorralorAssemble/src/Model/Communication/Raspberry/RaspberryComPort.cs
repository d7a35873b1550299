using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Communication.Interfaces;

namespace Lorralor.Assemble.Model.Communication.Raspberry
{
    /// <summary>
    /// Interface of the Raspberry Pi board itself: it connects only on a Raspberry Pi (Board) and
    /// serves no port type.
    /// </summary>
    public class RaspberryComPort : IComPortMfc
    {
        private CommunicationInterface _connectInfo;
        private bool _connected;

        public bool Trace { get; set; }

        public CommunicationInterface ConnectInfo { get { return _connectInfo; } set { _connectInfo = value; } }

        public ResultInfo Connect()
        {
            return Connect(ConnectInfo);
        }

        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            _connectInfo = oConnectInfo;
            _connected = Board.Current.IsRaspberryPi;
            if (!_connected)
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Raspberry" }, true);
            return ResultInfo.OK;
        }

        public ResultInfo Disconnect()
        {
            _connected = false;
            return ResultInfo.OK;
        }

        public ResultInfo ReConnect()
        {
            return _connected ? ResultInfo.OK : Connect(_connectInfo);
        }

        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            return Connect(oConnectInfo);
        }

        public ResultInfo Initialize(SchemaMfc schema)
        {
            return ResultInfo.OK;
        }

        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }

        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }

        public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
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

        public ResultInfo ResetModul(ulong iAddress)
        {
            throw new NotSupportedException();
        }

        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return new ResultInfo(SystemMessageId.InvalidPortType);
        }

        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            return new ResultInfo(SystemMessageId.InvalidPortType);
        }

        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            return new ResultInfo(SystemMessageId.InvalidPortType);
        }

        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            return new ResultInfo(SystemMessageId.InvalidPortType);
        }

        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }
    }
}
