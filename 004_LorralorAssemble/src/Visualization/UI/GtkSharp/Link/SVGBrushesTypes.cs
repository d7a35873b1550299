/*
 * Distinguishes solid brushes from linear and radial gradient brushes.
 */
namespace Lorralor.Assemble.Visualization.UI.GtkSharp.Link
{
	public enum SVGBrushesTypes
	{
		Solid = 0,
		LinearGradient = 1,
		RadialGradient = 2
	}
}
