using System;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.View.Controls;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.ViewModel.Visualization;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// Polygon whose points are those configured for the connector's current value; an
    /// unconfigured value or no value leaves no points.
    /// </summary>
    public class ValuePolygon : ValueControl, ICustomObjects, IDisposable
    {
        private readonly List<ValueToPointCollection> _polygons = new List<ValueToPointCollection>();
        private string _points;

        public ValuePolygon()
            : base("Value Polygon")
        {
        }

        public bool Selectable { get; set; }

        public string Points
        {
            get { return _points; }
            set
            {
                _points = value;
                OnPropertyChanged("Points");
            }
        }

        protected override void ValueConnectionObjectsChanged(object sender, EventArgs e)
        {
            double? value = _valueConnector.Value;
            Points = value.HasValue ? _polygons.FirstOrDefault(p => p.Value == value.Value)?.Points : null;
        }

        /// <summary>
        /// Entries: version, selectable, then pairs of value and point list.
        /// </summary>
        public void DeserializeObjects(bool version3, List<byte[]> bytes)
        {
            DeserializeVersion(ref version3, bytes[0]);
            Selectable = (bool)SerializeSilverlight.Deserialize(version3, typeof(bool), bytes[1]);
            _polygons.Clear();
            for (int i = 2; i + 1 < bytes.Count; i += 2)
                _polygons.Add(new ValueToPointCollection
                {
                    Value = (double)SerializeSilverlight.Deserialize(version3, typeof(double), bytes[i]),
                    Points = (string)SerializeSilverlight.Deserialize(version3, typeof(string), bytes[i + 1])
                });
        }
    }
}
