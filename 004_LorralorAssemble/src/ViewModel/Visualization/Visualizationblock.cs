using System.Collections.Generic;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.ViewModel.Visualization
{
    /// <summary>
    /// One visualization page of a function block with its items.
    /// </summary>
    public class Visualizationblock
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public int? Index { get; set; }
        public bool VisibleMobil { get; set; }
        public bool VisibleTouch { get; set; }
        public SVGSolidColorBrush BackgroundColor { get; set; }
        public List<Visualizationitem> VisualizationItems { get; } = new List<Visualizationitem>();
        public bool IsLoaded { get; set; }
    }
}
