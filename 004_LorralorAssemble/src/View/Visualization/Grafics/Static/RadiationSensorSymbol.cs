/*
 * Static symbol control with no members of its own; its base receives
 * VisualizationControl.TextKeyNA.
 */
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.View.Visualization.Grafics.Static
{
	public class RadiationSensorSymbol : VisualizationControl
	{
        public RadiationSensorSymbol() : base(VisualizationControl.TextKeyNA)
        {
        }
    }
}
