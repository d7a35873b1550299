/*
 * Extends the Android WebView so that each touch event first passes through a GestureDetector
 * before normal WebView handling. Every constructor builds its own detector from the given
 * context, with a listener that holds a reference back to this view.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    public class CustomWebView : WebView
    {
        /// <summary>
        /// Set in every constructor, so OnTouchEvent can use it without a null check.
        /// </summary>
        internal GestureDetector GestureDetector;
        internal bool IsPrivateBrowsing = false;

        public CustomWebView(Context context)  : base(context)
        {
            this.GestureDetector = new GestureDetector(context, new WebViewGestureListener(this));
        }
        public CustomWebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            this.GestureDetector = new GestureDetector(context, new WebViewGestureListener(this));
        }
        public CustomWebView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            this.GestureDetector = new GestureDetector(context, new WebViewGestureListener(this));
        }
        public CustomWebView(Context context, IAttributeSet attrs, int defStyle, bool privateBrowsing) : base(context, attrs, defStyle, privateBrowsing)
        {
            this.GestureDetector = new GestureDetector(context, new WebViewGestureListener(this));
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // The detector gets the first look at each event; the base WebView handling is skipped
            // only when the detector reports the event as handled.
            if (GestureDetector.OnTouchEvent(e))
            {
                return true;
            }
            return base.OnTouchEvent(e);
        }

        private sealed class WebViewGestureListener : GestureDetector.SimpleOnGestureListener
        {
            /// <summary>
            /// Back-reference to the view whose detector wraps this listener.
            /// </summary>
            private CustomWebView customWebView;

            public WebViewGestureListener(CustomWebView c)
            {
                this.customWebView = c;
            }
        }
    }
}
