/*
 * Creates ports of a given type, overloaded by owner: a function block yields a PortBaseMfc, a
 * module a BasicPortBaseMfc, each with a ushort address.
 */
namespace Lorralor.Assemble.Model.Common
{
    public interface IPortFactoryMfc
    {
        Lorralor.Assemble.Model.Ports.PortBaseMfc CreatePort(Lorralor.Assemble.Model.Ports.PortTypes portType, Lorralor.Assemble.Model.Connect.FunctionBlockMfc fb, ushort iFBAddress);
        Lorralor.Assemble.Model.Ports.BasicPortBaseMfc CreatePort(Lorralor.Assemble.Model.Ports.PortTypes portType, Lorralor.Assemble.Model.Modules.AnyModulMfc modul, ushort iMAddress);
    }
}
