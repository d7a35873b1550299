using System;
using System.IO;
using System.Reflection;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.ViewModel.Common;
using Lorralor.Assemble.Model.Compatibility;
namespace Lorralor.Assemble.Model.Serializer
{
    /// <summary>
    /// Provides methods that serialize objects as a byte/XML stream or deserialize such streams back to objects.
    /// </summary>
    public class SerializeMfc
    {
        /// <summary>
        /// The numeric values index TypeElementSize and are never written to the stream. The stream
        /// carries no type tags, so the reader must already know the type the writer used.
        /// </summary>
        private enum SerialTypeCode : byte
        {
            Boolean = 0,
            Byte = 1,
            SByte = 2,
            Char = 3,
            UInt16 = 4,
            Int16 = 5,
            UInt32 = 6,
            Int32 = 7,
            UInt64 = 8,
            Int64 = 9,
            Single = 10,
            Double = 11,
            String = 12,
            Enum = 13,
            DateTime = 14,
            TimeSpan = 15,
            Object = 16,
            Reference = 17,
            SerializableList = 18,
            Array = 19,
            Custom = 20,
            Empty = 255
        }

        private bool bMfcOnly;

        public bool COPYMODE;

        public bool SERVERMODE;

        /// <summary>
        /// Initializes a new Serialize object.
        /// </summary>
        /// <param name="bMfcOnly">If the serializer should serialize properties that can be written as "public" MFC variables and methods or not.</param>
        public SerializeMfc(bool bMfcOnly)
        {
            this.bMfcOnly = bMfcOnly;
        }

        /// <summary>
        /// Gets whether the serializer was created in MFC-only mode.
        /// </summary>
        public bool MFCONLY
        {
            get { return bMfcOnly; }
        }

        /// <summary>
        /// Indexed by the numeric SerialTypeCode value, so the entries must stay in enum order. -1
        /// marks codes with no fixed width; those must never reach the fixed-width readers and
        /// writers, which reject lengths outside 1 to 8. The Single and Double entries give the
        /// mantissa width only; the info byte in front of it is extra.
        /// </summary>
        private int[] TypeElementSize = new int[] {
            1, 1, 1, // bool,  byte,  sbyte, 
            2, 2, 2, // char,  ushort,  short, 
            4, 4,    // uint,  int, 
            8, 8,    // ulong,  long, 
            4, 8,    // float,  double, 
           -1,       // string
           -1,       // Enum
            8, 8,    // Datetime, TimeSpan
           -1, -1,   // Object, Reference
           -1, -1,   // SerializableList, Array
           -1, -1    // Custom, reserved
        };

        /// <summary>
        /// Serializes an object to a Base64-encoded binary object string.
        /// </summary>
        /// <param name="obj">The object to be serialized.</param>
        public string SerializeBase64(object obj)
        {
            string strRes;
            using (MemoryTributary mt = new MemoryTributary())
            {
                Serialize(mt, obj);

                strRes = ConvertExt.ToBase64(mt.ToArray(), (int)mt.Length);
            }
            return strRes;
        }

        /// <summary>
        /// Deserializes an object from a Base64-encoded binary object string.
        /// </summary>
        /// <param name="strBase64">The Base64-encoded binary object string to be deserialized.</param>
        /// <param name="obj">The object in which the deserialized results are to be written.</param>
        public void DeserializeBase64(string strBase64, object obj)
        {
            using (MemoryTributary mt = new MemoryTributary(ConvertExt.FromBase64(strBase64)))
            {
                DeSerialize(mt, obj);
            }
        }

        /// <summary>
        /// Deserializes an object from a Base64-encoded binary object string.
        /// </summary>
        /// <param name="strBase64">The Base64-encoded binary object string to be deserialized.</param>
        /// <param name="type">The type to which to deserialize the binary object string.</param>
        public object DeserializeBase64(string strBase64, Type type)
        {
            object obj;
            using (MemoryTributary mt = new MemoryTributary(ConvertExt.FromBase64(strBase64)))
            {
                obj = DeSerialize(mt, type);
            }
            return obj;
        }


        /// <summary>
        /// Serializes a specified number of items to a stream.
        /// </summary>
        /// <param name="stream">The stream to receive the serialized count.</param>
        /// <param name="iCount">The number of iCount to serialize.</param>
        public void SerializeCount(Stream stream, uint iCount)
        {
            // Counts use the compressed format, so iCount must be below 0x3F000000 or equal to
            // uint.MaxValue, which is written as the single byte 0xFF.
            WriteCompressedUnsigned(stream, iCount);
        }

        /// <summary>
        /// Deserializes a byte array from a stream.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public byte[] DeSerializeByteArray(Stream stream)
        {

            uint length = ReadCompressedUnsigned(stream);

            // 0xFF is the null marker written by SerializeByteArray.
            if (length == uint.MaxValue)
                return null;

            int lengthx = (int)length;

            // Checked before allocating, so a corrupt length on a seekable stream fails without a
            // large allocation. Non-seekable streams skip this check and rely on the short-read
            // test below.
            EnsureRemaining(stream, lengthx);

            byte[] bytes = new byte[lengthx];

            // this inherently does not interrupt until it completes
            int retlength = stream.Read(bytes, 0, lengthx);

            if (retlength < lengthx)
                throw new System.Exception("Failed to read: " + retlength + " bytes. Expecting: " + length + " bytes");

            return bytes;
        }

        /// <summary>
        /// Deserializes a 16-bit unsigned integer from a stream using the serializer's encoding.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public ushort DeSerializeUshort(Stream stream)
        {
            return (ushort)DeSerializeValue(stream, 2);
        }


        /// <summary>
        /// Deserializes a 16-bit unsigned integer from an array using the serializer's encoding.
        /// </summary>
        /// <param name="bytes">The array from which to read what was serialized.</param>
        public ushort DeSerializeUshort(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (ushort)DeSerializeValue(stream, 2);
            }
        }

        /// <summary>
        /// Deserializes a 16-bit signed integer (written by SerializeShort) from a stream.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public short DeSerializeInt16(Stream stream)
        {
            return (short)DeSerializeValue(stream, 2);
        }

        /// <summary>
        /// Deserializes a boolean from a stream using the serializer's encoding.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public bool DeSerializeBool(Stream stream)
        {
            // Any nonzero byte reads as true; the writers only emit 0 and 1.
            return stream.ReadByte() != 0;
        }


        /// <summary>
        /// Deserializes an double-precision floating point number from a stream using the serializer's encoding.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public double DeSerializeDouble(Stream stream)
        {
            // Reads the nine-byte layout of SerializeDouble and of the Double case of
            // SerializeValue: one info byte, then eight mantissa bytes, high byte first.
            byte inf = (byte)DeSerializeValue(stream, 1);
            return MathMfc.ConvertULong2Double(DeSerializeValue(stream, 8), inf);
        }

