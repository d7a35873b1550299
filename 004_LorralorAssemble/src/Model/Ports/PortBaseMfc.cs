using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports
{
  /// <summary>
  /// Creates connector number no (0-based) of a multi connector array.
  /// </summary>
  public delegate PortConnector CreateMultiPortConnector(int no);

  /// <summary>
  /// Base of every port (function block element): identity, connectors, configuration, the
  /// enables (Freigabe) and the hooks the logic processor calls. Serialize writes the fields common
  /// to all ports and the port's own connectors; subclasses put their version byte in front.
  /// </summary>
  public abstract class PortBaseMfc : ISerializeMfc, IDisposable
  {
    /// <summary>
    /// Connector id of the internal enable; the same in every port.
    /// </summary>
    public const byte FreigabeConID = 2;

    private byte _serialVersion = 1;
    private FunctionBlockMfc _functionBlock;
    private PortTypes _portType;
    private byte _configType;
    private bool _freigabeExt = true;
    private bool _freigabeErr = true;
    private bool _lastFreigabeEuI = true;
    private bool _trace;
    private byte _currentPortMode;
    protected ushort _connectorCount;
    protected uint _getTimedValueCount;
    protected int _getHeartBeatCount;

    public ushort FBAddress;
    public ushort MAddress;
    public string Name = string.Empty;
    public uint GetValueInterval;
    public bool CanChangeConfig = true;
    public bool AssignFreigabe2Current;
    public bool IsDisposed;
    public double OutOfRangeToleranceUp;
    public double OutOfRangeToleranceDown;
    /// <summary>
    /// The BACnet server shows the port; BacnetConfig is the object it built for it.
    /// </summary>
    public bool VisibleBacnet;
    public Lorralor.Assemble.Model.Communication.Bacnet.BacnetObjectConfig BacnetConfig;
    public PortConnector Current;
    public PortConnector FreigabeIntern;
    public PortConnectorList ConnectorList;

    public event RssEventHandler ConfigChanged;
    public event RssEventHandler ConnectorCountChanged;
    public event RssEventHandler CurrentPortModeChanged;
    public event RssEventHandler FreigabeExtChanged;
    public event RssEventHandler FreigabeChanged;

    public PortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
    {
      _functionBlock = fb;
      FBAddress = iFBAddress;
      _portType = portType;
      LockObject = new TraceLockObject("Port" + iFBAddress + "." + portType);
      ConnectorList = new PortConnectorList(this);
      FreigabeIntern = new PortConnector(this, FreigabeConID, true, false, PortConnectorValueTypes.Boolean);
      FreigabeIntern.CanChangeLimits = false;
      FreigabeIntern.IsImportantForLogic = true;
      // A new port is enabled until a connection or the user says otherwise.
      FreigabeIntern.GetModusValue().Value = (DoubleN)FreigabeIntern.Max;
      ConnectorList.Add(FreigabeIntern);
      if (fb != null)
      {
        fb.AddPort(this);
      }
    }

    #region Identity

    public FunctionBlockMfc FunctionBlock
    {
      get { return _functionBlock; }
      set { _functionBlock = value; }
    }

    public PortTypes PortType
    {
      get { return _portType; }
    }

    public TraceLockObject LockObject { get; private set; }

    public virtual bool Trace
    {
      get { return _trace; }
      set { _trace = value; }
    }

    /// <summary>
    /// Port with its own in/out register configuration on a module.
    /// </summary>
    public bool IsIO
    {
      get { return this is Extensions.IModbusPortConfig; }
    }

    /// <summary>
    /// One of the port's own connectors is shown by the app visualization.
    /// </summary>
    public bool IsUsedOnVisualization
    {
      get
      {
        for (int i = 0; i < ConnectorList.Count; i++)
        {
          PortConnector pc = ConnectorList.Get(i).Connector;
          if (pc.Port == this && pc.IsUsedOnVisualization)
            return true;
        }
        return false;
      }
    }

    public virtual string GetModulInfo()
    {
      return "Port " + FBAddress + " " + Name;
    }

    #endregion

    #region Connectors

    public PortConnector FindConnector(byte connectorId)
    {
      return ConnectorList.FindConnectorByConID(connectorId);
    }

    /// <summary>
    /// Removes the connector from the port and releases it; the reference is set to null.
    /// </summary>
    public void DisposeConnector(ref PortConnector connector)
    {
      if (connector == null)
        return;
      ConnectorList.Remove(connector);
      connector.Dispose();
      connector = null;
    }

    public void DisposeConnectors(PortConnector[] connectors)
    {
      if (connectors == null)
        return;
      for (int i = 0; i < connectors.Length; i++)
      {
        DisposeConnector(ref connectors[i]);
      }
    }

    /// <summary>
    /// Drops a connector that an older designer format does not know, together with its
    /// connections.
    /// </summary>
    public void RemoveNewFeatureConnector(ref PortConnector connector)
    {
      if (connector == null)
        return;
      connector.RemoveConnections();
      DisposeConnector(ref connector);
    }

    /// <summary>
    /// Number of multi connectors (inputs or outputs created by CreateMultiPortConnector).
    /// </summary>
    public virtual ushort ConnectorCount
    {
      get { return _connectorCount; }
      set
      {
        _connectorCount = value;
        SignalConnectorCountChanged();
      }
    }

    public void SignalConnectorCountChanged()
    {
      if (ConnectorCountChanged != null)
        ConnectorCountChanged(this);
    }

    /// <summary>
    /// Brings the array to ConnectorCount entries: missing connectors are created and added to
    /// the port, surplus ones are removed.
    /// </summary>
    public void ManageMultiPortConnector(ref PortConnector[] connectors, CreateMultiPortConnector create)
    {
      ManageMultiPortConnector(ref connectors, create, true, true);
    }

    /// <summary>
    /// addToList: new connectors go into ConnectorList; removeConnections: the connections of
    /// surplus connectors are removed with them.
    /// </summary>
    public void ManageMultiPortConnector(ref PortConnector[] connectors, CreateMultiPortConnector create,
      bool addToList, bool removeConnections)
    {
      if (connectors == null)
        connectors = new PortConnector[0];
      int count = ConnectorCount;
      if (connectors.Length == count)
        return;
      PortConnector[] newConnectors = new PortConnector[count];
      for (int i = 0; i < connectors.Length; i++)
      {
        if (i < count)
          newConnectors[i] = connectors[i];
        else if (removeConnections)
          RemoveNewFeatureConnector(ref connectors[i]);
        else
          DisposeConnector(ref connectors[i]);
      }
      for (int i = connectors.Length; i < count; i++)
      {
        newConnectors[i] = create(i);
        if (addToList)
          ConnectorList.Add(newConnectors[i]);
      }
      connectors = newConnectors;
    }

    public void ManageMultiPortConnector(ref PortConnector[] connectors1, ref PortConnector[] connectors2,
      CreateMultiPortConnector create1, CreateMultiPortConnector create2)
    {
      ManageMultiPortConnector(ref connectors1, create1);
      ManageMultiPortConnector(ref connectors2, create2);
    }

    public void TriggerConnectorChanged()
    {
      for (int i = 0; i < ConnectorList.Count; i++)
      {
        PortConnector pc = ConnectorList.Get(i).Connector;
        if (pc.Port == this)
          pc.TriggerConnectorChanged();
      }
    }

    #endregion

    #region Configuration

    public byte ConfigType
    {
      get { return _configType; }
      set
      {
        if (_configType != value)
        {
          _configType = value;
          SignalConfigChanged();
        }
      }
    }

    protected virtual void SignalConfigChanged()
    {
      if (ConfigChanged != null)
        ConfigChanged(this);
    }

    /// <summary>
    /// Takes the port configuration sent as bytes (ConfigProperties.PortConfig); ports with such a
    /// configuration override it.
    /// </summary>
    public virtual void LoadConfig(byte[] pConfig)
    {
    }

    public virtual byte GetCurrentPortMode()
    {
      return _currentPortMode;
    }

    public virtual void SetCurrentPortMode(byte bMode)
    {
      if (_currentPortMode != bMode)
      {
        _currentPortMode = bMode;
        if (CurrentPortModeChanged != null)
          CurrentPortModeChanged(this);
      }
    }

    public virtual bool IsTimedGetValue()
    {
      return this is ITimedGetValue;
    }

    /// <summary>
    /// Called once per polling cycle: reads the value when the interval count has run down.
    /// </summary>
    public virtual bool TimedGetValue()
    {
      if (GetValueInterval == 0 || !FreigabeEIC)
        return false;
      if (_getTimedValueCount < 2)
      {
        _getTimedValueCount = GetValueInterval;
        return GetPortValue();
      }
      _getTimedValueCount--;
      return true;
    }

    public virtual bool GetPortValue()
    {
      return false;
    }

    public virtual bool GetPortValue(PortConnector connector)
    {
      return GetPortValue();
    }

    public virtual void SetSerializeCompatiblity(SerializeVersion version)
    {
    }

    #endregion

    #region Freigabe

    /// <summary>
    /// Enable set by the user or a config pack.
    /// </summary>
    public bool FreigabeExt
    {
      get { return _freigabeExt; }
      set
      {
        if (_freigabeExt != value)
        {
          _freigabeExt = value;
          if (FreigabeExtChanged != null)
            FreigabeExtChanged(this);
          VerifyFreigabeChanged();
        }
      }
    }

    /// <summary>
    /// The port and its function block are enabled: it may receive values and talk to its module.
    /// </summary>
    public bool FreigabeEIC
    {
      get
      {
        if (!_freigabeExt)
          return false;
        if (_functionBlock == null)
          return true;
        return _functionBlock.FreigabeExt && (!_functionBlock.FreigabeIntDisableEA || _functionBlock.FreigabeInt);
      }
    }

    /// <summary>
    /// Enable for writing to the module and configuring it; cleared by an error setting,
    /// restored by ResetFreigabeErr.
    /// </summary>
    public bool FreigabeErr
    {
      get { return _freigabeErr && FreigabeEIC; }
      set
      {
        if (_freigabeErr != value)
        {
          _freigabeErr = value;
          VerifyFreigabeChanged();
        }
      }
    }

    /// <summary>
    /// Internal enable: the enable connector (ConID 2) is above its minimum. A port without the
    /// enable connector is always enabled internally.
    /// </summary>
    public bool FreigabeInt
    {
      get
      {
        if (FreigabeIntern == null || ConnectorList.FindConnectorByConID(FreigabeConID) == null)
          return true;
        DoubleN value = FreigabeIntern.Value;
        return value.HasValue && value.Value != FreigabeIntern.Min;
      }
    }

    /// <summary>
    /// External and internal enable.
    /// </summary>
    public bool FreigabeEuI
    {
      get { return FreigabeEIC && FreigabeInt; }
    }

    /// <summary>
    /// The enable connector has no value, so the port could never run; ResetFBPortsFreigabe sets
    /// it to its maximum.
    /// </summary>
    public bool HasInvalidFreigabeState
    {
      get
      {
        return FreigabeIntern != null && ConnectorList.FindConnectorByConID(FreigabeConID) != null
          && !FreigabeIntern.Value.HasValue;
      }
    }

    public void ResetFreigabeExt()
    {
      FreigabeExt = true;
    }

    public void ResetFreigabeErr()
    {
      FreigabeErr = true;
    }

    /// <summary>
    /// Compares FreigabeEuI with its last known state and runs OnFreigabeChanged on a change.
    /// </summary>
    public void VerifyFreigabeChanged()
    {
      bool freigabe = FreigabeEuI;
      if (freigabe != _lastFreigabeEuI)
      {
        _lastFreigabeEuI = freigabe;
        OnFreigabeChanged();
        if (FreigabeChanged != null)
          FreigabeChanged(this);
      }
    }

    /// <summary>
    /// Enabled: the result is computed again. Disabled: an output Current shows Disabled.
    /// </summary>
    public virtual void OnFreigabeChanged()
    {
      if (FreigabeEuI)
      {
        ComputeResult();
      }
      else if (Current != null && Current.IsOutput && !Current.IsInput)
      {
        Current.Value = (DoubleN)NullReasons.Disabled;
      }
    }

    #endregion

    #region Logic

    /// <summary>
    /// Called by the logic processor for each changed connector. The enable connector is checked,
    /// and the value is handed on to every connection that starts at the connector.
    /// </summary>
    public virtual void ConnectorValueChanged(PortConnector connector)
    {
      if (connector == FreigabeIntern)
      {
        VerifyFreigabeChanged();
      }
      connector.ProcessSourceConnections();
    }

    public virtual void ComputeResult()
    {
    }

    public virtual void SinkConnectionListChanged(PortConnector connector)
    {
    }

    public virtual void SourceConnectionListChanged(PortConnector connector)
    {
    }

    /// <summary>
    /// Shows the visualization whether the connector may be changed there.
    /// </summary>
    public virtual void OnIsExternChangeableChanged(PortConnector connector)
    {
      if (_functionBlock == null || _functionBlock.Schema == null || _functionBlock.Schema.IsLoading)
        return;
      _functionBlock.Packs.SendVisual(new DataItem(ConfigProperties.IsExternChangeable,
        _functionBlock.Serializer.SerializeBool(connector.IsExternChangeable), _functionBlock.Guid, FBAddress, connector.ConID),
        DateTime.Now.Ticks);
    }

    #endregion

    #region Lifecycle

    public virtual void SchemaStarted()
    {
      VerifyFreigabeChanged();
    }

    public virtual void SchemaStopping()
    {
    }

    /// <summary>
    /// Clears every value that the logic computes or receives; parameters keep theirs.
    /// </summary>
    public virtual void ResetValues(bool complete)
    {
      if (Trace)
      {
        MsgMfc.SendMessage(this, SystemMessageId.ResetOutput);
      }
      if (!FreigabeExt)
        return;
      for (int i = 0; i < ConnectorList.Count; i++)
      {
        PortConnector pc = ConnectorList.Get(i).Connector;
        if (pc.Port == this && pc != FreigabeIntern && pc.IsDynamicValue)
        {
          pc.Value = (DoubleN)NullReasons.NoValue;
        }
      }
    }

    public virtual void ResetPort()
    {
    }

    public void InitializePort()
    {
      OnInitializePort();
    }

    public virtual void OnInitializePort()
    {
      _getTimedValueCount = 0;
      VerifyFreigabeChanged();
    }

    public virtual void Dispose()
    {
      IsDisposed = true;
      ConfigChanged = null;
      ConnectorCountChanged = null;
      CurrentPortModeChanged = null;
      FreigabeExtChanged = null;
      FreigabeChanged = null;
      if (ConnectorList != null)
      {
        while (ConnectorList.Count > 0)
        {
          PortConnector pc = ConnectorList.Get(ConnectorList.Count - 1).Connector;
          ConnectorList.Remove(pc);
          if (pc.Port == this)
            pc.Dispose();
        }
        ConnectorList.Dispose();
      }
      Current = null;
      FreigabeIntern = null;
    }

    #endregion

    #region ISerializeMfc

    /// <summary>
    /// Version byte, addresses, name, settings, ConnectorCount, then each own connector as ConID,
    /// entry and connector data. ConnectorCount comes before the connectors so DeSerialize can
    /// create the multi connectors first.
    /// </summary>
    public void Serialize(SerializeMfc serializer, Stream stream)
    {
      stream.WriteByte(_serialVersion);
      stream.Write(serializer.SerializeUshort(FBAddress));
      stream.Write(serializer.SerializeUshort(MAddress));
      stream.Write(serializer.SerializeString(Name));
      stream.WriteByte(serializer.SerializeBoolToByte(FreigabeExt));
      stream.WriteByte(serializer.SerializeBoolToByte(_freigabeErr));
      stream.WriteByte(_configType);
      stream.WriteByte(GetCurrentPortMode());
      stream.Write(serializer.SerializeUint(GetValueInterval));
      stream.WriteByte(serializer.SerializeBoolToByte(Trace));
      stream.WriteByte(serializer.SerializeBoolToByte(VisibleBacnet));
      stream.Write(serializer.SerializeUshort(ConnectorCount));
      uint count = 0;
      for (int i = 0; i < ConnectorList.Count; i++)
      {
        if (ConnectorList.Get(i).Connector.Port == this)
          count++;
      }
      serializer.SerializeCount(stream, count);
      for (int i = 0; i < ConnectorList.Count; i++)
      {
        PortConnectorEntry entry = ConnectorList.Get(i);
        if (entry.Connector.Port != this)
          continue;
        stream.WriteByte(entry.Connector.ConID);
        entry.Serialize(serializer, stream);
        entry.Connector.Serialize(serializer, stream);
      }
    }

    public void DeSerialize(SerializeMfc serializer, Stream stream)
    {
      byte version = (byte)stream.ReadByte();
      if (version != _serialVersion)
      {
        throw new NotSupportedException("PortBaseMfc.DeSerialize: Unsupported SerialVersion = " + version.ToString());
      }
      FBAddress = serializer.DeSerializeUshort(stream);
      MAddress = serializer.DeSerializeUshort(stream);
      Name = serializer.DeSerializeString(stream);
      if (Name == null)
        Name = string.Empty;
      _freigabeExt = serializer.DeSerializeBool(stream);
      _freigabeErr = serializer.DeSerializeBool(stream);
      ConfigType = (byte)stream.ReadByte();
      SetCurrentPortMode((byte)stream.ReadByte());
      GetValueInterval = serializer.DeSerializeUint(stream);
      Trace = serializer.DeSerializeBool(stream);
      VisibleBacnet = serializer.DeSerializeBool(stream);
      ConnectorCount = serializer.DeSerializeUshort(stream);
      uint count = serializer.DeSerializeCount(stream);
      for (uint i = 0; i < count; i++)
      {
        byte conId = (byte)stream.ReadByte();
        PortConnectorEntry entry = ConnectorList.FindConnectorEntryByConID(conId);
        if (entry == null)
        {
          throw new NotSupportedException("PortBaseMfc.DeSerialize: " + PortType + " has no connector " + conId.ToString());
        }
        entry.DeSerialize(serializer, stream);
        entry.Connector.DeSerialize(serializer, stream);
      }
      _lastFreigabeEuI = FreigabeEuI;
    }

    #endregion
  }
}
