/*
 * Reflection helpers that read an enum type's declared members and split an enum value into the
 * members whose bits compose it. The array helpers treat element 0 of Type.GetFields as the enum's
 * value field, which gives the underlying type, and elements 1 onward as the named members. Each
 * throws InvalidOperationException for a non-enum type or, where typed, for an underlying type
 * other than the one requested.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace Lorralor.Assemble.ViewModel.Common
{
    public static class EnumExt
    {
        public static Type GetUnderlyingType(Type enumType)
        {
            if (!enumType.IsEnum)
            {
                throw new InvalidOperationException("this is not Enum");
            }
            FieldInfo[] infoArray = enumType.GetFields();
            return infoArray[0].FieldType;
        }

        public static string[] GetNames(Type enumType)
        {
            if (!enumType.IsEnum)
            {
                throw new InvalidOperationException("this is not Enum");
            }

            FieldInfo[] infoArray = enumType.GetFields();
            // One slot fewer than the fields, since element 0 is skipped; an enum with no members
            // yields an empty array.
            string[] names = new string[infoArray.Length - 1];
            for (int i = 1; i < infoArray.Length; i++)
            {
                names[i-1] = infoArray[i].Name;
            }
            return names;
        }

        public static ushort[] GetUshortValues(Type enumType)
        {
            if (!enumType.IsEnum)
            {
                throw new InvalidOperationException("this is not Enum");
            }
            FieldInfo[] infoArray = enumType.GetFields();
            Type asTypeArray = infoArray[0].FieldType;
            // The match is exact, so an enum backed by int or byte throws here rather than
            // converting.
            if (asTypeArray != typeof(ushort))
            {
                throw new InvalidOperationException("this is not ushort type Enum");
            }

            // Array.CreateInstance with the ushort type builds a ushort[], which makes the cast
            // valid.
            ushort[] values = (ushort[])Array.CreateInstance(asTypeArray, infoArray.Length - 1);
            for (int i = 1; i < infoArray.Length; i++)
            {
                values[i - 1] = (ushort)infoArray[i].GetValue(null);
            }
            return values;
        }

        public static int[] GetIntValues(Type enumType)
        {
            if (!enumType.IsEnum)
            {
                throw new InvalidOperationException("this is not Enum");
            }
            FieldInfo[] infoArray = enumType.GetFields();
            Type asTypeArray = infoArray[0].FieldType;
            if (asTypeArray != typeof(int))
            {
                throw new InvalidOperationException("this is not int type Enum");
            }

            int[] values = (int[])Array.CreateInstance(asTypeArray, infoArray.Length - 1);
            for (int i = 1; i < infoArray.Length; i++)
            {
                values[i - 1] = (int)infoArray[i].GetValue(null);
            }
            return values;
        }

        public static byte[] GetByteValues(Type enumType)
        {
            if (!enumType.IsEnum)
            {
                throw new InvalidOperationException("this is not Enum");
            }
            FieldInfo[] infoArray = enumType.GetFields();
            Type asTypeArray = infoArray[0].FieldType;
            if (asTypeArray != typeof(byte))
            {
                throw new InvalidOperationException("this is not byte type Enum");
            }

            byte[] values = (byte[])Array.CreateInstance(asTypeArray, infoArray.Length - 1);
            for (int i = 1; i < infoArray.Length; i++)
            {
                values[i - 1] = (byte)infoArray[i].GetValue(null);
            }
            return values;
        }

        public static bool HasUshortValue(Type enumType, ushort bValue)
        {
            if (!enumType.IsEnum)
            {
                throw new InvalidOperationException("this is not Enum");
            }
            FieldInfo[] infoArray = enumType.GetFields();
            Type asTypeArray = infoArray[0].FieldType;
            if (asTypeArray != typeof(ushort))
            {
                throw new InvalidOperationException("this is not ushort type Enum");
            }

            for (int i = 1; i < infoArray.Length; i++)
            {
                if (bValue == (ushort)infoArray[i].GetValue(null)) return true;
            }
            return false;
        }

        /// <summary>
        /// Enum.GetValues includes combined members, so a combined member can be returned in place
        /// of its parts.
        /// </summary>
        public static IEnumerable<Enum> GetFlags(this Enum value)
        {
            return GetFlags(value, Enum.GetValues(value.GetType()).Cast<Enum>().ToArray());
        }

       
        /// <summary>
        /// Uses only the members named for 0 and for a single bit (1, 2, 4, …).
        /// </summary>
        public static IEnumerable<Enum> GetIndividualFlags(this Enum value)
        {
            return GetFlags(value, GetFlags(value.GetType()).ToArray());
        }

        /// <summary>
        /// Walks values from the last to the first, taking each member whose bits are all still set
        /// in the value and subtracting them. Example with None=0, A=1, B=2: value 3 takes B then
        /// A, leaving 0, and returns A, B after reversal; value 4 leaves bits over and returns
        /// nothing; value 0 returns None.
        /// </summary>
        private static IEnumerable<Enum> GetFlags(Enum value, Enum[] values)
        {
            ulong bits = Convert.ToUInt64(value);
            List<Enum> results = new List<Enum>();
            for (int i = values.Length - 1; i >= 0; i--)
            {
                ulong mask = Convert.ToUInt64(values[i]);
                // A zero mask would always pass the test below, so a zero member at index 0 ends
                // the walk instead of being added.
                if (i == 0 && mask == 0L)
                    break;
                if ((bits & mask) == mask)
                {
                    results.Add(values[i]);
                    bits -= mask;
                }
            }
            if (bits != 0L)
                return Enumerable.Empty<Enum>();
            if (Convert.ToUInt64(value) != 0L)
                return results.Reverse<Enum>();
            // Reached only when the value is 0: the result is the zero member if the list starts
            // with one, otherwise nothing.
            if (bits == Convert.ToUInt64(value) && values.Length > 0 && Convert.ToUInt64(values[0]) == 0L)
                return values.Take(1);
            return Enumerable.Empty<Enum>();
        }

        /// <summary>
        /// Yields members in increasing value order, one name per probed value, skipping values
        /// with no defined name.
        /// </summary>
        private static IEnumerable<Enum> GetFlags(Type enumType)
        {
            ulong i = 0;
            while (true)
            {
                string name = Enum.GetName(enumType, i);
                if (name != null)
                    yield return (Enum)Enum.Parse(enumType, name);
                // Probes 0, then each bit from the lowest to the highest of the 64.
                if (i == 1UL << 63)
                    yield break;
                // Zero steps to 1 because shifting zero stays zero; the check above ends the probe
                // at the top bit, since one more shift would wrap to 0 and restart it.
                i = i == 0 ? 1 : i << 1;
            }
        }
    }
}
