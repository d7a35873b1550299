using System;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
  /// <summary>
  /// Analog-IO-Port (je nach Config Eingang oder Ausgang, siehe AnalogPortType); als
  /// Impulszähler mit Total, TotStart und Reset wie der ImpulsPort.
  /// </summary>
  public class AnalogPortMfc :
      ModbusConfigPortBaseMfc,
      ITimedGetValue,
      ISerializeMfc,
      IDisposable,
      IModbusPortConfig
  {
    #region .. Connector Enum ..
    public enum Connectors : byte
    {
      Current = 1,
      Total = 11,
      TotStart = 16,
      Reset = 19,
    }
    #endregion

    #region .. Felder ..
    public PortConnector Total;
    public PortConnector TotStart;
    public PortConnector Reset;
    /// <summary>
    /// Der Zähler im Modul wurde zurückgesetzt; der nächste Wert wird neuer Startwert.
    /// </summary>
    public bool Resetted = false;

    #endregion

    #region .. Construction ..
    public AnalogPortMfc(AnyModulMfc parent, ushort iMAddress)
      : base(parent, iMAddress, PortTypes.Analog)
    {
      Init();
    }

    public AnalogPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
      : base(fb, iFBAddress, PortTypes.Analog)
    {
      Init();
    }

    void Init()
    {
      this.Current = new PortConnector(this, (byte)Connectors.Current, false, true,
          new PortConnectorValues(PortConnectorValueTypes.Number, 1, 0, 10));
      this.Total = new PortConnector(this, (byte)Connectors.Total, false, true,
          new PortConnectorValues(PortConnectorValueTypes.Counter, 0, 0d, 2147483647d));
      this.Total.CanChangeLimits = false;
      this.Total.Send2Flash = true;
      this.TotStart = new PortConnector(this, (byte)Connectors.TotStart, false, true,
          new PortConnectorValues(PortConnectorValueTypes.Counter, 0, 0d, 2147483647d));
      this.TotStart.IsOutput = false;
      this.TotStart.CanChangeLimits = false;
      this.TotStart.Send2Flash = true;
      this.Reset = new PortConnector(this, (byte)Connectors.Reset, false, false, PortConnectorValueTypes.Boolean);
      this.Reset.CanChangeLimits = false;
      // Minimum = kein Reset angefordert
      this.Reset.Value = this.Reset.Min;

      this.ConnectorList.Add(this.Current);
      this.ConnectorList.Add(this.Total);
      this.ConnectorList.Add(this.TotStart);
      this.ConnectorList.Add(this.Reset);

      this.CanChangeConfig = true;
      this.ConfigChanged += new RssEventHandler(ConfigChanged_Customize_Event);
    }
    #endregion

    #region .. Methods ..
    private void ConfigChanged_Customize_Event(object c)
    {
      SetTypeProperties();
    }

    /// <summary>
    /// Ausgänge (0-10V, PWM, 4-20mA) werden von der Logik beschrieben, alle anderen Typen vom
    /// Modul gelesen; Zählertypen zählen ganzzahlig.
    /// </summary>
    protected virtual void SetTypeProperties()
    {
      AnalogPortType type = (AnalogPortType)ConfigType;
      bool isOutput = type == AnalogPortType.Ausgang_010V || type == AnalogPortType.Ausgang_PWM || type == AnalogPortType.Ausgang_420MA;
      this.Current.IsInput = isOutput;
      this.Current.IsOutput = !isOutput;
      if (type == AnalogPortType.Eingang_Impuls)
      {
        this.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0d, 2147483647d, 0, true);
      }
    }

    /// <summary>
    /// Ein Ausgang schreibt jeden neuen Wert ins Modul.
    /// </summary>
    public override void ConnectorValueChanged(PortConnector connector)
    {
      lock (LockObject)
      {
        lock (this.Modul != null ? (object)this.Modul.ConnectionObject.LockObject : LockObject)
        {
          try
          {
            base.ConnectorValueChanged(connector);
            if (connector == Current && Current.IsInput)
            {
              SetPortValue();
            }
          }
          catch (Exception ex)
          {
            MsgMfc.SendCVCException(connector, ex);
          }
        }
      }
    }

    public override void Dispose()
    {
      this.ConfigChanged -= new RssEventHandler(ConfigChanged_Customize_Event);
      DisposeConnector(ref Total);
      DisposeConnector(ref TotStart);
      DisposeConnector(ref Reset);
      base.Dispose();
    }
    #endregion
  }
}
