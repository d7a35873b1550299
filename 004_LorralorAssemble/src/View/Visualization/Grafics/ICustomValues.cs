/*
 * Exposes a control's list of ValueToText mappings for reading and replacing.
 */
using System.Collections.Generic;

using Lorralor.Assemble.View.Controls;

namespace Lorralor.Assemble.View.Visualization.Grafics
{
    public interface ICustomValues
    {
        List<ValueToText> CustomValues { get; set; }

    }

}
