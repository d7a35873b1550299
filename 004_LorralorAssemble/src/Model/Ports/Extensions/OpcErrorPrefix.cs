/*
 * Two-character prefixes that set OPC success codes apart from error codes.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public static class OpcErrorPrefix
    {
        public const string Success = "S_";
        public const string Error = "E_";

    }
}
