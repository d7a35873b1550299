/*
 * Shows a pressure state as one of three brushes, chosen from a single connector value. An
 * optional reversal of the on and off colours is stored with the control. Registering a port finds
 * the connector that matches the first assigned id, subscribes to it and applies its current
 * value, and later changes repeat this through the event handler. Serialization writes a version
 * entry and the reverse flag ahead of the base entries, and deserialization reads them back in the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

#pragma warning disable 1591
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    public class Pressure : DynamicOutputControl, ICustomObjects, IDisposable
    {
        /// <summary>
        /// When true, positive values show OffColor and zero or negative values show OnColor.
        /// </summary>
        private bool _isReverseColor;
        private int _version = 1;
        #region Version 1
        private int _version3;
        private Connector _valueConnector;
        private SVGBrushes _isActive;
        #endregion

        public Pressure()
            : base("Pressure")
        {
            IsActive = NoValueColor;
        }

        public new void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity( version);
        }

        public override List<byte[]> SerializedObjects()
        {
            // The order is fixed and must match DeserializeObjects: the version, then the reverse
            // flag, then every base entry.
            var bytesList = new List<byte[]>();

            var reverseColorBytes = SerializeSilverlight.Serialize(_isReverseColor);
            bytesList.Add(SerializeSilverlight.Serialize(_version));
            bytesList.Add(reverseColorBytes);

            foreach (byte[] bytearr in base.SerializedObjects())
            {
                bytesList.Add(bytearr);
            }

            return bytesList;
        }

        /// <summary>
        /// Expects at least two entries. For example, [version, flag, b0, b1] sets the flag from
        /// the second entry and passes [b0, b1] to the base. isVersion3 is passed by ref to
        /// DeserializeVersion, so the value it leaves behind is used for the flag and for the base.
        /// </summary>
        public override void DeserializeObjects(bool isVersion3, List<byte[]> bytes)
        {
            _version3 = base.DeserializeVersion(ref isVersion3, bytes[0]);
            _isReverseColor = (bool)SerializeSilverlight.Deserialize(isVersion3, typeof(bool), bytes[1]);
            base.DeserializeObjects(isVersion3, bytes.Skip(2).ToList());
        }
        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);
            RefreshValueConnector(port);
        }

        private void RefreshValueConnector(Port c)
        {
            // Value
            if (AssignedConnectors.Count < 1)
            {
                return;
            }
            // Assigned straight to the field, so a port with no match leaves it null even if an
            // earlier port matched.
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
            ValueConnectionObjectsChanged(_valueConnector.Value);
            OnPropertyChanged("IsVisible");
        }


        /// <summary>
        /// With _isReverseColor false, 1.5 gives OnColor and 0 gives OffColor. With it true, the
        /// two colours swap. Null always gives NoValueColor.
        /// </summary>
        private void ValueConnectionObjectsChanged(double? value)
        {
            if (value.HasValue)
            {
                if (value.Value > 0)
                {
                    if (_isReverseColor)
                    {
                        IsActive = OffColor;
                    }
                    else 
                    {
                        IsActive = OnColor;
                    }          
                }
                else
                {
                    if (_isReverseColor)
                    {
                        IsActive = OnColor;
                    }
                    else
                    {
                        IsActive = OffColor;
                    }
                                        
                }
            }
            else
            {
                IsActive = NoValueColor;
            }
        }

        #region IDynamicControl

        public SVGBrushes IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                OnPropertyChanged("IsActive");
            }
        }

        #endregion

        #region IDisposable Members
        public override void Dispose()
        {
            // Unsubscribes before clearing, so the handler, which reads _valueConnector, is no
            // longer called.
            if (_valueConnector != null)
            {
                _valueConnector.ValueChanged -= ValueConnectionObjectsChanged;
                _valueConnector = null;
            }
            base.Dispose();
        }

        #endregion

        private bool EvaluatePort(Connector c)
        {
            return c.ConId == AssignedConnectors[0];
        }
    }
}
