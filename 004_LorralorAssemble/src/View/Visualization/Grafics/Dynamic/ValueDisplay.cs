using System;
using System.Collections.Generic;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.ViewModel.Visualization;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// Text display of one connector: its number with two decimals, its text when IsTextDisplay,
    /// or with ModusIndexierung the value of mode ModusIndex (-1: the current value).
    /// </summary>
    public class ValueDisplay : ValueControl, ICustomObjects, IDisposable
    {
        private string _value1;

        public ValueDisplay()
            : this("Value Display")
        {
        }

        protected ValueDisplay(string textKeyName)
            : base(textKeyName)
        {
            ModusIndex = -1;
            _value1 = GetResourceString(TextKeyNA);
        }

        public bool IsTextDisplay { get; set; }
        public bool ModusIndexierung { get; set; }
        public int ModusIndex { get; set; }

        public string Value1
        {
            get { return _value1; }
            set
            {
                if (string.Equals(_value1, value) == false)
                {
                    _value1 = value;
                    OnPropertyChanged("Value1");
                }
            }
        }

        protected override void ValueConnectionObjectsChanged(object sender, EventArgs e)
        {
            double? value = _valueConnector.Value;
            if (IsTextDisplay)
            {
                Value1 = _valueConnector.ValueString ?? GetResourceString(TextKeyNA);
                return;
            }
            if (ModusIndexierung && ModusIndex >= 0)
                _valueConnector.ModusValues.TryGetValue(ModusIndex, out value);
            Value1 = value.HasValue ? value.Value.ToString("F2") : GetResourceString(TextKeyNA);
        }

        /// <summary>
        /// Entries: version, text display, mode indexing, mode index, manual control.
        /// </summary>
        public void DeserializeObjects(bool version3, List<byte[]> bytes)
        {
            DeserializeVersion(ref version3, bytes[0]);
            IsTextDisplay = (bool)SerializeSilverlight.Deserialize(version3, typeof(bool), bytes[1]);
            ModusIndexierung = (bool)SerializeSilverlight.Deserialize(version3, typeof(bool), bytes[2]);
            ModusIndex = (int)SerializeSilverlight.Deserialize(version3, typeof(int), bytes[3]);
            IsManualControlEnabled = (bool)SerializeSilverlight.Deserialize(version3, typeof(bool), bytes[4]);
        }
    }
}
