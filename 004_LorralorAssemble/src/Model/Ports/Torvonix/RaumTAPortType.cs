/*
 * Room sensor kinds: None (0) or KTY10 (1), stored as bytes.
 */
namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    public enum RaumTAPortType : byte { None, KTY10 }
}
