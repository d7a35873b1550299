/*
 * Shows one connector's reading as text. RegisterPort finds the first assigned connector on the
 * port, subscribes to its ValueChanged event and formats its current value at once. Each later
 * change is formatted the same way into Value1, and Dispose unsubscribes from the connector.
 */
using System;
using System.Linq;
using Lorralor.Assemble.ViewModel.Visualization;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    public class TemperaturSensor : DynamicControl
    {
        Connector _value1;

        string _value1Content;
        public TemperaturSensor()
            : base("Temperature Sensor")
        {
            DisplayName = GetResourceString(TextKeyName);
            // The display shows the not-available text until a connector value arrives.
            _value1Content = GetResourceString(TextKeyNA);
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

            // Null when no assigned connector matches, which skips this port.
            _value1 = port.Connectors.SingleOrDefault(c => c.ConId == AssignedConnectors[0]);
            if (_value1 == null)
                return;

            _value1.ValueChanged += value_ValueChanged;
            // Formats the current value immediately, so the text is correct before the first
            // change event.
            value_ValueChanged(_value1.Value);
            OnPropertyChanged(nameof(Value));
        }

        void value_ValueChanged(object sender, EventArgs e)
        {
            value_ValueChanged(_value1.Value);
            OnPropertyChanged(nameof(Value));
        }

        /// <summary>
        /// Formats with at most one decimal place: 21.46 gives "21.5", 0.04 gives "0" and -3 gives
        /// "-3". A null value shows the not-available resource text instead.
        /// </summary>
        void value_ValueChanged(double? value)
        {
            if (value.HasValue)
                Value1 = value.Value.ToString("#0.#");
            else
                Value1 = GetResourceString(TextKeyNA);
        }
        #endregion

        #region Property Table
        public string Value1
        {
            get { return _value1Content; }
            set
            {
                // Equal text is ignored, so an unchanged reading raises no change notification.
                if (string.Equals(_value1Content, value))
                    return;
                _value1Content = value;
                OnPropertyChanged(nameof(Value1));
            }
        }
        public override void Dispose()
        {
            if (_value1 != null)
            {
                _value1.ValueChanged -= value_ValueChanged;
                _value1 = null;
            }

            base.Dispose();
        }
        #endregion
    }
}
