using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using com.visualisierung.mobil;
using Lorralor.Assemble.Mobile.DataService;
using Lorralor.Assemble.Stubs;
using Lorralor.Assemble.View.Visualization.Grafics;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.Android;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // Connection type 4: the app reaches its plants through the portal's data service (stand-in on 127.0.0.1).
    [Collection("Framework")]
    public class WebServiceTests
    {
        static readonly Guid CsId = new Guid(VisualizationTests.CsId);
        static readonly Guid Fb = new Guid(VisualizationTests.FbGuid);
        static readonly DateTime Created = new DateTime(2024, 5, 1);

        static PortalService Portal(params RssSystem[] systems)
        {
            var portal = new PortalService();
            portal.AddUser("experte", "secret", 3);
            portal.AddUser("gast", "secret", 5);
            foreach (RssSystem system in systems)
                portal.AddSystem(system, VisualizationTests.Vvs((GraficsContentTypes.Pump, null)));
            return portal;
        }

        static RssSystem Plant(Guid id, int version, DateTime lastChange) =>
            new RssSystem { SystemID = id, Name = "Anlage " + version, SchemaVersion = version, LastChange = lastChange };

        // The app set to connection type 4 with the portal's address and the user's login, started by the host.
        static Cache Start(PortalService portal, string user)
        {
            Host.Folder = Path.Combine(Path.GetTempPath(), "websvc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Host.Folder, "shared_prefs"));
            File.WriteAllText(Path.Combine(Host.Folder, "shared_prefs", Host.PackageName + "_preferences.xml"),
                "<map><string name=\"lstConnectionType\">4</string><string name=\"prfDeviceId\">" + portal.Url + "</string>" +
                "<string name=\"prfDeviceName\">" + user + "</string><string name=\"prfSerial\">secret</string></map>");
            Host.Start(typeof(Cache).Assembly);
            return Cache.GetInstance();
        }

        static void Stop()
        {
            Connection.GetInstance().StopQueryData();
            Host.Stop();
        }

        [Fact]
        public void LoginSetsTheUsersRole()
        {
            // Two plants: the app stops at the plant list, so nothing else logs in meanwhile.
            using (PortalService portal = Portal(Plant(CsId, 21, Created), Plant(Guid.NewGuid(), 21, Created)))
            {
                Cache cache = Start(portal, "experte");
                try
                {
                    AppTests.Until(AppTests.Shows<SystemsActivity>);
                    Assert.Equal(3, cache.UserToken.RoleID);
                    Assert.True(cache.IsExpertMode);
                    Assert.False(cache.IsGuest);
                    Assert.True(cache.PublicPreferences.GetBoolean("IsExpertMode", false));

                    cache.WebserviceUser = "gast";
                    Assert.True(Connection.GetInstance().Connect());
                    Assert.True(cache.IsGuest);
                    Assert.False(cache.IsExpertMode);

                    cache.WebservicePassword = "falsch";
                    Assert.False(Connection.GetInstance().Connect());
                    Assert.Null(cache.UserToken);
                }
                finally { Stop(); }
            }
        }

        [Fact]
        public void PlantListKeepsSchemaVersion15AndAbove()
        {
            Guid old = Guid.NewGuid(), other = Guid.NewGuid();
            using (PortalService portal = Portal(Plant(old, 14, Created), Plant(CsId, 15, Created), Plant(other, 21, Created)))
            {
                Cache cache = Start(portal, "gast");
                try
                {
                    AppTests.Until(AppTests.Shows<SystemsActivity>);
                    Assert.True(AppTests.Shows<SystemsActivity>());
                    Assert.Equal(new[] { CsId, other }, cache.Systems.Select(s => s.SystemID).ToArray());
                }
                finally { Stop(); }
            }
        }

        [Fact]
        public void PlantListShowsThePlantsAndOpensTheTappedOne()
        {
            // The first plant's file has a pump, the second's none.
            using (PortalService portal = Portal(Plant(CsId, 21, Created)))
            {
                portal.AddSystem(Plant(Guid.NewGuid(), 22, Created), VisualizationTests.Vvs());
                Cache cache = Start(portal, "gast");
                try
                {
                    AppTests.Until(AppTests.Shows<SystemsActivity>);
                    Android.Widget.IListAdapter adapter = null;
                    Host.Invoke(() => adapter = ((SystemsActivity)Host.Activities.Last()).ListAdapter);
                    Assert.Equal(new[] { "Anlage 21", "Anlage 22" }, Enumerable.Range(0, adapter.Count).Select(i => adapter.GetItem(i).ToString()));

                    Host.Execute("item 1");
                    AppTests.Until(AppTests.Shows<MainActivity>);
                    Assert.Empty(cache.VisualizationSchema.Functionblock.Visualizations[0].VisualizationItems);
                }
                finally { Stop(); }
            }
        }

        [Fact]
        public void VisualizationLoadsThroughGetSchemaAndIsKeptInTheFileCache()
        {
            using (PortalService portal = Portal(Plant(CsId, 21, Created)))
            {
                Cache cache = Start(portal, "gast");
                try
                {
                    AppTests.Until(AppTests.Shows<MainActivity>);
                    Assert.Equal(VisualizationTests.CsId, cache.VisualizationSchema.ControlSystemId);
                    Assert.True(cache.FileExists(CsId, Created));

                    // The file is not older than the plant's last change: it is used, not the portal's new file.
                    portal.AddSystem(Plant(CsId, 21, Created), VisualizationTests.Vvs());
                    Connection.GetInstance().SetSchema(CsId, Created);
                    Assert.Single(cache.VisualizationSchema.Functionblock.Visualizations[0].VisualizationItems);

                    // A later change of the plant fetches the portal's file again.
                    Connection.GetInstance().SetSchema(CsId, Created.AddDays(1));
                    Assert.Empty(cache.VisualizationSchema.Functionblock.Visualizations[0].VisualizationItems);
                    Assert.Equal(VisualizationTests.Vvs(), cache.ReadFile(CsId));
                }
                finally { Stop(); }
            }
        }

        [Fact]
        public void LiveValuesComeFromGetViewDataAndGetViewDataChanged()
        {
            using (PortalService portal = Portal(Plant(CsId, 21, Created)))
            {
                portal.SetValue(CsId, Fb, 1, 1, 255, 20.5, null);
                portal.SetValue(CsId, Fb, 1, 2, 3, 7, null);
                portal.SetValue(CsId, Fb, ushort.MaxValue, 0, 255, 2, null);
                Cache cache = Start(portal, "gast");
                try
                {
                    AppTests.Until(AppTests.Shows<MainActivity>);
                    Port port = cache.VisualizationSchema.FindPort(VisualizationTests.FbGuid, 1);
                    AppTests.Until(() => port.FindConnector(1).Value == 20.5 && port.FindConnector(2).ModusValues.ContainsKey(3));
                    Assert.Equal(20.5, port.FindConnector(1).Value);
                    Assert.Equal(7, port.FindConnector(2).ModusValues[3]);
                    Assert.Equal(2, cache.VisualizationSchema.FindFunctionblock(VisualizationTests.FbGuid).ModeKey);

                    portal.SetValue(CsId, Fb, 1, 1, 255, 22, null);
                    AppTests.Until(() => port.FindConnector(1).Value == 22);
                    Assert.Equal(22, port.FindConnector(1).Value);
                }
                finally { Stop(); }
            }
        }

        [Fact]
        public void ChangedValuesGoOutThroughSetDataBehindTheFreeVersionCheck()
        {
            using (PortalService portal = Portal(Plant(CsId, 21, Created)))
            {
                Cache cache = Start(portal, "experte");
                try
                {
                    AppTests.Until(AppTests.Shows<MainActivity>);
                    Port port = cache.VisualizationSchema.FindPort(VisualizationTests.FbGuid, 1);
                    port.FindConnector(1).NewValue = 23.5;
                    port.FindConnector(2).ValueType = 12;
                    port.FindConnector(2).NewValueString = "Ein";

                    // The free version sends nothing.
                    Connection.GetInstance().SendChanges();
                    Thread.Sleep(1000);
                    Assert.Empty(portal.Values(CsId));

                    // Behind that check: what SendChanges' worker runs.
                    typeof(Connection).GetMethod("CallSetData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Connection.GetInstance(), null);
                    ViewData[] sent = portal.Values(CsId);
                    Assert.Equal(23.5, sent.Single(v => v.ConID == 1).Value);
                    Assert.Equal("Ein", sent.Single(v => v.ConID == 2).ValueString);
                }
                finally { Stop(); }
            }
        }
    }
}
