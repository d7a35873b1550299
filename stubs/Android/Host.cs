// Stands in for the Android OS: the app process, its UI thread, the lifecycles of activities, services and receivers, and the delivery of intents.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.Content;
using Android.Preferences;
using Android.Runtime;
using Android.Views;
using Android.Webkit;

namespace Android.App
{
    public static class Host
    {
        /// <summary>Run folder: shared preferences and external storage live below it.</summary>
        public static string Folder = Path.Combine(Directory.GetCurrentDirectory(), "android-data");
        public static string PackageName = "com.torvonix.runtime";
        public static Assembly AppAssembly;
        public static Application Application;
        public static readonly List<Activity> Activities = new List<Activity>();
        public static readonly Dictionary<Type, Service> Services = new Dictionary<Type, Service>();
        public static readonly Dictionary<int, Notification> Notifications = new Dictionary<int, Notification>();
        public static readonly List<NotificationChannel> Channels = new List<NotificationChannel>();
        public static readonly List<string> Toasts = new List<string>();
        /// <summary>What text-to-speech has spoken.</summary>
        public static readonly List<string> Spoken = new List<string>();
        public static readonly List<WebView> WebViews = new List<WebView>();
        public static readonly SynchronizationContext UiContext = new UiSynchronizationContext();

        static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();
        static BlockingCollection<Action> queue;
        static Thread uiThread;
        static int startId;

        public static bool IsUiThread => Thread.CurrentThread == uiThread;

        /// <summary>Boots the app: UI thread, Application class, then the MainLauncher activity unless the process starts for another reason (launch false, e.g. a boot broadcast).</summary>
        public static void Start(Assembly app, bool launch = true)
        {
            AppAssembly = app;
            queue = new BlockingCollection<Action>();
            uiThread = new Thread(Loop) { Name = "main", IsBackground = true };
            uiThread.Start();
            Invoke(() =>
            {
                Type appType = AppTypes(typeof(Application)).FirstOrDefault();
                Application = appType == null ? new Application() : (Application)Create(appType);
                Application.OnCreate();
                if (!launch) return;
                Type main = AppTypes(typeof(Activity)).FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                if (main != null)
                    StartActivity(new Intent(Application, main));
                else
                    Console.WriteLine("host: no MainLauncher activity in " + app.GetName().Name);
            });
        }

        /// <summary>Finishes all activities, destroys all services and ends the UI thread; views, toasts and speech of the process are gone.</summary>
        public static void Stop()
        {
            if (uiThread == null) return;
            Invoke(() =>
            {
                FinishAll();
                foreach (Type t in Services.Keys.ToList()) Destroy(t);
                receivers.Clear();
            });
            queue.CompleteAdding();
            uiThread.Join();
            uiThread = null;
            SharedPreferences.Forget();
            lock (WebViews) WebViews.Clear();
            lock (Toasts) Toasts.Clear();
            lock (Spoken) Spoken.Clear();
        }

        /// <summary>Queues work for the UI thread; once the host has stopped, work is dropped as in a dead process.</summary>
        public static void Post(Action action)
        {
            try { queue.Add(action); }
            catch (InvalidOperationException) { }
        }

        public static void PostDelayed(Action action, long delayMillis)
        {
            Timer timer = null;
            timer = new Timer(_ => { timer.Dispose(); Post(action); }, null, delayMillis, Timeout.Infinite);
        }

        /// <summary>Runs the action on the UI thread and waits for it; its exception is rethrown here.</summary>
        public static void Invoke(Action action)
        {
            if (IsUiThread) { action(); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(UiContext);
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { Console.Error.WriteLine("FATAL EXCEPTION: main\n" + e); }
            }
        }

        #region Activities

