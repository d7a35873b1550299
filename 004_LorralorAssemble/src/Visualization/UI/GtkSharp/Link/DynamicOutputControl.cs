using System.Collections.Generic;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.View.Visualization.Grafics;

namespace Lorralor.Assemble.Visualization.UI.GtkSharp.Link
{
    /// <summary>
    /// Dynamic control that shows its value as a colour: OnColor for an on value, OffColor for an
    /// off value, NoValueColor while there is none. The base writes and reads no entries of its
    /// own, so subclasses may hand it their list before or after reading.
    /// </summary>
    public class DynamicOutputControl : DynamicControl
    {
        public DynamicOutputControl(string textKeyName)
            : base(textKeyName)
        {
            NoValueColor = new SVGSolidColorBrush(_grayBrush);
            OnColor = new SVGSolidColorBrush(0, 128, 0);
            OffColor = new SVGSolidColorBrush(255, 0, 0);
        }

        public DynamicOutputControl(int dynamicControlName)
            : this(((GraficsContentTypes)dynamicControlName).ToString())
        {
        }

        public SVGBrushes NoValueColor { get; set; }
        public SVGBrushes OnColor { get; set; }
        public SVGBrushes OffColor { get; set; }

        public virtual void SetSerializeCompatiblity(SerializeVersion version)
        {
        }

        public virtual List<byte[]> SerializedObjects()
        {
            return new List<byte[]>();
        }

        public virtual void DeserializeObjects(bool version3, List<byte[]> bytes)
        {
        }
    }
}
