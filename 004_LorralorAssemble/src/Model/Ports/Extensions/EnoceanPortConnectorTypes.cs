/*
 * Numeric codes for what an EnOcean port connector carries, for the labels of its numbers,
 * switches and fixed values, and for the unit and display figure that apply. Also defines the
 * value sets for presence, handle position and fan speed. The enums have explicit gaps, so the
 * written numbers, not declaration order, fix each value.
 */
using System.Linq;
using Lorralor.Assemble.Model.Extensions;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Measured quantities sit at 0 to 31, event kinds at 103 to 107 and list-style kinds at 201 to
    /// 220. Betriebsarten is 201 even though it is declared after FixedName (206).
    /// </summary>
    public enum EnoceanPortConnectorTypes : byte { Unknown = 0, Simultan = 1, Power = 2, RadonActivity = 3, Dust10 = 4, Dust2 = 5, Dust1 = 6, Humidity = 7, Temperature = 8, RoomTemperature = 9, SupplyVoltage = 10, Position = 11, Barometer = 12, Illumination = 13, Counter = 14, Total = 15, Current = 16, Tariff = 17, COConcentration = 18, CO2Concentration = 19, SunElevation = 20, SunAzimuth = 21, SolarRadiation = 22, WindSpeed = 23, Dawn = 24, SunWest = 25, SunSouth = 26, SunEast = 27, Latitude = 28, Longitude = 29, Number = 30, TimeStamp = 31, Button = 103, Motion = 104, Occupancy = 105, EventTriggered = 107, Switch = 204, Identifications = 205, FixedName = 206, Betriebsarten = 201, Modes = 202, ErrorCodes = 203, HandlePositions = 210, BatteryLevels = 211, DayNights = 212, Rainings = 213, Vibrations = 214, Locations = 215, ButtonUps = 216, EnergyBowStates = 217, Fanspeeds = 218,Presence = 219, FigureTypes = 220 }

    #region Names
    /// <summary>
    /// SetPoint = 7 leaves 6 unnamed; TemperatureTiming is 5 and BaseForVisu ends at 11.
    /// </summary>
    public enum NumberNames : byte { Standard, SetPointSteps, FanLevels, PresenceLevels, TriggerTempDiff, TemperatureTiming, SetPoint = 7, Percent, PPM, SetPointLimit, BaseForVisu }
    /// <summary>
    /// The enum is ushort-backed, and 6 and 11 are skipped. ResetMeasurementP is 7, Timer1 is 13,
    /// and the run ends with PowerFailure at 29.
    /// </summary>
    public enum FixedNames : ushort { None, StatusTimer, ResetMeasurementE, MeasurementDeltaE, MaxTimeE, MinTimeE, ResetMeasurementP = 7, MeasurementDeltaP, MaxTimeP, MinTimeP, TaughtInDevices = 12, Timer1, Timer2, Timer3, OverCurrentShutDown, ResetOverCurrentShutdown, LocalControlConfig, UiMode, PowerFailureDetection, DefaultState, DimmModus, Status, Energy, Power, LocalControlStatus, OverCurrent, ErrorLevel, PowerFailure }
    public enum SwitchNames : byte { Standard, UserNotofication, Window, DewPoint, Cooling, Heating }

    /// <summary>
    /// Numbering starts at 1, so 0 has no name; Humidity is 16.
    /// </summary>
    public enum FigureTypes : byte { RoomC = 1, RoomF, NominalC, NominalF, DeltaC, DeltaF, DeltaG, Time24, TimeAM, TimePM, DateDM, DateMD, Illumination, Percent, PPM, Humidity }
    #endregion

    #region Units
    /// <summary>
    /// There are gaps at 10-14, 21, 29-100 and 104-109. HPA is 15, Gramm 22, Lookup 101 and OnOff
    /// 110, with Current last at 118.
    /// </summary>
    public enum EnoceanPortConnectorUnits : byte { NONE, DegreeCelsius, LUX, Percent, PPB, PPM, Volt, WATT, BqPerM3,MygPerM3, HPA= 15, KWh, M3,LperSec,  Counter, CntPerSec, Gramm = 22, Degree, WattPerM2, KLX, MperSec, Seconds, Minutes, Lookup = 101, TypedLookup, UserLookup, OnOff = 110, OpenClose, Warning, No2, Volume, Speed, Light, Voltage, Current }

    /// <summary>
    /// No member is 0, so a default Presence value matches none of them.
    /// </summary>
    public enum Presence : int { Present = 1, NotPresent = 2, NightTimeReduction = 3, }
    public enum HandlePositions : int { Closed = 0, Tilt = 1, Open = 2 }
    /// <summary>
    /// SpeedN is N + 1, e.g. Speed3 is 4; Auto is 0 and Off is 7.
    /// </summary>
    public enum Fanspeeds : int { Auto = 0, Speed0 = 1, Speed1 = 2, Speed2 = 3, Speed3 = 4, Speed4 = 5, Speed5 = 6, Off = 7 }
    #endregion
}
