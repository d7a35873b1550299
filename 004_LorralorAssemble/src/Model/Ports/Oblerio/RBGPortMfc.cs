using System;
using System.IO;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Ports.Oblerio
{
  /// <summary>
  /// RBG-Port eines Oblerio-Moduls: seine Konfiguration (SetPortConfig des ComPorts) liest das
  /// Eingangsregister und schreibt es verknüpft zurück.
  /// </summary>
  public class RBGPortMfc : BasicPortBaseMfc, ISerializeMfc, IDisposable, IModbusPortConfig
  {
    private ModbusPortConfig _modbusConfig = new ModbusPortConfig();
    public ModbusPortConfig ModbusConfig
    {
      get { return _modbusConfig; }
    }

    private byte ExportVersion = 1;

    public RBGPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
      : base(fb, iFBAddress, PortTypes.OblerioRBG)
    {
      Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Boolean);
      Current.CanChangeLimits = false;
      ConnectorList.Add(Current);
      CanChangeConfig = true;
    }

    public void Serialize(SerializeMfc serializer, Stream stream)
    {
      stream.WriteByte(ExportVersion);
      base.Serialize(serializer, stream);
    }

    public void DeSerialize(SerializeMfc serializer, Stream stream)
    {
      byte version = (byte)stream.ReadByte();
      if (version == 1)
      {
        base.DeSerialize(serializer, stream);
      }
      else
      {
        throw new NotSupportedException("Unknown ExportVersion: " + version.ToString());
      }
    }
  }
}
