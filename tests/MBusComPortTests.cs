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
        [Fact]
        public void PolledMeterRecordsLandOnThePortsConnectors()
        {
            using (var pty = new PtyPair())
            {
                // RSP_UD of the meter at primary address 5
                byte[] answer = MBusTests.LongFrame(0x72,
                                                    0x0C, 0x13, 0x78, 0x56, 0x34, 0x12,   // 8 digit BCD, volume 10^-3 m3
                                                    0x02, 0x65, 0xF6, 0xFF);              // int16, external temperature 10^-2 degC
                // the meter answers REQ_UD2 (10 7B 05 80 16) to its own address only
                pty.Serve(b => b.Length == 5 && b[0] == 0x10 && b[1] == 0x7B && b[2] == 0x05 ? answer : null);
                var schema = RunningSchema.New();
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
