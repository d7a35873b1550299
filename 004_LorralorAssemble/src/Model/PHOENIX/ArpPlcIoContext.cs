/*
 * Maps one PLC process-data variable onto a byte region of a data page in unmanaged memory and
 * converts it to and from a double. ReadBytes copies the region into IoBuffer (and for BOOL pulls
 * out one bit into IoBit), then GetAsDouble decodes the buffer by DataType and optionally scales
 * and rounds it. In the other direction SetAsDouble un-scales and encodes into IoBuffer, and
 * WriteBytes copies it back, changing only one bit for BOOL. Multi-byte integers sit in the buffer
 * most significant byte first, REAL uses a six-byte slot with a status byte, and a linked Low
 * context supplies the lower half of double-width values. IoBuffer is the state shared between
 * these steps, so ReadBytes must precede the getters and the setters must precede WriteBytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Lorralor.Assemble.Model.PHOENIX
{
    public class ArpPlcIoContext
    {
        // PLC Name
        public string NodeIdName { get; private set; }

        public IntPtr GdsBuffer { get; private set; }

        /// <summary>
        /// Byte distance of this variable's region from the start of whatever data page is passed
        /// to ReadBytes or WriteBytes.
        /// </summary>
        public int Offset { get; private set; }
        /// <summary>
        /// Bit within the first byte of the region; only ReadBytes and WriteBytes use it, and only
        /// when DataType is BOOL.
        /// </summary>
        public int BitOffset { get; private set; }

        public ArpPlcDataTypes DataType { get; private set; }

        public int DataCount { get; private set; }

        /// <summary>
        /// Cached bit value for BOOL: ReadBytes fills it from BitOffset, SetAsDouble sets it,
        /// WriteBytes merges it into the page byte.
        /// </summary>
        public bool IoBit { get; private set; }

        /// <summary>
        /// Local copy of the region, sized once in the constructor as element count times the
        /// per-type size from DataTypeSize.
        /// </summary>
        public byte[] IoBuffer { get; private set; }

        public double ScaleFromMin { get; private set; }
        public double ScaleFromMax { get; private set; }
        public double ScaleToMin { get; private set; }
        public double ScaleToMax { get; private set; }
        /// <summary>
        /// When true, GetAsDouble maps raw values from the ScaleFrom range to the ScaleTo range,
        /// and SetAsDouble maps them back.
        /// </summary>
        public bool IsScaling { get; private set; }

        public bool IsComPort { get; private set; }
        /// <summary>
        /// Decimal places GetAsDouble rounds to after scaling; SetAsDouble always rounds to zero
        /// places instead.
        /// </summary>
        public int Digits { get; private set; }
        /// <summary>
        /// Makes the INT, UINT and WORD reads (without Low) report a high byte of 0x80 as an error,
        /// using the low byte as the code.
        /// </summary>
        public bool Check8000 { get; set; }
        public int Timeout { get; set; }

        public byte LastRead { get; set; }

        public byte LastWrite { get; set; }

        public long LastReadTicks { get; set; }


        /// <summary>
        /// Context holding the lower half of a value split over two variables; when it is set, the
        /// integer reads combine both buffers into a value twice as wide.
        /// </summary>
        public ArpPlcIoContext Low { get; set; }

        public ArpPlcIoContext Inp { get; set; }

        public ArpPlcIoContext Out { get; set; }

        public ArpPlcIoContext Reset { get; set; }

        // Byte direkt als Bit interpretieren
        public ArpPlcIoContext(string nodeIdName, IntPtr gdsBuffer, IntPtr offset, IntPtr bitOffset, double scaleToMin, double scaleToMax)
        {
            NodeIdName = nodeIdName;
            GdsBuffer = gdsBuffer;

            // ToInt32 throws OverflowException if the pointer value does not fit in 32 bits.
            Offset = offset.ToInt32();
            BitOffset = bitOffset.ToInt32();
            DataType = ArpPlcDataTypes.BOOL;

            // alloc buffer space for later read or write of the io data region
            IoBuffer = new byte[1];
            // With IsScaling false, the bit is never run through ScaleDoubleValue; GetAsBoolean
            // and GetAsDouble return ScaleToMin or ScaleToMax directly.
            DataCount = 1;

            IsComPort = false;
            IsScaling = false;

            ScaleFromMin = 0.0;
            ScaleFromMax = 1.0;
            ScaleToMin = scaleToMin;
            ScaleToMax = scaleToMax;

            Check8000 = false;
        }


        // any
        public ArpPlcIoContext(
            string portName, IntPtr gdsBuffer, IntPtr offset,
            ArpPlcDataTypes dataType, int dataCount, int digits,
            double scaleFromMin, double scaleFromMax,
            double scaleToMin, double scaleToMax)
        {
            NodeIdName = portName;
            GdsBuffer = gdsBuffer;

            Offset = offset.ToInt32();
            DataType = dataType;
            DataCount = dataCount;

            // alloc buffer space for later read or write of the io data region
            IoBuffer = new byte[dataCount * DataTypeSize(DataType)];

            ScaleFromMin = scaleFromMin;
            ScaleFromMax = scaleFromMax;
            ScaleToMin = scaleToMin;
            ScaleToMax = scaleToMax;

            // Scaling is switched off only when the raw range equals the target range; for example
            // 0..27648 to 0..10 turns it on.
            IsScaling = ScaleFromMax != ScaleToMax || ScaleToMin != ScaleFromMin;
            IsComPort = false;
            Digits = digits;

        }

        /// <summary>
        /// Builds a context with no scaling; the Scale properties stay at zero, and isComPort only
        /// sets the flag.
        /// </summary>
        public ArpPlcIoContext(
            string portName, IntPtr gdsBuffer, IntPtr offset,
            ArpPlcDataTypes dataType, int dataCount, int digits,
            bool isComPort = false)
        {
            NodeIdName = portName;
            GdsBuffer = gdsBuffer;

            Offset = offset.ToInt32();
            DataType = dataType;
            DataCount = dataCount;

            // alloc buffer space for later read or write of the io data region
            IoBuffer = new byte[dataCount * DataTypeSize(DataType)];

            IsScaling = false;

            Digits = digits;
            IsComPort = isComPort;
        }
        /// <summary>
        /// Reads bit number bit counted across the whole buffer, e.g. bit 10 is byte 1, bit 2; a
        /// bit past the end yields ScaleToMin rather than throwing.
        /// </summary>
        public double GetAsBoolean(int bit)
        {
            var bytePos = bit / 8;
            if (bytePos < IoBuffer.Length)
            {
                var bitPos = bit % 8;
                if (GetBit(IoBuffer[bytePos], bitPos))
                {
                    return ScaleToMax;
                }
            }
            

            return ScaleToMin;
        }

        /// <summary>
        /// Decodes element index of IoBuffer into a double, reporting PLC error codes through
        /// errorCode; scaling is skipped when an error was found so the raw value comes back.
        /// </summary>
        public double GetAsDouble(out int errorCode, int index = 0)
        {
            errorCode = 0;
            double value = 0.0;
            switch (DataType)
            {
                case ArpPlcDataTypes.BOOL:
                    // BOOL uses the bit cached by ReadBytes, not the buffer, so BitOffset is
                    // honoured.
                    value = IoBit ? ScaleToMax : ScaleToMin;
                    break;

                case ArpPlcDataTypes.INT:
                    if (Low == null)
                    {
                        if (Check8000)
                        {
                            value = BitConverter.ToInt16(Get2BytesCheck8000(index, ref errorCode), 0);
                        }
                        else
                        {
                            value = BitConverter.ToInt16(Get2Bytes(index), 0);
                        }
                        
                    }
                    else
                    {
                        // With Low set, the value is 32-bit: this context supplies the high word
                        // and Low the low word.
                        value = BitConverter.ToInt32(Get4HiLo(index), 0);
                    }
                    break;

                case ArpPlcDataTypes.UINT:
                case ArpPlcDataTypes.WORD:
                    if (Low == null)
                    {
                        if (Check8000)
                        {
                            value = BitConverter.ToUInt16(Get2BytesCheck8000(index, ref errorCode), 0);
                        }
                        else
                        {
                            value = BitConverter.ToUInt16(Get2Bytes(index), 0);
                        }
                    }
                    else
                    {
                        value = BitConverter.ToUInt32(Get4HiLo(index), 0);
                    }
                    break;

                case ArpPlcDataTypes.SINT:
                    if (Low == null)
                    {
                        value = GetSByte(index);
                    }
                    else
                    {
                        // With Low set, this byte is the high byte and Low's byte the low byte of
                        // a 16-bit value.
                        value = BitConverter.ToInt16(Get2HiLo(index), 0);
                    }
                    break;
                case ArpPlcDataTypes.REAL:
                    // REAL is the only type whose decode can set errorCode even when Check8000 is
                    // false.
                    value = GetFloat(ref errorCode, index);
                    break;
                // The default label can sit among the cases; it still only catches types that no
                // other case lists, such as BYTE and USINT.
                default:
                    if (Low == null)
                    {
                        value = GetByte(index);
                    }
                    else
                    {
                        value = BitConverter.ToUInt16(Get2HiLo(index), 0);
                    }
                    break;

                case ArpPlcDataTypes.DWORD:
                case ArpPlcDataTypes.TIME:
                case ArpPlcDataTypes.UDINT:
                    if (Low == null)
                    {
                        value = BitConverter.ToUInt32(Get4Bytes(index), 0);
                    }
                    else
                    {
                        value = BitConverter.ToUInt64(Get8HiLo(index), 0);
                    }
                    break;
                case ArpPlcDataTypes.LWORD:
                case ArpPlcDataTypes.ULINT:
                    value= BitConverter.ToUInt64(Get8Bytes(index), 0);
                    break;

                case ArpPlcDataTypes.DINT:
                    if (Low == null)
                    {
                        value = BitConverter.ToInt32(Get4Bytes(index), 0);
                    }
                    else
                    {
                        value = BitConverter.ToInt64(Get8HiLo(index), 0);
                    }
                    break;

                case ArpPlcDataTypes.LINT:
                case ArpPlcDataTypes.LTIME:
                case ArpPlcDataTypes.LDATE:
                case ArpPlcDataTypes.LTOD:
                case ArpPlcDataTypes.LDT:
                    value = BitConverter.ToInt64(Get8Bytes(index), 0);
                    break;
            }

            // Example: raw 13824 with range 0..27648 mapped to 0..10 and Digits 2 gives 5.
            if (errorCode == 0 && IsScaling)
            {
                value = ScaleDoubleValue(value, ScaleFromMin, ScaleFromMax, ScaleToMin, ScaleToMax, Digits);
            }

            return value;
        }


        /// <summary>
        /// Encodes value into element index of IoBuffer; the casts truncate toward zero and give
        /// unspecified results for values outside the target type's range, and nothing reaches the
        /// page until WriteBytes.
        /// </summary>
        public void SetAsDouble(double value, int index = 0)
        {
            if (IsScaling)
            {
                // The reverse mapping uses ScaleTo as the source range and rounds to whole
                // numbers, so 5 with 0..10 mapped to 0..27648 gives 13824.
                value = ScaleDoubleValue(value, ScaleToMin, ScaleToMax, ScaleFromMin, ScaleFromMax, 0);
            }

            switch (DataType)
            {
                case ArpPlcDataTypes.BOOL:
                    // A BOOL becomes true for any value above ScaleToMin; with 0 and 24, writing
                    // 24 sets the bit and 0 clears it.
                    IoBit = value > ScaleToMin;
                    break;
                case ArpPlcDataTypes.UINT:
                case ArpPlcDataTypes.WORD:
                    SetUShort((ushort)value, index);
                    break;

                case ArpPlcDataTypes.INT:
                    SetShort((short)value, index);
                    break;

                case ArpPlcDataTypes.SINT:
                    SetSByte((sbyte)value, index);
                    break;
                case ArpPlcDataTypes.REAL:
                    SetFloat((float)value, index);
                    break;
                default:
                    SetByte((byte)value, index);
                    break;
                case ArpPlcDataTypes.DWORD:
                case ArpPlcDataTypes.TIME:
                case ArpPlcDataTypes.UDINT:
                    SetUInt((uint)value, index);
                    break;
                case ArpPlcDataTypes.ULINT:
                case ArpPlcDataTypes.LWORD:
                    SetULong((ulong)value, index);
                    break;

                case ArpPlcDataTypes.DINT:
                    SetInt((int)value, index);
                    break;

                case ArpPlcDataTypes.LINT:
                case ArpPlcDataTypes.LTIME:
                case ArpPlcDataTypes.LDATE:
                case ArpPlcDataTypes.LTOD:
                case ArpPlcDataTypes.LDT:
                    SetLong((long)value, index);
                    break;
            }

        }

        /// <summary>
        /// Copies IoBuffer.Length bytes starting at the page address plus Offset, one byte at a
        /// time through Marshal.ReadByte.
        /// </summary>
        public void ReadBytes(IntPtr readDataBufferPage)
        {
            long ofs = readDataBufferPage.ToInt64() + Offset;
            for (var n=0; n < IoBuffer.Length; n++)
            {
                IoBuffer[n] = Marshal.ReadByte(new IntPtr(ofs + n));
            }

            if (DataType == ArpPlcDataTypes.BOOL)
            {
                IoBit = GetBit(IoBuffer[0], BitOffset);
            }
        }

        /// <summary>
        /// Writes the whole IoBuffer to the page address plus Offset; for BOOL the buffer is first
        /// refreshed from the page so only one bit changes.
        /// </summary>
        public void WriteBytes(IntPtr writeDataBufferPage)
        {
            long ofs = writeDataBufferPage.ToInt64() + Offset;
            if (DataType == ArpPlcDataTypes.BOOL)
            {
                // Reading the current page byte first keeps the other seven bits of the shared
                // byte unchanged.
                IoBuffer[0] = Marshal.ReadByte(new IntPtr(ofs)); // Byte zunaechst lesen
                IoBuffer[0] = SetBit(IoBuffer[0], BitOffset, IoBit); // Bit setzen/clearen
            }

            // Byte(s) zurueck schreiben
            for (var n = 0; n < IoBuffer.Length; n++)
            {
                Marshal.WriteByte(new IntPtr(ofs + n), IoBuffer[n]);
            }
        }

        // to over-come the overhead of BitConverter
        public byte GetByte(int index = 0)
        {
            return IoBuffer[index];
        }

        public sbyte GetSByte(int index = 0)
        {
            return (sbyte)IoBuffer[index];
        }

        public void SetByte(byte value, int index = 0)
        {
                IoBuffer[index] = value;
        }

        public void SetSByte(sbyte value, int index = 0)
        {
                IoBuffer[index] = (byte)value;
                
        }

        public void SetShort(short value, int index = 0)
        {

           Set2Bytes(BitConverter.GetBytes(value), index);
        }

        public void SetInt(int value, int index = 0)
        {
            Set4Bytes(BitConverter.GetBytes(value), index);
        }

        public void SetLong(long value, int index = 0)
        {
            Set8Bytes(BitConverter.GetBytes(value), index);
        }

        public void SetUShort(ushort value, int index = 0)
        {
                Set2Bytes(BitConverter.GetBytes(value), index);
        }

        public void SetUInt(uint value, int index = 0)
        {
                Set4Bytes(BitConverter.GetBytes(value), index);

        }

        public void SetULong(ulong value, int index = 0)
        {
                Set8Bytes(BitConverter.GetBytes(value), index);
        }

        public void SetFloat(float value, int index = 0)
        {
           SetFloatBytes(BitConverter.GetBytes(value),index);
        }

        /// <summary>
        /// A REAL slot is six bytes: four float bytes in the order BitConverter produced them, then
        /// a status byte that this clears to zero; the sixth byte is left untouched.
        /// </summary>
        public void SetFloatBytes(byte[] bytes, int index = 0)
        {
            var pos = index * 6;
            IoBuffer[pos] = bytes[0];
            IoBuffer[pos + 1] = bytes[1];
            IoBuffer[pos + 2] = bytes[2];
            IoBuffer[pos + 3] = bytes[3];
            IoBuffer[pos + 4] = 0;
        }

        public float GetFloat(ref int errorCode, int index = 0)
        {
            return BitConverter.ToSingle(GetFloatBytes(ref errorCode, index), 0);
        }

        /// <summary>
        /// The status byte at slot offset 4 becomes the error code, moved above 32768 when nonzero
        /// (status 3 gives 32771); the float bytes are returned unreversed.
        /// </summary>
        public byte[] GetFloatBytes(ref int errorCode, int index = 0)
        {
            var pos = index * 6;
            errorCode = IoBuffer[pos + 4];
            if (errorCode > 0)
            {
                errorCode += 32768;
            }
            return new[] { IoBuffer[pos], IoBuffer[pos + 1], IoBuffer[pos + 2], IoBuffer[pos + 3] };
        }

        public double GetDouble(ref int errorCode, int index = 0)
        {
            return BitConverter.ToSingle(GetDoubleBytes(ref errorCode, index), 0);
        }

        public byte[] GetDoubleBytes(ref int errorCode, int index = 0)
        {
            var pos = index * 6;
            errorCode = IoBuffer[pos + 4];
            if (errorCode > 0)
            {
                errorCode += 32768;

            }
            return new[] { IoBuffer[pos], IoBuffer[pos + 1], IoBuffer[pos + 2], IoBuffer[pos + 3] };
        }

        /// <summary>
        /// Reverses the big-endian pair so BitConverter on a little-endian host reads it correctly:
        /// buffer {0x01, 0x02} becomes {0x02, 0x01}, which ToInt16 reads as 258.
        /// </summary>
        public byte[] Get2Bytes(int index = 0)
        {
            var pos = index * 2;
            return new[] { IoBuffer[pos + 1], IoBuffer[pos] };
        }

        /// <summary>
        /// Buffer {0x80, 0x05} sets errorCode to 5; the bytes are still returned, and the caller
        /// then skips scaling.
        /// </summary>
        public byte[] Get2BytesCheck8000(int index ,ref int errorCode)
        {
            var pos = index * 2;
            if (IoBuffer[pos] == 0x80)
            {
                // PLC sends out 0x8000 for error;
                errorCode = IoBuffer[pos + 1];
            }
            return new[] { IoBuffer[pos + 1], IoBuffer[pos] };
        }

        public byte[] Get4Bytes(int index = 0)
        {
            var pos = index * 4;
            return new[] { IoBuffer[pos + 3], IoBuffer[pos + 2], IoBuffer[pos + 1], IoBuffer[pos] };
        }
        public byte[] Get8Bytes(int index = 0)
        {
            var pos = index * 8;
            return new[] { IoBuffer[pos + 7], IoBuffer[pos + 6], IoBuffer[pos + 5], IoBuffer[pos + 4], IoBuffer[pos + 3], IoBuffer[pos + 2], IoBuffer[pos + 1], IoBuffer[pos] };
        }

        /// <summary>
        /// Index is used as a byte position directly, because each half of this value is a single
        /// byte.
        /// </summary>
        public byte[] Get2HiLo(int index = 0)
        {
            var pos = index;
            return new[] { Low.IoBuffer[pos], IoBuffer[pos] };
        }

        /// <summary>
        /// Builds a little-endian 32-bit value with Low as the low word: this buffer {0x00, 0x01}
        /// and Low {0x00, 0x02} give 0x00010002, which is 65538.
        /// </summary>
        public byte[] Get4HiLo(int index = 0)
        {
            var pos = index * 2;
            return new[] { Low.IoBuffer[pos + 1], Low.IoBuffer[pos], IoBuffer[pos + 1], IoBuffer[pos] };
        }

        /// <summary>
        /// Same pattern as Get4HiLo with 32-bit halves: Low's four bytes become the low half and
        /// this buffer's four bytes the high half.
        /// </summary>
        public byte[] Get8HiLo(int index = 0)
        {
            var pos = index * 4;
            return new[] { Low.IoBuffer[pos + 3], Low.IoBuffer[pos + 2], Low.IoBuffer[pos + 1], Low.IoBuffer[pos + 0], IoBuffer[pos + 3], IoBuffer[pos + 2], IoBuffer[pos + 1], IoBuffer[pos] };
        }


        /// <summary>
        /// Inverse of Get2Bytes: the little-endian bytes from BitConverter are stored with the most
        /// significant byte first.
        /// </summary>
        public void Set2Bytes(byte[] bytes, int index = 0)
        {
            var pos = index * 2;
            IoBuffer[pos] = bytes[1];
            IoBuffer[pos + 1] = bytes[0];
        }

        public void Set4Bytes(byte[] bytes, int index = 0)
        {
            var pos = index * 4;
            IoBuffer[pos] = bytes[3];
            IoBuffer[pos + 1] = bytes[2];
            IoBuffer[pos + 2] = bytes[1];
            IoBuffer[pos + 3] = bytes[0];
        }

        public void Set8Bytes(byte[] bytes, int index = 0)
        {
            var pos = index * 8;
            IoBuffer[pos] = bytes[7];
            IoBuffer[pos + 1] = bytes[6];
            IoBuffer[pos + 2] = bytes[5];
            IoBuffer[pos + 3] = bytes[4];
            IoBuffer[pos + 4] = bytes[3];
            IoBuffer[pos + 5] = bytes[2];
            IoBuffer[pos + 6] = bytes[1];
            IoBuffer[pos + 7] = bytes[0];
        }

        /// <summary>
        /// Gives the bytes one element takes in IoBuffer; types not listed fall back to one byte.
        /// </summary>
        private static int DataTypeSize(ArpPlcDataTypes dataType)
        {
            switch (dataType)
            {
                case ArpPlcDataTypes.BOOL:
                case ArpPlcDataTypes.BYTE:
                case ArpPlcDataTypes.SINT:
                case ArpPlcDataTypes.USINT:
                    return 1;
                case ArpPlcDataTypes.INT:
                case ArpPlcDataTypes.UINT:
                case ArpPlcDataTypes.WORD:
                    return 2;
                case ArpPlcDataTypes.DINT:
                case ArpPlcDataTypes.UDINT:
                case ArpPlcDataTypes.DWORD:
                case ArpPlcDataTypes.TIME:
                    return 4;
                case ArpPlcDataTypes.REAL:
                    // REAL takes six bytes because its slot carries a status byte after the four
                    // float bytes, as the float accessors expect.
                    return 6;
                case ArpPlcDataTypes.LINT:
                case ArpPlcDataTypes.ULINT:
                case ArpPlcDataTypes.LWORD:
                case ArpPlcDataTypes.LTIME:
                case ArpPlcDataTypes.LDATE:
                case ArpPlcDataTypes.LTOD:
                case ArpPlcDataTypes.LDT:
                    return 8;
                default:
                    return 1;
            }
        }

        private static bool GetBit(byte value, int b)
        {
            return (value >> b & 1) == 1;
        }

        private static byte SetBit(byte value, int b, bool bit)
        {
            if (bit)
            {
                value = (byte) (value | (1 << b));
            }
            else
            {
                value = (byte) (value & ~(1 << b));
            }
            return value;
            
        }

        /// <summary>
        /// Clamps value into the from range, then maps it linearly, so 30000 with 0..27648 mapped
        /// to 0..10 gives 10; if fromMin equals fromMax only the clamped value is returned.
        /// </summary>
        private static double ScaleDoubleValue(
            double value,
            double fromMin, double fromMax,
            double toMin, double toMax)
        {
            var scaledValue = value;

            // clip
            if (scaledValue < fromMin)
            {
                scaledValue = fromMin;
            }

            if (scaledValue > fromMax)
            {
                scaledValue = fromMax;
            }

            var diffFrom = scaledValue - fromMin;
            var diffTo = fromMax - fromMin;

            // scale
            if (diffTo != 0)
            {
                var faktor = (toMax - toMin) / diffTo;
                scaledValue = diffFrom * faktor + toMin; //min to min
            }

            return scaledValue;
        }

        private static double ScaleDoubleValue(double value,
            double fromMin, double fromMax,
            double toMin, double toMax, int digits)
        {
            return Round(ScaleDoubleValue(value, fromMin, fromMax, toMin, toMax), digits);
        }

        /// <summary>
        /// Rounds half up: 1.25 with one digit gives Floor(13) / 10 = 1.3, while -1.25 gives
        /// Floor(-12) / 10 = -1.2.
        /// </summary>
        private static double Round(double value, int digits)
        {
            double p = Math.Pow(10, digits);
            return Math.Floor(value * p + 0.5) / p;
        }

        /// <summary>
        /// Sets every byte of the local buffer to the given value; the page is only changed by a
        /// later WriteBytes.
        /// </summary>
        public void FillIoBuffer(byte wert = 0)
        {
            for (var i=0; i<IoBuffer.Length; i++)
            {
               IoBuffer[i] = wert;
            }
        }
    }
}
