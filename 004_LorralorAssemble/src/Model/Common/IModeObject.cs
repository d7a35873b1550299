/*
 * Contract for objects told of a mode change, given values and an integer mode.
 */
namespace Lorralor.Assemble.Model.Common
{
    public interface IModeObject
    {
        void DoModeChanged(object oValues, int iModus);
        void SignalModeChanged();
    }
}
