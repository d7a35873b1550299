using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Database;
using Lorralor.Assemble.Model.Serializer;
using Stubs;
using Xunit;

public class DatabasePortTests
{
    // A card number at a CardCheck port goes to the database server as remote data over the online
    // link; the server's configuration answer sets CardIsValid, the way CommClientMfc runs the link.
    [Fact]
    public void CardCheckIsAnsweredByTheDatabaseServer()
    {
        FlashMfc.StatDirectoryName = Path.Combine(Path.GetTempPath(), "modules-stat");
        using (DatabaseServer server = new DatabaseServer())
        {
            server.ValidCards.Add("4711");
            SchemaMfc schema = new SchemaMfc(new PortFactoryMfc());
            schema.FunctionBlock = new FunctionBlockMfc(schema);
            schema.FunctionBlock.NewGuid();
            CardCheckPortMfc port = (CardCheckPortMfc)schema.PortFactory.CreatePort(PortTypes.CardCheck, schema.FunctionBlock, 1);
            if (Processor.LogicProcessor == null)
            {
                Processor.LogicQueue = new LogicItemQueue("Logic");
                Processor.LogicProcessor = new LogicProcessor(Processor.LogicQueue);
                Processor.LogicProcessor.Start();
            }
            port.FindConnector((byte)CardCheckPortMfc.Connectors.CardNumber).Value = new DoubleN("4711");
            for (int i = 0; i < 100 && schema.FunctionBlock.Packs.RemoteDataPack.Count == 0; i++) { System.Threading.Thread.Sleep(20); }

            ProcessDataOnline client = new ProcessDataOnline("test", schema, "127.0.0.1", server.Port);
            client.Start(true);
            Assert.True(schema.FunctionBlock.Packs.RemoteDataPack.SendToDataClient(MessageType.RemoteData, new SerializeMfc(true), client, string.Empty, null));
            Assert.Single(server.Records);

            byte[] request;
            using (MemoryStream ms = new MemoryStream())
            {
                new ConfigPack(schema.FunctionBlock.Guid, schema.ControlSystemGuid).Serialize(schema.Serializer, ms);
                request = ms.ToArray();
            }
            client.ProcessType(MessageType.ConfigurationDataRequest, request, string.Empty);
            Assert.Equal(MessageType.ConfigurationData, client.ResponseType);
            bool trace = false, restart = false, reboot = false, slave = false;
            byte[] schemaBytes = null, xcell = null;
            schema.LoadConfigPack(ConfigPack.Create(schema.Serializer, new MemoryStream(client.ResponseValue)), ref trace, ref restart, ref schemaBytes, ref xcell, ref reboot, ref slave);
            Assert.Equal(1.0, port.FindConnector((byte)CardCheckPortMfc.Connectors.CardIsValid).Value.Value);
            client.Stop();
        }
    }
}
