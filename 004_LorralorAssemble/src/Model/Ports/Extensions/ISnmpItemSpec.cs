/*
 * Identifies an SNMP item by path and its expected SMI type.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public interface ISnmpItemSpec
    {
        string ItemPath { get; }
        SnmpDataTypes ItemType { get; }
    }
}
