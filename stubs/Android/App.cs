// Stands in for Android.App of Mono.Android: Application, Activity, Service, Fragment, dialogs, notifications and the manifest attributes.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public class Application : Context
    {
        public Application() { }
        public Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public static SynchronizationContext SynchronizationContext => Host.UiContext;

        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        internal bool Stopped;
        readonly Dictionary<int, Fragment> fragments = new Dictionary<int, Fragment>();

        public Application Application => Host.Application;
        public Intent Intent { get; set; }
        public string Title { get; set; }
        public int ContentViewId { get; private set; }
        public Window Window { get; } = new Window();
        public ActionBar ActionBar { get; } = new ActionBar();
        public FragmentManager FragmentManager => new FragmentManager(this, fragments);
        internal IEnumerable<Fragment> Fragments => fragments.Values;
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public string LocalClassName => GetType().FullName;

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnStart() { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnStop() { }
        protected internal virtual void OnDestroy() { }

        public virtual bool DispatchTouchEvent(MotionEvent ev) => false;
        public virtual bool OnMenuItemSelected(int featureId, IMenuItem item) => false;
        public virtual void OnBackPressed() => Finish();

        public void Finish() => Host.Post(() => Host.Finish(this));
        public void FinishAffinity() => Host.Post(Host.FinishAll);
        public bool RequestWindowFeature(WindowFeatures featureId) => true;
        public void SetContentView(int layoutResID) => ContentViewId = layoutResID;
        public void SetTitle(int titleId) => Title = Resources.GetString(titleId);

        public void RunOnUiThread(Action action)
        {
            if (Host.IsUiThread) action();
            else Host.Post(action);
        }
    }

    /// <summary>An activity that shows a list; the host clicks its entries.</summary>
    public class ListActivity : Activity
    {
        public ListActivity() => ListView = new Android.Widget.ListView(this);

        public Android.Widget.IListAdapter ListAdapter { get; set; }
        public Android.Widget.ListView ListView { get; }

        protected internal virtual void OnListItemClick(Android.Widget.ListView l, Android.Views.View v, int position, long id) { }
    }

    public abstract class Service : Context
    {
        public Application Application => Host.Application;

        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }

        public void StartForeground(int id, Notification notification)
        {
            notification.Service = this;
            lock (Host.Notifications) Host.Notifications[id] = notification;
        }

        public void StopForeground(bool removeNotification)
        {
            if (!removeNotification) return;
            lock (Host.Notifications)
                foreach (var entry in new List<KeyValuePair<int, Notification>>(Host.Notifications))
                    if (entry.Value.Service == this) Host.Notifications.Remove(entry.Key);
        }

        public void StopSelf() => Host.StopSelf(this);
    }

    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public class Fragment : Java.Lang.Object
    {
        public Activity Activity { get; internal set; }
        public Android.Content.Res.Resources Resources => Activity.Resources;
        public bool RetainInstance { get; set; }
        public Android.Views.View View { get; internal set; }

        public void SetHasOptionsMenu(bool hasMenu) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnViewCreated(Android.Views.View view, Bundle savedInstanceState) { }
        public virtual void OnStart() { }
        public virtual void OnStop() { }
        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly Activity activity;
        readonly Dictionary<int, Fragment> fragments;

        internal FragmentManager(Activity activity, Dictionary<int, Fragment> fragments)
        {
            this.activity = activity;
            this.fragments = fragments;
        }

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(activity, fragments);
        public Fragment FindFragmentById(int id) => fragments.TryGetValue(id, out Fragment fragment) ? fragment : null;
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly Activity activity;
        readonly Dictionary<int, Fragment> fragments;
        readonly List<KeyValuePair<int, Fragment>> replaces = new List<KeyValuePair<int, Fragment>>();

        internal FragmentTransaction(Activity activity, Dictionary<int, Fragment> fragments)
        {
            this.activity = activity;
            this.fragments = fragments;
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            replaces.Add(new KeyValuePair<int, Fragment>(containerViewId, fragment));
            return this;
        }

        /// <summary>Attaches the fragments on the UI thread; nothing goes on a back stack, so the id is -1.</summary>
        public int Commit()
        {
            Host.Post(() =>
            {
                foreach (var replace in replaces)
                {
                    if (fragments.TryGetValue(replace.Key, out Fragment old)) old.OnStop();
                    Fragment fragment = replace.Value;
                    fragments[replace.Key] = fragment;
                    fragment.Activity = activity;
                    fragment.OnCreate(null);
                    fragment.View = fragment.OnCreateView(activity.LayoutInflater, new Android.Widget.FrameLayout(activity), null);
                    if (fragment.View != null) fragment.OnViewCreated(fragment.View, null);
                    fragment.OnStart();
                }
            });
            return -1;
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        public bool DisplayHomeAsUp { get; private set; }
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => DisplayHomeAsUp = showHomeAsUp;
    }

    public class Dialog : Java.Lang.Object
    {
        public ActionBar ActionBar { get; } = new ActionBar();
        public bool Showing { get; internal set; }

        /// <summary>The stand-in dialog has no view tree.</summary>
        public Android.Views.View FindViewById(int id) => null;
        public virtual void OnBackPressed() => Showing = false;
    }

    public class DialogClickEventArgs : EventArgs
    {
        public int Which { get; set; }
    }

    public class AlertDialog : Dialog
    {
        public string Title { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context) { }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => this;

            public AlertDialog Show()
            {
                dialog.Showing = true;
                Console.WriteLine("Dialog: " + dialog.Title);
                return dialog;
            }
        }
    }

    public class ProgressDialog : AlertDialog
    {
        public void Dismiss() => Showing = false;
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId, Title, Text;
        public int SmallIcon;
        public bool Ongoing;
        internal Service Service;
    }

    public enum NotificationImportance { Default = 3 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (Host.Channels)
            {
                Host.Channels.RemoveAll(c => c.Id == channel.Id);
                Host.Channels.Add(channel);
            }
        }

        public void Cancel(int id)
        {
            lock (Host.Notifications) Host.Notifications.Remove(id);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
    }
}
