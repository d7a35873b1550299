using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Torvonix;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.MonoServer.FrameworkService;
using Lorralor.Assemble.ViewModel.Visualization;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // The visualization client's link (CommClientVMTCP, driven as the app's Communication drives
    // it) against the project's own runtime on 127.0.0.1.
    [Collection("Framework")]
    public class VisualizationClientTests
    {
        // The plant of RuntimeServerTests under the block and plant ids of VisualizationTests.Vvs,
        // whose port 1 is the parameter; its visualization file kept where the runtime keeps it.
        static SchemaMfc Run(out ParameterPortMfc parameter, out BooleanPortMfc boolean)
        {
            SchemaMfc schema = RuntimeServerTests.Plant(out parameter, out boolean, VisualizationTests.FbGuid, VisualizationTests.CsId);
            Assert.Equal(1, parameter.FBAddress);
            OnlineTests.Run(schema);
            Assert.True(ModulIO.SaveVisualization(VisualizationTests.Vvs()).CanContinue);
            return schema;
        }

        static CommClientVMTCP Connect(double interval)
        {
            CommClientVMTCP client = new CommClientVMTCP(21, 3) { IpAddress = IPAddress.Loopback, Port = ConstMfc.ServerPort, RefreshInterval = interval };
            client.SetReceiveTimeout(3000);
            client.SetSendTimeout(3000);
            client.StartAsync().AsyncWaitHandle.WaitOne();
            Assert.True(client.IsConnected);
            return client;
        }

        [Fact]
        public void ClientGetsTheVisualizationFileAndLiveValuesAndAChangedConnectorRunsTheLogic()
        {
            Run(out ParameterPortMfc parameter, out BooleanPortMfc boolean);
            CommClientVMTCP client = null;
            try
            {
                // As the app waiting for its schema: no polling, the file asked for, the link closed.
                client = Connect(0);
                Schema visualization = null;
                client.SchemaReceived += (o, e) => visualization = e.Schema;
                Assert.True(client.SendAndReceive(MessageType.GetConfiguration, new byte[0]));
                Assert.Equal(VisualizationTests.CsId, visualization.ControlSystemId);
                Assert.False(client.IsConnected);
                client.Dispose();

                client = Connect(0.2);
                var items = new ConcurrentQueue<DataItem>();
                client.DataReceived += (o, e) => items.Enqueue(e.Item);
                Func<double?> output = () => items.Where(i => i.FBAddress == boolean.FBAddress && i.ConnectorID == 1 && i.Property == ConfigProperties.Value)
                    .Select(i => RuntimeServerTests.Number(i.Value)).LastOrDefault();
                OnlineTests.WaitFor(() => items.Any(i => i.FBGuid == VisualizationTests.FbGuid && i.FBAddress == boolean.FBAddress));

                visualization.FindPort(VisualizationTests.FbGuid, 1).FindConnector(1).NewValue = 1;
                Assert.True(client.Send(ConfigPackFiller.FillConfigPack(visualization.ControlSystemId, visualization.Functionblock)));
                BooleanPortMfc running = (BooleanPortMfc)GlobalsMfc.Schema.FunctionBlock.FindFBAddress(boolean.FBAddress);
                OnlineTests.WaitFor(() => output() == running.Current.Max);
            }
            finally
            {
                client?.Disconnect();
                client?.Dispose();
                SchemaMgr.Stop();
            }
        }

        [Fact]
        public void NetworkAndTimeSettingsSentByTheClientAreApplied()
        {
            Run(out _, out _);
            // 'date' found first on the path records what the runtime would set instead of setting the clock;
            // the network configuration file is written into the same folder.
            string bin = Path.Combine(Path.GetTempPath(), "rttest-" + Guid.NewGuid().ToString("N"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "date"), "#!/bin/sh\necho \"$@\" > " + bin + "/args\n");
            Process.Start("chmod", "+x " + bin + "/date").WaitForExit();
            NetworkManager.ConfigFileName = Path.Combine(bin, "interfaces");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            CommClientVMTCP client = null;
            try
            {
                client = Connect(0);
                Assert.True(client.SendNetworkConfig(new NetworkConfiguration { IpAddress = "192.168.77.5", SubnetMask = "255.255.255.0" }));
                Assert.Contains("static\n    address 192.168.77.5\n    netmask 255.255.255.0\n", File.ReadAllText(NetworkManager.ConfigFileName));

                DateTime now = DateTime.Now;
                Assert.True(client.SendAndReceive(MessageType.SetSystemTime, new SerializeMfc(true).SerializeDateTime(now)));
                Assert.Equal("-s " + now.ToString("yyyy-MM-dd HH:mm:ss"), File.ReadAllText(Path.Combine(bin, "args")).Trim());
                Assert.True(Framework.IsRunning);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                client?.Disconnect();
                client?.Dispose();
                SchemaMgr.Stop();
                Directory.Delete(bin, true);
            }
        }
    }
}
