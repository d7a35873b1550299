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
    // The collection's runtime, which OnlineTests starts once and keeps for the other test classes (its
    // flash is where ModulIO takes its paths from, once a process), is stopped while these tests start
    // and stop their own, and is started again afterwards.
    public class KeptRuntime : IDisposable
    {
        private readonly string volume, backup, version = Framework.Version;
        private readonly bool statistics = Framework.SendStatisticAtRestart;

        public KeptRuntime()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(OnlineTests).TypeHandle);
            if (!Framework.IsRunning)
                return;
            volume = FlashMfc.VolumeName;
            backup = FlashMfc.BackupVolumeName;
            Framework.Stop("test");
        }

        public void Dispose()
        {
            if (volume == null)
                return;
            FlashMfc.VolumeName = volume;
            FlashMfc.BackupVolumeName = backup;
            FlashMfc.UpdateDirectories();
            // RuntimeService sets these for its runtime.
            Framework.Version = version;
            Framework.SendStatisticAtRestart = statistics;
            Framework.Start(new ProcessDataOnline(Framework.Version), null);
        }
    }

    // The app run by the Android host against the project's runtime on this machine (port 50000).
    [Collection("Framework")]
    public class AppTests : IClassFixture<KeptRuntime>
    {
        const string CsId = "5d0c1a6e-7b7f-4f3b-9a51-0e8f2b6c9d13";
        internal const string Direct = "<string name=\"lstConnectionType\">2</string><string name=\"prfIPPort\">127.0.0.1:50000</string><boolean name=\"chkStartup\" value=\"true\" />";

        internal static void Until(Func<bool> done, int seconds = 10)
        {
            for (int i = 0; i < seconds * 10 && !done(); i++)
                Thread.Sleep(100);
        }

        internal static bool Shows<T>() => Host.Activities.ToArray().LastOrDefault() is T;

        static bool Runs<T>() => Host.Services.Keys.ToArray().Contains(typeof(T));

        // The app's files folder, where the runtime keeps its flash; ModulIO takes its paths once a process.
        static readonly string Files = Path.Combine(Path.GetTempPath(), "app-files-" + System.Diagnostics.Process.GetCurrentProcess().Id) + "/";

        // A run folder with the app's stored preferences.
        internal static void Folder(string prefs)
        {
            Host.Folder = Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Host.Folder, "shared_prefs"));
            File.WriteAllText(Path.Combine(Host.Folder, "shared_prefs", Host.PackageName + "_preferences.xml"), "<map>" + prefs + "</map>");
            FlashMfc.InternalStorage = Files;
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
            // A server started again soon after the last one waits to bind the port.
            Until(() =>
            {
                try { using (new System.Net.Sockets.TcpClient("127.0.0.1", 50000)) return true; }
                catch (System.Net.Sockets.SocketException) { return false; }
            }, 30);
        }

        internal static void Stop()
        {
            Host.Stop();
            if (Framework.IsRunning)
                Framework.Stop("test");
            Directory.Delete(Host.Folder, true);
            foreach (string file in Directory.GetFiles(Files, "*", SearchOption.AllDirectories))
                File.Delete(file);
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
        static Cache StartPlant(out ParameterPortMfc port, string prefs = Direct)
        {
            Folder(prefs);
            byte[] schema = Schema(out FunctionBlockMfc fb, out ParameterPortMfc parameter);
            StartRuntime(schema, Vvs(fb.Guid, parameter.FBAddress));
            port = (ParameterPortMfc)GlobalsMfc.Schema.FunctionBlock.FindFBAddress(parameter.FBAddress);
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
        public void WithoutKeptPlantsTheSplashLoadsThePlantAgainForTheMainScreen()
        {
            Cache cache = StartPlant(out _, Direct.Replace("value=\"true\"", "value=\"false\""));
            try
            {
                Until(Shows<MainActivity>);
                Assert.False(cache.CacheSystems);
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
        [Fact]
        public void StartServiceRunsTheRuntimeOnceWithItsNotificationAndStopServiceStopsIt()
        {
            Folder("");
            Host.Start(typeof(Cache).Assembly, false);
            try
            {
                CommServerMFTCP before = Framework.Server;
                Host.Execute("service RuntimeService Torvonix.Runtime.action.START_SERVICE");
                Host.Execute("service RuntimeService Torvonix.Runtime.action.START_SERVICE");
                Until(() => Framework.IsRunning && Framework.Server != before);
                CommServerMFTCP server = Framework.Server;
                Thread.Sleep(500);
                Assert.Same(server, Framework.Server);
                Assert.True(Framework.IsRunning);
                Notification notification = Host.Notifications[RuntimeService.SERVICE_RUNNING_NOTIFICATION_ID];
                Assert.True(notification.Ongoing);

                Host.Execute("service RuntimeService Torvonix.Runtime.action.STOP_SERVICE");
                Until(() => !Runs<RuntimeService>() && !Framework.IsRunning, 30);
                Assert.False(Framework.IsRunning);
                Assert.Empty(Host.Notifications);
            }
            finally { Stop(); }
        }

        [Fact]
        public void RuntimeServiceRestartedBySystemWithoutIntentRunsTheRuntime()
        {
            Folder("");
            Host.Start(typeof(Cache).Assembly, false);
            var service = new RuntimeService();
            try
            {
                // A sticky service that the system killed is started again with no intent.
                CommServerMFTCP before = Framework.Server;
                Host.Invoke(() => { service.OnCreate(); service.OnStartCommand(null, 0, 1); });
                Until(() => Framework.IsRunning && Framework.Server != before);
                Assert.True(Framework.IsRunning);
            }
            finally { Host.Invoke(service.OnDestroy); Stop(); }
        }

        [Fact]
        public void BootStartsRuntimeAndAppAndTheBroadcastsSwitchRuntimeAndNotifications()
        {
            Folder("<boolean name=\"voice\" value=\"true\" /><boolean name=\"watchdog\" value=\"true\" /><boolean name=\"autostart\" value=\"true\" />" +
                "<boolean name=\"prfSendUartSettings\" value=\"true\" />");
            Host.Start(typeof(Cache).Assembly, false);
            try
            {
                Host.Execute("broadcast android.intent.action.BOOT_COMPLETED");
                Until(() => Framework.IsRunning && Shows<SystemsActivity>());
                Assert.True(Runs<RuntimeService>());
                Assert.True(Shows<SystemsActivity>());

                Host.Execute("broadcast com.torvonix.notification.STARTSTOP startstop=true");
                Until(Runs<NotificationService>);
                Assert.True(Runs<NotificationService>());
                Host.Execute("broadcast com.torvonix.notification.STARTSTOP startstop=false");
                Host.Execute("broadcast com.torvonix.runtime.STARTSTOP startstop=false");
                Until(() => !Runs<RuntimeService>() && !Framework.IsRunning, 30);
                Assert.False(Runs<NotificationService>());
                Assert.False(Framework.IsRunning);
            }
            finally { Stop(); }
        }

        [Fact]
        public void SettingsChangeCacheAndStoredPreferencesAndSwitchTheRuntime()
        {
            Folder("<string name=\"lstConnectionType\">2</string><boolean name=\"chkStartup\" value=\"true\" />");
            Host.Start(typeof(Cache).Assembly);
            try
            {
                Cache cache = Cache.GetInstance();
                Until(Shows<SystemsActivity>);
                Host.Execute("activity SettingsActivity");
                Until(Shows<SettingsActivity>);
                Host.Execute("pick lstConnectionType 4");
                Host.Execute("pick swtKioskMode true");
                Host.Execute("pick chkStartup false");
                Assert.False(cache.DirectConnection);
                Assert.True(cache.KioskMode);
                Assert.False(cache.CacheSystems);
                var stored = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(cache);
                Assert.Equal("4", stored.GetString("lstConnectionType", null));
                Assert.True(stored.GetBoolean("swtKioskMode", false));
                Assert.False(stored.GetBoolean("chkStartup", true));

                Host.Execute("pick prfSendUartSettings true");
                Assert.True(cache.RuntimeActive);
                Until(() => Framework.IsRunning);
                Assert.True(Runs<RuntimeService>());
                Host.Execute("pick prfSendUartSettings false");
                Until(() => !Runs<RuntimeService>() && !Framework.IsRunning, 30);
                Assert.False(Framework.IsRunning);
                Assert.False(stored.GetBoolean("prfSendUartSettings", true));
            }
            finally { Stop(); }
        }

        [Fact]
        public void StandbyHoldsItsWakeLockUntilATapReturnsToTheMainScreen()
        {
            StartPlant(out _);
            try
            {
                Until(Shows<MainActivity>);
                Host.Execute("activity ScreenOffActivity");
                Until(Shows<ScreenOffActivity>);
                var standby = (ScreenOffActivity)Host.Activities.Last();
                Android.OS.PowerManager.WakeLock wakeLock = null;
                Host.Invoke(() => wakeLock = (Android.OS.PowerManager.WakeLock)typeof(ScreenOffActivity).GetField("wakeLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(standby));
                Assert.True(wakeLock.IsHeld);

                Host.Execute("tap 100 100");
                Until(Shows<MainActivity>);
                Assert.True(Shows<MainActivity>());
                Assert.False(wakeLock.IsHeld);
            }
            finally { Stop(); }
        }
    }
}
