/*
 * Shows one connector value as text with two decimals, or the not-available text when there is
 * none, in two classes with the same logic. The port type decides which assigned id is used:
 * Summary, Kwh and UpDownCounter ports take the second id, and all others take the first. Once the
 * connector is found, it is subscribed and its current value is formatted at once, and later
 * change events format it again. GetValueConnector exposes the chosen connector, and Dispose
 * removes the subscription.
 */
using System;
using System.Linq;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

#pragma warning disable 1591
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    using Lorralor.Assemble.ViewModel.ConnectionControls;

    public class SensorValueBox : DynamicControl, IDisposable
    {
        private Connector _valueConnector;
        /// <summary>
        /// Starts as the not-available text from the constructor and then holds the formatted
        /// value.
        /// </summary>
        private string _value1 = null;


        /// <summary>
        /// The not-available key itself is passed to the base as the name.
        /// </summary>
        public SensorValueBox()
            : base(VisualizationControl.TextKeyNA)
        {
            _value1 = GetResourceString(VisualizationControl.TextKeyNA);
        }

        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);
            RefreshValueConnector(port);
        }

        /// <summary>
        /// For example, with assigned ids [A, B], a Kwh port looks for ConId B and needs both ids.
        /// Any other port type looks for A and needs only one id.
        /// </summary>
        private void RefreshValueConnector(Port c)
        {
            if ((c.PortType == PortTypes.Summary) || (c.PortType == PortTypes.Kwh) || (c.PortType == PortTypes.UpDownCounter))
            {
                // Value
                if (AssignedConnectors.Count < 2)
                {
                    return;
                }
                // SingleOrDefault throws on a duplicate ConId, and a missing match gives null,
                // which skips this port.
                _valueConnector = c.Connectors.SingleOrDefault(EvaluatePortTwo);
                if (_valueConnector == null)
                {
                    return;
                }
                _valueConnector.ValueChanged += ValueConnectionObjectsChanged;
            }
            else
            {
                // Value
                if (AssignedConnectors.Count < 1)
                {
                    return;
                }
                _valueConnector = c.Connectors.SingleOrDefault(EvaluatePort);
                if (_valueConnector == null)
                {
                    return;
                }
                _valueConnector.ValueChanged += ValueConnectionObjectsChanged;
            }
            // Reached only when either branch found a connector, so the field is not null here.
            ValueConnectionObjectsChanged(_valueConnector.Value);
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
        }


        /// <summary>
        /// For example, 12.5 becomes 12.50 and 3.14159 becomes 3.14, using the current culture's
        /// separator. Null becomes the not-available text.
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

        public override Connector GetValueConnector()
        {
            return _valueConnector;
        }
        #region IDynamicControl

        public string Value1
        {
            get { return _value1; }
            set
            {
                // Raises Value1 only when the text actually differs.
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
        /// Index 1 is in range here because the caller has checked that at least two ids are
        /// assigned.
        /// </summary>
        private bool EvaluatePortTwo(Connector c)
        {
            return c.ConId == AssignedConnectors[1];
        }
        private bool EvaluatePort(Connector c)
        {
            return c.ConId == AssignedConnectors[0];
        }
    }
    #region SensorValueBoxV2
    /// <summary>
    /// Repeats SensorValueBox member for member: the same port-type choice between the second and
    /// first assigned id, and the same F2 formatting with a not-available fallback.
    /// </summary>
    public class SensorValueBoxV2 : DynamicControl, IDisposable
    {
        private Connector _valueConnector;
        private string _value1 = null;


        public SensorValueBoxV2()
            : base(VisualizationControl.TextKeyNA)
        {
            _value1 = GetResourceString(VisualizationControl.TextKeyNA);
        }

        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);
            RefreshValueConnector(port);
        }

        private void RefreshValueConnector(Port c)
        {
            // Summary, Kwh and UpDownCounter ports need two assigned ids and use the second. The
            // rest need one and use the first.
            if ((c.PortType == PortTypes.Summary) || (c.PortType == PortTypes.Kwh) || (c.PortType == PortTypes.UpDownCounter))
            {
                // Value
                if (AssignedConnectors.Count < 2)
                {
                    return;
                }
                // SingleOrDefault throws on a duplicate ConId, and a missing match gives null,
                // which skips this port.
                _valueConnector = c.Connectors.SingleOrDefault(EvaluatePortTwo);
                if (_valueConnector == null)
                {
                    return;
                }
                _valueConnector.ValueChanged += ValueConnectionObjectsChanged;
            }
            else
            {
                // Value
                if (AssignedConnectors.Count < 1)
                {
                    return;
                }
                _valueConnector = c.Connectors.SingleOrDefault(EvaluatePort);
                if (_valueConnector == null)
                {
                    return;
                }
                _valueConnector.ValueChanged += ValueConnectionObjectsChanged;
            }
            // Only reached after a connector was found, so the field is set.
            ValueConnectionObjectsChanged(_valueConnector.Value);
        }
        /// <summary>
        /// Eventhandler for changes in connected ConnectionObject.
        /// </summary>
        /// <param name="sender">The changed ConnectionObject.</param>
        /// <param name="e">The event.</param>
        private void ValueConnectionObjectsChanged(object sender, EventArgs e)
        {
            ValueConnectionObjectsChanged(_valueConnector.Value);
        }


        private void ValueConnectionObjectsChanged(double? value)
        {
            if (value != null)
            {
                // For example, 7 shows as 7.00, and null shows the not-available text.
                Value1 = value.Value.ToString("F2");
            }
            else
            {
                Value1 = GetResourceString(VisualizationControl.TextKeyNA);
            }
        }

        public override Connector GetValueConnector()
        {
            return _valueConnector;
        }
        #region IDynamicControl

        public string Value1
        {
            get { return _value1; }
            set
            {
                // Notifies only when the text changes, so identical readings cause no refresh.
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
                // Unsubscribes first, then clears, so the handler that reads this field is no
                // longer called.
                _valueConnector.ValueChanged -= ValueConnectionObjectsChanged;
                _valueConnector = null;
            }
            base.Dispose();
        }
        #endregion

        private bool EvaluatePortTwo(Connector c)
        {
            // Index 1 is valid only because the caller has checked for two assigned ids.
            return c.ConId == AssignedConnectors[1];
        }
        private bool EvaluatePort(Connector c)
        {
            return c.ConId == AssignedConnectors[0];
        }
    }
    #endregion
}
