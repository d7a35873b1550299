using System;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.ViewModel.Visualization;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// The part that ValueArea, ValuePolygon and ValueDisplay share: each follows the connector of its
    /// port named first in AssignedConnectors and serializes no objects of its own.
    /// </summary>
    public abstract class ValueControl : DynamicControl, IDisposable
    {
        protected Connector _valueConnector;

        protected ValueControl(string textKeyName)
            : base(textKeyName)
        {
        }

        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);
            if (AssignedConnectors.Count < 1)
                return;
            _valueConnector = port.Connectors.SingleOrDefault(c => c.ConId == AssignedConnectors[0]);
            if (_valueConnector == null)
                return;
            _valueConnector.ValueChanged += ValueConnectionObjectsChanged;
            ValueConnectionObjectsChanged(_valueConnector, EventArgs.Empty);
        }

        /// <summary>
        /// Shows the connector's value.
        /// </summary>
        protected abstract void ValueConnectionObjectsChanged(object sender, EventArgs e);

        public override Connector GetValueConnector()
        {
            return _valueConnector;
        }

        public void SetSerializeCompatiblity(SerializeVersion version)
        {
        }

        public List<byte[]> SerializedObjects()
        {
            return new List<byte[]>();
        }

        public override void Dispose()
        {
            if (_valueConnector != null)
            {
                _valueConnector.ValueChanged -= ValueConnectionObjectsChanged;
                _valueConnector = null;
            }
            base.Dispose();
        }
    }
}
