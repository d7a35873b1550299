/*
 * Exposes a function block's mode as a settable single byte, 0 to 255.
 */
namespace Lorralor.Assemble.Model.Common
{
    public interface IFunctionBlockMfc
    {
        byte Modus { get; set; }
    }
}
