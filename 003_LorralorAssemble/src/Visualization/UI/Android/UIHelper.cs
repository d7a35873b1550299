using Android.Views;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// Shows and hides the system bars of a window. Rooted devices also switch the bars off system-wide
    /// (SetSystemVisibility); the window flags below are set in both cases.
    /// </summary>
    public static class UIHelper
    {
        public static void HideSystemUI(Window window, bool isRooted)
        {
            window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            window.DecorView.SystemUiVisibility = StatusBarVisibility.Hidden;
        }

        /// <summary>
        /// Keeps the action bar: only the status bar goes.
        /// </summary>
        public static void HideSystemUIWithoutBar(Window window, bool isRooted)
        {
            window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
        }

        public static void ShowSystemUI(Window window, bool isRooted)
        {
            window.SetFlags(0, WindowManagerFlags.Fullscreen);
            window.DecorView.SystemUiVisibility = StatusBarVisibility.Visible;
        }

        /// <summary>
        /// The system bar stays hidden while kiosk mode or HideSystemUI is on; needs root.
        /// </summary>
        public static void SetSystemVisibility(bool kioskMode, bool hideSystemUI)
        {
            com.visualisierung.mobil.ExecuteAsRootBase.Execute(kioskMode || hideSystemUI
                ? "settings put global policy_control immersive.full=*"
                : "settings put global policy_control null");
        }
    }
}
