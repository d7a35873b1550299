using System.IO;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.MBus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    [Collection("serial")]
    public class MBusComPortTests
    {
        // RSP_UD of the meter at primary address 5: 68 L L 68 08 05 72 <fixed header> <records> CS 16
        static byte[] RspUd(params byte[] records)
        {
            var user = new MemoryStream();
            user.Write(new byte[] { 0x08, 0x05, 0x72, 0x78, 0x56, 0x34, 0x12, 0x24, 0x40, 0x01, 0x07, 0x55, 0x00, 0x00, 0x00 }, 0, 15);
            user.Write(records, 0, records.Length);
            byte[] u = user.ToArray();
            var frame = new MemoryStream();
            frame.Write(new byte[] { 0x68, (byte)u.Length, (byte)u.Length, 0x68 }, 0, 4);
            frame.Write(u, 0, u.Length);
            byte cs = 0;
            foreach (byte b in u) cs += b;
            frame.WriteByte(cs);
            frame.WriteByte(0x16);
            return frame.ToArray();
        }

        [Fact]
        public void PolledMeterRecordsLandOnThePortsConnectors()
        {
            using (var pty = new PtyPair())
            {
                byte[] answer = RspUd(0x0C, 0x13, 0x78, 0x56, 0x34, 0x12,   // 8 digit BCD, volume 10^-3 m3
                                      0x02, 0x65, 0xF6, 0xFF);             // int16, external temperature 10^-2 degC
                // the meter answers REQ_UD2 (10 7B 05 80 16) to its own address only
                pty.Serve(b => b.Length == 5 && b[0] == 0x10 && b[1] == 0x7B && b[2] == 0x05 ? answer : null);
                var schema = new SchemaMfc(new PortFactoryMfc());
                schema.FunctionBlock = new FunctionBlockMfc(schema);
                var ci = new CommunicationInterface(schema) { Type = CommunicationInterfaceTypes.MBus };
                ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
                ci.Settings[(byte)InterfaceSettingIndex.BaudRate] = 2400;
                ci.Settings[(byte)InterfaceSettingIndex.SleepTime] = 50;
                ci.Settings[(byte)InterfaceSettingIndex.ReceiveTimeout] = 1000;
                schema.Interfaces.Add(ci);
                var modul = new AnyModulMfc(schema) { Address = 5 };
                modul.ConnectionObject = ci;
                schema.ModulesMfc.Add(modul);
                var port = (MBusPortMfc)schema.PortFactory.CreatePort(PortTypes.MBus, modul, modul.GetNextMAddress());
                schema.FunctionBlock.AddPort(port);
                var config = new MBusPortConfig();
                config.Create(2);
                config.Items[0].Id = 2;
                config.Items[1].Id = 1;
                foreach (MBusPortConfigItem item in config.Items)
                    item.CField = CFields.CF7B;
                port.LoadMBusConfig(config);

                pty.InDir(schema.InitializeAndConnectComPorts);
                schema.Start();
                try
                {
                    // the interface's polling cycle (every 60 s) reads the meter
                    ci.ExecuteInputsSimple(null);
                    Assert.Equal(100d, port.Current.Value.Value);
                    Assert.Equal(-0.1, port.MultiInputs[0].Value.Value, 6);
                    Assert.Equal(12345.678, port.MultiInputs[1].Value.Value, 6);
                }
                finally
                {
                    schema.Stop();
                    schema.DisconnectComPorts();
                }
            }
        }
    }
}
