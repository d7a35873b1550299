// Stands in for Android.OS of Mono.Android: Bundle, Build, Environment, Handler, PowerManager wake locks, Process.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal void Put(string key, object value) => values[key] = value;

        public bool ContainsKey(string key) => values.ContainsKey(key);
        public bool GetBoolean(string key) => values.TryGetValue(key, out object v) && v is bool b && b;
        public IList<string> GetStringArrayList(string key) => values.TryGetValue(key, out object v) ? v as IList<string> : null;
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.O;
        }
    }

    public enum BuildVersionCodes { O = 26 }

    public static class Environment
    {
        public const string MediaMounted = "mounted";

        /// <summary>The external storage is the folder sdcard in the host's run folder.</summary>
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                string path = Path.Combine(Host.Folder, "sdcard");
                Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }

        public static string ExternalStorageState => MediaMounted;
    }

    /// <summary>Posts work to the host's UI thread.</summary>
    public class Handler : Java.Lang.Object
    {
        public bool PostDelayed(Java.Lang.IRunnable r, long delayMillis)
        {
            Host.PostDelayed(r.Run, delayMillis);
            return true;
        }
    }

    public interface IBinder { }

    public class PowerManager : Java.Lang.Object
    {
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(levelAndFlags, tag);

        public class WakeLock : Java.Lang.Object
        {
            internal WakeLock(WakeLockFlags flags, string tag)
            {
                Flags = flags;
                Tag = tag;
            }

            public WakeLockFlags Flags { get; }
            public string Tag { get; }
            public bool IsHeld { get; private set; }

            public void Acquire() => IsHeld = true;
            public void Release() => IsHeld = false;
        }
    }

    [Flags]
    public enum WakeLockFlags { Partial = 1, ScreenDim = 6, AcquireCausesWakeup = 0x10000000, OnAfterRelease = 0x20000000 }

    public static class Process
    {
        public static int MyPid() => System.Diagnostics.Process.GetCurrentProcess().Id;
        public static void KillProcess(int pid) => System.Diagnostics.Process.GetProcessById(pid).Kill();
    }
}
