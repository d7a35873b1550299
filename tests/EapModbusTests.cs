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
    public class EapModbusTests
    {
        // EAP over TCP (port 502 and unit 230, fixed by the driver): connecting enables the
        // configuration (4660 into 31 and 32); module 1 gets register block 100: digital inputs in
        // 102, digital outputs (from pin 9 on a 5721) in 100.
        [Fact]
        public void EapModbusTcpReadsInputsAndWritesOutputs()
        {
            using (var slave = new RegisterSlave().Listen(502))
            {
                CommunicationInterface ci;
                AnyModulMfc modul;
                SchemaMfc schema = ModbusDriverTests.Schema(CommunicationInterfaceTypes.EapModbusTcp, 502, out ci, out modul);
                modul.ModulType = 5721;
                var di = (BasicPortBaseMfc)schema.PortFactory.CreatePort(PortTypes.FastDI, schema.FunctionBlock, 65535);
                di.SetModul(modul, 2);
                var relais = (RelaisPortMfc)schema.PortFactory.CreatePort(PortTypes.Relais, schema.FunctionBlock, 65535);
                relais.SetModul(modul, 10);
                slave[102] = 2;
                ModbusDriverTests.Run(schema, () =>
                {
                    Assert.Equal(new[] { 4660, 4660 }, new int[] { slave[31], slave[32] });
                    Assert.True(modul.ComPort.GetPortValue(di).CanContinue);
                    Assert.Equal(di.Current.Max, di.Current.Value.Value);
                    relais.Current.Value = relais.Current.Max;
                    Assert.True(modul.ComPort.SetPortValue(relais).CanContinue);
                    Assert.Equal(2, slave[100]);
                });
            }
        }

    }
}
