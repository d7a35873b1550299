/*
 * DALI addressing modes: short, group or broadcast, each as a command or as DAPC.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum AddressType { ShortAddressCmd, GroupAddressCmd, BcastAddressCmd, ShortAddressDapc, GroupAddressDapc, BcastAddressDapc }
}
