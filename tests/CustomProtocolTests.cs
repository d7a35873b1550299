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
    [Collection("serial")]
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
            // a module port placed in the block (made with its module, so its locks never see a port without one)
            var port = (CustomProtocolPortMfc)schema.PortFactory.CreatePort(PortTypes.CustomProtocol, modul, modul.GetNextMAddress());
            schema.FunctionBlock.AddPort(port);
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

        static CommunicationInterface Interface(SchemaMfc schema, int port, bool udp)
        {
            var ci = new CommunicationInterface(schema) { Type = CommunicationInterfaceTypes.CustomBusEthernet };
            ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
            ci.Settings[(byte)InterfaceSettingIndex.Port] = port;
            ci.Settings[(byte)InterfaceSettingIndex.Custom1] = udp;   // slave mode: the devices send by themselves
            ci.Settings[(byte)InterfaceSettingIndex.Custom2] = udp;
            ci.Settings[(byte)InterfaceSettingIndex.SleepTime] = 300;
            ci.Settings[(byte)InterfaceSettingIndex.SendTimeout] = 1000;
            ci.Settings[(byte)InterfaceSettingIndex.ReceiveTimeout] = 1000;
            return ci;
        }

        static void Run(CommunicationInterface ci, Action whileRunning, Action<Action> open = null)
        {
            CustomProtocolPortMfc p = Port(ci.Schema, ci);
            (open ?? (a => a()))(ci.Schema.InitializeAndConnectComPorts);
            ci.Schema.Start();
            try
            {
                whileRunning();
                // 235 / 10
                Assert.True(PtyPair.WaitFor(() => p.MultiInputs[0].Value.HasValue, 4000));
                Assert.Equal(23.5, p.MultiInputs[0].Value.Value, 3);
                Assert.Equal(p.Current.Max, p.Current.Value.Value);
            }
            finally
            {
                ci.Schema.Stop();
                ci.Schema.DisconnectComPorts();
            }
        }

        [Fact]
        public void TcpPollAnswerIsDecodedIntoThePortsItem()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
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
                            if (Convert.ToBase64String(buf, 0, n) == Convert.ToBase64String(Request))
                                s.Write(Answer, 0, Answer.Length);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                // the interface polls every second with the port's telegram
                Run(Interface(RunningSchema.New(), ((IPEndPoint)server.LocalEndpoint).Port, false), () => { });
            }
            finally
            {
                server.Stop();
            }
        }

        // In slave mode over TCP the device sends by itself, here only after the first prefix waits
        // (300 ms each) have passed without data.
        [Fact]
        public void TcpTelegramOfAQuietDeviceIsDecodedIntoThePortsItem()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            new Thread(() =>
            {
                try
                {
                    using (var client = server.AcceptTcpClient())
                    {
                        Thread.Sleep(1000);
                        client.GetStream().Write(Answer, 0, Answer.Length);
                        Thread.Sleep(5000);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                CommunicationInterface ci = Interface(RunningSchema.New(), ((IPEndPoint)server.LocalEndpoint).Port, false);
                ci.Settings[(byte)InterfaceSettingIndex.Custom1] = true;
                Run(ci, () => { });
            }
            finally
            {
                server.Stop();
            }
        }

        class IdleReader : ISlaveModeReader
        {
            public void SlaveModeReader() { Thread.Sleep(10); }
        }

        // A listener whose thread gets to run late, as on a busy host.
        class LateBus : ConnectCustomEthernet
        {
            public LateBus(CommunicationInterface ci) : base(ci) { }
            public override void Run() { Thread.Sleep(200); base.Run(); }
        }

        // A reconnect stops the listener right after starting it, before its thread has run.
        [Fact]
        public void ListenerStoppedRightAfterItsStartEnds()
        {
            var bus = new LateBus(Interface(RunningSchema.New(), 0, true)) { SlaveModeReader = new IdleReader() };
            try
            {
                bus.StartListen();
                bus.StopListen();
                Thread.Sleep(500);
                Assert.False(bus.IsListening);
            }
            finally
            {
                bus.StopListen();
            }
        }

        // a UDP port of this host that nothing listens on
        static int FreeUdpPort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        [Fact]
        public void UdpTelegramOfADeviceIsDecodedIntoThePortsItem()
        {
            // the connector binds the configured port and listens there
            int port = FreeUdpPort();
            using (var device = new UdpClient())
                Run(Interface(RunningSchema.New(), port, true), () =>
                {
                    for (int i = 0; i < 10; i++, Thread.Sleep(100))
                        device.Send(Answer, Answer.Length, new IPEndPoint(IPAddress.Loopback, port));
                });
        }

        // A device on another host sends to the configured port of this one.
        [Fact]
        public void UdpTelegramOfARemoteDeviceIsDecodedIntoThePortsItem()
        {
            int port = FreeUdpPort();
            CommunicationInterface ci = Interface(RunningSchema.New(), port, true);
            ci.Settings[(byte)InterfaceSettingIndex.IP] = "192.0.2.1";
            using (var device = new UdpClient())
                Run(ci, () =>
                {
                    for (int i = 0; i < 10; i++, Thread.Sleep(100))
                        device.Send(Answer, Answer.Length, new IPEndPoint(IPAddress.Loopback, port));
                });
        }

        [Fact]
        public void SerialPollAnswerIsDecodedIntoThePortsItem()
        {
            using (var pty = new PtyPair())
            {
                pty.Serve(b => Convert.ToBase64String(b) == Convert.ToBase64String(Request) ? Answer : null);
                var ci = new CommunicationInterface(RunningSchema.New()) { Type = CommunicationInterfaceTypes.CustomBusSerial };
                ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
                ci.Settings[(byte)InterfaceSettingIndex.BaudRate] = 9600;
                ci.Settings[(byte)InterfaceSettingIndex.Parity] = "None";
                ci.Settings[(byte)InterfaceSettingIndex.StopBits] = "One";
                ci.Settings[(byte)InterfaceSettingIndex.DataBits] = 8;
                ci.Settings[(byte)InterfaceSettingIndex.SleepTime] = 300;
                ci.Settings[(byte)InterfaceSettingIndex.SendTimeout] = 1000;
                ci.Settings[(byte)InterfaceSettingIndex.ReceiveTimeout] = 1000;
                Run(ci, () => { }, pty.InDir);
            }
        }
    }
}
