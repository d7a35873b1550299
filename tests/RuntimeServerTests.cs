using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Torvonix;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.MonoServer.FrameworkService;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // The runtime as RuntimeService starts it (OnlineTests); schemas are loaded by SchemaMgr behind
    // the licence check and reached on port 50000 as MySocketThread serves them.
    [Collection("Framework")]
    public class RuntimeServerTests
    {
        static readonly SerializeMfc S = new SerializeMfc(true);

        // The plant: a parameter (on/off) drives a boolean block.
        internal static SchemaMfc Plant(out ParameterPortMfc parameter, out BooleanPortMfc boolean, string fbGuid = null, string csGuid = "cs-runtime")
        {
            RuntimeHelpers.RunClassConstructor(typeof(OnlineTests).TypeHandle);
            SchemaMfc schema = RunningSchema.New();
            schema.FunctionBlock.NewGuid();
            if (fbGuid != null)
                typeof(FunctionBlockMfc).GetProperty("Guid").GetSetMethod(true).Invoke(schema.FunctionBlock, new object[] { fbGuid });
            schema.ControlSystemGuid = csGuid;
            parameter = OnlineTests.Add<ParameterPortMfc>(schema, PortTypes.Parameter, "p");
            boolean = OnlineTests.Add<BooleanPortMfc>(schema, PortTypes.Boolean, "b");
            parameter.Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Boolean, true);
            boolean.Current.IsUsedOnVisualization = true;
            new PortConnectionMfc(schema.FunctionBlock, parameter.Current, boolean.Value1, new PortConnectionValues());
            return schema;
        }

        static byte[] Bytes(SchemaMfc schema)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                schema.Serialize(S, ms);
                return ms.ToArray();
            }
        }

        static T Running<T>(PortBaseMfc port) where T : PortBaseMfc => (T)GlobalsMfc.Schema.FunctionBlock.FindFBAddress(port.FBAddress);

        internal static double? Number(byte[] value)
        {
            DoubleN number = (DoubleN)S.DeSerialize(value, typeof(DoubleN));
            return number.HasValue ? number.Value : (double?)null;
        }

        // One request and its packs, each acknowledged, until the server's own 19.
        static List<byte[]> Packs(RuntimeLink link, MessageType request, MessageType answer)
        {
            var packs = new List<byte[]>();
            link.Send(request, new byte[0]);
            for (byte[] data; (data = link.Receive(out MessageType type)) != null && type == answer; link.Send(MessageType.DataReceivedOk, new byte[0]))
                packs.Add(data);
            return packs;
        }

        // The values of the packs by address and connector.
        static Dictionary<(ushort, byte), double?> Values(RuntimeLink link, MessageType request)
        {
            var values = new Dictionary<(ushort, byte), double?>();
            foreach (byte[] data in Packs(link, request, MessageType.VisualizationData))
            {
                DataPack pack = DataPack.Create(S, new MemoryStream(data), uint.MaxValue);
                while (pack.Count > 0)
                {
                    DataItem item = pack.Dequeue();
                    if (item.Property == ConfigProperties.Value)
                        values[(item.FBAddress, item.ConnectorID)] = Number(item.Value);
                }
            }
            return values;
        }

        [Fact]
        public void SchemaIsWrittenToFlashInCrcRecordsAndLoadedAgainAfterARestart()
        {
            SchemaMfc schema = Plant(out ParameterPortMfc parameter, out _);
            byte[] bytes = Bytes(schema);
            Assert.True(ModulIO.SaveSchema(bytes).CanContinue);
            OnlineTests.Run(schema);
            try
            {
                Running<ParameterPortMfc>(parameter).Current.Value = new DoubleN(1.0);
                SchemaMgr.SaveConfigToFlashP(true);
                SchemaMgr.Stop();

                // Records of up to 508 bytes, each followed by its CRC-32, high byte first.
                byte[] file = File.ReadAllBytes(ModulIO.SchemaDirFileNameCrc);
                int first = Math.Min(508, bytes.Length);
                uint crc = bytes.ComputeCrc32(0, first);
                Assert.Equal(bytes.Length + 4 * ((bytes.Length + 507) / 508), file.Length);
                Assert.Equal(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }, file.Skip(first).Take(4));
                file[1] ^= 0xFF;
                File.WriteAllBytes(ModulIO.SchemaDirFileNameCrc, file);

                // The restart: what LoadSchemaFromFlash does behind its licence check; the damaged
                // record comes from the backup copy.
                byte[] loaded = new byte[0];
                long time = 0;
                ConfigPack pack = new ConfigPack();
                Assert.True(ModulIO.LoadSchema(ref loaded, ref time, out bool repaired).CanContinue);
                Assert.True(repaired);
                Assert.Equal(bytes, loaded);
                Assert.True(ModulIO.LoadConfigPack(pack).CanContinue);
                Assert.Same(ResultInfo.OK, SchemaMgr.LoadSchema(loaded, pack));
                SchemaMgr.LoadConfigFromFlash(pack);
                SchemaMgr.Start();
                Assert.True(GlobalsMfc.Schema.IsRunning);
                Assert.Equal(1.0, Running<ParameterPortMfc>(parameter).Current.Value.Value);
            }
            finally
            {
                SchemaMgr.Stop();
            }
        }

        [Fact]
        public void VisualizationDataCarriesTheRunningValuesAndAManualValueRunsTheLogic()
        {
            SchemaMfc schema = Plant(out ParameterPortMfc parameter, out BooleanPortMfc boolean);
            SchemaMgr.Stop();
            using (RuntimeLink idle = new RuntimeLink())
            {
                idle.Ask(MessageType.VisualizationDataRequest, new byte[0], MessageType.NotAvailable);
            }
            OnlineTests.Run(schema);
            try
            {
                using (RuntimeLink link = new RuntimeLink())
                {
                    link.Ask(MessageType.ComVersionRequest, S.SerializeCount(2), MessageType.ComVersionResponse);
                    var app = Values(link, MessageType.AppVisualizationDataRequest);
                    Assert.Equal(new[] { (boolean.FBAddress, (byte)1) }, app.Keys.ToArray());
                    var all = Values(link, MessageType.VisualizationDataRequest);
                    Assert.Contains((parameter.FBAddress, (byte)1), all.Keys);
                    Assert.Contains((boolean.FBAddress, (byte)11), all.Keys);

                    ConfigPack config = new ConfigPack(schema.FunctionBlock.Guid, schema.ControlSystemGuid);
                    config.Enqueue(new ConfigItem(0, ConfigProperties.Value, S.Serialize(new DoubleN(1.0)), schema.FunctionBlock.Guid, parameter.FBAddress, 1));
                    Assert.Equal(new byte[] { 1 }, link.Ask(MessageType.ConfigurationData, S.Serialize(config), MessageType.ConfigurationLoaded));
                    BooleanPortMfc running = Running<BooleanPortMfc>(boolean);
                    OnlineTests.WaitFor(() => running.Current.Value.HasValue && running.Current.Value.Value == running.Current.Max);
                    Assert.Equal(running.Current.Max, Values(link, MessageType.VisualizationDataRequest)[(boolean.FBAddress, (byte)1)]);
                }
            }
            finally
            {
                SchemaMgr.Stop();
            }
        }

        [Fact]
        public void MessagesNetworkSettingsFlashAndPointsAreAnsweredAsTheServerSays()
        {
            SchemaMfc schema = Plant(out _, out BooleanPortMfc boolean);
            OnlineTests.Run(schema);
            try
            {
                using (RuntimeLink link = new RuntimeLink())
                {
                    link.Ask(MessageType.ComVersionRequest, S.SerializeCount(2), MessageType.ComVersionResponse);
                    // Port messages are kept for a client once it asks for messages.
                    Packs(link, MessageType.MessageDataRequest, MessageType.MessageData);
                    MsgMfc.SendMessage(Running<BooleanPortMfc>(boolean), SystemMessageId.LoadError, "rttest");
                    MessagePack messages = new MessagePack();
                    foreach (byte[] data in Packs(link, MessageType.MessageDataRequest, MessageType.MessageData))
                        S.DeSerialize(new MemoryStream(data), messages);
                    Assert.Contains(Enumerable.Range(0, messages.Count), i => messages.Peek(i).MessageID == SystemMessageId.LoadError && messages.Peek(i).MessageText.Contains("rttest"));

                    NetworkConfiguration network = new NetworkConfiguration();
                    network.DeSerialize(S, new MemoryStream(link.Ask(MessageType.NetworkConfigRequest, new byte[0], MessageType.NetworkConfig)));
                    Assert.Equal(S.Serialize(Framework.NetworkManager.ReadConfig()), S.Serialize(network));

                    PointsInformation points = new PointsInformation();
                    points.DeSerialize(S, new MemoryStream(link.Ask(MessageType.PointsDataRequest, new byte[0], MessageType.PointsData)));
                    Assert.Equal(new PointsInformation(true).ID, points.ID);

                    Assert.True(ModulIO.SaveSchema(Bytes(schema)).CanContinue);
                    link.Ask(MessageType.ClearFlashData, new byte[0], MessageType.ClearFlashDataFinished);
                    Assert.False(File.Exists(ModulIO.SchemaDirFileNameCrc));
                }
            }
            finally
            {
                SchemaMgr.Stop();
            }
        }
    }
}
