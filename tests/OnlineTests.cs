using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.MonoServer.FrameworkService;
using Stubs;
using Xunit;

// The runtime is started as RuntimeService starts it; the schema is loaded and started by SchemaMgr,
// the code just behind the licence check.
[Collection("Framework")]
public class OnlineTests
{
    private static readonly SerializeMfc Serializer = new SerializeMfc(true);

    static OnlineTests()
    {
        string root = Path.Combine(Path.GetTempPath(), "online-" + Guid.NewGuid().ToString("N"));
        FlashMfc.VolumeName = Path.Combine(root, "flash");
        FlashMfc.BackupVolumeName = Path.Combine(root, "backup");
        FlashMfc.UpdateDirectories();
        ConstMfc.OnlineVisualInterval = 1;
        ConstMfc.ClientRequestInterval = 1;
        Framework.Start(new ProcessDataOnline(Framework.Version), null);
    }

    internal static T Add<T>(SchemaMfc schema, PortTypes type, string name) where T : PortBaseMfc
    {
        T port = (T)schema.PortFactory.CreatePort(type, schema.FunctionBlock, 65535);
        port.Name = name;
        return port;
    }

    internal static void Run(SchemaMfc schema)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            schema.Serialize(Serializer, ms);
            Assert.Equal(ResultInfo.OK, SchemaMgr.LoadSchema(ms.ToArray(), null));
        }
        SchemaMgr.Start();
    }

    internal static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++) { Thread.Sleep(100); }
        Assert.True(condition());
    }

    private static long SpoolBytes()
    {
        return Directory.GetFiles(FlashMfc.StatDirectoryName, "*.his").Sum(f => new FileInfo(f).Length);
    }

    [Fact]
    public void OnlineSchemaSpoolsWhileServerIsDownThenSendsAndAppliesItsConfiguration()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        SchemaMfc schema = RunningSchema.New();
        schema.FunctionBlock.NewGuid();
        schema.ControlSystemGuid = "cs-online";
        schema.IsOnline = true;
        schema.ClientHostname = "127.0.0.1";
        schema.ClientPort = (ushort)port;
        schema.SendHistory2Online = true;
        schema.SendVisual2Online = true;
        ParameterPortMfc parameter = Add<ParameterPortMfc>(schema, PortTypes.Parameter, "p");
        BooleanPortMfc boolean = Add<BooleanPortMfc>(schema, PortTypes.Boolean, "b");
        parameter.Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Boolean, true);
        new PortConnectionMfc(schema.FunctionBlock, parameter.Current, boolean.Value1, new PortConnectionValues());
        Run(schema);
        try
        {
            WaitFor(() => SpoolBytes() > 0);

            using (MonitoringServer server = new MonitoringServer(port))
            {
                lock (server)
                {
                    server.Answers.Enqueue(new ConfigItem(0, ConfigProperties.Value, ((DoubleN)1.0).Serialize(Serializer),
                        schema.FunctionBlock.Guid, parameter.FBAddress, parameter.Current.ConID));
                }
                BooleanPortMfc running = (BooleanPortMfc)GlobalsMfc.Schema.FunctionBlock.FindFBAddress(boolean.FBAddress);
                WaitFor(() => running.Current.Value.HasValue && running.Current.Value.Value == running.Current.Max);
                WaitFor(() => server.Visualization.Count > 0 && server.Messages.Count > 0);

                // The client's five-minute statistic send; the link is up, so the spool is drained first.
                Assert.True(GlobalsMfc.Schema.FunctionBlock.Packs.OnlineHistoryPack.SendToDataClient(
                    MessageType.StatisticData, new SerializeMfc(true), Framework.PDC, string.Empty, null));
                WaitFor(() => server.Statistics.Count > 0 && SpoolBytes() == 0);
            }
        }
        finally
        {
            SchemaMgr.Stop();
        }
    }

    [Fact]
    public void NetSndPortSetsTheNetRcvPortOfTheSameNameWhichTimesOut()
    {
        SchemaMfc schema = RunningSchema.New();
        schema.FunctionBlock.NewGuid();
        NetSndPortMfc snd = Add<NetSndPortMfc>(schema, PortTypes.NetSnd, "snd");
        snd.Config.Hosts = new NetSndHost[] { new NetSndHost { Hostname = "127.0.0.1", Port = ConstMfc.ServerPort } };
        snd.Config.Hosts[0].NetRcvPort.Name = "rcv";
        NetRcvPortMfc rcv = Add<NetRcvPortMfc>(schema, PortTypes.NetRcv, "rcv");
        rcv.Timeout.Value = (DoubleN)3.0;
        Run(schema);
        try
        {
            NetSndPortMfc running = (NetSndPortMfc)GlobalsMfc.Schema.FunctionBlock.FindFBAddress(snd.FBAddress);
            NetRcvPortMfc received = (NetRcvPortMfc)GlobalsMfc.Schema.FunctionBlock.FindFBAddress(rcv.FBAddress);
            running.Current.Value = (DoubleN)42.0;
            WaitFor(() => received.Current.Value.HasValue && received.Current.Value.Value == 42.0);
            WaitFor(() => received.Current.Value.NullReason == NullReasons.NotComputable);
        }
        finally
        {
            SchemaMgr.Stop();
        }
    }
}
