/*
 * Holds the ordered OPC XML item configurations of a port and maps the port's flat connector list
 * onto them. Each item claims ItemCount consecutive connectors, so a running sum of counts finds
 * where an item starts. GetItemByConIndex and GetAllReadConnectors both rely on this layout.
 */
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

        /// <summary>
        /// Replaces all items with iCount new default items.
        /// </summary>
        public void Create(int iCount)
        {
            Items = new OpcXmlPortConfigItem[iCount];
            for (int i = 0; i < Items.Length; i++)
            {
                Items[i] = new OpcXmlPortConfigItem();
            }
        }

        /// <summary>
        /// Walks a running total of counts. With counts 2 and 3, conIndex 3 passes the first item
        /// (end 2), lands in the second (end 5) and gives subIndex 1. An index past the total
        /// returns null with subIndex 0, and items with a count of zero are never matched.
        /// </summary>
        public OpcXmlPortConfigItem GetItemByConIndex(int conIndex, out int subIndex)
        {
            int itemEnd = 0;
            int itemStart = 0;
            for (int i = 0; i < Items.Length; i++)
            {
                itemEnd += Items[i].ItemCount;
                if (itemEnd > conIndex)
                {
                    subIndex = conIndex - itemStart;
                    return Items[i];
                }
                itemStart = itemEnd;
            }
            subIndex = 0;
            return null;
        }

        public List<OpcItemConnector> GetAllReadConnectors(PortConnector[] multiInputs)
        {
            int index;
            int itemIndex;
            OpcXmlPortConfigItem opcXmlPortConfigItem;
            List<OpcItemConnector> list = new List<OpcItemConnector>(Items.Length);
            int offset = 0;
            for (itemIndex = 0; itemIndex < Items.Length; itemIndex++)
            {
                opcXmlPortConfigItem = Items[itemIndex];
                // Only IsOutput items with connectors become read connectors, but offset grows for
                // every item, so later items keep their positions in multiInputs.
                if (opcXmlPortConfigItem.ItemCount > 0 && opcXmlPortConfigItem.IsOutput)
                {
                    PortConnector[] connectors = new PortConnector[opcXmlPortConfigItem.ItemCount];
                    for (index = 0; index < opcXmlPortConfigItem.ItemCount; index++)
                    {
                        connectors[index] = multiInputs[index + offset];
                    }
                    list.Add(new OpcItemConnector(opcXmlPortConfigItem, connectors));
                }
                offset += opcXmlPortConfigItem.ItemCount;
            }
            return list;
        }

        public Array Array => Items;
    }
}
