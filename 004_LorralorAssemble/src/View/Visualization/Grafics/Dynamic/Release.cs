/*
 * Colours a release indicator from two inputs: whether the source reports FreigabeExt, and whether
 * the connector value equals 100. The source is either a Port or a Functionblock. A Port's
 * assigned connector supplies the value and its PropertyChanged supplies FreigabeExt. A
 * Functionblock counts the value condition as met and supplies only FreigabeExt. Each change
 * stores its half in a field and re-evaluates both halves together. Dispose removes all three
 * subscriptions.
 */
using System;
using System.Linq;
using System.ComponentModel;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

#pragma warning disable 1591
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    public class Release : DynamicOutputControl, IDisposable
    {
        /// <summary>
        /// True when the connector value is exactly 100, and false for any other number. It is null
        /// while there is no value or before a connector has been read.
        /// </summary>
        private bool? _isFunctionBlockValueRight;
        /// <summary>
        /// The last FreigabeExt read from the port or the function block.
        /// </summary>
        private bool? _isValueUpdated;
        private Port _port;
        private Connector _valueConnector;
        private Functionblock _functionBlock;
        private SVGBrushes _isActive;

        public Release()
            : base("Release")
        {
            IsActive = NoValueColor;
        }
        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);
            RefreshValueConnector(port);
        }

        /// <summary>
        /// Overload resolution sends the function block to the Functionblock variant of
        /// RefreshValueConnector.
        /// </summary>
        protected override void RegisterFunctionblock(Functionblock fb)
        {
            base.RegisterFunctionblock(fb);
            RefreshValueConnector(fb);
        }
        /// <summary>
        /// The port's PropertyChanged is subscribed before the connector checks, so FreigabeExt is
        /// followed even when no connector matches. In that case the value half keeps whatever it
        /// held before.
        /// </summary>
        private void RefreshValueConnector(Port c)
        {
            _port = c;
            _port.PropertyChanged += _port_PropertyChanged;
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

            if (_valueConnector.Value.HasValue)
            {
                // For example, 100 gives true, and 99.5 or 0 gives false.
                _isFunctionBlockValueRight = _valueConnector.Value.Value == 100;
            }
            else
            {
                _isFunctionBlockValueRight = null;
            }

            _isValueUpdated = _port.FreigabeExt;

            ValueConnectionObjectsChanged(_isValueUpdated, _isFunctionBlockValueRight);

            OnPropertyChanged("IsVisible");
        }
        private void RefreshValueConnector(Functionblock c)
        {
            // A function block has no connector value here, so only FreigabeExt decides between on
            // and off.
            _isFunctionBlockValueRight = true;
            _functionBlock = c;
            _functionBlock.PropertyChanged += new PropertyChangedEventHandler(_functionBlock_PropertyChanged);

            _isValueUpdated = _functionBlock.FreigabeExt;

            ValueConnectionObjectsChanged(_isValueUpdated, _isFunctionBlockValueRight);

            OnPropertyChanged("IsVisible");
        }

        private void _functionBlock_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores every property except FreigabeExt.
            if (e.PropertyName == "FreigabeExt")
            {
                _isValueUpdated = _functionBlock.FreigabeExt;

                ValueConnectionObjectsChanged(_isValueUpdated, _isFunctionBlockValueRight);

                OnPropertyChanged("IsVisible");
            }
        }

        private void _port_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FreigabeExt")
            {
                _isValueUpdated = _port.FreigabeExt;
                ValueConnectionObjectsChanged(_isValueUpdated, _isFunctionBlockValueRight);
                OnPropertyChanged("IsVisible");
            }
        }

        /// <summary>
        /// Eventhandler for changes in connected ConnectionObject.
        /// </summary>
        /// <param name="sender">The changed ConnectionObject.</param>
        /// <param name="e">The event.</param>
        private void ValueConnectionObjectsChanged(object sender, EventArgs e)
        {
            // Only the value half is recomputed here, and the stored FreigabeExt is reused.
            if (_valueConnector.Value.HasValue)
            {
                _isFunctionBlockValueRight = _valueConnector.Value.Value == 100;
            }
            else
            {
                _isFunctionBlockValueRight = null;
            }
            ValueConnectionObjectsChanged(_isValueUpdated, _isFunctionBlockValueRight);
            OnPropertyChanged("IsVisible");
        }


        /// <summary>
        /// If both inputs are known and both are true, the colour is OnColor. If both are known and
        /// either is false, it is OffColor. If either is null, it is NoValueColor. For example,
        /// value 100 with FreigabeExt false shows OffColor.
        /// </summary>
        private void ValueConnectionObjectsChanged(bool? isValueUpdated, bool? isFunctionBlockValue)
        {
            if (isFunctionBlockValue.HasValue && isValueUpdated.HasValue)
            {
                if (isFunctionBlockValue.Value && isValueUpdated.Value)
                {
                    IsActive = OnColor;
                }
                else
                {
                    IsActive = OffColor;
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
            // Each subscription is removed and its field cleared, so a second call skips all
            // three.
            if (_valueConnector != null)
            {
                _valueConnector.ValueChanged -= ValueConnectionObjectsChanged;
                _valueConnector = null;
            }
            if (_port != null)
            {
                _port.PropertyChanged -= _port_PropertyChanged;
                _port = null;
            }
            if (_functionBlock != null)
            {
                _functionBlock.PropertyChanged -= _functionBlock_PropertyChanged;
                _functionBlock = null;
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
