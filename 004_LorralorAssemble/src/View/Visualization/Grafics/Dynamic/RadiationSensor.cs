/*
 * Displays one connector value as text with two decimals, or the not-available resource text when
 * there is no value. The constructor takes the display name and the initial text from resources.
 * Registering a port finds the connector for the first assigned id, subscribes to it and formats
 * its current value, and each later change formats the value again. Dispose removes the
 * subscription.
 */
using System;
using System.Linq;
using System.ComponentModel;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

#pragma warning disable 1591
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    using Lorralor.Assemble.ViewModel.ConnectionControls;

    public class RadiationSensor : DynamicControl, IDisposable
    {
        private Connector _valueConnector;
        /// <summary>
        /// Holds the text shown. It starts as the not-available text set in the constructor.
        /// </summary>
        private string _value1 = null;


        public RadiationSensor()
            : base("Radiation Sensor")
        {
            DisplayName = GetResourceString(TextKeyName);
            _value1 = GetResourceString(VisualizationControl.TextKeyNA);
        }

        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);
            RefreshValueConnector(port);
        }

        /// <summary>
        /// Looks up a connector only once an id is assigned. The field is overwritten for each
        /// port, including with null when that port has no match.
        /// </summary>
        private void RefreshValueConnector(Port c)
        {
            // Value
            if (AssignedConnectors.Count < 1)
            {
                return;
            }
            // SingleOrDefault throws on a duplicate ConId, and a missing match gives null, which
            // skips this port.
            _valueConnector = c.Connectors.SingleOrDefault(EvaluatePort);
            if (_valueConnector == null)
            {
                return;
            }
            _valueConnector.ValueChanged += ValueConnectionObjectsChanged;
            ValueConnectionObjectsChanged(_valueConnector.Value);
            OnPropertyChanged("IsVisible");
        }
        /// <summary>
        /// Eventhandler for changes in connected ConnectionObject.
        /// </summary>
        /// <param name="sender">The changed ConnectionObject.</param>
        /// <param name="e">The event.</param>
        private void ValueConnectionObjectsChanged(object sender, EventArgs e)
        {
            // Reads the field instead of sender, which works because Dispose unsubscribes before
            // clearing it.
            ValueConnectionObjectsChanged(_valueConnector.Value);
            OnPropertyChanged("IsVisible");
        }


        /// <summary>
        /// For example, 3.14159 becomes 3.14 and 2 becomes 2.00, using the current culture's
        /// decimal separator. Null becomes the not-available text.
        /// </summary>
        private void ValueConnectionObjectsChanged(double? value)
        {
            if (value != null)
            {
                Value1 = value.Value.ToString("F2");
            }
            else
            {
                Value1 = GetResourceString(VisualizationControl.TextKeyNA);
            }
        }

        #region IDynamicControl

        public string Value1
        {
            get { return _value1; }
            set
            {
                // Notifies only on an actual change, so repeating the same formatted text raises
                // nothing.
                if (string.Equals(_value1, value) == false)
                {
                    _value1 = value;
                    OnPropertyChanged("Value1");
                }

            }
        }

        #endregion

        #region IDisposable Members
        public override void Dispose()
        {
            if (_valueConnector != null)
            {
                _valueConnector.ValueChanged -= ValueConnectionObjectsChanged;
                _valueConnector = null;
            }
            base.Dispose();
        }
        #endregion

        /// <summary>
        /// Compares only against the first assigned id.
        /// </summary>
        private bool EvaluatePort(Connector c)
        {
            return c.ConId == AssignedConnectors[0];
        }
    }
}
