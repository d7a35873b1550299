/*
 * Shows a valve's state by swapping the brushes of three SVG parts, IsActive1 to IsActive3,
 * according to the value of one connector. RegisterPort finds the first assigned connector on the
 * port, subscribes to its ValueChanged event and applies its current value at once. Each later
 * change goes through the same double? handler. That handler picks active or idle brushes for the
 * slots whose ids are held in _open and _close. DeserializeObjects can load those two ids together
 * with the six brushes, and Dispose unsubscribes from the connector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    public class SwitchValve : DynamicControl, ICustomObjects
    {
        private bool _isAVersion3;
        /// <summary>
        /// The connector whose value drives the valve. It is null until RegisterHandler finds it on
        /// a port, and GetValueConnector returns it.
        /// </summary>
        private Connector _value1;

        #region "Brushes to show state"
        /// <summary>
        /// Idle brushes _valve1 to _valve3 and active brushes _valveActive1 to _valveActive3 are
        /// paired by slot number, and UpdateProperty chooses one brush from each pair.
        /// </summary>
        private SVGBrushes _valve1 = new SVGSolidColorBrush(255, 0, 0);
        private SVGBrushes _valve2 = new SVGSolidColorBrush(0, 0, 0);
        private SVGBrushes _valve3 = new SVGSolidColorBrush(255, 0, 0);
        private SVGBrushes _valveActive1 = new SVGSolidColorBrush(0, 128, 0);
        private SVGBrushes _valveActive2 = new SVGSolidColorBrush(0, 0, 0);
        private SVGBrushes _valveActive3 = new SVGSolidColorBrush(0, 128, 0);

        /// <summary>
        /// These are slot ids from 1 to 3. A positive value activates slot _open and any other
        /// value activates slot _close. An id outside 1 to 3 matches no case in UpdateProperty and
        /// changes nothing.
        /// </summary>
        private int _open = 1;
        private int _close = 3;
        private int _half = 4;


        #endregion
        /// <summary>
        /// Backing fields of IsActive1, IsActive2 and IsActive3, in that order. The constructor
        /// replaces these starting brushes with the idle brushes _valve1 to _valve3.
        /// </summary>
        private SVGBrushes _isManualControlEnabled = new SVGSolidColorBrush(_isNotActiveBrush);
        private SVGBrushes _isAutoControlEnabled = new SVGSolidColorBrush(_blackBrush);
        private SVGBrushes _isVoltageOff = new SVGSolidColorBrush(_isNotActiveBrush);

        public SwitchValve() : base("Switch Valve")
        {
            CheckConfigType = false;
            IsActive1 = _valve1;
            IsActive2 = _valve2;
            IsActive3 = _valve3;
            _isAVersion3 = true;
            IsManualControlEnabled = true;
        }

        public void SetSerializeCompatiblity(SerializeVersion version)
        {

        }

        #region ICustomObjects Members

        public List<byte[]> SerializedObjects()
        {
            List<byte[]> list = new List<byte[]>();
            return list;
        }

        /// <summary>
        /// isVersion3 is passed by ref, so the two int reads use whatever value DeserializeVersion
        /// leaves in it. After the version entry is removed, DeserializeBrush is called six times
        /// on the same list in slot order. Then _open and _close are read from entries 0 and 1 of
        /// the list as it stands at that point.
        /// </summary>
        public void DeserializeObjects(bool isVersion3, List<byte[]> bytes)
        {
            DeserializeVersion(ref isVersion3, bytes[0]);
            bytes.RemoveAt(0);
            _valve1 = SerializeSilverlight.DeserializeBrush(bytes);
            _valve2 = SerializeSilverlight.DeserializeBrush(bytes);
            _valve3 = SerializeSilverlight.DeserializeBrush(bytes);
            _valveActive1 = SerializeSilverlight.DeserializeBrush(bytes);
            _valveActive2 = SerializeSilverlight.DeserializeBrush(bytes);
            _valveActive3 = SerializeSilverlight.DeserializeBrush(bytes);

            _open = (int)SerializeSilverlight.Deserialize(isVersion3, typeof(int), bytes[0]);
            _close = (int)SerializeSilverlight.Deserialize(isVersion3, typeof(int), bytes[1]);

            // Reapplying the idle brushes makes the display show the loaded colors until the next
            // connector value arrives.
            IsActive1 = _valve1;
            IsActive2 = _valve2;
            IsActive3 = _valve3;
        }

        #endregion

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

            // SingleOrDefault returns null when no connector matches, and this port is then
            // skipped; more than one match throws here.
            _value1 = port.Connectors.SingleOrDefault(c => c.ConId == AssignedConnectors[0]);
            if (_value1 == null)
                return;

            _value1.ValueChanged += value_ValueChanged;
            // Applies the connector's current value right away, so the brushes match it before any
            // change event fires.
            value_ValueChanged(_value1.Value);
            OnPropertyChanged(nameof(Value));
        }

        void value_ValueChanged(object sender, EventArgs e)
        {
            value_ValueChanged(_value1.Value);
            OnPropertyChanged(nameof(Value));
        }

        /// <summary>
        /// Example with the defaults _open = 1 and _close = 3: a value of 2.5 sets IsActive1 to
        /// _valveActive1 and IsActive3 to _valve3. A value of 0 or -1 does the reverse, and null
        /// leaves both slots idle. IsActive2 changes only if _open or _close is 2.
        /// </summary>
        void value_ValueChanged(double? value)
        {
            if (value.HasValue)
            {
                if (value.Value > 0)
                {
                    UpdateProperty(_open, true);
                    UpdateProperty(_close, false);
                }
                else
                {
                    UpdateProperty(_open, false);
                    UpdateProperty(_close, true);
                }
            }
            else
            {
                UpdateProperty(_open, false);
                UpdateProperty(_close, false);
            }
        }
        /// <summary>
        /// Paints the given slot white and ignores ids other than 1, 2 or 3.
        /// </summary>
        void UpdateProperty(int id)
        {
            switch (id)
            {
                case 1:
                    IsActive1 = new SVGSolidColorBrush(255, 255, 255);
                    break;
                case 2:
                    IsActive2 = new SVGSolidColorBrush(255, 255, 255);
                    break;
                case 3:
                    IsActive3 = new SVGSolidColorBrush(255, 255, 255);
                    break;
            }
        }
        /// <summary>
        /// Chooses between the slot's active and idle brush. The setter raises a change
        /// notification even when the same brush is assigned again.
        /// </summary>
        void UpdateProperty(int id, bool active)
        {
            switch (id)
            {
                case 1:
                    if (active)
                        IsActive1 = _valveActive1;
                    else
                        IsActive1 = _valve1;
                    break;
                case 2:
                    if (active)
                        IsActive2 = _valveActive2;
                    else
                        IsActive2 = _valve2;
                    break;
                case 3:
                    if (active)
                        IsActive3 = _valveActive3;
                    else
                        IsActive3 = _valve3;
                    break;
            }
        }

        public override Connector GetValueConnector() => _value1;
        #endregion

        #region Property Table
        public SVGBrushes IsActive1
        {
            get { return _isManualControlEnabled; }
            set
            {
                _isManualControlEnabled = value;
                OnPropertyChanged(nameof(IsActive1));
            }
        }
        public SVGBrushes IsActive2
        {
            get { return _isAutoControlEnabled; }
            set
            {
                _isAutoControlEnabled = value;
                OnPropertyChanged(nameof(IsActive2));
            }
        }
        public SVGBrushes IsActive3
        {
            get { return _isVoltageOff; }
            set
            {
                _isVoltageOff = value;
                OnPropertyChanged(nameof(IsActive3));
            }
        }
        public override void Dispose()
        {
            // Unsubscribing stops the connector's event from holding a reference to this control
            // and from calling it after disposal. Clearing the field makes a second Dispose skip
            // this step.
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
