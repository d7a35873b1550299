using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public class OpcXmlPortConfig : ISerializableList
    {
        
        public OpcXmlPortConfigItem[] Items = new OpcXmlPortConfigItem[0];

        public OpcXmlPortConfig()
        {
        }

        public void Create(int iCount)
        {
            Items = new OpcXmlPortConfigItem[iCount];
            for (int i = 0; i < Items.Length; i++)
            {
                Items[i] = new OpcXmlPortConfigItem();
            }
        }

        /// <summary>
        /// Connector indexes run across items back to back. With item counts 2, 3 and 1, index 3
        /// falls in item 1 with subIndex 1. An index past the total returns null and subIndex 0.
        /// </summary>
        public OpcXmlPortConfigItem GetItemByConIndex(int conIndex, out int subIndex)
        {
            int num = 0;
            int num2 = 0;
            for (int i = 0; i < Items.Length; i++)
            {
                num += Items[i].ItemCount;
                if (num > conIndex)
                {
                    subIndex = conIndex - num2;
                    return Items[i];
                }
                num2 = num;
            }
            subIndex = 0;
            return null;
        }

        /// <summary>
        /// Only items marked IsOutput with a nonzero count get a connector, but every item's count
        /// still advances the offset, so the inputs stay aligned with their configured positions.
        /// multiInputs must cover the sum of all item counts.
        /// </summary>
        public List<OpcItemConnector> GetAllReadConnectors(PortConnector[] multiInputs)
        {
            int num2;
            int num3;
            OpcXmlPortConfigItem opcXmlPortConfigItem;
            List<OpcItemConnector> list = new List<OpcItemConnector>(Items.Length);
            int num = 0;
            for (num3 = 0; num3 < Items.Length; num3++)
            {
                opcXmlPortConfigItem = Items[num3];
                if (opcXmlPortConfigItem.ItemCount > 0 && opcXmlPortConfigItem.IsOutput)
                {
                    PortConnector[] array = new PortConnector[opcXmlPortConfigItem.ItemCount];
                    for (num2 = 0; num2 < opcXmlPortConfigItem.ItemCount; num2++)
                    {
                        array[num2] = multiInputs[num2 + num];
                    }
                    list.Add(new OpcItemConnector(opcXmlPortConfigItem, array));
                }
                num += opcXmlPortConfigItem.ItemCount;
            }
            return list;
        }

        public Array Array => Items;
    }
}
