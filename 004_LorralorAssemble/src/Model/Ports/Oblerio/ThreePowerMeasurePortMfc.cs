using System;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Ports.Oblerio
{
  /// <summary>
  /// Eine Phase einer Leistungsmessung (MAddress = Phase 1..3). ConfigType nach
  /// ThreePowerMeasurePortTypes: NLM liefert den Nullleiterstrom statt cos phi, 5A skaliert Strom
  /// und Leistung mit 5. Current ist 100 nach einer vollständigen Messung.
  /// </summary>
  public class ThreePowerMeasurePortMfc : ModbusConfigPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable, IModbusPortConfig
  {
    public enum Connectors : byte
    {
      Current = 1,
      Strom = 11,
      Spannung = 12,
      Blindleistung = 13,
      cosphi = 14,
      Frequenz = 15,
      Leistungsfaktor = 16,
      Scheinleistung = 17,
      Wirkenergie = 18,
      WirkenergieBezug = 19,
      WirkenergieLieferung = 20,
      Wirkleistung = 21,
      StromNullleiter = 22,
    }

    public PortConnector Strom;
    public PortConnector Spannung;
    public PortConnector Blindleistung;
    public PortConnector cosphi;
    public PortConnector Frequenz;
    public PortConnector Leistungsfaktor;
    public PortConnector Scheinleistung;
    public PortConnector Wirkenergie;
    public PortConnector WirkenergieBezug;
    public PortConnector WirkenergieLieferung;
    public PortConnector Wirkleistung;
    public PortConnector StromNullleiter;

    public ThreePowerMeasurePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
      : base(fb, iFBAddress, PortTypes.OblerioThreePowerMeasure)
    {
      Current = new PortConnector(this, (byte)Connectors.Current, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 100));
      ConnectorList.Add(Current);
      Strom = Measure(Connectors.Strom, 3, 0, 1000);
      Spannung = Measure(Connectors.Spannung, 1, 0, 1000);
      Blindleistung = Measure(Connectors.Blindleistung, 1, -10000000, 10000000);
      cosphi = Measure(Connectors.cosphi, 3, -1, 1);
      Frequenz = Measure(Connectors.Frequenz, 2, 0, 100);
      Leistungsfaktor = Measure(Connectors.Leistungsfaktor, 3, -1, 1);
      Scheinleistung = Measure(Connectors.Scheinleistung, 1, -10000000, 10000000);
      Wirkenergie = Measure(Connectors.Wirkenergie, 0, -2147483648d, 2147483647d);
      WirkenergieBezug = Measure(Connectors.WirkenergieBezug, 0, 0, 2147483647d);
      WirkenergieLieferung = Measure(Connectors.WirkenergieLieferung, 0, 0, 2147483647d);
      Wirkleistung = Measure(Connectors.Wirkleistung, 1, -10000000, 10000000);
      StromNullleiter = Measure(Connectors.StromNullleiter, 3, 0, 1000);
      GetValueInterval = 100;
      CanChangeConfig = true;
    }

    private PortConnector Measure(Connectors conId, byte decimals, double min, double max)
    {
      PortConnector pc = new PortConnector(this, (byte)conId, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, decimals, min, max));
      pc.CanChangeLimits = false;
      ConnectorList.Add(pc);
      return pc;
    }

    /// <summary>
    /// Am Oblerio-Koppler fragt der Port die Messwerte selbst ab (drei Runden über das
    /// Kommando-Register); andere Busse lesen ihn über ihren ComPort.
    /// </summary>
    public override bool GetPortValue()
    {
      Communication.Oblerio.OblerioModbusComPort comPort = Modul == null ? null : Modul.ComPort as Communication.Oblerio.OblerioModbusComPort;
      if (comPort == null)
      {
        return base.GetPortValue();
      }
      if (!FreigabeEIC || IsNotAvailable || !FunctionBlock.FreigabeExt)
      { return false; }
      comPort.GetThreePowerMeasureValues(this);
      return true;
    }

    public override void Dispose()
    {
      DisposeConnector(ref Strom);
      DisposeConnector(ref Spannung);
      DisposeConnector(ref Blindleistung);
      DisposeConnector(ref cosphi);
      DisposeConnector(ref Frequenz);
      DisposeConnector(ref Leistungsfaktor);
      DisposeConnector(ref Scheinleistung);
      DisposeConnector(ref Wirkenergie);
      DisposeConnector(ref WirkenergieBezug);
      DisposeConnector(ref WirkenergieLieferung);
      DisposeConnector(ref Wirkleistung);
      DisposeConnector(ref StromNullleiter);
      base.Dispose();
    }
  }
}
