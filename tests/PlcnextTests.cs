using System;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.PHOENIX;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Torvonix;
using MonoServer.Model.PHOENIX;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // An AXL F AI2 AO2 terminal on a PhoenixAxl interface, through the PLCnext firmware stand-in
    // (stubs/native/arpplc.c): the PLC variable "<address>.ad..input01" comes into the 0-10 V input
    // port, the 0-10 V output port's value goes into "<address>.ad..output01" (raw 0-32512 for
    // 0-10.837 V). The first start polls its ~40 s before it asks for the load (ArpSystemModule.Start(400)).
    public class PlcnextTests
    {
        [Fact]
        public void AnalogTerminalIsReadAndWrittenThroughPlcVariables()
        {
            SchemaMfc schema = RunningSchema.Load(s =>
            {
                var ci = new CommunicationInterface(s) { Type = CommunicationInterfaceTypes.PhoenixAxl };
                s.Interfaces.Add(ci);
                var modul = new AnyModulMfc(s) { ModulType = (ushort)ModulTypes.PhoenixAXLFAI2AO2, Address = 1, ConnectionObject = ci };
                s.ModulesMfc.Add(modul);
                var input = (AnalogPortMfc)s.PortFactory.CreatePort(PortTypes.Analog, s.FunctionBlock, 65535);
                input.ConfigType = (byte)AnalogPortType.Eingang_010V;
                input.GetValueInterval = 1;
                input.SetModul(modul, 1);
                var output = (AnalogPortMfc)s.PortFactory.CreatePort(PortTypes.Analog, s.FunctionBlock, 65535);
                output.ConfigType = (byte)AnalogPortType.Ausgang_010V;
                output.SetModul(modul, 3);
            });
            try
            {
                var ports = schema.FunctionBlock.PortListMfc.Values.OfType<AnalogPortMfc>().ToArray();
                var input = ports.First(p => p.MAddress == 1);
                var output = ports.First(p => p.MAddress == 3);
                string body = input.Modul.Address + ".ad..";
                ArpPlcIoContext plcInput = ArpSystemModule.GetIoContext(body + "input01", ArpPlcDataTypes.WORD);
                ArpPlcIoContext plcOutput = ArpSystemModule.GetIoContext(body + "output01", ArpPlcDataTypes.WORD);

                plcInput.SetAsDouble(16256); // half of 32512: 5.4185 V
                Assert.True(ArpSystemModule.WriteIoBuffer(plcInput));
                RunningSchema.WaitFor(() => input.Current.Value.HasValue && Math.Abs(input.Current.Value.Value - 5.4185) < 0.05);

                output.Current.Value = new DoubleN(5);
                RunningSchema.WaitFor(() => ArpSystemModule.ReadIoBuffer(plcOutput) && plcOutput.GetAsDouble(out int _) == 15000);
            }
            finally
            {
                schema.Stop();
                schema.DisconnectComPorts();
            }
        }
    }
}
