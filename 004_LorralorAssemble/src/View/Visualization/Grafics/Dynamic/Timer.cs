/*
 * Colors a timer symbol according to one connector value. RegisterPort finds the first assigned
 * connector on the port, subscribes to its ValueChanged event and applies the current value at
 * once. The value picks one of the base class's OnColor, OffColor or NoValueColor brushes for
 * IsActive, and Dispose unsubscribes from the connector.
 */
using System;
using System.Linq;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    public class Timer : DynamicOutputControl
    {
        Connector _value1;
        SVGBrushes _isActive;
        public Timer()
            : base("Timer")
        {
            // Starts with the no-value color, so the symbol shows no state before a connector is
            // found.
            IsActive = NoValueColor;
        }
        #region DynamicControl members
        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);
            RegisterHandler(port);

        }
        void RegisterHandler(Port port = null)
        {
            if (AssignedConnectors.Count < 1)
                return;

            // Null when the assigned id is not on this port, which skips this port.
            _value1 = port.Connectors.SingleOrDefault(c => c.ConId == AssignedConnectors[0]);
            if (_value1 == null)
                return;

            _value1.ValueChanged += value_ValueChanged;
            value_ValueChanged(_value1.Value);
            OnPropertyChanged(nameof(Value));
        }

        void value_ValueChanged(object sender, EventArgs e)
        {
            value_ValueChanged(_value1.Value);
            OnPropertyChanged(nameof(Value));
        }
        /// <summary>
        /// A value above zero, such as 0.5, gives OnColor. Zero or a negative value gives OffColor,
        /// and null gives NoValueColor.
        /// </summary>
        void value_ValueChanged(double? value)
        {
            if (value.HasValue)
            {
                if (value.Value > 0)
                    IsActive = OnColor;
                else
                    IsActive = OffColor;
            }
            else
                IsActive = NoValueColor;
        }

        public override Connector GetValueConnector() => _value1;
        #endregion

        public SVGBrushes IsActive
        {
            get { return _isActive; }
            // Raises a change notification on every set, even when the same brush is assigned
            // again.
            set
            {
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }
        public override void Dispose()
        {
            if (_value1 != null)
            {
                // Detaching the handler stops later connector changes from reaching a disposed
                // control, and nulling the field makes a repeated Dispose skip this step.
                _value1.ValueChanged -= value_ValueChanged;
                _value1 = null;
            }
            base.Dispose();
        }
    }
}
