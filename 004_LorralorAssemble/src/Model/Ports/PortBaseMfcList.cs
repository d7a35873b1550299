/*
 * Keeps an array of ports and runs the cyclic work over it: reading inputs, checking outputs,
 * heartbeats, reactivation, resets and enable checks. Every add or remove builds a new array one
 * slot larger or smaller. The order of the array depends on the add method used: AddFB sorts by
 * FBAddress, AddM by MAddress, AddInput by GetValueInterval, and AddPort just appends.
 * ReorderInputs only raises a flag, and the resort runs at the start of the next
 * ExecuteInputComplex or InitializePorts. CheckNextOutputPort keeps a round-robin position between
 * calls, and many loops read members of every entry without a null check.
 */
using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Ports
{
	/// <summary>
	/// Summary description for PortBaseMfcList.
	/// </summary>
	public class PortBaseMfcList
	{ 
		/// <summary>
		/// Holds exactly Count entries with no spare capacity; every add or remove assigns a new
		/// array here.
		/// </summary>
		public PortBaseMfc[] Values;
        /// <summary>
        /// flag indicating that the array was changed (do not check periodically, because the sorting is computational expensive)
        /// </summary>
        private bool reOrderForInput=false;
        /// <summary>
        /// position where the CheckOutputNext should restart
        /// </summary>
        private int iRestart = 0;
		public PortBaseMfcList()
		{
			Values = new PortBaseMfc[0];
		}


		public int Count
		{
			get{return Values.Length;}
		}

        /// <summary>
        /// Passes the version to each port; unlike most loops here, this one skips null entries.
        /// </summary>
        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            int n = this.Count;
            for (int i = 0; i < n; i++)
            {
                PortBaseMfc f = this.Values[i];
                if (f!=null)
                    f.SetSerializeCompatiblity(version);
            }

        }

		/// <summary>
		/// Inserts the port so Values stays in ascending FBAddress order, assuming it already is.
		/// It walks from the end and moves every entry with a larger address one slot right, puts
		/// the port in the gap and copies the rest, so a port whose address equals existing ones
		/// lands after them. Example: addresses 1, 3, 5 plus 4 moves 5 to slot 3, puts 4 in slot 2,
		/// then copies 3 and 1, giving 1, 3, 4, 5. An already listed port throws
		/// ApplicationException and Values is not replaced.
		/// </summary>
		public void AddFB(PortBaseMfc port)
		{
			PortBaseMfc[] newValues = new PortBaseMfc[Values.Length+1];
			
			int oldIndex=Values.Length-1;
			int newIndex=newValues.Length-1;

			while(oldIndex>=0 && Values[oldIndex].FBAddress > port.FBAddress)
			{
				// Checked in both loops because an existing copy of the port could sit on either
				// side of the insertion point.
				if (Values[oldIndex]==port)
					throw new ApplicationException("dbgCode=1204926784");
				newValues[newIndex] = Values[oldIndex];
				oldIndex--;
				newIndex--;
			}
			// fill the gap
			newValues[newIndex] = port;
			newIndex--;
			while(oldIndex>=0)
			{
				if (Values[oldIndex]==port)
					throw new ApplicationException("dbgCode=1204926784");
				newValues[newIndex] = Values[oldIndex];
				oldIndex--;
				newIndex--;
			}
			Values = newValues;
		}

		/// <summary>
		/// Linear scan that does not rely on the sort order; it returns the first match or null.
		/// </summary>
		public PortBaseMfc FindFBAddress(int iFBAddress)
		{
			int n = Values.Length;
			for(int i=0;i<n;i++)
			{
				if (Values[i].FBAddress==iFBAddress)
					return Values[i];
			}
			return null;
		}

        /// <summary>
        /// Looks for a port whose prefixed name (the function block's PrefixReadonly plus Name) or
        /// plain Name equals strName, and tries slot iHint first. On a miss it scans the whole
        /// array twice, first for prefixed names and then for plain names, so a prefixed match
        /// anywhere beats a plain one; iHint is left at the found index. bHintChanged is only ever
        /// set to true, so the caller has to clear it. With no match, iHint becomes
        /// UInt32.MaxValue, which fails the bounds test on the next call and forces a full search.
        /// </summary>
        public PortBaseMfc FindNameHinted(string strName, ref UInt32 iHint, ref bool bHintChanged)
        {
            // iHint is unsigned, so the >= 0 test always holds and only the upper bound filters.
            if (iHint < Values.Length && iHint >= 0 && (Values[iHint].FunctionBlock != null && Values[iHint].FunctionBlock.PrefixReadonly + Values[iHint].Name == strName || Values[iHint].Name == strName ))
                return Values[iHint];

            // not found at hint position, thus search serial for
            // - mandant member name
            bHintChanged = true;
            iHint = 0;
            while (iHint < Values.Length)
            {
                if (Values[iHint].FunctionBlock != null && Values[iHint].FunctionBlock.PrefixReadonly + Values[iHint].Name == strName)
                    return Values[iHint];
                iHint++;
            }

            // - global name
            iHint = 0;
            while (iHint < Values.Length)
            {
                if (Values[iHint].Name == strName)
                    return Values[iHint];
                iHint++;
            }

            iHint = UInt32.MaxValue;
            return null;
        }

        /// <summary>
        /// Finds the BusSlaveRcvPortMfc with the given RegisterID and tries index hintID first;
        /// other port types are skipped. A hit in the scan stores its index in hintID for the next
        /// call. A miss returns null and leaves hintID unchanged.
        /// </summary>
        internal BusSlaveRcvPortMfc FindBusSlaveRcv(int registerID, ref uint hintID)
        {
            if (hintID < Values.Length && hintID >= 0)
            {
                if ((Values[hintID] as BusSlaveRcvPortMfc) != null)
                {
                    BusSlaveRcvPortMfc hintRcv = Values[hintID] as BusSlaveRcvPortMfc;
                    if (hintRcv.RegisterID == registerID)
                        return hintRcv;
                }
            }

            // anders suchen

            PortBaseMfc portMfc;
            for (uint i = 0; i < Values.Length; i++)
            {
                portMfc = Values[i] as BusSlaveRcvPortMfc;
                if ((portMfc as BusSlaveRcvPortMfc) != null)
                {
                    BusSlaveRcvPortMfc slaveRcv = portMfc as BusSlaveRcvPortMfc;
                    if (slaveRcv.RegisterID == registerID)
                    {
                        hintID = i;
                        return slaveRcv;
                    }
                }
            }

            return null;

        }


		/// <summary>
		/// Same insertion as AddFB, ordered by MAddress; GetNextMAddress depends on that order.
		/// </summary>
		public void AddM(PortBaseMfc port)
		{
			PortBaseMfc[] newValues = new PortBaseMfc[Values.Length+1];
			
			int oldIndex=Values.Length-1;
			int newIndex=newValues.Length-1;

			while(oldIndex>=0 && Values[oldIndex].MAddress > port.MAddress)
			{
                if (Values[oldIndex] == port)
                    throw new ApplicationException("dbgCode=1204926784");
				newValues[newIndex] = Values[oldIndex];
				oldIndex--;
				newIndex--;
			}
			// fill the gap
			newValues[newIndex] = port;
			newIndex--;
			while(oldIndex>=0)
			{
                if (Values[oldIndex] == port)
                    throw new ApplicationException("dbgCode=1204926784");
				newValues[newIndex] = Values[oldIndex];
				oldIndex--;
				newIndex--;
			}
			Values = newValues;
		}

		/// <summary>
		/// Linear scan; returns the first port with that MAddress, or null.
		/// </summary>
		public PortBaseMfc FindMAddress(int iMAddress)
		{
			int n = Values.Length;
			for(int i=0;i<n;i++)
			{
				if (Values[i].MAddress==iMAddress)
					return Values[i];
			}
			return null;

		}

		/// <summary>
		/// Sets the flag on every port; a null entry would throw here.
		/// </summary>
		public void SetTrace(bool bTrace)
		{
			int n = Values.Length;
			for(int i=0;i<n;i++)
				Values[i].Trace = bTrace;
		}


		/// <summary>
		/// Returns the lowest free MAddress, assuming entries are sorted by MAddress and numbered
		/// from 1. Values[i] is read before ++i runs, so the entry at index i is compared with i+1,
		/// and the first mismatch returns i+1. Example: 1, 2, 4 stops at index 2 and returns 3; 1,
		/// 2, 3 falls through and returns 4; an empty list returns 1.
		/// </summary>
		public ushort GetNextMAddress()
		{
			int i=0;
			while(i<Values.Length)
			{
				if (Values[i].MAddress!=++i)
					return (ushort)i;
			}
			return (ushort) (Values.Length+1);
		}


		/// <summary>
		/// Appends at the end without sorting and clears the old array's slots as it copies; an
		/// already listed port throws ApplicationException.
		/// </summary>
		public void AddPort(PortBaseMfc port)
		{
			PortBaseMfc[] newValues = new PortBaseMfc[Values.Length+1];

			for(int i=0;i<Values.Length;i++)
			{
				if (Values[i]==port)
					throw new ApplicationException("dbgCode=1204926784");
				newValues[i] = Values[i];
				Values[i]=null;
			}
			newValues[Values.Length] = port;
			Values = newValues;
		}

        /// <summary>
        /// This function is designed for builder usage only
        /// </summary>
        /// <param name="port"></param>
        public void AddInput(PortBaseMfc port)
		{
			// Inserts by ascending GetValueInterval in the same way as AddFB. Ports with equal
			// intervals keep their insertion order, and the input loops visit shorter intervals
			// first.
			PortBaseMfc[] newValues = new PortBaseMfc[Values.Length+1];
			
			int oldPos = Values.Length-1;
			int newPos = newValues.Length-1;

            // get destination array and copy the items not the interest
			while(oldPos>=0 && Values[oldPos].GetValueInterval > port.GetValueInterval)
			{
                if (Values[oldPos] == port)
                    throw new ApplicationException("dbgCode=1204926784");
				newValues[newPos] = Values[oldPos];
                // cause the item would be executed allways as this comes later in arra the port is killed
                Values[oldPos] = null;
				oldPos--;
				newPos--;
			}
			// put the new item to the destination
			newValues[newPos] = port;
			newPos--;
			while(oldPos>=0)
			{
                if (Values[oldPos] == port)
                    throw new ApplicationException("dbgCode=1204926784");
				newValues[newPos] = Values[oldPos];
                // cause the item would be executed allways as this comes later in arra the port is killed
                Values[oldPos] = null;
				oldPos--;
				newPos--;
			}
            
			Values = newValues;
		}

        /// <summary>
        /// ExecuteInputComplex and InitializePorts sort before their loop. ExecuteInputSimple and
        /// ExecuteInputFast do not, so they keep the old order until one of those runs.
        /// </summary>
        public void ReorderInputs()
        {
            reOrderForInput = true;

        }

        /// <summary>
        /// bit of insertion sort
        /// </summary>
        private void ReorderInputsInternal()
        {
            // keep 0 where it is
            int iCounter = 1;
            PortBaseMfc port0 = null, port1 = null;

            // In-place insertion sort by ascending GetValueInterval. Each out-of-order pair is
            // swapped and iCounter steps back, so the moved port travels left until it meets an
            // interval no larger than its own. Equal intervals are never swapped. Example: 5, 1, 3
            // becomes 1, 5, 3 and then 1, 3, 5.
            while (iCounter < Values.Length)
            {
                port0 = Values[iCounter-1];
                port1 = Values[iCounter];
                while (port0.GetValueInterval>port1.GetValueInterval)
                {
                    Values[iCounter] = port0;
                    Values[iCounter - 1] = port1;
                    // Stepping back rechecks the swapped port against its new left neighbour; the
                    // break stops at the front of the array.
                    iCounter--;
                    if (iCounter < 1)
                        break;
                    port0 = Values[iCounter-1];
                    port1 = Values[iCounter];
                }

                iCounter++;
            }

        }

        #region YAGNI

        /// <summary>
        /// Same as Remove; returns false if the port is not listed.
        /// </summary>
        public bool RemovePort(PortBaseMfc port)
		{
			return Remove(port);
		}

        #endregion
        /// <summary>
        /// Hurry up - skip test on firmware version, but must complex
        /// </summary>
        /// <param name="tcc"></param>
		public void ExecuteInputComplex(TimedCommandQueue tcc)
        {
            // Applies a pending ReorderInputs first, so this pass already runs in interval order.
            if (reOrderForInput)
            {
                reOrderForInput = false;
                ReorderInputsInternal();
            }


			// For each port the queue time is stamped, the value is read through the enable gate,
			// and then due commands run. The gate used by the input and output loops needs the
			// function block's external enable, and FreigabeInt matters only when
			// FreigabeIntDisableEA is set.
			int n = Values.Length;
			for(int i=0;i<n;i++)
			{
				tcc.LastCommandTime = DateTime.Now;
			    if(Values[i].FunctionBlock.FreigabeExt == true)
			    {
				    if (Values[i].FunctionBlock.FreigabeIntDisableEA == false || Values[i].FunctionBlock.FreigabeInt == true)
					    Values[i].TimedGetValue();
			    }
				tcc.ExecuteWaitingCommands();
			}
			tcc.LastCommandTime = DateTime.Now;
		} 
        /// <summary>
        /// Hurry up - skip test on firmware version
        /// </summary>
        /// <param name="tcc"></param>
        public void ExecuteInputSimple(TimedCommandQueue tcc)
        {
            // Same loop as ExecuteInputComplex without the pending resort.
            int n = Values.Length;
            for (int i = 0; i < n; i++)
            {
                tcc.LastCommandTime = DateTime.Now;
                if (Values[i].FunctionBlock.FreigabeExt == true)
                {
                    if (Values[i].FunctionBlock.FreigabeIntDisableEA == false || Values[i].FunctionBlock.FreigabeInt == true)
                        Values[i].TimedGetValue();
                }
                tcc.ExecuteWaitingCommands();
            }
            tcc.LastCommandTime = DateTime.Now;
        } 
        /// <summary>
        /// Hurry up - skip Outputs test on firmware version
        /// </summary>
        /// <param name="tcc"></param>
        public void ExecuteInputFast(TimedCommandQueue tcc)
        {
            // Unlike ExecuteInputSimple, this does not call ExecuteWaitingCommands between ports;
            // only LastCommandTime is updated.
            int n = Values.Length;
            for (int i = 0; i < n; i++)    
            {
                tcc.LastCommandTime = DateTime.Now;
                if (Values[i].FunctionBlock.FreigabeExt == true)
                {
                    if (Values[i].FunctionBlock.FreigabeIntDisableEA == false || Values[i].FunctionBlock.FreigabeInt == true)
                        Values[i].TimedGetValue();
                }
            }
            tcc.LastCommandTime = DateTime.Now;
        }

        /// <summary>
        /// loop through all output ports and trigger the send
        /// </summary>
        public void CheckAllOutputPorts()
        {
            // Each entry is cast to BasicPortBaseMfc, so a list holding another port type throws
            // InvalidCastException here. Null, unavailable and KNXOut ports are skipped, as are
            // ports whose function block lacks external enable; the input gate then applies.
            if (Values.Length == 0)
                return;
            for (int i = 0; i < Values.Length; i++)
            {
                BasicPortBaseMfc port = (BasicPortBaseMfc)Values[i];
                if ( port==null || !port.IsAvailable || port.PortType == PortTypes.KNXOut || port.FunctionBlock.FreigabeExt == false)
                    continue;

                if (port.FunctionBlock.FreigabeIntDisableEA == false || port.FunctionBlock.FreigabeInt == true)
                {
                    CheckPort(i);
                }
            }
        }
        /// <summary>
        /// loop through all output ports and trigger the send
        /// </summary>
        public void CheckNextOutputPort()
        {
            // Checks at most one port per call: the first eligible port at or after iRestart.
            // iRestart then moves on by one, whichever index was checked, and wraps to 0 at the
            // end. Example: with five ports where only index 3 is eligible, calls starting at
            // iRestart 0, 1, 2 and 3 all check port 3, and the call at 4 checks none.
            if (Values.Length == 0)
                return;
            for (int i = iRestart; i < Values.Length; i++)
            {
                BasicPortBaseMfc port = (BasicPortBaseMfc)Values[i];
                if (port == null || !port.IsAvailable || port.PortType == PortTypes.KNXOut || port.FunctionBlock.FreigabeExt == false)
                    continue;

                if (port.FunctionBlock.FreigabeIntDisableEA == false || port.FunctionBlock.FreigabeInt == true)
                {
                    CheckPort(i);
                    break;
                }
            }
            iRestart++;
            if (iRestart >= Values.Length)
                iRestart = 0;

        }

        /// <summary>
        /// Hard cast, so the entry must be a BasicPortBaseMfc; both callers have already filtered
        /// it.
        /// </summary>
        private void CheckPort(int i)
        {
            ((BasicPortBaseMfc)Values[i]).CheckOutputPort();
        }


		public void InitializePorts()
		{
            // Resolves a pending reorder first, so ports are initialised in interval order. The
            // test below uses the port's own FreigabeExt, not its function block's.
            if (reOrderForInput)
            {
                reOrderForInput = false;
                ReorderInputsInternal();
            }

			int n = Values.Length;
			for(int i=0;i<n;i++)
			{
				if (Values[i].FreigabeExt)
					Values[i].InitializePort();
			}
		}


		public void TriggerConnectorChanged()
		{
			int n = Values.Length;
			for(int i=0;i<n;i++)
			{
				Values[i].TriggerConnectorChanged();
			}
		}

		public void ResetValues(bool complete)
		{
			int n = Values.Length;
			for(int i=0;i<n;i++)
			{
				Values[i].ResetValues(complete);
			}
		}

		public void ResetFreigabeExt()
		{
			int n = Values.Length;
			for(int i=0;i<n;i++)
			{
				Values[i].ResetFreigabeExt();
			}
		}

        public void ResetFreigabeErr()
        {
            int n = Values.Length;
            for (int i = 0; i < n; i++)
            {
                Values[i].ResetFreigabeErr();
            }
        }

        public void ResetFBPortsFreigabe()
        {
            int n = Values.Length;
            for (int i = 0; i < n; i++)
            {
                if (Values[i].HasInvalidFreigabeState)
                {
                    // Runs only for ports reporting an invalid enable state, and drives that
                    // connector to its own maximum value.
                    PortConnector connectorList = Values[i].ConnectorList.FindConnectorByConID(2);  //connector id zum setzen der Freigabe ist in allen Funktionsbloecken 2
                    connectorList.Value = (DoubleN)connectorList.Max;  
                }
            }
        }
        /// <summary>
        /// each FU has a flag, if the freigabe signal has changed this is
        /// cleared during VerifyFreigabeChanged, if not and the FU has order pending
        /// in tab part, check will be postponed to next loop
        /// </summary>
		public void VerifyFreigabeChanged()
		{
			int n = Values.Length;
			for(int i=0;i<n;i++)
			{
				Values[i].VerifyFreigabeChanged();
			}
		}






        /// <summary>
        /// Calls ReActivate on every BasicPortBaseMfc that reports itself not available and returns
        /// how many were called. There is no enable check, and other port types are skipped rather
        /// than cast. The queue is only time-stamped, not run.
        /// </summary>
        public int ExecuteReactivate(TimedCommandQueue tcc)
		{
			int n = Values.Length;
			int i1 = 0;
			for(int i=0;i<n;i++)
			{
				tcc.LastCommandTime = DateTime.Now;
				if ((Values[i] as BasicPortBaseMfc)!=null && ((Values[i] as BasicPortBaseMfc).IsNotAvailable) )
				{
                    BasicPortBaseMfc portMfc = Values[i] as BasicPortBaseMfc;
					i1++;
					portMfc.ReActivate();
				}
			}
			tcc.LastCommandTime = DateTime.Now;
			return i1;
		}

		/// <summary>
		/// Heartbeats go to each BasicPortBaseMfc whose function block has external enable;
		/// FreigabeInt is not consulted.
		/// </summary>
		public void ExecuteHeartBeat(TimedCommandQueue tcc)
		{
			int n = Values.Length;
			for(int i=0;i<n;i++)
			{
				tcc.LastCommandTime = DateTime.Now;
				if ((Values[i] as BasicPortBaseMfc)!=null && Values[i].FunctionBlock.FreigabeExt==true)
				{
                    BasicPortBaseMfc portMfc = Values[i] as BasicPortBaseMfc;
					portMfc.ExecuteHeartBeat();
				}
			}
			tcc.LastCommandTime = DateTime.Now;
		}


		/// <summary>
		/// Copies from the end until the port is met, skips it and copies the rest into an array
		/// one shorter, so only the occurrence nearest the end is removed. If the port is absent,
		/// the scan stops at index 0, the check fails, and false is returned with Values untouched.
		/// An empty list returns false before allocating.
		/// </summary>
		public bool Remove(PortBaseMfc port)
		{
			if (Values.Length<1)
				return false;
			PortBaseMfc[] newValues = new PortBaseMfc[Values.Length-1];
			
			int oldIndex=Values.Length-1;
			int newIndex=newValues.Length-1;

			// The scan stops at 0 rather than -1, so Values[oldIndex] below is always a valid
			// index.
			while(oldIndex>0 && Values[oldIndex]!=port)
			{
				newValues[newIndex] = Values[oldIndex];
				oldIndex--;
				newIndex--;
			}
			if (Values[oldIndex]==port)
			{ 
				oldIndex--;
			}
			else
				return false;
			while(oldIndex>=0)
			{
				newValues[newIndex] = Values[oldIndex];
				oldIndex--;
				newIndex--;
			}
			Values = newValues;
			return true;
		}

		/// <summary>
		/// Removes the last entry repeatedly, and each call allocates an array one shorter; the
		/// ports themselves are not disposed.
		/// </summary>
		private void ClearContent()
		{
			while(Values.Length>0)
			{
				Remove(Values[Values.Length-1]);
			}
		}

		public void Clear()
		{
			ClearContent();
			Values = new PortBaseMfc[0];
		}

		/// <summary>
		/// Empties the list but leaves the ports undisposed.
		/// </summary>
		public void Dispose()
		{
			ClearContent();
		}

        /// <summary>
        /// liefert alle Portconnectoren des als Parameter uebergebenen connections_group
        /// </summary>
        /// <param name="connections_group"></param>
        /// <param name="isInput"></param>
        /// <returns></returns>
        internal List<PortConnector> GetConnectorsForGroup(string connections_group, bool isInput)
        {
            // Collects connectors whose VirtualConnectionGroup equals connections_group under
            // string.Equals, which compares ordinally and case-sensitively. Inputs and parameters
            // are taken when isInput is true, outputs otherwise. Connectors without a group are
            // skipped first, so a null or empty connections_group yields an empty list. The result
            // follows port order and then each port's connector order.
            List<PortConnector> peperonys = new List<PortConnector>();
            foreach (PortBaseMfc porty in Values)
            {
                if (porty != null)
                {
                    foreach (PortConnectorEntry pegey in porty.ConnectorList.Values)
                    {
                        if (pegey != null)
                        {
                            if (string.IsNullOrEmpty(pegey.Connector.VirtualConnectionGroup))
                                continue;
                            if (!pegey.Connector.VirtualConnectionGroup.Equals(connections_group))
                                continue;
                            if (isInput)
                            {
                                if (pegey.Connector.IsInput || pegey.Connector.IsParameter)
                                {
                                    peperonys.Add(pegey.Connector);
                                    continue;   // it is impossible that the same connector is input and output - just keep it readible
                                }
                            }
                            else
                            {
                                if (pegey.Connector.IsOutput)
                                {
                                    peperonys.Add(pegey.Connector);
                                }
                            }
                        }

                    }
                }

            }
            return peperonys;
        }
    }
}
