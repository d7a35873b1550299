/*
 * Bit and byte helpers for reading and writing packed fields. Getters mask and shift a bit range
 * of a byte; the digit after "pos" is the position of the range's highest bit. The multi-byte
 * helpers convert between byte arrays and 16- or 32-bit integers in little-endian (LsbFirst) or
 * big-endian (MsbFirst) order, starting at a given index. Byte setters return the new value
 * because a byte passed by value cannot be changed in place, while the long setter works through
 * ref.
 */
namespace Lorralor.Assemble.Model.Common
{
    public static class Bits
    {
        public static bool IsBitSet(this byte b, int pos) 
        { 
            return ((b >> pos & 1) == 1); 
        }

        public static int GetBit(byte b, int pos) 
        { 
            return ((b >> pos) & 1); 
        }

        public static bool GetBool(this byte b, int pos) 
        { 
            return (((b >> pos) & 1) == 1); 
        }

        public static bool GetBool(long l, int pos) 
        { 
            return (((l >> pos) & 1) == 1); 
        }

        public static bool IsBitSet(short s, int pos) 
        { 
            return ((s >> pos & 1) == 1); 
        }

        public static bool IsBitSet(ushort s, int pos) 
        { 
            return ((s >> pos & 1) == 1); 
        }

        public static byte SetBit(this byte b, int pos, bool bit) 
        {
            if (bit)
                b |= (byte)(1 << pos); 
            else 
                b &= (byte)(~(1 << pos)); 

            return b;
        }

        public static void SetBit(ref long l, int pos, bool bit) 
        {
            if (bit)
                l |= ((long)1) << pos; 
            else 
                l &= ~(((long)1) << pos);
        }

        /// <summary>
        /// Reads 8 bits that straddle two bytes: the high bits of b1 from offset upward, followed
        /// by the low bits of b2. With offset 3, bits 7..3 of b1 become bits 4..0 and bits 2..0 of
        /// b2 become bits 7..5. The cast drops anything above bit 7.
        /// </summary>
        public static byte Get8from2(byte b1, byte b2, int offset)  
        { 
            return (byte)((b1 >> offset) + (b2 << (8 - offset))); 
        }

        /// <summary>
        /// b1 supplies bits 0..7 and the low two bits of b2 supply bits 8..9. For example, b1 5 and
        /// b2 3 give 5 + 768 = 773.
        /// </summary>
        public static int Get10from2(byte b1, byte b2) 
        { 
            return b1 + 256 * (b2 & (byte)3); 
        }

        public static byte Get4pos7(byte b1) 
        { 
            return (byte)((b1) >> 4); 
        }

        public static byte Get4pos0(byte b1) 
        { 
            return (byte)(b1 & (byte)15); 
        }

        public static byte Get3pos0(byte b1) 
        { 
            return (byte)(b1 & (byte)7); 
        }

        public static byte Get7Pos6(byte b1) 
        { 
            return (byte)(b1 & (byte)127); 
        }
        public static uint GetUintMsbFirst(byte[] data, int iMsb)
        {
            return (uint)data[iMsb + 3] + ((uint)data[iMsb + 2] << 8) + ((uint)data[iMsb + 1] << 16) + ((uint)data[iMsb] << 24);
        }
        public static uint GetUintLsbFirst(byte[] data, int iLsb)
        {
            return (uint)data[iLsb] + ((uint)data[iLsb + 1] << 8) + ((uint)data[iLsb + 2] << 16) + ((uint)data[iLsb + 3] << 24);
        }

        public static short GetShortLsbFirst(byte[] data, int iLsb)
        {
            return (short)(data[iLsb] + (data[iLsb + 1] << 8));
        }

        public static ushort GetUshortLsbFirst(byte[] data, int iLsb)
        {
            return (ushort)(data[iLsb] + (data[iLsb + 1] << 8));
        }

        /// <summary>
        /// Masks 224, 112, 96, 48 and 31 select bits 7..5, 6..4, 6..5, 5..4 and 4..0.
        /// </summary>
        public static byte Get3pos7(byte b1)
        {
            return ((byte)((b1 & (byte)224) >> 5));
        }

        public static byte Get3pos6(byte b1)
        {
            return ((byte)((b1 & (byte)112) >> 4));
        }

        public static byte Get2pos6(byte b1)
        {
            return ((byte)((b1 & (byte)96) >> 5));
        }

        public static byte Get2pos5(byte b1)
        {
            return ((byte)((b1 & (byte)48) >> 4));
        }

        public static byte Get5pos4(byte b1)
        {
            return ((byte)(b1 & (byte)31));
        }

        /// <summary>
        /// The cast truncates the double toward zero before the bits are packed.
        /// </summary>
        public static byte Set3pos(byte b1, double value, int pos)
        {

            return Set3pos(b1, (int)value, pos);
        }

        /// <summary>
        /// Shifts the low 3 bits of value so that the top one lands on pos. For example, value 5 at
        /// pos 7 adds 160. The code adds instead of ORing, so the target bits must be clear
        /// beforehand or the sum carries into higher bits.
        /// </summary>
        public static byte Set3pos(byte b1, int value, int pos)
        {            
            b1 += (byte)((value & 7) << (pos - 2));
            return b1;
        }

        public static byte Set4pos(byte b1, double value, int pos)
        {
            return Set4pos(b1, (int)value, pos);
        }

        /// <summary>
        /// Same as Set3pos but with 4 bits: value 9 at pos 7 adds 144.
        /// </summary>
        public static byte Set4pos(byte b1, int value, int pos)
        {
            b1 += (byte)((value & 15) << (pos - 3));
            return b1;
        }

        public static void SetShortLsbFirst(byte[] userData, int lsb, short  figval)
        {
            userData[lsb] = (byte)figval;
            figval >>= 8;
            userData[lsb + 1] = (byte)figval;
        }

        public static void SetUintLsbFirst(byte[] userData, int lsb, uint figval)
        {
            userData[lsb] = (byte)figval;
            figval >>= 8;
            userData[lsb + 1] = (byte)figval;
            figval >>= 8;
            userData[lsb + 2] = (byte)figval;
            figval >>= 8;
            userData[lsb + 3] = (byte)figval;
        }

        /// <summary>
        /// Despite its name, lsb is the start index, and it receives the most significant byte.
        /// 0x01020304 is written as 01 02 03 04.
        /// </summary>
        public static void SetUintMsbFirst(byte[] userData, int lsb, uint figval)
        {
            userData[lsb + 3] = (byte)figval;
            figval >>= 8;
            userData[lsb + 2] = (byte)figval;
            figval >>= 8;
            userData[lsb + 1] = (byte)figval;
            figval >>= 8;
            userData[lsb] = (byte)figval;
        }

    }
}
