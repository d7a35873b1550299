/*
 * Shows a full-screen, landscape screen_off layout while holding a dim-screen wake lock, and
 * returns to MainActivity when the user taps. The lock is acquired in OnCreate and released on a
 * tap, in OnStop or in OnDestroy, whichever comes first, so the screen is held on only while this
 * activity is visible.
 */
using System;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;
using System.Net.NetworkInformation;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Content.PM;
using Android.Views;
using Lorralor.Assemble.Windows.UI.Common;
using Cache = com.visualisierung.mobil.Cache;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    [Activity(ScreenOrientation = ScreenOrientation.Landscape, NoHistory = true)]
    public class ScreenOffActivity : Activity
    {
        #region Fields...

        PowerManager.WakeLock wakeLock;

        GestureDetector gestureDetector;
        TimeoutGestureListener gestureListener;
        DateTime LastClick = DateTime.MinValue;

        #endregion

        #region Prop's...

        public Cache Cache => (Cache)Application;

        #endregion

        protected override void OnCreate(Bundle bundle)
        {
            // The window feature and flags are set before base.OnCreate and SetContentView,
            // because a feature request made after content is added fails.
            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LowProfile;
            UIHelper.HideSystemUI(Window, Cache.GetInstance().IsRooted);
            Connection.GetInstance().Activity = this;

            base.OnCreate(bundle);

            SetContentView(Resource.Layout.screen_off);

            gestureListener = new TimeoutGestureListener(0);
            gestureListener.AddTapHandler(RunOnDoubleClick);
            gestureDetector = new GestureDetector(this, gestureListener);

            var powerManager = (PowerManager)GetSystemService(Context.PowerService);
            // AcquireCausesWakeup turns the screen on as the lock is taken, and OnAfterRelease
            // keeps it on briefly after release. The lock is acquired without a timeout, so one of
            // the release paths must run.
            wakeLock = powerManager.NewWakeLock(WakeLockFlags.ScreenDim | WakeLockFlags.AcquireCausesWakeup | WakeLockFlags.OnAfterRelease, "Doze_Wake");
            wakeLock.Acquire();
            Console.WriteLine("wake");
        }

        protected override void OnStop()
        {
            if (wakeLock != null && wakeLock.IsHeld)
                wakeLock.Release();

            base.OnStop();
        }

        protected override void OnDestroy()
        {
            if (wakeLock != null && wakeLock.IsHeld)
                wakeLock.Release();

            base.OnDestroy();
        }

        void RunOnDoubleClick()
        {
            if (wakeLock != null && wakeLock.IsHeld)
                wakeLock.Release();

            StartActivity(typeof(MainActivity));
        }

        /// <summary>
        /// Every touch is fed to the gesture detector before normal dispatch, so taps reach the
        /// handler even where a child view consumes them.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            gestureDetector.OnTouchEvent(ev);
            return base.DispatchTouchEvent(ev);
        }
    }
}
