// Stands in for Android.Widget of Mono.Android: Toast (written to the console and kept in Host.Toasts), adapters, image and layout views.
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Widget
{
    public class Toast : Java.Lang.Object
    {
        readonly string text;

        Toast(string text) => this.text = text;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show()
        {
            lock (Host.Toasts) Host.Toasts.Add(text);
            Console.WriteLine("Toast: " + text);
        }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        public Bitmap Bitmap { get; private set; }

        public void SetImageBitmap(Bitmap bm) => Bitmap = bm;
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
    }
}
