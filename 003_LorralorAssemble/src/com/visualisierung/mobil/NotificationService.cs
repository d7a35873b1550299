using Android.App;
using Android.Content;
using Android.OS;

namespace com.visualisierung.mobil
{
	/// <summary>
	/// Service that EventReceiver starts and stops by the notification switch (STARTSTOP_NOTIFICATION_ACTION).
	/// </summary>
	[Service]
	public class NotificationService : Service
	{
		public const string ACTION_START = "com.torvonix.notification.action.START_SERVICE";
		public const string ACTION_STOP = "com.torvonix.notification.action.STOP_SERVICE";

		public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
		{
			if (intent != null && intent.Action == ACTION_STOP)
				StopSelf();

			return StartCommandResult.Sticky;
		}

		public override IBinder OnBind(Intent intent)
		{
			return null;
		}
	}
}
