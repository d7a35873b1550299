/*
 * Protocol identifiers for DALI messages; the high nibble picks the target family: 0, 1, 2 or 4.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    /// <summary>
    /// The low nibble is a message kind shared by the families: 3 configuration, 4 query, 5
    /// control, 6 database request, 7 state, 9 macro. For example, MacroTridonic 0x49 is family 4,
    /// kind 9.
    /// </summary>
    public enum ProtocolId { CommandGear=0x01, QueryCommandDevice=0x14, ConfigurationCommandDevice=0x13, ControlCommandDevice=0x15, VirtualGroupCommandGear=0x08, QueryCommandOsram=0x24, ConfigurationCommandOsram=0x23, ControlCommandOsram=0x25, QueryCommandTridonic=0x44, ConfigurationCommandTridonic=0x43, ControlCommandTridonic=0x45, MacroGear=0x09, MacroDevice=0x19, MacroOsram=0x29, MacroTridonic=0x49, StateDevice=0x17, StateTridonic=0x47, StateOsram=0x27, StateBus=0x07, RequestModuleDataBaseGear=0x06, RequestModuleDataBaseDevice=0x16, RequestModuleDataBaseOsram=0x26, RequestModuleDataBaseTridonic=0x46 }

}
