using System;
using System.Collections.Generic;
using Lorralor.Assemble.View.Visualization.Grafics;

namespace Lorralor.Assemble.ViewModel.Visualization
{
    /// <summary>
    /// One item of a visualization page: the kind of control, its place and visibility, the port
    /// it shows (FBGuid, FBAddress) with the connectors assigned to it, and the control's own
    /// settings as written by its SerializedObjects.
    /// </summary>
    public class Visualizationitem
    {
        public int Key { get; set; }
        public GraficsContentTypes ContentType { get; set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int ZIndex { get; set; }
        public int? Index { get; set; }
        public bool VisibleMobil { get; set; }
        public bool VisibleTouch { get; set; }
        public bool VisibleExpert { get; set; }
        public string FBGuid { get; set; }
        public ushort FBAddress { get; set; }
        public Guid HoverItemID { get; set; }
        public List<byte> AssignedConnectors { get; } = new List<byte>();
        public List<byte[]> CustomObjects { get; } = new List<byte[]>();
    }
}
