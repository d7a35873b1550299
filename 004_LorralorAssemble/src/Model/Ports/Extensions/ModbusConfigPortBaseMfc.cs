using System;
using System.IO;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
  /// <summary>
  /// The part that AnalogPortMfc, RBGPortMfc and ThreePowerMeasurePortMfc share: their Modbus
  /// register config and a version byte of their own in front of the BasicPortBaseMfc data.
  /// </summary>
  public abstract class ModbusConfigPortBaseMfc : BasicPortBaseMfc, ISerializeMfc, IModbusPortConfig
  {
    private ModbusPortConfig _modbusConfig = new ModbusPortConfig();
    public ModbusPortConfig ModbusConfig
    {
      get { return _modbusConfig; }
    }

    private byte ExportVersion = 1;

    protected ModbusConfigPortBaseMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType)
      : base(parent, iMAddress, portType)
    {
    }

    protected ModbusConfigPortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
      : base(fb, iFBAddress, portType)
    {
    }

    public new void Serialize(SerializeMfc serializer, Stream stream)
    {
      stream.WriteByte(ExportVersion);
      base.Serialize(serializer, stream);
    }

    public new void DeSerialize(SerializeMfc serializer, Stream stream)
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
