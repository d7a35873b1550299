using Android.Webkit;
using Cache = com.visualisierung.mobil.Cache;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// Closes the loading screen of the fragment once the page has loaded; the values the drawing
    /// held back (DrawBlock) come again.
    /// </summary>
    public class LoadingWebViewClient : WebViewClient
    {
        private readonly WebView _web;
        private readonly VisualizationFragment _fragment;

        public LoadingWebViewClient(WebView web, VisualizationFragment fragment)
        {
            _web = web;
            _fragment = fragment;
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            _fragment.CloseLoadingScreen();
            Cache.GetInstance().IsLoading = false;
            if (!Cache.GetInstance().DirectConnection)
                Connection.GetInstance().QueryData();
        }
    }

    /// <summary>
    /// Lets the page open windows and dialogs (window.prompt of the value entry) with the web
    /// view's defaults.
    /// </summary>
    public class LoadingWebChromeClient : WebChromeClient
    {
    }
}
