// Stands in for the namespaces Android and Android.Net of Mono.Android (framework constants, Uri), and for the namespaces the code only names in using lines.
namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
        }
    }

    public static class Resource
    {
        public static class Id
        {
            public const int Home = 16908332;
        }

        public static class Layout
        {
            public const int SimpleListItem1 = 17367043;
        }
    }
}

namespace Android.Net
{
    public static class ConnectivityManager
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";
    }

    public class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text) => this.text = text;

        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => text;
    }
}

namespace Android.App.Admin { class DevicePolicyManager { } }
namespace Android.Net.Wifi { class WifiManager { } }
namespace Android.Provider { class Settings { } }
namespace Android.Database { interface ICursor { } }
namespace Android.WebKit { class UsingOnly { } }
