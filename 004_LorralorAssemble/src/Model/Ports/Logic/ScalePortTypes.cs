/*
 * Scale port kinds LINE (0) and VALUE (1), stored as bytes.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum ScalePortTypes : byte { LINE, VALUE }
}
