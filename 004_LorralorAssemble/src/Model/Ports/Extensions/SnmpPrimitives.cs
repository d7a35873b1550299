/*
 * Primitive marker 0x00 plus the SNMPv2 exception tags noSuchObject, noSuchInstance and
 * endOfMibView.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public enum SnmpPrimitives : byte
    {
        PRIMITIVE = 0x00,
        SMI_NOSUCHOBJECT = 0x80,
        SMI_NOSUCHINSTANCE = 0x81,
        SMI_ENDOFMIBVIEW = 0x82
    }
}
