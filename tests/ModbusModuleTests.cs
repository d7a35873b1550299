using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Oblerio;
using Lorralor.Assemble.Model.Ports.Torvonix;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // Module ports whose drivers speak Modbus (built by ToComPort as in ModbusDriverTests) against a register map
    // on 127.0.0.1 or behind a socat pty.
    [Collection("serial")]
    public class ModbusModuleTests
    {
        // PID parameters go into the module's PID registers (11.. P/I/D, 18/19 output limits, 10 the mode) when
        // a parameter changes.
        [Fact]
        public void PID010VWritesItsParametersIntoThePIDRegisters()
        {
            var slave = new RegisterSlave();
            PID010VPortMfc pid = null;
            ModbusDriverTests.RunTorvonixModbus(slave, ModulTypes.TorvonixPID, (schema, modul) =>
            {
                pid = (PID010VPortMfc)schema.PortFactory.CreatePort(PortTypes.PID010V, schema.FunctionBlock, 65535);
                pid.SetModul(modul, 1);
            }, () =>
            {
                pid.OutputMax.Value = (DoubleN)80.0;
                pid.ConnectorValueChanged(pid.OutputMax);
                Assert.Equal(new[] { 80, 0, (int)(byte)pid.CurrentPortMode }, new int[] { slave[0x13], slave[0x12], slave[0x0A] });
            });
        }

        // A power meter phase on an Oblerio coupler: three rounds of a command word block (out) and eight answer
        // registers (in + 4), each measurand little-endian over two registers, scaled by its decimals.
        [Fact]
        public void ThreePowerMeasureReadsItsMeasurandsInThreeRounds()
        {
            using (var slave = new RegisterSlave().Listen())
            {
                CommunicationInterface ci;
                AnyModulMfc modul;
                SchemaMfc schema = ModbusDriverTests.Schema(CommunicationInterfaceTypes.OblerioModbus, slave.Port, out ci, out modul);
                modul.ModulType = (ushort)ModulTypes.ThreePowerMeasure2;
                modul.HWSerie = HWSeries.Oblerio750;
                var port = (ThreePowerMeasurePortMfc)schema.PortFactory.CreatePort(PortTypes.OblerioThreePowerMeasure, schema.FunctionBlock, 65535);
                port.ModbusConfig.Create(1);
                port.ModbusConfig.Items[0].RegisterIDOblerioInput = 10;
                port.ModbusConfig.Items[0].RegisterIDOblerioOutput = 520;
                port.SetModul(modul, 2);
                slave[14] = 2300;   // second slot: voltage 230.0 V
                slave[16] = 5000;   // first slot: current 5.000 A, frequency 50.00 Hz
                slave[18] = 980;    // fourth slot: cos phi 0.980
                slave[20] = 11270;  // third slot: active power 1127.0 W
                ModbusDriverTests.Run(schema, () =>
                {
                    Assert.True(port.GetPortValue());
                    Assert.Equal(new[] { 100.0, 5.0, 230.0, 0.98, 50.0, 1127.0 }, new[] { port.Current.Value.Value, port.Strom.Value.Value,
                        port.Spannung.Value.Value, port.cosphi.Value.Value, port.Frequenz.Value.Value, port.Wirkleistung.Value.Value });
                    Assert.Equal(new[] { 257, 2560 }, new int[] { slave[520], slave[521] });
                });
            }
        }

        // The RBG watchdog: register 12 read, XORed with its key and written to register 38.
        [Fact]
        public void RBGAnswersTheWatchdogRegister()
        {
            using (var slave = new RegisterSlave().Listen())
            {
                CommunicationInterface ci;
                AnyModulMfc modul;
                SchemaMfc schema = ModbusDriverTests.Schema(CommunicationInterfaceTypes.ModbusIP, slave.Port, out ci, out modul);
                var rbg = (RBGPortMfc)schema.PortFactory.CreatePort(PortTypes.OblerioRBG, schema.FunctionBlock, 65535);
                rbg.ModbusConfig.Create(1);
                rbg.SetModul(modul, 1);
                slave[12] = 0x1234;
                ModbusDriverTests.Run(schema, () =>
                {
                    Assert.True(rbg.SetPortConfig());
                    Assert.Equal(0x1234 ^ 0xAFDE, slave[38]);
                });
            }
        }

        // The Oblerio coupler's poll thread reads its input image in blocks of 120 registers, as far as the
        // ports of its modules reach: a port at register 130 gets its value from the second block.
        [Fact]
        public void OblerioModbusPollsTheImageBlocksItsPortsUse()
        {
            using (var slave = new RegisterSlave().Listen())
            {
                CommunicationInterface ci;
                AnyModulMfc modul;
                SchemaMfc schema = ModbusDriverTests.Schema(CommunicationInterfaceTypes.OblerioModbus, slave.Port, out ci, out modul);
                modul.ModulType = 16;
                modul.HWSerie = HWSeries.Oblerio750;
                modul.Options = ModulSettings.IsAnalog;
                modul.PinCount = 1;
                var mp = (ModbusPortMfc)schema.PortFactory.CreatePort(PortTypes.Modbus, schema.FunctionBlock, 65535);
                mp.ModbusConfig.Create(1);
                mp.ModbusConfig.Items[0].RegisterIDOblerioInput = 130;
                mp.ModbusConfig.Items[0].FunctionRead = ReadFunctions.F3_Read_Holding_Registers;
                mp.ConnectorCount = 1;
                mp.SetModul(modul, 1);
                slave[130] = 77;
                ModbusDriverTests.Run(schema, () =>
                    RunningSchema.WaitFor(() => mp.GetPortValue() && mp.MultiInputs[0].Value == new DoubleN(77.0), 5));
            }
        }
    }
}
