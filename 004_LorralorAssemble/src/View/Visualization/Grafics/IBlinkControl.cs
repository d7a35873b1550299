/*
 * Blink settings: brush target and colour, interval, an optional trigger value, and whether
 * blinking wakes the display.
 */
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.View.Visualization.Grafics
{
    public interface IBlinkControl
    {
        SVGBrushes BlinkProperty { get; set; }
        SVGBrushes BlinkColor { get; set; }
        double Interval { get; set; }
        double? BlinkValue { get; set; }
        bool WakeUpDisplay { get; set; }
    }
}
