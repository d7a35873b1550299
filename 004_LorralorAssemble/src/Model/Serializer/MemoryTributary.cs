using System.IO;

namespace Lorralor.Assemble.Model.Serializer
{
    /// <summary>
    /// Memory stream that stays growable when it starts from given bytes (position 0).
    /// </summary>
    public class MemoryTributary : MemoryStream
    {
        public MemoryTributary()
        {
        }

        public MemoryTributary(byte[] source)
        {
            Write(source, 0, source.Length);
            Position = 0;
        }
    }
}
