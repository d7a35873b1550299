using Android.App;
using Android.Content.PM;
using Android.OS;
using Cache = com.visualisierung.mobil.Cache;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// Main screen: shows the visualization of the chosen system and keeps its values coming.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Landscape)]
    public class MainActivity : Activity
    {
        public Cache Cache => (Cache)Application;

        protected override void OnCreate(Bundle bundle)
        {
            if (Cache.GetInstance().KioskMode)
                UIHelper.HideSystemUI(Window, Cache.GetInstance().IsRooted);
            Connection.GetInstance().Activity = this;

            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_main);

            FragmentManager.BeginTransaction().Replace(Resource.Id.frame_content, new VisualizationFragment()).Commit();
            Connection.GetInstance().QueryData();
        }
    }
}