        public static void StartActivity(Intent intent)
        {
            Type type = Resolve(intent, typeof(Activity));
            Post(() =>
            {
                Activity previous = Activities.LastOrDefault();
                previous?.OnPause();
                var activity = (Activity)Create(type);
                activity.Intent = intent;
                Activities.Add(activity);
                activity.OnCreate(null);
                activity.OnStart();
                activity.OnResume();
                Show(activity);
                if (previous == null) return;
                previous.OnStop();
                previous.Stopped = true;
                if (previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                    Finish(previous);
            });
        }

        /// <summary>Finishes the whole task, bottom first, so no activity comes back to the front meanwhile.</summary>
        internal static void FinishAll()
        {
            while (Activities.Count > 0) Finish(Activities[0]);
        }

        internal static void Finish(Activity activity)
        {
            int index = Activities.IndexOf(activity);
            if (index < 0) return;
            Activities.RemoveAt(index);
            if (!activity.Stopped)
            {
                activity.OnPause();
                activity.OnStop();
            }
            activity.OnDestroy();
            if (index == Activities.Count && index > 0)
            {
                Activity top = Activities[index - 1];
                if (top.Stopped) { top.Stopped = false; top.OnStart(); }
                top.OnResume();
                Show(top);
            }
        }

        /// <summary>Prints the activity that came to the front, and the entries of its list.</summary>
        static void Show(Activity activity)
        {
            Console.WriteLine("Screen: " + activity.GetType().Name);
            if (activity is ListActivity list && list.ListAdapter != null)
                for (int i = 0; i < list.ListAdapter.Count; i++) Console.WriteLine("  " + i + ": " + list.ListAdapter.GetItem(i));
        }

        #endregion

        #region Services

        public static void StartService(Intent intent)
        {
            Type type = Resolve(intent, typeof(Service));
            Post(() =>
            {
                if (!Services.TryGetValue(type, out Service service))
                {
                    service = (Service)Create(type);
                    Services[type] = service;
                    service.OnCreate();
                }
                service.OnStartCommand(intent, 0, ++startId);
            });
        }

        public static void StopService(Intent intent)
        {
            Type type = Resolve(intent, typeof(Service));
            Post(() => Destroy(type));
        }

        internal static void StopSelf(Service service) => Post(() => { if (Services.TryGetValue(service.GetType(), out Service s) && s == service) Destroy(s.GetType()); });

        static void Destroy(Type type)
        {
            if (Services.TryGetValue(type, out Service service))
            {
                Services.Remove(type);
                service.OnDestroy();
                service.StopForeground(true);
            }
        }

        #endregion

        #region Broadcasts

        public static void RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            receiver.RegisteredContext = context;
            lock (receivers) receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
        }

