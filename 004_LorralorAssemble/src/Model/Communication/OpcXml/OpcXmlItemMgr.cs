using System;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.OpcXml
{
    /// <summary>
    /// Items of one request; reply items name their item by the client handle, which is the index
    /// into the items.
    /// </summary>
    public abstract class OpcXmlItemMgr
    {
        private IOpcXmlItem[] m_items = new IOpcXmlItem[0];

        protected void SetItems(IOpcXmlItem[] theItems)
        {
            m_items = theItems;
        }

        protected void ValueChanges(SubscribeItemValue[] items)
        {
            if (items == null)
                return;
            ItemValue[] values = new ItemValue[items.Length];
            for (int i = 0; i < items.Length; i++)
                values[i] = items[i].ItemValue;
            ValueChanges(values);
        }

        /// <summary>
        /// Hands each reply value to its item: bad quality and errors mark the item, a timestamp
        /// older than the item's last one is reported and skipped.
        /// </summary>
        protected void ValueChanges(ItemValue[] items)
        {
            if (items == null)
                return;
            foreach (ItemValue value in items)
            {
                int index;
                if (value == null || !int.TryParse(value.ClientItemHandle, out index) || index < 0 || index >= m_items.Length)
                    continue;
                IOpcXmlItem item = m_items[index];
                if (value.ResultID != null && value.ResultID.Name.StartsWith(OpcErrorPrefix.Error))
                {
                    item.QualityError(value.ResultID.Name);
                    continue;
                }
                if (value.Quality != null && value.Quality.QualityField != qualityBits.good && value.Quality.QualityField != qualityBits.goodLocalOverride)
                {
                    item.QualityError(value.Quality.QualityField.ToString());
                    continue;
                }
                if (value.TimestampSpecified)
                {
                    if (value.Timestamp < item.TimeStamp)
                    {
                        item.TimeError(value.Timestamp);
                        continue;
                    }
                    item.TimeStamp = value.Timestamp;
                }
                else
                {
                    item.TimeStamp = DateTime.Now;
                }
                if (value.Value != null)
                    item.SetValue(value.Value);
            }
        }

        protected void CommunicationError()
        {
            foreach (IOpcXmlItem item in m_items)
                item.CommunicationError();
        }
    }
}
