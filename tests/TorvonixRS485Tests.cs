using System.Collections.Generic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Torvonix;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    [Collection("serial")]
    public class TorvonixRS485Tests
    {
        // 'S' 0 address command data... checksum (big-endian byte sum)
        internal static byte[] Answer(byte address, byte command, params byte[] data)
        {
            var a = new List<byte> { 0x53, 0x00, address, command };
            a.AddRange(data);
            int sum = 0;
            foreach (byte b in a) sum += b;
            a.Add((byte)(sum >> 8));
            a.Add((byte)sum);
            return a.ToArray();
        }

        [Fact]
        public void RelaisValueGoesOutAndTheModulesAnswersUpdateThePorts()
        {
            using (var pty = new PtyPair())
            {
                var frames = new List<byte[]>();
                // module 3: pin 1 relay, pin 2 temperature sensor at 3000 (300.0 K); requests are 'M' 0 3 (0x20 + pin) value 0 checksum
                pty.Serve(b =>
                {
                    if (b.Length != 8 || b[0] != 0x4D || b[2] != 3) return null;
                    lock (frames) frames.Add(b);
                    return b[3] == 0x22 ? Answer(3, 0x22, 0x0B, 0xB8) : Answer(3, b[3]);
                });
                var schema = RunningSchema.New();
                var ci = new CommunicationInterface(schema) { Type = CommunicationInterfaceTypes.Torvonix };
                ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
                schema.Interfaces.Add(ci);
                var modul = new AnyModulMfc(schema) { Address = 3, ModulType = 7 };
                modul.ConnectionObject = ci;
                schema.ModulesMfc.Add(modul);
                var relais = (RelaisPortMfc)schema.PortFactory.CreatePort(PortTypes.Relais, schema.FunctionBlock, 65535);
                relais.SetModul(modul, 1);
                var temp = (TemperaturePortMfc)schema.PortFactory.CreatePort(PortTypes.Temperature, schema.FunctionBlock, 65535);
                temp.ConfigType = 1;
                temp.SetModul(modul, 2);
                RunningSchema.Run(schema, pty.InDir, () =>
                {
                    relais.Current.Value = relais.Current.Max;
                    Assert.True(PtyPair.WaitFor(() => relais.Current.PinValue == relais.Current.Max));
                    lock (frames)
                        Assert.Contains(frames, f => f[3] == 0x21 && f[4] == 100 && (f[6] << 8 | f[7]) == 0x4D + 3 + 0x21 + 100);

                    Assert.True(temp.GetPortValue());
                    Assert.Equal(27.0, temp.Current.Value.Value, 1);
                });
            }
        }
    }
}
