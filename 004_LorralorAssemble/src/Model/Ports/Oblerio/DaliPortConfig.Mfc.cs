/*
 * Holds a list of DaliPortConfigItem entries, empty at first, and exposes it as a plain array
 * through ISerializableList.Array so that serializer code can read it as a list.
 */
using System;
using System.Xml.Serialization;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Oblerio
{
    public class DaliPortConfig : ISerializableList
    {
        #region public Eigenschaften
        public DaliPortConfigItem[] Items = new DaliPortConfigItem[0];
        #endregion

        /// <summary>
        /// Replaces the array with iCount new default items. A count of zero gives an empty array,
        /// and a negative count throws.
        /// </summary>
        public void Create(Int32 iCount)
		{
            Items = new DaliPortConfigItem[iCount];
            for (int i = 0; i < Items.Length; i++)
            {
                Items[i] = new DaliPortConfigItem();
            }
        }
        #region ISerializableList Member
        public Array Array
        {
            get { return Items; }
        }
		#endregion
	}
}
