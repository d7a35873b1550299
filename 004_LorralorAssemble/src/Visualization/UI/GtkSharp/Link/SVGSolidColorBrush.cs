namespace Lorralor.Assemble.Visualization.UI.GtkSharp.Link
{
    /// <summary>
    /// Single-colour brush; Color is the SVG hex form RRGGBB.
    /// </summary>
    public class SVGSolidColorBrush : SVGBrushes
    {
        public SVGSolidColorBrush(byte r, byte g, byte b)
            : this(255, r, g, b)
        {
        }

        public SVGSolidColorBrush(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public SVGSolidColorBrush(SVGSolidColorBrush brush)
            : this(brush.A, brush.R, brush.G, brush.B)
        {
        }

        public static SVGSolidColorBrush FromArgb(uint argb)
        {
            return new SVGSolidColorBrush((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        public override SVGBrushesTypes BrushType
        {
            get { return SVGBrushesTypes.Solid; }
        }

        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public string Color
        {
            get { return R.ToString("X2") + G.ToString("X2") + B.ToString("X2"); }
        }
    }
}
