// Stands in for Android.Webkit of Mono.Android: a WebView without an engine that keeps what was loaded and the scripts evaluated, so a run can read the page.
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
    public class WebView : View
    {
        public WebView(Context context) : this(context, null) { }
        public WebView(Context context, IAttributeSet attrs) : this(context, attrs, 0) { }
        public WebView(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs, defStyleAttr, false) { }

        public WebView(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context)
        {
            lock (Host.WebViews) Host.WebViews.Add(this);
        }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public string BaseUrl { get; private set; }
        public string Data { get; private set; }
        public string MimeType { get; private set; }
        public int InitialScale { get; private set; }
        public WebViewClient WebViewClient { get; private set; }
        public WebChromeClient WebChromeClient { get; private set; }
        public Dictionary<string, Java.Lang.Object> JavascriptInterfaces { get; } = new Dictionary<string, Java.Lang.Object>();
        public List<string> Scripts { get; } = new List<string>();

        public void LoadUrl(string url)
        {
            Url = url;
            Data = null;
        }

        public void LoadData(string data, string mimeType, string encoding) => LoadDataWithBaseURL(null, data, mimeType, encoding, null);

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            Url = null;
            BaseUrl = baseUrl;
            Data = data;
            MimeType = mimeType;
            lock (Scripts) Scripts.Clear();
            if (WebViewClient != null) Host.Post(() => WebViewClient.OnPageFinished(this, baseUrl));
        }

        /// <summary>There is no script engine: the script is kept and the callback gets no value.</summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            lock (Scripts) Scripts.Add(script);
            if (resultCallback != null) Host.Post(() => resultCallback.OnReceiveValue(null));
        }

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => JavascriptInterfaces[interfaceName] = obj;
        public void SetInitialScale(int scaleInPercent) => InitialScale = scaleInPercent;
        public void SetWebViewClient(WebViewClient client) => WebViewClient = client;
        public void SetWebChromeClient(WebChromeClient client) => WebChromeClient = client;
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public class WebViewClient : Java.Lang.Object
    {
        /// <summary>Called on the UI thread once loaded data is in place; the stand-in has nothing to wait for.</summary>
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class WebChromeClient : Java.Lang.Object { }

    public class WebSettings : Java.Lang.Object
    {
        public string DefaultTextEncodingName { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public bool UseWideViewPort { get; set; }
        public bool JavaScriptEnabled { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool SupportZoom { get; private set; }
        public bool SupportMultipleWindows { get; private set; }
        public RenderPriority Priority { get; private set; }
        public PluginState Plugins { get; private set; }

        public void SetSupportZoom(bool support) => SupportZoom = support;
        public void SetSupportMultipleWindows(bool support) => SupportMultipleWindows = support;
        public void SetRenderPriority(RenderPriority priority) => Priority = priority;
        public void SetPluginState(PluginState state) => Plugins = state;

        public enum RenderPriority { Normal, High, Low }

        public enum PluginState { On, OnDemand, Off }
    }
}
