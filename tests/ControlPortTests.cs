using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Torvonix;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // Analog ports of a Torvonix module on the TorvonixModbus driver (Modbus RTU over a socat pty), whose
    // AnalogPortType names share the module's config codes with the RS485 driver.
    [Collection("serial")]
    public class ControlPortTests
    {
        // An 0-10 V output is configured with code 0x20 (register 0x0834 + pin) and sends its value in tenths
        // (register 0x64 + pin) when the logic changes it.
        [Fact]
        public void AnalogOnTorvonixModbusConfiguresAndWritesItsOutputInTenths()
        {
            using (var pty = new PtyPair())
            {
                var slave = new RegisterSlave();
                pty.Serve(b =>
                {
                    if (b.Length < 8 || b[0] != 3) return null;
                    byte[] answer = slave.Answer(PtyPair.ArrayPart(b, 1, b.Length - 3));
                    var frame = new byte[answer.Length + 3];
                    frame[0] = 3;
                    answer.CopyTo(frame, 1);
                    byte[] crc = CRCHelper.CreateCRC(ref frame, frame.Length - 2);
                    frame[frame.Length - 2] = crc[0];
                    frame[frame.Length - 1] = crc[1];
                    return frame;
                });
                CommunicationInterface ci;
                AnyModulMfc modul;
                SchemaMfc schema = ModbusDriverTests.Schema(CommunicationInterfaceTypes.TorvonixModbus, 0, out ci, out modul);
                ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
                ci.Settings[(byte)InterfaceSettingIndex.Parity] = "None";
                modul.Address = 3;
                modul.ModulType = (ushort)ModulTypes.TorvonixAnalogOut;
                var analog = (AnalogPortMfc)schema.PortFactory.CreatePort(PortTypes.Analog, schema.FunctionBlock, 65535);
                analog.ConfigType = (byte)AnalogPortType._0_10V;
                analog.SetModul(modul, 1);
                string gpio = FileConnectionDriver.GpioRoot;
                FileConnectionDriver.GpioRoot = Path.GetDirectoryName(pty.Com);
                try
                {
                    pty.InDir(() => ModbusDriverTests.Run(schema, () =>
                    {
                        Assert.True(analog.SetPortConfig());
                        analog.Current.Value = (DoubleN)4.2;
                        analog.ConnectorValueChanged(analog.Current);
                        Assert.Equal(new[] { 0x20, 42 }, new int[] { slave[0x0835], slave[0x65] });
                    }));
                }
                finally
                {
                    FileConnectionDriver.GpioRoot = gpio;
                }
            }
        }
    }
}
