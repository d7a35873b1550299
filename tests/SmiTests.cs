using System.Collections.Generic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    [Collection("serial")]
    public class SmiTests
    {
        // module 0 on the bus is 0xC0: C0 <length - 2> command data... CRC-16 (Modbus, low byte first)
        static byte[] Frame(params byte[] body)
        {
            var f = new List<byte> { 0xC0, (byte)(body.Length + 2) };
            f.AddRange(body);
            int crc = 0xFFFF;
            foreach (byte b in f)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            f.Add((byte)crc);
            f.Add((byte)(crc >> 8));
            return f.ToArray();
        }

        [Fact]
        public void PositionGoesOutToTheMotorAndItsStatusUpdatesThePort()
        {
            using (var pty = new PtyPair())
            {
                var frames = new List<byte[]>();
                byte posLo = 0, posHi = 0;
                int busy = 0;
                // one motor (number 1) on module 0; it is busy for two pings after a position command
                pty.Serve(b =>
                {
                    if (b.Length < 5 || b[0] != 0xC0) return null;
                    lock (frames) frames.Add(b);
                    switch (b[2])
                    {
                        case 0x20: return Frame(0x20, (byte)'A', 1, 2, (byte)'a');
                        case 0xA1: return Frame(0xA1, b[3], 0x0B, posLo, posHi, 0, 7, 0, 0, 0);
                        case 0x22: return Frame(0x22, b[3], 0x78, 0x56, 0x34, 0x12);
                        case 0x2C: return Frame(0x2C, b[3], 1);
                        case 0x28:
                        case 0x2A: return Frame(b[2], b[3], 0, 0);
                        case 0x15:
                            posLo = b[5];
                            posHi = b[6];
                            busy = 2;
                            break;
                        case 0xA0:
                            if (busy > 0) busy--;
                            break;
                    }
                    return Frame(b[2], 0x02, 0, (byte)(busy == 0 ? 0x02 : 0), 0);
                });
                var schema = RunningSchema.New();
                var ci = new CommunicationInterface(schema) { Type = CommunicationInterfaceTypes.SmiRS485 };
                ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
                ci.Settings[(byte)InterfaceSettingIndex.BaudRate] = 19200;
                ci.Settings[(byte)InterfaceSettingIndex.Parity] = "None";
                ci.Settings[(byte)InterfaceSettingIndex.StopBits] = "One";
                schema.Interfaces.Add(ci);
                var modul = new AnyModulMfc(schema) { Address = 0, ModulType = 1630 };
                modul.ConnectionObject = ci;
                schema.ModulesMfc.Add(modul);
                var port = (SmiPortMfc)schema.PortFactory.CreatePort(PortTypes.Smi, schema.FunctionBlock, 65535);
                port.SetModul(modul, 1);
                RunningSchema.Run(schema, pty.InDir, () =>
                {
                    port.InPosition.Value = 50;
                    // the motor's status while it moves: busy (Current at Max), position and cycle count
                    Assert.True(PtyPair.WaitFor(() => port.OutPosition.Value == 50, 8000));
                    Assert.Equal(port.Current.Max, port.Current.Value.Value);
                    Assert.Equal(7, port.OutZyklus.Value.Value);
                    // ready again after the next ping (the processor's worker then ends)
                    Assert.True(PtyPair.WaitFor(() => port.Current.Value == port.Current.Min, 8000));
                    // 50 % is 0x7FFF, sent low byte first to the motors of bit mask 0x02
                    lock (frames)
                        Assert.Contains(frames, f => f.Length == 9 && f[2] == 0x15 && f[3] == 0x02 && f[4] == 0 && f[5] == 0xFF && f[6] == 0x7F);
                });
            }
        }
    }
}
