/*
 * Pairs a double Value with a Text string through plain properties that return exactly what was
 * set, with no notification.
 */
using System;

namespace Lorralor.Assemble.View.Controls
{
    public class ValueToText
    {


        private Double fValue;

        public Double Value
        {
            get { return fValue; }
            set { fValue = value; }
        }

        private String fText;

        public String Text
        {
            get { return fText; }
            set { fText = value; }
        }
    }
}
