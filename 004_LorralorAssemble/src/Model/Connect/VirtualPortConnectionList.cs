/*
 * Keeps connection items in a plain array that is replaced by a new one on every size change, and
 * exposes that array to the serializer through Array and Count. Add grows the array by one through
 * AdjustCountNew and then stores the item in the last slot. RemoveAt and Remove copy the remaining
 * items into a shorter array. Create rebuilds the array filled with new empty items. Dispose
 * clears each slot and drops the array.
 */
using System;

namespace Lorralor.Assemble.Model.Connect
{
    public class VirtualPortConnectionList : Lorralor.Assemble.Model.Serializer.ISerializableList, IDisposable
    {
        public System.Array Array => Values;

        public int Count
        {
            get
            {
                return Values.Length;
            }
        }

        /// <summary>
        /// Backing array that is replaced rather than resized. Its length is the Count, so code
        /// holding an old reference does not see later changes.
        /// </summary>
        public VirtualPortConnectionListItem[] Values;

        public VirtualPortConnectionList()
        {
            Values = new VirtualPortConnectionListItem[0];
        }

        public void Add(VirtualPortConnectionListItem item)
        {
            // Growing by one appends a new empty item, which the next line then overwrites with
            // the given one.
            AdjustCountNew(Count + 1);
            Values[Count - 1] = item;
        }

        /// <summary>
        /// Copies existing items up to the new length and fills any new slots with fresh empty
        /// items. A shorter length drops trailing items, and an equal length does nothing.
        /// </summary>
        public void AdjustCountNew(int iLengthNew)
        {
            if (iLengthNew == Values.Length)
            {
                return;
            }

            VirtualPortConnectionListItem[] mfcpIOPortArray = new VirtualPortConnectionListItem[iLengthNew];

            for (int i = 0; i < iLengthNew; i++)
            {
                if (i < Values.Length)
                {
                    mfcpIOPortArray[i] = Values[i];
                }
                else
                {
                    mfcpIOPortArray[i] = new VirtualPortConnectionListItem();
                }
            }

            Values = mfcpIOPortArray;
        }

        public void RemoveAt(int iRemove)
        {
            // An index outside the array is ignored rather than raising an error.
            if (iRemove >= Values.Length || iRemove < 0)
            {
                return;
            }

            // Items before the index keep their position and those after it shift down by one:
            // removing index 1 of [a,b,c] gives [a,c].
            VirtualPortConnectionListItem[] mfcpIOPortArray = new VirtualPortConnectionListItem[Values.Length - 1];

            for (int i = 0; i < iRemove; i++)
            {
                mfcpIOPortArray[i] = Values[i];
            }

            for (int i = iRemove; i < mfcpIOPortArray.Length; i++)
            {
                mfcpIOPortArray[i] = Values[i + 1];
            }

            Values = mfcpIOPortArray;
        }

        public void Remove(VirtualPortConnectionListItem item)
        {
            // Matches by reference and removes only the first occurrence. An item that is not in
            // the list changes nothing.
            for (int i = 0; i < Count; i++)
            {
                if (object.ReferenceEquals(Values[i], item))
                {
                    RemoveAt(i);
                    return;
                }
            }
        }

        public void Create(int iLength)
        {
            // Discards any previous items. Every slot then holds a new empty item, so no slot is
            // null afterwards.
            Values = new VirtualPortConnectionListItem[iLength];
            for (int i = 0; i < iLength; i++)
            {
                Values[i] = new VirtualPortConnectionListItem();
            }
        }

        public void Dispose()
        {
            if (Values != null)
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
