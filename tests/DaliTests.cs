using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Oblerio;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Oblerio;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    [Collection("serial")]
    public class DaliTests
    {
        // actor port at module address 7 is DALI short address 5; 50 % is arc power 228
        const byte Mid = 5 << 1, Level50 = 228, QueryMid = Mid | 1, QueryActualLevel = 0xA0;

        static void Run(CommunicationInterface ci, Action<Action> open, Func<bool> levelSent, byte answered)
        {
            SchemaMfc schema = ci.Schema;
            schema.Interfaces.Add(ci);
            var modul = new AnyModulMfc(schema) { Address = 0 };
            modul.ConnectionObject = ci;
            schema.ModulesMfc.Add(modul);
            var port = (DaliPortMfc)schema.PortFactory.CreatePort(PortTypes.OblerioDali, schema.FunctionBlock, 65535);
            port.ConfigType = (byte)DaliPortType.Actor;
            port.GetValueInterval = 1;
            port.SetModul(modul, 7);
            RunningSchema.Run(schema, open, () =>
            {
                port.Percentage.Value = 50;
                Assert.True(PtyPair.WaitFor(levelSent));
                // the interface polls the port every second: the actual level query comes back
                Assert.True(PtyPair.WaitFor(() => port.State.Value == answered, 5000));
            });
        }

        // an interface of type on COM1 at 9600 baud, 8N1, with 1 s send and receive timeouts
        static CommunicationInterface Serial(CommunicationInterfaceTypes type)
        {
            var ci = new CommunicationInterface(RunningSchema.New()) { Type = type };
            ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
            ci.Settings[(byte)InterfaceSettingIndex.BaudRate] = 9600;
            ci.Settings[(byte)InterfaceSettingIndex.Parity] = "None";
            ci.Settings[(byte)InterfaceSettingIndex.StopBits] = "One";
            ci.Settings[(byte)InterfaceSettingIndex.SendTimeout] = 1000;
            ci.Settings[(byte)InterfaceSettingIndex.ReceiveTimeout] = 1000;
            return ci;
        }

        [Fact]
        public void Rs232LevelGoesOutAsDaliCommandAndTheQueryAnswerComesBack()
        {
            using (var pty = new PtyPair())
            {
                bool levelSent = false;
                // frame: 3 high mid low xor; answer: type (1 = acknowledge, 2 = one byte in slot 3) . . data .
                pty.Serve(b =>
                {
                    if (b.Length != 5 || b[0] != 3 || (b[0] ^ b[1] ^ b[2] ^ b[3]) != b[4]) return null;
                    if (b[2] == Mid && b[3] == Level50) levelSent = true;
                    return b[2] == QueryMid && b[3] == QueryActualLevel ? new byte[] { 2, 0, 0, 200, 0 } : new byte[] { 1, 0, 0, 0, 0 };
                });
                var ci = Serial(CommunicationInterfaceTypes.DaliRS232);
                ci.Settings[(byte)InterfaceSettingIndex.DataBits] = 8;
                ci.Settings[(byte)InterfaceSettingIndex.SleepTime] = 50;
                Run(ci, pty.InDir, () => levelSent, 200);
            }
        }

        // the SRC board's answer to DALI query id: 99 len ~len, type 2, size, id, status 0x11 (answered, no collision),
        // the byte, checksum (255 minus the low byte of the sum before it)
        static byte[] SrcAnswer(byte id, byte data)
        {
            var f = new byte[] { 0x99, 9, 0xF6, 2, 1, id, 0x11, data, 0 };
            int sum = 0;
            for (int i = 0; i < 8; i++) sum += f[i];
            f[8] = (byte)(255 - sum);
            return f;
        }

        // the SRC board's DALI port on COM1 of pty, with the actor port at module address 7
        static OblerioSrcDaliComPort SrcPort(PtyPair pty, out DaliPortMfc port)
        {
            var ci = Serial(CommunicationInterfaceTypes.OblerioSRCDali);
            var modul = new AnyModulMfc(ci.Schema) { Address = 0 };
            modul.ConnectionObject = ci;
            port = (DaliPortMfc)ci.Schema.PortFactory.CreatePort(PortTypes.OblerioDali, ci.Schema.FunctionBlock, 65535);
            port.ConfigType = (byte)DaliPortType.Actor;
            port.SetModul(modul, 7);
            var com = new OblerioSrcDaliComPort();
            pty.InDir(() => com.Connect(ci));
            com.InitializeModul(modul);
            return com;
        }

        [Fact]
        public void SrcQueryIsAnsweredAgainAfterThePortWasClosedAndReopened()
        {
            using (var pty = new PtyPair())
            {
                byte level = 200;
                // a chunk read off the line may hold several frames; the query is a type 3 frame with lead byte 5
                pty.Serve(b =>
                {
                    for (int i = 0; i + 6 < b.Length && b[i + 1] > 0; i += b[i + 1])
                        if (b[i + 3] == 3 && b[i + 6] == 5) return SrcAnswer(b[i + 5], level);
                    return null;
                });
                var com = SrcPort(pty, out DaliPortMfc port);
                try
                {
                    com.GetPortValue(port, port.State);
                    Assert.True(port.State.Value == 200);
                    com.Disconnect();
                    // the receive loop ends within its read timeout once the port is closed
                    Thread.Sleep(2500);
                    level = 100;
                    // the query reopens the port
                    pty.InDir(() => com.GetPortValue(port, port.State));
                    Assert.True(port.State.Value == 100);
                }
                finally
                {
                    com.Disconnect();
                }
            }
        }

        [Fact]
        public void ModbusTcpLevelGoesOutAsDaliCommandAndTheQueryAnswerComesBack()
        {
            // the DALI gateway: a command written to register 100 (seq|18<<8, type, high, low|mid<<8) is answered in
            // registers 101.. (18<<8, 0, answer, seq, 0)
            var server = new TcpListener(IPAddress.Loopback, 502);
            server.Start();
            bool levelSent = false;
            new Thread(() =>
            {
                try
                {
                    using (var client = server.AcceptTcpClient())
                    {
                        var s = client.GetStream();
                        var head = new byte[7];
                        var regs = new ushort[4];
                        while (s.Read(head, 0, 7) == 7)
                        {
                            var pdu = new byte[(head[4] << 8 | head[5]) - 1];
                            for (int n = 0; n < pdu.Length; ) n += s.Read(pdu, n, pdu.Length - n);
                            var reply = new List<byte>(head);
                            if (pdu[0] == 16 && (pdu[1] << 8 | pdu[2]) == 100)
                            {
                                for (int i = 0; i < 4; i++) regs[i] = (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                                if (regs[3] == (Mid << 8 | Level50)) levelSent = true;
                                reply.AddRange(new[] { pdu[0], pdu[1], pdu[2], pdu[3], pdu[4] });
                            }
                            else if (pdu[0] == 3 && (pdu[1] << 8 | pdu[2]) == 101)
                            {
                                int answer = regs[3] == (QueryMid << 8 | QueryActualLevel) ? 150 : 0;
                                int seq = regs[0] & 0xFF;
                                reply.AddRange(new byte[] { 3, 10, 18, 0, 0, 0, 0, (byte)answer, 0, (byte)seq, 0, 0 });
                            }
                            else
                                break;
                            reply[4] = 0;
                            reply[5] = (byte)(reply.Count - 6);
                            s.Write(reply.ToArray(), 0, reply.Count);
                        }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                var ci = new CommunicationInterface(RunningSchema.New()) { Type = CommunicationInterfaceTypes.DaliIP };
                ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
                ci.Settings[(byte)InterfaceSettingIndex.SendTimeout] = 1000;
                ci.Settings[(byte)InterfaceSettingIndex.ReceiveTimeout] = 1000;
                Run(ci, a => a(), () => levelSent, 150);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
