using System;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public class CodesysPortConfig : ISerializableList
    {
        public CodesysPortConfigItem[] Items = new CodesysPortConfigItem[0];

        public CodesysPortConfig()
        {
        }

        public void Create(int iCount)
        {
            Items = new CodesysPortConfigItem[iCount];
            for (int i = 0; i < Items.Length; i++)
            {
                Items[i] = new CodesysPortConfigItem();
            }
        }

        public Array Array => Items;
    }
}
