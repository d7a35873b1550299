using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.ViewModel.Common;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    [Collection("serial")]
    public class DundHTests
    {
        // AA address command d3 d4 d5 d6 crc; CRC-8 (x^8 + x^2 + x + 1, start 0) over bytes 1..6
        static byte Crc(byte[] f)
        {
            int crc = 0;
            for (int i = 1; i < 7; i++)
            {
                crc ^= f[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1;
            }
            return (byte)crc;
        }

        [Fact]
        public void RefreshAsksThePanelAndItsAnswersUpdateThePort()
        {
            using (var pty = new PtyPair())
            {
                var frames = new List<byte[]>();
                // panel 5: the contactor controller (command 0) reports line 1 active
                pty.Serve(b =>
                {
                    if (b.Length != 8 || b[0] != 0xAA || b[1] != 5 || b[7] != Crc(b)) return null;
                    lock (frames) frames.Add(b);
                    var a = new byte[] { 0xAA, 5, b[2], 0, 0, (byte)(b[2] == 0 ? 0x01 : 0), 0, 0 };
                    a[7] = Crc(a);
                    return a;
                });
                var schema = RunningSchema.New();
                var ci = new CommunicationInterface(schema) { Type = CommunicationInterfaceTypes.DundH };
                ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
                schema.Interfaces.Add(ci);
                var modul = new AnyModulMfc(schema) { Address = 1 };
                modul.ConnectionObject = ci;
                schema.ModulesMfc.Add(modul);
                var port = (DundHPortMfc)schema.PortFactory.CreatePort(PortTypes.DundH, modul, 5);
                schema.FunctionBlock.AddPort(port);
                RunningSchema.Run(schema, pty.InDir, () =>
                {
                    port.Refresh.Value = port.Refresh.Max;
                    Assert.True(PtyPair.WaitFor(() => port.Linie1Active.Value == port.Linie1Active.Max));
                    Assert.Equal(port.Linie2Active.Min, port.Linie2Active.Value.Value);
                    Assert.True(PtyPair.WaitFor(() => port.Current.Value == port.Current.Max));
                    lock (frames)
                        Assert.Contains(frames, f => f[2] == 0x05);
                });
            }
        }

        [Fact]
        public void SwitchSettingsSplitIntoTheirSingleFlags()
        {
            Enum settings = DundHPortMfc.DILG1Values.Lueftungszeitbegrenzung | DundHPortMfc.DILG1Values.SpeicherbetriebZu;
            Assert.Equal(new Enum[] { DundHPortMfc.DILG1Values.Lueftungszeitbegrenzung, DundHPortMfc.DILG1Values.SpeicherbetriebZu }, settings.GetIndividualFlags());
        }
    }
}
