using System;
using Android.App;
using Android.App.Admin;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Util;
using Android.Widget;
using com.visualisierung.mobil;
using Lorralor.Assemble.Visualization.UI;
using static Lorralor.Assemble.Visualization.UI.Android.Resource;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    [IntentFilter(new[] {
        "android.intent.action.BOOT_COMPLETED", "android.hardware.usb.action.USB_STATE", "com.torvonix.runtime.STARTSTOP", "com.torvonix.voice.STARTSTOP", "com.torvonix.notification.STARTSTOP" })]
    [BroadcastReceiver(Enabled = true)]
    public class EventReceiver : BroadcastReceiver
    {
        // The splash screen's broadcasts switch the notification service and the runtime by the
        // actions and the extra this receiver handles below.
        public const string StringBroadCastMessageID = RuntimeService.STARTSTOP_NOTIFICATION_ACTION;
        public const string MonitorServiceBroadCastMessageID = RuntimeService.STARTSTOP_ACTION;
        public const string AlarmBroadCastMessageID = "com.torvonix.alarm.STARTSTOP";
        public const string NotificationEnabledID = RuntimeService.STARTSTOP_RUNTIME;

        public EventReceiver()
        : base()
        {
        }

        public override void OnReceive(global::Android.Content.Context context, global::Android.Content.Intent intent)
        {

            int AdminMode = 4;
            bool AutostartEventRec = false;
            bool NotificationEventRec = false;
            bool VoiceEventRec = false;
            bool PowerEventRec = false;

            Intent intent2;
            bool haveRoot = ExecuteAsRootBase.canRunRootCommands();

            var prefs = global::Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);

            NotificationEventRec = prefs.GetBoolean("watchdog", false);
            AutostartEventRec = prefs.GetBoolean("autostart", false);
            VoiceEventRec = prefs.GetBoolean("voice", false);
            PowerEventRec = prefs.GetBoolean("powerEvent", false);
            try
            {
                AdminMode = Convert.ToInt32(prefs.GetString(StringDecoder.ec(743773922), StringDecoder.ec(743773888)));
            }
            catch (System.Exception)
            {
                AdminMode = 4;
            }

            if (intent.Action == Intent.ActionBootCompleted)
            {
                startRuntimeService(context, VoiceEventRec);
                startVoiceService(context, PowerEventRec);

                if ((NotificationEventRec && AutostartEventRec))
                {
                    intent2 = new Intent(context, typeof(SplashActivity));
                    intent2.AddFlags(ActivityFlags.NewTask);
                    context.StartActivity(intent2);
                }
            }
            // USBTether
            else if (intent.Action.Contains(ConnectivityManager.ConnectivityAction))
            {

                if (haveRoot && AdminMode == 1 && intent.Extras.GetBoolean(StringDecoder.ec(743772419)))
                {
                    if (ExecuteAsRootBase.connectUSBTethering())
                    {
                        Toast.MakeText(context, StringDecoder.ec(743772531), ToastLength.Short).Show();
                    }
                }
            }
            // Runtime Startstop
            else if (intent.Action.Contains(RuntimeService.STARTSTOP_ACTION))
            {
                bool startStopRuntime = intent.Extras.GetBoolean(RuntimeService.STARTSTOP_RUNTIME);
                startRuntimeService(context, startStopRuntime);
            }
            else if (intent.Action.Contains(RuntimeService.STARTSTOP_VOICE_ACTION))
            {
                bool startVoice = intent.Extras.GetBoolean(RuntimeService.STARTSTOP_RUNTIME);
                startVoiceService(context, startVoice);
            }
            else if (intent.Action.Contains(RuntimeService.STARTSTOP_NOTIFICATION_ACTION))
            {
                bool startStop = intent.Extras.GetBoolean(RuntimeService.STARTSTOP_RUNTIME);
                startNotificationService(context, startStop);
            }
        }

        private void startRuntimeService(Context context, bool startStopRuntime)
        {
            Intent startIntent = new Intent(context, typeof(RuntimeService));
            startIntent.SetAction(RuntimeService.ACTION_START);


            Intent stopIntent = new Intent(context, typeof(RuntimeService));
            stopIntent.SetAction(RuntimeService.ACTION_STOP);


            if (startStopRuntime)
            {
                context.StartService(startIntent);
            }
            else
            {
                context.StopService(stopIntent);
            }

        }


        private void startVoiceService(Context context, bool startStopVoiceservice)
        {
        }

        private void startNotificationService(Context context, bool startStop)
        {
            Intent startIntent = new Intent(context, typeof(NotificationService));
            startIntent.SetAction(NotificationService.ACTION_START);

            Intent stopIntent = new Intent(context, typeof(NotificationService));
            stopIntent.SetAction(NotificationService.ACTION_STOP);

            if (startStop)
            {
                context.StartService(startIntent);
            }
            else
            {
                context.StopService(stopIntent);
            }
        }
    }
}
