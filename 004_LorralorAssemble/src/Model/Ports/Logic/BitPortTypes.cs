/*
 * Direction of a bit port: INPUT is 0 and OUTPUT is 1.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum BitPortTypes : byte { INPUT, OUTPUT } 
}
