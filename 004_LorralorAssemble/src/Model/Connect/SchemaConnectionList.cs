/*
 * Groups a schema's port connections by function-block connector, keyed by the block's GUID
 * string, its address and a connector ID. Each key owns one item holding a source list and a sink
 * list. The two Get...ConnectionList methods look up or create that item, so source and sink
 * lookups for the same key share it. A caller-held index speeds repeated lookups, and Dispose
 * releases the separate Connections list.
 */
using System.Collections;
using Lorralor.Assemble.Model.Ports;


namespace Lorralor.Assemble.Model.Connect
{
    public class SchemaConnectionList : System.IDisposable
    {
        private ArrayList items = new ArrayList();

        public PortConnectionMfcList Connections = new PortConnectionMfcList(100);

        public SchemaConnectionList()
        {
        }

        public ArrayList SourceAndSinkConnections
        {
            get
            {
                return items;
            }
        }


        public void Add(SchemaConnectionListItem item)
        {
            items.Add(item);
        }

        /// <summary>
        /// ArrayList.Remove uses Equals, which the item class does not override, so only that same
        /// instance is removed.
        /// </summary>
        public void Remove(SchemaConnectionListItem item)
        {
            items.Remove(item);
        }


        public PortConnectionMfcList GetSourceConnectionList(string fbGuid,
          ushort fbAddress, byte conId, ref int iIndex)
        {

            // iIndex is a hint from an earlier call and must not be negative. The item at that
            // position is tried first, then the whole list is scanned, and a new item is appended
            // if no key matches. iIndex is set to where the item was found or added.
            if (iIndex < items.Count)
            {
                SchemaConnectionListItem iLI = items[iIndex] as SchemaConnectionListItem;
                if (iLI.FBGuid == fbGuid && iLI.FBAddress == fbAddress && iLI.ConId == conId)
                    return iLI.SourceConnectionList;
            }

            for (int i = 0, c = items.Count; i < c; i++)
            {
                SchemaConnectionListItem iLI = items[i] as SchemaConnectionListItem;
                if (iLI.FBGuid == fbGuid && iLI.FBAddress == fbAddress && iLI.ConId == conId)
                {
                    iIndex = i;
                    return iLI.SourceConnectionList;
                }

            }

            // A key seen for the first time gets a new item, so this method never returns null.
            SchemaConnectionListItem sCL = new
              SchemaConnectionListItem(fbGuid, fbAddress, conId);

            iIndex = items.Count;
            items.Add(sCL);

            return sCL.SourceConnectionList;
        }

        public PortConnectionMfcList GetSinkConnectionList(string fbGuid,
          ushort fbAddress, byte conId, ref int iIndex)
        {

            // Same lookup as GetSourceConnectionList but returns the sink list; an item created
            // here also gets an empty source list for later source lookups.
            if (iIndex < items.Count)
            {
                SchemaConnectionListItem iLI = items[iIndex] as SchemaConnectionListItem;
                if (iLI.FBGuid == fbGuid && iLI.FBAddress == fbAddress && iLI.ConId == conId)
                    return iLI.SinkConnectionList;
            }

            for (int i = 0, c = items.Count; i < c; i++)
            {
                SchemaConnectionListItem iLI = items[i] as SchemaConnectionListItem;
                if (iLI.FBGuid == fbGuid && iLI.FBAddress == fbAddress && iLI.ConId == conId)
                {
                    iIndex = i;
                    return iLI.SinkConnectionList;
                }

            }

            SchemaConnectionListItem sCL = new SchemaConnectionListItem(fbGuid, fbAddress, conId);
            iIndex = items.Count;
            items.Add(sCL);

            return sCL.SinkConnectionList;
        }

        /// <summary>
        /// Unlike the two getters, this only searches and returns null for an unknown key.
        /// </summary>
        public SchemaConnectionListItem Get(string fbGuid,
          ushort fbAddress, byte conId)
        {
            for (int i = items.Count, j = 0; j < i; j++)
            {
                SchemaConnectionListItem item = (SchemaConnectionListItem)items[j];
                if (item.FBGuid == fbGuid && item.FBAddress == fbAddress && item.ConId == conId)
                {
                    return item;
                }
            }
            return null;

        }
        #region IDisposable Member

        public void Dispose()
        {
            if (Connections != null)
            {
                Connections.Dispose();
                Connections = null;
            }

            if (items != null)
            {
                // Items are cleared from the list without calling their own Dispose.
                items.Clear();
                items = null;

            }

        }
        #endregion
    }

    /// <summary>
    /// One key of the connection list, with its own source and sink connection lists.
    /// </summary>
    public class SchemaConnectionListItem : System.IDisposable
    {
        
        public ushort FBAddress;
        public byte ConId;

        public string FBGuid;
        public PortConnectionMfcList SourceConnectionList = new PortConnectionMfcList(2);
        public PortConnectionMfcList SinkConnectionList = new PortConnectionMfcList(2);

        public SchemaConnectionListItem(string fbGuid, ushort fbAddress, byte conId)
        {
            FBAddress = fbAddress;
            ConId = conId;
            FBGuid = fbGuid;
        }

        #region IDisposable Member

        public void Dispose()
        {
            // Each list is disposed and nulled, so a second Dispose does nothing.
            if (SourceConnectionList != null)
            {
                SourceConnectionList.Dispose();
                SourceConnectionList = null;
            }

            if (SinkConnectionList != null)
            {
                SinkConnectionList.Dispose();
                SinkConnectionList = null;
            }

        }
        #endregion
    }
}
