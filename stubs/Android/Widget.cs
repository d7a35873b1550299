// Stands in for Android.Widget of Mono.Android: Toast (written to the console and kept in Host.Toasts), adapters, list, image and layout views.
using System;
using System.Collections.Generic;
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

    public interface IListAdapter
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
    }

    /// <summary>Shows each item by its ToString(); the host has no row views.</summary>
    public class ArrayAdapter<T> : BaseAdapter
    {
        readonly IList<T> objects;

        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) => this.objects = objects;

        public override int Count => objects.Count;
        public override Java.Lang.Object GetItem(int position) => new Item(objects[position]);
        public override long GetItemId(int position) => position;
        public override View GetView(int position, View convertView, ViewGroup parent) => null;

        /// <summary>The Java object that the binding makes of an item (a java.lang.String for a string).</summary>
        class Item : Java.Lang.Object
        {
            readonly T value;

            public Item(T value) => this.value = value;

            public override string ToString() => value.ToString();
        }
    }

    public class ListView : ViewGroup
    {
        public ListView(Context context) : base(context) { }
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
