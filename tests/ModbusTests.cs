using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // A ModbusPortMfc on a Modbus interface (master frames built and decoded by stubs/native/casmodbus.c)
    // against the project's own Modbus slave.
    [Collection("serial")]
    public class ModbusTests
    {
        // Item 0 writes register 150 (F6), item 1 reads it back (F3); the slave has not set it yet.
        // A Modbus port of module 1 on com with one item, which set configures before the port takes the module.
        static ModbusPortMfc OneItemPort(SchemaMfc schema, IComPortMfc com, Action<ModbusPortConfigItem> set)
        {
            var modul = new AnyModulMfc(schema) { Address = 1, ComPort = com };
            var mp = (ModbusPortMfc)schema.PortFactory.CreatePort(PortTypes.Modbus, schema.FunctionBlock, 65535);
            mp.ModbusConfig.Create(1);
            set(mp.ModbusConfig.Items[0]);
            mp.ConnectorCount = 1;
            mp.SetModul(modul, 0);
            return mp;
        }

        static void WriteAndReadBack(SchemaMfc schema, CommunicationInterface ci)
        {
            IComPortMfc com = ci.ToComPort();
            try
            {
                Assert.True(com.Connect(ci).CanContinue);
                var modul = new AnyModulMfc(schema);
                modul.Address = 1;
                modul.ComPort = com;
                var mp = (ModbusPortMfc)schema.PortFactory.CreatePort(PortTypes.Modbus, schema.FunctionBlock, 65535);
                mp.ModbusConfig.Create(2);
                mp.ModbusConfig.Items[0].RegisterID = 150;
                mp.ModbusConfig.Items[0].FunctionWrite = WriteFunctions.F6_Write_Single_Register;
                mp.ModbusConfig.Items[1].RegisterID = 150;
                mp.ModbusConfig.Items[1].FunctionRead = ReadFunctions.F3_Read_Holding_Registers;
                mp.ModbusConfig.Items[1].Signed = true;
                mp.ConnectorCount = 2;
                mp.SetModul(modul, 0);

                Assert.False(mp.GetPortValue());
                Assert.False(mp.MultiInputs[1].Value.HasValue);
                mp.MultiInputs[0].Value = new DoubleN(-12.0);
                mp.ConnectorValueChanged(mp.MultiInputs[0]);
                Assert.True(mp.GetPortValue());
                Assert.Equal(-12.0, mp.MultiInputs[1].Value.Value);
            }
            finally
            {
                com.Disconnect();
            }
        }

        [Fact]
        public void ModbusTcpPortWritesIntoTheSlaveAndReadsItBack()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            SchemaMfc schema = RunningSchema.New();
            var slave = new ModbusSlaveTCP(1, port);
            slave.Start(schema);
            try
            {
                var ci = new CommunicationInterface(schema);
                ci.Type = CommunicationInterfaceTypes.ModbusIP;
                ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
                ci.Settings[(byte)InterfaceSettingIndex.Port] = port.ToString();
                WriteAndReadBack(schema, ci);
            }
            finally
            {
                slave.Stop();
            }
        }

        // The slave holds registers 0..200 and refuses a write to 300 with an exception reply.
        [Fact]
        public void ModbusTcpPortReportsARefusedWrite()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            SchemaMfc schema = RunningSchema.New();
            var slave = new ModbusSlaveTCP(1, port);
            slave.Start(schema);
            var ci = new CommunicationInterface(schema);
            ci.Type = CommunicationInterfaceTypes.ModbusIP;
            ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
            ci.Settings[(byte)InterfaceSettingIndex.Port] = port.ToString();
            IComPortMfc com = ci.ToComPort();
            try
            {
                Assert.True(com.Connect(ci).CanContinue);
                ModbusPortMfc mp = OneItemPort(schema, com, item => { item.RegisterID = 300; item.FunctionWrite = WriteFunctions.F6_Write_Single_Register; });

                mp.MultiInputs[0].Value = new DoubleN(5.0);
                Assert.False(com.SetPortValue(mp, mp.MultiInputs[0]).CanContinue);
            }
            finally
            {
                com.Disconnect();
                slave.Stop();
            }
        }

        [Fact]
        public void ModbusRtuPortWritesIntoTheSlaveAndReadsItBack()
        {
            // both ends take a COM setting n as the path "COMn", relative to the working directory
            string name = "modbus" + Guid.NewGuid().ToString("N");
            var socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM" + name + "m pty,raw,echo=0,link=COM" + name + "s") { UseShellExecute = false });
            for (int i = 0; i < 50 && !(File.Exists("COM" + name + "m") && File.Exists("COM" + name + "s")); i++)
                Thread.Sleep(100);
            SchemaMfc schema = RunningSchema.New();
            var slave = new ModbusSlaveRTU(1, name + "s", 19200, 8, Parity.None, StopBits.One, 0);
            slave.Start(schema);
            try
            {
                var ci = new CommunicationInterface(schema);
                ci.Type = CommunicationInterfaceTypes.ModbusRTU;
                ci.Settings[(byte)InterfaceSettingIndex.COM] = name + "m";
                ci.Settings[(byte)InterfaceSettingIndex.BaudRate] = "19200";
                ci.Settings[(byte)InterfaceSettingIndex.Parity] = "None";
                WriteAndReadBack(schema, ci);
            }
            finally
            {
                slave.Stop();
                socat.Kill();
                File.Delete("COM" + name + "m");
                File.Delete("COM" + name + "s");
            }
        }

        // An RTU frame with its last two bytes set to the CRC of the bytes before them.
        static byte[] WithCrc(params byte[] frame)
        {
            byte[] crc = CRCHelper.CreateCRC(ref frame, frame.Length - 2);
            frame[frame.Length - 2] = crc[0];
            frame[frame.Length - 1] = crc[1];
            return frame;
        }

        // A one-item Modbus port (set configures its item) on an RTU interface connected to COM1 of pty.
        static void OnRtuPort(PtyPair pty, Action<ModbusPortConfigItem> set, Action<IComPortMfc, ModbusPortMfc> check)
        {
            SchemaMfc schema = RunningSchema.New();
            var ci = new CommunicationInterface(schema);
            ci.Type = CommunicationInterfaceTypes.ModbusRTU;
            ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
            ci.Settings[(byte)InterfaceSettingIndex.Parity] = "None";
            pty.InDir(() =>
            {
                IComPortMfc com = ci.ToComPort();
                try
                {
                    Assert.True(com.Connect(ci).CanContinue);
                    check(com, OneItemPort(schema, com, set));
                }
                finally
                {
                    com.Disconnect();
                }
            });
        }

        // A read of one coil over RTU is answered with one data byte, a 6-byte frame.
        [Fact]
        public void ModbusRtuPortReadsACoil()
        {
            using (var pty = new PtyPair())
            {
                pty.Serve(b => b.Length < 8 || b[1] != 1 ? null : WithCrc(1, 1, 1, 1, 0, 0));
                OnRtuPort(pty, item => { item.RegisterID = 10; item.FunctionRead = ReadFunctions.F1_Read_Coil; }, (com, mp) =>
                {
                    Assert.True(mp.GetPortValue());
                    Assert.Equal(1.0, mp.MultiInputs[0].Value.Value);
                });
            }
        }

        // A one-coil write over RTU carries one data byte with the coil in its low bit, then the CRC.
        [Fact]
        public void ModbusRtuPortWritesACoil()
        {
            using (var pty = new PtyPair())
            {
                byte[] sent = null;
                pty.Serve(b =>
                {
                    if (b.Length < 8 || b[1] != 15) return null;
                    sent = b;
                    return WithCrc(1, 15, 0, 10, 0, 1, 0, 0);
                });
                OnRtuPort(pty, item => { item.RegisterID = 10; item.FunctionWrite = WriteFunctions.F15_Force_Multiple_Coils; }, (com, mp) =>
                {
                    mp.MultiInputs[0].Value = new DoubleN(1.0);
                    com.SetPortValue(mp, mp.MultiInputs[0]);
                    Assert.True(PtyPair.WaitFor(() => sent != null));
                    Assert.Equal(WithCrc(1, 15, 0, 10, 0, 1, 1, 1, 0, 0), sent);
                });
            }
        }

        // A running schema with bus slave ports serves its Modbus slave (TCP 502, fixed by SchemaMfc);
        // a master writes register 101 into the receive port and reads the send port's register 5.
        [Fact]
        public void BusSlavePortsAreServedToAModbusMaster()
        {
            ushort rcvAddress = 0, parAddress = 0;
            SchemaMfc schema = RunningSchema.Load(s =>
            {
                var rcv = (BusSlaveRcvPortMfc)s.PortFactory.CreatePort(PortTypes.BusSlaveRcv, s.FunctionBlock, 65535);
                rcv.RegisterID = 101;
                var snd = (BusSlaveSndPortMfc)s.PortFactory.CreatePort(PortTypes.BusSlaveSnd, s.FunctionBlock, 65535);
                snd.RegisterID = 5;
                var par = (ParameterPortMfc)s.PortFactory.CreatePort(PortTypes.Parameter, s.FunctionBlock, 65535);
                par.Current.SetValueTypeAndLimitsLike(snd.Current);
                new PortConnectionMfc(s.FunctionBlock, par.Current, snd.Current, new PortConnectionValues());
                rcvAddress = rcv.FBAddress;
                parAddress = par.FBAddress;
            });
            var master = RunningSchema.New();
            var ci = new CommunicationInterface(master);
            ci.Type = CommunicationInterfaceTypes.ModbusIP;
            ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
            ci.Settings[(byte)InterfaceSettingIndex.Port] = "502";
            IComPortMfc com = ci.ToComPort();
            try
            {
                Assert.True(schema.ModbusSlave.IsRunning());
                ((ParameterPortMfc)schema.FunctionBlock.FindFBAddress(parAddress)).Current.Value = new DoubleN(42.0);
                Assert.True(com.Connect(ci).CanContinue);
                var modul = new AnyModulMfc(master) { Address = 1, ComPort = com };
                var mp = (ModbusPortMfc)master.PortFactory.CreatePort(PortTypes.Modbus, master.FunctionBlock, 65535);
                mp.ModbusConfig.Create(2);
                mp.ModbusConfig.Items[0].RegisterID = 101;
                mp.ModbusConfig.Items[0].FunctionWrite = WriteFunctions.F6_Write_Single_Register;
                mp.ModbusConfig.Items[1].RegisterID = 5;
                mp.ModbusConfig.Items[1].FunctionRead = ReadFunctions.F3_Read_Holding_Registers;
                mp.ConnectorCount = 2;
                mp.SetModul(modul, 0);
                RunningSchema.WaitFor(() => mp.GetPortValue() && mp.MultiInputs[1].Value == new DoubleN(42.0));

                mp.MultiInputs[0].Value = new DoubleN(-12.0);
                mp.ConnectorValueChanged(mp.MultiInputs[0]);
                var rcv = (BusSlaveRcvPortMfc)schema.FunctionBlock.FindFBAddress(rcvAddress);
                RunningSchema.WaitFor(() => rcv.Current.Value.HasValue);
                Assert.Equal(-12.0, rcv.Current.Value.Value);
            }
            finally
            {
                com.Disconnect();
                schema.Stop();
            }
            Assert.False(schema.ModbusSlave.IsRunning());
        }
    }
}
