using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Modules;

namespace Lorralor.Assemble.Model.PHOENIX
{
    /// <summary>
    /// Link between a configured module and its TIC description.
    /// </summary>
    public static class LinkModul
    {
        /// <summary>
        /// The module's TIC parameter as set for the module (Custom1): "baud,databits,parity,stopbits"
        /// for a serial module, the device's IP address for a controller, empty for I/O modules.
        /// </summary>
        public static string GetTicFilename(AnyModulMfc modul, bool trace)
        {
            string parameter = modul.Custom1 ?? string.Empty;
            if (trace)
                LogMfc.Debug("LinkModul " + modul.Address + ": " + parameter);
            return parameter;
        }
    }
}
