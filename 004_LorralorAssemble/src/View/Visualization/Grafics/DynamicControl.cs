using System;
using System.Collections.Generic;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.View.Visualization.Grafics
{
    /// <summary>
    /// Base of the controls that follow a port: setting Port (or Functionblock) registers the
    /// control, which then takes the connectors whose ConId is in AssignedConnectors.
    /// </summary>
    public class DynamicControl : VisualizationControl, IDisposable
    {
        public static readonly string TextKeyTxt = "Text_Txt";
        protected static readonly SVGSolidColorBrush _blackBrush = new SVGSolidColorBrush(0, 0, 0);
        protected static readonly SVGSolidColorBrush _grayBrush = new SVGSolidColorBrush(128, 128, 128);
        protected static readonly SVGSolidColorBrush _isNotActiveBrush = new SVGSolidColorBrush(211, 211, 211);

        private Port _port;
        private Functionblock _functionblock;

        public DynamicControl(string textKeyName)
            : base(textKeyName)
        {
            AssignedConnectors = new List<byte>();
        }

        public DynamicControl(int dynamicControlName)
            : this(((GraficsContentTypes)dynamicControlName).ToString())
        {
        }

        public List<byte> AssignedConnectors { get; set; }
        public bool CheckConfigType { get; set; }
        public bool IsManualControlEnabled { get; set; }
        public string DisplayName { get; set; }

        public Port Port
        {
            get { return _port; }
            set
            {
                _port = value;
                if (value != null)
                    RegisterPort(value);
            }
        }

        public Functionblock Functionblock
        {
            get { return _functionblock; }
            set
            {
                _functionblock = value;
                if (value != null)
                    RegisterFunctionblock(value);
            }
        }

        /// <summary>
        /// Value of the connector the control shows.
        /// </summary>
        public double? Value
        {
            get { return GetValueConnector()?.Value; }
        }

        /// <summary>
        /// Texts are not translated here: the key is the text.
        /// </summary>
        public static string GetResourceString(string textKeyName)
        {
            return textKeyName;
        }

        public virtual Connector GetValueConnector()
        {
            return null;
        }

        protected virtual void RegisterPort(Port port)
        {
        }

        protected virtual void RegisterFunctionblock(Functionblock fb)
        {
        }

        public virtual void Dispose()
        {
            _port = null;
            _functionblock = null;
        }
    }
}
