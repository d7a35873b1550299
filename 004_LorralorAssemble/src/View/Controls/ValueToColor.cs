/*
 * Pairs a double Value with an SVGBrushes Brush through plain get/set properties, with no
 * validation and no change notification.
 */
using System;
using Android.Graphics;

using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;


namespace Lorralor.Assemble.View.Controls
{
    public class ValueToColor
    {
        private Double fValue;
        private SVGBrushes fBrush;


        public Double Value
        {
            get { return fValue; }
            set { fValue = value; }
        }

        public SVGBrushes Brush
        {
            get { return fBrush; }
            set { fBrush = value; }
           
        }
    }
}
