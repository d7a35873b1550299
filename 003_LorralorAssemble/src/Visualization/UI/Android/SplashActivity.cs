/*
 * Startup activity that resets shared state and chooses where the app goes next. OnCreate
 * registers broadcast receivers, creates the notification channel on Android 8 and later, clears
 * the cache and tells the telegram and monitor services to start. Two BackgroundWorkers then run
 * in sequence: the first loads the systems, and its completion handler opens SystemsActivity
 * unless exactly one system exists. With exactly one system, the second worker sets that system's
 * schema and its completion opens MainActivity. A right swipe sets settingsRequested, aborts
 * whichever worker thread is recorded in startThread and opens settings, after which both
 * completion handlers return without navigating.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using com.visualisierung.mobil;
using Lorralor.Assemble.Mobile.DataService;
using Lorralor.Assemble.ViewModel.Visualization.Alarms;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// NoHistory keeps the splash off the back stack, so Back from the next activity cannot return
    /// to it.
    /// </summary>
    [Activity(MainLauncher = true, ScreenOrientation = ScreenOrientation.Landscape, NoHistory = true)]

    public class SplashActivity : Activity
    {
        #region Attributes

        /// <summary>
        /// Thread of the worker currently running, recorded so a right swipe can abort it.
        /// </summary>
        private Thread startThread;

        /// <summary>
        /// Guards clearing and aborting startThread across the worker threads and the UI thread.
        /// </summary>
        private readonly object startThreadLock = new object();

        /// <summary>
        /// Once set, both completion handlers return early so the settings screen is not replaced
        /// by the normal start path.
        /// </summary>
        private bool settingsRequested;

        private BackgroundWorker backgroundWorkerInitialData = new BackgroundWorker();
        private BackgroundWorker backgroundWorkerSystemSwitch = new BackgroundWorker();

        private GestureDetector gestureDetector;

        private TimeoutGestureListener gestureListener;

        #endregion

        #region Constructor

        public SplashActivity()
        {

        }

        #endregion

        #region Properties

        public com.visualisierung.mobil.Cache Cache
        {
            get
            {
                // The cast throws if the application object is not this Cache type.
                return (com.visualisierung.mobil.Cache)this.Application;
            }
        }

        #endregion

        #region Events

        protected override void OnCreate(Bundle bundle)
        {
            // Failures in receiver registration or channel creation are ignored so startup
            // continues.
            try
            {
                // Der 1. Schritt der Anwendung ist die Kommunikation mit der Telegramm Queue,
                // welche Telegramme von der localen Mobile Queue holt, bzw an die lokalle Mobile
                // Queue sendet.
                RegisterReceiver(new EventReceiver(), new IntentFilter(EventReceiver.StringBroadCastMessageID));
                // A separate receiver instance is registered for each action that is broadcast
                // below.
                RegisterReceiver(new EventReceiver(), new IntentFilter(EventReceiver.MonitorServiceBroadCastMessageID));
                RegisterReceiver(new EventReceiver(), new IntentFilter(EventReceiver.AlarmBroadCastMessageID));

                // Notification Channel for Android 8 up is needed for notifications.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    string name = Assemble_UI_Base.Resources.Subpane_GetText(AssembleRes.Phrase_NotificationChannelName);
                    string description = Assemble_UI_Base.Resources.Subpane_GetText(AssembleRes.Phrase_NotificationChannelDescription);

                    // From Android 8 on, notifications can only be shown through a channel.
                    NotificationChannel channel = new NotificationChannel(StringHelpers.GetValue(NotificationChannels.Notifications), name, NotificationImportance.Default)
                    {
                        Description = description
                    };
                    NotificationManager notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
                    notificationManager.CreateNotificationChannel(channel);
                }
            }
            catch (Exception)
            {

            }


            // Window features must be requested before SetContentView, which follows below.
            RequestWindowFeature(WindowFeatures.NoTitle);

            if (Cache.GetInstance().KioskMode)
            {
                UIHelper.HideSystemUI(Window, Cache.GetInstance().IsRooted);
            }
            else
            {
                UIHelper.HideSystemUI(Window, Cache.GetInstance().IsRooted);
            }


            ReadMakerPreferences();

            string state = global::Android.OS.Environment.ExternalStorageState;
            // The directory is only created when external storage is mounted, and failures are
            // ignored.
            if (global::Android.OS.Environment.MediaMounted.Equals(state))
            {
                try
                {
                    string sdCardPath = Path.Combine(global::Android.OS.Environment.ExternalStorageDirectory.Path, Design.DefaultSdCardDirectory);
                    if (!Directory.Exists(sdCardPath))
                    {
                        Directory.CreateDirectory(sdCardPath);
                    }
                }
                catch (Exception)
                {

                }
            }

            // This activity is registered with the connection and any running data query is
            // stopped before the cache is reset.
            Connection.GetInstance().Activity = this;
            Connection.GetInstance().StopQueryData();
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.SplashLayout);

            // Set Initial Values
            com.visualisierung.mobil.Cache cache = Cache.GetInstance();
            // Every start begins from an empty cache: settings are reread, and displays, schemas,
            // systems and the user token are dropped.
            cache.FreeMemory();
            cache.ReadSettings(this);

            cache.DisplayCache.Clear();
            cache.LoadedItems.Clear();

            cache.VisualizationSchema = null;
            cache.CurrentView = string.Empty;
            cache.Schemas.Clear();
            cache.Systems.Clear();

            cache.UserToken = null;

            // Stop the Alarm wake up if Anxiety is on
            Lorralor.Assemble.View.Visualization.Grafics.AlarmWakeUp.Stop();

            System.GC.Collect();

            // Over the telegram service the notification flag follows the cache, while a direct
            // connection always sends false.
            if (!cache.DirectConnection) // Receive values from the TelegramService
            {
                Intent cmdReceiveMessage = new Intent();
                cmdReceiveMessage.SetAction(EventReceiver.StringBroadCastMessageID);
                cmdReceiveMessage.PutExtra(EventReceiver.NotificationEnabledID, cache.Notifications);
                SendBroadcast(cmdReceiveMessage);
            }
            else // Receive values from the WebAppllication
            {
                Intent cmdReceiveMessage = new Intent();
                cmdReceiveMessage.SetAction(EventReceiver.StringBroadCastMessageID);
                cmdReceiveMessage.PutExtra(EventReceiver.NotificationEnabledID, false);
                SendBroadcast(cmdReceiveMessage);

                // IsAppStart is cleared after the first pass, so the systems cache is cleared only
                // once per process.
                if (cache.IsAppStart)
                {
                    cache.ClearSystemsCache();
                    cache.IsAppStart = false;
                }
            }

            // Starte RestartMonitorService 
            Intent cmdReceiveMessage2 = new Intent();
            cmdReceiveMessage2.SetAction(EventReceiver.MonitorServiceBroadCastMessageID);
            // The monitor service receives RuntimeActive under the notification-enabled key.
            cmdReceiveMessage2.PutExtra(EventReceiver.NotificationEnabledID, cache.RuntimeActive);
            SendBroadcast(cmdReceiveMessage2);

            // The switch worker is started only from the first worker's completion handler, so the
            // two never run at the same time.
            backgroundWorkerInitialData.DoWork += UpdateInitialData;
            backgroundWorkerInitialData.RunWorkerCompleted += RestartApplication;

            backgroundWorkerSystemSwitch.DoWork += SwitchSystem;
            backgroundWorkerSystemSwitch.RunWorkerCompleted += StartApplication;

            backgroundWorkerInitialData.RunWorkerAsync();

            gestureListener = new TimeoutGestureListener(100);
            gestureListener.AddRightSwipeHandler(GoToSettingsActivity);
            gestureDetector = new GestureDetector(this,gestureListener);
        }

        private void ReadMakerPreferences()
        {

        }

        /// <summary>
        /// Goes to settings activity.
        /// </summary>
        private void GoToSettingsActivity()
        {
            // Set before the abort so that a worker finishing at the same moment sees it and opens
            // nothing.
            settingsRequested = true;
            // Abort errors are ignored, and settings open either way.
            try
            {
                lock (startThreadLock)
                {
                    if (startThread != null)
                    { 
                        startThread.Abort();
                    }
                }
            }
            catch (Exception)
            {

            }

            Cache.GetInstance().GoToSettingsActivity(this);
        }

        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            // Each touch goes to the gesture detector before normal dispatch, so swipes are seen
            // whichever view handles the touch.
            gestureDetector.OnTouchEvent(ev);
            return base.DispatchTouchEvent(ev);
        }

        private void HandleUnhandledException(object sender, RaiseThrowableEventArgs e)
        {
            // Anwendung neu starten.
            RestartApplication();
        }

        /// <summary>
        /// Handles the unhandled exception.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="args">Arguments.</param>
        protected void HandleUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // Anwendung neu starten.
            RestartApplication();
        }

        /// <summary>
        /// Restarts the Application.
        /// </summary>
        private void RestartApplication()
        {
            // Anwendung neu starten
            StartActivity(typeof(SplashActivity));
            // The new splash is requested first, then the process is ended, so the app restarts
            // with fresh process state.
            global::Android.OS.Process.KillProcess(global::Android.OS.Process.MyPid());
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Switches the System.
        /// </summary>
        /// <param name="system"></param>
        private void SwitchSystem(RssSystem system)
        {
            // Setze das aktuelle View Schema, um das schema zu laden.
            Connection.GetInstance().SetSchema(system.SystemID, system.LastChange);
        }

        /// <summary>
        /// Gets the Systems.
        /// </summary>
        private void GetSystems()
        {
            // Hole die Systeme
            if (Connection.GetInstance().Connect())
            {
                // Systems is only replaced when Connect succeeds; otherwise it stays empty from
                // the reset in OnCreate.
                Cache.GetInstance().Systems = Connection.GetInstance().GetSystems();
            }
        }


        public override void OnBackPressed()
        {
            // In kiosk mode Back does nothing; otherwise every activity of this task is finished.
            if (!Cache.GetInstance().KioskMode)
            {
                FinishAffinity();
            }
        }
        #endregion

        #region Show Main Activity after Background Worker

        private void UpdateInitialData(object _, DoWorkEventArgs e)
        {
            // The finally block clears this under the lock whether or not GetSystems throws.
            startThread = Thread.CurrentThread;

            // Anwendung initial starten
            try
            {
                GetSystems();
            }
            finally
            {
                lock (startThreadLock)
                {
                    startThread = null;
                }
            }
        }

        private void RestartApplication(object _, RunWorkerCompletedEventArgs e)
        {
            if (settingsRequested)
            {
                return;
            }
            // Example: a failed connect leaves 0 systems and SystemsActivity opens, 1 system is
            // switched to directly, and 3 systems open SystemsActivity for a choice.
            if (Cache.GetInstance().Systems.Count == 1)
            {
                // The system is passed as the worker argument and read back from e.Argument.
                backgroundWorkerSystemSwitch.RunWorkerAsync(Cache.GetInstance().Systems.First());
            }
            else
            {
                startThread = null;
                StartActivity(typeof(SystemsActivity));
            }
        }

        private void SwitchSystem(object _, DoWorkEventArgs e)
        {
            // Recorded for the abort in GoToSettingsActivity and cleared under the lock when done,
            // as in UpdateInitialData.
            startThread = Thread.CurrentThread;
            // Anwendung starten
            try
            {
                SwitchSystem((RssSystem)e.Argument);
            }
            finally
            {
                lock (startThreadLock)
                {
                    startThread = null;
                }
            }
        }

        private void StartApplication(object _, RunWorkerCompletedEventArgs e)
        {
            startThread = null;
            // A swipe to settings during the switch prevents MainActivity from opening.
            if (settingsRequested)
            {
                return;
            }
            StartActivity(typeof(MainActivity));
        }
        #endregion
    }
}
