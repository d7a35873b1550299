namespace Lorralor.Assemble.Model.Modules
{
    /// <summary>
    /// Modultypen der Klemmen am Beckhoff Buskoppler (Vergleich mit AnyModulMfc.ModulType), in der Reihenfolge ihrer ersten Verwendung
    /// </summary>
    public static class ModulTypeClient
    {
        public const ushort CounterModul = 1;
        public const ushort DigitalInOutRedundanzModul = 2;
        public const ushort DigitalInOutRedundanzSafetyModul = 3;
        public const ushort SafetyRelaysModul = 4;
        public const ushort SafetyDigitalInputModul = 5;
        public const ushort SafetyDigitalInputModulTriple = 6;
        public const ushort DigitalInOutRedundanzModulSafetyDoubleChannel = 7;
        public const ushort SafetyScannerAndSafetyRelaysModul = 8;
    }
}
