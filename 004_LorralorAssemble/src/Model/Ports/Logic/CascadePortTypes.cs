/*
 * Cascade port kinds RUNTIME (0) and STEPS (1), stored as bytes.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum CascadePortTypes : byte { RUNTIME, STEPS }
}
