/*
 * Counts data points in a schema's modules and adds them to a PointsSummary, grouped by module
 * family, then passes the summary to its own total methods. GetTotalDataPoints uses the switch
 * meant for schema version 19 and up. GetTotalPoints chooses by schema version: below 19 it uses
 * the older switch, 19 and 20 use the newer switch with add cleared, and 21 or above counts
 * nothing. The newer switch counts connector slots per port, one point per non-null port, or, for
 * Modbus, registered connectors on non-master ports. The older switch mostly counts whole port
 * lists or one point per module. Every count is added to the summary's existing fields rather than
 * replacing them.
 */
using System;
using System.Linq;

using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Points
{
  public class Calculator
  {
    /// <summary>
    /// Counting starts from a new summary, so the result covers only this schema. The number
    /// returned is whatever summary.GetTotal makes of the filled family counts.
    /// </summary>
    [Obsolete("nicht mehr weiter einfplegen da keine Punkte mehr vorhanden sind bei neuer Hardware!")]
    public static int GetTotalDataPoints(Connect.SchemaMfc schema)
    {
      PointsSummary summary = new PointsSummary();

      // Passing add = true also counts the Torvonix and MECIO families, which the version-aware path
      // below skips.
      Calculator.GetTotalPointsInternal(summary, schema, true);

      return summary.GetTotal(schema);
    }

    /// <summary>
    /// Fills the caller's summary and adds to any counts it already holds. Schemas at version 21 or
    /// above add nothing here.
    /// </summary>
    [Obsolete("nicht mehr weiter einfplegen da keine Punkte mehr vorhanden sind bei neuer Hardware!")]
    public static void GetTotalPoints(PointsSummary summary, Connect.SchemaMfc schema)
    {
      // Example: version 18 takes the older switch, version 20 takes the newer switch with add
      // false, and version 21 skips both.
      if (schema.VersionNumber < 21)
      {
        if (schema.VersionNumber < 19)
        {
          Calculator.GetTotalPointsInternal(summary, schema);
        }
        else
        {
          // Versions 19 and 20 pass add = false, so Torvonix and MECIO modules contribute nothing for
          // them.
          Calculator.GetTotalPointsInternal(summary, schema, false);
        }
      }

      // Runs for every version, including 21 and above, where the counting step was skipped.
      summary.GetTotalPoints(schema);
    }

    /// <summary>
    /// Counts the non-null slots of PortListMfc.Values and ignores connectors. For example, Values
    /// {port, null, port} gives 2. The Phoenix, Oblerio, Torvonix and MECIO cases of the newer
    /// switch use this rule.
    /// </summary>
    private static uint GetTotalPointsInternal(Modules.AnyModulMfc module)
    {
      uint total = 0;

      for (int xxx = 0; xxx < module.PortListMfc.Values.Length; xxx++)
      {
        Ports.PortBaseMfc port = module.PortListMfc.Values[xxx];

        if (port != null)
        {
          total++;
        }
      }

      return total;
    }

    /// <summary>
    /// With multi set to zero, it sums, per non-null port, the connector slots that pass
    /// GetPointIsRegistered(add). With add true, every slot holding a connector counts; with add
    /// false, only wired or visualized ones count. With multi nonzero, each non-null port adds
    /// multi and add is not used. Example: two ports with 4 and 2 connectors, one of them wired,
    /// give 6 with (true, 0), 1 with (false, 0) and 2 with (false, 1).
    /// </summary>
    private static uint GetTotalPointsInternal(Modules.AnyModulMfc module, bool add, uint multi)
    {
      uint total = 0;

      for (int xxx = 0; xxx < module.PortListMfc.Values.Length; xxx++)
      {
        Ports.PortBaseMfc port = module.PortListMfc.Values[xxx];

        if (port != null)
        {
          if (multi == 0)
          {
            uint value = (uint)port.ConnectorList.Values.Count(x => x.GetPointIsRegistered(add));
            total += value;
          }
          else
          {
            total += multi;
          }
        }
      }

      return total;
    }

    /// <summary>
    /// Dispatches on ModulType and adds each module's count to the matching summary field. Null
    /// module slots and unlisted types add nothing. The add flag only reaches the Torvonix and
    /// MECIO case; every other case passes fixed arguments to the helper.
    /// </summary>
    private static void GetTotalPointsInternal(PointsSummary summary, Connect.SchemaMfc schema, bool add)
    {
      for (int xxx = 0; xxx < schema.ModulesMfc.Count; xxx++)
      {
        Modules.AnyModulMfc module = schema.ModulesMfc.Values[xxx];

        if (module != null)
        {
          Modules.ModulTypes type = ((Modules.ModulTypes)module.ModulType);

          switch (type)
          {
            case Modules.ModulTypes.Bacnet:
              // (true, 0) counts every connector slot that holds a connector, whether wired or
              // not. Codesys, OpcXml, M-Bus, Custom and Snmp use the same rule.
              summary.BacnetCount += Calculator.GetTotalPointsInternal(module, true, 0);
              break;
            case Modules.ModulTypes.Codesys:
              summary.CodesysCount += Calculator.GetTotalPointsInternal(module, true, 0);
              break;
            case Modules.ModulTypes.OpcXml:
              summary.OpcXmlCount += Calculator.GetTotalPointsInternal(module, true, 0);
              break;
            case Modules.ModulTypes.EnoceanESP3:
            case Modules.ModulTypes.EnoceanEVC:
              {
                // (false, 1) gives one point per non-null port, whatever its connectors. KNX, DALI
                // and SMI modules use the same rule.
                summary.EnoceanCount += Calculator.GetTotalPointsInternal(module, false, 1);
              }
              break;
            case Modules.ModulTypes.KNXIP:
            case Modules.ModulTypes.KNXUSB:
            case Modules.ModulTypes.KNXTinySerial:
              {
                summary.KNXCount += Calculator.GetTotalPointsInternal(module, false, 1);
              }
              break;
            case Modules.ModulTypes.MBus:
            case Modules.ModulTypes.OblerioMBus:
              summary.MBusCount += Calculator.GetTotalPointsInternal(module, true, 0);
              break;
            case Modules.ModulTypes.ModbusRTU:
            case Modules.ModulTypes.ModbusTCP:
            case Modules.ModulTypes.OblerioRS485:
            case Modules.ModulTypes.PhoenixAXLSERS485:
            case Modules.ModulTypes.PhoenixAXLFRSUNI:
              // Only ModbusPortMfc ports that are not bus master count; the as-cast turns other
              // port types into null, and those are skipped. Connectors count only when wired or
              // shown on the visualization, because GetPointIsRegistered runs with all false.
              // Phoenix RS485, Phoenix RSUNI and Oblerio RS485 modules land in ModbusCount here,
              // not in their family counts.
              for (int xItem = 0; xItem < module.PortListMfc.Values.Length; xItem++)
              {
                ModbusPortMfc modbus = module.PortListMfc.Values[xItem] as ModbusPortMfc;

                if (modbus != null && modbus.IsBusMaster == false)
                {
                  uint value = (uint)modbus.ConnectorList.Values.Count(x => x.GetPointIsRegistered() == true);
                  summary.ModbusCount += value;
                }
              }
              break;
            case Modules.ModulTypes.Dali:
            case Modules.ModulTypes.OblerioDali:
              summary.DaliCount += Calculator.GetTotalPointsInternal(module, false, 1);
              break;
            case Modules.ModulTypes.TorvonixPID:
            case Modules.ModulTypes.TorvonixAnalog:
            case Modules.ModulTypes.TorvonixPhase:
            case Modules.ModulTypes.TorvonixRelais:
            case Modules.ModulTypes.TorvonixTemperature:
            case Modules.ModulTypes.TorvonixAnalogOut:
            case Modules.ModulTypes.TorvonixAnalogMix:
            case Modules.ModulTypes.TorvonixSerieMix:
            case Modules.ModulTypes.MECIOE:
            case Modules.ModulTypes.MECIO:
              {
                // Torvonix and MECIO ports count only when add is true; the version 19 and 20 path
                // passes false, so they are free there.
                if (add == true)
                {
                  summary.TorvonixCount += Calculator.GetTotalPointsInternal(module);
                }
              }
              break;
            case Modules.ModulTypes.PhoenixAXLSERTD4PT1000:
            case Modules.ModulTypes.PhoenixAXLSEAI4I420:
            case Modules.ModulTypes.PhoenixAXLSEAI4U010:
            case Modules.ModulTypes.PhoenixAXLSERTD4PT100:
            case Modules.ModulTypes.PhoenixAXLSEAO4I420:
            case Modules.ModulTypes.PhoenixAXLSEAO4U010:
            case Modules.ModulTypes.PhoenixAXLSEDI161:
            case Modules.ModulTypes.PhoenixAXLSEDO161:
            case Modules.ModulTypes.PhoenixAXLSECNT1:
            case Modules.ModulTypes.PhoenixAXLSESCA:
            case Modules.ModulTypes.PhoenixAXLFDI32:
            case Modules.ModulTypes.PhoenixAXLFRTD81F:
            case Modules.ModulTypes.PhoenixAXLFRTD41H:
            case Modules.ModulTypes.PhoenixAXLFDI8DO81:
            case Modules.ModulTypes.PhoenixAXLFDI8DO83:
            case Modules.ModulTypes.PhoenixAXLFAI2AO2:
              // Phoenix and Oblerio I/O modules charge one point per non-null port, with no check on
              // connector registration.
              summary.PhoenixCount += Calculator.GetTotalPointsInternal(module);
              break;
            case Modules.ModulTypes.Oblerio4DI:
            case Modules.ModulTypes.Oblerio8DI:
            case Modules.ModulTypes.Oblerio16DI:
            case Modules.ModulTypes.Oblerio2DIAlarm:
            case Modules.ModulTypes.Oblerio4AIRTD:
            case Modules.ModulTypes.Oblerio8AIRTD:
            case Modules.ModulTypes.Oblerio4AI420mA:
            case Modules.ModulTypes.Oblerio4AI010V:
            case Modules.ModulTypes.Oblerio3PowerMeasure:
            case Modules.ModulTypes.Oblerio3PowerMeasureNLM:
            case Modules.ModulTypes.Oblerio8AI420mA:
            case Modules.ModulTypes.Oblerio8AI010V:
            case Modules.ModulTypes.Oblerio2DO:
            case Modules.ModulTypes.Oblerio8DO:
            case Modules.ModulTypes.Oblerio2PWM:
            case Modules.ModulTypes.Oblerio16DO:
            case Modules.ModulTypes.Oblerio1DOR:
            case Modules.ModulTypes.Oblerio2AO010V:
            case Modules.ModulTypes.Oblerio2AO420mA:
            case Modules.ModulTypes.Oblerio8AO010V:
            case Modules.ModulTypes.OblerioSRCMain:
            case Modules.ModulTypes.OblerioSRCBlind:
            case Modules.ModulTypes.OblerioSRCLight:
            case Modules.ModulTypes.OblerioSRCEnocean:
            case Modules.ModulTypes.Oblerio1DII:
              // Oblerio DALI, M-Bus, RS485 and SMI modules are not in this list. They go to the
              // DALI, M-Bus, Modbus and SMI counts instead.
              summary.OblerioCount += Calculator.GetTotalPointsInternal(module);
              break;
            case Modules.ModulTypes.Custom:
            case Modules.ModulTypes.CustomEthernet:
              summary.CustomCount += Calculator.GetTotalPointsInternal(module, true, 0);
              break;
            case Modules.ModulTypes.Snmp:
              summary.SnmpCount += Calculator.GetTotalPointsInternal(module, true, 0);
              break;
            case Modules.ModulTypes.Smi:
            case Modules.ModulTypes.OblerioSMI:
            case Modules.ModulTypes.OblerioSMILoVo:
              {
                summary.SmiCount += Calculator.GetTotalPointsInternal(module, false, 1);
              }
              break;
            // Types not listed, including the plain Custom-free ones such as unknown values of the
            // cast, add nothing.
            default:
              break;
          }
        }
      }
    }

    /// <summary>
    /// Switch for schema versions below 19: it mostly counts whole port lists or one point per
    /// module, and only OpcXml looks at connectors. Torvonix, MECIO and the plain Smi type are not
    /// listed, so they add nothing on this path.
    /// </summary>
    private static void GetTotalPointsInternal(PointsSummary summary, Connect.SchemaMfc schema)
    {
      for (int xxx = 0; xxx < schema.ModulesMfc.Count; xxx++)
      {
        Modules.AnyModulMfc modul = schema.ModulesMfc.Values[xxx];

        if (modul != null)
        {
          Modules.ModulTypes type = ((Modules.ModulTypes)modul.ModulType);

          switch (type)
          {
            case ModulTypes.Bacnet:
              {
                // Bacnet, Codesys, EnOcean ESP3, KNX, M-Bus and DALI add the port list's Count for
                // the whole module, without looking at individual ports.
                summary.BacnetCount += (uint)modul.PortListMfc.Count;
              }
              break;
            case ModulTypes.Codesys:
              {
                summary.CodesysCount += (uint)modul.PortListMfc.Count;
              }
              break;
            case Modules.ModulTypes.OpcXml:
              {
                for (int xPort = 0; xPort < modul.PortListMfc.Values.Length; xPort++)
                {
                  OpcXmlPortMfc opcport = modul.PortListMfc.Values[xPort] as OpcXmlPortMfc;

                  if (opcport != null)
                  {
                    // FirmwareVersion is parsed for every connector, and a non-numeric value
                    // becomes 0. Example: "8" or "10" gives all = true, so every slot holding a
                    // connector counts. "7" or non-numeric text counts only wired or visualized
                    // connectors.
                    uint value = (uint)opcport.ConnectorList.Values.Count(x => x.GetPointIsRegistered((int.TryParse(Connect.SchemaMfc.FirmwareVersion, out int fw) ? fw : 0) >= 8) == true);
                    summary.OpcXmlCount += value;
                  }
                }
              }
              break;
            case ModulTypes.EnoceanESP3:
              {
                summary.EnoceanCount += (uint)modul.PortListMfc.Count;
              }
              break;
            case Modules.ModulTypes.EnoceanEVC:
              {
                // Counts only slots that hold an EnoceanPortMfc; null slots and other port types
                // are skipped.
                for (int xPort = 0; xPort < modul.PortListMfc.Values.Length; xPort++)
                {
                  EnoceanPortMfc port = modul.PortListMfc.Values[xPort] as EnoceanPortMfc;

                  if (port != null)
                  {
                    summary.EnoceanCount += 1;
                  }
                }
              }
              break;
            case Modules.ModulTypes.KNXIP:
            case Modules.ModulTypes.KNXUSB:
            case Modules.ModulTypes.KNXTinySerial:
              summary.KNXCount += (uint)modul.PortListMfc.Count;
              break;
            case Modules.ModulTypes.MBus:
              summary.MBusCount += (uint)modul.PortListMfc.Count;
              break;
            case Modules.ModulTypes.ModbusRTU:
            case Modules.ModulTypes.ModbusTCP:
              for (int xItem = 0; xItem < modul.PortListMfc.Values.Length; xItem++)
              {
                ModbusPortMfc modbus = modul.PortListMfc.Values[xItem] as ModbusPortMfc;

                if (modbus != null && modbus.IsBusMaster == false)
                {
                  summary.ModbusCount += (uint)modul.PortListMfc.Count;
                }
              }
              break;
            case Modules.ModulTypes.Dali:
              summary.DaliCount += (uint)modul.PortListMfc.Count;
              break;
            case Modules.ModulTypes.PhoenixAXLSERTD4PT1000:
            case Modules.ModulTypes.PhoenixAXLSEAI4I420:
            case Modules.ModulTypes.PhoenixAXLSEAI4U010:
            case Modules.ModulTypes.PhoenixAXLSERTD4PT100:
            case Modules.ModulTypes.PhoenixAXLSEAO4I420:
            case Modules.ModulTypes.PhoenixAXLSEAO4U010:
            case Modules.ModulTypes.PhoenixAXLSEDI161:
            case Modules.ModulTypes.PhoenixAXLSERS485:
            case Modules.ModulTypes.PhoenixAXLSEDO161:
            case Modules.ModulTypes.PhoenixAXLSECNT1:
            case Modules.ModulTypes.PhoenixAXLSESCA:
            case Modules.ModulTypes.PhoenixAXLFDI32:
            case Modules.ModulTypes.PhoenixAXLFRTD81F:
            case Modules.ModulTypes.PhoenixAXLFRTD41H:
            case Modules.ModulTypes.PhoenixAXLFRSUNI:
            case Modules.ModulTypes.PhoenixAXLFDI8DO81:
            case Modules.ModulTypes.PhoenixAXLFDI8DO83:
            case Modules.ModulTypes.PhoenixAXLFAI2AO2:
              // Each Phoenix module counts as one, whatever its ports. This list includes RS485
              // and RSUNI, which the newer switch counts as Modbus.
              summary.PhoenixCount += 1;
              break;
            case Modules.ModulTypes.Oblerio4DI:
            case Modules.ModulTypes.Oblerio8DI:
            case Modules.ModulTypes.Oblerio16DI:
            case Modules.ModulTypes.Oblerio2DIAlarm:
            case Modules.ModulTypes.Oblerio4AIRTD:
            case Modules.ModulTypes.Oblerio8AIRTD:
            case Modules.ModulTypes.Oblerio4AI420mA:
            case Modules.ModulTypes.Oblerio4AI010V:
            case Modules.ModulTypes.Oblerio3PowerMeasure:
            case Modules.ModulTypes.Oblerio3PowerMeasureNLM:
            case Modules.ModulTypes.Oblerio8AI420mA:
            case Modules.ModulTypes.Oblerio8AI010V:
            case Modules.ModulTypes.Oblerio2DO:
            case Modules.ModulTypes.Oblerio8DO:
            case Modules.ModulTypes.Oblerio2PWM:
            case Modules.ModulTypes.Oblerio16DO:
            case Modules.ModulTypes.Oblerio1DOR:
            case Modules.ModulTypes.Oblerio2AO010V:
            case Modules.ModulTypes.Oblerio2AO420mA:
            case Modules.ModulTypes.Oblerio8AO010V:
            case Modules.ModulTypes.OblerioDali:
            case Modules.ModulTypes.OblerioMBus:
            case Modules.ModulTypes.OblerioRS485:
            case Modules.ModulTypes.OblerioSMI:
            case Modules.ModulTypes.OblerioSMILoVo:
            case Modules.ModulTypes.OblerioSRCMain:
            case Modules.ModulTypes.OblerioSRCBlind:
            case Modules.ModulTypes.OblerioSRCLight:
            case Modules.ModulTypes.OblerioSRCEnocean:
            case Modules.ModulTypes.Oblerio1DII:
              // Each listed Oblerio module counts as one, including the Oblerio DALI, M-Bus, RS485 and
              // SMI variants.
              summary.OblerioCount += 1;
              break;
            case Modules.ModulTypes.Custom:
            case Modules.ModulTypes.CustomEthernet:
              // Custom and Snmp modules also count one per module, unlike the connector count they
              // get from the newer switch.
              summary.CustomCount += 1;
              break;
            case Modules.ModulTypes.Snmp:
              summary.SnmpCount += 1;
              break;
            default:
              break;
          }
        }
      }
    }
  }

  internal static class PointsExt
  {
    /// <summary>
    /// Whether a slot of a connector list counts as a point: an empty slot never does; a connector
    /// counts when it is wired or shown on the visualization, or always when all is set.
    /// </summary>
    internal static bool GetPointIsRegistered(this Connect.PortConnectorEntry entry, bool all = false)
    {
      // A null slot or a slot without a connector is rejected before all is checked, so even all =
      // true never counts it.
      if (entry == null || entry.Connector == null)
        return false;
      return all || entry.Connector.SinkConnectionsCount > 0 || entry.Connector.SourceConnectionsCount > 0
        || entry.Connector.IsUsedOnVisualization;
    }
  }
}
