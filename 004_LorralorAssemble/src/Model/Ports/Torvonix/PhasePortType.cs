/*
 * Phase control kinds Phasenanschnitt (0) and Wellenpaket (1), stored as bytes.
 */
namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    public enum PhasePortType : byte { Phasenanschnitt, Wellenpaket }
}
