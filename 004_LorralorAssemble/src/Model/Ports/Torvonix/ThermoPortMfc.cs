using System;
using Lorralor.Assemble.Model.Torvonix;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;
using System.IO;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;


namespace Lorralor.Assemble.Model.Ports.Torvonix
{
  /// <summary>
  /// Thermo-IO-Port (je nach Config entweder Thermo-In oder Thermo-Out).
  /// </summary>
  public class ThermoPortMfc :
      BasicPortBaseMfc,
      ITimedGetValue,// Der Port unterstützt Freigabe und Anzeigeaktualisierung
      ISerializeMfc, // Kann serialisiert werden
      IAlarmBaseMfc,
      IDisposable,
      IModbusPortConfig
  {
    #region .. Connector Enum ..
    /// <summary>
    /// Alle Verbindungspunkte
    /// </summary>
    public enum Connectors : byte
    {
      /// <summary>
      /// (Rssol) Aktueller Wert am Thermoeingang 0..10V (intern)
      /// </summary>
      Current = 1,
    }
    #endregion

    #region .. Felder ..
    /// <summary>
    /// Verwaltungsinstanz für Alarm-Basis-Einstellungen
    /// </summary>
    protected AlarmBaseMfc _alarmBase;

    // 1.Modbus Slave Config
    private ModbusPortConfig _modbusConfig = new ModbusPortConfig();
    /// <summary>
    /// Konfiguration der modularisierten Modbus Slave Einstellungen
    /// </summary>
    public ModbusPortConfig ModbusConfig
    {
      get { return this._modbusConfig; }
    }

    // Serialisierungs-Version, mit der seit Assemble 5.0.0 geschrieben wird.
    private byte ExportVersion = 1;

    #endregion

    #region .. Construction ..
    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="parent">-</param>
    /// <param name="iMAddress">-</param>
    public ThermoPortMfc(AnyModulMfc parent, ushort iMAddress)
      : base(parent, iMAddress, PortTypes.EA_THERMO)
    {
      Init();
    }

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="fb">-</param>
    /// <param name="iFBAddress">-</param>
    public ThermoPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
      : base(fb, iFBAddress, PortTypes.EA_THERMO)
    {
      Init();
    }

    void Init()
    {
      // Range 0..1000 with one decimal; limits are fixed and the config type cannot be changed.
      this.Current = new PortConnector(this, (byte)Connectors.Current, false, true, 
          new PortConnectorValues(PortConnectorValueTypes.Number, 1, 0, 1000));
      this.Current.CanChangeLimits = false;

      this.ConnectorList.Add(this.Current);

      this.CanChangeConfig = false;
      // Created last, after Current exists, because the alarm object is bound to that connector.
      _alarmBase = new AlarmBaseMfc(this.Current);
    }

    /// <summary>
    /// Startet die Verbindungen.
    /// </summary>
    public override void SchemaStarted()
    {
      base.SchemaStarted();
      _alarmBase.SchemaStarted();
    }

    /// <summary>
    /// Stoppt die Verbindungstasks
    /// </summary>
    public override void SchemaStopping()
    {
      base.SchemaStopping();
      _alarmBase.SchemaStopping();
    }
    #endregion

    #region .. Methods ..
    #region IDisposable Member
    /// <summary>
    /// Gibt die Ressourcen frei
    /// </summary>
    public override void Dispose()
    {
      _alarmBase.Dispose();
      _alarmBase = null;
      base.Dispose();
    }
    #endregion

    /// <summary>
    /// Setzt die Freigabe im AlarmBase-Objekt neu
    /// </summary>
    public override void OnFreigabeChanged()
    {
      lock (LockObject)
      {
        base.OnFreigabeChanged();
        _alarmBase.OnFreigabeChanged();
      }
    }
    /// <summary>
    /// Hier können die überschriebenen Methoden die Änderung des Connectors auffangen und 
    /// verarbeiten.
    /// </summary>
    /// <param name="connector"></param>
    public override void ConnectorValueChanged(Connect.PortConnector connector)
    {
      lock (LockObject)
      {
        // Port lock first, then module connection lock, in the same order as the other ports.
        // A port without a module takes its own lock again instead.
        lock (this.Modul != null ? (object)this.Modul.ConnectionObject.LockObject : LockObject)
        {
          try
          {
            base.ConnectorValueChanged(connector);
            // Every connector change, including Current, goes to the alarm logic.
            if (_alarmBase != null) { _alarmBase.ConnectorValueChanged(connector); }
          }
          catch (Exception ex)
          {
            MsgMfc.SendCVCException(connector, ex);
          }
        }//sync phys con obj
      }//sync lock
    }
    #endregion

    #region .. IAlarmBaseExt Member ..
    /// <summary>
    ///  Gibt den Alarmbase zurück
    /// </summary>
    /// <returns></returns>
    public object GetAlarmBase()
    {
      return _alarmBase;
    }
    #endregion
    #region .. ISerializeMfc Member ..
    /// <summary>
    /// Serialisiert alles
    /// </summary>
    /// <param name="serializer">Serializer</param>
    /// <param name="stream">Stream zum Speichern</param>
    public void Serialize(SerializeMfc serializer, Stream stream)
    {
      stream.WriteByte(ExportVersion);
      base.Serialize(serializer, stream);
    }
    /// <summary>
    /// DeSerialisiert alles
    /// </summary>
    /// <param name="serializer">Serializer</param>
    /// <param name="stream">Stream zum Lesen</param>
    public void DeSerialize(SerializeMfc serializer, Stream stream)
    {
      // Version byte first; ReadByte at end of stream returns -1, which becomes 255 and is
      // rejected.
      byte version = (byte)stream.ReadByte();
      // Version 1
      if (version == 1)
      {
        base.DeSerialize(serializer, stream);
      }
      // DeSerialize-Version nicht unterstützt
      else
      {
        throw new NotSupportedException("Unknown ExportVersion: " + version.ToString());
      }
    }
    #endregion
  }
}
