/*
 * Shares the behaviour of ports that sit on a module. SetModul registers a port with its module
 * and with the schema. Value and configuration traffic goes through Modul.ComPort in GetPortValue,
 * SetPortValue, GetPortConfig and SetPortConfig. Each call that reaches ComPort hands its
 * ResultInfo to CheckResult, which counts failures in ErrorsSinceLastOK; past the schema's
 * ErrorLimit the port reports IsNotAvailable, and reads and writes refuse to run until ReActivate
 * or ReActivateByInterval lowers the counter back to the limit. _isReading makes writes return
 * false while it is set, and LockObject guards configuration access and enable changes. The port
 * also derives AssignablePortType from PortType and ConfigType, and stores its module link in a
 * versioned stream layout whose first byte selects the format.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Modules;
using DoubleN = Lorralor.Assemble.Model.Common.DoubleN;

namespace Lorralor.Assemble.Model.Ports
{
  public abstract class BasicPortBaseMfc : PortBaseMfc,ISerializeMfc
  {
    /// <summary>
    /// Written and read only in stream layouts 3 and 4.
    /// </summary>
    public bool ClearAtError;
    /// <summary>
    /// Number of ExecuteHeartBeat calls per DoHeartBeat call; 0 turns the heartbeat off.
    /// </summary>
    public ushort HeartBeat;
    /// <summary>
    /// Starts at 65535, the value GetFixedModulAddress also writes when MAddress matches none of
    /// its ranges.
    /// </summary>
    private ulong m_tempModulAddress = 65535;
    /// <summary>
    /// True while a read or config read is under way; SetPortValue and SetPortConfig return false
    /// while it is set.
    /// </summary>
    public bool _isReading;
    private ushort m_tempMAddress = 65535;
    public object InpIndex;
    public object OutIndex;
    private object _BasicPort;
    /// <summary>
    /// Total counted failures, capped at ushort.MaxValue; unlike ErrorsSinceLastOK, success does
    /// not clear it. Only OnInitializePort resets it.
    /// </summary>
    public ushort ErrorCount;
    /// <summary>
    /// DateTime ticks of the first and the latest counted failure; ErrorTicksLast is the reference
    /// time for ReActivateByInterval.
    /// </summary>
    public long ErrorTicksFirst;
    public long ErrorTicksLast;
    private ushort _ErrorsSinceLastOK;
    /// <summary>
    /// Cleared by CheckOutputPort for the length of its one forced write, then restored.
    /// </summary>
    public bool ReadBeforeWrite;
    public bool IgnoreSameValue;
    /// <summary>
    /// Ticks of the last SetPortValue whose result allowed continuing.
    /// </summary>
    public long SetValueOkTicks;
    /// <summary>
    /// Stream layout number written as the first byte. It starts at 4 and is lowered by
    /// SetSerializeCompatiblity.
    /// </summary>
    private byte Serializer = 4;
    private AssignablePortTypes _assignablePortType;


    /// <summary>
    /// Builds a port that belongs to a function block but has no module. It stores the assignable
    /// type computed from the PortType and ConfigType the base constructor left, and sets MAddress
    /// to 65535.
    /// </summary>
    public BasicPortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
      : base(fb, iFBAddress, portType)
    {
      getPortTypeEnumValue(getPortTypeEnumValue()); //_assignablePortType
      MAddress = 65535;
    }

    /// <summary>
    /// Builds a port owned by a module. FBAddress becomes 65535, and the function block is taken
    /// from the module's schema. That assignment must come before SetModul, because SetModul
    /// registers the port through FunctionBlock.Schema. For module types 71 and 72,
    /// GetFixedModulAddress then fills TempModulAddress and TempMAddress.
    /// </summary>
    public BasicPortBaseMfc(AnyModulMfc modul, ushort iMAddress, PortTypes portType)
      : base(null, 0, portType)
    {
      getPortTypeEnumValue(getPortTypeEnumValue());
      FBAddress = 65535;
      FunctionBlock = modul.Schema.FunctionBlock;
      SetModul(modul, iMAddress);

      if (modul.ModulType == 71 || modul.ModulType == 72) //  OblerioDigitalPackModulMfc || OblerioDigitalPackPlcModulMfc
      {
        GetFixedModulAddress(); // Busblock intern Modul und MAdress
      }
    }

    /// <summary>
    /// Extension for Oblerio Modul 738-712
    /// </summary>
    public ulong TempModulAddress
    {
      get { return m_tempModulAddress; }
      set { m_tempModulAddress = value; }
    }

    /// <summary>
    /// Extension for Oblerio Modul 738-712
    /// </summary>
    public ushort TempMAddress
    {
      get { return m_tempMAddress; }
      set { m_tempMAddress = value; }
    }

    /// <summary>
    /// Platzhalter für PLC native types
    /// </summary>
    public object BasicPort
    {
      get { return _BasicPort; }
      set { _BasicPort = value; }
    }

    /// <summary>
    /// Example: an input port at FBAddress 3 with PortType value 7 gives "I0307". A port flagged as
    /// both input and output gets "IO" in front.
    /// </summary>
    public string PortName
    {
      get
      {
        return (Current.IsInput ? "I" : string.Empty) + (Current.IsOutput ? "O" : string.Empty) + FBAddress.ToString("00") + ((ushort)PortType).ToString("00");
      }
    }

    public ushort ErrorsSinceLastOK
    {
      get { return _ErrorsSinceLastOK; }
      // Each assignment sends a visual update through FunctionBlock.Packs. This includes the ++ in
      // CheckResult and the reset to 0 after each success, so FunctionBlock must be set before the
      // first assignment.
      set
      {
        _ErrorsSinceLastOK = value;
        FunctionBlock.Packs.SendVisual(new DataItem(ConfigProperties.ErrorsSinceLastOK, FunctionBlock.Serializer.SerializeUshort(_ErrorsSinceLastOK), FunctionBlock.Guid, FBAddress), DateTime.Now.Ticks);
      }
    }

    /// <summary>
    /// Port kann nicht auf Zustand gesetzt werden, da zuviele Fehler aufgetreten sind.
    /// Zurücksetzen des Fehlerzähler via ReActivateByInterval
    /// </summary>
    public bool IsNotAvailable
    {
      // The comparison is strict. With ErrorLimit 3, three failures in a row leave the port
      // available, and the fourth makes it unavailable.
      get { return ErrorsSinceLastOK > FunctionBlock.Schema.ErrorLimit; }
    }

    public bool IsAvailable
    {
      get { return !IsNotAvailable; }
    }

    public AssignablePortTypes AssignablePortType
    {
      get { return _assignablePortType; }
    }


    /// <summary>
    /// The only writer of _assignablePortType. It is called from both constructors,
    /// SignalConfigChanged and layout-4 deserialization.
    /// </summary>
    private void getPortTypeEnumValue(AssignablePortTypes c)
    {
      _assignablePortType = c;
    }


 private AnyModulMfc _Modul;
    /// <summary>
    /// Zugewiesenes Modul (Owner)
    /// </summary>

    public AnyModulMfc Modul
    {
      get { return _Modul; }
    }

    /// <summary>
    /// Adresse Modul mit MAddress
    /// Analogmodul mit  10
    /// mod. 9 -> 900 + 10 = 910
    /// </summary>
    public ulong ModulAssignment
    {
      // Without a module this is just MAddress. Otherwise it is module address times 100 plus
      // MAddress, so module 9, port 10 gives 910.
      get
      {
        if (Modul == null)
        {
          return MAddress;
        }
        // For these two module types the order is reversed: sender id times 100 plus module
        // address. The cast throws InvalidCastException unless this port is an EnoceanPortMfc.
        if (Modul.ModulType == 105 || Modul.ModulType == 3475)
          return ((Extensions.EnoceanPortMfc)this).SenderID.ToUint() * 100UL + Modul.Address;

        return Modul.Address * 100UL + MAddress;
      }
    }



    /// <summary>
    /// Detaches the port from any previous module and from the schema before attaching it, so it is
    /// never listed under two modules. MAddress is updated even when modul is null, so passing null
    /// just detaches the port at its new address.
    /// </summary>
    public virtual void SetModul(AnyModulMfc modul, ushort newMAddress)
    {
      if (_Modul != null)
      {
        // alte Zuweisung aufheben
        FunctionBlock.Schema.RemovePort(this);
        _Modul.RemovePort(this);
        _Modul = null;
      }
      MAddress = newMAddress;
      if (modul != null)
      {
        _Modul = modul;
        _Modul.AddPort(this);
        FunctionBlock.Schema.AddPort(this);
      }
      // Sonderbehandlung Extension Portbase
      if (this is KombiPortBaseMfc)
      {
        // Keeps the combined port's CurrentKombiMAddress in step with the new MAddress.
        var kombiPortBaseMfc = (KombiPortBaseMfc)this;
        if (kombiPortBaseMfc.KombiPort != null)
        {
          kombiPortBaseMfc.KombiPort.CurrentKombiMAddress = MAddress;
        }
      }
    }

    /// <summary>
    /// ConfigType may have changed, so the assignable type is recomputed before the base class
    /// signals the change.
    /// </summary>
    protected override void SignalConfigChanged()
    {
      getPortTypeEnumValue(getPortTypeEnumValue());
      base.SignalConfigChanged();
    }

    /// <summary>
    /// Removes the port from its module's list before base disposal.
    /// </summary>
    public override void Dispose()
    {
      if (_Modul != null)
      {
        _Modul.RemovePort(this);
        _Modul = null;
      }
      base.Dispose();
    }

    /// <summary>
    /// Needs a module; with module 9 and MAddress 10 it gives "Modul 9.Port 10".
    /// </summary>
    public override String GetModulInfo()
    {
      return "Modul " + Modul.Address + ".Port " + MAddress;
    }

    /// <summary>
    /// Maps MAddress through fixed ranges onto an internal module number and a port offset within
    /// it. Example: type 71 with FirmwareID &gt; 0 and MAddress 10 gives TempModulAddress 8 and
    /// TempMAddress 2. For MAddress 8 or less, only TempModulAddress is set, and TempMAddress keeps
    /// its earlier value.
    /// </summary>
    public void GetFixedModulAddress()
    {
      // Oblerio Digitalmodul 738-710
      // Achtung das Usermodul wurde verworfen, da die Harwareadapterklasse zu komplex gewesen wäre.
      if (Modul.ModulType == 71)
      {
        if (Modul.FirmwareID > 0)
        {
          if (MAddress <= 8)
          { TempModulAddress = 7; }
          else if (MAddress > 8 && MAddress <= 12)
          {
            TempModulAddress = 8;
            TempMAddress = (ushort)(MAddress - 8);
          }
          else if (MAddress > 12 && MAddress < 15)
          {
            TempModulAddress = 9;
            TempMAddress = (ushort)(MAddress - 12);
          }
          else if (MAddress > 14 && MAddress <= 22)
          {
            TempModulAddress = 6;
            TempMAddress = (ushort)(MAddress - 14);
          }
          else if (MAddress > 22 && MAddress <= 30)
          {
            TempModulAddress = 5;
            TempMAddress = (ushort)(MAddress - 22);
          }
          else if (MAddress > 30 && MAddress <= 38)
          {
            TempModulAddress = 3;
            TempMAddress = (ushort)(MAddress - 30);
          }
          else if (MAddress > 38 && MAddress <= 45)
          {
            TempModulAddress = 4;
            TempMAddress = (ushort)(MAddress - 38);
          }
          else
          {
            // Out of range: only TempModulAddress is reset; TempMAddress keeps its earlier value.
            TempModulAddress = 65535;
          }
        }
        else
        {
          // Without firmware the layout differs: 1–8 go to 6, 9–16 to 7, 17–24 to 8 at offsets 1–8
          // (the next two branches share the same offset of 16), and 25–31 to 9.
          if (MAddress <= 8)
          { TempModulAddress = 6; }
          else if (MAddress > 8 && MAddress <= 16)
          {
            TempModulAddress = 7;
            TempMAddress = (ushort)(MAddress - 8);
          }
          else if (MAddress > 16 && MAddress < 21)
          {
            TempModulAddress = 8;
            TempMAddress = (ushort)(MAddress - 16);
          }
          else if (MAddress > 20 && MAddress < 25)
          {
            // Example: MAddress 22 gives TempModulAddress 8 and TempMAddress 6.
            TempModulAddress = 8;
            TempMAddress = (ushort)(MAddress - 16);
          }
          else if (MAddress > 24 && MAddress < 32)
          {
            TempModulAddress = 9;
            TempMAddress = (ushort)(MAddress - 24);
          }
          else
          {
            TempModulAddress = 65535;
          }
        }
      }
      // Oblerio Plc Digitalmodul 750-1420
      else if (Modul.ModulType == 72)
      {
        // For type 72, an MAddress above 14 matches no branch and leaves both temp values as they
        // were.
        if (MAddress <= 8)
        { TempModulAddress = 7; }
        else if (MAddress > 8 && MAddress <= 12)
        {
          TempModulAddress = 8;
          TempMAddress = (ushort)(MAddress - 8);
        }
        else if (MAddress > 12 && MAddress < 15)
        {
          TempModulAddress = 9;
          TempMAddress = (ushort)(MAddress - 12);
        }
      }
      else
      {
        TempModulAddress = 65535;
        TempMAddress = 65535;
      }
    }

    /// <summary>
    /// FBAddress +Guid
    /// </summary>
    /// <returns></returns>
    public string GetClientId()
    {
      // Example: FBAddress 3 gives "Port3_" followed by the function block's Guid; without a
      // function block it gives "Port3_".
      if (FunctionBlock != null)
      {
        return "Port" + FBAddress + "_" + FunctionBlock.Guid;
      }
      if (this == null)
      {
        return "Port" + "???";
      }

      return "Port" + FBAddress + "_";
    }

    public override void OnInitializePort()
    {
      // Both counters are reset before base initialisation, so a reinitialised port starts out
      // available. ReActivate calls base.OnInitializePort directly to skip this reset.
      ErrorCount = 0;
      ErrorsSinceLastOK = 0;
      base.OnInitializePort();
      // Configuration is written only when a module is present and this port class may change the
      // module's config; the outcome is logged unless the schema suppresses logging.
      if (Modul != null)
      {
        if (CanChangeConfig)
        {
          if (SetPortConfig())
          {
            if (!FunctionBlock.Schema.IgnoreLogging)
            {
              if ((Trace || !FunctionBlock.Schema.IsRunning))
                MsgMfc.SendMessage(this, SystemMessageId.InitializePort, new string[] { GetModulInfo() + " ConfigType " + ConfigType });
            }
          }
          else if (!FunctionBlock.Schema.IgnoreLogging)
          {
            // setPortConfig returns false because FreigabeEconfii = false
            // or reading in progress.
            if (!FreigabeEIC)
            {
              // Distinguishes a port that is simply not enabled from a configuration write that
              // failed while enabled; only the latter is sent as an error.
              MsgMfc.SendMessage(this, SystemMessageId.UnInitializePort, new string[] { GetModulInfo() + " ConfigType " + ConfigType });
            }
            else
            {
              MsgMfc.SendMessage(this, SystemMessageId.InitializePortError, new string[] { GetModulInfo() + " ConfigType " + ConfigType }, true);
            }
          }
        }
        // wenn Ausgang dann Ausgang einmal 'nachholen' wird nach der Konfiguration mit alten intern vorhandenen Wert versehen, dieser wird dadurch an die Hardware geschreiben
        if (Current.IsInput)
        {
          // Erstmaliges nachholen des Ausgangswertes nach der INIT_Phase.
          // Im Anschluss direkt in die Hardware schreiben.
          // ReadBeforeWrite merken
          CheckOutputPort();
        }
      }
      else
      {
        // Without a module nothing is configured, and an error message is sent.
        MsgMfc.SendMessage(this, SystemMessageId.InitializePortError, new string[] { "InitialisePort, kein Modul gefunden" }, true);
      }
    }

    public override void SourceConnectionListChanged(PortConnector connector)
    {
      base.SourceConnectionListChanged(connector);
    }

    /// <summary>
    /// prüft das Ergebnis der SPS-Kommunikation und löst ggF eine SystemMessage aus.
    /// </summary>
    /// <param name="ri"></param>
    protected void CheckResult(ResultInfo ri)
    {
      // Only failures that arrive while the schema is running are counted. A success, or a failure
      // while the schema is stopped, resets ErrorsSinceLastOK to 0. The MaxValue guards stop ++
      // from wrapping to 0, which would make the port available again.
      if (ri.MustStop && FunctionBlock.Schema.IsRunning)
      {
        if (ErrorsSinceLastOK < ushort.MaxValue)
        {
          ErrorsSinceLastOK++;
          if (ErrorsSinceLastOK > FunctionBlock.Schema.ErrorLimit)
            LogMfc.Debug("Fehler >Limit, Port " + Name + " Adr: " + ModulAssignment + " nicht mehr aktiv");
        }
        if (ErrorCount < ushort.MaxValue)
        {
          ErrorCount++;
          ErrorTicksLast = DateTime.Now.Ticks;
          // ErrorTicksFirst is taken only at the first counted failure since the last
          // OnInitializePort.
          if (ErrorCount == 1)
          { ErrorTicksFirst = ErrorTicksLast; }
        }
      }
      else
      {
        ErrorsSinceLastOK = 0;
      }
      // Every result is passed on to MsgMfc, whether or not it was counted.
      MsgMfc.SendResult(this, ri, Trace, false);
    }

    /// <summary>
    /// Call this periodically. When the port is over its limit and more than ReactivateInterval
    /// seconds have passed since ErrorTicksLast, the counter is set back to exactly ErrorLimit.
    /// Example: ErrorLimit 3, interval 60: 60 s after the last failure the counter becomes 3, so
    /// the port is available, and one more failure makes it 4 and unavailable again. An interval of
    /// uint.MaxValue never reactivates.
    /// </summary>
    public void ReActivateByInterval()
    {
      if (ErrorsSinceLastOK > FunctionBlock.Schema.ErrorLimit)
      {
        if (FunctionBlock.Schema.ReactivateInterval == uint.MaxValue)
        {
          // nie reaktivieren
          return;
        }
        else
        {
          if (DateTime.Now.Ticks - ErrorTicksLast > (FunctionBlock.Schema.ReactivateInterval * TimeSpan.TicksPerSecond))
          {
            // Fehlerzähler auf Limit-Wert setzen um wieder anzulaufen
            // wir haben die Werte gecachet, sind aber noch im Error.
            ErrorsSinceLastOK = FunctionBlock.Schema.ErrorLimit;
            // Port Init ohne Reset der Fehlerzähler
            base.OnInitializePort();
            // The base initialisation runs without the counter reset in this class's override, and
            // connected input values are then refreshed.
            ConnectorList.RefreshInputValues();
          }
        }
      }
    }

    /// <summary>
    /// Same as ReActivateByInterval, but without the waiting time, and it logs the reactivation.
    /// </summary>
    public virtual void ReActivate()
    {
      if (ErrorsSinceLastOK > FunctionBlock.Schema.ErrorLimit)
      {
        // Fehlerzähler auf Limit-Wert setzen um wieder anzulaufen
        // wir haben die Werte gecachet, sind aber noch im Error.
        ErrorsSinceLastOK = FunctionBlock.Schema.ErrorLimit;
        // Port Init ohne Reset der Fehlerzähler
        base.OnInitializePort();
        ConnectorList.RefreshInputValues();
        LogMfc.Debug("Fehler >Limit, Port " + Name + " Adr: " + ModulAssignment + " reaktiviert");
      }
    }

    /// <summary>
    /// Counts calls down and calls DoHeartBeat whenever the count is below 2, then reloads it from
    /// HeartBeat. With HeartBeat 3, the calls go beat, 3→2, 2→1, beat, so DoHeartBeat runs every
    /// third call. Ports without a module, unavailable or not enabled ports, and HeartBeat 0 do
    /// nothing.
    /// </summary>
    public void ExecuteHeartBeat()
    {
      if (Modul == null)
      { return; }
      if (IsNotAvailable)
      { return; }
      if (!FreigabeEIC)
      { return; }

      if (HeartBeat < 1)
      { return; }

      if (_getHeartBeatCount < 2)
      {
        _getHeartBeatCount = HeartBeat;
        DoHeartBeat();
      }
      else
      {
        _getHeartBeatCount--;
      }
    }

    /// <summary>
    /// override must be necessary
    /// </summary>
    public virtual void DoHeartBeat()
    {

    }

    /// <summary>
    /// Zeitsteuerungs- oder Env-Änderung
    /// </summary>
    public override void OnFreigabeChanged()
    {
      // die zugeordnete Variableninformationen müssen auf Änderung übermittelt werden.
      MonitorExt.Enter2(LockObject, this);
      try
      {
        if (FreigabeEuI)
        {
          // read external variable
          if (AssignFreigabe2Current && !Current.IsInput)
          {
            GetPortValue();
          }
        }
        else
        {
          // jetzt dürfen keine Eingangswerte an die AWL weitergeleitet werden
          if (AssignFreigabe2Current && Current.IsInput)
          {
            // The write happens only when the value actually changes.
            if (Current.Value != ((DoubleN)Current.Min))
            {
              Current.Value = ((DoubleN)Current.Min);
              SetPortValue();
            }
            return;
          }
        }
        base.OnFreigabeChanged();
      }
      finally
      {
        System.Threading.Monitor.Exit(LockObject);
      }
    }

    /// <summary>
    /// zeitverriegelt mit Retrigger, feedback CanContinue
    /// </summary>
    /// <returns></returns>
    public override bool TimedGetValue()
    {
      // Ports without a module, or over the error limit, report false, so their signal is not
      // shown.
      if (Modul == null)
      {
        return false;
      }
      if (IsNotAvailable)
      {
        // dieses Signal nicht anzeigen !
        return false;
      }

      // Modul Verriegelung
      return base.TimedGetValue();
    }

    public override bool GetPortValue()
    {
      // Needs the port enabled, available and the function block's external enable set. _isReading
      // is set around the ComPort call so that a concurrent SetPortValue skips its write.
      if (!FreigabeEIC || IsNotAvailable || !FunctionBlock.FreigabeExt)
      { return false; }
      _isReading = true;
      if (Modul == null || Modul.ComPort == null)
      { return false; }
      ResultInfo ri = Modul.ComPort.GetPortValue(this);
      CheckResult(ri);
      _isReading = false;
      return ri.CanContinue;
    }


    /// <summary>
    ///   <para>
    ///   Kapselt die Kommunikation zur AWL. 
    ///   Der Modul/Port wird asynchron gelesen.
    ///   </para></summary>
    /// <param name="connector"></param>
    /// <returns>retval</returns>
    public override bool GetPortValue(PortConnector connector)
    {
      // Same as the parameterless read, but hands the connector on to ComPort.
      if (!FreigabeEIC || IsNotAvailable || !FunctionBlock.FreigabeExt)
      { return false; }
      _isReading = true;
      if (Modul == null || Modul.ComPort == null)
      { return false; }
      ResultInfo ri = Modul.ComPort.GetPortValue(this, connector);
      CheckResult(ri);
      _isReading = false;
      return ri.CanContinue;
    }



    /// <summary>
    ///   <para></para>
    ///   Kapselt die Kommunikation zur AWL. 
    ///   Der Modul/Port wird asynchron geschrieben.
    /// </summary>
    /// <returns>False wenn der Port der nicht bedient werden soll.</returns>
    public virtual bool SetPortValue()
    {
      // Writes are gated by FreigabeErr, while reads use FreigabeEIC. No write is attempted while
      // _isReading is set, and SetValueOkTicks changes only when the result allows continuing.
      if (!FreigabeErr || IsNotAvailable || !FunctionBlock.FreigabeExt)
      { return false; }
      if (!_isReading)
      {
        if (Modul == null || Modul.ComPort == null)
        { return false; }
        ResultInfo ri = Modul.ComPort.SetPortValue(this);
        if (ri.CanContinue)
        {
          SetValueOkTicks = DateTime.Now.Ticks;
        }
        CheckResult(ri);
        return ri.CanContinue;
      }
      return false;
    }

    public virtual bool GetPortConfig()
    {
      // Runs under LockObject. Ports whose class may not change the module's config return false
      // before anything is read.
      MonitorExt.Enter2(LockObject, this);
      try
      {
        if (!FreigabeEIC)
        { return false; }
        // wenn Portklasse für vorhandenes Modul nicht zuständig ist erlaubt sie keine Konfiguration.
        if (!CanChangeConfig)
        { return false; }
        _isReading = true;
        if (Modul == null || Modul.ComPort == null)
        {
          return false;
        }
        ResultInfo ri = Modul.ComPort.GetPortConfig(this);
        CheckResult(ri);
        _isReading = false;
        return ri.CanContinue;
      }
      finally
      {
        System.Threading.Monitor.Exit(LockObject);
      }
    }

    public virtual bool SetPortConfig()
    {
      // Runs under LockObject, so the 30 ms wait after the write also holds back other config
      // calls and enable changes on this port.
      MonitorExt.Enter2(LockObject, this);
      try
      {
        if (!FreigabeErr)
        { return false; }
        if (!_isReading)
        {
          if (!CanChangeConfig)
          { return false; }
          if (Modul == null || Modul.ComPort == null)
          { return false; }
          ResultInfo ri = Modul.ComPort.SetPortConfig(this);
          CheckResult(ri);
          System.Threading.Thread.Sleep(30); // msec, Schreibzyklus im Modul abwarten
          return ri.CanContinue;
        }
        return false;
      }
      finally
      {
        System.Threading.Monitor.Exit(LockObject);
      }
    }

    public void CheckOutputPort()
    {
      if (Trace)
      { LogMfc.Debug("Check Output #" + Name + " Adr: " + ModulAssignment + ""); }
      // Forces one write of the current value: ReadBeforeWrite is off and IgnoreSameValue is on
      // for this single SetPortValue. ReadBeforeWrite is then restored, while IgnoreSameValue
      // always goes back to false.
      bool saveReadBeforeWrite = ReadBeforeWrite;
      ReadBeforeWrite = false;
      IgnoreSameValue = true;
      SetPortValue();
      IgnoreSameValue = false;
      ReadBeforeWrite = saveReadBeforeWrite;
    }

    /// <summary>
    /// While the state is on and the port enabled, connections are blocked and _onValue is forced.
    /// When it turns off, connections are unblocked even if the port is not enabled, and an enabled
    /// port takes its connection value, or Current.Min when there is none.
    /// </summary>
    protected void AbsBase_StateChanged(AbsBaseMfc _absBase, DoubleN _onValue)
    {
      if (_absBase.StateIsOn)
      {
        if (FreigabeEuI)
        {
          Current.BlockConnections = true;
          Current.Value = _onValue;
        }
      }
      else
      {
        Current.BlockConnections = false;
        if (FreigabeEuI)
        {
          if (Current.ConnValue.HasValue)
          {
            Current.Value = Current.ConnValue;
          }
          else
          {
            Current.Value = ((DoubleN)Current.Min);
          }  
        }
      }
    }

    /// <summary>
    /// Returns the value of the calibration connection for temperature ports with a sensor config,
    /// custom temperature ports and mixing ports. For all others it returns the DoubleN built from
    /// null. Each cast throws if the port is not of the class matching its PortType.
    /// </summary>
    public DoubleN GetKalibri()
    {
      DoubleN retval = (DummyClass)null;
      PortConnector kalibConnection = null;
      if (PortType == PortTypes.Temperature && Torvonix.TemperatureUtils.IsTemperatureSensor(ConfigType))
      { kalibConnection = ((Torvonix.TemperaturePortMfc)this).Kalibri;
      }
      else if (PortType == PortTypes.TemperatureCustom)
      { kalibConnection = ((Torvonix.TemperaturePortCustomMfc)this).Kalibri;
      }
      else if (PortType == PortTypes.Mixing)
      { kalibConnection = ((Torvonix.MixingPortMfc)this).Kalibri;
      }

      if (kalibConnection != null)
      {
        retval = kalibConnection.Value;
      }
      return retval;
    }

    /// <summary>
    /// Serialize shows the port configuration classes
    /// DeSerialize instance some more Extended type classes
    /// This function builds the contrary information, for communication
    /// </summary>
    /// <returns></returns>
    private AssignablePortTypes getPortTypeEnumValue()
    {
      return resolveTypeEnumValue();
    }


    /// <summary>
    /// The first matching test wins, so the order matters. Analog or Temperature with ConfigType 4
    /// gives DI before any analog or sensor test. Analog with ConfigType 5 gives Impuls.
    /// Temperature with ConfigType 6 reaches Resistence only if IsTemperatureSensor(6) was false.
    /// Mixing with ConfigType 0, 3, 4 or 5, Wmz other than 7, and three-phase measure with
    /// ConfigType above 3 all fall through to None.
    /// </summary>
    private AssignablePortTypes resolveTypeEnumValue()
    {
      if (PortType == PortTypes.FastDI ||
        ((PortType == PortTypes.Temperature && ConfigType == 4) ||
        (PortType == PortTypes.Analog && ConfigType == 4) ))
      {
        return AssignablePortTypes.DI;
      }
      if  (PortType == PortTypes.Relais || PortType == PortTypes.TimeRelais)
      {
        return AssignablePortTypes.DO;
      }
      if (PortType == PortTypes.Analog && ConfigType == 3)
      {
        return AssignablePortTypes.AI420mA;
      }
      if (PortType == PortTypes.Analog && ConfigType == 1)
      {
        return AssignablePortTypes.AI010V;
      }
      if (PortType == PortTypes.Analog && ConfigType == 6)
      {
        return AssignablePortTypes.AIPWM;
      }
      if (PortType == PortTypes.Analog && ConfigType == 8)
      {
        return AssignablePortTypes.AO420mA;
      }
      if (PortType == PortTypes.Analog && ConfigType == 2)
      {
        return AssignablePortTypes.AO010V;
      }
      if (PortType == PortTypes.Analog && ConfigType == 7)
      {
        return AssignablePortTypes.AOPWM;
      }
      if ((PortType == PortTypes.Temperature && Torvonix.TemperatureUtils.IsTemperatureSensor(ConfigType)) ||
        (PortType == PortTypes.Mixing && ConfigType != 0 && ConfigType != 4 && ConfigType != 3 && ConfigType != 5))
      {
        return AssignablePortTypes.RTD;
      }
      if (PortType == PortTypes.Temperature && ConfigType == 6 ||
        PortType == PortTypes.TemperatureCustom)
      { return AssignablePortTypes.Resistence; }
      if (PortType == PortTypes.Phase || PortType == PortTypes.TimePhase)
      { return AssignablePortTypes.Phase; }
      if (PortType == PortTypes.Impuls && ConfigType == 5 || PortType == PortTypes.Analog && ConfigType == 5)
      { return AssignablePortTypes.Impuls; }
      if (PortType == PortTypes.Thermo)
      { return AssignablePortTypes.Thermo; }
      if (PortType == PortTypes.Wmz && ConfigType == 7)
      { return AssignablePortTypes.WMZ; }
      if (PortType == PortTypes.PID010V)
      { return AssignablePortTypes.PID010V; }
      if (PortType == PortTypes.CpuPID)
      { return AssignablePortTypes.CPUPID; }
      if (PortType == PortTypes.CpuPID010V)
      { return AssignablePortTypes.CPUPID010V; }
      if (PortType == PortTypes.OblerioThreePowerMeasure)
      {
        if (ConfigType == 0 || ConfigType == 2)
        { return AssignablePortTypes.PowerMeasure; }
      }
      if (PortType == PortTypes.OblerioThreePowerMeasure)
      {
        if (ConfigType == 1 || ConfigType == 3)
        { return AssignablePortTypes.PowerMeasureNL; }
      }
      if (PortType == PortTypes.DundH)
      { return AssignablePortTypes.DundH; }
      if (PortType == PortTypes.Nayax)
      { return AssignablePortTypes.Nayax; }

      if (PortType == PortTypes.Bacnet)
      { return AssignablePortTypes.Bacnet; }
      if (PortType == PortTypes.CustomProtocol)
      { return AssignablePortTypes.Custom; }
      if (PortType == PortTypes.Codesys)
      { return AssignablePortTypes.Codesys; }
      if (PortType == PortTypes.OblerioDali)
      { return AssignablePortTypes.Dali; }
      if (PortType == PortTypes.Enocean)
      { return AssignablePortTypes.Encoean; }
      if (PortType == PortTypes.KNXIn || PortType == PortTypes.KNXOut)
      { return AssignablePortTypes.KNX; }
      if (PortType == PortTypes.MBus)
      { return AssignablePortTypes.MBus; }
      if (PortType == PortTypes.Modbus || PortType == PortTypes.OblerioRBG)
      { return AssignablePortTypes.Modbus; }
      if (PortType == PortTypes.OpcXml)
      { return AssignablePortTypes.OPC; }
      if (PortType == PortTypes.Snmp)
      { return AssignablePortTypes.SNMP; }
      if (PortType == PortTypes.Smi)
      { return AssignablePortTypes.SMI; }

      return AssignablePortTypes.None;
    }



    /// <summary>
    /// Picks the stream layout a given version can read: V312 gets 1, V32x and V33x get 2, and all
    /// others get 4. No version selects layout 3 here.
    /// </summary>
    public override void SetSerializeCompatiblity(SerializeVersion version)
    {
      base.SetSerializeCompatiblity(version);
      switch (version)
      {
        case SerializeVersion.V312:
          Serializer = 1;
          break;
        case SerializeVersion.V32x:
        case SerializeVersion.V33x:
          Serializer = 2;
          break;
        case SerializeVersion.V400:
          Serializer = 4;
          break;
        default:
          Serializer = 4;
          break;
      }
    }

    /// <summary>
    /// Order: layout byte, base data, then the module link unless in copy mode, then ClearAtError
    /// and HeartBeat for layouts above 2. Layouts 2 and up store Modul.ID. Layout 1 stores
    /// Modul.Address cut to ushort. Outside copy mode Modul must not be null.
    /// </summary>
    public void Serialize(SerializeMfc serializer, Stream stream)
    {
      stream.WriteByte(this.Serializer);
      
      base.Serialize(serializer, stream);

      if (!serializer.COPYMODE)
      {
        if (Serializer > 1) {
        stream.Write(serializer.SerializeUlong(Modul.ID));
        } else
        {
        ushort modid = (ushort)Modul.Address;
        serializer.SerializeCount(stream, modid);
        }
      }
      if (Serializer > 2)
      {
        stream.WriteByte(serializer.SerializeBoolToByte(ClearAtError));
        stream.Write(serializer.SerializeUshort(HeartBeat));
      }
    }

    public void DeSerialize(SerializeMfc serializer,
                                   Stream stream)
    {
      // The layout byte picks the read path. Every path reads the base data first, so PortType,
      // ConfigType and MAddress are already restored when the module is looked up and SetModul
      // re-registers the port.
      byte serializeVersion = (byte)stream.ReadByte();

      switch (serializeVersion)
      {
        case 4:  //Versionssprung auf 4.0.0 um interne Modulnummern anzugleichen.
          base.DeSerialize(serializer, stream);
          if (!serializer.COPYMODE)
          {
            ulong newModul = serializer.DeSerializeULong(stream); // MID
            Lorralor.Assemble.Model.Modules.AnyModulMfc modul = FunctionBlock.Schema.FindModul(newModul);
            SetModul(modul, MAddress);
          }
          ClearAtError = serializer.DeSerializeBool(stream);
          HeartBeat = serializer.DeSerializeUshort(stream);
          // Recomputed here because the base data may have changed PortType and ConfigType.
          getPortTypeEnumValue(getPortTypeEnumValue());
          break;

        case 3:  //prop.addon
          base.DeSerialize(serializer, stream);
          if (!serializer.COPYMODE)
          {
            ulong newModul = serializer.DeSerializeULong(stream); // MID
            SetModul(FunctionBlock.Schema.FindModul(newModul), MAddress);
          }
          ClearAtError = serializer.DeSerializeBool(stream);
          break;
        
        case 2: //new
          base.DeSerialize(serializer, stream);
          if (!serializer.COPYMODE)
          {
            ulong newModul = serializer.DeSerializeULong(stream); // MID
            SetModul(FunctionBlock.Schema.FindModul(newModul), MAddress);
          }
          break;

        case 1: //old
          base.DeSerialize(serializer, stream);
          if (!serializer.COPYMODE)
          {
            // In layout 1 the stored value is taken as an interface id. The module key becomes
            // interfaceId * 100000 + the ID of the interface chosen by PortType; example: id 2
            // with interface ID 5 gives 200005. KNX tries KNXIP, then KNXTinySerial, and Modbus
            // tries ModbusRTU, then ModbusIP.
            ushort interfaceId = (ushort)serializer.DeSerializeCount(stream);
              //InterfaceId from old Structure 
              CommunicationInterface comIf = null;
              switch (PortType)
              {
                case PortTypes.MBus:
                  comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.MBus);
                  break;
                case PortTypes.KNXOut:
                case PortTypes.KNXIn:
                  comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.KNXIP);
                  if (comIf == null) //RS232
                  { comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.KNXTinySerial); }
                  break; 
                case PortTypes.Modbus:
                  comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.ModbusRTU);
                  if (comIf == null)
                  {
                    comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.ModbusIP);
                  }
                  break;
                case PortTypes.Bacnet:
                  comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.BacnetIP);
                  break;
                case PortTypes.Codesys:
                  comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.Codesys);
                  break;
                case PortTypes.OpcXml:
                  comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.OpcXml);
                  break;
                case PortTypes.Snmp:
                  comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.Snmp);
                  break;
                case PortTypes.Nayax:
                  comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.NayaxRS232);
                  break;
                case PortTypes.Smi:
                  comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.SmiRS485);
                  break;
                case PortTypes.Enocean:
                  comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.EnoceanESP3);
                  break;

                case PortTypes.Impuls:
                case PortTypes.Analog:
                case PortTypes.Phase:
                case PortTypes.Relais:
                case PortTypes.Temperature:
                case PortTypes.Thermo:
                case PortTypes.CpuPID:
                case PortTypes.Mixing:
                case PortTypes.CpuPID010V:
                case PortTypes.TimeRelais:
                case PortTypes.TimePhase:
                case PortTypes.RaumTA:
                case PortTypes.Wmz:
                case PortTypes.Mixing2:
                case PortTypes.TemperatureCustom:
                  comIf = FunctionBlock.Schema.Interfaces.FindType(CommunicationInterfaceTypes.Torvonix);
                  break;
              }
              if (comIf == null)
              {
                // If no interface matches, the lookup uses 65535 * 100000 + 65535, which is
                // 6553565535.
                SetModul(FunctionBlock.Schema.FindModul(65535UL * 100000 + 65535),
                  MAddress);
              }
              else
              {
                // kompatibilität
                SetModul(FunctionBlock.Schema.FindModul(interfaceId * 100000UL + comIf.ID), // FFFF,0
                  MAddress);
              }
          }
          break;

        default:
          // Any other layout byte throws, with the byte already consumed from the stream.
          throw new NotSupportedException("BasicPortBaseMfc unknown serializer code " + serializeVersion);
      }
    
    }

  }
}
