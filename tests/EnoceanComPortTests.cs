using System.Collections.Generic;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    [Collection("serial")]
    public class EnoceanComPortTests
    {
        // 0x55, header (data length, optional length, type), CRC8 header, data, optional data, CRC8 data
        static byte[] Esp3(byte type, byte[] data, byte[] opt)
        {
            byte[] header = { 0x00, (byte)data.Length, (byte)opt.Length, type };
            var h = new CRC8();
            h.Update(header, 0, header.Length);
            var d = new CRC8();
            d.Update(data, 0, data.Length);
            d.Update(opt, 0, opt.Length);
            var frame = new MemoryStream();
            frame.WriteByte(0x55);
            frame.Write(header, 0, header.Length);
            frame.WriteByte(h.Value);
            frame.Write(data, 0, data.Length);
            frame.Write(opt, 0, opt.Length);
            frame.WriteByte(d.Value);
            return frame.ToArray();
        }

        static byte[] Radio(params byte[] data)
        {
            return Esp3(0x01, data, new byte[] { 0x03, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 });
        }

        static EnoceanPortMfc Port(SchemaMfc schema, AnyModulMfc modul, EnoceanPortTypes eep, uint sender, params EnoceanPortConnectorTypes[] multi)
        {
            var port = (EnoceanPortMfc)schema.PortFactory.CreatePort(PortTypes.Enocean, schema.FunctionBlock, 65535);
            port.ConfigType = (byte)eep;
            port.SenderID = EnoceanId.FromUint(sender);
            port.ConnectorCount = (ushort)multi.Length;
            for (int i = 0; i < multi.Length; i++)
            {
                var c = (EnoceanPortConnector)port.MultiOutputs[i];
                c.EnoceanType = multi[i];
                c.EnoceanSuffix = (byte)(multi[i] == EnoceanPortConnectorTypes.Button ? i : 0);
            }
            port.SetModul(modul, modul.GetNextMAddress());
            return port;
        }

        [Fact]
        public void LightTemperatureOccupancyTelegramFillsEachPortFromItsOwnByte()
        {
            var schema = RunningSchema.New();
            var modul = new AnyModulMfc(schema) { ModulType = 105, Address = 1 };
            schema.ModulesMfc.Add(modul);
            var port = Port(schema, modul, EnoceanPortTypes.A50801, 0x01020307, EnoceanPortConnectorTypes.Occupancy,
                EnoceanPortConnectorTypes.SupplyVoltage, EnoceanPortConnectorTypes.Illumination, EnoceanPortConnectorTypes.Temperature);
            port.MultiOutputs[0].SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 1, 0, true);
            port.MultiOutputs[1].SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 5.1, 1, true);
            port.MultiOutputs[2].SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 510, 0, true);
            port.MultiOutputs[3].SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 51, 1, true);
            // A5-08-01: DB3 supply voltage, DB2 illumination, DB1 temperature, DB0 bit 3 = data telegram
            var packet = new RadioPacket4BS(EnoceanId.FromUint(0x01020307), EnoceanRadioTypes.Radio4BS_A5, EnoceanId.MultiCast)
            { Db3 = 0xFF, Db2 = 0x80, Db1 = 0x32, Db0 = 0x08 };
            port.EEPParser.ParsePacket(packet);
            Assert.Equal(5.1, port.MultiOutputs[1].Value.Value, 1);
            Assert.Equal(256d, port.MultiOutputs[2].Value.Value);
            Assert.Equal(10d, port.MultiOutputs[3].Value.Value, 1);
            Assert.Equal(0d, port.MultiOutputs[0].Value.Value);
        }

        [Fact]
        public void TelegramsReachThePortsAndAnActuatorValueGoesOut()
        {
            using (var pty = new PtyPair())
            {
                var sent = new List<byte[]>();
                // the stick answers every command with RET_OK and keeps the radio telegrams it is given
                pty.Serve(b =>
                {
                    if (b.Length > 4 && b[4] == 0x01) { lock (sent) sent.Add(b); return null; }
                    return Esp3(0x02, new byte[] { 0x00 }, new byte[0]);
                });
                var schema = RunningSchema.New();
                var ci = new CommunicationInterface(schema) { Type = CommunicationInterfaceTypes.EnoceanESP3 };
                ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
                ci.Settings[(byte)InterfaceSettingIndex.ID] = "FFAA0000";
                schema.Interfaces.Add(ci);
                var modul = new AnyModulMfc(schema) { ModulType = 105, Address = 1 };
                modul.ConnectionObject = ci;
                schema.ModulesMfc.Add(modul);
                var temp = Port(schema, modul, EnoceanPortTypes.A50205, 0x01020304);
                temp.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 40, 1, true);
                var rocker = Port(schema, modul, EnoceanPortTypes.F60201, 0x01020305, EnoceanPortConnectorTypes.Button, EnoceanPortConnectorTypes.Button,
                    EnoceanPortConnectorTypes.Button, EnoceanPortConnectorTypes.Button, EnoceanPortConnectorTypes.ButtonUps);
                var actuator = Port(schema, modul, EnoceanPortTypes.D20101, 0x01020306, EnoceanPortConnectorTypes.Switch, EnoceanPortConnectorTypes.Number);
                ((EnoceanPortConnector)actuator.MultiOutputs[0]).FixedName = FixedNames.Status;
                ((EnoceanPortConnector)actuator.MultiOutputs[1]).FixedName = FixedNames.Status;
                RunningSchema.Run(schema, pty.InDir, () =>
                {
                    // 4BS A5-02-05: DB1 = 0x80 of 255..0 over 0..40 °C, DB0 bit 3 = data telegram
                    pty.Write(Radio(0xA5, 0x00, 0x00, 0x80, 0x08, 0x01, 0x02, 0x03, 0x04, 0x00));
                    // RPS F6-02-01: 0x30 = button AO (1) pressed, status T21|NU
                    pty.Write(Radio(0xF6, 0x30, 0x01, 0x02, 0x03, 0x05, 0x30));
                    Assert.True(PtyPair.WaitFor(() => temp.Current.Value.HasValue && rocker.MultiOutputs[1].Value.HasValue));
                    Assert.Equal(19.9, temp.Current.Value.Value, 1);
                    Assert.Equal(rocker.MultiOutputs[1].Max, rocker.MultiOutputs[1].Value.Value);

                    actuator.MultiOutputs[0].Value = new DoubleN(1.0);
                    // VLD D2-01 "set output": command 0x01, channel 0, 100 %, from the stick's id to the actuator
                    Assert.True(PtyPair.WaitFor(() => { lock (sent) return sent.Exists(f => f[6] == 0xD2 && f[7] == 0x01 && f[9] == 100); }));
                });
            }
        }
    }
}
