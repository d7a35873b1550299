// Stand-in for the monitoring server that the runtime's online client (CommClientMfc through
// ProcessDataOnline) reaches at Schema.ClientHostname:ClientPort; that server is not in the tree.
// This TCP server on 127.0.0.1 speaks the runtime's framing and encryption, keeps the statistic,
// visualization and remote data items and the messages it is sent, answers ServerIPRequest with its
// own address and ConfigurationDataRequest with the configuration items it is given (Answers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Stubs
{
    public class MonitoringServer : CommBase, IDisposable
    {
        private readonly TcpListener listener;
        protected readonly SerializeMfc serializer = new SerializeMfc(true);

        /// <summary>Configuration items sent with the next configuration answer.</summary>
        public readonly ConfigPack Answers = new ConfigPack();

        public readonly List<DataItem> Statistics = new List<DataItem>();
        public readonly List<DataItem> Visualization = new List<DataItem>();
        public readonly List<DataItem> RemoteData = new List<DataItem>();
        public readonly List<MessageItem> Messages = new List<MessageItem>();

        public MonitoringServer() : this(0)
        {
        }

        public MonitoringServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public ushort Port
        {
            get { return (ushort)((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    Socket socket = listener.AcceptSocket();
                    new Thread(() => Connection(socket)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Connection(Socket socket)
        {
            using (socket)
            {
                byte[] buffer = new byte[0];
                byte[] chunk = new byte[4096];
                while (true)
                {
                    while (!ApplicationLayerTransmitionControl.IsIntegratedDataWaiting(buffer))
                    {
                        int n;
                        try { n = socket.Receive(chunk); }
                        catch (SocketException) { return; }
                        if (n <= 0) { return; }
                        byte[] joined = new byte[buffer.Length + n];
                        Buffer.BlockCopy(buffer, 0, joined, 0, buffer.Length);
                        Buffer.BlockCopy(chunk, 0, joined, buffer.Length, n);
                        buffer = joined;
                    }
                    MessageType type;
                    byte[] data = DecryptData(ApplicationLayerTransmitionControl.ExtractIntegratedDataFromBuffer(ref buffer), out type);
                    MessageType replyType;
                    byte[] reply;
                    lock (this)
                    {
                        reply = EncryptDataIfPossible(Answer(type, data, out replyType));
                    }
                    ApplicationLayerTransmitionControl.SendPrefix(socket, (byte)replyType, ref reply);
                }
            }
        }

        private byte[] Answer(MessageType type, byte[] data, out MessageType replyType)
        {
            replyType = MessageType.DataReceivedOk;
            switch (type)
            {
                case MessageType.ComVersionRequest:
                    replyType = MessageType.ComVersionResponse;
                    return serializer.SerializeCount(2);
                case MessageType.ServerIPRequest:
                    replyType = MessageType.ServerIPData;
                    return serializer.SerializeString(((IPEndPoint)listener.LocalEndpoint).Address.ToString());
                case MessageType.StatisticData:
                case MessageType.VisualizationData:
                case MessageType.RemoteData:
                    DataPack pack = new DataPack();
                    pack.DeSerialize(serializer, new MemoryStream(data));
                    while (pack.Count > 0)
                    {
                        Keep(type, pack.Dequeue());
                    }
                    break;
                case MessageType.MessageData:
                case MessageType.MultiMessageData:
                    MessagePack messages = new MessagePack();
                    messages.DeSerialize(serializer, new MemoryStream(data));
                    while (messages.Count > 0)
                    {
                        Messages.Add(messages.Dequeue());
                    }
                    break;
                case MessageType.ConfigurationDataRequest:
                    replyType = MessageType.ConfigurationData;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        Answers.Serialize(serializer, ms);
                        Answers.Clear();
                        return ms.ToArray();
                    }
            }
            return new byte[0];
        }

        protected virtual void Keep(MessageType type, DataItem item)
        {
            (type == MessageType.StatisticData ? Statistics : type == MessageType.RemoteData ? RemoteData : Visualization).Add(item);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
