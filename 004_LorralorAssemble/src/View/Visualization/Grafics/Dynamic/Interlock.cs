/*
 * Draws an interlock with two brushes driven by one connector value. Registration binds the
 * connector whose id equals the first assigned id, and every value change recolors IsActive1 and
 * IsActive2 so that at most one of them leaves the gray no-value color.
 */
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    using System;
    using System.Linq;
    using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

    using Lorralor.Assemble.Model.Serializer;

    using Lorralor.Assemble.ViewModel.Visualization;

    public class Interlock : DynamicOutputControl
    {
        #region fields

        private Connector valueConnector;

        private SVGBrushes isActive1;

        private SVGBrushes isActive2;

        #endregion

        #region Constructors

        public Interlock()
            : base(VisualizationControl.InterlockTypeName)
        {
            // Replaces the inherited no-value color with gray before both brushes are set from it,
            // so the starting look and every later reset use gray.
            this.NoValueColor = new SVGSolidColorBrush(DynamicControl._grayBrush);

            this.IsActive1 = this.NoValueColor;
            this.IsActive2 = this.NoValueColor;
            this.CheckConfigType = false;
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
            if (this.AssignedConnectors.Count < 1)
            {
                return;
            }

            // No matching connector leaves null, and this port is skipped.
            this.valueConnector = c.Connectors.SingleOrDefault(this.IsAssignedConnector);
            if (this.valueConnector == null)
            {
                return;
            }
            this.valueConnector.ValueChanged += this.OnValueChanged;
            // Draws the value present at registration; later values come through OnValueChanged.
            this.UpdateState(this.valueConnector.Value);
            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        private void OnValueChanged(object c, EventArgs d)
        {
            this.UpdateState(this.valueConnector.Value);
            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        /// <summary>
        /// A positive value sets IsActive2 to OffColor, zero or a negative value sets IsActive1 to
        /// OnColor, and a missing value leaves both gray. Example: 3 gives gray and OffColor; 0
        /// gives OnColor and gray.
        /// </summary>
        private void UpdateState(double? c)
        {
            // Both brushes are reset first, which raises their notifications on every update even
            // when the final brush is unchanged.
            this.IsActive1 = this.NoValueColor;
            this.IsActive2 = this.NoValueColor;

            if (c.HasValue)
            {
                if (c.Value > 0)
                {
                    this.IsActive2 = this.OffColor;
                }
                else
                {
                    this.IsActive1 = this.OnColor;
                }
            }
        }

        #endregion
        #region Properties

        public SVGBrushes IsActive1
        {
            get
            {
                return this.isActive1;
            }

            set
            {
                this.isActive1 = value;
                this.OnPropertyChanged("IsActive1");
            }
        }

        public SVGBrushes IsActive2
        {
            get
            {
                return this.isActive2;
            }

            set
            {
                this.isActive2 = value;
                this.OnPropertyChanged("IsActive2");
            }
        }

        public override void Dispose()
        {
            if (this.valueConnector != null)
            {
                // Unsubscribing stops the connector from calling back into a disposed control.
                this.valueConnector.ValueChanged -= this.OnValueChanged;
                this.valueConnector = null;
            }

            base.Dispose();
        }
        #endregion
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
