/*
 * Android adapter that shows a list of ValueToText items as images, each item's Text holding a
 * Base64-encoded image.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Views;
using Android.Widget;
using Lorralor.Assemble.View.Controls;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    public class ImageAdapter : BaseAdapter
    {
        Context context;

        List<ValueToText> list = new List<ValueToText>();

        int current;

        /// <summary>
        /// current is truncated to int and stays 0 when null. The caller's list reference is kept,
        /// so Count follows later changes to that list.
        /// </summary>
        public ImageAdapter(Context c, List<ValueToText> list, double? current)
        {
            this.context = c;
            this.list = list;
            if (current.HasValue)
                this.current=(int) current.Value;
        }

        public override int Count {
            get { return this.list.Count; }
        }

        /// <summary>
        /// Items are not exposed as Java objects; only GetView reads the list.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return 0;
        }

        // create a new ImageView for each item referenced by the Adapter
        public override global::Android.Views.View GetView(int position, global::Android.Views.View convertView,  ViewGroup parent)
        {
            // Builds a new ImageView on every call and decodes the item's Text from Base64 into a
            // bitmap; convertView is ignored.
            var imageView = new ImageView(this.context);
            var imageBytes=System.Convert.FromBase64String(this.list[position].Text);
            var bitmap = global::Android.Graphics.BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
            imageView.SetImageBitmap(bitmap);
            return imageView;
        }

    }
}
