using System;
using System.Collections.Generic;

namespace Lorralor.Assemble.ViewModel.Visualization
{
    /// <summary>
    /// Client-side connector of a port (ConId as the runtime's ConnectorID). Value and ValueString
    /// hold what the runtime sent last and raise ValueChanged; NewValue and NewValueString hold
    /// what the user set and is sent as a change while it differs.
    /// </summary>
    public class Connector
    {
        private double? _value;
        private string _valueString;

        public event EventHandler ValueChanged;

        public Port Port { get; set; }
        public byte ConId { get; set; }
        public string Name { get; set; }
        public byte ValueType { get; set; }
        public bool IsExternChangeable { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public string NullReason { get; set; }
        public uint GetHistoryInterval1 { get; set; }
        public bool ForceSend { get; set; }
        public bool ButtonClicked { get; set; }
        public double? NewValue { get; set; }
        public string NewValueString { get; set; }
        public Dictionary<int, double?> ModusValues { get; } = new Dictionary<int, double?>();
        public Dictionary<int, string> ModusValuesString { get; } = new Dictionary<int, string>();

        /// <summary>
        /// A received value also becomes the new value, so it is not sent back as a change.
        /// </summary>
        public double? Value
        {
            get { return _value; }
            set
            {
                _value = value;
                NewValue = value;
                OnValueChanged();
            }
        }

        public string ValueString
        {
            get { return _valueString; }
            set
            {
                _valueString = value;
                NewValueString = value;
                OnValueChanged();
            }
        }

        internal void ResetChanges()
        {
            NewValue = _value;
            NewValueString = _valueString;
        }

        private void OnValueChanged()
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