        /// <summary>
        /// Deserializes an double-precision floating point number from a stream using the serializer's compressed encoding.
        /// </summary>
        /// <param name="stream">The stream containing the serialized data.</param>
        public double DeSerializeDoubleCompressed(System.IO.Stream stream)
        {
            byte file8CF = (byte)stream.ReadByte();


            // Lead bytes 0 and 1 are the one-byte codes for 0.0 and 100.0; no payload follows
            // them.
            if (file8CF == 0)
                return 0;

            if (file8CF == 1)
                return 100;

            // Mirrors SerializeDoubleCompressed: bits 1 to 3 give the payload length, with 7
            // meaning 8, and bits 4 to 7 give info. The payload fills the low bytes of an
            // eight-byte buffer and the remaining bytes stay zero, which restores the trimmed high
            // bytes.
            byte length = (byte)((file8CF >> 1) & 7);

            if (length == 7)
                length = 8;

            int i;

            byte info = (byte)((file8CF >> 4) & 15);

            byte[] bytes = new byte[8];

            for (i = 0; i < length; i++)
            {
                stream.Read(bytes, i, 1);
            }

            return MathMfc.ConvertULong2Double(BitConverter.ToUInt64(bytes, 0), info);
        }

        /// <summary>
        /// Deserializes a 64-bit integer from a stream using the serializer's encoding.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public long DeSerializeLong(Stream stream)
        {
            return (long)DeSerializeValue(stream, 8);
        }


        /// <summary>
        /// Deserializes a 32-bit unsigned integer from a stream using the serializer's encoding.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public uint DeSerializeUint(Stream stream)
        {
            return (uint)DeSerializeValue(stream, 4);
        }


        /// <summary>
        /// Deserializes a 24-bit unsigned integer from a stream using the serializer's encoding.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public uint DeSerializeTotalSeconds(Stream stream)
        {
            // Three bytes, high byte first, so the result is at most 16777215.
            return (uint)DeSerializeValue(stream, 3);
        }


        /// <summary>
        /// Deserializes a datetime from a stream using the serializer's encoding.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public DateTime DeSerializeDateTime(Stream stream)
        {
            return new DateTime((long)DeSerializeValue(stream, 8));
        }

