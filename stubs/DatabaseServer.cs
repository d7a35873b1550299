// Stand-in for the database server of the database ports (Ports/Database). The ports queue their
// records as remote data of their function block; the runtime's online client (CommClientMfc through
// ProcessDataOnline) sends them to Schema.ClientHostname:ClientPort as message 30 and polls for
// configuration (2 -> 3). This TCP server on 127.0.0.1 speaks that framing and encryption, keeps
// every record it gets and answers a card check (CardCheckPortData) from the cards a test gives it:
// CardIsValid of the port is set through the next configuration answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Database;
using Lorralor.Assemble.Model.Serializer;

namespace Stubs
{
    public sealed class DatabaseServer : CommBase, IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly SerializeMfc serializer = new SerializeMfc(true);
        private readonly ConfigPack answers = new ConfigPack();

        /// <summary>Every record received, in order.</summary>
        public readonly List<DataItem> Records = new List<DataItem>();

        /// <summary>Card numbers the card check accepts.</summary>
        public readonly HashSet<string> ValidCards = new HashSet<string>();

        public DatabaseServer()
        {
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
                    byte[] reply = EncryptDataIfPossible(Answer(type, data, out replyType));
                    ApplicationLayerTransmitionControl.SendPrefix(socket, (byte)replyType, ref reply);
                }
            }
        }

        private byte[] Answer(MessageType type, byte[] data, out MessageType replyType)
        {
            lock (Records)
            {
                switch (type)
                {
                    case MessageType.ComVersionRequest:
                        replyType = MessageType.ComVersionResponse;
                        return serializer.SerializeCount(2);
                    case MessageType.RemoteData:
                        DataPack pack = new DataPack();
                        using (MemoryStream ms = new MemoryStream(data))
                        {
                            pack.DeSerialize(serializer, ms);
                        }
                        while (pack.Count > 0)
                        {
                            Keep(pack.Dequeue());
                        }
                        replyType = MessageType.DataReceivedOk;
                        return new byte[0];
                    case MessageType.ConfigurationDataRequest:
                        replyType = MessageType.ConfigurationData;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            answers.Serialize(serializer, ms);
                            answers.Clear();
                            return ms.ToArray();
                        }
                    default:
                        replyType = MessageType.DataReceivedOk;
                        return new byte[0];
                }
            }
        }

        private void Keep(DataItem item)
        {
            Records.Add(item);
            if (item.Property == ConfigProperties.CardCheck)
            {
                CardCheckPortData card = new CardCheckPortData();
                serializer.DeSerialize(item.Value, card);
                DoubleN valid = (DoubleN)(ValidCards.Contains(card.CardNumber) ? 1.0 : 0.0);
                answers.Enqueue(new ConfigItem(0, ConfigProperties.Value, valid.Serialize(serializer), item.FBGuid, item.FBAddress,
                    (byte)CardCheckPortMfc.Connectors.CardIsValid));
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
