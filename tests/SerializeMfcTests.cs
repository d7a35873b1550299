using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    public class SerializeMfcTests
    {
        [Fact]
        public void SchemaConfigurationComesBackFromItsBytes()
        {
            var config = new SchemaConfiguration();
            config.VirtualConnections.Add(new VirtualPortConnectionListItem("a1", 3, 1, "b2", 7, 11));
            var modul = new ModulConfiguration { ID = 5, Address = 0x1_0000_0002, ModulType = 300, IsActive = true };
            modul.Settings.Add(4, "9600");
            var iface = new InterfaceConfiguration { ID = 2, Name = "RS485", IsActive = true };
            iface.Settings.Add(1, "/dev/ttyS1");
            iface.Modules.Add(modul);
            config.Interfaces.Add(iface);

            var serializer = new SerializeMfc(true);
            var copy = new SchemaConfiguration();
            serializer.DeSerialize(serializer.Serialize(config), copy);

            VirtualPortConnectionListItem v = copy.VirtualConnections.Values[0];
            Assert.Equal(new object[] { "a1", (ushort)3, (byte)1, "b2", (ushort)7, (byte)11 },
                new object[] { v.SourceFBGuid, v.SourceFBAddress, v.SourceConId, v.SinkFBGuid, v.SinkFBAddress, v.SinkConId });
            Assert.Equal("RS485", copy.Interfaces[0].Name);
            Assert.Equal("/dev/ttyS1", copy.Interfaces[0].Settings[1]);
            Assert.Equal("9600", copy.GetModulSettings(2, 0x1_0000_0002)[4]);
            Assert.Equal((ushort)300, copy.Interfaces[0].Modules[0].ModulType);
        }

        [Theory]
        [InlineData(-21.37)]
        [InlineData(0.1)]
        [InlineData(1e300)]
        [InlineData(double.NegativeInfinity)]
        public void ConnectorValueKeepsItsNumber(double value)
        {
            var serializer = new SerializeMfc(true);
            var back = (DoubleN)serializer.DeSerialize(serializer.Serialize(new DoubleN(value)), typeof(DoubleN));
            Assert.Equal(value, back.Value);
            Assert.Equal(value, serializer.DeSerializeDoubleCompressed(new System.IO.MemoryStream(serializer.SerializeDoubleCompressed(value))));
        }
    }
}
