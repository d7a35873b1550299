/*
 * Shows a three-state colour brush that follows the numeric value of one connector: a positive
 * value gives OnColor, zero or below gives OffColor, and no value gives NoValueColor. When the
 * base control registers a port, the connector whose ConId matches the first assigned id is looked
 * up, subscribed to and evaluated at once. The update interval is serialized ahead of the base
 * control's items, and deserialization removes it before passing the rest on. Dispose detaches the
 * handler before the base cleans up.
 */
using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.View.Visualization.Grafics.Base;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;
using System.Linq;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    public class StreamingSensor : DynamicOutputControl, ICustomObjects, IDisposable
    {
        private bool compatible = false;
        private int versionCode;
        private Connector valueConnector;
        private SVGBrushes _isActive;
        /// <summary>
        /// Defaults to 2 and is persisted as the first serialized element.
        /// </summary>
        private int _upDateInterval=2;

        public StreamingSensor()
            : base((int)GraficsContentTypes.StreamingSensor)
        {
            //Set Default values;
            IsActive = NoValueColor;
            DisplayName = DynamicControl.GetResourceString(TextKeyName);
        }

        #region ICustomObjectsInterface

        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
        }

        public override List<byte[]> SerializedObjects()
        {
            List<byte[]> MethodListByte = new List<byte[]>();
            // Must come first, because DeserializeObjects treats element 0 as the interval.
            MethodListByte.Add(SerializeSilverlight.Serialize(this._upDateInterval));
            foreach (byte[] Elem in base.SerializedObjects())
            {
                MethodListByte.Add(Elem);
            }

            return MethodListByte; ;
        }

        public override void DeserializeObjects(bool isVersion3, List<byte[]> bytes)
        {
            // An empty list sets versionCode to 1 and leaves the interval and all base state
            // unchanged.
            if (bytes.Count == 0)
            {
                this.versionCode = 1;
                return;
            }
            // Element 0 is the update interval, as SerializedObjects writes it; only the rest is
            // handed to the base control.
            this._upDateInterval = DeserializeVersion(ref isVersion3, bytes[0]);
            base.DeserializeObjects(isVersion3, bytes.Skip(1).ToList());
        }
        #endregion ICustomObjectsInterface

        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);
            RegisterConnector(port);
        }

        private void RegisterConnector(Port c)
        {
            // With no assigned connector id nothing is subscribed and IsActive keeps NoValueColor;
            // SingleOrDefault throws if several connectors share the id.
            if (AssignedConnectors.Count < 1) return;
            this.valueConnector = c.Connectors.SingleOrDefault(i => i.ConId == AssignedConnectors[0]);
            if (this.valueConnector == null) return;
            this.valueConnector.ValueChanged += EngConnectorValueChanged;
            // Evaluates the current value at once so the brush is right before the first change
            // event.
            EngConnectorValueChanged(this.valueConnector.Value);
            base.OnPropertyChanged("IsActive");
        }

        private void EngConnectorValueChanged(object sender, EventArgs e)
        {
            EngConnectorValueChanged(this.valueConnector.Value);
            base.OnPropertyChanged("IsActive");
        }


        /// <summary>
        /// Worked cases: 0.5 gives OnColor, 0 or -3 gives OffColor, null gives NoValueColor.
        /// </summary>
        private void EngConnectorValueChanged(double? value)
        {
            if (value.HasValue)//Only If we have value connector
            {
                if (value.Value > 0) IsActive = OnColor;
                else IsActive = OffColor;
            }
            else IsActive = NoValueColor;
        }

        public SVGBrushes IsActive
        {
            get { return this._isActive; }
            set
            {
                this._isActive = value;
                base.OnPropertyChanged("IsActive");
            }
        }
        public override void Dispose()
        {
            if (this.valueConnector != null)
            {
                // Detaching stops later value changes from calling back into a disposed control.
                this.valueConnector.ValueChanged -= EngConnectorValueChanged;
                this.valueConnector = null;
            }
            base.Dispose();
        }
    }
}
