using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.V4.Content;
using Lorralor.Assemble.Mobile.DataService;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.ViewModel.SpeechRecognition;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.Android;
using Lorralor.Assemble.Visualization.UI.Android.SpeechRecognition;

namespace com.visualisierung.mobil
{
	/// <summary>
	/// Application class of the app: the settings read from the shared preferences, the caches of
	/// systems, schemas and drawn items of the session, and the file cache of schemas.
	/// </summary>
	public class Cache : Application
	{
		private static Cache instance;
		private readonly object monitor = new object();

		public Cache(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
			instance = this;
		}

		public static Cache GetInstance()
		{
			return instance;
		}

		#region Settings

		public int ConnectionType { get; set; }
		public bool DirectConnection { get; set; }
		public string IP { get; set; }
		public int Port { get; set; }
		public double Interval { get; set; } = 1;
		public string WebserviceUrl { get; set; }
		public string WebserviceUser { get; set; }
		public string WebservicePassword { get; set; }
		public bool UseHttps { get; set; }
		public bool KioskMode { get; set; }
		public bool HideSystemUI { get; set; }
		public bool AutoStart { get; set; }
		public bool AutoUSB { get; set; }
		public bool CacheSystems { get; set; }
		public bool Notifications { get; set; }
		public bool RuntimeActive { get; set; }
		public bool VoiceControlActive { get { return VoiceControl.IsActive; } set { VoiceControl.IsActive = value; } }
		public bool IsRooted { get; set; }
		public bool IsExpertMode { get; set; }
		public bool IsGuest { get; set; }

		/// <summary>
		/// Purchase state: the app counts as the free version, which sends no changes.
		/// </summary>
		public bool IsFreeVersion { get; set; } = true;

		public string VisualizationFile { get; set; }
		public global::Android.Net.Uri HelpUrl { get; set; }
		public int AppIcon { get; set; } = Resource.Drawable.Icon;
		public ISharedPreferences PublicPreferences { get; set; }

		#endregion

		#region Session

		public bool IsAppStart { get; set; } = true;
		public bool IsLoading { get; set; }
		public bool FirstLoad { get; set; }
		public bool UpdateItems { get; set; }
		public string CurrentView { get; set; }
		public DateTime LastSchemaChange { get; set; }
		public int[] WebViewCoordinates { get; set; } = new int[2];
		public User UserToken { get; set; }
		public VoiceControlBase VoiceControl { get; set; }

		/// <summary>
		/// The voice commands of the schema shown are the ones voice control takes.
		/// </summary>
		public Schema VisualizationSchema { get { return visualizationSchema; } set { visualizationSchema = value; VoiceControl?.LoadGrammars(value); } }
		private Schema visualizationSchema;
		public NetworkConfiguration NetworkConfiguration { get; set; }
		public ProgressDialog ProgressDialog { get; set; }
		public Dictionary<Guid, Schema> Schemas { get; set; } = new Dictionary<Guid, Schema>();
		public List<RssSystem> Systems { get; set; } = new List<RssSystem>();
		public Dictionary<int, ImageCanvas> DisplayCache { get; set; } = new Dictionary<int, ImageCanvas>();
		public List<ImageCanvas> LoadedItems { get; set; } = new List<ImageCanvas>();

		#endregion

		/// <summary>
		/// Reads the resources and the settings, and puts the page script of the visualization into
		/// its template folder.
		/// </summary>
		public override void OnCreate()
		{
			base.OnCreate();
			ResourceLoader.Load(this);
			PublicPreferences = PreferenceManager.GetDefaultSharedPreferences(this);
			IsRooted = ExecuteAsRootBase.canRunRootCommands();

			string templates = Path.Combine(global::Android.OS.Environment.ExternalStorageDirectory.Path, DataManager.DataDirectory, DataManager.TemplateDirectory);
			Directory.CreateDirectory(templates);
			foreach (string asset in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(typeof(Cache).Assembly.Location), "Assets")))
				File.Copy(asset, Path.Combine(templates, Path.GetFileName(asset)), true);

