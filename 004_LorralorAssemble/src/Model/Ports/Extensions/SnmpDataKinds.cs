/*
 * BER identifier bits: class in the top two bits, constructed at 0x20; SEQUENCE is tag 0x10.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public enum SnmpDataKinds : byte  { UNIVERSAL = 0x00, SEQUENCE = 0x10, CONSTRUCTOR = 0x20, APPLICATION = 0x40, CONTEXT = 0x80 }
}
