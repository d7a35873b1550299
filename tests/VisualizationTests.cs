using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.View.Visualization.Grafics;
using Lorralor.Assemble.View.Visualization.Grafics.Dynamic;
using Lorralor.Assemble.View.Visualization.Grafics.Static;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    public class VisualizationTests
    {
        internal const string CsId = "5d0c1a6e-7b7f-4f3b-9a51-0e8f2b6c9d11";
        internal const string FbGuid = "a3f1c2d4-0000-4000-8000-000000000001";

        // Writes a visualization file as Schema.CreateFromArrayZipped reads it: a plant with one
        // port (address 1, connectors 1 and 2), a child block with port 7 and one page whose
        // items all show port 1.
        internal static byte[] Vvs(params (GraficsContentTypes type, byte[][] custom)[] items)
        {
            var s = new SerializeMfc(true);
            var ms = new MemoryStream();
            void W(byte[] b) => ms.Write(b, 0, b.Length);
            void Port(ushort address, string name, params byte[] conIds)
            {
                W(s.SerializeString(name)); W(s.SerializeUshort(address)); W(s.SerializeUshort((ushort)PortTypes.Analog)); W(s.SerializeString("MOD1"));
                W(s.SerializeCount((uint)conIds.Length));
                foreach (byte id in conIds)
                {
                    W(s.SerializeByte(id)); W(s.SerializeString("C" + id)); W(s.SerializeByte(0)); W(s.SerializeBool(true));
                    W(s.SerializeDouble(0)); W(s.SerializeDouble(1));
                }
            }
            W(s.SerializeString(CsId)); W(s.SerializeString("Anlage")); W(s.SerializeInt(21)); W(s.SerializeDateTime(new DateTime(2024, 5, 1)));
            W(s.SerializeString(FbGuid)); W(s.SerializeString("Heizung"));
            W(s.SerializeCount(2)); W(s.SerializeString("Aus")); W(s.SerializeString("Auto"));
            W(s.SerializeCount(1)); Port(1, "Pumpe", 1, 2);
            W(s.SerializeCount(1));
            W(s.SerializeString("child")); W(s.SerializeString("Kreis")); W(s.SerializeCount(0));
            W(s.SerializeCount(1)); Port(7, "Fühler", 1);
            W(s.SerializeCount(0)); W(s.SerializeCount(0)); W(s.SerializeCount(0));
            W(s.SerializeCount(1));
            W(s.SerializeString("b1")); W(s.SerializeString("Übersicht")); W(s.SerializeInt(0)); W(s.SerializeBool(true)); W(s.SerializeBool(true));
            W(s.SerializeUint(0xFF102030)); W(s.SerializeCount((uint)items.Length));
            int key = 1;
            foreach (var item in items)
            {
                foreach (int v in new[] { key++, (int)item.type, 10, 20, 100, 50, 1, 0 }) W(s.SerializeInt(v));
                W(s.SerializeBool(true)); W(s.SerializeBool(true)); W(s.SerializeBool(false));
                W(s.SerializeString(FbGuid)); W(s.SerializeUshort(1)); W(s.SerializeByteArray(new byte[] { 1, 2 }));
                W(s.SerializeCount((uint)(item.custom?.Length ?? 0)));
                foreach (byte[] b in item.custom ?? new byte[0][]) W(s.SerializeByteArray(b));
            }
            W(s.SerializeCount(0));
            var zipped = new MemoryStream();
            using (var zip = new GZipStream(zipped, CompressionMode.Compress))
                zip.Write(ms.ToArray(), 0, (int)ms.Length);
            return zipped.ToArray();
        }

        static byte[] B(object v) => SerializeSilverlight.Serialize(v);

        // What the page loader does for an item: create its control, read its settings, bind it.
        static T Show<T>(GraficsContentTypes type, params object[] custom)
        {
            Schema schema = LinkHelper.OpenVisualization(Vvs((type, custom.Select(B).ToArray())));
            schema.ResetChanges();
            Visualizationitem item = schema.Functionblock.Visualizations[0].VisualizationItems[0];
            object content = GraficsContentFactory.CreateContent(item.ContentType);
            if (content is ICustomObjects co && item.CustomObjects.Count > 0)
                co.DeserializeObjects(true, item.CustomObjects.ToList());
            if (content is DynamicControl dc)
            {
                dc.AssignedConnectors = item.AssignedConnectors.ToList();
                dc.Port = schema.FindPort(item.FBGuid, item.FBAddress);
            }
            return (T)content;
        }

        static Connector Con(DynamicControl c, byte id) => c.Port.FindConnector(id);

        [Fact]
        public void VisualizationFileOpensIntoSchemaWithBlocksPortsConnectorsAndPages()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Vvs((GraficsContentTypes.Pump, null), (GraficsContentTypes.Website, null)));
            Schema schema = LinkHelper.OpenSchema(path);
            File.Delete(path);

            Assert.Equal(CsId, schema.ControlSystemId);
            Assert.Equal(21, schema.Version);
            Port child = schema.FindPort("child", 7);
            Assert.Equal("Fühler", child.Name);
            Assert.Equal("child", child.FBGuid);
            Assert.Same(child, child.FindConnector(1).Port);
            Assert.Null(schema.FindPort(FbGuid, 7));
            Visualizationblock page = schema.Functionblock.Visualizations.Single();
            Assert.Equal("102030", page.BackgroundColor.Color);
            Assert.Equal(new[] { GraficsContentTypes.Pump, GraficsContentTypes.Website }, page.VisualizationItems.Select(i => i.ContentType).ToArray());

            // A received value is no change; a value the user sets is one until ResetChanges.
            Connector c = schema.FindPort(FbGuid, 1).FindConnector(2);
            c.Value = 1;
            c.NewValue = 0;
            Assert.NotEqual(c.Value, c.NewValue);
            schema.ResetChanges();
            Assert.Equal(c.Value, c.NewValue);
        }

        [Fact]
        public void PumpColourAndRotationFollowItsConnector()
        {
            var pump = Show<Pump>(GraficsContentTypes.Pump);
            Assert.Same(pump.NoValueColor, pump.IsActive);
            Con(pump, 1).Value = 3;
            Assert.Same(pump.OnColor, pump.IsActive);
            Con(pump, 1).Value = 0;
            Assert.Same(pump.OffColor, pump.IsActive);
        }

        [Fact]
        public void PhasePumpWhoseConnectorIsNotOnItsPortShowsNoValue()
        {
            Schema schema = LinkHelper.OpenVisualization(Vvs());
            var pump = new PhasePump { AssignedConnectors = new List<byte> { 3 } };
            pump.Port = schema.FindPort(FbGuid, 1);
            Assert.Same(pump.NoValueColor, pump.IsActive);
        }

        [Fact]
        public void ControlIndicatorShowsTheValueOfItsMode()
        {
            // version, text display, mode indexing, mode index 2, manual control
            var box = Show<SensorValueBoxV3>(GraficsContentTypes.ControlIndicator, 1, false, true, 2, true);
            Assert.True(box.IsManualControlEnabled);
            Con(box, 1).ModusValues[2] = 21.5;
            Con(box, 1).Value = 7;
            Assert.Equal(21.5.ToString("F2"), box.Value1);
        }

        [Fact]
        public void DirectSwitchShowsActualAndSetValueAndToggles()
        {
            var sw = Show<DirectSwitch>(GraficsContentTypes.DirectSwitch);
            Con(sw, 1).Value = 1;
            Assert.Same(sw.OnColor, sw.IsActive1);
            sw.DoClick();
            Assert.Equal(0, Con(sw, 1).NewValue);

            // The click goes to the runtime as a config item addressed like its DataItems.
            ConfigPack pack = ConfigPackFiller.FillConfigPack(CsId, sw.Port.Functionblock);
            Assert.Equal(1, pack.Count);
            ConfigItem ci = pack.Peek();
            Assert.Equal(FbGuid, ci.FBGuid);
            Assert.Equal((ushort)1, ci.FBAddress);
            Assert.Equal((byte)1, ci.ConnectorID);
            Assert.Equal(0, ((DoubleN)new SerializeMfc(true).DeSerialize(ci.Value, typeof(DoubleN))).Value);
        }

        [Fact]
        public void DigitalSensorBlinksWhileAtItsBlinkValue()
        {
            // version 4, reversed, blink, blink value 2, interval 10 s, no wake-up, solid orange
            var lamp = Show<DigitalSensor>(GraficsContentTypes.DigitalSensor, 4, false, true, 2.0, 10.0, false, 0, 0xFFFFA500u);
            Con(lamp, 1).Value = 2;
            Assert.Same(lamp.BlinkColor, lamp.IsActive);
            Con(lamp, 1).Value = 1;
            Assert.Same(lamp.OnColor, lamp.IsActive);
            lamp.Dispose();
        }

        [Fact]
        public void StreamingSensorKeepsItsUpdateInterval()
        {
            var sensor = Show<StreamingSensor>(GraficsContentTypes.StreamingSensor, 5);
            Assert.Equal(B(5), sensor.SerializedObjects()[0]);
        }

        [Fact]
        public void CounterIsActiveWhileItHasAValue()
        {
            // Its texts use formats from the hidden string table, so only the colour is checked.
            var counter = Show<Counter>(GraficsContentTypes.Counter);
            Assert.Same(counter.NoValueColor, counter.IsActive);
            Con(counter, 2).Value = 42;
            Assert.Same(counter.OnColor, counter.IsActive);
            Con(counter, 2).Value = null;
            Assert.Same(counter.NoValueColor, counter.IsActive);
        }

        [Fact]
        public void AlarmIsOffAtHundredAndModusShowsTheBlockMode()
        {
            var alarm = Show<Alarm>(GraficsContentTypes.Alarm);
            Con(alarm, 1).Value = 100;
            Assert.Same(alarm.OffColor, alarm.IsActive);
            Con(alarm, 1).Value = 1;
            Assert.Same(alarm.OnColor, alarm.IsActive);

            var modus = Show<Modus>(GraficsContentTypes.Modus);
            modus.Port.Functionblock.ModeKey = 1;
            Assert.Equal("Auto", modus.Value1);
        }

        [Fact]
        public void ImagePresenterShowsTheImageOfTheValue()
        {
            // version, default image, 1 pair (2 -> "img2"), direct value, selectable
            var presenter = Show<ImagePresenter>(GraficsContentTypes.ImagePresenter, 1, "img0", 1, 2.0, "img2", false, true);
            Assert.True(presenter.Selectable);
            Con(presenter, 1).Value = 2;
            Assert.Equal("img2", presenter.CurrentImageString);
            Con(presenter, 1).Value = 5;
            Assert.Equal("img0", presenter.CurrentImageString);
        }

        [Fact]
        public void WebsiteItemCarriesItsLink()
        {
            var site = Show<WebsiteControl>(GraficsContentTypes.Website, 1, "http://127.0.0.1/anlage", 5.0);
            Assert.Equal("http://127.0.0.1/anlage", site.Link);
        }
    }
}
