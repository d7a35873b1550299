using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Serializer;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    public class SchemaMfcTests
    {
        [Fact]
        public void LoadedSchemaRunsItsLogic()
        {
            SchemaMfc schema = RunningSchema.New();
            schema.ControlSystemGuid = "cs-1";
            schema.ClientHostname = "127.0.0.1";
            schema.ClientPort = 50001;
            schema.IsOnline = true;
            FunctionBlockMfc fb = schema.FunctionBlock;
            fb.NewGuid();
            var parameter = (ParameterPortMfc)schema.PortFactory.CreatePort(PortTypes.Parameter, fb, 65535);
            var boolean = (BooleanPortMfc)schema.PortFactory.CreatePort(PortTypes.Boolean, fb, 65535);
            parameter.Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Boolean, true);
            new PortConnectionMfc(fb, parameter.Current, boolean.Value1, new PortConnectionValues());

            var serializer = new SerializeMfc(true);
            byte[] bytes;
            using (var stream = new MemoryStream())
            {
                schema.Serialize(serializer, stream);
                bytes = stream.ToArray();
            }

            SchemaMfc copy = RunningSchema.New();
            bool interfacesLoaded = false;
            copy.InterfacesLoaded += s => interfacesLoaded = true;
            copy.DeSerialize(serializer, new MemoryStream(bytes));

            Assert.True(interfacesLoaded);
            Assert.False(copy.IsLoading);
            Assert.Equal(new object[] { "cs-1", "127.0.0.1", (ushort)50001, true },
                new object[] { copy.ControlSystemGuid, copy.ClientHostname, copy.ClientPort, copy.IsOnline });
            Assert.Equal(fb.Guid, copy.FunctionBlock.Guid);
            Assert.Equal(2, copy.FunctionBlock.GetPortCount());
            Assert.Equal(1, copy.FunctionBlock.PortConnectionList.Connections.Count);

            RunningSchema.Queue(copy);
            copy.Start();
            try
            {
                var source = (ParameterPortMfc)copy.FunctionBlock.FindFBAddress(parameter.FBAddress);
                var sink = (BooleanPortMfc)copy.FunctionBlock.FindFBAddress(boolean.FBAddress);
                Assert.True(copy.IsRunning && copy.StartCompleted);
                source.Current.Value = new DoubleN(1.0);
                for (int i = 0; i < 50 && !sink.Value1.Value.HasValue; i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Equal(1.0, sink.Value1.Value.Value);
            }
            finally
            {
                copy.Stop();
            }
            Assert.False(copy.IsRunning);
        }

        [Theory]
        [InlineData("")]
        [InlineData("no-such-block")]
        public void ConnectionToAMissingBlockIsLeftOutOnLoad(string sinkGuid)
        {
            SchemaMfc schema = RunningSchema.New();
            FunctionBlockMfc fb = schema.FunctionBlock;
            fb.NewGuid();
            var parameter = (ParameterPortMfc)schema.PortFactory.CreatePort(PortTypes.Parameter, fb, 65535);
            var boolean = (BooleanPortMfc)schema.PortFactory.CreatePort(PortTypes.Boolean, fb, 65535);
            parameter.Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Boolean, true);
            var kept = (BooleanPortMfc)schema.PortFactory.CreatePort(PortTypes.Boolean, fb, 65535);
            new PortConnectionMfc(fb, parameter.Current, boolean.Value1, new PortConnectionValues()).SinkFBGuid = sinkGuid;
            new PortConnectionMfc(fb, parameter.Current, kept.Value1, new PortConnectionValues());

            var serializer = new SerializeMfc(true);
            var stream = new MemoryStream();
            schema.Serialize(serializer, stream);
            SchemaMfc copy = RunningSchema.New();
            copy.DeSerialize(serializer, new MemoryStream(stream.ToArray()));

            Assert.Equal(1, copy.FunctionBlock.PortConnectionList.Connections.Count);
            Assert.Equal(kept.FBAddress, copy.FunctionBlock.PortConnectionList.Connections.Value(0).SinkFBAddress);
        }

        [Fact]
        public void TimedCommandRunsAfterItsDelayAndRepeats()
        {
            SchemaMfc schema = RunningSchema.New();
            schema.FunctionBlock.NewGuid();
            RunningSchema.Queue(schema);
            var runs = new System.Collections.Generic.List<System.DateTime>();
            System.DateTime start = System.DateTime.Now;
            schema.Start();
            try
            {
                schema.CommandQueue.EnqueueWithDelay(new TimedCommandItem(300, 200, a => { lock (runs) runs.Add(System.DateTime.Now); return ResultInfo.OK; }, null));
                for (int i = 0; i < 30 && runs.Count < 3; i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            finally
            {
                schema.Stop();
            }
            Assert.True(runs.Count >= 3);
            Assert.True(runs[0] - start >= System.TimeSpan.FromMilliseconds(250));
        }

        [Fact]
        public void ConfigPackSettingIsAppliedAndKeptForFlash()
        {
            SchemaMfc schema = RunningSchema.New();
            schema.ControlSystemGuid = "cs-1";
            var serializer = new SerializeMfc(true);
            var pack = new ConfigPack();
            pack.Enqueue(new ConfigItem(0, ConfigProperties.CsIDENT, serializer.SerializeString("10.0.0.9"), "cs-1", ushort.MaxValue));
            pack.Enqueue(new ConfigItem(0, ConfigProperties.FreigabeExt, serializer.SerializeBool(false), "no-such-block", ushort.MaxValue));
            bool trace = false, restart = false, reboot = false, slave = false;
            byte[] schemaBytes = null, xcell = null;

            bool save = schema.LoadConfigPack(pack, ref trace, ref restart, ref schemaBytes, ref xcell, ref reboot, ref slave);

            Assert.True(save);
            Assert.Equal("10.0.0.9", schema.ClientHostname);
            Assert.Equal(1, schema.FlashConfigPack.Count);
            Assert.False(reboot || restart || slave);
        }

        [Fact]
        public void ConfigPackRemoveDropsOnlyAnItemItHolds()
        {
            var serializer = new SerializeMfc(true);
            var pack = new ConfigPack();
            var host = new ConfigItem(0, ConfigProperties.CsIDENT, serializer.SerializeString("10.0.0.9"), "cs-1", ushort.MaxValue);
            var port = new ConfigItem(0, ConfigProperties.ClientPort, serializer.SerializeUshort(50001), "cs-1", ushort.MaxValue);
            pack.Enqueue(host);
            pack.Enqueue(port);

            pack.Remove(host);
            pack.Remove(host);

            Assert.Equal(1, pack.Count);
            Assert.Same(port, pack.Peek());
        }
    }
}
