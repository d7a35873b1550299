/*
 * Contract for a channel that reports availability and sends visualization data packs.
 */
namespace Lorralor.Assemble.Model.Common
{
    public interface ICommunication
    {
        bool IsAvailable { get; }
        bool SendVisualizationPack(Lorralor.Assemble.Model.Communication.DataPack visualizationPack);
    }
}
