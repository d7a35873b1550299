/*
 * Outcome of a module scan: NoError is 0, and the three failure kinds follow.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum ScanResult { NoError, GeneralError, InvalidPosition, OtherModuleAtPosition }
}
