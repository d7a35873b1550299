/*
 * Converts a control's extra objects to and from byte arrays, with a version-3 flag and a
 * compatibility setting.
 */
using System.Collections.Generic;

using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.View.Visualization.Grafics
{
    public interface ICustomObjects
    {
        List<byte[]> SerializedObjects();
        void DeserializeObjects(bool version3, List<byte[]> bytes);
        void SetSerializeCompatiblity(SerializeVersion version);
    }

}
