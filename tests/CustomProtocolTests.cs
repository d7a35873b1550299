using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Communication.CustomProtocol;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    public class CustomProtocolTests
    {
        // request 02 'R' <address in ASCII> 03; answer 02 'V' <address, 4 bytes low first> <value, int16 high first>
        static readonly byte[] Request = { 0x02, (byte)'R', (byte)'7', 0x03 };
        static readonly byte[] Answer = { 0x02, (byte)'V', 7, 0, 0, 0, 0x00, 0xEB };

        static CustomProtocolPortMfc Port(SchemaMfc schema, CommunicationInterface ci)
        {
            schema.Interfaces.Add(ci);
            var modul = new AnyModulMfc(schema) { Address = 7 };
            modul.ConnectionObject = ci;
            schema.ModulesMfc.Add(modul);
            var port = (CustomProtocolPortMfc)schema.PortFactory.CreatePort(PortTypes.CustomProtocol, modul, modul.GetNextMAddress());
            port.Address = new CustomProtocolPortAddressItem { StartPos = 2, Quantity = 4, ByteOrder = ByteOrders.Low_Byte_First };
            var config = new CustomProtocolPortConfig();
            config.Create(1);
            config.Items[0].StartPos = 6;
            config.Items[0].Quantity = 2;
            config.Items[0].ByteOrder = ByteOrders.High_Byte_First;
            config.Items[0].Divisor = 10;
            config.Items[0].Min = -1000;
            config.Items[0].Max = 1000;
            config.Items[0].DecimalPlaces = 1;
            port.LoadCustomProtocolConfig(config);
            port.MessageAnswerLength = Answer.Length;
            port.Message = "{x02}R{A}{x03}";
            port.MessageAnswerBegin = "{x02}V";
            port.GetValueInterval = 1;
            return port;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PolledTelegramIsDecodedIntoThePortsItem(bool udp)
        {
            var schema = new SchemaMfc(new PortFactoryMfc());
            schema.FunctionBlock = new FunctionBlockMfc(schema);
            var ci = new CommunicationInterface(schema) { Type = CommunicationInterfaceTypes.CustomBusEthernet };
            ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
            ci.Settings[(byte)InterfaceSettingIndex.Custom2] = udp;
            ci.Settings[(byte)InterfaceSettingIndex.SleepTime] = 300;
            ci.Settings[(byte)InterfaceSettingIndex.SendTimeout] = 1000;
            ci.Settings[(byte)InterfaceSettingIndex.ReceiveTimeout] = 1000;
            IDisposable peer;
            if (udp)
            {
                var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                ci.Settings[(byte)InterfaceSettingIndex.Port] = ((IPEndPoint)server.Client.LocalEndPoint).Port;
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var from = new IPEndPoint(IPAddress.Any, 0);
                            if (Convert.ToBase64String(server.Receive(ref from)) == Convert.ToBase64String(Request))
                                server.Send(Answer, Answer.Length, from);
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                peer = server;
            }
            else
            {
                var server = new TcpListener(IPAddress.Loopback, 0);
                server.Start();
                ci.Settings[(byte)InterfaceSettingIndex.Port] = ((IPEndPoint)server.LocalEndpoint).Port;
                new Thread(() =>
                {
                    try
                    {
                        using (var client = server.AcceptTcpClient())
                        {
                            var s = client.GetStream();
                            var buf = new byte[64];
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                                if (n == Request.Length && buf[1] == 'R' && buf[2] == '7')
                                    s.Write(Answer, 0, Answer.Length);
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                peer = new Stopper(server.Stop);
            }
            CustomProtocolPortMfc port = Port(schema, ci);
            try
            {
                schema.InitializeAndConnectComPorts();
                schema.Start();
                // the interface polls every second: 235 / 10
                Assert.True(PtyPair.WaitFor(() => port.MultiInputs[0].Value.HasValue, 4000));
                Assert.Equal(23.5, port.MultiInputs[0].Value.Value, 3);
                Assert.Equal(port.Current.Max, port.Current.Value.Value);
            }
            finally
            {
                schema.Stop();
                schema.DisconnectComPorts();
                peer.Dispose();
            }
        }

        sealed class Stopper : IDisposable
        {
            readonly Action _stop;
            public Stopper(Action stop) { _stop = stop; }
            public void Dispose() { _stop(); }
        }
    }
}
