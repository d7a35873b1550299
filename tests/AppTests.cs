using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Webkit;
using com.visualisierung.mobil;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Torvonix;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.MonoServer.FrameworkService;
using Lorralor.Assemble.View.Visualization.Grafics;
using Lorralor.Assemble.Visualization.UI.Android;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // The app run by the Android host against the project's runtime on this machine (port 50000).
    [Collection("runtime")]
    public class AppTests
    {
        const string CsId = "5d0c1a6e-7b7f-4f3b-9a51-0e8f2b6c9d13";
        internal const string Direct = "<string name=\"lstConnectionType\">2</string><string name=\"prfIPPort\">127.0.0.1:50000</string><boolean name=\"chkStartup\" value=\"true\" />";

        internal static void Until(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
        }

        static bool Shows<T>() => Host.Activities.ToArray().LastOrDefault() is T;

        // A run folder with the app's stored preferences; the runtime's flash lies in its files folder.
        internal static void Folder(string prefs)
        {
            Host.Folder = Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Host.Folder, "shared_prefs"));
            File.WriteAllText(Path.Combine(Host.Folder, "shared_prefs", Host.PackageName + "_preferences.xml"), "<map>" + prefs + "</map>");
            FlashMfc.InternalStorage = Path.Combine(Host.Folder, "files") + "/";
        }

        // The runtime as RuntimeService starts it, the schema loaded and started as SchemaMgr does behind
        // the licence check, the visualization file kept where the runtime keeps it.
        internal static void StartRuntime(byte[] schema, byte[] vvs)
        {
            FlashMfc.VolumeName = FlashMfc.InternalStorageVolume;
            FlashMfc.BackupVolumeName = FlashMfc.BackupVolume;
            FlashMfc.UpdateDirectories();
            Assert.True(Framework.Start(new ProcessDataOnline(Framework.Version), null));
            Assert.Same(ResultInfo.OK, SchemaMgr.LoadSchema(schema, null));
            SchemaMgr.Start();
            Assert.Same(ResultInfo.OK, ModulIO.SaveVisualization(vvs));
        }

        internal static void Stop()
        {
            Host.Stop();
            if (Framework.IsRunning)
                Framework.Stop("test");
            Directory.Delete(Host.Folder, true);
        }

        // The plant: one block with a parameter port.
        static byte[] Schema(out FunctionBlockMfc fb, out ParameterPortMfc parameter)
        {
            var schema = new SchemaMfc(new PortFactoryMfc());
            schema.FunctionBlock = fb = new FunctionBlockMfc(schema);
            schema.ControlSystemGuid = CsId;
            fb.NewGuid();
            parameter = (ParameterPortMfc)schema.PortFactory.CreatePort(PortTypes.Parameter, fb, 65535);
            parameter.Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
            parameter.Current.IsUsedOnVisualization = true;
            using (var stream = new MemoryStream())
            {
                schema.Serialize(new SerializeMfc(true), stream);
                return stream.ToArray();
            }
        }

        // Its visualization file: the block, its port and two pages with an item showing the port;
        // the first page by index is not for phones.
        static byte[] Vvs(string fb, ushort address)
        {
            var s = new SerializeMfc(true);
            var ms = new MemoryStream();
            void W(byte[] b) => ms.Write(b, 0, b.Length);
            W(s.SerializeString(CsId)); W(s.SerializeString("Anlage")); W(s.SerializeInt(21)); W(s.SerializeDateTime(new DateTime(2024, 5, 1)));
            W(s.SerializeString(fb)); W(s.SerializeString("Heizung")); W(s.SerializeCount(0));
            W(s.SerializeCount(1));
            W(s.SerializeString("Soll")); W(s.SerializeUshort(address)); W(s.SerializeUshort((ushort)PortTypes.Parameter)); W(s.SerializeString(""));
            W(s.SerializeCount(1));
            W(s.SerializeByte(1)); W(s.SerializeString("Current")); W(s.SerializeByte((byte)PortConnectorValueTypes.Number)); W(s.SerializeBool(true));
            W(s.SerializeDouble(0)); W(s.SerializeDouble(100));
            W(s.SerializeCount(0));
            W(s.SerializeCount(2));
            foreach (int index in new[] { 1, 0 })
            {
                W(s.SerializeString("b" + index)); W(s.SerializeString("Seite " + index)); W(s.SerializeInt(index)); W(s.SerializeBool(index == 1)); W(s.SerializeBool(true));
                W(s.SerializeUint(0xFFFFFFFF)); W(s.SerializeCount(1));
                foreach (int v in new[] { index + 1, (int)GraficsContentTypes.Sollwert, 10, 20, 100, 50, 1, 0 }) W(s.SerializeInt(v));
                W(s.SerializeBool(true)); W(s.SerializeBool(true)); W(s.SerializeBool(false));
                W(s.SerializeString(fb)); W(s.SerializeUshort(address)); W(s.SerializeByteArray(new byte[] { 1 })); W(s.SerializeCount(0));
            }
            W(s.SerializeCount(0));
            var zipped = new MemoryStream();
            using (var zip = new GZipStream(zipped, CompressionMode.Compress))
                zip.Write(ms.ToArray(), 0, (int)ms.Length);
            return zipped.ToArray();
        }

        // The runtime runs the plant; the app, set to reach it directly, is started by the host.
        static Cache StartPlant(out ParameterPortMfc port)
        {
            Folder(Direct);
            Framework.Trace = true;
            byte[] schema = Schema(out FunctionBlockMfc fb, out ParameterPortMfc parameter);
            StartRuntime(schema, Vvs(fb.Guid, parameter.FBAddress));
            port = (ParameterPortMfc)GlobalsMfc.Schema.FunctionBlock.FindFBAddress(parameter.FBAddress);
            Connection.GetInstance().CommunicationClientTCP.Client.Trace = true;
            Connection.GetInstance().CommunicationClientTCP.Client.DataReceived += (o, e) => Console.WriteLine("DBG item cs=" + e.CsID + " fb=" + e.FunctionBlock + " p=" + e.Item.Property + " a=" + e.Item.FBAddress + " c=" + e.Item.ConnectorID + " appcs=" + Cache.GetInstance().VisualizationSchema?.ControlSystemId);
            Host.Start(typeof(Cache).Assembly);
            return Cache.GetInstance();
        }

        [Fact]
        public void SplashLoadsThePlantFromTheRuntimeAndOpensTheMainScreen()
        {
            Cache cache = StartPlant(out _);
            try
            {
                Until(Shows<MainActivity>);
                Assert.True(Shows<MainActivity>());
                Assert.Equal("Anlage", cache.Systems.Single().Name);
                Assert.Equal(CsId, cache.VisualizationSchema.ControlSystemId);
            }
            finally { Stop(); }
        }

        [Fact]
        public void MainScreenShowsTheLiveValueAndAnEnteredValueReachesTheRuntime()
        {
            Cache cache = StartPlant(out ParameterPortMfc port);
            try
            {
                Until(() => Host.WebViews.ToArray().Any(w => w.Data != null));
                WebView web = Host.WebViews.ToArray().Single(w => w.Data != null);
                Assert.StartsWith("<svg", web.Data);
                Assert.Contains("id=\"item_2\"", web.Data);
                Assert.DoesNotContain("id=\"item_1\"", web.Data);

                port.Current.Value = new DoubleN(12.5);
                Thread.Sleep(3000);
                var cl = Connection.GetInstance().CommunicationClientTCP.Client;
                Console.WriteLine("DBG state=" + typeof(CommClientVMBase).GetField("_state", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)?.GetValue(cl) + " conn=" + cl.IsConnected + " ri=" + cl.RefreshInterval + " val=" + cache.VisualizationSchema.Functionblock.Ports[0].Connectors[0].Value + " app=" + Connection.GetInstance().CommunicationClientTCP.IsConnected);
                Until(() => web.Scripts.ToArray().Contains("window.CS.setValue('2', '12.5')"));
                Assert.Contains("window.CS.setValue('2', '12.5')", web.Scripts.ToArray());

                // The page calls the app as the user enters a value: the free version and a guest send nothing.
                var page = (JS2CS)web.JavascriptInterfaces["Android"];
                page.SetValue("2", "30");
                cache.IsFreeVersion = false;
                cache.IsGuest = true;
                page.SetValue("2", "30");
                Thread.Sleep(1000);
                Assert.Equal(12.5, port.Current.Value.Value);

                cache.IsGuest = false;
                page.SetValue("2", "21");
                Until(() => port.Current.Value.Value == 21);
                Assert.Equal(21, port.Current.Value.Value);
            }
            finally { Stop(); }
        }
    }
}