			// The app's name is the phrase that wakes voice control; a value it sets is sent like a tapped one.
			VoiceControl = new VoiceControlAndroid(this) { StartCommand = Resources.GetString(Resource.String.name) };
			VoiceControl.ValueSet += (sender, e) => Connection.GetInstance().SendChanges();
			ReadSettings(this);
		}

		/// <summary>
		/// Takes the values under the keys SettingsFragment shows them by.
		/// </summary>
		public void ReadSettings(Context context)
		{
			ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(context);

			ConnectionType = Convert.ToInt32(prefs.GetString("lstConnectionType", context.Resources.GetString(Resource.String.default_connectiontype)));
			DirectConnection = ConnectionType != 4;
			string[] ipPort = prefs.GetString("prfIPPort", string.Empty).Split(':');
			IP = ipPort[0];
			Port = ipPort.Length > 1 ? Convert.ToInt32(ipPort[1]) : 50000;
			WebserviceUrl = prefs.GetString("prfDeviceId", null);
			WebserviceUser = prefs.GetString("prfDeviceName", null);
			WebservicePassword = prefs.GetString("prfSerial", null);
			UseHttps = WebserviceUrl != null && WebserviceUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
			CacheSystems = prefs.GetBoolean("chkStartup", false);
			Notifications = prefs.GetBoolean("chkAutoStart", false);
			KioskMode = prefs.GetBoolean("swtKioskMode", false);
			AutoStart = prefs.GetBoolean("swtHideSystemUI", false);
			HideSystemUI = prefs.GetBoolean("swtEnableBluetooth", false);
			RuntimeActive = prefs.GetBoolean("prfSendUartSettings", false);
			VoiceControlActive = prefs.GetBoolean("voice", false);
			IsExpertMode = PublicPreferences.GetBoolean("IsExpertMode", false);
		}

		public void MonitorEnter(string caller)
		{
			Monitor.Enter(monitor);
		}

		public void MonitorExit(string caller)
		{
			Monitor.Exit(monitor);
		}

		/// <summary>
		/// Ends the subscriptions of the drawn items and drops them.
		/// </summary>
		public void FreeMemory()
		{
			foreach (ImageCanvas canvas in LoadedItems)
				canvas.UnSubscribe();

			LoadedItems.Clear();
			DisplayCache.Clear();
			GC.Collect();
		}

		public void ClearSystemsCache()
		{
			Systems.Clear();
			Schemas.Clear();
			if (Directory.Exists(SchemaDirectory))
				Directory.Delete(SchemaDirectory, true);
		}

		public void ReadFilePath()
		{
			VisualizationFile = Path.Combine(global::Android.OS.Environment.ExternalStorageDirectory.Path, Design.DefaultSdCardDirectory, FileCache.VisualizationFileName.TrimStart('\\'));
		}

		#region File cache of schemas

		private string SchemaDirectory
		{
			get { return Path.Combine(global::Android.OS.Environment.ExternalStorageDirectory.Path, Design.DefaultSdCardDirectory, "Schemas"); }
		}

		private string SchemaFile(Guid systemID)
		{
			return Path.Combine(SchemaDirectory, systemID + ".vvs");
		}

		/// <summary>
		/// True when the file of the system is not older than lastChange (the file carries the
		/// schema's creation time).
		/// </summary>
		public bool FileExists(Guid systemID, DateTime lastChange)
		{
			return File.Exists(SchemaFile(systemID)) && File.GetLastWriteTime(SchemaFile(systemID)) >= lastChange;
		}

		public byte[] ReadFile(Guid systemID)
		{
			return File.ReadAllBytes(SchemaFile(systemID));
		}

		public void SaveFile(Schema schema, byte[] data)
		{
			string file = SchemaFile(new Guid(schema.ControlSystemId));
			Directory.CreateDirectory(SchemaDirectory);
			File.WriteAllBytes(file, data);
			File.SetLastWriteTime(file, schema.Created);
		}

		#endregion

		public void GoToSettingsActivity(Activity activity)
		{
			activity.StartActivity(typeof(SettingsActivity));
		}

		public void PartialWakeLockOnOff(PowerManager.WakeLock wakeLock, bool on)
		{
			if (on && !wakeLock.IsHeld)
				wakeLock.Acquire();
			else if (!on && wakeLock.IsHeld)
				wakeLock.Release();
		}

		/// <summary>
		/// Voice control needs the microphone; without the permission the user is told so.
		/// </summary>
		public void CheckAndAskForPermission(Activity activity)
		{
			if (ContextCompat.CheckSelfPermission(activity, global::Android.Manifest.Permission.RecordAudio) != Permission.Granted)
				new AlertDialog.Builder(activity).SetTitle(AssembleRes.VoiceRecordPermissionMissed).SetPositiveButton(AssembleRes.Button_Vital_Ok, (sender, args) => { }).Show();
		}
	}
}
