/*
 * Holds a resizable array of ModeInfo and exposes it as Array and Count for ISerializableList; it
 * starts with one element, and each resize builds a new array.
 */
using System;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports
{
    public class ModeInfoList: ISerializableList, IDisposable
    {
        public ModeInfo[] Values;


        /// <summary>
        /// 构造
        /// </summary>
        public ModeInfoList()
        {
            Values = new ModeInfo[] { new ModeInfo() };
        }
        public System.Array Array { get { return this.Values; } }

        public int Count { get { return this.Values.Length; } }

        /// <summary>
        /// 调整大小
        /// </summary>
        /// <param name="iLengthNew"></param>
        public void AdjustCountNew(int iLengthNew)
        {
            // An unchanged length keeps the same array instance; otherwise, going from 2 to 4
            // copies both entries and adds two new ones, and going from 4 to 2 keeps the first
            // two.
            if (iLengthNew == Values.Length)
            {
                return;
            }
            ModeInfo[] newnewValues = new ModeInfo[iLengthNew];
            for (int i = 0; i < iLengthNew; i++)
            {
                if (i < Values.Length)
                {
                    newnewValues[i] = Values[i];
                }
                else
                {
                    newnewValues[i] = new ModeInfo();
                }
            }
            Values = newnewValues;
        }
        /// <summary>
        /// 调整大小
        /// </summary>
        /// <param name="iRemove"></param>
        public void RemoveAt(int iRemove)
        {
            // An out-of-range index is ignored; for example, removing index 1 from three entries
            // gives new[0]=old[0] and new[1]=old[2].
            if ((iRemove >= Values.Length || iRemove < 0))
            {
                return;
            }
            ModeInfo[] newValues = new ModeInfo[Values.Length - 1];
            for (int i = 0; i < iRemove; i++)
            {
                newValues[i] = Values[i];
            }
            for (int i = iRemove, loopTo = (newValues.Length - 1); i <= loopTo; i++)
                newValues[i] = Values[i + 1];
            Values = newValues;
        }
        /// <summary>
        /// 调整大小
        /// </summary>
        /// <param name="iLength"></param>
        public void Create(int iLength)
        {
            // All previous entries are replaced by fresh ones; a length of 0 gives an empty array.
            Values = new ModeInfo[iLength];

            for (int i = 0, loopTo = iLength - 1; i <= loopTo; i++)
                Values[i] = new ModeInfo();
        }

        /// <summary>
        /// After this, Values is null, so Count and Array must not be read again.
        /// </summary>
        public void Dispose()
        {
            if ((this.Values != null))
            {
                for (int i = 0; i < Values.Length; i++)
                {
                    Values[i] = null;
                }
                Values = null;
            }
        }
    }
}
