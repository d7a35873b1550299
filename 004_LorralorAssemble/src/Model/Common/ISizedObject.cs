/*
 * Contract for objects that report a size as a signed 32-bit integer.
 */
namespace Lorralor.Assemble.Model.Common
{
    public interface ISizedObject
    {
        int Size { get; }
    }
}
