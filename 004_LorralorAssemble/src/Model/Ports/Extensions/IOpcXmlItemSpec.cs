/*
 * Describes an OPC XML item: its path, name, count and data type.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public interface IOpcXmlItemSpec
    {
        string ItemPath { get; }
        string ItemName { get; }
        ushort ItemCount { get; }
        OpcXmlDataTypes ItemType { get; }
    }
}
