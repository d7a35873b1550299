using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Torvonix;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // Module ports of a running schema whose Torvonix RS485 driver talks over a socat pty to a module (address 1)
    // played by the test: a read (command, first parameter) answers the data bytes the test gives, every other
    // request (configuration, output values) a plain acknowledgement; the test sees what was sent.
    [Collection("serial")]
    public class TorvonixRS485PortTests
    {
        sealed class Bus : IDisposable
        {
            readonly PtyPair _pty = new PtyPair();
            readonly Dictionary<int, byte[]> _data = new Dictionary<int, byte[]>();
            public readonly List<byte[]> Sent = new List<byte[]>();
            public SchemaMfc Schema;

            public Bus()
            {
                var pending = new List<byte>();
                _pty.Serve(b =>
                {
                    pending.AddRange(b);
                    if (pending.Count < 8) return null;
                    byte[] f = pending.GetRange(0, 8).ToArray();
                    pending.Clear();
                    if (f[0] != 0x4D || f[2] != 1) return null;
                    lock (Sent) Sent.Add(f);
                    byte[] data;
                    lock (_data) _data.TryGetValue(f[3] << 8 | f[4], out data);
                    return TorvonixRS485Tests.Answer(1, f[3], data ?? new byte[0]);
                });
            }

            public void Read(int command, params byte[] data) { ReadMode(command, 0, data); }

            public void ReadMode(int command, int parameter, params byte[] data)
            {
                lock (_data) _data[command << 8 | parameter] = data;
            }

            public T Port<T>(PortTypes type, ushort pin, Action<T> configure = null) where T : BasicPortBaseMfc
            {
                ushort address = 0;
                _pty.InDir(() => Schema = RunningSchema.Load(s =>
                {
                    var ci = new CommunicationInterface(s) { Type = CommunicationInterfaceTypes.Torvonix, IsActive = true };
                    ci.AddOrUpdateSetting(InterfaceSettingIndex.COM, "1");
                    s.Interfaces.Add(ci);
                    var modul = new AnyModulMfc(s) { Address = 1, ModulType = 7, IsActive = true, ConnectionObject = ci };
                    s.ModulesMfc.Add(modul);
                    T port = (T)s.PortFactory.CreatePort(type, s.FunctionBlock, 65535);
                    port.SetModul(modul, pin);
                    configure?.Invoke(port);
                    address = port.FBAddress;
                }));
                return (T)Schema.FunctionBlock.FindFBAddress(address);
            }

            public void Dispose()
            {
                if (Schema != null)
                {
                    Schema.Stop();
                    Schema.DisconnectComPorts();
                }
                _pty.Dispose();
            }
        }

        static byte[] Word(int v) { return new[] { (byte)(v >> 8), (byte)v }; }

        [Theory]
        [InlineData(TemperaturePortType.KTY10, 3000, 27.0)]         // tenths of a kelvin
        [InlineData(TemperaturePortType.Strahlung, 2500, 100.0)]    // (tenths - 240) * 10 W/m²
        [InlineData(TemperaturePortType.Stroemung, 1, 100.0)]       // any answer but 255/255 is flow
        [InlineData(TemperaturePortType.Widerstand, 1500, 1500.0)]  // ohms as read
        public void TemperatureTurnsTheRawValueIntoItsSensorsUnit(TemperaturePortType type, int raw, double expected)
        {
            using (var bus = new Bus())
            {
                bus.Read(0x22, Word(raw));
                var port = bus.Port<TemperaturePortMfc>(PortTypes.Temperature, 2, p => p.ConfigType = (byte)type);
                Assert.True(port.GetPortValue());
                Assert.Equal(expected, port.Current.Value.Value, 1);
            }
        }

        [Fact]
        public void TemperatureCustomScalesTheResistanceThroughItsTable()
        {
            using (var bus = new Bus())
            {
                bus.Read(0x22, Word(1100));
                var port = bus.Port<TemperaturePortCustomMfc>(PortTypes.TemperatureCustom, 2, p =>
                {
                    p.ScaleList.InsertNew(new ScaleValue(1000, 0));
                    p.ScaleList.InsertNew(new ScaleValue(1385, 100));
                });
                Assert.True(port.GetPortValue());
                Assert.Equal(26.0, port.Current.Value.Value, 1);
            }
        }

        [Fact]
        public void ThermoReadsItsTemperature()
        {
            using (var bus = new Bus())
            {
                bus.Read(0x23, Word(2935));
                var port = bus.Port<ThermoPortMfc>(PortTypes.Thermo, 3);
                Assert.True(port.GetPortValue());
                Assert.Equal(20.5, port.Current.Value.Value, 1);
            }
        }

        // rate (2 bytes), then the module's impulse count (4 bytes)
        static byte[] Impulses(int rate, int count) { return new[] { (byte)(rate >> 8), (byte)rate, (byte)(count >> 24), (byte)(count >> 16), (byte)(count >> 8), (byte)count }; }

        [Fact]
        public void ImpulsAddsEachNewCountAndAWholeCountAfterTheModuleRestarted()
        {
            using (var bus = new Bus())
            {
                var port = bus.Port<ImpulsPortMfc>(PortTypes.Impuls, 4, p => p.ConfigType = (byte)TemperaturePortType.Impuls);
                bus.Read(0x24, Impulses(3, 40));
                Assert.True(port.GetPortValue());
                bus.Read(0x24, Impulses(3, 55));
                Assert.True(port.GetPortValue());
                bus.Read(0x24, Impulses(3, 10));
                Assert.True(port.GetPortValue());
                Assert.Equal(new[] { 3.0, 65.0 }, new[] { port.Current.Value.Value, port.Total.Value.Value });
            }
        }

        [Fact]
        public void WmzCountsVolumeAndFlowInLitres()
        {
            using (var bus = new Bus())
            {
                var port = bus.Port<WmzPortMfc>(PortTypes.Wmz, 4, p =>
                {
                    p.ConfigType = (byte)TemperaturePortType.Wmz;
                    p.Liter.Value = (DoubleN)2.5;
                });
                bus.ReadMode(0x24, 0, Impulses(2, 40));
                bus.ReadMode(0x24, 1, Impulses(4, 8));
                Assert.True(port.GetPortValue());
                bus.ReadMode(0x24, 0, Impulses(2, 44));
                bus.ReadMode(0x24, 1, Impulses(4, 10));
                Assert.True(port.GetPortValue());
                Assert.Equal(new[] { 5.0, 110.0, 10.0, 25.0 },
                    new[] { port.Current.Value.Value, port.Total.Value.Value, port.DFCurrent.Value.Value, port.DFTotal.Value.Value });
            }
        }

        [Fact]
        public void FastDIReadsTheDigitalInput()
        {
            using (var bus = new Bus())
            {
                bus.Read(0x25, Word(1));
                var port = bus.Port<FastDIPortMfc>(PortTypes.FastDI, 5);
                Assert.True(port.GetPortValue());
                Assert.Equal(port.Current.Max, port.Current.Value.Value);
            }
        }

        [Fact]
        public void RaumTATakesTheModeFromTheRangeOfItsReading()
        {
            using (var bus = new Bus())
            {
                bus.Read(0x22, Word(3440)); // 71 °C: mode 3, 21 °C
                var port = bus.Port<RaumTAPortMfc>(PortTypes.RaumTA, 2, p => p.ConfigType = 1);
                Assert.True(port.GetPortValue());
                Assert.Equal(new[] { 3.0, 21.0 }, new[] { port.Modus.Value.Value, port.Current.Value.Value });
            }
        }

        [Fact]
        public void AnalogReadsAnInputOf0To10V()
        {
            using (var bus = new Bus())
            {
                bus.Read(0x71, Word(550));
                var port = bus.Port<AnalogPortMfc>(PortTypes.Analog, 1, p => p.ConfigType = (byte)AnalogPortType.Eingang_010V);
                Assert.True(port.GetPortValue());
                Assert.Equal(5.5, port.Current.Value.Value, 2);
            }
        }

        [Fact]
        public void AnalogWritesAnOutputOf0To10VInTenths()
        {
            using (var bus = new Bus())
            {
                var port = bus.Port<AnalogPortMfc>(PortTypes.Analog, 1, p => p.ConfigType = (byte)AnalogPortType.Ausgang_010V);
                port.Current.Value = (DoubleN)4.2;
                RunningSchema.WaitFor(() => { lock (bus.Sent) return bus.Sent.Exists(f => f[3] == 0x21 && f[4] == 42); }, 5);
            }
        }

        [Fact]
        public void CpuPIDReadsTemperaturePhaseAndFlowOfItsChannel()
        {
            using (var bus = new Bus())
            {
                bus.Read(0x21, Word(3230)); // 50.0 °C
                bus.Read(0x36, new byte[] { 35 });
                bus.Read(0x22, Word(1));
                var port = bus.Port<CpuPIDPortMfc>(PortTypes.CpuPID, 6, p => p.ConfigType = 1);
                Assert.True(port.GetPortValue());
                Assert.Equal(new[] { 50.0, 35.0, 100.0 }, new[] { port.Current.Value.Value, port.Phase.Value.Value, port.Stroemung.Value.Value });
            }
        }

        [Fact]
        public void CpuPID010VAlsoReadsItsValve()
        {
            using (var bus = new Bus())
            {
                bus.Read(0x21, Word(3230));
                bus.Read(0x36, new byte[] { 35 });
                bus.Read(0x98, new byte[] { 64 });
                bus.Read(0x22, Word(1));
                var port = bus.Port<CpuPID010VPortMfc>(PortTypes.CpuPID010V, 6, p => p.ConfigType = 1);
                Assert.True(port.GetPortValue());
                Assert.Equal(6.4, port.Ventil.Value.Value, 1);
            }
        }
    }
}
