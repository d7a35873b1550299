using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Bacnet;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // The schema's own BacnetServer (UDP 47808, CAS stack stand-in stubs/native/casbacnet.c) shows a
    // parameter port as Analog_Value 1 (and a second one, not externally changeable, as Analog_Value 2);
    // a Bacnet port of the same schema, on a BacnetIP interface with its own UDP port 47809 and a
    // device module at 127.0.0.1, reads and writes these objects.
    public class BacnetTests
    {
        [Fact]
        public void BacnetPortReadsAndWritesAnObjectOfTheOwnServer()
        {
            SchemaMfc schema = RunningSchema.Load(s =>
            {
                var parameter = s.PortFactory.CreatePort(PortTypes.Parameter, s.FunctionBlock, 65535);
                parameter.VisibleBacnet = true;
                parameter.Current.IsExternChangeable = true;
                s.PortFactory.CreatePort(PortTypes.Parameter, s.FunctionBlock, 65535).VisibleBacnet = true;
                var ci = new CommunicationInterface(s) { Type = CommunicationInterfaceTypes.BacnetIP };
                ci.Settings[(byte)InterfaceSettingIndex.ID] = "1";
                ci.Settings[(byte)InterfaceSettingIndex.Custom1] = "47809";
                s.Interfaces.Add(ci);
                var modul = new AnyModulMfc(s) { ModulType = (ushort)ModulTypes.Bacnet, Address = 0x7F000001, ConnectionObject = ci };
                s.ModulesMfc.Add(modul);
                var port = (BacnetPortMfc)s.PortFactory.CreatePort(PortTypes.Bacnet, s.FunctionBlock, 65535);
                port.Config.Create(3);
                foreach (var item in port.Config.Items)
                {
                    item.ObjectID = "1";
                    item.ObjectType = BacnetObjectType.Analog_Value;
                    item.Max = 100;
                }
                port.Config.Items[1].IsOutput = true;
                port.Config.Items[2].IsOutput = true;
                port.Config.Items[2].ObjectID = "2";
                port.ConnectorCount = 3;
                port.GetValueInterval = 1;
                port.SetModul(modul, modul.GetNextMAddress());
            });
            try
            {
                var ports = schema.FunctionBlock.PortListMfc.Values;
                var parameter = ports.First(p => p.PortType == PortTypes.Parameter && p.Current.IsExternChangeable);
                var fixedParameter = ports.First(p => p.PortType == PortTypes.Parameter && !p.Current.IsExternChangeable);
                var bacnet = (BacnetPortMfc)ports.First(p => p.PortType == PortTypes.Bacnet);

                parameter.Current.Value = new DoubleN(12.5);
                RunningSchema.WaitFor(() => bacnet.MultiInputs[0].Value == new DoubleN(12.5));

                // the server refuses the write to a value that is not externally changeable
                bacnet.MultiInputs[2].Value = new DoubleN(40);
                bacnet.MultiInputs[1].Value = new DoubleN(30);
                RunningSchema.WaitFor(() => parameter.Current.Value == new DoubleN(30));
                Assert.NotEqual(new DoubleN(40), fixedParameter.Current.Value);
            }
            finally
            {
                schema.Stop();
                schema.DisconnectComPorts();
            }
        }

        // A port that has no BACnet object yet is numbered after the ids of the configured ones.
        [Fact]
        public void ANewObjectDoesNotTakeTheIdOfAConfiguredOne()
        {
            SchemaMfc schema = RunningSchema.New();
            var fresh = schema.PortFactory.CreatePort(PortTypes.Parameter, schema.FunctionBlock, 65535);
            fresh.VisibleBacnet = true;
            var configured = schema.PortFactory.CreatePort(PortTypes.Parameter, schema.FunctionBlock, 65535);
            configured.VisibleBacnet = true;
            configured.BacnetConfig = new BacnetObjectConfig { ObjectType = BacnetObjectType.Analog_Value, ObjectID = 1 };
            var objects = new Dictionary<ulong, PortBaseMfc>();
            BacnetServer.ResetIds();
            BacnetServer.CreateObjectList(schema.FunctionBlock, objects);
            Assert.Equal(2, objects.Count);
            Assert.Equal(2u, fresh.BacnetConfig.ObjectID);
        }
    }
}
