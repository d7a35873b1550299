using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Codesys;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // SRCodesysNetVars binds UDP 1202 on every address and sends to IP:1202, so on one host the
    // interface at 127.0.0.1 receives its own telegrams: a sending port and a polled receiving port
    // of one module (CobID) are the two ends.
    public class CodesysTests
    {
        static CodesysPortMfc AddPort(SchemaMfc schema, AnyModulMfc modul, bool input, uint interval,
            int count = 1, CodesysDataTypes type = CodesysDataTypes.Int)
        {
            var port = (CodesysPortMfc)schema.PortFactory.CreatePort(PortTypes.Codesys, schema.FunctionBlock, 65535);
            var config = new CodesysPortConfig();
            config.Create(count);
            foreach (var item in config.Items)
            {
                item.DataType = type;
                item.Divisor = 10;
                item.Min = -100;
                item.Max = 100;
                item.IsInput = input;
                item.IsOutput = !input;
            }
            port.LoadCodesysConfig(config);
            port.GetValueInterval = interval;
            port.SetModul(modul, modul.GetNextMAddress());
            return port;
        }

        // A config of the same length with other items, as a config pack brings it.
        [Fact]
        public void NewConfigOfTheSameLengthGivesTheConnectorsItsLimitsAndDirection()
        {
            SchemaMfc schema = RunningSchema.New();
            var modul = new AnyModulMfc(schema) { ModulType = (ushort)ModulTypes.Codesys, Address = 5 };
            CodesysPortMfc port = AddPort(schema, modul, true, 0);
            var config = new CodesysPortConfig();
            config.Create(1);
            config.Items[0].DataType = CodesysDataTypes.Int;
            config.Items[0].Min = -50;
            config.Items[0].Max = 50;
            config.Items[0].IsOutput = true;

            port.LoadConfig(schema.Serializer.Serialize(config));

            Assert.Equal(new object[] { 50.0, false, true },
                new object[] { port.MultiInputs[0].Max, port.MultiInputs[0].IsInput, port.MultiInputs[0].IsOutput });
        }

        [Fact]
        public void NetworkVariableSentByOnePortIsReceivedByTheOther()
        {
            SchemaMfc schema = RunningSchema.Load(s =>
            {
                var ci = new CommunicationInterface(s) { Type = CommunicationInterfaceTypes.Codesys };
                ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
                s.Interfaces.Add(ci);
                var modul = new AnyModulMfc(s) { ModulType = (ushort)ModulTypes.Codesys, Address = 5, ConnectionObject = ci };
                s.ModulesMfc.Add(modul);
                AddPort(s, modul, true, 0);
                AddPort(s, modul, false, 1);
            });
            try
            {
                var ports = schema.FindModul(5 * 100000UL + 1).PortListMfc.Values;
                var sender = (CodesysPortMfc)ports.First(p => ((CodesysPortMfc)p).MultiInputs[0].IsInput);
                var receiver = (CodesysPortMfc)ports.First(p => p != sender);
                sender.MultiInputs[0].Value = new DoubleN(12.5);
                RunningSchema.WaitFor(() => receiver.MultiInputs[0].Value == new DoubleN(12.5));
                Assert.Equal(12.5, receiver.MultiInputs[0].Value.Value);
                Assert.Equal(100.0, sender.Current.Value.Value);
            }
            finally
            {
                schema.Stop();
                schema.DisconnectComPorts();
            }
        }

        // Three STRING(127) variables take 128 bytes each: the first two fill the first telegram,
        // the third goes in the second.
        [Fact]
        public void ItemsOfTheSecondTelegramReachTheirOwnVariables()
        {
            SchemaMfc schema = RunningSchema.Load(s =>
            {
                var ci = new CommunicationInterface(s) { Type = CommunicationInterfaceTypes.Codesys };
                ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
                s.Interfaces.Add(ci);
                var modul = new AnyModulMfc(s) { ModulType = (ushort)ModulTypes.Codesys, Address = 5, ConnectionObject = ci };
                s.ModulesMfc.Add(modul);
                foreach (var port in new[] { AddPort(s, modul, true, 0, 3, CodesysDataTypes.String), AddPort(s, modul, false, 1, 3, CodesysDataTypes.String) })
                    foreach (var item in port.Config.Items)
                        item.FieldLength = 127;
            });
            try
            {
                var ports = schema.FindModul(5 * 100000UL + 1).PortListMfc.Values;
                var sender = (CodesysPortMfc)ports.First(p => ((CodesysPortMfc)p).MultiInputs[0].IsInput);
                var receiver = (CodesysPortMfc)ports.First(p => p != sender);
                sender.MultiInputs[1].Value = new DoubleN(2);
                sender.MultiInputs[2].Value = new DoubleN(7);
                RunningSchema.WaitFor(() => receiver.MultiInputs[2].Value == new DoubleN(7));
                Assert.Equal(0.0, receiver.MultiInputs[0].Value.Value);
                Assert.Equal(2.0, receiver.MultiInputs[1].Value.Value);
            }
            finally
            {
                schema.Stop();
                schema.DisconnectComPorts();
            }
        }
    }
}
