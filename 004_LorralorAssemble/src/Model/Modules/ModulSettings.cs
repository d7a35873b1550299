using System;

namespace Lorralor.Assemble.Model.Modules
{
    /// <summary>
    /// Weitere Einstellungen eines Moduls (kombinierbar, als ulong serialisiert)
    /// </summary>
    [Flags]
    public enum ModulSettings : ulong
    {
        UseInputProcessImage = 1,
        UseOutputProcessImage = 2,
        IsAnalog = 4,
        IsRTD = 8,
        IsPhase = 16,
        IsImpuls = 32,
        IsDigital = 64,
    }
}
