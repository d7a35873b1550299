using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.ViewModel.Serializer
{
    /// <summary>
    /// Serializer of the controls' settings (one byte array an entry). Version 3 entries are
    /// binary (little endian, strings UTF-8); older entries are DataContract XML.
    /// </summary>
    public static class SerializeSilverlight
    {
        public static byte[] Serialize(object value)
        {
            switch (value)
            {
                case bool b: return BitConverter.GetBytes(b);
                case byte b: return new[] { b };
                case short v: return BitConverter.GetBytes(v);
                case ushort v: return BitConverter.GetBytes(v);
                case int v: return BitConverter.GetBytes(v);
                case uint v: return BitConverter.GetBytes(v);
                case long v: return BitConverter.GetBytes(v);
                case ulong v: return BitConverter.GetBytes(v);
                case double v: return BitConverter.GetBytes(v);
                case string v: return Encoding.UTF8.GetBytes(v);
                case DateTime v: return BitConverter.GetBytes(v.Ticks);
                default: throw new NotSupportedException(value == null ? "null" : value.GetType().FullName);
            }
        }

        public static object Deserialize(bool isVersion3, Type type, byte[] bytes)
        {
            if (!isVersion3)
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                    return new DataContractSerializer(type).ReadObject(ms);
            }
            if (type == typeof(bool)) return BitConverter.ToBoolean(bytes, 0);
            if (type == typeof(byte)) return bytes[0];
            if (type == typeof(short)) return BitConverter.ToInt16(bytes, 0);
            if (type == typeof(ushort)) return BitConverter.ToUInt16(bytes, 0);
            if (type == typeof(int)) return BitConverter.ToInt32(bytes, 0);
            if (type == typeof(uint)) return BitConverter.ToUInt32(bytes, 0);
            if (type == typeof(long)) return BitConverter.ToInt64(bytes, 0);
            if (type == typeof(ulong)) return BitConverter.ToUInt64(bytes, 0);
            if (type == typeof(double)) return BitConverter.ToDouble(bytes, 0);
            if (type == typeof(string)) return Encoding.UTF8.GetString(bytes);
            if (type == typeof(DateTime)) return new DateTime(BitConverter.ToInt64(bytes, 0));
            throw new NotSupportedException(type.FullName);
        }

        /// <summary>
        /// Reads a brush from the head of the list (its kind, then its ARGB colour) and removes
        /// the entries it read.
        /// </summary>
        public static SVGBrushes DeserializeBrush(List<byte[]> bytes)
        {
            SVGBrushesTypes kind = (SVGBrushesTypes)(int)Deserialize(true, typeof(int), bytes[0]);
            if (kind != SVGBrushesTypes.Solid)
                throw new NotSupportedException(kind.ToString());
            SVGBrushes brush = SVGSolidColorBrush.FromArgb((uint)Deserialize(true, typeof(uint), bytes[1]));
            bytes.RemoveRange(0, 2);
            return brush;
        }
    }
}
