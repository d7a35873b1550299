/*
 * Holds port connections in an array kept sorted by source and sink function block, address and
 * connector id; m_Count slots are in use and the rest are spare. Add inserts in order and grows
 * the array by a fixed step when it is full, and Remove shifts later entries left. A connection's
 * id is its current index, so ids move whenever an earlier entry is added or removed.
 */
#region Using Directives

using System;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;

using FLAGMfcDebug = Lorralor.Assemble.Model.Compatibility.LogMfc;
#endregion

namespace Lorralor.Assemble.Model.Ports
{
	/// <summary>
	/// Summary description for PortConnectionMfcList.
	/// </summary>
	public class PortConnectionMfcList
	{
		PortConnectionMfc[] m_Values;
        int m_Count=0;
        int m_SizeGrow=5;
        int m_Size=5;
		/// <summary>
		/// iSize is both the initial capacity and the step added whenever Add finds the array full;
		/// Clear reallocates to this size.
		/// </summary>
		public PortConnectionMfcList(int iSize)
		{
            m_SizeGrow = iSize;
            m_Size = iSize;
            m_Values = new PortConnectionMfc[m_Size];
		}
		/// <summary>
		/// There is no check against Count, so an index past Count but within capacity returns a
		/// spare slot, which may be null.
		/// </summary>
		public PortConnectionMfc Value(int iPos)
		{
			return m_Values[iPos];
		}
		public int Count
		{
            get{return m_Count;}
		}

        /// <summary>
        /// Key equality for Remove: all six fields compared by value, not by reference.
        /// </summary>
        private static bool AreEqual(PortConnectionMfc item1, PortConnectionMfc item2)
        {
            if (item1.SourceFBGuid.CompareTo(item2.SourceFBGuid) != 0) 
                return false;
            if (item1.SinkFBGuid.CompareTo(item2.SinkFBGuid) != 0)
                return false;
            if (item1.SourceFBAddress != item2.SourceFBAddress)
                return false;
            if (item1.SinkFBAddress != item2.SinkFBAddress)
                return false;
            if (item1.SourcePortConID != item2.SourcePortConID)
                return false;
            if (item1.SinkPortConID != item2.SinkPortConID)
                return false;
            return true;

        }
        /// <summary>
        /// Ordering for Add. It compares the source guid, sink guid, source address, sink address
        /// and then the source connector id. The sink connector id is not used, so two connections
        /// differing only there are not greater either way.
        /// </summary>
        private static bool IsGreater(PortConnectionMfc item1, PortConnectionMfc item2)
        {
            int iSort = item1.SourceFBGuid.CompareTo(item2.SourceFBGuid);
            if (iSort > 0) 
                return true;
            if (iSort < 0)
                return false;
            iSort = item1.SinkFBGuid.CompareTo(item2.SinkFBGuid);
            if (iSort > 0)
                return true;
            if (iSort < 0)
                return false;
            if (item1.SourceFBAddress > item2.SourceFBAddress)
                return true;
            if (item1.SourceFBAddress < item2.SourceFBAddress)
                return false;
            if (item1.SinkFBAddress > item2.SinkFBAddress)
                return true;
            if (item1.SinkFBAddress < item2.SinkFBAddress)
                return false;
            if (item1.SourcePortConID > item2.SourcePortConID)
                return true;
            
            
            return false;

        }

		
		
		/// <summary>
		/// Entries greater than pcon move one slot right, and pcon goes after everything not
		/// greater, so equal keys keep insertion order. Example: with A and C present, adding B
		/// moves C to slot 2 and puts B in slot 1.
		/// </summary>
		public void Add(PortConnectionMfc pcon)
		{
            if (m_Count >= m_Values.Length)
            {
                PortConnectionMfc[] newValues = new PortConnectionMfc[m_Values.Length + m_SizeGrow];
                for (int i = 0; i < Count; i++)
                {
                    newValues[i] = m_Values[i];
                    m_Values[i] = null;
                }
                m_Values = newValues;
            }
            int iFrom = m_Count - 1;
            int iTo = m_Count;
            while ( iFrom>=0 &&  IsGreater(m_Values[iFrom], pcon))
            {
                m_Values[iTo] = m_Values[iFrom];
                iFrom--;
                iTo--;
            }
            m_Values[iTo] = pcon;
            m_Count++;
		}

		/// <summary>
		/// Removes only the first entry whose key fields match pcon; later entries shift left, the
		/// freed last slot is nulled, and the removed connection is not disposed.
		/// </summary>
		public bool Remove(PortConnectionMfc pcon)
		{
			if (m_Values == null)
				return false;
			if (m_Values.Length<1)
				return false;
			bool bCatchFirst = false;
			for(int i=0;i<m_Count;i++)
			{
				// identify - different einheiten
				if (AreEqual(m_Values[i], pcon ))
					bCatchFirst=true;
				if (bCatchFirst)
				{
					if (i+1<m_Count)
						m_Values[i] = m_Values[i+1];
					else
						m_Values[i] = null;
				}
			}
			if (bCatchFirst)
				m_Count--;
			return bCatchFirst;
		}

		public void Clear()
		{
			ClearContent();
			m_Values = new PortConnectionMfc[m_Size];
		}

		private void ClearContent()
		{
			for(int i=0;i<m_Count;i++)
				m_Values[i].Dispose();
			m_Count = 0;
		}

		public void Dispose()
		{
			ClearContent();
			m_Values = null;
		}

		/// <summary>
		/// Disposes any previous contents, then fills every slot with a fresh connection for fb and
		/// counts them all, so the next Add grows the array first.
		/// </summary>
		public void Create(int iLength, FunctionBlockMfc fb)
		{
			if (m_Values!=null)
				Dispose();
			m_Values = new PortConnectionMfc[iLength];
			for(int i=0;i<iLength;i++)
				m_Values[i] = new PortConnectionMfc(fb);
			m_Count = iLength;
		}
		/// <summary>
		/// Allocates an empty array of the initial size without disposing existing entries; it is
		/// needed after Dispose, which leaves m_Values null.
		/// </summary>
		public void Create()
		{
			m_Values = new PortConnectionMfc[m_Size];
			m_Count = 0;
		}


		/// <summary>
		/// The id is the array index, so valid ids run from 0 to Count-1; anything else gives null.
		/// </summary>
		public PortConnectionMfc FindByConnectionId(ushort id)
		{
			if (id<m_Count)
				return m_Values[id];
			return null;
		}


		/// <summary>
		/// Reverse of FindByConnectionId using ==. When the connection is absent it logs and
		/// returns Count, which FindByConnectionId maps back to null.
		/// </summary>
		public ushort GetConnectionId(PortConnectionMfc coc)
		{

			ushort i=0;
			while( i<m_Count && m_Values[i] != coc)i++;
			if (i>=m_Count)
				FLAGMfcDebug.Debug("dbgCode=1204926816");
			return i;
		}

	}
}
