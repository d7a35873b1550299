/*
 * Models one function block of a schema, a node that owns ports, connections between connectors, a
 * list of modes, voice commands and nested child blocks in FunctionBlockList. Most operations act
 * on this block's own ports first and then recurse into the child list, so one call on the root
 * reaches the whole tree. A mode change runs from Modus or CreateModes into the per-mode connector
 * and connection clients, then into the children, and then out as events and a visual data item
 * sent through Packs. Visualization, history and flash data are gathered port by port and
 * connector by connector into DataPack or ConfigPack instances. Serialize and DeSerialize write
 * and read a versioned binary layout, and the newer fields in it depend on the leading format
 * byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.VoiceControl;

namespace Lorralor.Assemble.Model.Connect;

/// <summary>
/// Implements IDisposable and ISerializeMfc, so an instance is both persisted through SerializeMfc
/// and torn down through Dispose.
/// </summary>
public class FunctionBlockMfc : IDisposable, ISerializeMfc
{
    /// <summary>
    /// Created in the constructor with this block as owner and set to null at the end of Dispose,
    /// which is how Dispose detects a second call.
    /// </summary>
    private SchemaPacks _packs;

    /// <summary>
    /// When true, connectors that have per-mode configuration send a modus array item instead of a
    /// single value item, in both online and offline visualization data.
    /// </summary>
    private bool _sendModusArray;

    /// <summary>
    /// Set to true for the whole body of the Modus setter, including the change propagation and the
    /// event, and reset to false afterwards.
    /// </summary>
    public bool IsModeChanging;

    private byte _modus;

    /// <summary>
    /// Highest FB address handed out to ports; AddPort increments it to number a new port, and
    /// DeSerialize restores it either from the stream or from the loaded ports.
    /// </summary>
    public ushort MaxFBAddress;

    private string _guid;

    public string Name;

    private bool _freigabeIntDisableEA;

    private bool _trace;

    public ModeInfoList ModeInfoList;

    public FunctionBlockMfcList FunctionBlockList;

    private SchemaMfc _schema;

    /// <summary>
    /// Used for the values this block sends itself; the send and serialize methods take a separate
    /// serializer as a parameter. Dispose sets it to null.
    /// </summary>
    private SerializeMfc _serializer = new SerializeMfc(true);

    protected string _prefix = string.Empty;

    /// <summary>
    /// Holds per-mode values for registered connection clients; its mode count is kept equal to
    /// ModeInfoList.Count by CreateModes and RemoveCurrentMode.
    /// </summary>
    private PortConnectionModeClientList _connectionModeClients = new PortConnectionModeClientList();

    private PortConnectorModeClientList _connectorModeClients = new PortConnectorModeClientList();

    private bool _freigabeExt = true;

    private bool _freigabeInt = true;

    public PortBaseMfcList PortListMfc = new PortBaseMfcList();

    public SchemaConnectionList PortConnectionList = new SchemaConnectionList();

    public VoiceCommandList VoiceCommands = new VoiceCommandList();

    /// <summary>
    /// Format byte that Serialize writes first. The default of 9 writes every optional field;
    /// SetSerializeCompatiblity lowers it to write an older layout.
    /// </summary>
    private byte _serializeVersion = 9;

    /// <summary>
    /// Set to false by DeSerialize when a format older than 5 holds more than one mode.
    /// </summary>
    public bool IsCompatible = true;

    public event RssEventHandler PortAdded;

    public event RssEventHandler PortRemoved;

    public event RssEventHandler ModeChanged;

    public event RssEventHandler ModeAdded;

    public event RssEventHandler ModeRemoved;

    public event RssEventHandler FreeConnectorAdded;

    public event RssEventHandler FreeConnectorsRemoved;

    public event RssEventHandler ConnectorRenamed;

    public event RssEventHandler FreigabeExtChanged;

    /// <summary>
    /// Binds the block to its schema and prepares the packs with the schema's control system GUID
    /// before any mode exists.
    /// </summary>
    public FunctionBlockMfc(SchemaMfc pSchema)
    {
        _schema = pSchema;
        _packs = new SchemaPacks(this);
        _packs.SetControlSystemGuid(_schema.ControlSystemGuid);
        ModeInfoList = new ModeInfoList();
        FunctionBlockList = new FunctionBlockMfcList();
        // Sizes the mode list to one entry and the mode client lists to match, so that Values[0]
        // exists for the rename and timestamp that follow.
        CreateModes(1);
        ModeInfoList.Values[0].Name = StringTable.Get(1204931408);
        ModeInfoList.Values[0].Created = DateTime.Now;
    }

    public SerializeMfc Serializer
    {
        get
        {
            return _serializer;
        }
    }

    public SchemaPacks Packs
    {
        get
        {
            return _packs;
        }
    }

    public string PrefixReadonly
    {
        get
        {
            return _prefix;
        }
    }

    public bool SendModusArray
    {
        get
        {
            return _sendModusArray;
        }
        set
        {
            _sendModusArray = value;
        }
    }

    /// <summary>
    /// True only for the block that the schema holds as its top-level FunctionBlock; nested blocks
    /// return false.
    /// </summary>
    public bool IsRoot
    {
        get
        {
            return Schema.FunctionBlock == this;
        }
    }

    /// <summary>
    /// Raises PortAdded with the port only if there are subscribers; the other On... helpers below
    /// follow the same null-checked pattern.
    /// </summary>
    private void OnPortAdded(PortBaseMfc port)
    {
        if (PortAdded != null)
        {
            PortAdded(port);
        }
    }

    private void OnPortRemoved(PortBaseMfc port)
    {
        if (PortRemoved != null)
        {
            PortRemoved(port);
        }
    }

    public void OnModeChanged()
    {
        if (ModeChanged != null)
        {
            ModeChanged(this);
        }
    }

    protected void OnModeAdded()
    {
        if (ModeAdded != null)
        {
            ModeAdded(this);
        }
    }

    protected void OnModeRemoved()
    {
        if (ModeRemoved != null)
        {
            ModeRemoved(this);
        }
    }

    public void OnFreeConnectorAdded(PortConnector connector)
    {
        if (FreeConnectorAdded != null)
        {
            FreeConnectorAdded(connector);
        }
    }

    public void OnFreeConnectorRemoved(PortConnector[] connectors)
    {
        if (FreeConnectorsRemoved != null)
        {
            FreeConnectorsRemoved(connectors);
        }
    }

    /// <summary>
    /// Raises ConnectorRenamed with a null argument, so handlers get no connector and must not rely
    /// on one.
    /// </summary>
    public void OnConnectorRenamed()
    {
        if (ConnectorRenamed != null)
        {
            ConnectorRenamed(null);
        }
    }

    public string Guid
    {
        get
        {
            return _guid;
        }
        protected set
        {
            _guid = value;
        }
    }

    public bool FreigabeExt
    {
        get
        {
            return _freigabeExt;
        }
        set
        {
            if (_freigabeExt != value)
            {
                // Only a real change does work: it sends a visual data item stamped with the
                // current ticks, lets the ports re-check their state, raises FreigabeExtChanged
                // and pushes the new value down to every child block.
                _freigabeExt = value;
                Packs.SendVisual(new DataItem(ConfigProperties.FreigabeExt, _serializer.SerializeBool(_freigabeExt), Guid), DateTime.Now.Ticks);
                PortListMfc.VerifyFreigabeChanged();
                SignalFreigabeExtChanged();
                FunctionBlockList.SetFreigabeExt(_freigabeExt);
            }
        }
    }

    protected void SignalFreigabeExtChanged()
    {
        if (FreigabeExtChanged != null)
        {
            FreigabeExtChanged(this);
        }
    }

    /// <summary>
    /// Unlike FreigabeExt, a change here only makes the ports re-check; it sends no visual item,
    /// raises no event and is not passed to child blocks.
    /// </summary>
    public bool FreigabeInt
    {
        get
        {
            return _freigabeInt;
        }
        set
        {
            if (_freigabeInt != value)
            {
                _freigabeInt = value;
                PortListMfc.VerifyFreigabeChanged();
            }
        }
    }

    /// <summary>
    /// When true, InitializePorts, ExecuteReactivate and ExecuteHeartBeat also need FreigabeInt to
    /// be true before they run.
    /// </summary>
    public bool FreigabeIntDisableEA
    {
        get
        {
            return _freigabeIntDisableEA;
        }
        set
        {
            _freigabeIntDisableEA = value;
        }
    }

    public bool Trace
    {
        get
        {
            return _trace;
        }
        set
        {
            // The pack trace flags for this block and every nested block, and the visual item, are
            // updated only when the value changes.
            if (_trace != value)
            {
                _trace = value;
                SetPackTrace(this, value);
                Packs.SendVisual(new DataItem(ConfigProperties.Trace, _serializer.SerializeBool(_trace), Guid), DateTime.Now.Ticks);
            }

            // These two calls run on every assignment, even when the value is unchanged, so
            // assigning the same value again pushes it to the ports and children once more.
            PortListMfc.SetTrace(value);
            FunctionBlockList.SetTrace(value);
        }
    }

    /// <summary>
    /// Sets the trace flag on the offline and online message packs of the given block, then
    /// recurses depth first into each child, so the whole subtree is covered.
    /// </summary>
    private void SetPackTrace(FunctionBlockMfc functionBlock, bool trace)
    {
        functionBlock.Packs.OfflineMessagePack.Trace = trace;
        functionBlock.Packs.OnlineMessagePack.Trace = trace;
        int count = functionBlock.FunctionBlockList.Count;
        for (int i = 0; i < count; i++)
        {
            FunctionBlockMfc child = functionBlock.FunctionBlockList.Values[i];
            SetPackTrace(child, trace);
        }
    }

    public byte Modes
    {
        get
        {
            return (byte)ModeInfoList.Count;
        }
    }

    /// <summary>
    /// Selecting a mode at or beyond the current count first grows the list. For example, with 2
    /// modes, setting 4 calls CreateModes(5), which adds modes 2, 3 and 4.
    /// </summary>
    public byte Modus
    {
        get
        {
            return _modus;
        }
        set
        {
            if (value != _modus)
            {
                IsModeChanging = true;
                if (value >= ModeInfoList.Count)
                {
                    CreateModes((byte)(value + 1));
                }

                // The new index is stored before DoModeChanged so the clients read the new Modus;
                // after that come the signals, the ModeChanged event and a visual item for the new
                // value.
                _modus = value;
                DoModeChanged();
                SignalModeChanged();
                OnModeChanged();
                Packs.SendVisual(new DataItem(ConfigProperties.Modus, _serializer.Serialize(_modus), Guid), DateTime.Now.Ticks);
                IsModeChanging = false;
            }
        }
    }

    /// <summary>
    /// Removes the mode at the current index from the mode list and from both client lists. It
    /// refuses when only one mode is left and returns false.
    /// </summary>
    protected bool RemoveCurrentMode()
    {
        if (ModeInfoList.Count > 1)
        {
            ModeInfoList.RemoveAt(_modus);
            _connectorModeClients.RemoveMode(_modus);
            _connectionModeClients.RemoveMode(_modus);
            // Clamps the index when the removed mode was the last one. For example, with 3 modes
            // and Modus 2, the count drops to 2 and Modus becomes 1.
            if (_modus >= ModeInfoList.Count)
            {
                _modus = (byte)(ModeInfoList.Count - 1);
            }

            // Assigns _modus directly, so no visual item is sent here and ModeRemoved is raised
            // instead of ModeChanged.
            DoModeChanged();
            SignalModeChanged();
            OnModeRemoved();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resizes the mode list to bModes entries; a value of 0 or the current count leaves the lists
    /// as they are.
    /// </summary>
    protected void CreateModes(byte bModes)
    {
        if (bModes > 0 && bModes != ModeInfoList.Count)
        {
            if (bModes < ModeInfoList.Count)
            {
                // When shrinking, a current mode that would fall outside the new range is first
                // moved to the last kept index through the Modus setter. For example, going from 4
                // to 2 modes with Modus 3 sets Modus to 1, which triggers the full mode-change
                // path.
                if (_modus >= bModes)
                {
                    Modus = (byte)(bModes - 1);
                }

                ModeInfoList.AdjustCountNew(bModes);
            }
            else
            {
                // When growing, each new mode is named with a table prefix and its 1-based
                // position. Going from 1 to 3 modes names index 1 with prefix plus "2" and index 2
                // with prefix plus "3".
                int index = ModeInfoList.Count;
                ModeInfoList.AdjustCountNew(bModes);
                while (index < bModes)
                {
                    ModeInfo modeInfo = ModeInfoList.Values[index];
                    string namePrefix = StringTable.Get(1204931396);
                    index++;
                    modeInfo.Name = namePrefix + index.ToString();
                }
            }

            // Both client lists are resized to the new mode count, with the current mode passed in
            // so that new entries are cloned from it.
            _connectorModeClients.AdjustCountClone(ModeInfoList.Count, _modus);
            _connectionModeClients.AdjustCountClone(ModeInfoList.Count, _modus);
        }

        // ModeAdded is raised on every call, also when the count did not change or went down.
        OnModeAdded();
    }

    public void AddConnection(PortConnectionMfc pc)
    {
        PortConnectionList.Connections.Add(pc);
    }

    public bool RemoveConnection(PortConnectionMfc pc)
    {
        if (PortConnectionList.Connections == null)
        {
            return false;
        }

        return PortConnectionList.Connections.Remove(pc);
    }

    /// <summary>
    /// Looks up the entry by this block's Guid together with the port address and connector id,
    /// then removes it from the list and disposes it. A missing entry is ignored.
    /// </summary>
    public void RemoveSchemaConnectionItem(ushort fbAddress, byte conId)
    {
        if (PortConnectionList.Connections == null)
        {
            return;
        }

        SchemaConnectionListItem item = PortConnectionList.Get(Guid, fbAddress, conId);
        if (item != null)
        {
            PortConnectionList.Remove(item);
            item.Dispose();
        }
    }

    /// <summary>
    /// The current mode count and index are passed so the client's value list is sized to the
    /// existing modes when it is registered.
    /// </summary>
    public void AddConnectionModeClient(IModeObject mObject, PortConnectionValues oValues, PortConnectionValuesList aValues)
    {
        _connectionModeClients.AddClient(mObject, oValues, aValues, ModeInfoList.Count, _modus);
    }

    public PortConnectionValuesList GetConnectionValueList(IModeObject mObject)
    {
        return _connectionModeClients.GetValueList(mObject);
    }

    public bool RemoveConnectionModeClient(IModeObject mObject)
    {
        return _connectionModeClients.RemoveClient(mObject);
    }

    public void AddConnectorModeClient(IModeObject mObject, PortConnectorValues oValues, PortConnectorValuesList aValues)
    {
        _connectorModeClients.AddClient(mObject, oValues, aValues, ModeInfoList.Count, _modus);
    }

    public void RemoveConnectorModeClient(IModeObject mObject)
    {
        _connectorModeClients.RemoveClient(mObject);
    }

    public FunctionBlockMfc FindFBGuid(string strGuid)
    {
        return FunctionBlockMfcList.FindGuid(this, strGuid);
    }

    /// <summary>
    /// Runs only when both FreigabeExt and FreigabeInt are true. Exceptions are reported through
    /// MsgMfc and not rethrown.
    /// </summary>
    public void TriggerConnectorChanged()
    {
        try
        {
            if (FreigabeExt && FreigabeInt)
            {
                PortListMfc.TriggerConnectorChanged();
                FunctionBlockList.TriggerConnectorChanged();
            }
        }
        catch (Exception ex)
        {
            MsgMfc.SendExceptionMessage(this, StringTable.Get(1204931447), ex);
        }
    }

    /// <summary>
    /// Pushes the new mode to this block's clients first and then to the child blocks. A failure is
    /// reported through MsgMfc and not passed on to the caller.
    /// </summary>
    public void DoModeChanged()
    {
        try
        {
            DoModeChangedOnClients();
            FunctionBlockList.DoModeChanged();
        }
        catch (Exception ex)
        {
            MsgMfc.SendExceptionMessage(this, StringTable.Get(1204931351), ex);
        }
    }

    /// <summary>
    /// Called after DoModeChanged so that the clients already hold their new values when they
    /// signal.
    /// </summary>
    public void SignalModeChanged()
    {
        try
        {
            SignalModeChangedOnClients();
            FunctionBlockList.SignalModeChanged();
        }
        catch (Exception ex)
        {
            MsgMfc.SendExceptionMessage(this, StringTable.Get(1204931389), ex);
        }
    }

    /// <summary>
    /// Both client lists receive the index read from Modus at the time of the call.
    /// </summary>
    private void DoModeChangedOnClients()
    {
        _connectionModeClients.DoModeChanged(Modus);
        _connectorModeClients.DoModeChanged(Modus);
    }

    private void SignalModeChangedOnClients()
    {
        _connectionModeClients.SignalModeChanged();
        _connectorModeClients.SignalModeChanged();
    }

    /// <summary>
    /// Runs only when FreigabeExt is true and, if FreigabeIntDisableEA is set, FreigabeInt is true
    /// as well. For example, Ext true, DisableEA true and Int false means nothing runs.
    /// </summary>
    public void InitializePorts()
    {
        try
        {
            if (FreigabeExt)
            {
                if (!FreigabeIntDisableEA || FreigabeInt)
                {
                    PortListMfc.InitializePorts();
                    FunctionBlockList.InitializePorts();
                }
            }
        }
        catch (Exception ex)
        {
            MsgMfc.SendExceptionMessage(this, StringTable.Get(1204930783), ex);
        }
    }

    public void ResetValues(bool complete)
    {
        PortListMfc.ResetValues(complete);
        FunctionBlockList.ResetValues(complete);
    }

    public void ResetFreigabeErr()
    {
        PortListMfc.ResetFreigabeErr();
        FunctionBlockList.ResetFreigabeErr();
    }

    public void ResetFreigabeExt()
    {
        FreigabeExt = true;
        PortListMfc.ResetFreigabeExt();
        FunctionBlockList.ResetFreigabeExt();
    }

    public void ResetFBPortsFreigabe()
    {
        PortListMfc.ResetFBPortsFreigabe();
        FunctionBlockList.ResetFBPortsFreigabe();
    }

    /// <summary>
    /// Uses the same condition as InitializePorts and adds up the counts that this block's ports
    /// and all child blocks report.
    /// </summary>
    public int ExecuteReactivate(TimedCommandQueue tcc)
    {
        int count = 0;
        if (FreigabeExt)
        {
            if (!FreigabeIntDisableEA || FreigabeInt)
            {
                count += PortListMfc.ExecuteReactivate(tcc);
                count += FunctionBlockList.ExecuteReactivate(tcc);
            }
        }

        return count;
    }

    public void ExecuteHeartBeat(TimedCommandQueue tcc)
    {
        if (FreigabeExt)
        {
            if (!FreigabeIntDisableEA || FreigabeInt)
            {
                PortListMfc.ExecuteHeartBeat(tcc);
                FunctionBlockList.ExecuteHeartBeat(tcc);
            }
        }
    }

    /// <summary>
    /// A port arriving with FBAddress 65535 gets the next free number. For example, with
    /// MaxFBAddress 7 the port gets 8 and MaxFBAddress becomes 8.
    /// </summary>
    public void AddPort(PortBaseMfc port)
    {
        if (port.FBAddress == 65535)
        {
            MaxFBAddress++;
            port.FBAddress = MaxFBAddress;
        }

        PortListMfc.AddFB(port);
        // Ports that are not BasicPortBaseMfc are also registered with the schema, and RemovePort
        // mirrors this check.
        if (!(port is BasicPortBaseMfc))
        {
            Schema.AddPort(port);
        }

        OnPortAdded(port);
    }

    /// <summary>
    /// Removes the port from the schema before removing it from this block's list, then raises
    /// PortRemoved.
    /// </summary>
    public void RemovePort(PortBaseMfc port)
    {
        if (!(port is BasicPortBaseMfc))
        {
            Schema.RemovePort(port);
        }

        PortListMfc.Remove(port);
        OnPortRemoved(port);
    }

    public PortBaseMfc FindFBAddress(int iFBAddress)
    {
        return PortListMfc.FindFBAddress(iFBAddress);
    }

    /// <summary>
    /// Looks only at ports directly on this block and returns null when either the port or the
    /// connector is not found.
    /// </summary>
    public PortConnector FindPortConnector(int iFBAddress, byte connectorId)
    {
        PortBaseMfc port = PortListMfc.FindFBAddress(iFBAddress);
        if (port != null)
        {
            return port.FindConnector(connectorId);
        }

        return null;
    }

    public PortConnector FindPortConnector(PortBaseMfc port, byte connectorId)
    {
        if (port != null)
        {
            return port.FindConnector(connectorId);
        }

        return null;
    }

    public SchemaMfc Schema
    {
        get
        {
            return _schema;
        }
        protected set
        {
            _schema = value;
        }
    }

    /// <summary>
    /// Resets the block to one default mode with no ports, connections, children or packed data,
    /// and leaves the GUID empty.
    /// </summary>
    public virtual void Clear()
    {
        Name = string.Empty;
        // The mode clients are cleared before CreateModes(1), so the shrink and any Modus reset it
        // causes have no clients left to update.
        _connectorModeClients.Clear();
        _connectionModeClients.Clear();
        PortConnectionList.Connections.Clear();
        PortListMfc.Clear();
        CreateModes(1);
        ModeInfoList.Values[0].Name = StringTable.Get(1204930811);
        ModeInfoList.Values[0].Created = DateTime.Now;
        FunctionBlockList.Clear();
        Packs.Clear();
        _guid = string.Empty;
    }

    /// <summary>
    /// The string form of the GUID comes from a format string stored in the string table.
    /// </summary>
    public void NewGuid()
    {
        _guid = System.Guid.NewGuid().ToString(StringTable.Get(1204830486));
    }

    /// <summary>
    /// Resets the visual and history ticks of every connector on every port, including ports of
    /// type FunctionBlock, and then does the same in each child block.
    /// </summary>
    public void ResetConnectorTicks()
    {
        int portCount = PortListMfc.Count;
        for (int i = 0; i < portCount; i++)
        {
            PortBaseMfc port = PortListMfc.Values[i];
            int connectorCount = port.ConnectorList.Count;
            for (int j = 0; j < connectorCount; j++)
            {
                port.ConnectorList.Get(j).Connector.ResetVisualAndHistoryTicks();
            }
        }

        int blockCount = FunctionBlockList.Count;
        for (int k = 0; k < blockCount; k++)
        {
            FunctionBlockList.Values[k].ResetConnectorTicks();
        }
    }

    /// <summary>
    /// Adds this block's offline items to a shared pack and recurses into the children, returning
    /// false when the client is missing or unavailable, or when a send fails.
    /// </summary>
    public bool SendVisualizationDataOfflineNormal(IProcessDataClient ipdc, SerializeMfc serializer, string remoteAddress, DataPack pack, bool appOnly)
    {
        if (ipdc == null || !ipdc.IsAvailable(MessageType.VisualizationData))
        {
            return false;
        }

        // The capacity is only a starting size for the block pack. For example, 3 ports and 10
        // connectors give 15 with appOnly and 18 without.
        int capacity;
        if (appOnly)
        {
            capacity = 2 + GetPortCount() + GetConnectorCount();
        }
        else
        {
            capacity = 2 + GetPortCount() * 2 + GetConnectorCount();
        }

        // The free space is measured before the block's items are built, so the check below knows
        // whether the whole block fits into what is left.
        int freeItems = (int)pack.DataItemsLimit - pack.Count;
        DataPack blockPack = new DataPack(false, capacity, Schema.ControlSystemGuid, Guid);
        AddOfflineNormalItems(blockPack, appOnly);
        bool result = true;
        // If the block does not fit, the shared pack is sent first. For example, with a limit of
        // 100, 90 queued items and 15 new ones, 15 > 10 causes a send before the append.
        if (blockPack.Count > freeItems)
        {
            result = pack.SendToDataClient(MessageType.VisualizationData, serializer, ipdc, remoteAddress, null);
        }

        // Children are handled in order, and the loop stops at the first child whose send fails,
        // so later children are skipped.
        if (result)
        {
            pack.Append(blockPack);
            int blockCount = FunctionBlockList.Count;
            for (int i = 0; i < blockCount; i++)
            {
                result = FunctionBlockList.Values[i].SendVisualizationDataOfflineNormal(ipdc, serializer, remoteAddress, pack, appOnly);
                if (!result)
                {
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Works like the normal offline send, but with the expert item set and a capacity of 1 plus
    /// five per port plus one per connector.
    /// </summary>
    public bool SendVisualizationDataOfflineExpert(IProcessDataClient ipdc, SerializeMfc serializer, string remoteAddress, DataPack pack)
    {
        if (ipdc == null || !ipdc.IsAvailable(MessageType.VisualizationData))
        {
            return false;
        }

        int capacity = 1 + GetPortCount() * 5 + GetConnectorCount();
        int freeItems = (int)pack.DataItemsLimit - pack.Count;
        DataPack blockPack = new DataPack(false, capacity, Schema.ControlSystemGuid, Guid);
        AddOfflineExpertItems(blockPack);
        bool result = true;
        if (blockPack.Count > freeItems)
        {
            result = pack.SendToDataClient(MessageType.VisualizationData, serializer, ipdc, remoteAddress, null);
        }

        if (result)
        {
            pack.Append(blockPack);
            int blockCount = FunctionBlockList.Count;
            for (int i = 0; i < blockCount; i++)
            {
                result = FunctionBlockList.Values[i].SendVisualizationDataOfflineExpert(ipdc, serializer, remoteAddress, pack);
                if (!result)
                {
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Each block builds and sends its own pack, with no shared buffer. The children are still
    /// visited after a failure, and the result is false if any send failed.
    /// </summary>
    public bool SendVisualizationDataOnline(IProcessDataClient ipdc, SerializeMfc serializer, string remoteAddress)
    {
        if (ipdc == null || !ipdc.IsAvailable(MessageType.VisualizationData))
        {
            return false;
        }

        int capacity = PortListMfc.Count * 10 + 2;
        DataPack blockPack = new DataPack(false, capacity, Schema.ControlSystemGuid, Guid);
        AddOnlineItems(blockPack);
        bool result = blockPack.SendToDataClient(MessageType.VisualizationData, serializer, ipdc, remoteAddress, null);
        int blockCount = FunctionBlockList.Count;
        for (int i = 0; i < blockCount; i++)
        {
            if (!FunctionBlockList.Values[i].SendVisualizationDataOnline(ipdc, serializer, remoteAddress))
            {
                result = false;
            }
        }

        return result;
    }

    /// <summary>
    /// Adds the current value of every non-string connector of this block to its own online history
    /// pack, and then the children do the same in their own packs.
    /// </summary>
    public void PackAllHistoryDataOnline()
    {
        AddHistoryValueItems(Packs.OnlineHistoryPack);
        int blockCount = FunctionBlockList.Count;
        for (int i = 0; i < blockCount; i++)
        {
            FunctionBlockList.Values[i].PackAllHistoryDataOnline();
        }
    }

    /// <summary>
    /// Asks every non-string connector, including those on FunctionBlock-type ports, to take
    /// history for the given tick count, then recurses into the children.
    /// </summary>
    public void PackHistoryDataOnline(TimedCommandQueue tcc, long currentTicks)
    {
        int portCount = PortListMfc.Count;
        for (int i = 0; i < portCount; i++)
        {
            PortBaseMfc port = PortListMfc.Values[i];
            int connectorCount = port.ConnectorList.Count;
            for (int j = 0; j < connectorCount; j++)
            {
                PortConnector connector = port.ConnectorList.Get(j).Connector;
                if (connector.ValueType != PortConnectorValueTypes.String)
                {
                    connector.GetHistory(currentTicks);
                }
            }
        }

        int blockCount = FunctionBlockList.Count;
        for (int k = 0; k < blockCount; k++)
        {
            // The queue's LastCommandTime is set to the current time before each child block is
            // processed.
            tcc.LastCommandTime = DateTime.Now;
            FunctionBlockList.Values[k].PackHistoryDataOnline(tcc, currentTicks);
        }
    }

    /// <summary>
    /// Calls GetFlash on every connector of every port and then recurses, so one call on the root
    /// covers the whole tree.
    /// </summary>
    public void PackFlashData()
    {
        int portCount = PortListMfc.Count;
        for (int i = 0; i < portCount; i++)
        {
            PortBaseMfc port = PortListMfc.Values[i];
            int connectorCount = port.ConnectorList.Count;
            for (int j = 0; j < connectorCount; j++)
            {
                port.ConnectorList.Get(j).Connector.GetFlash();
            }
        }

        int blockCount = FunctionBlockList.Count;
        for (int k = 0; k < blockCount; k++)
        {
            FunctionBlockList.Values[k].PackFlashData();
        }
    }

    /// <summary>
    /// Fills the config pack with the block's FreigabeExt and Modus, with configuration items for
    /// each port, and with per-mode values for flash-enabled connectors, then recurses into the
    /// children.
    /// </summary>
    public void GetAllFlashData(ConfigPack pack)
    {
        pack.Enqueue(new ConfigItem(0, ConfigProperties.FreigabeExt, Serializer.SerializeBool(FreigabeExt), Guid, 65535, 255));
        pack.Enqueue(new ConfigItem(0, ConfigProperties.Modus, Serializer.SerializeByte(Modus), Guid));
        int portCount = PortListMfc.Count;
        for (int i = 0; i < portCount; i++)
        {
            PortBaseMfc port = PortListMfc.Values[i];
            if (port.PortType != PortTypes.FunctionBlock)
            {
                // Ports of type FunctionBlock are skipped for these items only; their connectors
                // are still visited in the loop below.
                pack.Enqueue(new ConfigItem(0, ConfigProperties.FreigabeExt, Serializer.SerializeBool(port.FreigabeExt), Guid, port.FBAddress, 255));
                pack.Enqueue(new ConfigItem(0, ConfigProperties.ConfigType, Serializer.SerializeByte(port.ConfigType), Guid, port.FBAddress, 255));
                pack.Enqueue(new ConfigItem(0, ConfigProperties.Modus, Serializer.SerializeByte(port.GetCurrentPortMode()), Guid, port.FBAddress, 255));
                if (port is EnoceanPortMfc)
                {
                    EnoceanPortMfc enoceanPort = (EnoceanPortMfc)port;
                    // A module assignment item is sent only for Enocean ports whose module type is
                    // 105.
                    if (enoceanPort.Modul.ModulType == 105)
                    {
                        pack.Enqueue(new ConfigItem(0, ConfigProperties.ModulAssignment, Serializer.SerializeUlong(enoceanPort.ModulAssignment), Guid, port.FBAddress, 255));
                    }
                }

                if (port.IsTimedGetValue())
                {
                    pack.Enqueue(new ConfigItem(0, ConfigProperties.GetValueInterval, Serializer.SerializeUint(port.GetValueInterval), Guid, port.FBAddress, 255));
                }

                if (port.PortType == PortTypes.NetSnd)
                {
                    pack.Enqueue(new ConfigItem(0, ConfigProperties.NetSndConfig, Serializer.Serialize(((NetSndPortMfc)port).Config), Guid, port.FBAddress, 255));
                }
            }

            int connectorCount = port.ConnectorList.Count;
            for (int j = 0; j < connectorCount; j++)
            {
                PortConnector connector = port.ConnectorList.Get(j).Connector;
                if (connector.Send2Flash)
                {
                    // One item is requested for each mode of the block that owns the connector's
                    // port. With 3 modes that gives up to 3 items, and null results are left out.
                    for (byte mode = 0; mode < connector.Port.FunctionBlock.Modes; mode++)
                    {
                        ConfigItem item = connector.CreateModeValueConfigItem(mode);
                        if (item != null)
                        {
                            // Each item is enqueued with the connector's last modification ticks.
                            pack.Enqueue(item, connector.LastModifiedTicks);
                        }
                    }
                }
            }
        }

        int blockCount = FunctionBlockList.Count;
        for (int k = 0; k < blockCount; k++)
        {
            FunctionBlockList.Values[k].GetAllFlashData(pack);
        }
    }

    /// <summary>
    /// Builds the full online item set: block-level state, then per-port state, then each
    /// connector's history interval and current value. Ports of type FunctionBlock are skipped
    /// completely.
    /// </summary>
    private void AddOnlineItems(DataPack pack)
    {
        pack.Enqueue(new DataItem(ConfigProperties.FreigabeExt, _serializer.SerializeBool(FreigabeExt), Guid, 65535, 255));
        pack.Enqueue(new DataItem(ConfigProperties.Trace, _serializer.SerializeBool(Trace), Guid, 65535, 255));
        pack.Enqueue(new DataItem(ConfigProperties.Modus, _serializer.SerializeByte(Modus), Guid));
        int portCount = PortListMfc.Count;
        for (int i = 0; i < portCount; i++)
        {
            PortBaseMfc port = PortListMfc.Values[i];
            if (port.PortType != PortTypes.FunctionBlock)
            {
                pack.Enqueue(new DataItem(ConfigProperties.FreigabeExt, _serializer.SerializeBool(port.FreigabeExt), Guid, port.FBAddress, 255));
                pack.Enqueue(new DataItem(ConfigProperties.ConfigType, _serializer.SerializeByte(port.ConfigType), Guid, port.FBAddress, 255));
                pack.Enqueue(new DataItem(ConfigProperties.Modus, _serializer.SerializeByte(port.GetCurrentPortMode()), Guid, port.FBAddress, 255));
                pack.Enqueue(new DataItem(ConfigProperties.Trace, _serializer.SerializeBool(port.Trace), Guid, port.FBAddress, 255));
                if (port.IsTimedGetValue())
                {
                    pack.Enqueue(new DataItem(ConfigProperties.GetValueInterval, _serializer.SerializeUint(port.GetValueInterval), Guid, port.FBAddress, 255));
                }

                // Basic ports also report their error count, and those with module type 105 also
                // report their module assignment.
                if (port is BasicPortBaseMfc)
                {
                    BasicPortBaseMfc basicPort = (BasicPortBaseMfc)port;
                    pack.Enqueue(new DataItem(ConfigProperties.ErrorsSinceLastOK, _serializer.SerializeUshort(basicPort.ErrorsSinceLastOK), Guid, port.FBAddress, 255));
                    if (basicPort.Modul.ModulType == 105)
                    {
                        pack.Enqueue(new DataItem(ConfigProperties.ModulAssignment, _serializer.SerializeUlong(basicPort.ModulAssignment), Guid, port.FBAddress, 255));
                    }
                }

                int connectorCount = port.ConnectorList.Count;
                for (int j = 0; j < connectorCount; j++)
                {
                    PortConnector connector = port.ConnectorList.Get(j).Connector;
                    connector.AddHistoryIntervalDataItemQuick(pack);
                    // A connector sends the modus array only when the owning block has
                    // SendModusArray set and the connector has per-mode configuration; otherwise
                    // it sends a single value.
                    if (port.FunctionBlock.SendModusArray && connector.IsModusConfigurated)
                    {
                        connector.AddValueDataItemModusQuick(pack);
                    }
                    else
                    {
                        connector.AddValueDataItemQuick(pack);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the normal offline set. With appOnly, only ports and connectors used on the
    /// visualization are included, while module assignments and TimeRange connectors are always
    /// included.
    /// </summary>
    private void AddOfflineNormalItems(DataPack pack, bool appOnly)
    {
        pack.Enqueue(new DataItem(ConfigProperties.FreigabeExt, _serializer.SerializeBool(FreigabeExt), Guid, 65535, 255));
        pack.Enqueue(new DataItem(ConfigProperties.Modus, _serializer.SerializeByte(Modus), Guid));
        int portCount = PortListMfc.Count;
        for (int i = 0; i < portCount; i++)
        {
            PortBaseMfc port = PortListMfc.Values[i];
            if (port.PortType == PortTypes.FunctionBlock)
            {
                continue;
            }

            if (port is BasicPortBaseMfc)
            {
                BasicPortBaseMfc basicPort = (BasicPortBaseMfc)port;
                if (basicPort.Modul.ModulType == 105)
                {
                    pack.Enqueue(new DataItem(ConfigProperties.ModulAssignment, _serializer.SerializeUlong(basicPort.ModulAssignment), Guid, port.FBAddress, 255));
                }
            }

            // A schema loaded with version number 14 or lower ignores the appOnly port filter;
            // GetVisualOffline uses the same limit written as < 15.
            if (!appOnly || port.IsUsedOnVisualization || Schema.LoadedVersionNumber <= 14)
            {
                pack.Enqueue(new DataItem(ConfigProperties.FreigabeExt, _serializer.SerializeBool(port.FreigabeExt), Guid, port.FBAddress, 255));
                // Error counts are sent only when appOnly is false.
                if (!appOnly && port is BasicPortBaseMfc)
                {
                    BasicPortBaseMfc errorPort = (BasicPortBaseMfc)port;
                    pack.Enqueue(new DataItem(ConfigProperties.ErrorsSinceLastOK, _serializer.SerializeUshort(errorPort.ErrorsSinceLastOK), Guid, port.FBAddress, 255));
                }

                int connectorCount = port.ConnectorList.Count;
                for (int j = 0; j < connectorCount; j++)
                {
                    PortConnector connector = port.ConnectorList.Get(j).Connector;
                    if (!appOnly || connector.IsUsedOnVisualization || connector.ValueType == PortConnectorValueTypes.TimeRange)
                    {
                        // Called before the value item is added.
                        connector.PrepareOfflineValue();
                        if (port.FunctionBlock.SendModusArray && connector.IsModusConfigurated)
                        {
                            connector.AddValueDataItemModusQuick(pack);
                        }
                        else
                        {
                            connector.AddValueDataItemQuick(pack);
                        }

                        // A non-empty virtual connection group adds an item addressed to the
                        // connector's own port and connector id.
                        if (!string.IsNullOrEmpty(connector.VirtualConnectionGroup))
                        {
                            DataItem groupItem = new DataItem(ConfigProperties.VirtualConnectionGroup, _serializer.Serialize(connector.VirtualConnectionGroup), connector.Port.FunctionBlock.Guid, connector.Port.FBAddress, connector.ConID);
                            pack.Enqueue(groupItem);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Collects the matching connectors from this block's ports, then from each child block in list
    /// order.
    /// </summary>
    internal List<PortConnector> CollectConnectors(string value, bool option)
    {
        List<PortConnector> connectors = new List<PortConnector>();
        connectors.AddRange(PortListMfc.GetConnectorsForGroup(value, option));
        connectors.AddRange(FunctionBlockList.CollectConnectors(value, option));
        return connectors;
    }

    /// <summary>
    /// Returns this block's voice commands followed by those of all child blocks, skipping null
    /// entries.
    /// </summary>
    internal List<VoiceCommand> CollectVoiceCommands()
    {
        List<VoiceCommand> commands = new List<VoiceCommand>();
        foreach (VoiceCommand command in VoiceCommands.Values)
        {
            if (command != null)
            {
                // A connector is looked up only when both the address and the connector id are
                // non-zero, and the lookup covers only this block's own ports. When either is
                // zero, the existing Connector reference is left as it is.
                if (command.FBAddress != 0 && command.ConId != 0)
                {
                    PortConnector connector = FindPortConnector((int)command.FBAddress, command.ConId);
                    command.Connector = connector;
                }

                commands.Add(command);
            }
        }

        commands.AddRange(FunctionBlockList.CollectVoiceCommands());
        return commands;
    }

    /// <summary>
    /// Expert items are the trace flags, the port configuration and each connector's history
    /// interval, without the current values.
    /// </summary>
    private void AddOfflineExpertItems(DataPack pack)
    {
        pack.Enqueue(new DataItem(ConfigProperties.Trace, _serializer.SerializeBool(Trace), Guid, 65535, 255));
        int portCount = PortListMfc.Count;
        for (int i = 0; i < portCount; i++)
        {
            PortBaseMfc port = PortListMfc.Values[i];
            if (port.PortType != PortTypes.FunctionBlock)
            {
                pack.Enqueue(new DataItem(ConfigProperties.Trace, _serializer.SerializeBool(port.Trace), Guid, port.FBAddress, 255));
                pack.Enqueue(new DataItem(ConfigProperties.ConfigType, _serializer.SerializeByte(port.ConfigType), Guid, port.FBAddress, 255));
                pack.Enqueue(new DataItem(ConfigProperties.Modus, _serializer.SerializeByte(port.GetCurrentPortMode()), Guid, port.FBAddress, 255));
                if (port.IsTimedGetValue())
                {
                    pack.Enqueue(new DataItem(ConfigProperties.GetValueInterval, _serializer.SerializeUint(port.GetValueInterval), Guid, port.FBAddress, 255));
                }

                int connectorCount = port.ConnectorList.Count;
                for (int j = 0; j < connectorCount; j++)
                {
                    port.ConnectorList.Get(j).Connector.AddHistoryIntervalDataItemQuick(pack);
                }
            }
        }
    }

    /// <summary>
    /// All items get the same tick value, taken once before the loop, so one pass shares a single
    /// timestamp.
    /// </summary>
    private void AddHistoryValueItems(DataPack pack)
    {
        long ticks = DateTime.Now.Ticks;
        int portCount = PortListMfc.Count;
        for (int i = 0; i < portCount; i++)
        {
            PortBaseMfc port = PortListMfc.Values[i];
            if (port.PortType != PortTypes.FunctionBlock)
            {
                int connectorCount = port.ConnectorList.Count;
                for (int j = 0; j < connectorCount; j++)
                {
                    PortConnector connector = port.ConnectorList.Get(j).Connector;
                    if (connector.ValueType != PortConnectorValueTypes.String)
                    {
                        connector.AddValueDataItem(pack, ticks);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Refreshes the online visual state of the connectors on this block only, without recursing
    /// into child blocks.
    /// </summary>
    public void GetVisualOnline()
    {
        for (int i = 0; i < PortListMfc.Count; i++)
        {
            PortBaseMfc port = PortListMfc.Values[i];
            if (port.PortType != PortTypes.FunctionBlock)
            {
                for (int j = 0; j < port.ConnectorList.Count; j++)
                {
                    port.ConnectorList.Get(j).Connector.GetVisualOnline(false);
                }
            }
        }
    }

    /// <summary>
    /// Uses the same port and connector filter as AddOfflineNormalItems, so the refreshed
    /// connectors are the ones that would be sent.
    /// </summary>
    public void GetVisualOffline(bool appOnly)
    {
        for (int i = 0; i < PortListMfc.Count; i++)
        {
            PortBaseMfc port = PortListMfc.Values[i];
            if (port.PortType != PortTypes.FunctionBlock)
            {
                if (!appOnly || port.IsUsedOnVisualization || Schema.LoadedVersionNumber < 15)
                {
                    for (int j = 0; j < port.ConnectorList.Count; j++)
                    {
                        PortConnector connector = port.ConnectorList.Get(j).Connector;
                        if (!appOnly || connector.IsUsedOnVisualization || connector.ValueType == PortConnectorValueTypes.TimeRange)
                        {
                            connector.GetVisualOffline();
                        }
                    }
                }
            }
        }
    }

    public int GetPortCount()
    {
        return PortListMfc.Count;
    }

    /// <summary>
    /// Counts the connectors on all of this block's ports, including FunctionBlock-type ports, but
    /// not those of child blocks.
    /// </summary>
    public int GetConnectorCount()
    {
        int count = 0;
        foreach (PortBaseMfc port in PortListMfc.Values)
        {
            count += port.ConnectorList.Count;
        }

        return count;
    }

    /// <summary>
    /// Tells this block's ports first and then each child block; SchemaStopping and ResetPorts
    /// follow the same order.
    /// </summary>
    internal void SchemaStarted()
    {
        for (int i = 0; i < PortListMfc.Count; i++)
        {
            PortListMfc.Values[i].SchemaStarted();
        }

        for (int j = 0; j < FunctionBlockList.Count; j++)
        {
            FunctionBlockList.Values[j].SchemaStarted();
        }
    }

    internal void SchemaStopping()
    {
        for (int i = 0; i < PortListMfc.Count; i++)
        {
            PortListMfc.Values[i].SchemaStopping();
        }

        for (int j = 0; j < FunctionBlockList.Count; j++)
        {
            FunctionBlockList.Values[j].SchemaStopping();
        }
    }

    public void ResetPorts()
    {
        for (int i = 0; i < PortListMfc.Count; i++)
        {
            PortListMfc.Values[i].ResetPort();
        }

        for (int j = 0; j < FunctionBlockList.Count; j++)
        {
            FunctionBlockList.Values[j].ResetPorts();
        }
    }

    /// <summary>
    /// Every sub-dispose runs in its own try block, so a failure in one is reported and does not
    /// stop the rest.
    /// </summary>
    public virtual void Dispose()
    {
        try
        {
            // _packs is set to null at the end of this block, so a second Dispose call skips it
            // and only clears the references below.
            if (_packs != null)
            {
                // A suffix from the string table is added to the name.
                Name += StringTable.Get(1204930805);
                FreeConnectorAdded = null;
                FreeConnectorsRemoved = null;
                FreigabeExtChanged = null;
                ModeAdded = null;
                ModeChanged = null;
                ModeRemoved = null;
                PortAdded = null;
                PortRemoved = null;
                _connectorModeClients.Clear();
                _connectionModeClients.Clear();
                try
                {
                    PortConnectionList.Dispose();
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, StringTable.Get(1204930788), ex);
                }

                try
                {
                    PortListMfc.Dispose();
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, StringTable.Get(1204930690), ex);
                }

                try
                {
                    // The child list is cleared here rather than disposed.
                    FunctionBlockList.Clear();
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, StringTable.Get(1204930728), ex);
                }

                try
                {
                    VoiceCommands.Dispose();
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, StringTable.Get(1204930632), ex);
                }

                try
                {
                    _packs.Dispose();
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, StringTable.Get(1204930676), ex);
                }

                _packs = null;
            }
        }
        catch (Exception ex)
        {
            MsgMfc.SendExceptionMessage(this, StringTable.Get(1204930591), ex);
        }

        // The handlers are cleared again outside the try, so they are gone even when the guarded
        // section threw before reaching them.
        FreeConnectorAdded = null;
        FreeConnectorsRemoved = null;
        FreigabeExtChanged = null;
        ModeAdded = null;
        ModeChanged = null;
        ModeRemoved = null;
        PortAdded = null;
        PortRemoved = null;
        _guid = string.Empty;
        _schema = null;
        _serializer = null;
    }

    /// <summary>
    /// Calls ConvertValue on each connection in this block's list.
    /// </summary>
    internal void ConvertConnectionValues()
    {
        int count = PortConnectionList.Connections.Count;
        for (int i = 0; i < count; i++)
        {
            PortConnectionList.Connections.Value(i).ConvertValue();
        }
    }

    /// <summary>
    /// Maps a target version to the format byte that Serialize writes, then passes the choice down
    /// to the children and ports. For example, V501 gives 8, which writes the prefix but not
    /// FreigabeIntDisableEA.
    /// </summary>
    public void SetSerializeCompatiblity(SerializeVersion version)
    {
        switch (version)
        {
            case SerializeVersion.V312:
                _serializeVersion = 5;
                break;
            case SerializeVersion.V32x:
            case SerializeVersion.V33x:
                _serializeVersion = 5;
                break;
            case SerializeVersion.V400:
            case SerializeVersion.V410:
                _serializeVersion = 6;
                break;
            case SerializeVersion.V420:
            case SerializeVersion.V500:
                _serializeVersion = 7;
                break;
            case SerializeVersion.V501:
                _serializeVersion = 8;
                break;
            case SerializeVersion.V502:
            case SerializeVersion.V510:
                _serializeVersion = 9;
                break;
            default:
                _serializeVersion = 9;
                break;
        }

        FunctionBlockList.SetSerializeCompatiblity(version);
        PortListMfc.SetSerializeCompatiblity(version);
    }

    public void Serialize(SerializeMfc serializer, Stream stream)
    {
        // The format byte comes first so that DeSerialize can choose which optional fields to
        // read.
        stream.WriteByte(_serializeVersion);
        stream.Write(serializer.SerializeString(Guid));
        serializer.Serialize(stream, Name, typeof(string));
        stream.WriteByte(serializer.SerializeBoolToByte(FreigabeExt));
        stream.WriteByte(serializer.SerializeBoolToByte(FreigabeInt));
        serializer.Serialize(stream, ModeInfoList);
        stream.WriteByte(_modus);
        // Children are written in full before the ports, which is the order DeSerializeVersion
        // reads them back.
        serializer.SerializeCount(stream, (uint)FunctionBlockList.Values.Length);
        int count = FunctionBlockList.Values.Length;
        for (int i = 0; i < count; i++)
        {
            serializer.Serialize(stream, FunctionBlockList.Values[i]);
        }

        serializer.SerializeCount(stream, (uint)PortListMfc.Values.Length);
        count = PortListMfc.Values.Length;
        for (int j = 0; j < count; j++)
        {
            // The port type goes before each port so that the reader can create the right port
            // class before filling it.
            stream.Write(serializer.SerializeUshort((ushort)PortListMfc.Values[j].PortType));
            serializer.Serialize(stream, PortListMfc.Values[j]);
        }

        stream.Write(serializer.SerializeUshort(MaxFBAddress));
        // Each later field is written only above a format threshold, and DeSerializeVersion checks
        // the same thresholds.
        if (_serializeVersion > 5)
        {
            stream.WriteByte(serializer.SerializeBoolToByte(SendModusArray));
        }

        if (_serializeVersion > 6)
        {
            serializer.SerializeCount(stream, (uint)VoiceCommands.Values.Length);
            count = VoiceCommands.Values.Length;
            for (int k = 0; k < count; k++)
            {
                serializer.Serialize(stream, VoiceCommands.Values[k]);
            }
        }

        if (_serializeVersion > 7)
        {
            stream.Write(serializer.SerializeString(_prefix));
        }

        if (_serializeVersion > 8)
        {
            stream.Write(serializer.SerializeBool(_freigabeIntDisableEA));
        }
    }

    /// <summary>
    /// Writes the connections separately from Serialize; they are read back by
    /// DeserializePortConnections.
    /// </summary>
    public void SerializePortConnections(SerializeMfc serializer, Stream stream)
    {
        serializer.SerializeCount(stream, (uint)PortConnectionList.Connections.Count);
        int count = PortConnectionList.Connections.Count;
        for (int i = 0; i < count; i++)
        {
            serializer.Serialize(stream, PortConnectionList.Connections.Value(i));
        }
    }

    /// <summary>
    /// Virtual factories that let a derived block supply its own child block and connection types
    /// while loading.
    /// </summary>
    protected virtual FunctionBlockMfc DeserializeCreateFunctionblock()
    {
        return new FunctionBlockMfc(Schema);
    }

    protected virtual PortConnectionMfc DeserializeCreatePortConnection(FunctionBlockMfc FB)
    {
        return new PortConnectionMfc(FB);
    }

    /// <summary>
    /// Accepts format bytes 1 through 9 and throws NotSupportedException for any other value,
    /// including the -1 that ReadByte returns at the end of the stream, which becomes 255 when cast
    /// to byte.
    /// </summary>
    public void DeSerialize(SerializeMfc serializer, Stream stream)
    {
        byte version = (byte)stream.ReadByte();
        if (version >= 1 && version <= 9)
        {
            DeSerializeVersion(serializer, stream, version);
            return;
        }

        throw new NotSupportedException(StringTable.Get(1204930573) + version.ToString());
    }

    private void DeSerializeVersion(SerializeMfc serializer, Stream stream, byte version)
    {
        _guid = serializer.DeSerializeString(stream);
        // The loaded GUID is passed to the packs right away, before any ports or children are
        // read.
        Packs.SetFBGuid(_guid);
        Name = serializer.DeSerializeString(stream);
        if (Name == null)
        {
            Name = string.Empty;
        }

        // These go through the property setters, so a FreigabeExt value that differs from the
        // current one sends a visual item and reaches the children during loading.
        FreigabeExt = serializer.DeSerializeBool(stream);
        FreigabeInt = serializer.DeSerializeBool(stream);
        serializer.DeSerialize(stream, ModeInfoList);
        // Formats older than 5 with more than one mode mark the block as incompatible and send a
        // message that includes the block name.
        if (version < 5 && ModeInfoList.Count > 1)
        {
            IsCompatible = false;
            MsgMfc.SendMessage(this, SystemMessageId.UnkownError, new string[] { Name, StringTable.Get(1204931029) });
        }

        // Formats 1 and 2 store no mode index, so they load with mode 0.
        byte modus = 0;
        if (version > 2)
        {
            modus = (byte)stream.ReadByte();
        }

        uint blockCount = serializer.DeSerializeCount(stream);
        for (uint i = 0u; i < blockCount; i++)
        {
            FunctionBlockMfc functionBlock = DeserializeCreateFunctionblock();
            serializer.DeSerialize(stream, functionBlock);
            FunctionBlockList.Add(functionBlock);
        }

        uint portCount = serializer.DeSerializeCount(stream);
        for (int j = 0; j < portCount; j++)
        {
            PortTypes portType = (PortTypes)serializer.DeSerializeUshort(stream);
            // Each port is created by the schema's factory for its stored type and then filled
            // from the stream.
            PortBaseMfc port = Schema.PortFactory.CreatePort(portType, this, 65534);
            serializer.DeSerialize(stream, port);
        }

        // Only format 1 stores connections inline; later formats read them through
        // DeserializePortConnections.
        if (version == 1)
        {
            int connectionCount = (int)serializer.DeSerializeCount(stream);
            for (int k = 0; k < connectionCount; k++)
            {
                PortConnectionMfc connection = DeserializeCreatePortConnection(this);
                serializer.DeSerialize(stream, connection);
            }
        }

        // From format 4 the stored maximum is used, but it only raises MaxFBAddress and never
        // lowers it. Older formats take the highest address among the loaded ports.
        if (version > 3)
        {
            ushort maxAddress = serializer.DeSerializeUshort(stream);
            if (MaxFBAddress < maxAddress)
            {
                MaxFBAddress = maxAddress;
            }
        }
        else
        {
            for (int m = 0; m < PortListMfc.Values.Length; m++)
            {
                if (PortListMfc.Values[m].FBAddress > MaxFBAddress)
                {
                    MaxFBAddress = PortListMfc.Values[m].FBAddress;
                }
            }
        }

        if (version > 5)
        {
            SendModusArray = serializer.DeSerializeBool(stream);
        }

        if (version > 6)
        {
            uint commandCount = serializer.DeSerializeCount(stream);
            for (uint n = 0u; n < commandCount; n++)
            {
                VoiceCommand command = new VoiceCommand();
                serializer.DeSerialize(stream, command);
                VoiceCommands.Add(command);
            }
        }

        if (version > 7)
        {
            _prefix = serializer.DeSerializeString(stream);
            if (_prefix == null)
            {
                _prefix = string.Empty;
            }
        }

        if (version > 8)
        {
            _freigabeIntDisableEA = serializer.DeSerializeBool(stream);
        }

        // The mode is applied last, through the setter, so the clients and children already exist
        // when the change spreads. A stored 0 leaves the current mode unchanged.
        if (modus != 0)
        {
            Modus = modus;
        }
    }

    /// <summary>
    /// Reads a count and then creates and fills that many connections through the virtual factory.
    /// </summary>
    public void DeserializePortConnections(SerializeMfc serializer, Stream stream)
    {
        int count = (int)serializer.DeSerializeCount(stream);
        for (int i = 0; i < count; i++)
        {
            PortConnectionMfc connection = DeserializeCreatePortConnection(this);
            serializer.DeSerialize(stream, connection);
        }
    }

    /// <summary>
    /// These Remove... hooks do nothing in this class; a derived block can override them.
    /// </summary>
    public virtual void Remove33Features(SerializeVersion oldVersion)
    {
    }

    public virtual void Remove40Features(SerializeVersion oldVersion)
    {
    }

    public virtual void Remove41Features(SerializeVersion oldVersion)
    {
    }

    public virtual void Remove42Features(SerializeVersion oldVersion)
    {
    }

    public virtual void Remove50Features(SerializeVersion oldVersion)
    {
    }

    public virtual void Remove501Features(SerializeVersion oldVersion)
    {
    }

    public virtual void Remove502Features(SerializeVersion oldVersion)
    {
    }

    public virtual void Remove510Features(SerializeVersion oldVersion)
    {
    }

    public virtual void Remove511Features(SerializeVersion oldVersion)
    {
    }

    public virtual void Remove520Features(SerializeVersion oldVersion)
    {
    }
}
