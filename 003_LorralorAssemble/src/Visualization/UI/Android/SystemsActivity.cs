using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Lorralor.Assemble.Mobile.DataService;
using Cache = com.visualisierung.mobil.Cache;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// List of the systems (Cache.Systems) when there is not exactly one; the chosen system's
    /// schema is set in the background, then the main screen opens.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Landscape)]
    public class SystemsActivity : ListActivity
    {
        private BackgroundWorker backgroundWorkerSystemSwitch = new BackgroundWorker();

        public Cache Cache => (Cache)Application;

        protected override void OnCreate(Bundle bundle)
        {
            if (Cache.GetInstance().KioskMode)
                UIHelper.HideSystemUI(Window, Cache.GetInstance().IsRooted);
            Connection.GetInstance().Activity = this;

            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_systems);
            ListAdapter = new ArrayAdapter<string>(this, global::Android.Resource.Layout.SimpleListItem1, Cache.GetInstance().Systems.Select(s => s.Name).ToList());

            backgroundWorkerSystemSwitch.DoWork += (sender, e) =>
            {
                RssSystem system = (RssSystem)e.Argument;
                Connection.GetInstance().SetSchema(system.SystemID, system.LastChange);
            };
            backgroundWorkerSystemSwitch.RunWorkerCompleted += (sender, e) => StartActivity(typeof(MainActivity));
        }

        protected override void OnListItemClick(ListView l, global::Android.Views.View v, int position, long id)
        {
            SelectSystem(position);
        }

        /// <summary>
        /// A system of the list was chosen.
        /// </summary>
        public void SelectSystem(int position)
        {
            backgroundWorkerSystemSwitch.RunWorkerAsync(Cache.GetInstance().Systems[position]);
        }
    }
}
