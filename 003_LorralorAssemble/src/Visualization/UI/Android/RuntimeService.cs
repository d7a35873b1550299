/*
 * Runs the runtime framework inside a sticky foreground service. OnStartCommand treats a null
 * intent or the start action as a start request: it shows the ongoing notification, passes the
 * partial wake lock to the cache's on/off helper with true, and launches RunRuntimeService on a
 * new thread. That thread may remove an old documents folder, sets static framework and storage
 * settings, and then calls Framework.Start. The stop action, or OnDestroy, stops the framework if
 * it was started, leaves the foreground and stops the service. The serviceRunning flag stops
 * repeated start intents from launching a second thread while a run is active.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Net;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.MonoServer.FrameworkService;
using Cache = com.visualisierung.mobil.Cache;
using Process = System.Diagnostics.Process;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    [Service]
    public class RuntimeService : Service
    {
        private static readonly string TAG = typeof(RuntimeService).FullName;
        public const int SERVICE_RUNNING_NOTIFICATION_ID = 10000;

        public const string ACTION_START_SERVICE = "Torvonix.Runtime.action.START_SERVICE";
        public const string ACTION_STOP_SERVICE = "Torvonix.Runtime.action.STOP_SERVICE";
        public const string TORVONIX_RUNTIME_BROADCAST_MESSAGE = "com.torvonix.runtime.STARTSTOP";
        public const string TORVONIX_RUNTIME_BROADCAST_VALUEKEY = "startstop";
        public const string ACTION_START = ACTION_START_SERVICE;
        public const string ACTION_STOP = ACTION_STOP_SERVICE;
        public const string STARTSTOP_ACTION = TORVONIX_RUNTIME_BROADCAST_MESSAGE;
        public const string STARTSTOP_RUNTIME = TORVONIX_RUNTIME_BROADCAST_VALUEKEY;
        public const string STARTSTOP_VOICE_ACTION = "com.torvonix.voice.STARTSTOP";
        public const string STARTSTOP_NOTIFICATION_ACTION = "com.torvonix.notification.STARTSTOP";
        public const string WAKE_LOCK_KEY = "TORVONIX_RUNTIME_SERVICE";

        /// <summary>
        /// Created once in OnCreate as a partial lock, which keeps the CPU running while the screen
        /// is off. It is handed to the cache with true when a start request is handled and with
        /// false in OnDestroy.
        /// </summary>
        private PowerManager.WakeLock wakeLock;

        private Thread _servicetThread;
        /// <summary>
        /// Set to true once a start request has launched the worker thread and reset when the
        /// service stops, so a second start intent while it is true does nothing.
        /// </summary>
        private bool serviceRunning;

        public Cache Cache => (Cache)Application;

        public override void OnCreate()
        {
            base.OnCreate();

            var powerManager = (PowerManager)GetSystemService(Context.PowerService);
            wakeLock = powerManager.NewWakeLock(WakeLockFlags.Partial, WAKE_LOCK_KEY);
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // A sticky service that the system recreates receives a null intent, so null is
            // handled like the start action to bring the runtime back up.
            if (intent == null || intent.Action.Equals(ACTION_START_SERVICE))
            {
                if (!serviceRunning)
                {
                    RegisterForegroundService();
                    serviceRunning = true;
                    Cache.GetInstance().PartialWakeLockOnOff(wakeLock, true);

                    // A thread from an earlier run can still be referenced here. It is aborted,
                    // with any exception ignored, before the new thread replaces it.
                    if (_servicetThread != null)
                    {
                        try
                        {
                            _servicetThread.Abort();
                        }
                        catch (Exception) { }
                    }

                    _servicetThread = new Thread(RunRuntimeService);
                    _servicetThread.Start();
                }
            }
            else if (intent.Action.Equals(ACTION_STOP_SERVICE))
            {
                StopRuntimeServiceAndSelf();
            }

            // Sticky asks the system to recreate the service after it is killed, which leads back
            // to the null-intent start path above.
            return StartCommandResult.Sticky;
        }

        private void StopRuntimeServiceAndSelf()
        {
            // Framework.Stop is called only when a worker thread was created and the framework
            // reports it is running. A stop request that arrives before any start just ends the
            // service.
            if (_servicetThread != null && Framework.IsRunning) Framework.Stop();

            StopForeground(true);
            StopSelf();

            serviceRunning = false;
        }

        private void RunRuntimeService()
        {
            // Runs on the worker thread, so the shell command and the framework setup stay off the
            // main thread.
            DoDbMigration();

            // All static settings are written before Framework.Start. The version gets the
            // platform prefix prepended, and that combined value is what ProcessDataOnline
            // receives.
            Framework.Version = FrameworkConstMfc.PlatinVers + Framework.Version;
            Framework.SendStatisticAtRestart = false;
            Framework.ManualRTS = false;
            ConstMfc.OnlineVisualInterval = 1;
            ConstMfc.ClientRequestInterval = 1;
            FlashMfc.VolumeName = FlashMfc.InternalStorageVolume;
            FlashMfc.BackupVolumeName = FlashMfc.BackupVolume;
            FlashMfc.UpdateDirectories();

            //Now I am connecting...
            Framework.Start(new ProcessDataOnline(Framework.Version), this);

        }

        private void DoDbMigration()
        {
            try
            {
                //1. Gammle Datenbank-Lokation vorhanden
                //2. Neue Db-Lokation nicht vorhanden
                if (!System.IO.File.Exists(FlashMfc.InternalStorage + "expert.db3") && System.IO.File.Exists("/data/data/com.torvonix.runtime/databases/expert.db3"))
                {
                    using (Process process = Process.Start("rm", "-rf /data/media/0/Android/data/com.torvonix.runtime/files/Documents"))
                        process.WaitForExit(3000);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null, so the service can only be started, never bound.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override void OnDestroy()
        {
            // Switches the wake lock off and cancels the ongoing notification before stopping the
            // framework, so neither outlives the service.
            Cache.GetInstance().PartialWakeLockOnOff(wakeLock, false);

            //Cancel notification
            var nm = (NotificationManager)GetSystemService(Context.NotificationService);
            nm.Cancel(SERVICE_RUNNING_NOTIFICATION_ID);

            StopRuntimeServiceAndSelf();

            serviceRunning = false;

            base.OnDestroy();
        }

        private void RegisterForegroundService()
        {
            // Puts the service in the foreground under SERVICE_RUNNING_NOTIFICATION_ID, the same
            // id that OnDestroy cancels.
            var notification = GetNotification(this.Resources.GetString(Resource.String.ongoing));
            StartForeground(SERVICE_RUNNING_NOTIFICATION_ID, notification);
        }

        private Notification GetNotification(string message)
        {
            // FrameworkConstMfc.ApplicationID serves as the notification channel id, and
            // SetOngoing(true) keeps the user from swiping the notification away.
            var notification = new NotificationCompat.Builder(this, FrameworkConstMfc.ApplicationID)
                .SetContentTitle(this.Resources.GetString(Resource.String.name))
                .SetContentText(message)
                .SetSmallIcon(Cache.GetInstance().AppIcon)
                .SetOngoing(true)
                .Build();

            return notification;
        }
    }
}
