/*
 * Turns one connector value into two rotation angles for a flap graphic. Registering a port finds
 * the connector whose id equals the first assigned id, subscribes to its ValueChanged event and
 * recomputes PositivRotation and NegativeRotation from the value and the connector's maximum. The
 * inverted flag, loaded by DeserializeObjects, chooses which of two angle formulas UpdateRotation
 * applies, so it has to be set before values arrive for them to be drawn with the right formula.
 * Dispose removes the subscription that registration adds.
 */
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Lorralor.Assemble.View.Visualization.OSCares;
    using Lorralor.Assemble.ViewModel.Controls;
    using Lorralor.Assemble.ViewModel.Serializer;

    using Lorralor.Assemble.Model.Serializer;
    using Lorralor.Assemble.ViewModel.Visualization;
    using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Visualization.SerializedModell33;
    using Lorralor.Assemble.Model.Visualization;
    using Lorralor.Assemble.ViewModel.Serializer;
    using Lorralor.Assemble.View.Controls;
    using Lorralor.Assemble.Model;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.ViewModel.Controls;

    public class Flap : DynamicControl, ICustomObjects
    {
        #region fields
        /// <summary>
        /// Chooses the inverted angle formula in UpdateRotation; only DeserializeObjects sets it.
        /// </summary>
        private bool isInverted;
        private Connector valueConnector;
        /// <summary>
        /// Version number returned by DeserializeVersion while saved settings are loaded.
        /// </summary>
        private Int32 version;
        /// <summary>
        /// Starting angles shown before any value arrives; they add up to 360, the same relation
        /// UpdateRotation keeps in the non-inverted case.
        /// </summary>
        private double positiveRotation = 70, negativeRotation = 290;
        private int connectorCount = 1;
        #endregion

        #region Constructors
        public Flap()
            : base(VisualizationControl.FlapTypeName)
        {
            this.IsManualControlEnabled = true;
        }

        #endregion

        #region Override methods
        /// <summary>
        /// Registers the port.
        /// </summary>
        /// <param name="port">The port.</param>
        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);
            // The connector lookup runs only after the base class has registered the port.
            this.RegisterConnector(port);
        }

        private void RegisterConnector(Port c)
        {
            // With no assigned ids there is nothing to match, and IsAssignedConnector would index
            // an empty list, so registration stops here.
            if (this.AssignedConnectors.Count < 1)
            {
                return;
            }

            // SingleOrDefault returns null when no connector on the port matches, and this port
            // is then skipped; it throws if two connectors share the id.
            this.valueConnector = c.Connectors.SingleOrDefault(this.IsAssignedConnector);
            if (this.valueConnector == null)
            {
                return;
            }
            this.valueConnector.ValueChanged += this.OnValueChanged;
            // Draws the value present at registration, since later values arrive only through
            // OnValueChanged.
            this.UpdateRotation(this.valueConnector.Value, this.valueConnector.MaxValue);
            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        /// <summary>
        /// Re-reads value and maximum from the stored connector instead of the event arguments,
        /// then re-raises the simulation validity notification.
        /// </summary>
        private void OnValueChanged(object c, EventArgs d)
        {
            this.UpdateRotation(this.valueConnector.Value, this.valueConnector.MaxValue);
            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        /// <summary>
        /// c / (d / 100) is the value as a percentage of the maximum d, and multiplying by 0.9 maps
        /// 0 to 100 percent onto 0 to 90 degrees. Example: c = 50, d = 200 gives 25 percent and
        /// 22.5 degrees, so PositivRotation is 22.5 and NegativeRotation 337.5.
        /// </summary>
        private void UpdateRotation(double? c, double d)
        {
            if (c.HasValue)
            {
                var newRotation = (c.Value / (d / 100.0)) * 0.9;

                if (!this.isInverted)
                {
                    // A value of zero or below skips the formula and sets both angles to 0.
                    if (c.Value > 0)
                    {
                        this.PositivRotation = newRotation;
                        this.NegativeRotation = 360 - newRotation;
                    }
                    else
                    {
                        this.PositivRotation = 0;
                        this.NegativeRotation = 0;
                    }
                }
                else
                {
                    // Inverted mode counts down from 90 and applies only below the maximum: c =
                    // 50, d = 200 gives 90 - 22.5 = 67.5 and 90 - 337.5 = -247.5, while c at or
                    // above d sets both angles to 0.
                    if (c.Value < d)
                    {
                        this.PositivRotation = 90 - newRotation;
                        this.NegativeRotation = 90 - (360 - newRotation);
                    }
                    else
                    {
                        this.PositivRotation = 0;
                        this.NegativeRotation = 0;
                    }
                }
            }
            else
            {
                // A missing value shows the angles 0 and 90, unlike the 0 and 0 used for
                // out-of-range values.
                this.PositivRotation = 0;
                this.NegativeRotation = 90;
            }
        }

        public override Connector GetValueConnector()
        {
            return this.valueConnector;
        }

        #endregion
        #region Public properties
        public double PositivRotation
        {
            get
            {
                return this.positiveRotation;
            }
            set
            {
                this.positiveRotation = value;
                this.OnPropertyChanged("PositivRotation");
            }
        }

        public double NegativeRotation
        {
            get
            {
                return this.negativeRotation;
            }
            set
            {
                this.negativeRotation = value;
                this.OnPropertyChanged("NegativeRotation");
            }
        }

        #endregion

        /// <summary>
        /// Does nothing for any serialize version.
        /// </summary>
        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            // No needs
        }

        /// <summary>
        /// Serialized objects for Serializer
        /// </summary>
        /// <returns>List of objects</returns>
        public List<byte[]> SerializedObjects()
        {
            // Each call returns a new, empty list.
            var retList = new List<byte[]>();

            return retList;
        }

        /// <summary>
        /// Deserializes objects from Serializer
        /// </summary>
        /// <param name="bytes">List of objects</param>
        public void DeserializeObjects(Boolean version3, List<byte[]> bytes)
        {
            // A null or empty list keeps the current settings. Otherwise the list must hold at
            // least two entries: slot 0 is the version and slot 1 the inverted flag.
            if ((bytes != null) && (bytes.Count > 0))
            {
                this.version = this.DeserializeVersion(ref version3, bytes[0]);
                this.isInverted = (Boolean)SerializeSilverlight.Deserialize(version3, typeof(Boolean), bytes[1]);
            }
        }

        public override void Dispose()
        {
            // Removing the handler stops the connector from calling back into a disposed control,
            // and clearing the field makes a second Dispose skip this block.
            if (this.valueConnector != null)
            {
                this.valueConnector.ValueChanged -= this.OnValueChanged;
                this.valueConnector = null;
            }

            base.Dispose();
        }
        #region Private methodes
        /// <summary>
        /// Delegate to search for the assigned connector
        /// </summary>
        /// <param name="c">Conntector</param>
        /// <returns>True if found otherwise false</returns>
        private Boolean IsAssignedConnector(Connector c)
        {
            // Only the first assigned id is compared; RegisterConnector checks that the list is
            // not empty before this runs.
            return c.ConId == this.AssignedConnectors[0];
        }

        #endregion
    }
}
