/*
 * Other BER tags: NULL, Opaque, SEQUENCE (0x30), BIT STRING, SET and the private class.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public enum SnmpInternTypes : byte {SMI_NULL = 0x05, SMI_OPAQUE =0x44, SMI_SEQUENCE = 0x30, BITSTRING = 0x03, SET = 0x11, PRIVATE = 0xC0 }
}
