/*
 * Declares a stateless visualization element whose base text key is TextKeyNA.
 */
using Lorralor.Assemble.View.Visualization.Grafics;

namespace Lorralor.Assemble.View.Visualization.Grafics.Static
{
    public class VoltSensorSymbol : VisualizationControl
    {
        public VoltSensorSymbol()
            : base(TextKeyNA)
        {
        }
    }
}