        /// <summary>
        /// Deserializes a 32-bit unsigned integer from an array using the serializer's encoding.
        /// </summary>
        /// <param name="bytes">The array from which to read what was serialized.</param>
        public uint DeSerializeUint(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (uint)DeSerializeValue(stream, 4);
            }
        }


        /// <summary>
        /// Deserializes a 32-bit integer from a stream using the serializer's encoding.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public int DeSerializeInt(Stream stream)
        {
            return (int)DeSerializeValue(stream, 4);
        }

        /// <summary>
        /// Deserializes a 32-bit integer from an array using the serializer's encoding.
        /// </summary>
        /// <param name="bytes">The array from which to read what was serialized.</param>
        public int DeSerializeInt(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (int)DeSerializeValue(stream, 4);
            }
        }


        /// <summary>
        /// Deserializes a 64-bit unsigned integer from a stream using the serializer's encoding.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public ulong DeSerializeULong(Stream stream)
        {
            return DeSerializeValue(stream, 8);
        }

        /// <summary>
        /// Deserializes a 64-bit unsigned integer from a byte array using the serializer's encoding.
        /// </summary>
        /// <param name="bytes">The array from which to read what was serialized.</param>
        public ulong DeSerializeULong(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return DeSerializeValue(stream, 8);
            }
        }


        /// <summary>
        /// Deserializes an integer indicatin that iCount of items from a stream using the serializer's encoding.
        /// </summary>
        /// <param name="stream">The stream from which to read what was serialized.</param>
        public uint DeSerializeCount(Stream stream)
        {
            // A single 0xFF byte returns uint.MaxValue.
            return ReadCompressedUnsigned(stream);
        }

        /// <summary>
        /// Deserializes an integer indicatin that iCount of items from an array using the serializer's encoding.
        /// </summary>
        /// <param name="bytes">The array from which to read what was serialized.</param>
        public uint DeSerializeCount(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return ReadCompressedUnsigned(stream);
            }
        }

        /// <summary>
        /// Serializes an integer indicatin that iCount of items using the serializer's encoding.
        /// </summary>
        /// <param name="iCount">An iCount of items.</param>
        public byte[] SerializeCount(uint iCount)
        {
            return SerializeCompressedUnsigned(iCount);
        }


        /// <summary>
        /// Serializes an object and returns the resulting bytes.
        /// </summary>
        /// <param name="obj">The object to be serialized.</param>
        public byte[] Serialize(object obj)
        {
            byte[] bytes;
            using (MemoryTributary stream = new MemoryTributary())
            {
                Serialize(stream, obj);
                bytes = stream.ToArray();
            }
            return bytes;
        }


        /// <summary>
        /// Serializes an object as a specified type and returns the resulting bytes.
        /// </summary>
        /// <param name="obj">The object to be serialized.</param>
        /// <param name="type">The type to which to serialize the object.</param>
        public byte[] Serialize(object obj, Type type)
        {
            byte[] bytes;
            using (MemoryTributary stream = new MemoryTributary())
            {
                Serialize(stream, obj, type);
                bytes = stream.ToArray();
            }
            return bytes;
        }

        /// <summary>
        /// Serializes a bool as a byte.
        /// </summary>
        /// <param name="value">The bool to be serialized.</param>
        /// <returns></returns>
        public byte SerializeBoolToByte(bool value)
        {
            if (value)
                return 0x01;

            return 0x00;
        }


        /// <summary>
        /// Serializes a bool using the serializer's encoding.
        /// </summary>
        /// <param name="value">The bool to be serialized.</param>
        public byte[] SerializeBool(bool value)
        {
            if (value)
                return new byte[] { 0x01 };

            return new byte[] { 0x00 };
        }


        /// <summary>
        /// Serializes a 32-bit unsigned integer using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeUint(uint value)
        {
            ulong ulValue = value;
            return Serialize(ulValue, 4);
        }

        /// <summary>
        /// Serializes a 32-bit integer using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeInt(int value)
        {
            // Cast through uint for the same reason: -1 becomes 0xFFFFFFFF, which fits four bytes,
            // and DeSerializeInt casts it back to -1.
            ulong ulValue = (uint)value;
            return Serialize(ulValue, 4);
        }


        /// <summary>
        /// Serializes a 24-bit unsigned integer using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeTotalSeconds(uint value)
        {
            ulong ulValue = value;
            // Only three bytes are written, so value must be below 16777216 (2^24).
            return Serialize(ulValue, 3);
        }


        /// <summary>
        /// Serializes a 16-bit unsigned integer using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeUshort(ushort value)
        {
            ulong ulValue = value;
            return Serialize(ulValue, 2);
        }

        /// <summary>
        /// Serializes a short using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeShort(short value)
        {
            // Cast through ushort so that -1 becomes 0xFFFF and fits the two-byte buffer; a
            // sign-extended ulong would not fit. DeSerializeInt16 casts back, restoring -1.
            ulong ulValue = (ushort)value;
            return Serialize(ulValue, 2);
        }


        /// <summary>
        /// Serializes a double using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeDouble(double value)
        {
            ulong ulValue = 0;
            byte info = MathMfc.ConvertDouble2ULong(value, out ulValue);
            // Same nine-byte layout as the Double case of SerializeValue: an info byte, then eight
            // mantissa bytes big-endian.
            return Serialize(info, ulValue);
        }

        /// <summary>
        /// Serializes a double using the compressed encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeDoubleCompressed(double value)
        {
            // 0.0 and 100.0 get the one-byte codes 0 and 1 with no payload. Both are exact in
            // float, so comparing with F literals matches the double values exactly.
            if (value == 0.0F)
                return new byte[] { 0 };

            if (value == 100.0F)
                return new byte[] { 1 };

            ulong vValue = 0;
            byte info = MathMfc.ConvertDouble2ULong(value, out vValue);

            // A nonzero value whose converted mantissa is zero is written the same way as 0.0 and
            // reads back as 0.
            if (vValue == 0)
                return new byte[] { 0 };

            byte[] bytes = BitConverter.GetBytes(vValue);

            // BitConverter gives the bytes in machine order, low byte first on little-endian
            // hardware. Trailing zero bytes are trimmed, leaving i significant bytes, and the loop
            // ends because vValue is nonzero. Example: 0x1234 gives 34 12 00 ... and i = 2.
            int i = bytes.Length - 1;
            while (bytes[i] == 0)
                i--;
            i++;

            // The count field has only three bits, so 7 stands for both 7 and 8 significant bytes
            // and always means eight payload bytes follow. length goes into the lead byte; length2
            // is the number of bytes actually copied.
            int length = i;
            if (length > 7)
                length = 7;


            int length2 = i;

            if (length2 == 7)
                length2 = 8;

            byte[] index = new byte[length2 + 1];
            // Lead byte layout: info in the high four bits, byte count in bits 1 to 3, bit 0
            // always clear. The count is at least 1 here, so the lead is never 0 or 1; those two
            // values stay reserved for 0.0 and 100.0. info must fit in four bits, because higher
            // bits are shifted out of the byte.
            index[0] = (byte)((info << 4) + (length << 1));

            int j;
            for (j = 0; j < length2; j++)
            {
                index[j + 1] = bytes[j];
            }

            return index;
        }


        /// <summary>
        /// Serializes a 64-bit integer using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeLong(long value)
        {
            // Eight bytes hold any long, so the plain reinterpreting cast is enough;
            // DeSerializeLong casts back.
            ulong ulValue = (ulong)value;
            return Serialize(ulValue, 8);
        }


        /// <summary>
        /// Serializes a 64-bit unsigned integer using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeUlong(ulong value)
        {
            ulong ulValue = value;
            return Serialize(ulValue, 8);
        }


        /// <summary>
        /// Serializes a byte using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeByte(byte value)
        {
            return new byte[] { value };
        }

        /// <summary>
        /// Serializes an 8-bit signed integer using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeSByte(sbyte value)
        {
            return new byte[] { (byte)value };
        }

        /// <summary>
        /// Serializes a DateTime using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeDateTime(System.DateTime value)
        {
            // Only Ticks are stored, not DateTimeKind, so DeSerializeDateTime returns a value of
            // kind Unspecified.
            ulong ulValue = (ulong)value.Ticks;
            return Serialize(ulValue, 8);
        }

        /// <summary>
        /// Serializes a TimeSpan using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeTimeSpan(System.TimeSpan value)
        {
            // Negative spans round-trip: the cast keeps all 64 bits and the reader casts back to
            // long.
            ulong ulValue = (ulong)value.Ticks;
            return Serialize(ulValue, 8);
        }

        /// <summary>
        /// Serializes a string using the serializer's encoding.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        public byte[] SerializeString(string value)
        {
            // null and the empty string both write the 0xFF marker and both read back as null. The
            // String case in SerializeValue writes a zero length for an empty string instead.
            if (string.IsNullOrEmpty(value))
                return SerializeCompressedUnsigned(uint.MaxValue);

            byte[] b = EncodingExt.ToByteArray(value);

            return ArrayExt.AddByteArrays(SerializeCompressedUnsigned((uint)b.Length), b);
        }


        /// <summary>
        /// Serializes an array of bytes.
        /// </summary>
        /// <param name="value">The bytes to be serialized.</param>
        public byte[] SerializeByteArray(byte[] value)
        {
            byte[] list;
            // null writes the 0xFF marker and DeSerializeByteArray returns null for it. An empty
            // array writes a zero count and reads back as an empty array.
            if (value != null)
            {
                list = SerializeCompressedUnsigned((uint)value.Length);
                list = ArrayExt.AddByteArrays(list, value);
            }
            else
                list = SerializeCompressedUnsigned(uint.MaxValue);
            return list;
        }


        /// <summary>
        /// Serializes an object to a stream.
        /// </summary>
        /// <param name="stream">A stream to receive serialized output.</param>
        /// <param name="obj">An object to be serialized.</param>
        public void Serialize(Stream stream, object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            // Uses the runtime type, so a derived instance is written with the derived type's
            // members and must be read into an instance of that same type.
            SerializeType(stream, obj, obj.GetType());
        }


        /// <summary>
        /// Serializes an object as a specified type to the stream provided.
        /// </summary>
        /// <param name="stream">A stream to receive serialized output.</param>
        /// <param name="obj">An object to be serialized.</param>
        /// <param name="type">The type as which to serialize the object.</param>
        public void Serialize(Stream stream, object obj, Type type)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            // The type must match exactly, so a derived instance is rejected. null passes this
            // check, but further down it is accepted only for string and array types.
            if ((obj != null) && (obj.GetType() != type))
            {
                throw new ArgumentException("The value parameter is not assignable from the Type type specified: " + type.Name + ".");
            }
            SerializeType(stream, obj, type);
        }


        /// <summary>
        /// Deserializes a string from a stream.
        /// </summary>
        /// <param name="stream">A stream</param>
        public string DeSerializeString(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            return DeSerializeStringValue(stream);
        }

        /// <summary>
        /// Deserializes an object from a stream.
        /// </summary>
        /// <param name="stream">A stream containing a serialized object.</param>
        /// <param name="type">The type to which to deserialize the object.</param>
        public object DeSerialize(Stream stream, Type type)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            object retvalue;
            // DoubleN is built here and reads itself through its own DeSerialize. All other types
            // go through the value path, which returns only primitives, enums, DateTime, TimeSpan,
            // strings and arrays. Class types throw there and need the overload that fills an
            // existing instance.
            if (type == typeof(Lorralor.Assemble.Model.Common.DoubleN))
            {
                Lorralor.Assemble.Model.Common.DoubleN Double = new Lorralor.Assemble.Model.Common.DoubleN();
                Double.DeSerialize(this, stream);
                retvalue = Double;
            }
            else
                retvalue = DeSerializeValue(stream, type);
            return retvalue;
        }

        /// <summary>
        /// Deserializes an object from a stream as a specified type.
        /// </summary>
        /// <param name="bytes">A byte array containing a serialized object.</param>
        /// <param name="type">The type to which to deserialize the object.</param>
        public object DeSerialize(byte[] bytes, Type type)
        {
            object value;
            using (MemoryTributary stream = new MemoryTributary(bytes))
            {
                value = DeSerialize(stream, type);
            }
            return value;
        }

        /// <summary>
        /// Deserializes an object from a stream into an existing instance of that type.
        /// </summary>
        /// <param name="bytes">A byte array containing a serialized object.</param>
        /// <param name="obj">The object in which to write the deserialized output.</param>
        public void DeSerialize(byte[] bytes, object obj)
        {
            using (MemoryTributary stream = new MemoryTributary(bytes))
            {
                DeSerialize(stream, obj);
            }
        }


        /// <summary>
        /// Deserializes an object from a stream into an existing instance of that type.
        /// </summary>
        /// <param name="stream">A stream containing a serialized object.</param>
        /// <param name="obj">The object in which to write the deserialized output.</param>
        public void DeSerialize(Stream stream, object obj)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            // Only class, list and custom types are accepted; a boxed value type passed as obj
            // throws NotSupportedException.
            DeSerializeReference(stream, obj, obj.GetType());
        }

        /// <summary>
        /// Serializes an object as its actual type.
        /// </summary>
        /// <param name="stream">A stream to receive serialized output.</param>
        /// <param name="value">An object to be serialized.</param>
        /// <param name="type">The type as which to serialize the object.</param>
        protected virtual void SerializeType(Stream stream, object value, Type type)
        {
            SerialTypeCode typeCode = GetSerializationTypeCode(type);
            // Class, list and custom codes go through SerializeReference, which rejects null.
            // Every other code, String and Array included, goes through SerializeValue, which
            // writes a null string or array as the 0xFF marker.
            if (typeCode == SerialTypeCode.Object || typeCode == SerialTypeCode.Reference || typeCode == SerialTypeCode.SerializableList || typeCode == SerialTypeCode.Custom)
            {
                SerializeReference(stream, value, type, typeCode);
            }
            else
            {
                SerializeValue(stream, value, type, typeCode);
            }
        }


        /// <summary>
        /// Deserializes an object as its actual type into an existing instance of that type.
        /// </summary>
        /// <param name="stream">A stream containing a serialized object.</param>
        /// <param name="obj">The object in which to write the deserialized output.</param>
        /// <param name="type">The type as which to deserialize the object.</param>
        protected virtual void DeSerializeReference(Stream stream, object obj, Type type)
        {
            SerialTypeCode typeCode = GetSerializationTypeCode(type);
            if (typeCode == SerialTypeCode.Empty)
            {
                throw new NotSupportedException("Specific Type " + type.Name + " cannot be serialized.");
            }
            if (typeCode == SerialTypeCode.Object || typeCode == SerialTypeCode.Reference || typeCode == SerialTypeCode.SerializableList || typeCode == SerialTypeCode.Custom)
            {
                DeSerializeReference(stream, obj, type, typeCode);
            }
            else
            {
                throw new NotSupportedException("Serialization of Type " + type.FullName);
            }
        }

        /// <summary>
        /// Deserializes an object as its actual type.
        /// </summary>
        /// <param name="stream">A stream containing a serialized object.</param>
        /// <param name="type">The type as which to deserialize the object.</param>
        protected virtual object DeSerializeValue(Stream stream, Type type)
        {
            SerialTypeCode typeCode = GetSerializationTypeCode(type);
            if (typeCode == SerialTypeCode.Empty)
            {
                throw new NotSupportedException("Specific Type " + type.Name + " cannot be deserialized.");
            }
            return DeSerializeValue(stream, type, typeCode);
        }


        private void SerializeReference(Stream stream, object value, Type type, SerialTypeCode typeCode)
        {
            // Class members are written without a null marker, so every nested object, list and
            // custom member must be non-null when written.
            if (value == null)
            {
                throw new InvalidOperationException("Value of Type" + type.Name + " may not be null.");
            }

            switch (typeCode)
            {
                // serializable list is a list that implements the ISerializableList interface
                case SerialTypeCode.SerializableList:
                    {
                        ISerializableList serlist = (ISerializableList)value;
                        SerializeList(stream, serlist);
                    }
                    break;

                // CustomSerializer allows an object to control its own serialization and deserialization
                case SerialTypeCode.Custom:
                    {
                        ((ISerializeMfc)value).Serialize(this, stream);
                    }
                    break;

                // all other object types
                case SerialTypeCode.Object:
                case SerialTypeCode.Reference:
                    {
                        // an object
                        // serialize all public readable and writable fields

                        FieldInfo[] fields = GetPublicRWFields(type);

                        // Fields are written first, then get/set properties, each without a name
                        // or tag. DeSerializeReference walks the same two lists in the same order.
                        // Adding, removing, reordering or retyping a public field or property on
                        // either side therefore shifts every value after it.
                        int i = fields.Length;

                        for (i = 0; i < fields.Length; i++)
                        {
                            FieldInfo fieldInfo = fields[i];

                            try
                            {
                                SerializeField(stream, value, fieldInfo);
                            }
                            catch (Exception e)
                            {
                                // Each nesting level wraps the inner exception and appends its
                                // message, so the final message traces the path from the outer
                                // class down to the failing member.
                                throw new NotSupportedException("Unable to serialize a Field of Class " + type.FullName + ": " + fieldInfo.Name + " of Type " + fieldInfo.FieldType?.ToString() + ". " + e.Message, e);
                            }

                        }

                        // serialize all public readable and writable properties
                        PropInfoMfc[] propinfolist = GetPublicRWProperties(type);

                        i = propinfolist.Length;

                        for (i = 0; i < propinfolist.Length; i++)
                        {
                            PropInfoMfc propInfo = propinfolist[i];

                            try
                            {
                                SerializeProperty(stream, value, propInfo);
                            }
                            catch (Exception e)
                            {
                                throw new NotSupportedException("Unable to serialize a Property of Class " + type.FullName + ": " + propInfo.Name + " of Type " + propInfo.PropertyType?.ToString() + ". " + e.Message, e);
                            }

                        }
                    }
                    return;

                default:
                    throw new NotSupportedException("Serialization of Type " + type.FullName);
            }
            return;
        }

        private void DeSerializeReference(Stream stream, object obj, Type type, SerialTypeCode typeCode)
        {
            // Deserialization fills the existing instance rather than creating one. The target
            // must already hold non-null instances for every nested object, list and custom
            // member.
            if (obj == null)
            {
                throw new InvalidOperationException("Object of Type" + type.Name + " may not be null.");
            }

            // object can be serialized and deserialized by custom code
            switch (typeCode)
            {
                // serializable list is a list that implements the ISerializableList interface
                case SerialTypeCode.SerializableList:
                    {
                        ISerializableList serlist = (ISerializableList)obj;
                        DeSerializeList(stream, serlist);
                    }
                    break;

                // CustomSerializer allows an object to control its own serialization and deserialization
                case SerialTypeCode.Custom:
                    {
                        ((ISerializeMfc)obj).DeSerialize(this, stream);
                    }
                    break;

                // all other object types
                case SerialTypeCode.Object:
                case SerialTypeCode.Reference:
                    {
                        // an object
                        // deserialize all public readable and writable fields

                        FieldInfo[] fields = GetPublicRWFields(type);

                        int i = fields.Length;

                        for (i = 0; i < fields.Length; i++)
                        {
                            FieldInfo fieldInfo = fields[i];

                            try
                            {
                                DeSerializeField(stream, obj, fieldInfo);
                            }
                            catch (Exception e)
                            {
                                throw new NotSupportedException("Unable to deserialize a Field of Class " + type.FullName + ": " + fieldInfo.Name + " of Type " + fieldInfo.FieldType?.ToString() + ". " + e.Message, e);
                            }
                        }

                        // deserialize all public readable and writable properties
                        PropInfoMfc[] propinfolist = GetPublicRWProperties(type);

                        i = propinfolist.Length;
                        for (i = 0; i < propinfolist.Length; i++)
                        {
                            PropInfoMfc propInfo = propinfolist[i];

                            try
                            {
                                DeSerializeProperty(stream, obj, propInfo);
                            }
                            catch (Exception e)
                            {
                                throw new NotSupportedException("Unable to deserialize a Property of Class " + type.FullName + ": " + propInfo.Name + " of Type " + propInfo.PropertyType?.ToString() + ". " + e.Message, e);
                            }
                        }
                    }
                    return;
                default:
                    throw new InvalidOperationException("Deserialization of Type" + type.Name);
            }
            return;
        }

        private void SerializeValue(Stream stream, object value, Type type, SerialTypeCode typeCode)
        {
            ulong num;

            SerialTypeCode retval = typeCode;

            // Enums are written as their underlying integer type, so an enum backed by int takes
            // four bytes. This mapping must happen before the size lookup below, which rejects
            // Enum.
            if (typeCode == SerialTypeCode.Enum)
                retval = GetSerializationTypeCode(EnumExt.GetUnderlyingType(type));

            switch (retval)
            {
                case SerialTypeCode.Boolean:
                    num = ((bool)value) ? (ulong)1 : (ulong)0;
                    break;

                case SerialTypeCode.Byte:
                    num = (ulong)((byte)value);
                    break;

                case SerialTypeCode.SByte:
                    num = (ulong)((sbyte)value);
                    break;

                case SerialTypeCode.Char:
                    num = (ulong)((char)value);
                    break;

                case SerialTypeCode.UInt16:
                    num = (ulong)((ushort)value);
                    break;

                case SerialTypeCode.Int16:
                    num = (ulong)((short)value);
                    break;

                case SerialTypeCode.UInt32:
                    num = (ulong)((uint)value);
                    break;

                case SerialTypeCode.Int32:
                    num = (ulong)((int)value);
                    break;

                case SerialTypeCode.UInt64:
                    num = ((ulong)value);
                    break;

                case SerialTypeCode.Int64:
                    num = (ulong)((long)value);
                    break;

                case SerialTypeCode.DateTime:
                    num = (ulong)((DateTime)value).Ticks;
                    break;

                case SerialTypeCode.TimeSpan:
                    num = (ulong)((TimeSpan)value).Ticks;
                    break;

                case SerialTypeCode.Single:
                    {
                        // Layout: an info byte, then the mantissa as four bytes, high byte first.
                        // The cast sign-extends the int mantissa, but only its low four bytes are
                        // written, and the reader casts back to int.
                        int mantissa = 0;
                        byte info = MathMfc.ConvertFloat2Int((float)value, out mantissa);
                        stream.WriteByte(info);
                        SerializeValue(stream, (ulong)mantissa, 4);
                    }
                    return;

                case SerialTypeCode.Double:
                    {
                        ulong vmantissa = 0;
                        byte info = MathMfc.ConvertDouble2ULong((double)value, out vmantissa);
                        stream.WriteByte(info);

                        SerializeValue(stream, vmantissa, 8);

                        return;
                    }

                // strings are serialized as byte counts and UTF8 values
                case SerialTypeCode.String:
                    // null writes the 0xFF marker; an empty string writes a zero length.
                    if (value != null)
                    {
                        SerializeString(stream, (string)value);
                    }
                    else
                    {
                        WriteCompressedUnsigned(stream, uint.MaxValue);
                    }
                    return;

                // arrays are serialized as an element count followed by the elements
                case SerialTypeCode.Array:
                    // null writes the 0xFF marker. Otherwise the element count is written, then
                    // each element in the fixed or string layout of its type with no per-element
                    // tag. Arrays of 0x3F000000 elements or more cannot be encoded.
                    if (value != null)
                    {
                        Type entryType = type.GetElementType();
                        SerialTypeCode entryTypeCode = GetSerializationTypeCode(entryType);

                        Array array = (Array)value;

                        WriteCompressedUnsigned(stream, (uint)array.Length);

                        int i;

                        int count = array.Length;
                        for (i = 0; i < count; i++)
                        {
                            SerializeValue(stream, array.GetValue(i), entryType, entryTypeCode);
                        }
                    }
                    else
                    {
                        WriteCompressedUnsigned(stream, uint.MaxValue);
                    }
                    return;

                case SerialTypeCode.Empty:
                    return;

                default:
                    throw new NotSupportedException();
            }
            // Reached only by the integer, Boolean, Char, DateTime and TimeSpan cases; all other
            // cases return above.
            int iValueLength = GetSerializationElementSize(type, retval);

            SerializeValue(stream, num, iValueLength);
        }

        // string encoder length size has been inherently added at lower level
        private void SerializeString(Stream stream, string str)
        {
            // The length prefix is the byte count of the encoded string, not its character count.
            byte[] strBytes = EncodingExt.ToByteArray(str);

            WriteCompressedUnsigned(stream, (uint)strBytes.Length);

            stream.Write(strBytes, 0, strBytes.Length);
        }

        private object DeSerializeValue(Stream stream, Type type, SerialTypeCode typeCode)
        {
            object value = null;
            ulong num = 0;

            SerialTypeCode retval = typeCode;

            // Same mapping as in SerializeValue. The returned object has the underlying integer
            // type, not the enum type.
            if (typeCode == SerialTypeCode.Enum)
                retval = GetSerializationTypeCode(EnumExt.GetUnderlyingType(type));


            int iValueLength = GetSerializationElementSize(type, retval);

            // Only fixed-width codes read their value here. Strings, arrays and floating-point
            // values read their own layout in the switch, and the object-like codes have width -1,
            // which the reader would reject.
            if (retval != SerialTypeCode.String && retval != SerialTypeCode.Object && retval != SerialTypeCode.Double && retval != SerialTypeCode.Single && retval != SerialTypeCode.Custom && retval != SerialTypeCode.Reference && retval != SerialTypeCode.Array && retval != SerialTypeCode.SerializableList)
                num = DeSerializeValue(stream, iValueLength);

            switch (retval)
            {
                case SerialTypeCode.Boolean:
                    value = (num != 0);
                    break;
                case SerialTypeCode.Byte:
                    value = (byte)num;
                    break;
                case SerialTypeCode.SByte:
                    value = (sbyte)num;
                    break;
                case SerialTypeCode.Char:
                    value = (char)num;
                    break;
                case SerialTypeCode.UInt16:
                    value = (ushort)num;
                    break;
                case SerialTypeCode.Int16:
                    value = (short)num;
                    break;
                case SerialTypeCode.UInt32:
                    value = (uint)num;
                    break;
                case SerialTypeCode.Int32:
                    value = (int)num;
                    break;
                case SerialTypeCode.UInt64:
                    value = num;
                    break;
                case SerialTypeCode.Int64:
                    value = (long)num;
                    break;
                case SerialTypeCode.Enum:
                    value = ReadCompressedUnsigned(stream);
                    break;
                case SerialTypeCode.Single:
                    {
                        // Single layout: an info byte, then four mantissa bytes.
                        byte inf = (byte)DeSerializeValue(stream, 1);

                        value = MathMfc.ConvertInt2Float((int)DeSerializeValue(stream, 4), inf);
                    }
                    break;
                case SerialTypeCode.Double:
                    {
                        byte inf = (byte)DeSerializeValue(stream, 1);
                        value = MathMfc.ConvertULong2Double(DeSerializeValue(stream, 8), inf);
                        break;
                    }
                case SerialTypeCode.DateTime:
                    value = new DateTime((long)num);
                    break;
                case SerialTypeCode.TimeSpan:
                    value = new TimeSpan((long)num);
                    break;
                case SerialTypeCode.String:
                    {
                        value = DeSerializeStringValue(stream);
                        break;
                    }
                case SerialTypeCode.Array:
                    {
                        uint bytecount = ReadCompressedUnsigned(stream);

                        // 0xFF is the null marker; a count of zero gives no elements.
                        if (bytecount == uint.MaxValue)
                        {
                            value = null;
                        }
                        else
                        {
                            Type entryType = type.GetElementType();
                            SerialTypeCode entryTypeCode = GetSerializationTypeCode(entryType);

                            int i;
                            int count = (int)bytecount;

                            // every element occupies at least one byte in the stream
                            EnsureRemaining(stream, count);

                            // The element loop in SerializeValue writes Byte elements one byte
                            // each, so the whole block can be read with one Read call.
                            if (entryTypeCode == SerialTypeCode.Byte)
                            {
                                byte[] data = new byte[count];

                                // this inherently does not interrupt until it completes
                                int retlength = stream.Read(data, 0, count);

                                // collect black box bytes and return it
                                if (retlength < count)
                                    throw new System.Exception("Failed to read: " + retlength + " bytes. Expecting: " + count + " bytes");

                                value = data;
                            }
                            else
                            {
                                // Other element types are read one at a time into an object[] and
                                // converted to a typed entryType array by ArrayExt.Cast.
                                object[] array = new object[count];

                                for (i = 0; i < count; i++)
                                {
                                    array[i] = DeSerializeValue(stream, entryType, entryTypeCode);
                                }

                                value = ArrayExt.Cast(array, entryType);
                            }
                        }
                    }
                    break;

                default:
                    throw new NotSupportedException();
            }
            return value;
        }

        // string encoder length size has been inherently added at lower level
        private string DeSerializeStringValue(Stream stream)
        {
            string value = null;


            uint bytecount = ReadCompressedUnsigned(stream);

            if (bytecount != uint.MaxValue)
            {
                // bytecount is in encoded bytes; on seekable streams it is checked before the
                // buffer is allocated.
                EnsureRemaining(stream, (int)bytecount);

                byte[] data = new byte[(int)bytecount];

                stream.Read(data, 0, (int)bytecount);

                value = EncodingExt.ToString(data);
            }
            else
                value = null;

            return value;
        }

        // verifies that a seekable stream still holds at least the given number of bytes
        private static void EnsureRemaining(Stream stream, long count)
        {
            if (stream.CanSeek && count > stream.Length - stream.Position)
                throw new EndOfStreamException("Failed to read: expecting " + count + " bytes, but only " + (stream.Length - stream.Position) + " bytes remain");
        }

        private void SerializeList(Stream stream, ISerializableList obj)
        {
            // The element type comes from the runtime type of obj.Array, not from a declared type.
            Type entryType = ((object)obj.Array).GetType().GetElementType();
            SerialTypeCode entryTypeCode = GetSerializationTypeCode(entryType);
            if (entryTypeCode == SerialTypeCode.Empty)
            {
                throw new InvalidOperationException("Specific Type cannot be serialized: " + entryType.Name);
            }
            // Only the count precedes the elements. Each element is written in the object layout
            // and must be non-null.
            WriteCompressedUnsigned(stream, (uint)obj.Array.Length);

            if (entryTypeCode == SerialTypeCode.Object || entryTypeCode == SerialTypeCode.Reference || entryTypeCode == SerialTypeCode.SerializableList || entryTypeCode == SerialTypeCode.Custom)
            {
                int i = obj.Array.Length;
                for (int index = 0; index < i; index++)
                {
                    object value = obj.Array.GetValue(index);
                    SerializeReference(stream, value, entryType, entryTypeCode);
                }
            }
            else
            {
                throw new NotSupportedException("Serialization of SerializableList entries of this Type is not supported.");
            }
        }




        private void DeSerializeList(Stream stream, ISerializableList obj)
        {
            uint count = ReadCompressedUnsigned(stream);

            // The element type and slots are read from obj.Array after Create, and each element is
            // filled in place. Create must therefore leave count non-null instances there.
            obj.Create((int)count);

            Type entryType = ((object)obj.Array).GetType().GetElementType();
            SerialTypeCode entryTypeCode = GetSerializationTypeCode(entryType);

            if (entryTypeCode == SerialTypeCode.Empty)
            {
                throw new InvalidOperationException("Specific Type cannot be deserialized: " + entryType.Name);
            }

            if (entryTypeCode == SerialTypeCode.Object || entryTypeCode == SerialTypeCode.Reference || entryTypeCode == SerialTypeCode.SerializableList || entryTypeCode == SerialTypeCode.Custom)
            {
                int i = obj.Array.Length;
                for (int index = 0; index < i; index++)
                {
                    object value = obj.Array.GetValue(index);
                    DeSerializeReference(stream, value, entryType, entryTypeCode);
                }
            }
            else
            {
                throw new NotSupportedException("Serialization of SerializableList entries of this Type is not supported.");
            }
        }


        private SerialTypeCode GetSerializationTypeCode(Type type)
        {
            // Order matters. ISerializeMfc is checked first, so a type that implements it controls
            // its own format even if it is a list or a value type. ISerializableList is checked
            // before arrays and before the abstract check. Arrays are accepted only with string or
            // value-type elements. Any other class becomes Object and is written member by member.
            if (this.HasInterface(type, typeof(ISerializeMfc)))
                return SerialTypeCode.Custom;

            if (type.IsClass)
            {
                if (type == Type.GetType("System.String"))
                    return SerialTypeCode.String;
                if (type.IsValueType)
                    throw new NotImplementedException("1 struct type is presently unsupported.");
                if (type.IsInterface)
                    throw new NotSupportedException("2 interface type is presently unsupported.");

                if (this.HasInterface(type, typeof(ISerializableList)))
                    return SerialTypeCode.SerializableList;

                if (type == Type.GetType("System.Type"))
                    throw new NotSupportedException("1 Type type is presently unsupported.");

                if (type.IsArray)
                {
                    Type EntryType = type.GetElementType();
                    if ((EntryType == Type.GetType("System.String")) || EntryType.IsValueType)
                        return SerialTypeCode.Array;
                    else
                        throw new NotSupportedException("Array elements of type " + EntryType.Name + " not currently supported");
                }

                if (type.IsAbstract)
                    throw new NotSupportedException("2 abstract type is presently unsupported.");

                return SerialTypeCode.Object;
            }
            else
            {
                // Enum is checked before the primitive comparisons, because an enum type never
                // equals its underlying type. Value types other than the listed primitives,
                // DateTime and TimeSpan throw, so decimal or a user struct needs ISerializeMfc.
                if (type.IsEnum)
                    return SerialTypeCode.Enum;

                if (type == Type.GetType("System.Boolean"))
                    return SerialTypeCode.Boolean;
                else if (type == Type.GetType("System.Byte"))
                    return SerialTypeCode.Byte;
                else if (type == Type.GetType("System.SByte"))
                    return SerialTypeCode.SByte;
                else if (type == Type.GetType("System.Char"))
                    return SerialTypeCode.Char;
                else if (type == Type.GetType("System.UInt16"))
                    return SerialTypeCode.UInt16;
                else if (type == Type.GetType("System.Int16"))
                    return SerialTypeCode.Int16;
                else if (type == Type.GetType("System.UInt32"))
                    return SerialTypeCode.UInt32;
                else if (type == Type.GetType("System.Int32"))
                    return SerialTypeCode.Int32;
                else if (type == Type.GetType("System.UInt64"))
                    return SerialTypeCode.UInt64;
                else if (type == Type.GetType("System.Int64"))
                    return SerialTypeCode.Int64;
                else if (type == Type.GetType("System.Single"))
                    return SerialTypeCode.Single;
                else if (type == Type.GetType("System.Double"))
                    return SerialTypeCode.Double;
                else if (type == Type.GetType("System.DateTime"))
                    return SerialTypeCode.DateTime;
                else if (type == Type.GetType("System.TimeSpan"))
                    return SerialTypeCode.TimeSpan;
                else
                    throw new NotSupportedException("Built-in value Type is not supported.");
            }
        }

        /// <summary>
        /// Enum has no fixed size of its own; callers map an enum to the code of its underlying
        /// type first.
        /// </summary>
        private int GetSerializationElementSize(Type type, SerialTypeCode typeCode)
        {
            if (typeCode == SerialTypeCode.Enum)
                throw new NotSupportedException(" of Type Enum.");

            return (int)TypeElementSize[(int)typeCode];
        }

        /// <summary>
        /// Writes the low length bytes of num, highest first, and drops the higher bits. This is
        /// why a sign-extended value such as a negative Int32 still takes exactly four bytes.
        /// </summary>
        private void SerializeValue(Stream stream, ulong num, int length)
        {
            if (length < 1 || length > 8)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            for (int i = length - 1; i >= 0; i--)
            {
                stream.WriteByte((byte)(num >> (i * 8)));
            }
        }

        /// <summary>
        /// Builds the same big-endian layout that SerializeValue writes to a stream, high byte
        /// first. num must fit in length bytes. Example: 0x1234 with length 4 gives 00 00 12 34.
        /// </summary>
        private byte[] Serialize(ulong num, int length)
        {
            if (length < 1 || length > 8)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            byte[] buffer = new byte[length];
            // Zero needs no writes because the array starts zeroed. Each later check returns as
            // soon as the remaining high bytes are known to be zero.
            if (num == 0)
            {
                return buffer;
            }
            int index = length - 1;
            buffer[index] = (byte)num;
            if (num < 256)
            {
                return buffer;
            }
            index--;
            buffer[index] = (byte)(num >> 8);
            if (num < 65536)
            {
                return buffer;
            }
            index--;
            buffer[index] = (byte)(num >> 16);
            if (num < 16777216)
            {
                return buffer;
            }
            index--;
            buffer[index] = (byte)(num >> 24);
            if (num < 4294967296)
            {
                return buffer;
            }
            // Values of 2^32 and above fill the top bytes here; this loop runs only when length is
            // above 4. With length 8, bytes 0 to 3 take bits 56 down to 32.
            int count = 0;
            for (int i = length - 1; i > 3; i--)
            {
                buffer[count] = (byte)(num >> (i * 8));
                count++;
            }
            return buffer;
        }

        /// <summary>
        /// Nine-byte layout read back by DeSerializeDouble: the info byte first, then the mantissa
        /// big-endian in bytes 1 to 8. When num is zero all nine bytes stay zero, so b is not
        /// written in that case.
        /// </summary>
        private byte[] Serialize(byte b, ulong num)
        {
            byte[] buffer = new byte[9];
            // info side

            if (num == 0)
            {
                return buffer;
            }

            buffer[0] = b;
            buffer[8] = (byte)num;
            if (num < 256)
            {
                return buffer;
            }
            buffer[7] = (byte)(num >> 8);
            if (num < 65536)
            {
                return buffer;
            }
            buffer[6] = (byte)(num >> 16);
            if (num < 16777216)
            {
                return buffer;
            }

            buffer[5] = (byte)(num >> 24);

            if (num < 4294967296)
            {
                return buffer;
            }

            // Bytes 1 to 4 take bits 56 down to 32; bytes 5 to 8 were filled above.
            int count = 1;

            for (int i = 7; i > 3; i--)
            {
                buffer[count] = (byte)(num >> (i * 8));
                count++;
            }


            return buffer;
        }


        /// <summary>
        /// Inverse of SerializeValue(stream, num, length): reads length bytes, high byte first.
        /// Example: 00 00 01 2C with length 4 gives 300. The result is zero-extended, so signed
        /// callers cast it back to a signed type of the same width.
        /// </summary>
        private ulong DeSerializeValue(Stream stream, int length)
        {
            if (length < 1 || length > 8)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            ulong value = 0;
            for (int i = length - 1; i >= 0; i--)
            {
                value |= ((ulong)stream.ReadByte()) << (i * 8);
            }
            return value;
        }

        #region compressed value

        /// <summary>
        /// Serializes an unsigned integer in a compressed format.
        /// </summary>
        /// <param name="stream">A stream to receive serialized output.</param>
        protected void WriteCompressedUnsigned(Stream stream, uint value)
        {
            // The lead byte selects the width: below 0x80 means one byte, 0x80 to 0xBF two bytes,
            // 0xC0 to 0xFE four bytes. 0xFF on its own stands for uint.MaxValue, which callers use
            // as the null marker. The limits 0x3F00 and 0x3F000000 keep the lead byte at most 0xBE
            // or 0xFE, so an encoded value never starts with 0xFF. Example: 300 is 0x012C and is
            // written as 0x81 0x2C; 0x4000 needs four bytes, 0xC0 0x00 0x40 0x00.
            if (value == uint.MaxValue)
            {
                stream.WriteByte(0xFF);
                return;
            }

            if (value < 128)    //(0x80))
            {
                // value fits in one byte
                stream.WriteByte((byte)value);
            }
            else
                if (value < 0x3F00)
                {
                    // Value fits in two bytes, with the high bit (0x80) set and the second highest bit clear (0x40).
                    SerializeValue(stream, 0x8000 | value, 2);
                }
                else
                    if (value < 0x3F000000)
                    {
                        // Value fits in four bytes, with the two high bits set (0xC0)
                        SerializeValue(stream, 0xC0000000 | value, 4);
                    }
                    else
                    {
                        // Values from 0x3F000000 up to uint.MaxValue - 1 have no encoding, so
                        // counts, string byte lengths and array lengths must stay below that.
                        throw new ArgumentOutOfRangeException("value");
                    }
        }

        /// <summary>
        /// Same format as WriteCompressedUnsigned, returned as an array instead of written to a
        /// stream; the two must change together.
        /// </summary>
        private byte[] SerializeCompressedUnsigned(uint value)
        {
            if (value == uint.MaxValue)
            {
                return new byte[] { 0xFF };
            }

            if (value < 128)    //(0x80))
            {
                // value fits in one byte
                return new byte[] { (byte)value };
            }
            else
                if (value < 0x3F00)
                {
                    // Value fits in two bytes, with the high bit (0x80) set and the second highest bit clear (0x40).
                    return Serialize(0x8000 | value, 2);
                }
                else
                    if (value < 0x3F000000)
                    {
                        // Value fits in four bytes, with the two high bits set (0xC0)
                        return Serialize(0xC0000000 | value, 4);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("value");
                    }
        }


        /// <summary>
        /// Deserializes an unsigned integer from a compressed format.
        /// </summary>
        /// <param name="stream">The stream containing the serialized data.</param>
        protected uint ReadCompressedUnsigned(Stream stream)
        {
            uint value = (uint)stream.ReadByte();

            // Checked before the width switch, because 0xFF also has both top bits set and would
            // otherwise be taken as a four-byte lead.
            if (value == 0xFF)
                return uint.MaxValue;

            // The top two bits of the lead byte give the width and its remaining bits hold the
            // high bits of the value. Example: 0x81 0x2C gives ((0x81 & 0x7F) << 8) | 0x2C = 300.
            switch (value & 0xC0)
            {
                case 0x80:  // two bytes
                    return ((value & 0xFFFFFF7F) << 8) | (uint)stream.ReadByte();
                case 0xC0:  // four bytes
                    return ((value & 0xFFFFFF3F) << 24) | ((uint)(stream.ReadByte() << 16)) | ((uint)(stream.ReadByte() << 8)) | (uint)stream.ReadByte();
                default:    // < 0x80
                    return value;
            }
        }

        #endregion

        /// <summary>
        /// Gets all publically readable and writable fields in a class.
        /// </summary>
        /// <param name="type">The class for which to find publically readable and writable fields.</param>
        public FieldInfo[] GetPublicRWFields(Type type)
        {

            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            // Returns every public instance field, inherited ones included, in reflection order;
            // this is the order of fields in the stream. No read-only filter is applied here.
            return type.GetFields(BindingFlags.Instance | BindingFlags.Public);
        }

        /// <summary>
        /// Gets all publically readable and writable properties in a class or interface. Does not get inherited interface properties.
        /// </summary>
        /// <param name="type">The class for which to find publically readable and writable properties.</param>
        public PropInfoMfc[] GetPublicRWProperties(System.Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            int i = 0;

            // A property is recognised only when its get_ accessor is directly followed, in
            // GetMethods order, by a void set_ method of the same name. Get-only and set-only
            // properties are skipped, as are pairs not listed next to each other; public methods
            // that merely use these names also match. Inherited public instance methods are
            // included. The resulting order fixes the order of properties in the stream.
            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public);

            // count methods with a getter and setter
            i = 0;
            int j;
            int l = methods.Length;
            for (j = 0; j < l; j++)
            {
                MethodInfo methodInfo = methods[j];

                // Guards methods[j + 1]; the last method can never start a pair.
                if (j + 1 < l)
                {
                    if (methodInfo.Name.StartsWith("get_", StringComparison.Ordinal))
                    {
                        string Name = methodInfo.Name.Substring(4);

                        MethodInfo smethodInfo = methods[j + 1];

                        if (smethodInfo.ReturnType == typeof(void))
                        {
                            if (smethodInfo.Name.StartsWith("set_", StringComparison.Ordinal))
                            {
                                string sName = smethodInfo.Name.Substring(4);

                                if (Name == sName)
                                    i++;
                            }
                        }
                    }
                }
            }

            // The counting pass above sizes the array exactly. Both passes must apply identical
            // tests, or this pass overruns the array or leaves null entries.
            PropInfoMfc[] props = new PropInfoMfc[i];

            i = 0;

            l = methods.Length;
            for (j = 0; j < l; j++)
            {
                MethodInfo mmethodInfo = methods[j];

                if (j + 1 < l)
                {
                    if (mmethodInfo.Name.StartsWith("get_", StringComparison.Ordinal))
                    {
                        string Name = mmethodInfo.Name.Substring(4);

                        MethodInfo smethodInfo = methods[j + 1];

                        if (smethodInfo.ReturnType == typeof(void))
                        {
                            if (smethodInfo.Name.StartsWith("set_", StringComparison.Ordinal))
                            {
                                string sName = smethodInfo.Name.Substring(4);

                                if (Name == sName)
                                {
                                    props[i] = new PropInfoMfc(mmethodInfo, smethodInfo);
                                    i++;
                                }
                            }
                        }
                    }
                }
            }

            return props;
        }

        /// <summary>
        /// Returns whether an "object" implements a particular "interface."
        /// </summary>
        /// <param name="oType">The type of the object to be checked to see if it implements an interface.</param>
        /// <param name="iType">The type of the interface.</param>
        public bool HasInterface(Type oType, Type iType)
        {

            // GetInterfaces includes interfaces inherited from base classes and other interfaces,
            // so a base class implementing ISerializeMfc makes every derived class Custom. The
            // match is by exact Type, so a generic interface must match its type arguments too.
            Type[] types = oType.GetInterfaces();

            int i;

            int l = types.Length;

            for (i = 0; i < l; i++)
                if (types[i] == iType)
                    return true;

            return false;
        }


        /// <summary>
        /// Serializes a field in an object as its actual type.
        /// </summary>
        /// <param name="stream">A stream to receive serialized output.</param>
        /// <param name="obj">The object containing the field to be serialized.</param>
        /// <param name="fieldinfo">The field to be serialized.</param>
        private void SerializeField(Stream stream, object obj, FieldInfo fieldinfo)
        {
            object value = fieldinfo.GetValue(obj);
            Type type = fieldinfo.FieldType;
            SerializeType(stream, value, type);
        }

        /// <summary>
        /// Deserializes a field in an object as its actual type.
        /// </summary>
        /// <param name="stream">A stream to receive the serialized data.</param>
        /// <param name="obj">The object containing the field to be deserialized.</param>
        /// <param name="fieldinfo">The field to be deserialized.</param>
        private void DeSerializeField(Stream stream, object obj, FieldInfo fieldinfo)
        {

            Type type = fieldinfo.FieldType;

            SerialTypeCode typeCode = GetSerializationTypeCode(type);

            if (typeCode == SerialTypeCode.Empty)
            {
                throw new InvalidOperationException("Specific Type cannot be deserialized: " + type.Name);
            }

            if (typeCode == SerialTypeCode.Object || typeCode == SerialTypeCode.Reference || typeCode == SerialTypeCode.SerializableList || typeCode == SerialTypeCode.Custom)
            {
                // deserialize into the existing instance held by the field
                object value = fieldinfo.GetValue(obj);

                DeSerializeReference(stream, value, type, typeCode);
            }
            else
            {
                object value = DeSerializeValue(stream, type, typeCode);

                // Value types, strings and arrays replace the field's value. For enums the boxed
                // value has the underlying integer type.
                fieldinfo.SetValue(obj, value);
            }

            return;
        }


        /// <summary>
        /// Serializes a property in an object as its actual type.
        /// </summary>
        /// <param name="stream">A stream to receive serialized output.</param>
        /// <param name="obj">The object containing the property to be serialized.</param>
        /// <param name="propertyInfo">The property to be serialized.</param>
        private void SerializeProperty(Stream stream, object obj, PropInfoMfc propertyInfo)
        {
            object value = propertyInfo.GetValue(obj);
            Type type = propertyInfo.PropertyType;
            SerializeType(stream, value, type);
        }

        /// <summary>
        /// Deserializes a property in an object as its actual type.
        /// </summary>
        /// <param name="stream">A stream containing a serialized property.</param>
        /// <param name="obj">The object containing the property to be deserialized.</param>
        /// <param name="propertyInfo">The property to be deserialized.</param>
        protected virtual void DeSerializeProperty(Stream stream, object obj, PropInfoMfc propertyInfo)
        {
            Type type = propertyInfo.PropertyType;

            SerialTypeCode typeCode = GetSerializationTypeCode(type);

            if (typeCode == SerialTypeCode.Empty)
            {
                throw new InvalidOperationException("Specific Type cannot be deserialized: " + type.Name);
            }

            if (typeCode == SerialTypeCode.Object || typeCode == SerialTypeCode.Reference || typeCode == SerialTypeCode.SerializableList || typeCode == SerialTypeCode.Custom)
            {
                // deserialize into the existing instance held by the property
                object value = propertyInfo.GetValue(obj);

                DeSerializeReference(stream, value, type, typeCode);
            }
            else
            {
                object value = DeSerializeValue(stream, type, typeCode);

                propertyInfo.SetValue(obj, value);
            }

            return;
        }

    }
}
