/*
 * A growable byte buffer over a MemoryStream that appends values most-significant byte first, plus
 * static helpers that read big-endian integers from plain arrays and compare or hash arrays by
 * content. Each write appends at the stream position, which the constructors and ToString leave at
 * the end. Array, Equals and GetHashCode work on a fresh copy from ToArray.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils
{
    using System;
    using System.IO;
    using System.Text;

    public class ByteArray
    {
        private MemoryStream _byteStream;

        public ByteArray(int capacity)
        {
            _byteStream = new MemoryStream(capacity);
        }

        /// <summary>
        /// Writing the array leaves the position at its end, so later Add calls append after the
        /// copied bytes.
        /// </summary>
        public ByteArray(byte[] array)
        {
            _byteStream = new MemoryStream(array.Length);
            _byteStream.Write(array, 0, array.Length);
        }

        public static UInt32 GetUint(byte[] bytes, int ind)
        {
            // Big-endian read of four bytes starting at ind, for example 00 00 01 02 gives 258.
            // ind+3 must be inside the array.
            return ((UInt32)bytes[ind] << 24) + ((UInt32)bytes[ind + 1] << 16) + ((UInt32)bytes[ind + 2] << 8) + bytes[ind + 3];
        }

        public static Int16 GetShort(byte[] bytes, int pos)
        {
            // Big-endian read; 0xFF 0xFE becomes 0xFFFE, which the cast turns into -2.
            return (short)((bytes[pos] << 8) + bytes[pos + 1]);
        }

        /// <summary>
        /// The high byte is written first, so -2 appends 0xFF then 0xFE, which GetShort reads back
        /// as -2.
        /// </summary>
        public virtual void AddShort(Int16 i)
        {
            _byteStream.WriteByte((byte)(i >> 8));
            _byteStream.WriteByte((byte)(i & 0xFF));
        }

        public virtual void AddUshort(UInt16 i) 
        {
            _byteStream.WriteByte((byte)(i >> 8));
            _byteStream.WriteByte((byte)(i & 0xFF));
        }

        /// <summary>
        /// The result is big-endian, so GetUint on it restores i.
        /// </summary>
        public static byte[] FromUint(UInt32 i)
        {
            return new byte[] { (byte)(i >> 24), (byte)(i >> 16), (byte)(i >> 8), (byte)i };
        }

        public virtual void AddUInt(UInt32 i)
        {
            byte[] bytes = FromUint(i);
            _byteStream.Write(bytes, 0, bytes.Length);
        }

        public virtual void AddBytes(byte[] bytes)
        {
            _byteStream.Write(bytes, 0, bytes.Length);
        }

        public virtual void AddByte(byte b)
        {
            _byteStream.WriteByte(b);
        }

        public virtual byte[] Array
        {
            get { return _byteStream.ToArray(); }
        }

        /// <summary>
        /// Each byte is added after a four-bit left shift, so {0x01, 0x02} gives 0x12. Older bits
        /// overflow out of the 32-bit value on long arrays. An empty array gives 0.
        /// </summary>
        public static int GetHashCode(byte[] bytes)
        {
            int hash = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                hash = (hash << 4) + bytes[i];
            }
            return hash;
        }

        /// <summary>
        /// The reference check comes first, so two nulls compare equal, while one null compares
        /// unequal.
        /// </summary>
        public static bool GetEquals(byte[] a1, byte[] a2)
        {
            if (a1 == a2)
                return true;
            if (a1 == null || a2 == null)
                return false;
            if (a1.Length != a2.Length)
                return false;
            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                    return false;
            }
            return true;
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder("[");
            // Resetting to 0 and reading every byte leaves the position at the end, so appends
            // after ToString still go to the tail. The output looks like "[0x01, 0xFF]".
            _byteStream.Position = 0;
            for (int i = 0; i < _byteStream.Length; i++)
            {
                if (i != 0)
                {
                    sb.Append(", ");
                }
                sb.Append(string.Format("0x{0:X2}", (uint)_byteStream.ReadByte()));
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Content comparison works against either a raw byte[] or another ByteArray, and any other
        /// type is unequal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            if (obj is byte[])
                return GetEquals(_byteStream.ToArray(), (byte[])obj);
            if (obj is ByteArray)
                return GetEquals(_byteStream.ToArray(), ((ByteArray)obj)._byteStream.ToArray());
            return false;
        }

        public override int GetHashCode()
        {
            return GetHashCode(_byteStream.ToArray());
        }
    }
}
