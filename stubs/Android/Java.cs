// Stands in for the Java.* and Android.Runtime binding types of Mono.Android and Java.Interop that the app code uses.
using System;
using System.Globalization;
using Android.Runtime;

namespace Java.Lang
{
    /// <summary>Base of every bound Java class; on the host there is no Java peer behind it.</summary>
    public class Object : IDisposable
    {
        public Object() { }
        public Object(IntPtr handle, JniHandleOwnership transfer) => Handle = handle;

        public IntPtr Handle { get; }

        public void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing) { }
    }

    public interface IRunnable
    {
        void Run();
    }

    public sealed class Runnable : Object, IRunnable
    {
        readonly Action handler;

        public Runnable(Action handler) => this.handler = handler;

        public void Run() => handler();
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        Locale(CultureInfo culture) => Culture = culture;

        public CultureInfo Culture { get; }
        public static Locale Default => new Locale(CultureInfo.CurrentCulture);
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) => Path = path;

        public string Path { get; }
        public override string ToString() => Path;
    }
}

namespace Java.Interop
{
    /// <summary>Exposes a method to Java (and to WebView scripts) under the given name.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string name) => Name = name;
        public string Name { get; }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public class RaiseThrowableEventArgs : EventArgs { }
}
