/*
 * Holds a four-byte EnOcean identifier as a byte array, converts it to and from uint through
 * ByteArray helpers, and compares by content. Hashing and equality both go to ByteArray over the
 * same array, so equal ids give equal hashes and the type can be used as a dictionary key.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Address
{
    using System;
    using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;

    public class EnoceanId
    {
        private byte[] idBytes;

        public EnoceanId(byte[] from)
        {
            // The array is stored by reference and ToBytes hands back the same array, so changing
            // its bytes also changes this id, its hash and its text form.
            idBytes = from;
        }

        public static EnoceanId FromByteArray(byte[] array, int startPos)
        {
            // Copies four bytes starting at startPos; fewer than four bytes from that position
            // throw IndexOutOfRangeException.
            return new EnoceanId(new byte[] { array[startPos], array[startPos + 1], array[startPos + 2], array[startPos + 3] });
        }

        public static EnoceanId MultiCast = FromUint(0xFFFFFFFF);

        public static EnoceanId Empty = FromUint(0x00000000);

        public static EnoceanId FromUint(uint idInt)
        {
            return new EnoceanId(ByteArray.FromUint(idInt));
        }

        public UInt32 ToUint()
        {
            return ByteArray.GetUint(idBytes, 0);
        }

        public virtual Byte[] ToBytes()
        {
            return idBytes;
        }

        public override String ToString()
        {
            // Needs at least four bytes; for example, bytes 01 A2 03 FF give "01a203ff".
            return String.Format("{0:x2}{1:x2}{2:x2}{3:x2}", idBytes[0], idBytes[1], idBytes[2], idBytes[3]);
        }

        public override Int32 GetHashCode()
        {
            Int32 prime = 31;
            Int32 result = 1;
            result = prime * result + ByteArray.GetHashCode(idBytes);
            return result;
        }

        public override Boolean Equals(Object obj)
        {
            if (this == obj)
                return true;
            if (obj == null)
                return false;
            // The exact type check means a subclass instance with the same bytes never counts as
            // equal.
            if (GetType() != obj.GetType())
                return false;
            EnoceanId other = (EnoceanId)obj;
            return ByteArray.GetEquals(idBytes, other.idBytes);
        }
    }
}
