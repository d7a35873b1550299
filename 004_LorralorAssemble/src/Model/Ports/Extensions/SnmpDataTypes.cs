/*
 * BER tag bytes of SNMP value types; 0x40 to 0x46 are application-class tags.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public enum SnmpDataTypes : byte { SMI_BOOLEAN = 0x01, SMI_INTEGER = 0x02, SMI_STRING = 0x04, SMI_OBJECTID = 0x06, SMI_IPADDRESS = 0x40, SMI_COUNTER32 = 0x41, SMI_GAUGE32 = 0x42, SMI_TIMETICKS = 0x43, SMI_COUNTER64 = 0x46 }
}
