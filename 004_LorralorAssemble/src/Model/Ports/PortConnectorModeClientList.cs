/*
 * Same registry as the connection variant, but for connector values: each mode object owns a list
 * of per-mode connector values, and every mode operation loops over all registered clients. The
 * array starts at 2000 slots and is resized after each add by the same grow-and-shrink rule.
 * AddClient refuses an object that is already registered instead of replacing its list.
 */
#region Using Directives

using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
#endregion

namespace Lorralor.Assemble.Model.Ports
{
    public class PortConnectorModeClientList:IDisposable
	{
        PortConnectorModeClient[] m_Values;
        int m_Count = 0;
        /// <summary>
        /// Initial capacity and free-slot threshold; recomputed after every resize.
        /// </summary>
        int m_GrowSize = 2000;
        public PortConnectorModeClientList()
        {
            m_Values = new PortConnectorModeClient[m_GrowSize];
        }
        /// <summary>
        /// The new length is m_Count plus half the step, taken when the array is full or more than
        /// m_GrowSize slots are free. Example: the 2000th client gives 3000 slots and step 600. The
        /// next add sees 999 free slots, more than 600, so it shrinks to 2001 + 300 = 2301 with
        /// step 460.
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
                PortConnectorModeClient[] m_NewValues = new PortConnectorModeClient[m_Count + m_GrowSize / 2];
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


        public bool AddClient(IModeObject mObject,
            PortConnectorValues oValues, PortConnectorValuesList aValues, int iModes, int iModus)
        {
            // Falls FB schon drin, False, da nichts geaendert
            for (int i = 0; i < m_Count; i++)
            {
                if (mObject == m_Values[i].ClientObject)
                    return false;
            }

            // A new client's list is adjusted before it is stored, and the array is resized
            // afterwards so a slot stays free for the next add.
            PortConnectorModeClient cmc = new PortConnectorModeClient();
            cmc.ClientObject = mObject;
            cmc.ClientList = aValues;
            aValues.AdjustCountClone(iModes, oValues, iModus);

            m_Values[m_Count] = cmc;
            m_Count++;
            IncreaseValues();
            return true;
        }

        /// <summary>
        /// Shifts later clients left and nulls the freed slot; the removed list stays undisposed
        /// and capacity is kept.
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


        public void Clear()
        {
            // Scans every slot rather than m_Count and disposes each value list. Capacity is
            // unchanged, so the next add may shrink it.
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
                // Each client's current values at iModus are the template for its own clone.
                m_Values[i].ClientList.AdjustCountClone(iModes, m_Values[i].ClientList.Values[iModus], iModus);
            }
        }

        public void DoModeChanged(int iModus)
        {
            for (int i = 0; i < m_Count; i++)
            {
                // Passes each client its values for mode iModus.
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