        /// <summary>Delivers to the receivers registered at run time and to those declared by [BroadcastReceiver]/[IntentFilter].</summary>
        public static void SendBroadcast(Intent intent)
        {
            Post(() =>
            {
                List<BroadcastReceiver> targets;
                lock (receivers) targets = receivers.Where(r => intent.ComponentType == null && r.Value.HasAction(intent.Action)).Select(r => r.Key).ToList();
                var declared = intent.ComponentType != null ? new[] { intent.ComponentType }
                    : AppTypes(typeof(BroadcastReceiver)).Where(t => t.GetCustomAttribute<BroadcastReceiverAttribute>()?.Enabled == true
                        && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)));
                targets.AddRange(declared.Select(t => (BroadcastReceiver)Create(t)));
                foreach (BroadcastReceiver receiver in targets)
                    receiver.OnReceive(receiver.RegisteredContext ?? Application, intent);
            });
        }

        #endregion

        #region Commands of a run

        /// <summary>
        /// One command line of a run: "activity CLASS", "service CLASS|ACTION [ACTION]", "stopservice CLASS|ACTION",
        /// "broadcast ACTION", each with optional extras key=value (true/false and integers typed); "page"; "say PHRASE"; "quit".
        /// The user on the front screen: "tap X Y", "back", "pick KEY VALUE" (a preference of the open settings, true/false or the
        /// rest of the line), "js FUNCTION ARG..." (the page calls the interface "Android" of its WebView), "item N" (an entry of the list).
        /// Returns false on quit.
        /// </summary>
        public static bool Execute(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            var intent = new Intent();
            var rest = words.Skip(1).Where(w => !w.Contains('=')).ToList();
            foreach (string extra in words.Skip(1).Where(w => w.Contains('=')))
            {
                string key = extra.Substring(0, extra.IndexOf('=')), value = extra.Substring(key.Length + 1);
                if (bool.TryParse(value, out bool b)) intent.PutExtra(key, b);
                else if (int.TryParse(value, out int i)) intent.PutExtra(key, i);
                else intent.PutExtra(key, value);
            }
            if (rest.Count > 0)
            {
                intent.ComponentType = FindClass(rest[0]);
                intent.SetAction(intent.ComponentType == null ? rest[0] : rest.Skip(1).FirstOrDefault());
            }
            switch (words[0])
            {
                case "quit": return false;
                case "activity": StartActivity(intent); break;
                case "service": StartService(intent); break;
                case "stopservice": StopService(intent); break;
                case "broadcast": SendBroadcast(intent); break;
                case "say": Say(line.Trim().Substring(3).Trim()); break;
                case "page":
                    Invoke(() =>
                    {
                        foreach (WebView view in WebViews)
                        {
                            Console.WriteLine("page " + (view.Url ?? view.BaseUrl) + "\n" + view.Data);
                            foreach (string script in view.Scripts) Console.WriteLine("script " + script);
                        }
                    });
                    break;
                case "tap":
                    float x = float.Parse(words[1], CultureInfo.InvariantCulture), y = float.Parse(words[2], CultureInfo.InvariantCulture);
                    OnFront(front =>
                    {
                        front.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, x, y, MetaKeyStates.None));
                        front.DispatchTouchEvent(MotionEvent.Obtain(0, 80, MotionEventActions.Up, x, y, MetaKeyStates.None));
                    });
                    break;
                case "back": OnFront(front => front.OnBackPressed()); break;
                case "pick":
                    string picked = line.Trim().Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries)[2].Trim();
                    OnFront(front => front.Fragments.OfType<PreferenceFragment>().Select(f => f.FindPreference(words[1])).First(p => p != null)
                        .Pick(bool.TryParse(picked, out bool on) ? (object)on : picked));
                    break;
                case "js":
                    Java.Lang.Object android = null;
                    OnFront(front => android = WebViews.Last(v => v.Context == front && v.JavascriptInterfaces.ContainsKey("Android")).JavascriptInterfaces["Android"]);
                    android.GetType().GetMethods().First(m => m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == words[1]).Invoke(android, words.Skip(2).ToArray<object>());
                    break;
                case "item":
                    int position = int.Parse(words[1]);
                    OnFront(front => ((ListActivity)front).OnListItemClick(((ListActivity)front).ListView, null, position, position));
                    break;
                default: Console.WriteLine("host: unknown command " + words[0]); break;
            }
            return true;
        }

        /// <summary>Runs the user's action on the front activity once the UI thread has run what was posted before it (the screen is drawn).</summary>
        static void OnFront(Action<Activity> action)
        {
            do Invoke(() => { }); while (queue.Count > 0);
            Invoke(() => action(Activities.Last()));
        }

        /// <summary>Speaks a phrase to the speech recognition service.</summary>
        public static void Say(string phrase) => Android.Speech.SpeechRecognizer.Say(phrase);

        #endregion

        #region App classes

        public static IEnumerable<Type> AppTypes(Type baseType)
        {
            Type[] types;
            try { types = AppAssembly?.GetTypes() ?? new Type[0]; }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => !t.IsAbstract && baseType.IsAssignableFrom(t));
        }

        static Type FindClass(string name) => AppTypes(typeof(Java.Lang.Object)).FirstOrDefault(t => t.Name == name || t.FullName == name);

        static Type Resolve(Intent intent, Type kind)
        {
            Type type = intent.ComponentType ?? AppTypes(kind).FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)));
            if (type == null || !kind.IsAssignableFrom(type))
                throw new ActivityNotFoundException("No " + kind.Name + " found to handle " + (intent.ComponentType?.FullName ?? intent.Action));
            return type;
        }

        static object Create(Type type)
        {
            ConstructorInfo plain = type.GetConstructor(Type.EmptyTypes);
            if (plain != null) return plain.Invoke(null);
            return Activator.CreateInstance(type, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
        }

        #endregion

        class UiSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Host.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
