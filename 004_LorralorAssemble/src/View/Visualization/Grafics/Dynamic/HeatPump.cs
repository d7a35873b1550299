/*
 * Shows the on, off or no-value state of a heat pump as a brush. Registering a port finds the
 * connector whose id equals the first assigned id, subscribes to its value changes and maps each
 * value to one of three colors in the bindable IsActive property. Dispose removes that
 * subscription.
 */
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    using System;
    using System.Linq;
    using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;
    using Lorralor.Assemble.ViewModel.Controls;
    using Lorralor.Assemble.ViewModel.Serializer;

    using Lorralor.Assemble.Model.Serializer;
    using Lorralor.Assemble.ViewModel.Visualization;

    public class HeatPump : DynamicOutputControl
    {
        #region fields

        private Connector valueConnector;

        private SVGBrushes isActive;

        #endregion

        #region Constructors

        public HeatPump()
            : base(VisualizationControl.HeatPumpTypeName)
        {
            // Starts in the no-value color so the graphic has a brush before any port is
            // registered.
            this.IsActive = this.NoValueColor;
            this.CheckConfigType = false;
            this.DisplayName = DynamicControl.GetResourceString(this.TextKeyName);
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

            this.RegisterConnector(port);
        }

        private void RegisterConnector(Port c)
        {
            // Without an assigned id the lookup would index an empty list, so the port is ignored.
            if (this.AssignedConnectors.Count < 1)
            {
                return;
            }

            // A missing matching connector leaves null here and this port is skipped.
            this.valueConnector = c.Connectors.SingleOrDefault(this.IsAssignedConnector);
            if (this.valueConnector == null)
            {
                return;
            }
            this.valueConnector.ValueChanged += this.OnValueChanged;
            // Applies the value present at registration, because only later changes reach
            // OnValueChanged.
            this.UpdateState(this.valueConnector.Value);
            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        private void OnValueChanged(Object c, EventArgs d)
        {
            this.UpdateState(this.valueConnector.Value);
            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        /// <summary>
        /// Any positive value shows OnColor; zero and negative values show OffColor, and a missing
        /// value shows NoValueColor. Example: 0.5 gives OnColor, -1 gives OffColor.
        /// </summary>
        private void UpdateState(double? c)
        {
            if (c.HasValue)
            {
                if (c.Value > 0)
                {
                    this.IsActive = this.OnColor;
                }
                else
                {
                    this.IsActive = this.OffColor;
                }
            }
            else
            {
                this.IsActive = this.NoValueColor;
            }
        }

        public override Connector GetValueConnector()
        {
            return this.valueConnector;
        }

        public override void Dispose()
        {
            if (this.valueConnector != null)
            {
                // Unsubscribing stops the connector from calling back into a disposed control and
                // releases its reference to it through the handler.
                this.valueConnector.ValueChanged -= this.OnValueChanged;
                this.valueConnector = null;
            }

            base.Dispose();
        }

        #endregion

        public SVGBrushes IsActive
        {
            get
            {
                return this.isActive;
            }

            set
            {
                this.isActive = value;
                this.OnPropertyChanged("IsActive"); // NOXLATE
            }
        }
        #region Private methods

        /// <summary>
        /// Delegate to search for the assigned connector
        /// </summary>
        /// <param name="c">Conntector</param>
        /// <returns>True if found otherwise false</returns>
        private Boolean IsAssignedConnector(Connector c)
        {
            // Only the first assigned id is compared.
            return c.ConId == this.AssignedConnectors[0];
        }

        #endregion
    }
}
