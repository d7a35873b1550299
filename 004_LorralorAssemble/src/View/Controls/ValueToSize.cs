/*
 * Maps a value to a height by linear conversion from the range MinValueHeight..MaxValueHeight to
 * the range MinToHeight..MaxToHeight. All four bounds are optional. GetHeight converts only when
 * IsActive reports every bound set; otherwise it returns 0.0.
 */
using Android.Graphics;

using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;
using System;

namespace Lorralor.Assemble.View.Controls
{
    public class ValueToSize
    {
        public Double? MinToHeight { get; set; }

        public Double? MaxToHeight { get; set; }

        public Double? MinValueHeight { get; set; }

        public Double? MaxValueHeight { get; set; }

        /// <summary>
        /// True only when all four bounds are non-null; the nested checks amount to one AND of four
        /// tests.
        /// </summary>
        public Boolean IsActive
        {
            get 
            {
                if (MinToHeight != null)
                {
                    if (MinValueHeight != null)
                    {
                        if (MaxToHeight != null)
                        {
                            if (MaxValueHeight != null)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
        }

        public Double GetHeight(Double value)
        {
            if (IsActive)
            {
                return Lorralor.Assemble.Model.Compatibility.MathMfc.ConvertLinear(value, MinValueHeight.Value, MaxValueHeight.Value, MinToHeight.Value, MaxToHeight.Value, 0);
            }
            // Any unset bound yields 0.0 whatever the input, and the .Value reads above are never
            // reached with a null bound.
            return 0.0;
        }
    }
}
