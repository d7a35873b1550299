using System;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Ports.Oblerio
{
  /// <summary>
  /// RBG-Port eines Oblerio-Moduls: seine Konfiguration (SetPortConfig des ComPorts) liest das
  /// Eingangsregister und schreibt es verknüpft zurück.
  /// </summary>
  public class RBGPortMfc : ModbusConfigPortBaseMfc, ISerializeMfc, IDisposable, IModbusPortConfig
  {
    public RBGPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
      : base(fb, iFBAddress, PortTypes.OblerioRBG)
    {
      Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Boolean);
      Current.CanChangeLimits = false;
      ConnectorList.Add(Current);
      CanChangeConfig = true;
    }
  }
}
