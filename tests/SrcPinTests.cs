using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // Pins of the SRC board (SRCComPins) through sysfs-like files in a folder of the test.
    [Collection("serial")] // FileConnectionDriver.GpioRoot is shared with ModbusDriverTests (TorvonixModbus)
    public class SrcPinTests
    {
        [Fact]
        public void InputPinIsReadAndGpioOutputIsWritten()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sysfs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir + "/gpio26");
            Directory.CreateDirectory(dir + "/gpio120");
            File.WriteAllText(dir + "/gpio26/value", "0");
            File.WriteAllText(dir + "/gpio120/value", "1");
            string gpioRoot = FileConnectionDriver.GpioRoot;
            FilePinHandle pause = SRCComPins.IOPathList[13];
            string pausePath = pause.PinPath1;
            FileConnectionDriver.GpioRoot = dir;
            pause.PinPath1 = dir + "/gpio120/value";
            SchemaMfc schema = null;
            try
            {
                schema = RunningSchema.Load(s =>
                {
                    var ci = new CommunicationInterface(s) { Type = CommunicationInterfaceTypes.OblerioSRC };
                    s.Interfaces.Add(ci);
                    var modul = new AnyModulMfc(s) { Address = 1, ConnectionObject = ci };
                    s.ModulesMfc.Add(modul);
                    var input = (BasicPortBaseMfc)s.PortFactory.CreatePort(PortTypes.Analog, s.FunctionBlock, 65535);
                    input.GetValueInterval = 1;
                    input.SetModul(modul, 13);
                    ((BasicPortBaseMfc)s.PortFactory.CreatePort(PortTypes.Relais, s.FunctionBlock, 65535)).SetModul(modul, 11);
                });
                var ports = schema.FindModul(100001).PortListMfc;
                BasicPortBaseMfc analog = null, relais = null;
                foreach (BasicPortBaseMfc p in ports.Values)
                    if (p.MAddress == 13) analog = p; else relais = p;
                // OblerioSRC polls only its FastInputPorts (SchemaMfc.AddPort puts the input there)
                RunningSchema.WaitFor(() => analog.Current.Value == new DoubleN(1));

                relais.Current.Value = new DoubleN(relais.Current.Max);
                RunningSchema.WaitFor(() => File.ReadAllText(dir + "/gpio26/value") == "1");
            }
            finally
            {
                if (schema != null)
                {
                    schema.Stop();
                    schema.ModulesMfc.Values[0].UnInitialize();
                }
                FileConnectionDriver.GpioRoot = gpioRoot;
                pause.PinPath1 = pausePath;
                Directory.Delete(dir, true);
            }
        }
    }
}
