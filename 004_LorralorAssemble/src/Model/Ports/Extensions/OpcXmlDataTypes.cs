/*
 * Value types an OPC XML item can carry, numbered 0 through 12.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public enum OpcXmlDataTypes : byte { String, Boolean, Byte, Sbyte, Short, Ushort, Integer, Uint, Long, Ulong, Float, Double, Decimal }
}
