/*
 * Reads a window of a byte array in sequence: start marks where the window begins, offset is the
 * read cursor that every Get advances, and Position reports the cursor relative to start. GetShort
 * and GetInt build little-endian values from successive Get calls.
 */
namespace Lorralor.Assemble.Model.Communication.MBus
{
    public class ByteBuffer
    {

        private byte[] data;

        private int start;

        private int length;

        private int offset;

        public ByteBuffer(byte[] data, int s, int l)
        {
            this.data = data;
            start = s;
            length = l;
            offset = s;
        }
        public int Position()
        {
            return offset - start;
        }
        public int Length()
        {
            return length;
        }
        /// <summary>
        /// return current byte, forward one byte
        /// </summary>
        public byte Get()
        {
            offset++;      
            return data[offset-1];
        }
        public short GetShort()
        {
            byte[] returnValue = new byte[2];
            returnValue[0] = Get();
            returnValue[1] = Get();
            // The first byte read is the low byte, so 0x34 followed by 0x12 gives 0x1234.
            return (short)(returnValue[1] * 256 + returnValue[0]);
        }

        public int GetInt()
        {
            int returnValue = 0;
            byte[] b=new byte[4];
            b[0] = Get();
            b[1] = Get();
            b[2] = Get();
            b[3] = Get();
            for (int i = 0; i < 4; i++)
            {
                // Byte i is shifted left by i*8 bits, so the bytes 0x01 0x00 0x00 0x00 yield 1.
                returnValue |= (b[i] & 0xff) << (i << 3);
            }
            return returnValue;
        }
    }
}
