using System.Net;
using System.Net.Sockets;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // The master (frames built and decoded by the CAS Modbus stand-in, stubs/native/casmodbus.c)
    // against the project's own Modbus TCP slave on 127.0.0.1.
    public class ModbusTests
    {
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static ModbusPortMfc NewModbusPort(SchemaMfc schema, int port, out IComPortMfc com)
        {
            var ci = new CommunicationInterface(schema);
            ci.Type = CommunicationInterfaceTypes.ModbusIP;
            ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
            ci.Settings[(byte)InterfaceSettingIndex.Port] = port.ToString();
            com = ci.ToComPort();
            Assert.True(com.Connect(ci).CanContinue);
            var modul = new AnyModulMfc(schema);
            modul.Address = 1;
            modul.ComPort = com;
            var mp = (ModbusPortMfc)schema.PortFactory.CreatePort(PortTypes.Modbus, schema.FunctionBlock, 65535);
            mp.ModbusConfig.Create(2);
            ModbusPortConfigItem write = mp.ModbusConfig.Items[0];
            write.RegisterID = 150;
            write.FunctionWrite = WriteFunctions.F6_Write_Single_Register;
            ModbusPortConfigItem read = mp.ModbusConfig.Items[1];
            read.RegisterID = 150;
            read.FunctionRead = ReadFunctions.F3_Read_Holding_Registers;
            read.Signed = true;
            mp.ConnectorCount = 2;
            mp.SetModul(modul, 0);
            return mp;
        }

        [Fact]
        public void ModbusPortWritesIntoTheSlaveAndReadsItBack()
        {
            int port = FreePort();
            var schema = new SchemaMfc(new PortFactoryMfc());
            schema.FunctionBlock = new FunctionBlockMfc(schema);
            var slave = new ModbusSlaveTCP(1, port);
            slave.Start(schema);
            IComPortMfc com = null;
            try
            {
                ModbusPortMfc mp = NewModbusPort(schema, port, out com);
                // a register nobody wrote yet: the slave answers exception 2, the read fails
                Assert.False(mp.GetPortValue());
                Assert.False(mp.MultiInputs[1].Value.HasValue);

                mp.MultiInputs[0].Value = new DoubleN(-12.0);
                mp.ConnectorValueChanged(mp.MultiInputs[0]);
                Assert.True(mp.GetPortValue());
                Assert.Equal(-12.0, mp.MultiInputs[1].Value.Value);
            }
            finally
            {
                if (com != null)
                    com.Disconnect();
                slave.Stop();
            }
        }
    }
}
