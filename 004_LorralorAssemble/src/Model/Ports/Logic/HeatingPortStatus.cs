/*
 * Heating port status values, Inaktiv at 0 through Normalbetrieb at 5, stored as bytes.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum HeatingPortStatus : byte { Inaktiv, Direkt, Frostschutz, Abgeschaltet, EcoSchwelle, Normalbetrieb }
}
