using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Webkit;
using Lorralor.Assemble.View.Visualization.Grafics;
using Lorralor.Assemble.ViewModel.Visualization;
using Cache = com.visualisierung.mobil.Cache;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// One item of the visualization page: its drawable template placed at the item's position, with
    /// the value of its connector as text. The item's display control is bound to its port; a
    /// changed value renews the markup and is handed to the page (window.CS.setValue).
    /// </summary>
    public class ImageCanvas
    {
        private static readonly XNamespace svgNs = "http://www.w3.org/2000/svg";

        private WebView _web;
        private Activity _activity;
        private string _template;
        private List<Connector> _connectors = new List<Connector>();

        public Visualizationitem VisualizationItem { get; private set; }
        public object VisualizationItemBase { get; private set; }
        public GraficsContentTypes VisualizationItemType { get; private set; }

        /// <summary>
        /// The item's markup. It starts with "&lt;g&gt;\n", 4 characters, where
        /// VisualizationFragment inserts the item's scripts (at IndexOf("content_block") + 5,
        /// which the item markup does not contain).
        /// </summary>
        public string FullSvgString { get; set; }

        /// <summary>
        /// The connector whose value the item shows and changes.
        /// </summary>
        public Connector ValueConnector
        {
            get { return (VisualizationItemBase as DynamicControl)?.GetValueConnector() ?? _connectors.FirstOrDefault(); }
        }

        public static ImageCanvas Load(WebView web, Activity activity, int drawableId, Visualizationitem item, bool rotate)
        {
            var canvas = new ImageCanvas
            {
                _web = web,
                _activity = activity,
                _template = File.ReadAllText(ResourceLoader.Drawables[drawableId]),
                VisualizationItem = item,
                VisualizationItemType = item.ContentType,
                VisualizationItemBase = GraficsContentFactory.CreateContent(item.ContentType)
            };

            LoadDynamicControlAndCustomObjects(canvas.VisualizationItemBase, item, Cache.GetInstance());

            Port port = Cache.GetInstance().VisualizationSchema.FindPort(item.FBGuid, item.FBAddress);
            if (port != null)
                canvas._connectors = item.AssignedConnectors.Select(port.FindConnector).Where(c => c != null).ToList();

            canvas.Load();
            return canvas;
        }

        /// <summary>
        /// Reads the control's settings from the item and binds a display control to the item's port.
        /// </summary>
        public static void LoadDynamicControlAndCustomObjects(object content, Visualizationitem item, Cache cache)
        {
            if (content is ICustomObjects customObjects && item.CustomObjects.Count > 0)
                customObjects.DeserializeObjects(true, item.CustomObjects.ToList());

            if (content is DynamicControl control)
            {
                control.AssignedConnectors = item.AssignedConnectors.ToList();
                control.Port = cache.VisualizationSchema.FindPort(item.FBGuid, item.FBAddress);
            }
        }

        /// <summary>
        /// Builds the markup anew from the template and the current value.
        /// </summary>
        public void Load()
        {
            XElement svg = XDocument.Parse(_template).Root;
            svg.SetAttributeValue("id", "item_" + VisualizationItem.Key);
            svg.SetAttributeValue("x", VisualizationItem.Left);
            svg.SetAttributeValue("y", VisualizationItem.Top);
            svg.SetAttributeValue("width", VisualizationItem.Width);
            svg.SetAttributeValue("height", VisualizationItem.Height);
            svg.Add(new XElement(svgNs + "text", new XAttribute("id", "value_" + VisualizationItem.Key),
                new XAttribute("x", "50%"), new XAttribute("y", "50%"), new XAttribute("text-anchor", "middle"), ValueText()));

            FullSvgString = "<g>\n" + svg.ToString(SaveOptions.DisableFormatting) + "\n</g>";
        }

        public void Subscribe()
        {
            foreach (Connector connector in _connectors)
                connector.ValueChanged += Connector_ValueChanged;
        }

        public void UnSubscribe()
        {
            foreach (Connector connector in _connectors)
                connector.ValueChanged -= Connector_ValueChanged;
        }

        /// <summary>
        /// Leaves the page of the former web view; changes go to the given one from now on.
        /// </summary>
        public void Detach(WebView web)
        {
            UnSubscribe();
            _web = web;
        }

        private string ValueText()
        {
            Connector connector = ValueConnector;
            if (connector == null)
                return string.Empty;

            return connector.ValueType == 12 ? connector.ValueString : connector.Value?.ToString(CultureInfo.InvariantCulture);
        }

        private void Connector_ValueChanged(object sender, EventArgs e)
        {
            Load();
            string script = string.Format("window.CS.setValue('{0}', '{1}')", VisualizationItem.Key, (ValueText() ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'"));
            _activity.RunOnUiThread(() => _web.EvaluateJavascript(script, null));
        }
    }
}
