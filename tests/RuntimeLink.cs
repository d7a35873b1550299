using System;
using System.Net;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Network.Client;
using Lorralor.Assemble.Model.Compatibility;
using Xunit;

// A client of the runtime's server on port 50000 with the protocol's own framing and encryption
// (the runtime itself is started by OnlineTests, collection "Framework").
internal class RuntimeLink : CommBase, IDisposable
{
    private readonly NetworkClientBase conn = new NetworkClientBase(new CommunicationSettings());
    private byte[] received;

    public RuntimeLink()
    {
        conn.OnClientEvent += (e, data) => { if (e == NetworkClientBase.ClientEventTypeEnum.MessageReceived) received = (byte[])data; };
        conn.Socket.ReceiveTimeout = 20000;
        conn.Connect(new IPEndPoint(IPAddress.Loopback, 50000));
    }

    public void Send(MessageType type, byte[] data)
    {
        conn.Send(EncryptDataToSend(type, data, data.Length));
    }

    public byte[] Receive(out MessageType type)
    {
        Assert.True(conn.Receive());
        return DecryptData(received, out type);
    }

    public byte[] Receive(MessageType expected)
    {
        byte[] answer = Receive(out MessageType type);
        Assert.Equal(expected, type);
        return answer;
    }

    public byte[] Ask(MessageType type, byte[] data, MessageType expected)
    {
        Send(type, data);
        return Receive(expected);
    }

    public void Dispose()
    {
        conn.Disconnect();
    }
}
