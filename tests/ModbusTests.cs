using System.Net;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Xunit;

namespace Lorralor.Assemble.Tests
{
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

        // The master (frames built and decoded by the CAS Modbus stand-in) against the project's own slave.
        [Fact]
        public void MasterWritesAndReadsRegistersOfTheProjectsSlave()
        {
            int port = FreePort();
            var slave = new ModbusSlaveTCP(1, port);
            slave.Start(new SchemaMfc(new PortFactoryMfc()));
            try
            {
                var master = new ConnectModbusTCP(null, "127.0.0.1", port, 1000, 1000);
                master.Connect();
                Assert.True(master.WriteRegister(1, 150, 0xFF38, false));
                Assert.Equal(-200d, master.Read(1, 150, ReadFunctions.F3_Read_Holding_Registers, 1, false, DataTypes.Register, true, ByteOrders.Low_Reg_High_Byte).Value);
                Assert.True(master.WriteMultiRegister(1, 160, new ushort[] { 1, 2 }, false));
                Assert.Equal(65538d, master.Read(1, 160, ReadFunctions.F3_Read_Holding_Registers, 2, false, DataTypes.Integer, false, ByteOrders.Low_Reg_High_Byte).Value);
                // a register nobody set is answered with exception 2, which the master reports as CRCException
                Assert.Throws<CRCException>(() => master.Read(1, 199, ReadFunctions.F3_Read_Holding_Registers, 1, false, DataTypes.Register, false, ByteOrders.Low_Reg_High_Byte));
                master.Disconnect();
            }
            finally
            {
                slave.Stop();
            }
        }
    }
}
