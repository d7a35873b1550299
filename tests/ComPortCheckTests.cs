using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Communication.Torvonix;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.MonoServer.FrameworkService;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    [Collection("Framework")]
    public class ComPortCheckTests
    {
        // A serial interface whose device is missing runs on a NoComPort; the framework's port check
        // builds the real driver once the device file is there and restarts the schema with it.
        [Fact]
        public void NoComPortIsReplacedOnceTheDeviceExists()
        {
            string name = "check" + Guid.NewGuid().ToString("N");
            SchemaMfc schema = RunningSchema.Load(s =>
            {
                var ci = new CommunicationInterface(s) { Type = CommunicationInterfaceTypes.ModbusRTU };
                ci.Settings[(byte)InterfaceSettingIndex.COM] = name;
                s.Interfaces.Add(ci);
            });
            SchemaMfc old = GlobalsMfc.Schema;
            Process socat = null;
            try
            {
                Assert.IsType<NoComPort>(Assert.Single(schema.ComPorts));
                socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM" + name + " pty,raw,echo=0") { UseShellExecute = false });
                RunningSchema.WaitFor(() => File.Exists("COM" + name), 5);
                GlobalsMfc.Schema = schema;
                typeof(Framework).GetMethod("CheckComPorts", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Assert.IsType<ModbusComPort>(Assert.Single(schema.ComPorts));
                Assert.True(schema.IsRunning);
            }
            finally
            {
                GlobalsMfc.Schema = old;
                schema.Stop();
                schema.DisconnectComPorts();
                if (socat != null)
                    socat.Kill();
                File.Delete("COM" + name);
            }
        }
    }
}
