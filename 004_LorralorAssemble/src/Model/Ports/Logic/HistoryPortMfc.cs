/*
 * Collects history or live data from connected sources, and ConfigType picks the mode: Local,
 * LiveData, RemoteIn or RemoteOut. Config type and connector count drive each other. ConfigChanged
 * adds or removes Current and sets ConnectorCount, and the count setter raises
 * ConnectorCountChanged, which rebuilds the multi-IO connectors with the factory for the current
 * type. A throttle value schedules one reusable timed command on the schema's command queue; that
 * command runs cmdRequestAll, which enqueues each multi-IO value as remote data or requests visual
 * online data, then reschedules itself through handleChange. A trigger value runs the same work at
 * once, or for Local asks each connected source to send its history.
 */
using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using System.IO;
using Lorralor.Assemble.Model.Serializer;


namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class HistoryPortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        public enum Connectors : byte
        {
            /// <summary>
            /// The factories below give each multi-IO connector the ID 32 plus an index, and the
            /// count setter caps the count at 16.
            /// </summary>
            Current = 1, Freigabe = 2, Selector = 11, Trigger = 12, MultiIos = 32
            //MultiIos  = 32-47
        };

        /// <summary>
        /// Starts empty, so the loops over its Length do nothing until a count has been applied.
        /// </summary>
        PortConnector[] MultiIOPorts = new PortConnector[0];
        /// <summary>
        /// Holds the interval that handleChange turns into ticks: seconds when Version23 is set,
        /// minutes otherwise.
        /// </summary>
        PortConnector PortThrottle;
        PortConnector PortTrigger;
        /// <summary>
        /// One command instance is reused for every run; startCommand and stopCommand check its
        /// InQueue before queueing or cancelling it.
        /// </summary>
        TimedCommandItem vrCommandRequestAll;
        public int ConnectorsAdded;
        public PortConnector[] ConnectorsRemoved;
        public string ConfigTypeName;
        /// <summary>
        /// Set once in the constructor from the schema version, so a later schema version change
        /// does not alter the interval unit.
        /// </summary>
        bool Version23;
        /// <summary>
        /// Written as the first byte by Serialize; DeSerialize accepts only the value 1.
        /// </summary>
        byte CodeVersion = 1;

        public HistoryPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.History)
        {
            ConfigChanged += new RssEventHandler(HistoryPortMfc_ConfigChanged);
            Current = new PortConnector(this, (byte)Connectors.Current, true, false, PortConnectorValueTypes.Universal);
            // historyListLocal, getVisualOnlineData and the Local throttle path reach the
            // connected sources through SinkConnectionList on Current and PortTrigger.
            Current.SinkConnectionListRequired = true;
            PortTrigger = new PortConnector(this, (byte)Connectors.Trigger, false, false, PortConnectorValueTypes.Number);
            // Accepts Number or Boolean, but SinkConnectionListChanged raises HistoryWarning when
            // a connected source is not Boolean.
            PortTrigger.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
            PortTrigger.SinkConnectionListRequired = true;
            PortThrottle = new PortConnector(this, (byte)Connectors.Selector, false, false, PortConnectorValueTypes.Number);
            // The throttle is limited to 1 through 604800, and CanChangeLimits = false keeps those
            // limits fixed.
            PortThrottle.SetValueTypeOrLimits(PortThrottle.ValueType, 1, 604800, 0, true);
            PortThrottle.Send2Flash = true;
            PortThrottle.CanChangeLimits = false;
            ConnectorList.Add(Current);
            ConnectorList.Add(PortThrottle);
            ConnectorList.Add(PortTrigger);
            ConnectorCountChanged += new RssEventHandler(HistoryPortMfc_ConnectorCountChanged);
            // Goes through the overridden setter after the count handler is attached, so any
            // change here already rebuilds the multi-IO list.
            ConnectorCount = 0;
            // The start time given here is not used for scheduling; startCommand queues the
            // command with its own tick value.
            vrCommandRequestAll = new TimedCommandItem(System.DateTime.Now, new DelegateTimedCommand(cmdRequestAll), null);
            vrCommandRequestAll.Name = ce.zs(1204918311);
            // From schema version 23 on, handleChange reads the throttle in seconds instead of
            // minutes.
            if (FunctionBlock.Schema.VersionNumber >= 23)
            {
                Version23 = true;
            }
            else
            {
                Version23 = false;
            }
        }

        void HistoryPortMfc_ConnectorCountChanged(object c)
        {
            HandleConnectorCountChanged();
        }

        public override ushort ConnectorCount
        {
            get
            {
                return _connectorCount;
            }
            set
            {
                // For Unconfigured and Obsolate the given value is ignored and the count is forced
                // to 0; if it is already 0, nothing is raised.
                if (ConfigType == (byte)HistoryPortTypes.Unconfigured || ConfigType == (byte)HistoryPortTypes.Obsolate)
                {
                    if (_connectorCount != 0)
                    {
                        _connectorCount = 0;
                        SignalConnectorCountChanged();
                        return;
                    }
                }
                else
                {
                    // During schema load a remote port gets its multi-IO connectors back from the
                    // saved count, so Current is taken off the list here. Local and LiveData ports
                    // keep Current beside their multi-IO connectors.
                    if (FunctionBlock.Schema.IsLoading && value > 0 &&
                        (ConfigType == (byte)HistoryPortTypes.RemoteIn || ConfigType == (byte)HistoryPortTypes.RemoteOut))
                    {
                        ConnectorList.Remove(Current);
                    }
                    // Values equal to the current count or above 16 are dropped without notice,
                    // e.g. 20 leaves the count unchanged.
                    if (value != _connectorCount && value <= 16)
                    {
                        _connectorCount = value;
                        SignalConnectorCountChanged();
                    }
                }
            }
        }

        void HandleConnectorCountChanged()
        {
            // Unconfigured and Obsolate match no case, so the multi-IO array is not touched on
            // their count changes.
            switch ((HistoryPortTypes)ConfigType)
            {
                case HistoryPortTypes.RemoteIn:
                    ManageMultiPortConnector(ref MultiIOPorts, new CreateMultiPortConnector(portMultiIORemoteIn));
                    break;
                case HistoryPortTypes.RemoteOut:
                    ManageMultiPortConnector(ref MultiIOPorts, new CreateMultiPortConnector(portMultiIORemoteOut));
                    break;
                case HistoryPortTypes.Local:
                case HistoryPortTypes.LiveData:
                    ManageMultiPortConnector(ref MultiIOPorts, new CreateMultiPortConnector(portMultiIOAll));
                    break;
            }
        }

        PortConnector portMultiIOAll(int c)
        {
            // The index c is cast to byte after adding 32, so index 15 gives ID 47.
            PortConnector vrResult = new PortConnector(this, (byte)(32 + c), false, false, PortConnectorValueTypes.Universal);
            vrResult.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.LinkOnly };
            vrResult.IsParameter = false;
            return vrResult;
        }

        PortConnector portMultiIORemoteOut(int c)
        {
            // Differs from portMultiIORemoteIn only in which of the two flags is set;
            // HandleConfigChanged tells the remote types apart by IsInput and IsOutput on the
            // first multi-IO connector.
            PortConnector vrResult = new PortConnector(this, (byte)(32 + c), true, false, PortConnectorValueTypes.Number);
            vrResult.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
            return vrResult;
        }

        PortConnector portMultiIORemoteIn(int c)
        {
            PortConnector vrResult = new PortConnector(this, (byte)(32 + c), false, true, PortConnectorValueTypes.Number);
            vrResult.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
            return vrResult;
        }

        /// <summary>
        /// Configtyp wird von geänderter Verbindung verändert.
        /// </summary>
        void HistoryPortMfc_ConfigChanged(object connector)
        {
            // The type is read before any count change below.
            HistoryPortTypes vrType = (HistoryPortTypes)ConfigType;
            // While Current or any multi-IO connector is connected, the type is derived from the
            // connectors instead, and nothing below runs.
            if (Current.IsConnected)
            {
                HandleConfigChanged();
                return;
            }
            for (int i = 0; i < MultiIOPorts.Length; i++)
            {
                if (MultiIOPorts[i].IsConnected)
                {
                    HandleConfigChanged();
                    return;
                }
            }
            // Outside of schema load the old multi-IO connectors are dropped before the new type
            // is applied; during load the saved count is kept.
            if (!FunctionBlock.Schema.IsLoading)
            {
                ConnectorCount = 0;
            }
            switch (vrType)
            {
                case HistoryPortTypes.Local:
                    // Local and LiveData put Current back on the list and use no multi-IO
                    // connectors.
                    ConnectorList.Add(Current);
                    ConnectorCount = 0;
                    break;
                case HistoryPortTypes.LiveData:
                    ConnectorList.Add(Current);
                    ConnectorCount = 0;
                    FunctionBlock.Schema.HasImportantLiveData = true;
                    break;
                case HistoryPortTypes.RemoteIn:
                    // Remote types take Current off the list and start with two multi-IO
                    // connectors; during load the setter restores the saved count instead.
                    ConnectorList.Remove(Current);
                    if (!FunctionBlock.Schema.IsLoading)
                    {
                        ConnectorCount = 2;
                    }
                    FunctionBlock.Schema.HasRemoteData = true;
                    break;
                case HistoryPortTypes.RemoteOut:
                    ConnectorList.Remove(Current);
                    if (!FunctionBlock.Schema.IsLoading)
                    {
                        ConnectorCount = 2;
                    }
                    FunctionBlock.Schema.HasRemoteData = true;
                    break;
            }
        }

        void HandleConfigChanged()
        {
            // With no multi-IO connectors the port becomes Unconfigured, even when Current is
            // connected.
            if (MultiIOPorts.Length == 0)
            {
                ConfigType = (byte)HistoryPortTypes.Unconfigured;
            }
            else
            {
                // An input first connector means RemoteOut and an output means RemoteIn; a
                // connector that is neither leaves the port Unconfigured.
                if (MultiIOPorts[0].IsInput)
                {
                    ConfigType = (byte)HistoryPortTypes.RemoteOut;
                }
                else if (MultiIOPorts[0].IsOutput)
                {
                    ConfigType = (byte)HistoryPortTypes.RemoteIn;
                }
                else
                {
                    ConfigType = (byte)HistoryPortTypes.Unconfigured;
                }
            }
        }

        public override void Dispose()
        {
            // Drops every HistoryWarning subscriber. The unsubscriptions below pass new delegate
            // instances, which still match because delegate removal compares target and method.
            _HistoryHandler = null;
            ConnectorCountChanged -= new RssEventHandler(HistoryPortMfc_ConnectorCountChanged);
            ConfigChanged -= new RssEventHandler(HistoryPortMfc_ConfigChanged);
            DisposeConnector(ref PortThrottle);
            DisposeConnector(ref PortTrigger);
            DisposeConnectors(MultiIOPorts);
            base.Dispose();
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            // Exceptions are reported through SendCVCException and not rethrown, and the lock is
            // released in finally on every path.
            MonitorExt.Enter2(LockObject, this);
            try
            {
                // The base handling runs first; only then are the throttle and trigger routed to
                // their handlers.
                base.ConnectorValueChanged(connector);
                if (connector == PortThrottle)
                {
                    HandleThrottleConnectorValueChanged(connector);
                    return;
                }
                if (connector == PortTrigger)
                {
                    handleTriggerConnectorValueChanged(connector);
                    return;
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Runs when the command queue fires it or directly from the trigger handler. Exceptions
        /// are not caught here, but the lock is still released; without an exception the result is
        /// OK.
        /// </summary>
        ResultInfo cmdRequestAll(object obj)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                // One timestamp is shared by every item of the batch, so the queued items carry
                // the same time.
                long vtTicks = System.DateTime.Now.Ticks;

                HistoryPortTypes vrType = (HistoryPortTypes)ConfigType;
                if (vrType == HistoryPortTypes.LiveData)
                {
                    // LiveData sends no remote items; it only asks the connected sources for
                    // visual online data.
                    getVisualOnlineData();
                }
                else
                {
                    // RemoteIn items are tagged RemoteRequest; RemoteOut, and any other type that
                    // reaches here, uses RemoteData.
                    ConfigProperties vtConfigProperty = ConfigProperties.RemoteData;
                    if (vrType == HistoryPortTypes.RemoteIn)
                    {
                        vtConfigProperty = ConfigProperties.RemoteRequest;
                    }
                    if (Trace)
                    {
                        LogMfc.Debug(ce.zs(1204918720) + MultiIOPorts.Length.ToString());
                    }
                    for (int i = 0; i < MultiIOPorts.Length; i++)
                    {
                        PortConnector vrConnection = MultiIOPorts[i];
                        if (vrConnection != null)
                        {
                            if (Trace)
                            {
                                LogMfc.Debug(ce.zs(1204918677) + FBAddress.ToString() + ce.zs(1204918695) + vrConnection.ConID.ToString() + ce.zs(1204918695) + vrConnection.Value.ToString());
                            }
                            // Each item carries the serialized connector value together with the
                            // block Guid, the port address and the connector ID.
                            DataItem dsi = new DataItem(vtConfigProperty, vrConnection.Value.Serialize(FunctionBlock.Serializer), FunctionBlock.Guid, FBAddress, vrConnection.ConID);
                            FunctionBlock.Packs.RemoteDataPack.Enqueue(dsi, vtTicks, false);
                        }
                    }
                }
                // Schedules the next run at now plus the throttle interval, or cancels the pending
                // run when the port is disabled or has no usable interval.
                handleChange();
            }
            finally
            {
                System.Threading.Monitor.Exit(LockObject);
            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Backing field for HistoryWarning, written only through the accessors below and cleared
        /// in Dispose.
        /// </summary>
        private RssEventHandler _HistoryHandler;
        public event RssEventHandler HistoryWarning
        {
            // Lock-free add: combines against a snapshot, publishes with CompareExchange, and
            // retries if another thread changed the field in between.
            add
            {
                RssEventHandler vrHandler = _HistoryHandler;
                RssEventHandler vrHandlerRef;
                do
                {
                    vrHandlerRef = vrHandler;
                    RssEventHandler vrHandlerCombination = (RssEventHandler)System.Delegate.Combine(vrHandlerRef, value);
                    vrHandler = System.Threading.Interlocked.CompareExchange(ref _HistoryHandler, vrHandlerCombination, vrHandlerRef);
                } while (vrHandler != vrHandlerRef);
            }
            // Same retry loop as add, using Delegate.Remove.
            remove
            {
                RssEventHandler vrHandler = _HistoryHandler;
                RssEventHandler vrHandlerRef;
                do
                {
                    vrHandlerRef = vrHandler;
                    RssEventHandler vrHandlerCombination = (RssEventHandler)System.Delegate.Remove(vrHandlerRef, value);
                    vrHandler = System.Threading.Interlocked.CompareExchange(ref _HistoryHandler, vrHandlerCombination, vrHandlerRef);
                } while (vrHandler != vrHandlerRef);
            }
        }

        void dispatchHistoryWarning()
        {
            // Raises HistoryWarning with this port as sender, and only when a handler is attached.
            if (_HistoryHandler != null)
            {
                _HistoryHandler(this);
            }
        }

        public override void SinkConnectionListChanged(PortConnector connector)
        {
            base.SinkConnectionListChanged(connector);
            // Connection list changes during schema load are ignored.
            if (!FunctionBlock.Schema.IsLoading)
            {
                if (connector == Current)
                {
                    HandleChangedList((object)connector);
                }
                if (connector == PortTrigger)
                {
                    // At most one warning per change: the loop stops at the first source that is
                    // not Boolean, e.g. a Number source.
                    for (int i = 0; i < PortTrigger.SinkConnectionsCount; i++)
                    {
                        if (PortTrigger.SinkConnectionList.Value(i).Source.ValueType != PortConnectorValueTypes.Boolean)
                        {
                            dispatchHistoryWarning();
                            break;
                        }
                    }
                }
            }
        }

        void HandleChangedList(object obj)
        {
        }

        /// <summary>
        /// Local trigger: each source connected to the trigger and to Current gets SendHistory with
        /// the same tick value, trigger sources first.
        /// </summary>
        void historyListLocal()
        {
            long vtticks = System.DateTime.Now.Ticks;
            if (PortTrigger.SinkConnectionsCount > 0)
            {
                PortConnectionMfcList vrSConList = PortTrigger.SinkConnectionList;
                int cm = vrSConList.Count;
                for (int n = 0; n < cm; n++)
                {
                    vrSConList.Value(n).Source.SendHistory(vtticks);
                }
            }
            if (Current.SinkConnectionsCount > 0)
            {
                PortConnectionMfcList vrSConList = Current.SinkConnectionList;
                int cm = vrSConList.Count;
                for (int n = 0; n < cm; n++)
                {
                    vrSConList.Value(n).Source.SendHistory(vtticks);
                }
            }
            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, ce.zs(1204918621));
            }
        }

        /// <summary>
        /// LiveData: each source connected to the trigger and to Current is asked for visual online
        /// data.
        /// </summary>
        void getVisualOnlineData()
        {
            if (PortTrigger.SinkConnectionsCount > 0)
            {
                PortConnectionMfcList vrSConList = PortTrigger.SinkConnectionList;
                int cm = vrSConList.Count;
                for (int n = 0; n < cm; n++)
                {
                    vrSConList.Value(n).Source.GetVisualOnline(true);
                }
            }
            if (Current.SinkConnectionsCount > 0)
            {
                PortConnectionMfcList vrSConList = Current.SinkConnectionList;
                int cm = vrSConList.Count;
                for (int n = 0; n < cm; n++)
                {
                    vrSConList.Value(n).Source.GetVisualOnline(true);
                }
            }
            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, ce.zs(1204918643));
            }
        }

        void HandleThrottleConnectorValueChanged(object obj)
        {
            // Nothing happens while FreigabeEuI is off. Local pushes the interval to its sources
            // directly, and the other types reschedule the timed command.
            if (FreigabeEuI)
            {
                switch ((HistoryPortTypes)ConfigType)
                {
                    case HistoryPortTypes.Local:
                        HandleThrottleConnectorValueChangedLocal();
                        break;
                    case HistoryPortTypes.LiveData:
                        handleChange();
                        break;
                    case HistoryPortTypes.RemoteOut:
                        handleChange();
                        break;
                    case HistoryPortTypes.RemoteIn:
                        handleChange();
                        break;
                }
            }
        }

        void HandleThrottleConnectorValueChangedLocal()
        {
            // With no sources connected to Current there is nothing to update.
            if (Current.SinkConnectionsCount < 1)
            {
                return;
            }
            PortConnectionMfcList vrSConList = Current.SinkConnectionList;

            // A missing value or -1 sets uint.MaxValue on each source; otherwise the throttle is
            // cast to uint, e.g. 30 sets GetHistoryInterval2 to 30.
            if (!FreigabeEuI || !PortThrottle.Value.HasValue || PortThrottle.Value.Value == -1)
            {
                int cm = vrSConList.Count;
                for (int n = 0; n < cm; n++)
                {
                    vrSConList.Value(n).Source.GetHistoryInterval2 = uint.MaxValue;
                }
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, ce.zs(1204918549));
                }
            }
            else
            {
                int cm = vrSConList.Count;
                for (int n = 0; n < cm; n++)
                {
                    vrSConList.Value(n).Source.GetHistoryInterval2 = (uint)PortThrottle.Value.Value;
                }
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, ce.zs(1204918581) + (uint)PortThrottle.Value.Value);
                }
            }
        }

        void handleChange()
        {
            // Ticks are 100 ns: Version23 multiplies by 10,000,000 (one second), and older schemas
            // multiply by 600,000,000 (one minute). A throttle of 5 gives 50,000,000 ticks or
            // 3,000,000,000 ticks.
            long nextTicks = -1;
            if (FreigabeEuI)
            {
                if (PortThrottle.Value.HasValue)
                {
                    // A missing throttle, -1, uint.MaxValue or FreigabeEuI off all fall through to
                    // stopCommand.
                    if (PortThrottle.Value.Value != -1 && PortThrottle.Value.Value != (double)uint.MaxValue)
                    {
                        if (Version23)
                        {
                            nextTicks = (long)PortThrottle.Value.Value * 10000000;
                        }
                        else
                        {
                            nextTicks = (long)PortThrottle.Value.Value * 600000000;
                        }
                        startCommand(System.DateTime.Now.Ticks + nextTicks);
                        return;
                    }
                }
            }
            stopCommand();

        }

        public override void OnFreigabeChanged()
        {
            try
            {
                // Turning off cancels the pending run; turning on recomputes, which reschedules or
                // pushes intervals. Errors are reported, and the base is called afterwards either
                // way.
                if (!FreigabeEuI)
                {
                    stopCommand();
                }
                else
                {
                    ComputeResult();
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(this, ce.zs(1204913114), ex);
            }
            base.OnFreigabeChanged();
        }

        void stopCommand()
        {
            if (vrCommandRequestAll.InQueue)
            {
                FunctionBlock.Schema.CommandQueue.Cancel(vrCommandRequestAll);
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, ce.zs(1204941660));
                }
            }
        }

        /// <summary>
        /// An already queued command keeps the earlier start. For example, a run pending at now+60
        /// s with a request for now+10 s is cancelled and requeued, while one pending at now+5 s is
        /// kept.
        /// </summary>
        void startCommand(long nextTicks)
        {
            if (vrCommandRequestAll.InQueue)
            {
                if (vrCommandRequestAll.StartTicks > nextTicks)
                {
                    FunctionBlock.Schema.CommandQueue.Cancel(vrCommandRequestAll);
                }
                else
                {
                    return;
                }
            }
            vrCommandRequestAll.Trace = Trace;
            FunctionBlock.Schema.CommandQueue.EnqueueTicks(vrCommandRequestAll, nextTicks);
        }

        void handleTriggerConnectorValueChanged(object c)
        {
            // Local asks the sources for history; the other types run cmdRequestAll at once, which
            // also reschedules the next periodic run.
            if (FreigabeEuI)
            {
                switch ((HistoryPortTypes)ConfigType)
                {
                    case HistoryPortTypes.Local:
                        historyListLocal();
                        break;
                    case HistoryPortTypes.LiveData:
                        cmdRequestAll(null);
                        break;
                    case HistoryPortTypes.RemoteOut:
                        cmdRequestAll(null);
                        break;
                    case HistoryPortTypes.RemoteIn:
                        cmdRequestAll(null);
                        break;
                }
            }
        }

        /// <summary>
        /// Berechnung 
        /// </summary>
        public override void ComputeResult()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                // Same dispatch as the throttle handler but without its FreigabeEuI check; both
                // HandleThrottleConnectorValueChangedLocal and handleChange check it themselves.
                switch ((HistoryPortTypes)ConfigType)
                {
                    case HistoryPortTypes.Local:
                        HandleThrottleConnectorValueChangedLocal();
                        break;
                    case HistoryPortTypes.LiveData:
                        handleChange();
                        break;
                    case HistoryPortTypes.RemoteOut:
                        handleChange();
                        break;
                    case HistoryPortTypes.RemoteIn:
                        handleChange();
                        break;
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCRException(this, ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(LockObject);
            }
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The version byte comes before the base data; DeSerialize reads it back in the same
            // order.
            stream.WriteByte(CodeVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at the end of the stream, which becomes 255 after the cast and
            // is rejected below.
            byte cb = (byte)stream.ReadByte();
            if (cb == 1)
            {
                base.DeSerialize(serializer, stream);
                // Recomputes after load so the loaded throttle value is applied to the schedule or
                // to the sources.
                ComputeResult();
            }
            else
            {
                throw new NotSupportedException(ce.zs(1204922077) + cb.ToString());
            }
        }
    }
}
