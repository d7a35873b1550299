/*
 * Hosts SettingsFragment in the frame_content container of a landscape activity that keeps no
 * history. In kiosk mode it hides the system UI, and it registers itself as the connection's
 * current activity before its content is built. Its up arrow leads to SplashActivity rather than
 * back to the previous screen.
 */
using Android.Graphics;
using Android.Net.Wifi;
using Lorralor.Assemble.Model.Compatibility;
using System.Diagnostics;
using Android.Preferences;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Content.PM;
using Cache = com.visualisierung.mobil.Cache;
using Android.Content;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    [Activity(ScreenOrientation = ScreenOrientation.Landscape, NoHistory = true)]
    public class SettingsActivity : Activity
    {
        public Cache Cache => (Cache)Application;

        protected override void OnCreate(global::Android.OS.Bundle bundle)
        {
            if (Cache.GetInstance().KioskMode)
                UIHelper.HideSystemUIWithoutBar(Window, Cache.GetInstance().IsRooted);
            Connection.GetInstance().Activity = this;

            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_settings);
            Cache.GetInstance().FreeMemory();

            Fragment newFragment = null;
            newFragment = new SettingsFragment();
            SwitchScreens(newFragment, animated: false, isRoot: true);
            SetupActionBar(true);
        }

        /// <summary>
        /// Replaces whatever fragment is in frame_content and returns the transaction id from
        /// Commit.
        /// </summary>
        public int SwitchScreens(Fragment fragment, bool animated = true, bool isRoot = false)
        {
            var fragmentTransaction = FragmentManager.BeginTransaction();
            fragmentTransaction.Replace(Resource.Id.frame_content, fragment);

            return fragmentTransaction.Commit();
        }

        public override bool OnMenuItemSelected(int featureId, IMenuItem item)
        {
            // The up arrow enabled in SetupActionBar arrives here as Home and opens
            // SplashActivity.
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                StartActivity(typeof(SplashActivity));
                return true;
            }

            return base.OnMenuItemSelected(featureId, item);
        }

        public void SetupActionBar(bool showUp = false)
        {
            ActionBar.SetDisplayHomeAsUpEnabled(true);
        }

    }
}
