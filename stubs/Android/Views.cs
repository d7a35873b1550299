// Stands in for Android.Views of Mono.Android: View, ViewGroup, Window, LayoutInflater, GestureDetector, menus; there is no screen, so nothing is drawn.
using System;
using Android.Content;
using Android.Util;

namespace Android.Views
{
    public interface IViewParent
    {
        IViewParent Parent { get; }
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) => Context = context;

        public Context Context { get; }
        public IViewParent Parent { get; internal set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public int[] Padding { get; } = new int[4];

        public event EventHandler Click;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            Padding[0] = left; Padding[1] = top; Padding[2] = right; Padding[3] = bottom;
        }

        /// <summary>Views sit at the screen's origin on the host.</summary>
        public void GetLocationOnScreen(int[] location)
        {
            location[0] = 0;
            location[1] = 0;
        }

        public virtual bool OnTouchEvent(MotionEvent e) => false;
    }

    public class ViewGroup : View, IViewParent
    {
        public ViewGroup(Context context) : base(context) { }

        IViewParent IViewParent.Parent => Parent;

        public void RemoveView(View view)
        {
            if (view.Parent == this) view.Parent = null;
        }
    }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }
        public View DecorView { get; } = new View(null);

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
    }

    public enum WindowFeatures { NoTitle = 1 }

    [Flags]
    public enum WindowManagerFlags { Fullscreen = 0x400 }

    [Flags]
    public enum SystemUiFlags { LowProfile = 1 }

    [Flags]
    public enum StatusBarVisibility { Visible = 0, Hidden = 1 }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;

        public LayoutInflater(Context context) => this.context = context;

        /// <summary>Creates the layout's root view from Resources.Layouts; the parent is only a size hint here.</summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            Type type;
            lock (Android.Content.Res.Resources.Layouts)
                if (!Android.Content.Res.Resources.Layouts.TryGetValue(resource, out type))
                    throw new Android.Content.Res.Resources.NotFoundException("Layout resource ID #0x" + resource.ToString("x"));
            var view = (View)Activator.CreateInstance(type, context, (IAttributeSet)null);
            if (root != null && attachToRoot) view.Parent = root;
            return view;
        }
    }

    public class MenuInflater : Java.Lang.Object { }

    public interface IMenu { }

    public interface IMenuItem
    {
        int ItemId { get; }
    }

    /// <summary>A touch that a run makes (the host has no touch screen).</summary>
    public class MotionEvent : Java.Lang.Object
    {
        public MotionEventActions Action { get; private set; }
        public long EventTime { get; private set; }
        public float X { get; private set; }
        public float Y { get; private set; }

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, MetaKeyStates metaState) =>
            new MotionEvent { Action = action, EventTime = eventTime, X = x, Y = y };
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2 }

    public enum MetaKeyStates { None = 0 }

    /// <summary>Tells its listener of a down, then of a tap (up near the down) or a fling (up farther away).</summary>
    public class GestureDetector : Java.Lang.Object
    {
        readonly IOnGestureListener listener;
        MotionEvent down;

        public GestureDetector(Context context, IOnGestureListener listener) => this.listener = listener;

        public bool OnTouchEvent(MotionEvent e)
        {
            if (e.Action == MotionEventActions.Down) { down = e; return listener.OnDown(e); }
            if (e.Action != MotionEventActions.Up || down == null) return false;
            MotionEvent first = down;
            down = null;
            float dx = e.X - first.X, dy = e.Y - first.Y, seconds = Math.Max(1, e.EventTime - first.EventTime) / 1000f;
            return Math.Abs(dx) < 8 && Math.Abs(dy) < 8 ? listener.OnSingleTapUp(e) : listener.OnFling(first, e, dx / seconds, dy / seconds);
        }

        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
        {
            public virtual bool OnDown(MotionEvent e) => false;
            public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;
            public virtual void OnLongPress(MotionEvent e) { }
            public virtual bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;
            public virtual void OnShowPress(MotionEvent e) { }
            public virtual bool OnSingleTapUp(MotionEvent e) => false;
        }
    }
}

namespace Android.Util
{
    public interface IAttributeSet { }
}
