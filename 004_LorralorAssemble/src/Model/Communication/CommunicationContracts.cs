/*
 * Declares the contracts the communication layer is written against: an I2C port, network
 * configuration storage, byte-level package reading, process-data client and server roles, and a
 * protocol connector, plus the byte-sized message type codes. IProtocolConnector extends
 * IPackageReader, and IProcessDataServer extends IProcessDataClient, so any implementation of a
 * derived contract must also supply every member of its base.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;

namespace Lorralor.Assemble.Model.Communication
{
    public interface II2CPort : IDisposable
    {
        string BusPath { get; }
        int Address { get; }
        bool IsOpen { get; }
        int ReadTimeout { get; set; }
        void Write(byte[] buf, int position, int length);
        int Read(byte[] buf, int position, int size);
        void DiscardInBuffer();
        void Disconnect();
        void BeginTransaction();
        void EndTransaction();
    }

    public interface INetworkManager
    {
        void WriteConfig(NetworkConfiguration config);
        NetworkConfiguration ReadConfig();
    }

    public interface IPackageReader
    {
        bool Trace { get; set; }
        byte ReadByte();
        bool ReadBytes(byte[] data, int inPos, int inLength, int timeout);
    }

    public interface IProcessDataClient
    {
        MessageType ResponseType { get; }
        byte[] ResponseValue { get; }
        uint UseVersion { get; }
        bool IsAvailable(MessageType type);
        bool IsRunning { get; }
        bool Aborted { get; set; }
        bool Trace { get; set; }
        void ProcessType(MessageType type, byte[] data, string remoteAddress);
        void ResponseFailed();
        void ResponseOk();
        void Start();
        void Start(object parameter);
        void Stop();
    }

    /// <summary>
    /// Adds performance counting, traffic updates and identity members on top of every client
    /// member, so a server can be passed wherever an IProcessDataClient is expected.
    /// </summary>
    public interface IProcessDataServer : IProcessDataClient
    {
        bool PerformanceCounting { get; set; }
        object Languages { get; }
        Guid CsGuid { get; }
        void UpdateTraffic(object oPara);
    }

    public interface IProtocolConnector : IPackageReader
    {
        ResultInfo Connect();
        bool IsOpen();
        void Disconnect();
        /// <summary>
        /// Follows the IAsyncResult pattern: the object ReadBytesAsync returns is passed to
        /// EndRead, whose int result the caller receives once that read completes.
        /// </summary>
        IAsyncResult ReadBytesAsync(byte[] data, int inPos, int byte2Read, int timeout, AsyncCallback callback);
        int EndRead(IAsyncResult result);
        bool Wait4Sync(byte[] sync, int timeout);
        byte Wait4Any(byte[] sync, int timeout);
        bool WriteTimed(byte[] data, int timeout);
        bool WriteBytes(byte[] data);
        bool WriteBytes(byte[] data, int length);
        bool DiscardBuffer();
        CommunicationInterface ConnectInfo { get; set; }
    }

    /// <summary>
    /// Backed by byte, so each code fits in a single byte; the distinct codes run from 0 to 37
    /// without gaps.
    /// </summary>
    public enum MessageType : byte
    {
        VisualizationDataRequest = 0,
        VisualizationData = 1,
        ConfigurationDataRequest = 2,
        ConfigurationData = 3,
        ConfigurationLoaded = 4,
        StatisticData = 5,
        MessageDataRequest = 6,
        MessageData = 7,
        Schema = 8,
        SchemaLoaded = 9,
        ComVersionRequest = 10,
        ComVersionResponse = 11,
        Disconnect = 12,
        NetSnd = 13,
        NetResult = 14,
        ClearFlashData = 15,
        ClearFlashDataFinished = 16,
        ServerIPRequest = 17,
        ServerIPData = 18,
        DataReceivedOk = 19,
        DataReceivedFailed = 20,
        NotAvailable = 21,
        MultiMessageData = 22,
        NetworkConfig = 23,
        NetworkConfigRequest = 24,
        RssSchema = 25,
        RssSchemaLoaded = 26,
        RssSchemaRequest = 27,
        ChangeWDTimeout = 28,
        ChangeWDTimeoutFinished = 29,
        RemoteData = 30,
        SchemaRequest = 31,
        PointsDataRequest = 32,
        PointsData = 33,
        TimeConfig = 34,
        AppVisualizationDataRequest = 35,
        LicenseData = 36,
        ServiceData = 37,
        /// <summary>
        /// These aliases reuse existing values, so casting 31, 23 or 34 yields a value equal to
        /// both names, and ToString may print either name.
        /// </summary>
        GetConfiguration = SchemaRequest,
        SetNetworkConfig = NetworkConfig,
        SetSystemTime = TimeConfig,
    }
}
