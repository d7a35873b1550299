/*
 * Maps each mode object to its list of per-mode connection values and passes mode operations on to
 * every registered client. Clients sit in the first m_Count slots of an array that is resized
 * after each add: it grows when full and shrinks when too much is free. AddClient replaces the
 * value list of a client that is already registered. RemoveClient drops a client without disposing
 * its list, while Clear and Dispose dispose every list.
 */
#region Using Directives

using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
#endregion

namespace Lorralor.Assemble.Model.Ports
{
	/// <summary>
	/// Summary description for PortConnectionModeClientList.
	/// </summary>
	public class PortConnectionModeClientList:IDisposable
	{
        PortConnectionModeClient[] m_Values;
        int m_Count=0;
        /// <summary>
        /// Also serves as the free-slot threshold in IncreaseValues, and is recomputed after every
        /// resize.
        /// </summary>
        int m_GrowSize = 200;
        public PortConnectionModeClientList()
        {
            m_Values = new PortConnectionModeClient[m_GrowSize];
        }
        /// <summary>
        /// Called after each add. It reallocates to m_Count plus half the step when the array is
        /// full or has more than m_GrowSize free slots. The step then becomes 20 for up to 209
        /// slots and a fifth of the length above that. Example: the 200th client fills the initial
        /// 200 slots, giving 300 slots and step 60; after Clear, the next add sees 299 free slots
        /// and shrinks to 1 + 30 = 31 with step 20. The array grows as soon as it is full, so a
        /// free slot is always left for the next add.
        /// </summary>
        private void IncreaseValues()
        {
            bool bIncrease = false;
            if (m_Count >= m_Values.Length)
                bIncrease = true;
            else if (m_Values.Length - m_Count > m_GrowSize)
                bIncrease = true;
            if (bIncrease)
            {
                PortConnectionModeClient[] m_NewValues = new PortConnectionModeClient[m_Count + m_GrowSize / 2];
                int iTargetIndex = 0;
                for (int i = 0; i < m_Count; i++)
                {
                    m_NewValues[iTargetIndex] = m_Values[i];
                    iTargetIndex++;
                }
                m_Values = m_NewValues;
                if (m_Values.Length <= 209)
                    m_GrowSize = 20;
                else
                    m_GrowSize = m_Values.Length / 5;
            }
        }



        /// <summary>
        /// Linear lookup by ==; returns null for an unknown client.
        /// </summary>
        public PortConnectionValuesList GetValueList(IModeObject mObject)
        {
            for (int i = 0; i < m_Count; i++)
            {
                if (mObject == m_Values[i].ClientObject)
                    return m_Values[i].ClientList;
            }
            return null;
        }

        /// <summary>
        /// Always returns true: a known client gets aValues as its new list, and a new client is
        /// appended. Either way aValues is adjusted with iModes, oValues and iModus, and the
        /// previous list of a known client is replaced without Dispose.
        /// </summary>
        public bool AddClient(IModeObject mObject,
            PortConnectionValues oValues, PortConnectionValuesList aValues, int iModes, int iModus)
        {
            for (int i = 0; i < m_Count; i++)
            {
                if (mObject == m_Values[i].ClientObject)
                {
                    m_Values[i].ClientList = aValues;
                    aValues.AdjustCountClone(iModes, oValues, iModus);
                    return true;
                }
            }

            // FB eintragen und Werte allociieren
            PortConnectionModeClient cmc = new PortConnectionModeClient();
            cmc.ClientObject = mObject;
            cmc.ClientList = aValues;
            aValues.AdjustCountClone(iModes, oValues, iModus);

            m_Values[m_Count] = cmc;
            m_Count++;
            IncreaseValues();
            return true;
        }

        /// <summary>
        /// Shifts later clients left and nulls the freed slot; the client's value list is not
        /// disposed and the array is not shrunk.
        /// </summary>
        public bool RemoveClient(IModeObject mObject)
        {
            if (m_Count < 1)
                return false;

            for (int i = 0; i < m_Count; i++)
            {
                if (mObject == m_Values[i].ClientObject)
                {
                    for (int j = i + 1; j < m_Count; j++)
                        m_Values[j - 1] = m_Values[j];
                    m_Count--;
                    m_Values[m_Count] = null;
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Walks the full capacity rather than m_Count and disposes each value list; capacity and
        /// step are left as they are.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < m_Values.Length; i++)
            {
                if (m_Values[i] != null)
                {
                    if (m_Values[i].ClientList != null)
                    {
                        m_Values[i].ClientList.Dispose();
                        m_Values[i].ClientList = null;
                    }
                    if (m_Values[i].ClientObject != null)
                    {
                        m_Values[i].ClientObject = null;
                    }
                    m_Values[i] = null;
                }
            }
            m_Count = 0;
        }


        public void AdjustCountNew(int iModes)
        {
            for (int i = 0; i < m_Count; i++)
            {
                m_Values[i].ClientList.AdjustCountNew(iModes);
            }
        }

        public void AdjustCountClone(int iModes, int iModus)
        {
            for (int i = 0; i < m_Count; i++)
            {
                // Each client's own values at index iModus are the source for its clone.
                m_Values[i].ClientList.AdjustCountClone(iModes, m_Values[i].ClientList.Values[iModus], iModus);
            }
        }

        public void DoModeChanged(int iModus)
        {
            for (int i = 0; i < m_Count; i++)
            {
                // Hands each client its values for mode iModus.
                m_Values[i].ClientObject.DoModeChanged(
                    m_Values[i].ClientList.Values[iModus], iModus);
            }
        }
        public void SignalModeChanged()
        {
            for (int i = 0; i < m_Count; i++)
            {
                m_Values[i].ClientObject.SignalModeChanged();
            }
        }

        public void RemoveMode(int iMode)
        {
            for (int i = 0; i < m_Count; i++)
            {
                // Removes index iMode from every client's value list.
                m_Values[i].ClientList.RemoveAt(iMode);
            }
        }
        public void Dispose()
        {
            Clear();
            m_Values = null;
        }
	}
}
