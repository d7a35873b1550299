/*
 * Holds modules in an array that is rebuilt on each Add or Remove, so Count is always its length
 * and there are no spare slots. Add refuses a module whose ID is already present, Remove drops the
 * entry with the module's ID, and FindAddress also compares ID, while GetNextAddress examines the
 * Address values set by Create(int). Dispose and Clear release the modules in different ways and
 * both leave an empty array.
 */
using System;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Connect;
namespace Lorralor.Assemble.Model.Ports
{
    public class AnyModulMfcList : ISerializableList
    {
        public AnyModulMfc[] Values;
        private SchemaMfc schema;

        public AnyModulMfcList(SchemaMfc schema)
        {
            this.schema = schema;
            Values = new AnyModulMfc[0];
        }
        #region Array
        /// <summary>
        /// Exposes the live array, so changes through it affect the list.
        /// </summary>
        public Array Array
        {
            get { return Values; }
        }
        #endregion
        #region Count
        public int Count
        {
            get { return Values.Length; }
        }
        #endregion
        #region SetSerializeCompatiblity
        /// <summary>
        /// Null entries are skipped.
        /// </summary>
        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            for (int i = 0; i < Count; ++i)
            {
                AnyModulMfc module = Values[i];
                if (module != null)
                {
                    module.SetSerializeCompatiblity(version); 
                }
            }
        }
        #endregion
        #region Add
        /// <summary>
        /// Fügt ein neues Modul zur Liste hinzu.
        /// </summary>
        /// <param name="modul">das Modul</param>
        /// <returns>true, wenn Modul hinzugefügt wurde, false wenn das Modul 
        /// schon in der Liste enthalten ist. Möglicherweise sind alle Werte, wie 
        /// z.B. das Label, geändert worden.</returns>
        public bool Add(AnyModulMfc modul)
        {

            // Walks the old array from its end, copying each entry one slot further back; if an
            // entry with the same ID turns up, the new array is dropped and nothing changes.
            // Otherwise every old entry ends one index higher and the new module lands at index 0,
            // e.g. [A, B] plus C gives [C, A, B].
            AnyModulMfc[] newArray = new AnyModulMfc[Values.Length + 1];
            int oldIndex = Values.Length - 1;
            int newIndex = newArray.Length - 1;
            while ((oldIndex >= 0) && (Values[oldIndex].ID != modul.ID))
            {
                newArray[newIndex] = Values[oldIndex];
                --oldIndex;
                --newIndex;
            }
            if (oldIndex >= 0)
            {
                newArray = null;
                return false;
            }
            newArray[newIndex] = modul;
            --newIndex;
            while (oldIndex >= 0)
            {
                newArray[newIndex] = Values[oldIndex];
                --oldIndex;
                --newIndex;
            }
            Values = newArray;
            return true;
        }
        #endregion
        #region Remove
        /// <summary>
        /// Entfernt das übergebene Modul aus der Liste.
        /// </summary>
        /// <param name="modul">das Modul</param>
        /// <returns>true, wenn erfolgreich.</returns>
        public bool Remove(AnyModulMfc modul)
        {
            if (Values.Length < 1)
                return false;
            // Removing B from [A, B, C]: C is copied, B is matched and skipped, A is copied,
            // giving [A, C] in the old order. The scan stops at index 0, which is tested
            // separately; if it does not match either, false is returned and the list is
            // unchanged.
            AnyModulMfc[] newArray = new AnyModulMfc[Values.Length - 1];
            int oldIndex = Values.Length - 1;
            int newIndex = newArray.Length - 1;
            while ((oldIndex > 0) && (Values[oldIndex].ID != modul.ID))
            {
                newArray[newIndex] = Values[oldIndex];
                --oldIndex;
                --newIndex;
            }
            if (Values[oldIndex].ID == modul.ID)
                --oldIndex;
            else
                return false;
            while (oldIndex >= 0)
            {
                newArray[newIndex] = Values[oldIndex];
                --oldIndex;
                --newIndex;
            }
            Values = newArray;
            return true;
        }
        #endregion
        #region FindAddress
        /// <summary>
        /// Sucht das Modul Adresse.
        /// </summary>
        /// <param name="id">die gesuchte Adresse</param>
        /// <returns>null, wenn nicht gefunden; ansonsten das gesuchte Modul.</returns>
        public AnyModulMfc FindAddress(UInt64 id)
        {
            // Returns the first module whose ID matches.
            int n = Values.Length;
            for (int i = 0; i < n; ++i)
            {
                if (Values[i].ID == id)
                    return Values[i];
            }
            return null;
        }
        #endregion
        #region Dispose
        /// <summary>
        /// Disposes every module and resets to an empty array; an empty list is left as it is.
        /// </summary>
        public void Dispose()
        {
            if (Values.Length != 0)
            {
                int n = Values.Length;
                for (int i = 0; i < n; ++i)
                {
                    if (Values[i] != null) Values[i].Dispose();
                    Values[i] = null;
                }
                Create();
            }
        }
        #endregion
        #region Clear
        /// <summary>
        /// Calls Clear on each module instead of Dispose, then resets to an empty array.
        /// </summary>
        public void Clear()
        {
            if (Values != null)
            {
                int n = Values.Length;
                for (int i = 0; i < n; ++i)
                {
                    if (Values[i] != null)
                    {
                        Values[i].Clear();
                        Values[i] = null;
                    }
                }
                Create();
            }
        }
        #endregion
        #region Create
        public void Create()
        {
            Values = new AnyModulMfc[0];
        }
        /// <summary>
        /// Replaces the contents with iCount fresh modules addressed 1 to iCount. Previous
        /// modules are not disposed here.
        /// </summary>
        public void Create(int iCount)
        {
            Values = new AnyModulMfc[iCount];
            for (int i = 0; i < iCount; i++)
            {
                Values[i] = new AnyModulMfc(schema);
                Values[i].Address = (ushort)(i + 1);
            }
        }
        #endregion
        #region GetNextAddress
        /// <summary>
        /// Gibt die nächste frei verfügbare Adresse zurück.
        /// </summary>
        /// <returns>verfügbare Adresse</returns>
        public ulong GetNextAddress()
        {
            // Returns the first 1-based position whose module Address differs from that position:
            // addresses [1, 2, 4] give 3, and [1, 2, 3] give 4. Values[address] is read before ++
            // increments the index, so it is the entry at the old index.
            ulong address = 0;
            while (address < (ulong)Values.Length)
            {
                if (Values[address].Address != ++address)
                {
                    return address;
                }
            }
            return (ulong)Values.Length + 1;
        }
        #endregion
    }
}
