using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Torvonix;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // A plain Modbus register map (FC 3/4 read, 6/16 write), served over TCP on 127.0.0.1 or as the
    // answer to RTU frames, for the controller layouts the project's slave (registers 0..200) cannot hold.
    sealed class RegisterSlave : IDisposable
    {
        public readonly Dictionary<int, ushort> Registers = new Dictionary<int, ushort>();
        TcpListener _listener;
        public int Port;

        public RegisterSlave Listen(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try { while (true) { TcpClient c = _listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return this;
        }

        public ushort this[int register]
        {
            get { lock (Registers) { ushort v; Registers.TryGetValue(register, out v); return v; } }
            set { lock (Registers) Registers[register] = value; }
        }

        static bool Fill(NetworkStream s, byte[] b)
        {
            for (int n = 0, r; n < b.Length; n += r)
                if ((r = s.Read(b, n, b.Length - n)) <= 0) return false;
            return true;
        }

        void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    NetworkStream s = c.GetStream();
                    var head = new byte[7];
                    while (Fill(s, head))
                    {
                        var pdu = new byte[((head[4] << 8) | head[5]) - 1];
                        if (!Fill(s, pdu)) return;
                        byte[] answer = Answer(pdu);
                        var frame = new byte[7 + answer.Length];
                        Array.Copy(head, frame, 7);
                        frame[4] = (byte)((answer.Length + 1) >> 8);
                        frame[5] = (byte)(answer.Length + 1);
                        answer.CopyTo(frame, 7);
                        s.Write(frame, 0, frame.Length);
                    }
                }
                catch (Exception) { }
            }
        }

        // Function code, address, count/value, ... -> the answer PDU.
        public byte[] Answer(byte[] p)
        {
            int address = (p[1] << 8) | p[2], n = (p[3] << 8) | p[4];
            switch (p[0])
            {
                case 3:
                case 4:
                    var r = new byte[2 + 2 * n];
                    r[0] = p[0];
                    r[1] = (byte)(2 * n);
                    for (int i = 0; i < n; i++) { ushort v = this[address + i]; r[2 + 2 * i] = (byte)(v >> 8); r[3 + 2 * i] = (byte)v; }
                    return r;
                case 6:
                    this[address] = (ushort)n;
                    return (byte[])p.Clone();
                case 16:
                    for (int i = 0; i < n; i++) this[address + i] = (ushort)((p[6 + 2 * i] << 8) | p[7 + 2 * i]);
                    return new[] { p[0], p[1], p[2], p[3], p[4] };
                default:
                    return new[] { (byte)(p[0] | 0x80), (byte)1 };
            }
        }

        public void Dispose()
        {
            _listener?.Stop();
        }
    }

    // The Modbus-based controller drivers, built by CommunicationInterface.ToComPort in a schema
    // built from objects, poll their modules against a slave on 127.0.0.1.
    [Collection("serial")]
    public class ModbusDriverTests
    {
        internal static SchemaMfc Schema(CommunicationInterfaceTypes type, int port, out CommunicationInterface ci, out AnyModulMfc modul)
        {
            // The schema is never started: no logic processor left running by an earlier test runs its ports.
            Processor.LogicProcessor?.Stop();
            var schema = RunningSchema.New();
            ci = new CommunicationInterface(schema) { Type = type };
            ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
            ci.Settings[(byte)InterfaceSettingIndex.Port] = port.ToString();
            schema.Interfaces.Add(ci);
            modul = new AnyModulMfc(schema) { Address = 1 };
            modul.ConnectionObject = ci;
            schema.ModulesMfc.Add(modul);
            return schema;
        }

        internal static void Run(SchemaMfc schema, Action test)
        {
            schema.InitializeAndConnectComPorts();
            try
            {
                schema.InitializeIndexComPorts();
                test();
            }
            finally
            {
                schema.DisconnectComPorts();
            }
        }

        // Axioline RTD module: the refresh thread mirrors the input block from 8000 (after writing
        // the controller's watch time 2006); the port reads its tenths of a degree from the mirror.
        [Fact]
        public void PhoenixModbusReadsAnRtdModuleFromTheInputBlock()
        {
            using (var slave = new RegisterSlave().Listen())
            {
                CommunicationInterface ci;
                AnyModulMfc modul;
                SchemaMfc schema = Schema(CommunicationInterfaceTypes.PhoenixModbus, slave.Port, out ci, out modul);
                modul.ModulType = (ushort)ModulTypes.PhoenixIBILTEMP8;
                modul.HWSerie = HWSeries.PhoenixAxioline;
                modul.Options = ModulSettings.IsRTD;
                modul.PinCount = 8;
                modul.FirmwareID = 100; // none of the ModulModelf kinds (MR is 0)
                var temp = (TemperaturePortMfc)schema.PortFactory.CreatePort(PortTypes.Temperature, schema.FunctionBlock, 65535);
                temp.ConfigType = (byte)TemperaturePortType.PT1000;
                temp.SetModul(modul, 2);
                slave[8001] = 235;
                Run(schema, () =>
                {
                    RunningSchema.WaitFor(() => modul.ComPort.GetPortValue(temp).CanContinue && temp.Current.Value == new DoubleN(23.5), 5);
                    Assert.Equal(2, slave[2006]);
                });
            }
        }

        // Axioline 0..10 V input module: its raw full scale is 10000, as on the write side.
        [Fact]
        public void PhoenixModbusScalesAnAnalogInputByItsModulesFullScale()
        {
            using (var slave = new RegisterSlave().Listen())
            {
                CommunicationInterface ci;
                AnyModulMfc modul;
                SchemaMfc schema = Schema(CommunicationInterfaceTypes.PhoenixModbus, slave.Port, out ci, out modul);
                modul.ModulType = (ushort)ModulTypes.PhoenixAXLSEAI4U010;
                modul.HWSerie = HWSeries.PhoenixAxioline;
                modul.Options = ModulSettings.IsAnalog;
                modul.PinCount = 4;
                modul.FirmwareID = 100; // none of the ModulModelf kinds (MR is 0)
                var input = (AnalogPortMfc)schema.PortFactory.CreatePort(PortTypes.Analog, schema.FunctionBlock, 65535);
                input.SetModul(modul, 2);
                slave[8001] = 5000;
                Run(schema, () =>
                {
                    RunningSchema.WaitFor(() => modul.ComPort.GetPortValue(input).CanContinue && input.Current.Value.HasValue, 5);
                    Assert.Equal(5.0, input.Current.Value.Value);
                });
            }
        }

        // Oblerio process image: inputs polled from register 0, outputs written (and read back) from
        // 512; a Modbus port's items address both through their Oblerio registers.
        [Fact]
        public void OblerioModbusReadsTheInputImageAndWritesOutputs()
        {
            using (var slave = new RegisterSlave().Listen())
            {
                CommunicationInterface ci;
                AnyModulMfc modul;
                SchemaMfc schema = Schema(CommunicationInterfaceTypes.OblerioModbus, slave.Port, out ci, out modul);
                modul.ModulType = 16;
                modul.HWSerie = HWSeries.Oblerio750;
                var mp = (ModbusPortMfc)schema.PortFactory.CreatePort(PortTypes.Modbus, schema.FunctionBlock, 65535);
                mp.ModbusConfig.Create(2);
                mp.ModbusConfig.Items[0].RegisterIDOblerioInput = 3;
                mp.ModbusConfig.Items[0].FunctionRead = ReadFunctions.F3_Read_Holding_Registers;
                mp.ModbusConfig.Items[1].RegisterIDOblerioOutput = 514;
                mp.ModbusConfig.Items[1].FunctionWrite = WriteFunctions.F6_Write_Single_Register;
                mp.ConnectorCount = 2;
                mp.SetModul(modul, 0);
                slave[3] = 77;
                Run(schema, () =>
                {
                    RunningSchema.WaitFor(() => mp.GetPortValue() && mp.MultiInputs[0].Value == new DoubleN(77.0), 5);
                    mp.MultiInputs[1].Value = new DoubleN(12.0);
                    mp.ConnectorValueChanged(mp.MultiInputs[1]);
                    Assert.Equal(12, slave[514]);
                });
            }
        }

        // A Torvonix module at address 3 on the TorvonixModbus driver (Modbus RTU over a socat pty whose far end
        // answers from slave); add puts the module's ports into the schema before the driver starts.
        internal static void RunTorvonixModbus(RegisterSlave slave, ModulTypes type, Action<SchemaMfc, AnyModulMfc> add, Action test)
        {
            using (var pty = new PtyPair())
            {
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
                SchemaMfc schema = Schema(CommunicationInterfaceTypes.TorvonixModbus, 0, out ci, out modul);
                ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
                ci.Settings[(byte)InterfaceSettingIndex.Parity] = "None";
                modul.Address = 3;
                modul.ModulType = (ushort)type;
                add(schema, modul);
                // the driver takes its two interrupt lines from the GPIO class folder, a setting
                string gpio = FileConnectionDriver.GpioRoot;
                FileConnectionDriver.GpioRoot = Path.GetDirectoryName(pty.Com);
                try
                {
                    pty.InDir(() => Run(schema, test));
                }
                finally
                {
                    FileConnectionDriver.GpioRoot = gpio;
                }
            }
        }

        // Torvonix I/O modules over Modbus RTU (a socat pty; the module's registers from 0x64 + pin):
        // a relay is switched by writing 100 and read back from its register.
        [Fact]
        public void TorvonixModbusSwitchesAndReadsRelays()
        {
            var slave = new RegisterSlave();
            AnyModulMfc modul = null;
            RelaisPortMfc on = null, read = null;
            slave[0x66] = 100;
            RunTorvonixModbus(slave, ModulTypes.TorvonixRelais, (schema, m) =>
            {
                modul = m;
                on = (RelaisPortMfc)schema.PortFactory.CreatePort(PortTypes.Relais, schema.FunctionBlock, 65535);
                on.SetModul(modul, 1);
                read = (RelaisPortMfc)schema.PortFactory.CreatePort(PortTypes.Relais, schema.FunctionBlock, 65535);
                read.SetModul(modul, 2);
            }, () =>
            {
                Assert.True(modul.ComPort.GetPortValue(read).CanContinue);
                Assert.Equal(read.Current.Max, read.Current.Value.Value);
                on.Current.Value = on.Current.Max;
                Assert.True(modul.ComPort.SetPortValue(on).CanContinue);
                Assert.Equal(100, slave[0x65]);
            });
        }
    }
}
