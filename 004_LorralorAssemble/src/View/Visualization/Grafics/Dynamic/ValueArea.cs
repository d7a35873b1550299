using System;
using System.Collections.Generic;
using Lorralor.Assemble.View.Controls;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.ViewModel.Visualization;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// Area whose height follows a connector's value (linear between the configured value and
    /// height ranges); without a value its height is 0.
    /// </summary>
    public class ValueArea : ValueControl, ICustomObjects, IDisposable
    {
        private readonly ValueToSize _size = new ValueToSize();
        private double _height;

        public ValueArea()
            : base("Value Area")
        {
            ModusIndex = -1;
        }

        public bool Selectable { get; set; }
        public bool ModusIndexierung { get; set; }
        public int ModusIndex { get; set; }

        public double Height
        {
            get { return _height; }
            set
            {
                _height = value;
                OnPropertyChanged("Height");
            }
        }

        protected override void ValueConnectionObjectsChanged(object sender, EventArgs e)
        {
            double? value = _valueConnector.Value;
            if (ModusIndexierung && ModusIndex >= 0)
                _valueConnector.ModusValues.TryGetValue(ModusIndex, out value);
            Height = value.HasValue ? _size.GetHeight(value.Value) : 0.0;
        }

        /// <summary>
        /// Entries: version, selectable, mode indexing, mode index, manual control, then minimum
        /// and maximum value and the heights they map to.
        /// </summary>
        public void DeserializeObjects(bool version3, List<byte[]> bytes)
        {
            DeserializeVersion(ref version3, bytes[0]);
            Selectable = (bool)SerializeSilverlight.Deserialize(version3, typeof(bool), bytes[1]);
            ModusIndexierung = (bool)SerializeSilverlight.Deserialize(version3, typeof(bool), bytes[2]);
            ModusIndex = (int)SerializeSilverlight.Deserialize(version3, typeof(int), bytes[3]);
            IsManualControlEnabled = (bool)SerializeSilverlight.Deserialize(version3, typeof(bool), bytes[4]);
            _size.MinValueHeight = (double)SerializeSilverlight.Deserialize(version3, typeof(double), bytes[5]);
            _size.MaxValueHeight = (double)SerializeSilverlight.Deserialize(version3, typeof(double), bytes[6]);
            _size.MinToHeight = (double)SerializeSilverlight.Deserialize(version3, typeof(double), bytes[7]);
            _size.MaxToHeight = (double)SerializeSilverlight.Deserialize(version3, typeof(double), bytes[8]);
        }
    }
}
