/*
 * Declares two device-communication contracts. IComPortMfc connects through an interface
 * description, sets up a schema and its modules, changes or resets module addresses, identifies
 * modules, and reads or writes port values, configuration and mode; every one of its methods
 * returns a ResultInfo. IConnectRS485 describes a disposable serial link that is opened,
 * configured with a port name and baud rate, and exchanges a request and reply through
 * SendAndReceive.
 */
namespace Lorralor.Assemble.Model.Communication
{
    public interface IComPortMfc
    {
        bool Trace { get; set; }
        Lorralor.Assemble.Model.Communication.Interfaces.CommunicationInterface ConnectInfo { get; set; }

        Lorralor.Assemble.Model.Common.ResultInfo Connect();
        Lorralor.Assemble.Model.Common.ResultInfo Connect(Lorralor.Assemble.Model.Communication.Interfaces.CommunicationInterface oConnectInfo);
        Lorralor.Assemble.Model.Common.ResultInfo Disconnect();
        Lorralor.Assemble.Model.Common.ResultInfo ReConnect();
        Lorralor.Assemble.Model.Common.ResultInfo CanConnect(Lorralor.Assemble.Model.Communication.Interfaces.CommunicationInterface oConnectInfo);

        Lorralor.Assemble.Model.Common.ResultInfo Initialize(Lorralor.Assemble.Model.Connect.SchemaMfc schema);
        Lorralor.Assemble.Model.Common.ResultInfo InitializeModul(Lorralor.Assemble.Model.Modules.AnyModulMfc modul);
        Lorralor.Assemble.Model.Common.ResultInfo UnInitializeModul(Lorralor.Assemble.Model.Modules.AnyModulMfc modul);
        /// <summary>
        /// Module addresses here are ulong, wider than the ushort addresses the port factory takes.
        /// </summary>
        Lorralor.Assemble.Model.Common.ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress);
        /// <summary>
        /// Identifies the module at iAddress, handing back its type number and a short and a full
        /// firmware string through out parameters.
        /// </summary>
        Lorralor.Assemble.Model.Common.ResultInfo GetModulType(int timeout, ulong iAddress,
                                                                    out int iTorvonixType, out string strFirmware, out string strFullFirmware);

        /// <summary>
        /// Same outputs as GetModulType, but no address goes in; the address found comes back in
        /// iAddress.
        /// </summary>
        Lorralor.Assemble.Model.Common.ResultInfo GetFirstModulType(int timeout, out ulong iAddress,
                                                                    out int iTorvonixType, out string strFirmware, out string strFullFirmware);

        Lorralor.Assemble.Model.Common.ResultInfo ResetModul(ulong iAddress);

        Lorralor.Assemble.Model.Common.ResultInfo SetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port);
        Lorralor.Assemble.Model.Common.ResultInfo SetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port, Lorralor.Assemble.Model.Connect.PortConnector connector);
        Lorralor.Assemble.Model.Common.ResultInfo GetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port);
        Lorralor.Assemble.Model.Common.ResultInfo GetPortValue(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port, Lorralor.Assemble.Model.Connect.PortConnector connector);

        Lorralor.Assemble.Model.Common.ResultInfo SetPortConfig(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port);
        Lorralor.Assemble.Model.Common.ResultInfo GetPortConfig(Lorralor.Assemble.Model.Ports.BasicPortBaseMfc port);

        /// <summary>
        /// Mode calls take a KombiPortBaseMfc, not the BasicPortBaseMfc used for values and
        /// configuration.
        /// </summary>
        Lorralor.Assemble.Model.Common.ResultInfo SetPortMode(Lorralor.Assemble.Model.Ports.KombiPortBaseMfc port);
        Lorralor.Assemble.Model.Common.ResultInfo GetPortMode(Lorralor.Assemble.Model.Ports.KombiPortBaseMfc port);
    }

    /// <summary>
    /// Disposable, so a using block can release the serial link on every exit path.
    /// </summary>
    public interface IConnectRS485 : System.IDisposable
    {
        string PortName { get; set; }
        bool HasSerial { get; }
        bool Trace { get; set; }
        bool IsOpen { get; }

        void Open();
        void Close();
        bool SetSerial(string portname, int baudRate);
        System.DateTime LastSuccessFullCommand { get; }
        /// <summary>
        /// The request carries a ulong module number, a command code, high and low value parts and
        /// any number of extra ints via params; the reply goes into the caller's recvBuffer with
        /// recvLength, under two separate timeouts.
        /// </summary>
        Lorralor.Assemble.Model.Common.ResultInfo SendAndReceive(object sender, bool trace, ulong modulnummer,
                                                                int code, int valueHigh, int valueLow, byte[] recvBuffer, ushort recvLength,
                                                                int iTimeout, int iTimeoutRetry, params int[] values);
    }
}
