using System.Globalization;
using System.Linq;
using Android.Webkit;
using Java.Interop;
using Lorralor.Assemble.ViewModel.Visualization;
using Cache = com.visualisierung.mobil.Cache;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// The page's calls into the app (interface "Android" of the visualization page, see
    /// Assets/cs.js): a value entered or a button pressed on an item becomes the new value of the
    /// item's connector and is sent; a link opens another page or the settings.
    /// </summary>
    public class JS2CS : Java.Lang.Object
    {
        private readonly WebView _web;
        private readonly VisualizationFragment _fragment;

        public JS2CS(WebView web, VisualizationFragment fragment)
        {
            _web = web;
            _fragment = fragment;
        }

        /// <summary>
        /// A value typed in for the item (decimal point); text connectors (value type 12) take it as text.
        /// </summary>
        [Export("setValue")]
        public void SetValue(string key, string value)
        {
            Connector connector = FindConnector(key);
            if (connector == null)
                return;

            double number;
            if (connector.ValueType == 12)
                connector.NewValueString = value;
            else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                connector.NewValue = number;
            else
                return;

            Connection.GetInstance().SendChanges();
        }

        /// <summary>
        /// A button or switch of the item: switches the value between 0 and 1 and sends it even if
        /// it did not change.
        /// </summary>
        [Export("pressButton")]
        public void PressButton(string key)
        {
            Connector connector = FindConnector(key);
            if (connector == null)
                return;

            connector.NewValue = connector.Value > 0 ? 0 : 1;
            connector.ForceSend = true;
            connector.ButtonClicked = true;

            Connection.GetInstance().SendChanges();
        }

        [Export("showBlock")]
        public void ShowBlock(string blockId)
        {
            Visualizationblock block = Cache.GetInstance().VisualizationSchema.Functionblock.Visualizations.FirstOrDefault(b => b.ID == blockId);
            if (block != null)
                _fragment.DrawBlock(block);
        }

        [Export("openSystemMenu")]
        public void OpenSystemMenu()
        {
            Cache.GetInstance().GoToSettingsActivity(_fragment.Activity);
        }

        private Connector FindConnector(string key)
        {
            ImageCanvas canvas;
            return Cache.GetInstance().DisplayCache.TryGetValue(int.Parse(key), out canvas) ? canvas.ValueConnector : null;
        }
    }
}
