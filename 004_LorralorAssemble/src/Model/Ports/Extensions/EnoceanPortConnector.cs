/*
 * Extends PortConnector with EnOcean type, unit, suffix and fixed-name fields, written after the
 * base connector data. SetSerializeCompatiblity chooses the format version: 1 for older
 * SerializeVersion values, which leave out FixedName, and 2 otherwise, which adds it as a ushort.
 * DeSerialize reads in the same order as Serialize and sets FixedName to None for version 1 data.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Serializer;
using static Lorralor.Assemble.Model.Connect.PortConnectorValuePresets;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
  public class EnoceanPortConnector : PortConnector
  {
    public EnoceanPortConnectorTypes EnoceanType;
    public EnoceanPortConnectorUnits EnoceanUnit;
    public byte EnoceanSuffix;
    public FixedNames FixedName = FixedNames.None;
    /// <summary>
    /// Format version written after the base data. It is also the highest version DeSerialize
    /// accepts.
    /// </summary>
    byte serializeId = 2;
    public EnoceanPortConnector()
    {
    }
    public EnoceanPortConnector(PortBaseMfc pPort, byte iConID, bool bIsInput, bool bIsOutput, PortConnectorValueTypes portValueType)
      : base(pPort, iConID, bIsInput, bIsOutput, new PortConnectorValues(portValueType))
    {
    }
    public EnoceanPortConnector(PortBaseMfc pPort, byte iConID, bool bIsInput, bool bIsOutput, PortConnectorValues portMode)
      : base(pPort, iConID, bIsInput, bIsOutput, portMode)
    {
    }

    /// <summary>
    /// V312 through V410 map to version 1; V420 and any version not listed map to 2.
    /// </summary>
    public void SetSerializeCompatiblity(SerializeVersion version)
    {
      switch (version)
      {
        case SerializeVersion.V312:
        case SerializeVersion.V32x:
          serializeId = 1;
          break;
        case SerializeVersion.V33x:
        case SerializeVersion.V400:
        case SerializeVersion.V410:
          serializeId = 1;
          break;
        case SerializeVersion.V420:
          serializeId = 2;
          break;
        default:
          serializeId = 2;
          break;
      }
    }
    public override void Serialize(SerializeMfc serializer, Stream stream)
    {
      base.Serialize(serializer, stream);
      stream.WriteByte(serializeId);
      stream.WriteByte((byte)this.EnoceanType);
      stream.WriteByte((byte)this.EnoceanUnit);
      stream.WriteByte(this.EnoceanSuffix);
      // Version 1 output ends after the suffix byte, so FixedName is not written for older
      // formats.
      if (serializeId > 1)
      {
        stream.Write(serializer.SerializeUshort((ushort)this.FixedName));
      }
    }

    public override void DeSerialize(SerializeMfc serializer, Stream stream)
    {
      base.DeSerialize(serializer, stream);
      byte v = (byte)stream.ReadByte();
      // Data newer than serializeId throws. For example, after SetSerializeCompatiblity(V400) sets
      // serializeId to 1, a stream byte of 2 is rejected.
      if (v > serializeId)
        throw new NotSupportedException("Unsupported EnOcean connector serialize version: " + v.ToString());
      EnoceanType = (EnoceanPortConnectorTypes)(byte)stream.ReadByte();
      EnoceanUnit = (EnoceanPortConnectorUnits)(byte)stream.ReadByte();
      EnoceanSuffix = (byte)stream.ReadByte();

      // Version 1 data has no FixedName, so it falls back to None.
      if (v < 2)
      {
        this.FixedName = FixedNames.None;
      }
      else
      {
        this.FixedName = (FixedNames)serializer.DeSerializeUshort(stream);
      }
    }
  }
}
