/*
 * Types that write themselves to a stream and read themselves back through SerializeMfc.
 */
using System.IO;

namespace Lorralor.Assemble.Model.Serializer
{
    public interface ISerializeMfc
    {
        void Serialize(SerializeMfc serializer, Stream stream);
        void DeSerialize(SerializeMfc serializer, Stream stream);
    }
}
