// Stands in for Android.Content of Mono.Android: Context, Intent, IntentFilter, BroadcastReceiver, shared preferences, resources, permissions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";
        public const string NotificationService = "notification";
        public const string PowerService = "power";

        static readonly Dictionary<string, Java.Lang.Object> systemServices = new Dictionary<string, Java.Lang.Object>
        {
            { AudioService, new Android.Media.AudioManager() },
            { NotificationService, new NotificationManager() },
            { PowerService, new PowerManager() },
        };

        public Context() { }
        public Context(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public string PackageName => Host.PackageName;
        public Res.Resources Resources => Res.Resources.System;

        public Java.Lang.Object GetSystemService(string name) => systemServices.TryGetValue(name, out Java.Lang.Object service) ? service : null;

        public void StartActivity(Intent intent) => Host.StartActivity(intent);
        public void StartActivity(Type type) => Host.StartActivity(new Intent(this, type));
        public void StartService(Intent service) => Host.StartService(service);
        public void StopService(Intent service) => Host.StopService(service);
        public void SendBroadcast(Intent intent) => Host.SendBroadcast(intent);

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Host.RegisterReceiver(this, receiver, filter);
            return null;
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";

        Bundle extras;

        public Intent() { }
        public Intent(string action) => Action = action;
        public Intent(Context packageContext, Type type) => ComponentType = type;

        public string Action { get; set; }
        public Type ComponentType { get; set; }
        public ActivityFlags Flags { get; private set; }
        public Android.Net.Uri Data { get; private set; }

        /// <summary>Null while no extra was put, as on Android.</summary>
        public Bundle Extras => extras;

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, Java.Lang.Object value) => Put(name, value);

        Intent Put(string name, object value)
        {
            (extras ?? (extras = new Bundle())).Put(name, value);
            return this;
        }
    }

    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();

        public IntentFilter(string action) => actions.Add(action);

        public bool HasAction(string action) => actions.Contains(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        internal Context RegisteredContext;

        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; } = true;
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    public interface ISharedPreferences
    {
        bool GetBoolean(string key, bool defValue);
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutString(string key, string value);
        bool Commit();
    }

    /// <summary>Values in memory, kept in the run folder as shared_prefs/NAME.xml in Android's format so they outlive a restart.</summary>
    internal class SharedPreferences : ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> all = new Dictionary<string, SharedPreferences>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly string file;

        SharedPreferences(string name)
        {
            file = Path.Combine(Host.Folder, "shared_prefs", name + ".xml");
            if (!File.Exists(file)) return;
            foreach (XElement e in XDocument.Load(file).Root.Elements())
                values[(string)e.Attribute("name")] = e.Name.LocalName == "boolean" ? (bool)e.Attribute("value") : (object)e.Value;
        }

        public static SharedPreferences Get(string name)
        {
            lock (all)
            {
                if (!all.TryGetValue(name, out SharedPreferences prefs)) all[name] = prefs = new SharedPreferences(name);
                return prefs;
            }
        }

        /// <summary>A new process reads the files again.</summary>
        internal static void Forget() { lock (all) all.Clear(); }

        public bool GetBoolean(string key, bool defValue) { lock (values) return values.TryGetValue(key, out object v) ? (bool)v : defValue; }
        public string GetString(string key, string defValue) { lock (values) return values.TryGetValue(key, out object v) ? (string)v : defValue; }
        public ISharedPreferencesEditor Edit() => new Editor(this);

        class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();

            public Editor(SharedPreferences prefs) => this.prefs = prefs;

            public ISharedPreferencesEditor PutBoolean(string key, bool value) { changes[key] = value; return this; }
            public ISharedPreferencesEditor PutString(string key, string value) { changes[key] = value; return this; }

            public bool Commit()
            {
                lock (prefs.values)
                {
                    foreach (var change in changes) prefs.values[change.Key] = change.Value;
                    Directory.CreateDirectory(Path.GetDirectoryName(prefs.file));
                    new XElement("map", prefs.values.Select(v => v.Value is bool b
                        ? new XElement("boolean", new XAttribute("name", v.Key), new XAttribute("value", b))
                        : new XElement("string", new XAttribute("name", v.Key), v.Value))).Save(prefs.file);
                }
                return true;
            }
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>
    /// The app's resource values. The tree holds no res/ folder, so whoever supplies them fills Strings (id → text)
    /// and Layouts (id → root view class, created like the inflater does with (Context, IAttributeSet)).
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources System = new Resources();
        public static readonly Dictionary<int, string> Strings = new Dictionary<int, string>();
        public static readonly Dictionary<int, Type> Layouts = new Dictionary<int, Type>();

        public string GetString(int id)
        {
            lock (Strings)
                if (Strings.TryGetValue(id, out string text)) return text;
            throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    public enum ScreenOrientation { Landscape = 0 }
}
