using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // An SNMP port against Debian's snmpd on 127.0.0.1 (a free port, the config written here).
    public class SnmpTests
    {
        static void Item(SnmpPortConfigItem item, string oid, SnmpDataTypes type, bool input)
        {
            item.ItemPath = oid;
            item.ItemType = type;
            item.Max = 1000;
            item.IsInput = input;
            item.IsOutput = !input;
        }

        [Fact]
        public void ValueIsReadFromSnmpdAndWrittenWhereItAllows()
        {
            string dir = Path.Combine(Path.GetTempPath(), "snmpd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "snmpd.conf"), "rwcommunity private 127.0.0.1\nsysServices 72\n");
            var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int udp = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            probe.Close();
            var start = new ProcessStartInfo("/usr/sbin/snmpd", "-f -Lo -C -r -c " + dir + "/snmpd.conf udp:127.0.0.1:" + udp) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = dir;
            Process snmpd = Process.Start(start);
            SchemaMfc schema = null;
            try
            {
                for (string line = snmpd.StandardOutput.ReadLine(); line != null && !line.Contains("NET-SNMP version"); line = snmpd.StandardOutput.ReadLine()) { }
                schema = RunningSchema.Load(s =>
                {
                    var ci = new CommunicationInterface(s) { Type = CommunicationInterfaceTypes.Snmp };
                    ci.Settings[(byte)InterfaceSettingIndex.IP] = "127.0.0.1";
                    ci.Settings[(byte)InterfaceSettingIndex.Port] = udp.ToString();
                    ci.Settings[(byte)InterfaceSettingIndex.Custom1] = "private";
                    s.Interfaces.Add(ci);
                    var modul = new AnyModulMfc(s) { Address = 1, ConnectionObject = ci };
                    s.ModulesMfc.Add(modul);
                    var port = (SnmpPortMfc)s.PortFactory.CreatePort(PortTypes.Snmp, s.FunctionBlock, 65535);
                    port.Config.Create(3);
                    Item(port.Config.Items[0], "1.3.6.1.2.1.1.7.0", SnmpDataTypes.SMI_INTEGER, false); // sysServices
                    Item(port.Config.Items[1], "1.3.6.1.2.1.1.4.0", SnmpDataTypes.SMI_STRING, true);   // sysContact
                    Item(port.Config.Items[2], "1.3.6.1.2.1.1.4.0", SnmpDataTypes.SMI_STRING, false);
                    port.ConnectorCount = 3;
                    port.GetValueInterval = 1;
                    port.SetModul(modul, 0);
                });
                var snmp = (SnmpPortMfc)schema.FindModul(100001).PortListMfc.Values[0];
                RunningSchema.WaitFor(() => snmp.MultiInputs[0].Value.HasValue);
                Assert.Equal(72.0, snmp.MultiInputs[0].Value.Value);

                snmp.MultiInputs[1].Value = new DoubleN(42.0);
                RunningSchema.WaitFor(() => snmp.MultiInputs[2].Value == new DoubleN(42.0));
            }
            finally
            {
                if (schema != null)
                {
                    schema.Stop();
                    schema.DisconnectComPorts();
                }
                snmpd.Kill();
                snmpd.WaitForExit();
                Directory.Delete(dir, true);
            }
        }
    }
}
