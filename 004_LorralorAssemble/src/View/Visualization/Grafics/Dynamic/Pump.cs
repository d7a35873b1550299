/*
 * Drives a rotating pump symbol from one connector value. Registering a port finds the connector
 * whose ConId equals the first assigned id, subscribes to its ValueChanged and applies its current
 * value. Each value then sets IsActive and starts or stops the AnimatedRotate helper created in
 * the constructor. The animation settings are stored properties that raise changes under UI field
 * names. Deserialization lets the base read the full list, then strips a leading version entry and
 * hands the rest to the rotate helper. Dispose removes the subscription and releases that helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Logger;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

#pragma warning disable 1591
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    public class Pump : DynamicOutputControl, IDisposable, IAnimatedControl, ICustomObjects
    {
        /// <summary>
        /// Owned by this control: created with it as owner in the constructor, driven from the
        /// value handler, filled on deserialization and disposed in Dispose.
        /// </summary>
        private AnimatedRotate _animatedRotate;
        private Connector _valueConnector;
        private SVGBrushes _isActive;
        private bool _IsRotateAnimated = true;
        private bool _IsEndless = true;
        private double _Angle = 360;
        private double _Duration = 2;
        private bool _IsDelayAnimated;
        private double _DelayIn;
        private double _DelayOut;
        private int _version = 1;
        private int _version3;

        public Pump()
            : base("Pump")
        {
            // NoValueColor is whatever the base provides at this point, so the pump starts in the
            // no-value colour.
            IsActive = NoValueColor;
            CheckConfigType = false;
            #region RotateAnimation
            _animatedRotate = new AnimatedRotate(this);
            _IsRotateAnimated = true;
            #endregion
            IsManualControlEnabled = true;
        }

        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);
            RefreshValueConnector(port);
        }

        /// <summary>
        /// Called for each registered port after the base registration. Nothing is looked up until
        /// at least one connector id is assigned. The result goes straight into the field, so a
        /// port without a match clears any earlier match.
        /// </summary>
        private void RefreshValueConnector(Port c)
        {
            // Value
            if (AssignedConnectors.Count < 1)
            {
                return;
            }
            // SingleOrDefault throws if two connectors share the assigned ConId. If none matches,
            // it returns null and this port is skipped.
            _valueConnector = c.Connectors.SingleOrDefault(EvaluatePort);
            if (_valueConnector == null)
            {
                return;
            }
            _valueConnector.ValueChanged += ValueConnectionObjectsChanged;
            // Applying the current value right away keeps the symbol correct before the first
            // change event.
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
            // Uses the field rather than sender. The field stays valid here because Dispose
            // unsubscribes before nulling it.
            ValueConnectionObjectsChanged(_valueConnector.Value);
            OnPropertyChanged("IsVisible");
        }


        /// <summary>
        /// For example, 3 gives OnColor and starts the rotation, 0 or -2 gives OffColor and stops
        /// it, and null gives NoValueColor and stops it.
        /// </summary>
        private void ValueConnectionObjectsChanged(double? value)
        {
            if (value.HasValue)
            {
                if (value.Value > 0)
                {
                    IsActive = OnColor;
                    _animatedRotate.AniRotate();
                }
                else
                {
                    IsActive = OffColor;
                    _animatedRotate.Stop();
                }
            }
            else
            {
                IsActive = NoValueColor;
                _animatedRotate.Stop();
            }
        }

        /// <summary>
        /// Null until RefreshValueConnector has found a match.
        /// </summary>
        public override Connector GetValueConnector()
        {
            return _valueConnector;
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

        #region IAnimatedControl Members

        public bool IsRotateAnimated
        {
            get { return _IsRotateAnimated; }
            set
            {
                // Raises CheckboxIsRotateAnimated rather than the property name. The remaining
                // settings follow the same Checkbox/TextBox naming.
                _IsRotateAnimated = value;
                OnPropertyChanged("CheckboxIsRotateAnimated");
            }
        }

        public bool IsEndless
        {
            get { return _IsEndless; }
            set
            {
                _IsEndless = value;
                OnPropertyChanged("CheckboxIsEndless");
            }
        }

        public double Angle
        {
            get { return _Angle; }
            set
            {
                _Angle = value;
                OnPropertyChanged("TextBoxAngle");
            }
        }

        public double Duration
        {
            get { return _Duration; }
            set
            {
                _Duration = value;
                OnPropertyChanged("TextBoxDuration");
            }
        }

        public bool IsDelayAnimated
        {
            get { return _IsDelayAnimated; }
            set
            {
                _IsDelayAnimated = value;
                OnPropertyChanged("CheckboxIsDelayAnimated");
            }
        }

        public double DelayIn
        {
            get { return _DelayIn; }
            set
            {
                _DelayIn = value;
                OnPropertyChanged("TextBoxDelayIn");
            }
        }

        public double DelayOut
        {
            get { return _DelayOut; }
            set
            {
                _DelayOut = value;
                OnPropertyChanged("TextBoxDelayOut");

            }
        }

        #endregion
        #endregion

        #region ISerializableToByteSL

        /// <summary>
        /// Sets the serialize compatiblity.
        /// </summary>
        /// <param name="version">The version.</param>
        public new void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
        }

        /// <summary>
        /// Tries the custom serialization. Not used yet
        /// </summary>
        public override List<byte[]> SerializedObjects()
        {
            var bytearray = new List<byte[]>();
            return bytearray;
        }

        /// <summary>
        /// Deserializes the base data, the version and the rotate animation settings.
        /// </summary>
        /// <param name="version3">Whether the data has the version 3 format.</param>
        /// <param name="bytes">The serialized objects.</param>
        public override void DeserializeObjects(bool version3, List<byte[]> bytes)
        {
            // The base sees the complete list before the version entry is removed.
            base.DeserializeObjects(version3, bytes);

            if (bytes != null && bytes.Count > 0)
            {
                _version3 = base.DeserializeVersion(ref version3, bytes[0]);
                // RemoveAt changes the caller's list, so with [v, a, b] the helper receives [a,
                // b]. A null or empty list skips the version read and the helper.
                bytes.RemoveAt(0);
                _animatedRotate.DeserializeObjects(bytes);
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
            if (_animatedRotate != null)
            {
                _animatedRotate.Dispose();
                _animatedRotate = null;
            }
            base.Dispose();
        }
        #endregion

        /// <summary>
        /// SingleOrDefault predicate that compares only against the first assigned id.
        /// </summary>
        private bool EvaluatePort(Connector c)
        {
            return c.ConId == AssignedConnectors[0];
        }
    }
}
