/*
 * M-Bus enumerations for control fields, device types, measured quantities, function fields and
 * unit prefixes.
 */
namespace Lorralor.Assemble.Model.Communication.MBus
{
    public enum CFields : byte
    {
        /// <summary>
        /// CFMU and CF40 both equal 64, so they compare equal and ToString on 64 may print either
        /// name.
        /// </summary>
        CF4B = 75,
        CF5B = 91,
        CF6B = 107,
        CF7B = 123,
        CFMU = 64,
        CF40 = 0x40,
    }

    public enum DeviceTypes : byte
    {
        OTHER = 0,
        OIL = 1,
        ELECTRICITY = 2,
        GAS = 3,
        HEAT = 4,
        STEAM = 5,
        WARM_WATER = 6,
        WATER = 7,
        HEAT_COST_ALLOCATOR = 8,
    }

    public enum EnergyTypes : byte
    {
        Energy = 0,
        Volume = 1,
        Mass = 2,
        Runtime = 3,
        /// <summary>
        /// Runtime and OperatingTime share 3, so a value read back cannot tell which name was set.
        /// </summary>
        OperatingTime = 3,
        Power = 4,
        VolumeFlow = 5,
        VolumeFlowExternal = 6,
        MassFlow = 7,
        FlowTemperature = 8,
        ReturnTemperature = 9,
        TemperatureDifference = 10,
        ExternalTemperature = 11,
        Pressure = 12,
        Date = 13,
        DateTime = 14,
        Voltage = 15,
        Current = 16,
        FabricationNumber = 17,
        ModelVersion = 18,
        ParameterSetId = 19,
        HardwareVersion = 20,
        FirmwareVersion = 21,
    }

    public enum FunctionFields : byte
    {
        Actual = 0,
        Maximum = 1,
        Minimum = 2,
        Error = 3,
    }

    public enum Prefixes
    {
        /// <summary>
        /// Values are base-ten exponents, e.g. Kilo = 3 for 10^3, and Unknown = 255 lies outside
        /// that scale. The enum is int-backed so that it can hold negatives.
        /// </summary>
        Nano = -9,
        Micro = -6,
        Milli = -3,
        None = 0,
        Kilo = 3,
        Mega = 6,
        Unknown = 255,
    }
}
