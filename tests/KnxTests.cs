using System;
using System.Runtime.InteropServices;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Extensions.KNX;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // KNX ports over the kdrive stand-in (stubs/native/kdriveExpress.c); the test's own access point is the device on the bus.
    public class KnxTests
    {
        delegate void Telegram(IntPtr t, uint len);
        [DllImport("libkdriveExpress.so")] static extern int kdrive_ap_create();
        [DllImport("libkdriveExpress.so")] static extern int kdrive_ap_open_ip(int ap, string ip);
        [DllImport("libkdriveExpress.so")] static extern int kdrive_ap_register_telegram_callback(int ap, Telegram cb, out uint key);
        [DllImport("libkdriveExpress.so")] static extern int kdrive_ap_group_write(int ap, ushort address, byte[] value, uint bits);
        [DllImport("libkdriveExpress.so")] static extern int kdrive_ap_close(int ap);
        [DllImport("libkdriveExpress.so")] static extern bool kdrive_ap_release(int ap);

        static T AddPort<T>(SchemaMfc schema, CommunicationInterface ci, PortTypes type, ushort group) where T : BasicPortBaseMfc
        {
            var modul = new AnyModulMfc(schema) { ModulType = (ushort)ModulTypes.KNXIP, Address = group, ConnectionObject = ci };
            schema.ModulesMfc.Add(modul);
            var port = (T)schema.PortFactory.CreatePort(type, schema.FunctionBlock, 65535);
            port.ConfigType = (byte)DataPointTypes.DPT9;
            port.SetModul(modul, 0);
            return port;
        }

        [Fact]
        public void OutPortValueReachesTheBusAndATelegramSetsTheInPort()
        {
            SchemaMfc schema = RunningSchema.Load(s =>
            {
                var ci = new CommunicationInterface(s) { Type = CommunicationInterfaceTypes.KNXIP };
                ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
                s.Interfaces.Add(ci);
                AddPort<KNXOutPortMfc>(s, ci, PortTypes.KNXOut, 0x0901);
                AddPort<KNXInPortMfc>(s, ci, PortTypes.KNXIn, 0x0902);
            });
            int device = kdrive_ap_create();
            byte[] seen = null;
            Telegram onTelegram = (t, len) => { var b = new byte[len]; Marshal.Copy(t, b, 0, (int)len); seen = b; };
            try
            {
                Assert.Equal(0, kdrive_ap_open_ip(device, "127.0.0.1"));
                kdrive_ap_register_telegram_callback(device, onTelegram, out uint key);
                var outPort = (KNXOutPortMfc)schema.FindModul(0x0901 * 100000UL + 1).PortListMfc.Values[0];
                var inPort = (KNXInPortMfc)schema.FindModul(0x0902 * 100000UL + 1).PortListMfc.Values[0];

                outPort.Current.Value = new DoubleN(21.5);
                // group write to 0/9/1, DPT 9: 0.01 * 1075 * 2^1
                RunningSchema.WaitFor(() => seen != null);
                Assert.Equal(new byte[] { 0x09, 0x01, 0x80, 0x0C, 0x33 }, new[] { seen[6], seen[7], seen[10], seen[11], seen[12] });

                Assert.Equal(0, kdrive_ap_group_write(device, 0x0902, new byte[] { 0x04, 0x1A }, 16));
                RunningSchema.WaitFor(() => inPort.Current.Value.HasValue);
                Assert.Equal(10.5, inPort.Current.Value.Value, 2);
            }
            finally
            {
                schema.Stop();
                schema.DisconnectComPorts();
                kdrive_ap_close(device);
                kdrive_ap_release(device);
                GC.KeepAlive(onTelegram);
            }
        }
    }
}
