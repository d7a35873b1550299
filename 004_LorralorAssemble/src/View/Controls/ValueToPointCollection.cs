/*
 * Pairs a double Value with a Points string through plain properties. The string is stored exactly
 * as given, neither parsed nor checked, and no change is announced.
 */
using System;

namespace Lorralor.Assemble.View.Controls
{
    public class ValueToPointCollection
    {
        private Double fValue;

        public Double Value
        {
            get { return fValue; }
            set { fValue = value; }
        }


        private String fPoints;

        public String Points
        {
            get { return fPoints; }
            set
            {
                fPoints = value;
            }
        }
    }
}
