using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.ViewModel.Common
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Makes a deep copy of an IList. 
        /// The copy is a List<T> containing clones of objects
        /// in the argument list.
        /// This method requires that the argument IList contains
        /// type T objects that implement the clone method. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="listToClone"></param>
        /// <returns></returns>
        public static List<T> Clone<T>(this IList<T> listToClone) where T : ICloneable
        {
            // A null item makes Clone throw NullReferenceException.
            return listToClone.Select(item => (T)item.Clone()).ToList();
        }

        public static int FullNumberToInt(this double value)
        {
            // Truncates toward zero: -2.7 gives -2.
            return (int)value;
        }

        public static int CommaNumberToInt(this double value)
        { 
            // The fraction is scaled by 1000 and truncated: 3.25 gives 250, and -1.5 gives -500.
            return (int)((value-(int)value)*1000);
        }

        public static List<T> SplitToList<T>(this string s, params string[] separator)
        {
            return s.SplitToList<T>(StringSplitOptions.None, separator);
        }

        public static List<T> SplitToList<T>(this string s, StringSplitOptions options, params string[] separator)
        {
            // Empty pieces are kept with StringSplitOptions.None, and any piece ChangeType cannot
            // convert throws FormatException.
            string[] tmp = s.Split(separator, options);
            List<T> lst = new List<T>();
            foreach (string a in tmp)
                lst.Add((T)Convert.ChangeType(a, typeof(T)));

            return lst;
        }

        /// <summary>
        /// The shorter list is padded with zeros and parts are compared as numbers. "1.2" equals
        /// "1.2.0", and "1.10" is greater than "1.9".
        /// </summary>
        static public int CompareVersionNumbers(string versionA, string versionB)
        {
            List<int> lstA = versionA.SplitToList<int>(".");
            List<int> lstB = versionB.SplitToList<int>(".");

            while (lstA.Count < lstB.Count)
                lstA.Add(0);

            while (lstB.Count < lstA.Count)
                lstB.Add(0);

            for (int i = 0; i < lstA.Count; i++)
            {
                if (lstA[i] > lstB[i])
                    return 1;
                else if (lstB[i] > lstA[i])
                    return -1;
            }

            return 0;
        }

        public static bool IsIpAddress(this string ipString)
        {
            Regex r = new Regex(@"^(25[0-5]|2[0-4][0-9]|[01]?[0-9]?[0-9])\.(25[0-5]|2[0-4][0-9]|[01]?[0-9]?[0-9])\.(25[0-5]|2[0-4][0-9]|[01]?[0-9]?[0-9])\.(25[0-5]|2[0-4][0-9]|[01]?[0-9]?[0-9])$");
            if (r.IsMatch(ipString)) return true;
            else return false;
        }

        public static bool IsHostname(this string hostnameString)
        {
            // Dot-separated labels of letters, digits and hyphens, with no hyphen at either end of
            // a label. An empty string does not match.
            Regex r = new Regex(@"^(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]*[a-zA-Z0-9])\.)*([A-Za-z0-9]|[A-Za-z0-9][A-Za-z0-9\-]*[A-Za-z0-9])$");
            if (r.IsMatch(hostnameString)) return true;
            else return false;
        }

        public static bool IsUploadServiceUrl(this string serviceUrl)
        {
            if (IsHostname(serviceUrl) && serviceUrl.EndsWith("vendor.example")) return true;
            else return false;
        }

        public static void ForEach<T>(this IEnumerable<T> sequence, Action<T> action)
        {
            // Checked before iterating, so no item is visited when action is null.
            if (action == null) throw new ArgumentNullException("action");
            foreach (T item in sequence) action(item);
        }

        // Adjust a list to Count.
        // New values are duplicated from CloneValue except the value is equal with iCurrent.
        public static void AdjustCountClone<T>(this List<T> List, int Count, T CloneValue, int iCurrent)
        {
            /// remove
            if (Count < List.Count) { List.RemoveRange(Count, List.Count - Count); }

            // The entry added at index iCurrent is the CloneValue reference and every other
            // added entry is a clone. For a T that is not ICloneable, the clone branch
            // throws InvalidCastException.
            while (Count > List.Count)
            {
                if (List.Count == iCurrent) { List.Add(CloneValue); }
                else { List.Add((T)((ICloneable)CloneValue).Clone()); }
            }

        }
        // Adjust a list to Count.
        // New values are created using default method ()
        public static void AdjustCountNew<T>(this List<T> List, int Count) where T : new()
        {
            /// remove
            if (Count < List.Count) { List.RemoveRange(Count, List.Count - Count); }

            // A negative Count makes RemoveRange throw ArgumentOutOfRangeException.
            while (Count > List.Count)
            {
                List.Add(new T());
            }
        }
        
        // Compare the changes to the two objects.
        // Note, doesn't work for Reference type objects that doesn't implement IComparable
        // the result returned for the comparison use only the properties that can be read from object.
        // Also, this method doesn't work with arrays
        public static bool CompareChanges(this object object1, object object2)
        {  
            // null check
            if (object1 == null && object2 == null)
            {
                return true;
            }
            // if one of the object is null then the two objects are different
            else if (object1 == null || object2 == null)
            {
                return false;
            }

            // get the object types
            System.Type type1 = object1.GetType();
            System.Type type2 = object2.GetType();

            // if the two objects are of diffrent types then they are different
            if (!type1.Equals(type2))
            {
                return false;
            }

            // if the object implents IComparable then call Equals
            if (object1 is IComparable)
            {
                // Uses Equals, not CompareTo, so strings and numbers compare by value.
                return ((IComparable)object1).Equals(object2);
            }

            // now iterate the properties of the two objects and compare them
            foreach (System.Reflection.PropertyInfo property in type1.GetProperties().ToList())
            {

                object value1 = property.GetValue(object1, null);
                object value2 = property.GetValue(object2, null);

                // if the properties value doesn't equal and they don't contain 
                // complex object which cannot directly compared then
                // the two objects are different
                if (value1 != value2)
                {
                    if (value1 == null)
                    {
                        return false;
                    }
                    else if (value2 == null)
                    {
                        return false;
                    }
                    if (value1 is IComparable)
                    {
                        if (!((IComparable)value1).Equals(value2))
                            return false;
                    }
                    else if (value1 is System.Collections.IEnumerable)
                    {
                        System.Collections.IEnumerable enum1 = (System.Collections.IEnumerable)value1, enum2 = (System.Collections.IEnumerable)value2;
                        System.Collections.IEnumerator iter1 = enum1.GetEnumerator(),
                            iter2 = enum2.GetEnumerator();
                        while (iter1.MoveNext())
                        {
                            if (!iter2.MoveNext())
                                return false;
                            if (!CompareChanges(iter1.Current, iter2.Current))
                                return false;
                        }
                        if (iter2.MoveNext())
                            return false;
                    }
                    else if (value1 is ValueType)
                    {
                        if (!value1.Equals(value2))  
                            return false;
                    }
                    else
                    {
                        if (!CompareChanges(value1, value2))
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Combine two types of arrays of the same type into a single array.
        /// </summary>
        /// <typeparam name="T">type of the objects</typeparam>
        /// <param name="array">the first array</param>
        /// <param name="otherArray">the second array</param>
        /// <returns>the combined array of the two</returns>
        /// Usage:
        /// int[] smallArray = {1, 2, 3};
        /// int[] mediumArray = {4, 5, 6, 7, 8};
        /// int[] largeArray = {9, 10, 11, 12, 13, 14, 15, 16};
        /// int[] combinedArray = smallArray.Concat(mediumArray).Concat(largeArray).ToArray();
        /// 
        /// The above code will execute 
        ///      smallArray.Concat(mediumArray) ==> {1, 2, 3, 4, 5, 6, 7, 8}
        /// The combine this array with the third array ==> {1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16}
        public static T[] Concat<T>(this T[] array, T[] otherArray)
        {
            // Either array being null throws NullReferenceException.
            var thisLength = array.Length;
            var otherLength = otherArray.Length;

            var combinedArray = new T[thisLength + otherLength];

            System.Array.Copy(array, combinedArray, thisLength);
            System.Array.Copy(otherArray, 0, combinedArray, thisLength, otherLength);

            return combinedArray;
        }
        /// <summary>
        ///  Copy a portion of the array into a new array.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array">Source Array</param>
        /// <param name="startIndex">Stating Index where the sub array will start in the source array</param>
        /// <param name="length">Number of elements to take from the source array</param>
        /// <returns> the sub array copy portion</returns>
        /// Usage:
        /// int[] A = {1, 2, 3, 4, 5, 6, 7, 8, 9};
        /// int[] sub = A.SubArray(1, 3);
        ///     Result: sub = {2, 3, 4}
        public static T[] SubArray<T>(this T[] array, int startIndex, int length)
        {
            T[] subArray = new T[length];
            // Array.Copy throws if startIndex is negative or startIndex + length runs past the
            // source.
            System.Array.Copy(array, startIndex, subArray, 0, length);
            return subArray;
        }

        /// <summary>
        /// Copy a portion of the array from the start index position to the end.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array"></param>
        /// <param name="startIndex"></param>
        /// <returns>the sub array</returns>
        /// Usage:
        /// int[] A = {1, 2, 3, 4, 5, 6, 7, 8, 9};
        /// int[] sub = A.SubArray(5);
        ///     Result: sub = {6, 7, 8, 9}
        public static T[] SubArray<T>(this T[] array, int startIndex)
        {
            return array.SubArray(startIndex, array.Length - startIndex);
        }

        public static T[] SubArray<T>(this T[] array, long startIndex)
        {
            return array.SubArray(startIndex, array.Length - startIndex);
        }
        public static T[] SubArray<T>(this T[] array, long startIndex, long length)
        {
            T[] subArray = new T[length];
            System.Array.Copy(array, startIndex, subArray, 0, length);
            return subArray;
        }

        public static bool IsZero(this double value)
        {
            // The threshold is ten times double epsilon (2.220446049250313e-16 × 10).
            return Math.Abs(value) < 2.220446049250313e-15;
        }

        public static DoubleN ToDoubleN(this double? value)
        {
            return new DoubleN(value);
        }
        /// <summary>
        /// Code 8 keeps today. Codes 1 to 7 select the next such weekday (Monday = 1, Sunday = 7),
        /// or today if it matches. For example, on Wednesday code 1 adds 1 + 7 − 3 = 5 days. An end
        /// time earlier than the start time moves dtTo to the next day, so 22:00–06:00 crosses
        /// midnight.
        /// </summary>
        public static bool ToDateTimeRange(this double? value, DateTime dtNow, out DateTime dtFrom, out DateTime dtTo)
        {
            int iWT;
            int iDoW, iToD;
            DateTime dtBase;
            int iFromHH, iFromMM;
            int iToHH, iToMM;
            if (value.ToTimeRange(out iWT, out iFromHH, out iFromMM, out iToHH, out iToMM))
            {
                dtBase = dtNow;
                switch (iWT)
                {
                    case 8:
                        break;
                    case 0:
                    case 9:
                        iToD = (int)dtNow.DayOfWeek; //DayOfWeek: Sunday=0, Monday=1, ...... Sat=6
                        if (iToD == 0) iToD = 7; // Sunday ==> 7.  Later! DayOfWeek: Monday=1, Tue=2, ....... Sun=7
                        if (iWT == 0)
                        {
                            if (iToD > 5)
                            {
                                dtBase = dtBase.AddDays(8 - iToD);
                            }
                        }
                        else // (iWT == 9)
                        {
                            if (iToD < 6)
                            {
                                dtBase = dtBase.AddDays(6 - iToD);
                            }
                        }
                        break;
                    default:
                        iToD = (int)dtNow.DayOfWeek; //DayOfWeek: Sunday=0, Monday=1, ...... Sat=6
                        if (iToD == 0) iToD = 7; // Sunday ==> 7.  Later! DayOfWeek: Monday=1, Tue=2, ....... Sun=7
                        iDoW = iWT;
                        if (iToD < iDoW)
                        {
                            dtBase = dtBase.AddDays(iDoW - iToD);
                        }
                        else if (iToD > iDoW)
                        {
                            dtBase = dtBase.AddDays(iDoW + 7 - iToD);
                        }
                        break;
                }

                dtFrom = new DateTime(dtBase.Year, dtBase.Month, dtBase.Day, 0, iFromMM, 0).AddHours(iFromHH);
                if (iToHH < iFromHH || (iToHH == iFromHH && iToMM < iFromMM))
                {
                    dtBase = dtBase.AddDays(1);
                }
                dtTo = new DateTime(dtBase.Year, dtBase.Month, dtBase.Day, 0, iToMM, 0).AddHours(iToHH);
                return true;
            }

            dtFrom = DateTime.MinValue;
            dtTo = DateTime.MinValue;
            return false;
        }
        /// <summary>
        /// Decodes the digits W HH MM HH MM. For example, 308301730 gives weekday code 3 and
        /// 08:30–17:30. The fraction is dropped, and negative values produce negative parts that
        /// fail the range check.
        /// </summary>
        public static bool ToTimeRange(this double? value, out int iWT, out int iFromHH, out int iFromMM, out int iToHH, out int iToMM)
        {
            if (value != null)
            {
                try
                {
                    iWT = (int)value.Value / 100000000;
                    int tTime = (int)value.Value % 100000000;
                    iFromHH = tTime / 1000000;
                    tTime = tTime % 1000000;
                    iFromMM = tTime / 10000;
                    tTime = tTime % 10000;
                    iToHH = tTime / 100;
                    iToMM = tTime % 100;

                    if (iWT >= 0 && iWT <= 9 &&
                        iFromHH >= 0 && iFromHH <= 24 && iFromMM >= 0 && iFromMM <= 59 &&
                        iToHH >= 0 && iToHH <= 24 && iToMM >= 0 && iToMM <= 59)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            iWT = 0;
            iFromHH = 0;
            iToHH = 0;
            iFromMM = 0;
            iToMM = 0;
            return false;
        }

        /// <summary>
        /// Inverse of ToTimeRange. For code 0 the leading "0" disappears in the number: (0, 8, 30,
        /// 17, 30) gives "008301730", which becomes 8301730 and still decodes to code 0.
        /// </summary>
        public static double? FromTimeRange(int iWT, int iFromHH, int iFromMM, int iToHH, int iToMM)
        {
            if (iWT >= 0 && iWT <= 9 &&
                iFromHH >= 0 && iFromHH <= 24 && iFromMM >= 0 && iFromMM <= 59 &&
                iToHH >= 0 && iToHH <= 24 && iToMM >= 0 && iToMM <= 59)
            {
                return DoubleOrNull(iWT.ToString("0") + iFromHH.ToString("00") +
                                            iFromMM.ToString("00") + iToHH.ToString("00") + iToMM.ToString("00"));
            }
            return null;
        }

        static double? DoubleOrNull(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                // A leading 'N' means no value.
                if (s[0] == 'N')
                    return null;

                double result = 0;
                if (Assemble.Model.Compatibility.ConvertMfc.TryParseDouble(s, out result))
                {
                    return result;
                }
            }
            return null;
        }

        public static bool Contains<TSource, TResult>(this IEnumerable<TSource> source, TResult value, Func<TSource, TResult> selector)
        {
            foreach (var item in source)
            {
                // Stops at the first match. A selector returning null makes the Equals call throw
                // NullReferenceException.
                if (selector(item).Equals(value))
                    return true;
            }
            return false;
        }
    }
}
