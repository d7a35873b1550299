namespace Lorralor.Assemble.Visualization.UI.GtkSharp.Link
{
    /// <summary>
    /// Brush a control hands to the SVG renderer.
    /// </summary>
    public abstract class SVGBrushes
    {
        public abstract SVGBrushesTypes BrushType { get; }
    }
}
