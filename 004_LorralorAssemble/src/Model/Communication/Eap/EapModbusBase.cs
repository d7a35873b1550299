/*
 * Reads and writes the ports of Eap I/O modules that all sit behind one Modbus unit address, where
 * each module is told apart only by its own block of registers. CreateIndexes gives each module a
 * 100-register block based on its rank by address. Every later call adds a per-type offset to that
 * block base, using the pin layout that GetEapModulPins derives from the module type. Ports of
 * type Modbus are handed to the base class, and all other ports go through branches that scale raw
 * register words by fixed factors. Read results pass through ConnectorValueSetInput and
 * CheckAndSetNull, so one failed read does not blank a value at once.
 */
namespace Lorralor.Assemble.Model.Communication.Eap
{
    using System;
    using System.Linq;
    using System.Threading;
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.Interfaces;
    using Lorralor.Assemble.Model.Communication.Modbus;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Modules;
    using Lorralor.Assemble.Model.Ports;
    using Lorralor.Assemble.Model.Ports.Torvonix;
    using Lorralor.Assemble.Model.Ports.Oblerio;
    using ModuleRegisters = System.UInt16;

    /// <summary>
    /// Basisklasse für Eap Module mit MODBUS oder D-Line im Eap Protokoll
    /// </summary>
    public class EapModbusBase : ModbusComPort
    {
        #region Variables

        /// <summary>
        /// Base register of each module, indexed by module address and filled by CreateIndexes. The
        /// 256 entries cover every byte-sized address. An entry that was never set stays 0, so
        /// lookups for unindexed modules land on absolute register numbers.
        /// </summary>
        private readonly ushort[] m_ModuleRegister = new ushort[256];

        /// <summary>
        /// Unit address passed to every read and write in this class. All modules share it and
        /// differ only by register block.
        /// </summary>
        protected byte MODBUS_GENERAL_COM_ADDRESS;

        #endregion Variables

        #region Constructor

        protected const byte MODBUS_GENERAL_BROADCAST_ADDRESS = 0;
        /// <summary>
        /// Size of one module's register block. The module at rank i (0-based, ordered by address)
        /// gets base 100*(i+1), so the first module uses 100, the second 200, and so on.
        /// </summary>
        protected const ushort MODBUS_MODULE_OFFSET = 100;

        protected const ushort MODBUS_IR_HW = 0;

        /// <summary>
        /// 16 Bit Version (Bit0-11...V01.12; Bit12...char; Bit13...char; Bit14-15...char)
        /// </summary>
        protected const ushort MODBUS_IR_SW = 1;

        protected const ushort MODBUS_COM_TIMEOUT = 30;

        /// <summary>
        /// Used as an absolute register number, not added to a module base. The same holds for
        /// MODBUS_ENABLE_DEFAULT. EnableConfiguration writes MODBUS_ENABLE_VALUE to both.
        /// </summary>
        protected const ushort MODBUS_ENABLE_CONFIG = 31;

        protected const ushort MODBUS_ENABLE_DEFAULT = 32;

        public const ushort MODBUS_ENABLE_VALUE = 4660;

        /// <summary>
        /// Offset of the input register whose bits hold the digital input states. Bit 0 is pin 1
        /// and bit n is pin n+1. GetPortValue reads it once and updates every DI port of the
        /// module.
        /// </summary>
        protected const ushort MODBUS_IR_DIG_IN = 2;

        protected const ushort MODBUS_IR_DIG_IN_MONOFLOP = 3;

        /// <summary>
        /// Register of first Analog Input
        /// </summary>
        protected const int MODBUS_IR_INPUT_BASE = 4;

        /// <summary>
        /// 16 Bit Word: bit0=DO1...bit5=DO6
        /// </summary>
        protected const ushort MODBUS_HR_DO = 0;

        /// <summary>
        /// Register of first Output
        /// </summary>
        protected const int MODBUS_HR_OUTPUT_BASE = 0;

        /// <summary>
        /// Erstes byte Counter1-32; 2. Byte Counter33-64; 3. Byte Counter65-96; 4. Byte Counter97-128
        /// </summary>
        protected const ushort MODBUS_HR_COUNTERS_RESET = 17;

        /// <summary>
        /// HR Register der PWM-DO's mit Möglichkeit min AUS / EIN    ...  1 ist Ein und 0 Aus;
        /// </summary>
        protected const ushort MODBUS_HR_PWM_SELECT = 34;

        /// <summary>
        /// Angabe des PWM Zyklus in Zehnteln einer Sekunde
        /// </summary>
        protected const ushort MODBUS_HR_PWM_PERIOD = 35;

        /// <summary>
        /// Offset of the per-pin configuration registers. SetPortConfig and GetPortConfig add
        /// MAddress and subtract the module's DI pin count. For example, base 200, pin 5 and 4 DI
        /// pins give register 200+35+5-4 = 236.
        /// </summary>
        protected const ushort MODBUS_HR_CONF_XC_BASE = 35;

        /// <summary>
        /// Offset of the input register whose bits tell which outputs the module reports as being
        /// in manual mode. The DO bits come first, then the AO bits.
        /// </summary>
        protected const ushort MODBUS_IR_HAND_MODUS = 50;

        /// <summary>
        /// Offset of the input register whose bits give the manual on/off state. It uses the same
        /// bit layout as MODBUS_IR_HAND_MODUS.
        /// </summary>
        protected const ushort MODBUS_IR_HAND_VALUE = 51;

        /// <summary>
        /// Offset of the first manual potentiometer register. AO pin k of the analog range is read
        /// from this offset plus k.
        /// </summary>
        protected const ushort MODBUS_IR_HAND_POTIS_BASE = 52;

        /// <summary>
        /// Cap for the PWM period. InitializeModul declares a local constant with the same name and
        /// value, and the local one is what that method uses.
        /// </summary>
        protected const ushort MAX_PWM_PERIOD = 48000;
        /// <summary>
        /// Raw registers are divided by these factors to get engineering values, and writes
        /// multiply by the matching factor. For example, a temperature raw 215 becomes 21.5, a PWM
        /// raw 5000 becomes 50, a voltage raw 7500 becomes 7.5, and a resistance raw 10850 becomes
        /// 1085.0.
        /// </summary>
        protected const ushort TEMP_FAKTOR = 10;
        protected const ushort PWM_FAKTOR = 100;
        protected const ushort VOLT_FAKTOR = 1000;
        protected const ushort AMP_FAKTOR = 1000;
        protected const ushort OHM_FAKTOR = 10;

        /// <summary>
        /// Equals ushort.MaxValue. GetUniversalConfigForType returns it to mean that no
        /// configuration register is written. GetPortConfig maps it back to ConfigType 0 when it is
        /// read from a temperature register.
        /// </summary>
        protected const ushort NO_CONFIG = 65535;
        /// <summary>
        /// Configuration code for an analog input in 0-10V mode. It is also the only code
        /// GetPortConfig accepts for Analog and FastDI ports.
        /// </summary>
        protected const ushort ANALOG_CONFIG_010V = 0;

        /// <summary>
        /// Raw input values that ReadInputRegisterChecked turns into NullReasons.NoInputSensor. The
        /// signed value applies to signed reads (RTD), the unsigned value to all other checked
        /// reads.
        /// </summary>
        protected const ushort EINGANG_MISSING_SIGNED = 8500;
        protected const ushort EINGANG_MISSING_UNSIGNED = 60000;

        /// <summary>
        /// Werte für Widerstand oder Potentiometer
        /// </summary>
        protected const ushort EINGANG_CONFIG_WIDERSTAND = 1;

        /// <summary>
        /// Werte für Temp Pt1000
        /// </summary>
        protected const ushort EINGANG_CONFIG_TEMP_PT1000 = 3;

        /// <summary>
        /// Temperature sensor configuration codes. GetUniversalConfigForType writes them, and
        /// GetPortConfig translates them back to port ConfigType numbers.
        /// </summary>
        protected const ushort EINGANG_CONFIG_TEMP_NI1000 = 4;
        protected const ushort EINGANG_CONFIG_TEMP_NI1000TK5000 = 5;
        protected const ushort EINGANG_CONFIG_TEMP_PT100 = 9;
        protected const int PWR_IR_PRO_PHASE = 2;
        protected const int PWR_IR_PRO_3PHASEN = 6;

        /// <summary>
        /// Chooses the configuration register scheme for a module type. OTHER means SetPortConfig
        /// writes no configuration register and GetPortConfig reads none.
        /// </summary>
        protected enum ModulConfigTypes { OTHER = 0, XI, NPTC }

        #endregion Constructor

        /// <summary>
        /// Get Base Register for Module Address
        /// </summary>
        /// <param name="modul"></param>
        /// <returns></returns>
        protected ModuleRegisters GetModuleBaseRegister(AnyModulMfc modul)
        {
            // Plain array lookup with no check. A module that CreateIndexes skipped (for example
            // one above ConstMfc.MaxModuleAddress) yields base 0.
            return m_ModuleRegister[modul.Address];
        }

        /// <summary>
        /// Must run before any port access, because every register number below is built from the
        /// bases assigned here.
        /// </summary>
        public override void CreateIndexes(CommunicationInterface interf)
        {
            // Sorting by address makes each module's rank, and therefore its block, depend on the
            // set of configured modules. Modules at addresses 3, 7 and 12 get bases 100, 200 and
            // 300. Adding a module at address 5 would move the module at 7 to 300.
            var modules = interf.Schema.ModulesMfc.Values.Where(x => x.Address <= ConstMfc.MaxModuleAddress).OrderBy(p => p.Address).ToArray();
            for (var i = 0; i < modules.Length; i++)
            {
                var m = modules[i];
                // Only entries of modules in the current schema are written. Other entries keep
                // whatever value they held before.
                m_ModuleRegister[m.Address] = (ushort)(MODBUS_MODULE_OFFSET * (i + 1));
            }
        }

        #region Public Methods

        /// <summary>
        /// Konfiguration einlesen + Defaultkonfiguration anwenden
        /// </summary>
        /// <returns></returns>
        protected ResultInfo EnableConfiguration()
        {
            // ri is never changed, so this method returns OK in every case. Failures surface only
            // as InitializePortError messages or debug log lines.
            ResultInfo ri = ResultInfo.OK;

            try
            {
                // Each of the two writes has its own try block. An exception while enabling the
                // configuration still lets the default-configuration write run.
                if (_modbus.WriteRegisterDouble(MODBUS_GENERAL_COM_ADDRESS, MODBUS_ENABLE_CONFIG, MODBUS_ENABLE_VALUE, Trace))
                {
                    if (Trace) MsgMfc.SendMessage(this, SystemMessageId.InitializePort, new string[] { $"EnableConfiguration" });
                }
                else
                {
                    MsgMfc.SendMessage(this, SystemMessageId.InitializePortError, new string[] { $"EnableConfiguration" });
                }
            }
            catch (Exception exc)
            {
                LogMfc.Debug($"EapModbusBase.EnableConfiguration: {exc.Message}");
            }

            try
            {
                if (_modbus.WriteRegisterDouble(MODBUS_GENERAL_COM_ADDRESS, MODBUS_ENABLE_DEFAULT, MODBUS_ENABLE_VALUE, Trace))
                {
                    if (Trace) MsgMfc.SendMessage(this, SystemMessageId.InitializePort, new string[] { $"EnableDefaultConfiguration" });
                }
                else
                {
                    MsgMfc.SendMessage(this, SystemMessageId.InitializePortError, new string[] { $"EnableDefaultConfiguration" });
                }
            }
            catch (Exception exc)
            {
                LogMfc.Debug($"EapModbusBase.EnableDefault: {exc.Message}");
            }
            return ri;
        }

        /// <summary>
        /// Only module types with a minimum PWM period (5715, 5717, 5722, 5723 and their manual
        /// variants above 5800) get any register writes here. For every other type, only the call
        /// to GetEapModulPins runs.
        /// </summary>
        public override ResultInfo InitializeModul(AnyModulMfc modul)
        {
            ResultInfo ri = ResultInfo.OK;
            const ushort MAX_PWM_PERIOD = 48000;

            try
            {
                var iModuleAddress = (ushort)modul.Address;
                if (Trace) LogMfc.Debug($"initializeModul: {((ModulTypes)modul.ModulType).ToString()} {iModuleAddress.ToString()}");

                GetEapModulPins(modul.ModulType, out int pinsDO, out int fromDOPin, out int pinsAO, out int fromAOPin, out int pinsDI, out bool manualMode, out int minPWMPeriod, out bool isPhase, out int pulsePinOffset);

                // If no Modbus client exists, the method returns OK without touching the module.
                if (_modbus == null) return ri;

                var baseReg = GetModuleBaseRegister(modul);

                if (minPWMPeriod > 0)
                {
                    // Builds the PWM select word. Each port at pin p ≤ pinsDO whose assignable
                    // type is exactly AOPWM marks bit p-1. For example, PWM ports on pins 1 and 3
                    // give mask 0x5, logged as 0x00000005.
                    long mask = 0;
                    foreach (var p in modul.PortListMfc.Values)
                    {
                        if (p != null && p.MAddress <= pinsDO && p is BasicPortBaseMfc && ((BasicPortBaseMfc)p).AssignablePortType == AssignablePortTypes.AOPWM)
                        {
                            Bits.SetBit(ref mask, p.MAddress - 1, true);
                        }
                    }

                    // The cast keeps the low 16 bits of the mask. That covers up to 16 DO pins,
                    // which is the largest pinsDO in GetEapModulPins.
                    if (_modbus.WriteRegisterDouble(MODBUS_GENERAL_COM_ADDRESS, (ushort)(baseReg + MODBUS_HR_PWM_SELECT), (ushort)mask, Trace))
                    {
                        if (Trace) MsgMfc.SendMessage(modul, SystemMessageId.InitializePort, new string[] { $"Initialisiere Eingänge PWM: 0x{mask.ToString("X8")}" });
                    }
                    else
                    {
                        MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, new string[] { $"Initialisiere Eingänge PWM: 0x{mask.ToString("X8")}" });
                    }

                    // The frequency comes from the module's PWMFrequenz setting. If the setting is
                    // missing, 1000 Hz is used and an InitializePortError message says so, but
                    // initialization continues.
                    var hz = 1000;
                    if (modul.Settings.ContainsKey(CustomSettingsType.PWMFrequenz))
                    {
                        hz = Convert.ToUInt16(modul.Settings[CustomSettingsType.PWMFrequenz]);
                    }
                    else
                    {
                        MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, new string[] { $"Keine PWM-Frequenz in ADC.dll definiert. Es wird die Standardfrequenz von 1000Hz verwendet." });
                    }
                    // Integer division, so the fraction is dropped. 1000 Hz gives 1, 200 Hz gives
                    // 5, and 3000 Hz gives 0. A setting of 0 Hz throws, and the catch below turns
                    // that into the returned result.
                    var iPwmPeriod = 1000 / hz;

                    // The result is clamped to the range [minPWMPeriod, 48000]. For example, type
                    // 5717 (min 4) at 1000 Hz gives 1, which is raised to 4. Type 5723 (min 100)
                    // always ends up at 100 or more.
                    if (iPwmPeriod > MAX_PWM_PERIOD) iPwmPeriod = MAX_PWM_PERIOD;
                    else if (iPwmPeriod < minPWMPeriod) iPwmPeriod = minPWMPeriod;
                    if (_modbus.WriteRegisterDouble(MODBUS_GENERAL_COM_ADDRESS, (ushort)(baseReg + MODBUS_HR_PWM_PERIOD), (ushort)iPwmPeriod, Trace))
                    {
                        if (Trace) MsgMfc.SendMessage(modul, SystemMessageId.InitializePort, new string[] { $"Initialisiere Eingänge PWM-Period: {iPwmPeriod}" });
                    }
                    else
                    {
                        MsgMfc.SendMessage(modul, SystemMessageId.InitializePortError, new string[] { $"Initialisiere Eingänge PWM-Period: {iPwmPeriod}" });
                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions from the setting conversion or from Modbus calls are folded into the
                // returned result rather than thrown.
                ri = ResultInfo.Add(ri, new ResultInfo(exc, new string[] { $"in EapModbus.InitializeModul on {_connectInfo.DetailName}" }));
            }

            return ri;
        }

        /// <summary>
        /// InitializeModul leaves nothing that needs to be undone here, so this always reports OK.
        /// </summary>
        public override ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }


        /// <summary>
        /// Sequence for non-Modbus ports: optionally write the pin's configuration register, reset
        /// the value register of input ports to 0, then reset the cached pin value. Exceptions are
        /// logged and returned as a result.
        /// </summary>
        public override ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            try
            {
                // A port without a module cannot be mapped to a register block. The returned
                // result carries the stop flag (true).
                if (port.Modul == null)
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { $"in EapModbus.SetPortConfig" }, true);
                }

                if (port.PortType == PortTypes.Modbus)
                {
                    return base.SetPortConfig(port);
                }

                var baseReg = GetModuleBaseRegister(port.Modul);
                GetEapModulPins(port.Modul.ModulType, out int pinsDO, out int fromDOPin, out int pinsAO, out int fromAOPin, out int pinsDI, out bool manualMode, out int minPWMPeriod, out bool isPhase, out int pulsePinOffset);

                // PID010V ports are rejected with an error result before anything is written to
                // the module.
                if (port.PortType == PortTypes.PID010V)
                {
                    return new ResultInfo(SystemMessageId.InitializePortError, new string[] { $"Für Eap-Modbus wird kein PID-Gerät benötigt, Einstellung des Ports ausgelassen" });
                }

                ResultInfo ri = ResultInfo.OK;

                // Only XI and NPTC module types have configuration registers. For other types,
                // this step is skipped entirely.
                var eApModulConfigType = GetEapAnalogModulConfigType((ModulTypes)port.Modul.ModulType);
                if (eApModulConfigType != ModulConfigTypes.OTHER)
                {
                    var config = GetUniversalConfigForType(port.PortType, port.ConfigType, eApModulConfigType);
                    // NO_CONFIG means this port type and ConfigType combination has no code, so
                    // the register is left unchanged.
                    if (config != NO_CONFIG)
                    {
                        var register = (ushort)(baseReg + MODBUS_HR_CONF_XC_BASE + port.MAddress - pinsDI);

                        if (!_modbus.WriteRegisterDouble(MODBUS_GENERAL_COM_ADDRESS, register, config, port.Trace || Trace))
                        {
                            ri = ResultInfo.Add(ri, new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"Set Modul adr {port.Modul.Address}, Config register {register}, config {config}" }));
                        }
                    }
                }

                // For input ports, the value register at base+MAddress gets 0 written through
                // SetModuleAnalogValue.
                if (port.Current.IsInput)
                {
                    ushort uiValueRegister = (ushort)(baseReg + port.MAddress);
                    ResultInfo.Add(ri, SetModuleAnalogValue(0, uiValueRegister, port.Trace || Trace));
                }
                // The pin value is reset only while no stop-level error has occurred. Input ports
                // then also call their own SetPortValue.
                if (ri.CanContinue)
                {
                    port.Current.PinValue = 0;
                    if (port.Current.IsInput)
                    {
                        port.SetPortValue();
                    }
                }

                return ri;
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc($"EapModbus.SetPortConfig on port {port.MAddress} with {port.ConfigType}", exc);
                return new ResultInfo(exc, new string[] { $"in EapModbus.SetPortConfig" });
            }
        }

        /// <summary>
        /// The open check comes before the try block and before the module check, so a closed
        /// client returns PortGetValueFailed even for ports without a module.
        /// </summary>
        public override ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            if (!_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { $"in EApModbus.GetPortConfig" });
            }

            ResultInfo ri = ResultInfo.OK;

            try
            {
                if (port.Modul == null)
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, true);
                }

                var baseReg = GetModuleBaseRegister(port.Modul);

                if (port.PortType == PortTypes.Modbus)
                {
                    return base.GetPortConfig(port);
                }

                var eApModulConfigType = GetEapAnalogModulConfigType((ModulTypes)port.Modul.ModulType);

                // For modules of scheme OTHER, nothing is read and OK is returned.
                if (eApModulConfigType != ModulConfigTypes.OTHER)
                {
                    // As in SetPortConfig, this register subtracts pinsDI, so reading and
                    // writing use the same offsets on modules with digital inputs.
                    GetEapModulPins(port.Modul.ModulType, out int pinsDO, out int fromDOPin, out int pinsAO, out int fromAOPin, out int pinsDI, out bool manualMode, out int minPWMPeriod, out bool isPhase, out int pulsePinOffset);
                    var ucRegister = (ushort)(GetModuleBaseRegister(port.Modul) + MODBUS_HR_CONF_XC_BASE + port.MAddress - pinsDI);
                    // Analog and FastDI ports accept only raw 0 (0-10V), which becomes ConfigType
                    // 1. Any other raw value is reported as not plausible. A failed read changes
                    // nothing and leaves the result OK.
                    if (port.PortType == PortTypes.Analog || port.PortType == PortTypes.FastDI)
                    {
                        var value = ReadHoldingRegister(ucRegister, port.Trace || Trace);
                        if (value.HasValue)
                        {
                            if ((int)value.Value == ANALOG_CONFIG_010V)
                            {
                                port.ConfigType = 1;
                            }
                            else
                            {
                                ri = ResultInfo.Add(ri, new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"Get configuration {value.ToString()} from module not plausible" }, true));
                            }
                        }
                    }
                    else if (port.PortType == PortTypes.Relais || port.PortType == PortTypes.TimeRelais)
                    {

                    }
                    else if (port.PortType == PortTypes.Temperature || port.PortType == PortTypes.TemperatureCustom)
                    {
                        // This reverses GetUniversalConfigForType. Because 52/54 both write 4 and
                        // 53/55 both write 5, reading back gives 52 or 53, never 54 or 55. A raw
                        // 65535 (NO_CONFIG) becomes ConfigType 0.
                        var value = ReadHoldingRegister(ucRegister, port.Trace || Trace);
                        if (value.HasValue)
                        {
                            switch ((int)value.Value)
                            {
                                case NO_CONFIG: { port.ConfigType = 0; break; }
                                case EINGANG_CONFIG_TEMP_PT1000: { port.ConfigType = 2; break; }
                                case EINGANG_CONFIG_TEMP_PT100: { port.ConfigType = 56; break; }
                                case EINGANG_CONFIG_WIDERSTAND: { port.ConfigType = 6; break; }
                                case EINGANG_CONFIG_TEMP_NI1000: { port.ConfigType = 52; break; }
                                case EINGANG_CONFIG_TEMP_NI1000TK5000: { port.ConfigType = 53; break; }
                                default: { ri = ResultInfo.Add(ri, new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"Get configuration {value.ToString()} from module not plausible" }, true)); break; }
                            }
                        }
                    }
                    else
                    {
                        // Any other port type on an XI or NPTC module is reported as an invalid
                        // port type.
                        ri = ResultInfo.Add(ri, new ResultInfo(SystemMessageId.InvalidPortType, new string[] { port.PortType.ToString() }, true));
                    }
                }

            }
            catch (Exception exc)
            {
                ri = ResultInfo.Add(ri, new ResultInfo(exc, new string[] { $"in EapModbus.GetPortConfig" }));
            }
            return ri;
        }

        /// <summary>
        /// Only Modbus-type ports have a mode to set. Every other port returns OK once the client
        /// is open and a module is present.
        /// </summary>
        public override ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            if (!_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { $"in EapModbus.SetPortMode" });
            }

            try
            {
                if (port.Modul == null)
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { $"in EapModbus.SetPortMode" }, true);
                }

                if (port.PortType == PortTypes.Modbus)
                {
                    return base.SetPortMode(port);
                }

                return ResultInfo.OK;
            }
            catch (Exception exc)
            {
                return new ResultInfo(exc, new string[] { $"in EapModbus.SetPortMode" });
            }
        }

        /// <summary>
        /// This mirrors SetPortMode: the real read happens only for Modbus-type ports, and every
        /// other port gets OK.
        /// </summary>
        public override ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            if (!_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { $"in EapModbus.GetPortMode" });
            }

            try
            {
                if (port.Modul == null)
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { $"EnableDefaultConfiguration" }, true);
                }

                if (port.PortType == PortTypes.Modbus)
                {
                    return base.GetPortMode(port);
                }

                return ResultInfo.OK;
            }
            catch (Exception exc)
            {
                return new ResultInfo(exc, new string[] { $"in EapModbus.GetPortMode" });
            }
        }

        /// <summary>
        /// Probes register block i by reading input register 100*i+1, which is the software version
        /// offset MODBUS_IR_SW inside the block. Index 0 reads register 1, index 1 reads register
        /// 101. Probing stops at the first read that does not yield a value above 0. The array
        /// always has 125 entries, and the ones after the stop point stay null.
        /// </summary>
        public override string[] GetAllModules()
        {
            string[] ids = new string[125];
            for (int i = 0; i < ids.Length; ++i)
            {
                var register = (ushort)(MODBUS_MODULE_OFFSET * i + (ushort)1);
                DoubleN value = ReadInputRegister(register, Trace);
                if (!value.HasValueGT0)
                {
                    break;
                }
                ids[i] = value.ToString();
            }
            return ids;
        }

        /// <summary>
        /// Writes the port's Current connector, the one GetPortValue(port) also reads.
        /// </summary>
        public override ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);
        }

        /// <summary>
        /// Steps: check the client and module, sync manual-mode states when the module supports it,
        /// refresh the value if ReadBeforeWrite is set, then write according to the output type.
        /// The DO, PWM and Phase outputs share one bit word at the module base. Analog outputs use
        /// their own registers.
        /// </summary>
        public override ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            if (_modbus == null || !_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { $"in EapModbus.SetPortValue" });
            }
            if (port.Modul == null)
            {
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { $"nach EapModbus.SetPortValue" }, true);
            }

            try
            {
                if (port.PortType == PortTypes.Modbus)
                {
                    return base.SetPortValue(port, connector);
                }

                GetEapModulPins(port.Modul.ModulType, out int pinsDO, out int fromDOPin, out int pinsAO, out int fromAOPin, out int pinsDI, out bool manualMode, out int minPWMPeriod, out bool isPhase, out int pulsePinOffset);

                var baseReg = GetModuleBaseRegister(port.Modul);
                // Manual-mode sync runs only for module types above 5800, only when this port
                // implements IManualModeMfc with manual mode active, and only when the module has
                // outputs. It updates every eligible port of the module, not only this one.
                if (manualMode)
                {
                    var handport = port as IManualModeMfc;
                    if (handport != null && handport.ManualModeIsActive && pinsDO + pinsAO > 0)
                    {
                        // TryEnter does not wait. If another thread holds the module lock, the
                        // manual sync is skipped for this call and the write below still goes
                        // ahead.
                        if (System.Threading.Monitor.TryEnter(port.Modul))
                        {
                            try
                            {
                                // Hand Modus prüfen
                                ushort handModeRegister = (ushort)(baseReg + MODBUS_IR_HAND_MODUS);
                                DoubleN modeInput = ReadInputRegister(handModeRegister, port.Trace || Trace);
                                if (modeInput.HasValue)
                                {
                                    // When the mode word is 0, the value register is not read and
                                    // the value stays 0. Every eligible port then gets
                                    // ManualModeStatus false.
                                    DoubleN valueInput = 0.0;
                                    if (modeInput.HasValueGT0)
                                    {
                                        var handValueRegister = (ushort)(baseReg + MODBUS_IR_HAND_VALUE);
                                        valueInput = ReadInputRegister(handValueRegister, port.Trace || Trace);
                                        if (!valueInput.HasValue)
                                        {
                                            LogMfc.Debug($"EapModbus.SetPortValue: Error set value on module {port.Modul.Address}. Read  register {handValueRegister}");
                                        }
                                    }

                                    if (valueInput.HasValue)
                                    {
                                        var mode = (short)modeInput.Value;
                                        var value = (short)valueInput.Value;
                                        if (pinsDO > 0)
                                        {
                                            // DO pins are numbered fromDOPin+1 through
                                            // fromDOPin+pinsDO, and bit 0 of the mode and value
                                            // words is the first DO pin. For example, type 5721
                                            // (fromDOPin 8, pinsDO 4) covers pins 9..12, and pin
                                            // 11 uses bit 2.
                                            var fromPin = (ushort)(fromDOPin + 1);
                                            var toPin = (ushort)(fromPin + pinsDO - 1);

                                            foreach (PortBaseMfc portTest in port.Modul.PortListMfc.Values)
                                            {
                                                if (portTest != null && portTest.MAddress >= fromPin && portTest.MAddress <= toPin)
                                                {
                                                    if (portTest is IManualModeMfc portHand && portHand.ManualModeIsActive)
                                                    {
                                                        if (portTest is BasicPortBaseMfc basePort)
                                                        {
                                                            if (basePort.AssignablePortType.HasFlag(AssignablePortTypes.DO)
                                                                || basePort.AssignablePortType.HasFlag(AssignablePortTypes.AOPWM)
                                                                || basePort.AssignablePortType.HasFlag(AssignablePortTypes.Phase))
                                                            {
                                                                var portBit = portTest.MAddress - fromPin;
                                                                portHand.ManualModeStatus = Bits.IsBitSet(mode, portBit);
                                                                if (portHand.ManualModeStatus)
                                                                {
                                                                    // An output in manual mode takes Max when its value
                                                                    // bit is set and Min when it is clear, mirroring the
                                                                    // module's manual state.
                                                                    var valueOfMode = Bits.IsBitSet(value, portBit) ? basePort.Current.Max : basePort.Current.Min;
                                                                    basePort.Current.SetValueFromPin(valueOfMode, basePort.ReadBeforeWrite);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        if (pinsAO > 0)
                                        {
                                            // AO bits follow the DO bits in the same words. For
                                            // example, type 5819 (base layout 5719: 2 DO,
                                            // fromAOPin 10, 2 AO) covers AO pins 11..12. Pin 12
                                            // uses bit 12-11+2 = 3 and potentiometer register
                                            // base+52+1.
                                            var fromPin = (ushort)(fromAOPin + 1);
                                            var toPin = (ushort)(fromPin + pinsAO - 1);
                                            var potiRegister = baseReg + MODBUS_IR_HAND_POTIS_BASE;

                                            foreach (PortBaseMfc portTest in port.Modul.PortListMfc.Values)
                                            {
                                                if (portTest != null && portTest.MAddress >= fromPin && portTest.MAddress <= toPin)
                                                {
                                                    if (portTest is IManualModeMfc portHand && portHand.ManualModeIsActive)
                                                    {
                                                        if (portTest is BasicPortBaseMfc basePort)
                                                        {
                                                            // Ports with DO, AOPWM or Phase flags are excluded
                                                            // here because the DO loop above already handled
                                                            // them.
                                                            if (!basePort.AssignablePortType.HasFlag(AssignablePortTypes.DO)
                                                                && !basePort.AssignablePortType.HasFlag(AssignablePortTypes.AOPWM)
                                                                && !basePort.AssignablePortType.HasFlag(AssignablePortTypes.Phase))
                                                            {
                                                                var portBit = portTest.MAddress - fromPin + pinsDO;
                                                                portHand.ManualModeStatus = Bits.IsBitSet(mode, portBit);
                                                                if (portHand.ManualModeStatus)
                                                                {
                                                                    if (Bits.IsBitSet(value, portBit))
                                                                    {
                                                                        var register = (ushort)(potiRegister + portBit - pinsDO);
                                                                        // The potentiometer register is read with the port's
                                                                        // own type scaling, so a 0-10V output receives the
                                                                        // raw value divided by 1000.
                                                                        ReadAnalogInputValue(basePort, register);
                                                                    }
                                                                    else
                                                                    {
                                                                        basePort.Current.SetValueFromPin(basePort.Current.Min, basePort.ReadBeforeWrite);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // If the mode register cannot be read, this is only logged,
                                    // and the write below proceeds with the port's current value.
                                    LogMfc.Debug($"EapModbus.SetPortValue: Error set value on module {port.Modul.Address}. Read  register {handModeRegister}");
                                }
                            }
                            finally
                            {
                                // The lock is released in finally, so an exception inside the
                                // manual sync cannot leave the module locked.
                                Monitor.Exit(port.Modul);
                            }
                        }
                    }
                }

                // The refresh overwrites the cached value before writing. A failed refresh is sent
                // as a message, but the write still happens.
                if (port.ReadBeforeWrite)
                {
                    var ri = GetPortValue(port);
                    if (!ri.CanContinue)
                    {
                        MsgMfc.SendResult(port, ri);
                    }
                }

                // A null value is written as the port's Min, so outputs without a value are
                // switched off.
                var dValue = port.Current.Value;
                if (!dValue.HasValue)
                {
                    dValue = port.Current.Min;
                }

                if (port.AssignablePortType.HasFlag(AssignablePortTypes.DO)
                    || port.AssignablePortType.HasFlag(AssignablePortTypes.AOPWM)
                    || port.AssignablePortType.HasFlag(AssignablePortTypes.Phase))
                {
                    // Outputs of these types must lie in the module's DO pin range. Any other pin
                    // is refused without a write.
                    var fromPin = (ushort)(fromDOPin + 1);
                    var toPin = (ushort)(fromPin + pinsDO - 1);
                    if (port.MAddress < fromPin || port.MAddress > toPin)
                    {
                        return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { $"in EapModbus.SetPortValue: falsche Pinnummer" });
                    }

                    var register = baseReg;

                    try
                    {
                        // The module keeps every DO state in one register, so the whole word is
                        // rebuilt. This port contributes its new value, and every other port in
                        // the range contributes its current value. A bit is set when the value is
                        // above Min. For example, pins 9..12 with pin 10 set to 1 and pin 12
                        // already at 1 (Min 0) give 0b1010 = 10.
                        long lgValue = 0;
                        foreach (PortBaseMfc p in port.Modul.PortListMfc.Values)
                        {
                            if (p != null && p.MAddress >= fromPin && p.MAddress <= toPin && p is BasicPortBaseMfc)
                            {
                                if (port == p && dValue > port.Current.Min)
                                {
                                    Bits.SetBit(ref lgValue, p.MAddress - fromPin, true);
                                }
                                else if (((BasicPortBaseMfc)p).Current.Value.HasValue && ((BasicPortBaseMfc)p).Current.Value.Value > ((BasicPortBaseMfc)p).Current.Min)
                                {
                                    Bits.SetBit(ref lgValue, p.MAddress - fromPin, true);
                                }
                            }
                        }

                        // PinValue is updated only after the module accepts the word. A rejected
                        // write returns PortSetValueFailed at once.
                        if (_modbus.WriteRegister(MODBUS_GENERAL_COM_ADDRESS, register, (ushort)lgValue, port.Trace || Trace))
                        {
                            port.Current.PinValue = dValue;
                        }
                        else
                        {
                            return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { $"EapModbus.SetPortValue failed {port.Modul.Address} at register {register}" });
                        }
                    }
                    catch (Exception exc)
                    {
                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"EapModbus.SetPortValue of {port.Modul.Address} at register {register}: {exc.Message}" });
                    }

                    // PWM and Phase outputs also need their duty value, which is written to
                    // base+MAddress times 100. For example, 37.5 becomes 3750. For the DO-only
                    // module types fromAOPin is 0, so this is the same register that GetPortValue
                    // reads back.
                    if (port.AssignablePortType.HasFlag(AssignablePortTypes.AOPWM) || port.AssignablePortType.HasFlag(AssignablePortTypes.Phase))
                    {
                        register = (ushort)(baseReg + port.MAddress);
                        ResultInfo ri1 = SetModuleAnalogValue((ushort)((double)(dValue * 100.0)), register, port.Trace || Trace);
                        if (ri1.CanContinue)
                        {
                            port.Current.PinValue = dValue;
                        }

                        if (port.Trace)
                        {
                            MsgMfc.SendMessage(port, SystemMessageId.CurrentPortValue, new string[] { $"{dValue}" });
                        }
                        return ri1;
                    }

                    return ResultInfo.OK;
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.AO010V))
                {
                    // The register is base+MAddress-fromAOPin and the value is volts times 1000.
                    // For example, on type 5716 (fromAOPin 4), pin 5 at 7.25 V writes 7250 to
                    // base+1.
                    var register = (ushort)(baseReg + port.MAddress - fromAOPin);
                    ResultInfo ri1 = SetModuleAnalogValue((ushort)((double)(dValue * 1000.0)), register, port.Trace || Trace);
                    if (ri1.CanContinue)
                    {
                        port.Current.PinValue = dValue;
                    }
                    if (port.Trace)
                    {
                        MsgMfc.SendMessage(port, SystemMessageId.CurrentPortValue, new string[] { $"{dValue}" });
                    }
                    return ri1;
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.AO420mA))
                {
                    // Same addressing as the 0-10V case. Milliamps are scaled by 1000, so 12.5 mA
                    // writes 12500.
                    var register = (ushort)(baseReg + port.MAddress - fromAOPin);
                    ResultInfo ri1 = SetModuleAnalogValue((ushort)((double)(dValue * 1000.0)), register, port.Trace || Trace);
                    if (ri1.CanContinue)
                    {
                        port.Current.PinValue = dValue;
                    }
                    if (port.Trace)
                    {
                        MsgMfc.SendMessage(port, SystemMessageId.CurrentPortValue, new string[] { $"{dValue}" });
                    }
                    return ri1;
                }

                // No DO, PWM, Phase or analog output flag matched, so this port type cannot be
                // written on an Eap module.
                LogMfc.Debug($"EapModbus.SetPortValue on port {port.MAddress}, type {port.AssignablePortType}, value {dValue}");
                return new ResultInfo(SystemMessageId.InvalidPortType, new string[] { port.AssignablePortType.ToString() });
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc($"EapModbus.SetPortValue on port {port.MAddress}", exc);
                return new ResultInfo(exc, new string[] { $"in EapModbus.SetPortValue khkj" });
            }
        }

        /// <summary>
        /// Wraps one WriteRegisterDouble call with the extra argument 100. A false result becomes
        /// ComPortCommandError, and success returns OK.
        /// </summary>
        private ResultInfo SetModuleAnalogValue(ushort value, ushort register, bool trace)
        {
            var ri = ResultInfo.OK;
            if (!this._modbus.WriteRegisterDouble(this.MODBUS_GENERAL_COM_ADDRESS, register, value, trace, 100))
            {
                ri = ResultInfo.Add(ri, new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"SetModuleAnalogValue {register} with value {value}" }));
            }
            return ri;
        }

        /// <summary>
        /// Reads into the port's Current connector, matching SetPortValue(port).
        /// </summary>
        public override ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            return GetPortValue(port, port.Current);
        }

        public override ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            if (_modbus == null || !_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { $"in EapModbus.GetPortValue" });
            }
            if (port.Modul == null)
            {
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { $"EnableDefaultConfiguration" }, true);
            }

            if (port.PortType == PortTypes.Modbus)
            {
                return base.GetPortValue(port, connector);
            }
            var baseReg = GetModuleBaseRegister(port.Modul);
            GetEapModulPins(port.Modul.ModulType, out int pinsDO, out int fromDOPin, out int pinsAO, out int fromAOPin, out int pinsDI, out bool manualMode, out int minPWMPeriod, out bool isPhase, out int pulsePinOffset);
            // Each branch assigns ri. For a port type that matches no branch, null is what the
            // caller receives, and the catch replaces null with OK before adding the exception.
            ResultInfo ri = null;
            try
            {
                if (port.AssignablePortType.HasFlag(AssignablePortTypes.DI))
                {
                    ri = ResultInfo.OK;
                    // DI pins are numbered 1..pinsDI. A higher pin cannot be a digital input on
                    // this module type.
                    if (port.MAddress > pinsDI)
                    {
                        return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { $"Falsche PinZahl für gewählten Porttyp" });
                    }
                    var register = (ushort)(baseReg + MODBUS_IR_DIG_IN);
                    try
                    {
                        // One read of the DI word updates every DI-range port of the module. For
                        // example, raw 0x0005 sets pins 1 and 3 to Max and the rest to Min.
                        DoubleN doubleValue = ReadInputRegister(register, port.Trace || Trace);
                        if (doubleValue.HasValue)
                        {
                            short intValue = (short)(double)doubleValue;
                            ushort fromPin = 1;
                            ushort toPin = (ushort)(fromPin + pinsDI - 1);

                            foreach (PortBaseMfc portTest in port.Modul.PortListMfc.Values)
                            {
                                if (portTest != null && portTest.MAddress >= fromPin && portTest.MAddress <= toPin)
                                {
                                    if (portTest is BasicPortBaseMfc portTestBasic)
                                    {
                                        var portBit = portTest.MAddress - fromPin;
                                        var valueOfMode = Bits.IsBitSet(intValue, portBit) ? portTestBasic.Current.Max : portTestBasic.Current.Min;
                                        portTestBasic.Current.SetValueFromPin(valueOfMode, portTestBasic.ReadBeforeWrite);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The InputNotConnected result is added only on the first failure in a
                            // row; while NullReason is already NoInputResult, it is not repeated.
                            // CheckAndSetNull then decides whether the value actually becomes
                            // null.
                            if (port.Current.NullReason != NullReasons.NoInputResult)
                            {
                                ResultInfo riAdd = new ResultInfo(SystemMessageId.InputNotConnected, true);
                                ri = ResultInfo.Add(ri, riAdd);
                            }
                            CheckAndSetNull(port.Current, NullReasons.NoInputResult, port.ReadBeforeWrite);
                        }
                    }
                    catch (Exception expc)
                    {
                        ResultInfo riAdd = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"EapModbus.GetPortValue on submodule {port.Modul.Address} at register {register}" });
                        ri = ResultInfo.Add(ri, riAdd);
                        CheckAndSetNull(port.Current, NullReasons.CommunicationError, port.ReadBeforeWrite);
                    }
                    return ri;
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.AI010V)
                    || port.AssignablePortType.HasFlag(AssignablePortTypes.RTD)
                    || port.AssignablePortType.HasFlag(AssignablePortTypes.Resistence)
                    || port.AssignablePortType.HasFlag(AssignablePortTypes.AI420mA))
                {
                    // Analog inputs follow the DI pins, so their registers start at input offset 4
                    // for the first pin after the DI range. For example, type 5719 (4 DI) pin 5
                    // reads base+4, and a module without DI reads base+4 for pin 1.
                    var register = (ushort)(baseReg + MODBUS_IR_INPUT_BASE + port.MAddress - 1 - pinsDI);
                    ri = ReadAnalogInputValue(port, register);
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.DO))
                {
                    ri = ResultInfo.OK;
                    // The DO state word lives in the holding register at the module base
                    // (MODBUS_HR_DO is 0). Reading it refreshes every DO-range port, as in the DI
                    // branch.
                    var register = baseReg;
                    try
                    {
                        DoubleN doubleValue = ReadHoldingRegister(register, port.Trace || Trace);
                        if (doubleValue.HasValue)
                        {
                            short intValue = (short)(double)doubleValue;
                            ushort fromPin = (ushort)(fromDOPin + 1);
                            ushort toPin = (ushort)(fromPin + pinsDO - 1);

                            foreach (PortBaseMfc portTest in port.Modul.PortListMfc.Values)
                            {
                                if (portTest != null && portTest.MAddress >= fromPin && portTest.MAddress <= toPin)
                                {
                                    if (portTest is BasicPortBaseMfc portTestBasic)
                                    {
                                        var portBit = portTest.MAddress - fromPin;
                                        var valueOfMode = Bits.IsBitSet(intValue, portBit) ? portTestBasic.Current.Max : portTestBasic.Current.Min;
                                        portTestBasic.Current.SetValueFromPin(valueOfMode, portTestBasic.ReadBeforeWrite);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (port.Current.NullReason != NullReasons.NoInputResult)
                            {
                                ResultInfo riAdd = new ResultInfo(SystemMessageId.InputNotConnected, true);
                                ri = ResultInfo.Add(ri, riAdd);
                            }
                            CheckAndSetNull(port.Current, NullReasons.NoInputResult, port.ReadBeforeWrite);
                        }
                    }
                    catch (Exception exc)
                    {
                        ResultInfo riAdd = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"EapModbus.GetPortValue on submodule {port.Modul.Address} at register {register}" });
                        ri = ResultInfo.Add(ri, riAdd);
                        CheckAndSetNull(port.Current, NullReasons.CommunicationError, port.ReadBeforeWrite);
                    }
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.Impuls))
                {
                    // Counter registers follow the analog inputs. pulsePinOffset shifts them past
                    // inputs used for other purposes. For example, type 5719 pin 1 reads
                    // base+4+0+4 = base+8.
                    var register = (ushort)(baseReg + MODBUS_IR_INPUT_BASE + port.MAddress - 1 + pulsePinOffset);
                    ri = ReadAnalogInputValue(port, register);
                    if (ri.CanContinue)
                    {
                        var mtC_PortImpuls = (ImpulsPortMfc)port;
                        // A reset is requested when the Reset connector sits at its Max. The
                        // counter bit (MAddress-1) is written only after the reset register has
                        // been cleared to 0. Pin 3 writes 4. Resetted becomes true only if both
                        // writes succeed.
                        if (mtC_PortImpuls.Reset.Value == mtC_PortImpuls.Reset.Max)
                        {
                            var registerReset = (ushort)(baseReg + MODBUS_HR_COUNTERS_RESET);
                            long mask = 0;
                            var rii = _modbus.WriteRegister(MODBUS_GENERAL_COM_ADDRESS, registerReset, (ushort)mask, port.Trace || Trace);
                            if (rii)
                            {
                                Bits.SetBit(ref mask, mtC_PortImpuls.MAddress - 1, true);
                                Thread.Sleep(10);
                                rii = _modbus.WriteRegister(MODBUS_GENERAL_COM_ADDRESS, registerReset, (ushort)mask, port.Trace || Trace);
                            }
                            if (rii)
                            {
                                mtC_PortImpuls.Resetted = rii;
                            }
                        }
                    }
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.AO010V)
                    || port.AssignablePortType.HasFlag(AssignablePortTypes.AO420mA)
                    || port.AssignablePortType.HasFlag(AssignablePortTypes.AOPWM)
                    || port.AssignablePortType.HasFlag(AssignablePortTypes.Phase))
                {
                    // Output ports are read back from the holding register they were written to,
                    // then scaled by ReadAnalogHoldingValue.
                    var register = (ushort)(baseReg + port.MAddress - fromAOPin);
                    ri = ReadAnalogHoldingValue(port, register);
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.PowerMeasure))
                {
                    {
                        ri = ResultInfo.OK;
                        var index = (port.MAddress - 1) * 2;
                        var UReg = (ushort)(baseReg + 4 + index);
                        var IReg = (ushort)(UReg + 6);
                        var WReg = (ushort)(IReg + 6);
                        var WhBReg = (ushort)(WReg + 6 + 2);
                        var WhLReg = (ushort)(WhBReg + 6);
                        var U = ReadInputFloat(UReg, port.Trace || Trace);
                        var I = ReadInputFloat(IReg, port.Trace || Trace);
                        var W = ReadInputFloat(WReg, port.Trace || Trace);
                        var WhB = ReadInputFloat(WhBReg, port.Trace || Trace);
                        var WhL = ReadInputFloat(WhLReg, port.Trace || Trace);
                        DoubleN S, Q, PF;
                        // S = U·I, Q = √(S² − W²) and PF = W/S. For example, 230 V, 2 A and 400 W
                        // give S 460, Q ≈ 227.2 and PF ≈ 0.87. If a read fails, the derived values
                        // become NullReasons.Error.
                        if (U.HasValue && I.HasValue)
                        {
                            S = (DoubleN)(U.Value * I.Value);
                            if (W.HasValue)
                            {
                                Q = Math.Sqrt(S.Value * S.Value - W.Value * W.Value);
                                PF = W.Value / S.Value;
                            }
                            else
                            {
                                Q = PF = NullReasons.Error;
                            }
                        }
                        else
                        {
                            S = Q = PF = NullReasons.Error;
                        }

                        // Only ThreePowerMeasurePortMfc ports receive these values, each in its
                        // own sub-connector. This branch does not set port.Current.
                        var phasePort = port as ThreePowerMeasurePortMfc;
                        if (phasePort != null)
                        {
                            phasePort.Spannung.Value = (DoubleN)U.Value;
                            phasePort.Strom.Value = (DoubleN)I.Value;
                            phasePort.Wirkleistung.Value = (DoubleN)W.Value;
                            phasePort.Scheinleistung.Value = (DoubleN)S.Value;
                            phasePort.Blindleistung.Value = (DoubleN)Q.Value;
                            phasePort.Leistungsfaktor.Value = (DoubleN)PF.Value;
                            phasePort.WirkenergieBezug.Value = (DoubleN)WhB.Value;
                            phasePort.WirkenergieLieferung.Value = (DoubleN)WhL.Value;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                if (ri == null)
                {
                    ri = ResultInfo.OK;
                }
                ri = ResultInfo.Add(ri, new ResultInfo(exc, new string[] { $"in EapModbus.GetPortValue" }));
            }

            // With trace on, the resulting value is reported even when the read failed.
            if (port.Trace)
            {
                MsgMfc.SendMessage(port, SystemMessageId.CurrentPortValue, new string[] { port.Current.Value.ToString() });
            }
            return ri;
        }
        /// <summary>
        /// Reads two input registers as one float, low register first. Any exception is logged and
        /// becomes NullReasons.Error instead of propagating.
        /// </summary>
        protected DoubleN ReadInputFloat(ushort inputRegister, bool trace)
        {
            try
            {
                return _modbus.ReadDouble(MODBUS_GENERAL_COM_ADDRESS, inputRegister, ReadFunctions.F4_Read_Input_Registers, 2, trace, DataTypes.Float, false, ByteOrders.Low_Reg_High_Byte);
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc($"EapModbus.ReadInputFloat on register {inputRegister}", exc);
                return NullReasons.Error;
            }
        }
        /// <summary>
        /// Single unsigned input register. Exceptions become NullReasons.Error.
        /// </summary>
        protected DoubleN ReadInputRegister(ushort inputRegister, bool trace)
        {
            try
            {
                return _modbus.ReadDouble(MODBUS_GENERAL_COM_ADDRESS, inputRegister, ReadFunctions.F4_Read_Input_Registers, 1, trace, DataTypes.Register, false, ByteOrders.Low_Reg_High_Byte);
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc($"EapModbus.ReadInputRegister on register {inputRegister}", exc);
                return NullReasons.Error;
            }
        }
        /// <summary>
        /// Like ReadInputRegister, but it can read signed values and maps the module's no-sensor
        /// marker to NoInputSensor.
        /// </summary>
        protected DoubleN ReadInputRegisterChecked(ushort inputRegister, bool signed, bool trace)
        {
            try
            {
                DoubleN value = _modbus.ReadDouble(MODBUS_GENERAL_COM_ADDRESS, inputRegister, ReadFunctions.F4_Read_Input_Registers, 1, trace, DataTypes.Register, signed, ByteOrders.Low_Reg_High_Byte);
                if (value.HasValue)
                {
                    // && binds tighter than ||, so the test is (signed and 8500) or (unsigned and
                    // 60000).
                    if (signed && value.Value == EINGANG_MISSING_SIGNED || !signed && value == EINGANG_MISSING_UNSIGNED)
                    {
                        return NullReasons.NoInputSensor; // Fehlerwert vom AIP100, Eingang nicht angeschlossen
                    }
                    return value;
                }
                // A read with no value is reported as CommunicationError, whatever null reason the
                // client returned.
                return NullReasons.CommunicationError;
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc($"EapModbus.ReadInputRegister on register {inputRegister}", exc);
                return NullReasons.Error;
            }
        }

        /// <summary>
        /// Reads a single unsigned holding register. Exceptions become NullReasons.Error.
        /// </summary>
        protected DoubleN ReadHoldingRegister(ushort holdingRegister, bool trace)
        {
            try
            {
                return _modbus.ReadDouble(MODBUS_GENERAL_COM_ADDRESS, holdingRegister, ReadFunctions.F3_Read_Holding_Registers, 1, trace, DataTypes.Register, false, ByteOrders.Low_Reg_High_Byte);
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc($"EapModbus.ReadHoldingRegister on register {holdingRegister}", exc);
                return NullReasons.Error;
            }
        }

        /// <summary>
        /// Liest einen Spannungswert zwischen 0.000V und 10V aus dem Holding-Register
        /// </summary>
        /// <param name="analogHoldingRegister"></param>
        /// <returns></returns>
        protected ResultInfo ReadAnalogHoldingValue(BasicPortBaseMfc port, ushort analogHoldingRegister)
        {
            // The scaling depends on the output type: 0-10V divides by 1000 (7250 → 7.25 V),
            // 4-20mA divides by 1000, and PWM or Phase divides by 100.
            ResultInfo ri = ResultInfo.OK;
            try
            {
                DoubleN value = ReadHoldingRegister(analogHoldingRegister, port.Trace || Trace);
                if (value.HasValue)
                {
                    if (port.AssignablePortType.HasFlag(AssignablePortTypes.AO010V))
                    {
                        ri = ConnectorValueSetInput(port.Current, value.Value / VOLT_FAKTOR, ri, port.ReadBeforeWrite, null);
                    }
                    else if (port.AssignablePortType.HasFlag(AssignablePortTypes.AO420mA))
                    {
                        ri = ConnectorValueSetInput(port.Current, value.Value / AMP_FAKTOR, ri, port.ReadBeforeWrite, null);
                    }
                    else if (port.AssignablePortType.HasFlag(AssignablePortTypes.AOPWM) || port.AssignablePortType.HasFlag(AssignablePortTypes.Phase))
                    {
                        ri = ConnectorValueSetInput(port.Current, value.Value / PWM_FAKTOR, ri, port.ReadBeforeWrite, null);
                    }
                }
                else
                {
                    // An unreadable register is treated as NoInputSensor, and CheckAndSetNull
                    // applies the two-step null rule.
                    CheckAndSetNull(port.Current, NullReasons.NoInputSensor, port.ReadBeforeWrite);
                }
            }
            catch (Exception exc)
            {
                // An exception replaces the whole result and counts as a communication failure for
                // the null rule.
                ri = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"EapModbus.ReadAnalogHoldingValue on submodule {port.Modul.Address} at register {analogHoldingRegister}" });
                CheckAndSetNull(port.Current, NullReasons.CommunicationError, port.ReadBeforeWrite);
            }
            return ri;
        }

        /// <summary>
        /// Liest einen Spannungswert zwischen 0.000V und 10V aus dem Eingangs-Register
        /// </summary>
        /// <param name="analogInRegister"></param>
        /// <returns></returns>
        protected ResultInfo ReadAnalogInputValue(BasicPortBaseMfc port, ushort analogInRegister)
        {
            // Branches are tested in order: RTD, Resistence, 0-10V, AI 4-20mA, AO 4-20mA,
            // PWM/Phase, then Impuls. A port carrying several flags is handled by the first branch
            // that matches.
            ResultInfo ri = ResultInfo.OK;
            try
            {
                if (port.AssignablePortType.HasFlag(AssignablePortTypes.RTD))
                {
                    // The read is signed so that temperatures below zero work. For example, raw
                    // -55 becomes -5.5 before the port's Kalibri offset is added.
                    DoubleN value = ReadInputRegisterChecked(analogInRegister, true, port.Trace || Trace);
                    if (value.HasValue)
                    {
                        if (port is TemperaturePortMfc portReal)
                        {
                            ri = ConnectorValueSetInput(port.Current, value.Value / TEMP_FAKTOR, ri, port.ReadBeforeWrite, portReal.Kalibri.Value);
                        }
                        else if (port is MixingPortMfc portMixing)
                        {
                            ri = ConnectorValueSetInput(port.Current, value.Value / TEMP_FAKTOR, ri, port.ReadBeforeWrite, portMixing.Kalibri.Value);
                        }
                        else
                        {
                            // Other port classes with the RTD flag get no value here. This is only
                            // logged.
                            LogMfc.Debug($"EapModbus.ReadAnalogInputValue, class not temperature or mixing port, on {port.MAddress} with {port.ConfigType}");
                        }
                    }
                    else
                    {
                        CheckAndSetNull(port.Current, value.NullReason, port.ReadBeforeWrite);
                    }
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.Resistence))
                {
                    DoubleN value = ReadInputRegisterChecked(analogInRegister, false, port.Trace || Trace);
                    if (value.HasValue)
                    {
                        // A raw 65535 here means no resistance sensor is connected.
                        if (value.Value == ushort.MaxValue)
                        {
                            CheckAndSetNull(port.Current, NullReasons.NoInputSensor, port.ReadBeforeWrite);
                        }
                        else
                        {
                            var valueToSet = value.Value / OHM_FAKTOR;
                            // Plain temperature ports receive the resistance in ohms unchanged.
                            if (port.PortType == PortTypes.Temperature)
                            {
                                ri = ConnectorValueSetInput(port.Current, valueToSet, ri, port.ReadBeforeWrite, null);
                            }
                            else if (port is TemperaturePortCustomMfc mtc_custom_port)
                            {
                                // A scale list needs at least two points to convert ohms. With
                                // fewer, the value becomes SensorNotValid.
                                if (mtc_custom_port.ScaleList.Count > 1)
                                {
                                    DoubleN doubleValue = mtc_custom_port.ScaleList.ConvertLine(valueToSet, port.Current.DecimalPlaces);
                                    if (port.Trace)
                                    {
                                        MsgMfc.SendTraceMessage(this, $"EapModbusBase.ReadAnalogPort calculated of port {port.MAddress}: {doubleValue.Value.ToString()}. Resistance was {valueToSet}");
                                    }

                                    DoubleN offsetValue = mtc_custom_port.Kalibri.Value;
                                    if (offsetValue != null && offsetValue.HasValue)
                                    {
                                        doubleValue += offsetValue.Value;
                                    }

                                    // Custom temperature ports use a strict Min/Max check without
                                    // the out-of-range tolerances that ConnectorValueSetInput
                                    // allows.
                                    if (doubleValue < port.Current.Min || doubleValue > port.Current.Max)
                                    {
                                        port.Current.SetValueFromPin(NullReasons.OutOfRange, port.ReadBeforeWrite);
                                        ri = ResultInfo.Add(ri, new ResultInfo(SystemMessageId.ValueOutOfRange, new string[] { doubleValue.ToString(), port.GetModulInfo() }, true));
                                    }
                                    else
                                    {
                                        port.Current.SetValueFromPin(doubleValue, port.ReadBeforeWrite);
                                    }
                                }
                                else
                                {
                                    port.Current.SetValueFromPin(NullReasons.SensorNotValid, port.ReadBeforeWrite);
                                }
                            }
                            else
                            {
                                LogMfc.Debug($"EapModbus.ReadAnalogInputValue, class not custom temperature port, on {port.MAddress} with {port.ConfigType}");
                            }
                        }
                    }
                    else
                    {
                        CheckAndSetNull(port.Current, value.NullReason, port.ReadBeforeWrite);
                    }
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.AI010V) || port.AssignablePortType.HasFlag(AssignablePortTypes.AO010V))
                {
                    DoubleN value = ReadInputRegisterChecked(analogInRegister, false, port.Trace || Trace);
                    if (value.HasValue)
                    {
                        ri = ConnectorValueSetInput(port.Current, value.Value / VOLT_FAKTOR, ri, port.ReadBeforeWrite, null);
                    }
                    else
                    {
                        CheckAndSetNull(port.Current, value.NullReason, port.ReadBeforeWrite);
                    }
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.AI420mA))
                {
                    DoubleN value = ReadInputRegisterChecked(analogInRegister, false, port.Trace || Trace);
                    if (value.HasValue)
                    {
                        // A raw 0 on a 4-20mA input is treated as no sensor connected rather than
                        // as a reading.
                        if (value.Value == 0)
                        {
                            CheckAndSetNull(port.Current, NullReasons.NoInputSensor, port.ReadBeforeWrite);
                        }
                        else
                        {
                            ri = ConnectorValueSetInput(port.Current, value.Value / AMP_FAKTOR, ri, port.ReadBeforeWrite, null);
                        }
                    }
                    else
                    {
                        CheckAndSetNull(port.Current, value.NullReason, port.ReadBeforeWrite);
                    }
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.AO420mA))
                {
                    DoubleN value = ReadInputRegisterChecked(analogInRegister, false, port.Trace || Trace);
                    if (value.HasValue)
                    {
                        ri = ConnectorValueSetInput(port.Current, value.Value / AMP_FAKTOR, ri, port.ReadBeforeWrite, null);
                    }
                    else
                    {
                        CheckAndSetNull(port.Current, value.NullReason, port.ReadBeforeWrite);
                    }
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.AOPWM) || port.AssignablePortType.HasFlag(AssignablePortTypes.Phase))
                {
                    DoubleN value = ReadInputRegisterChecked(analogInRegister, false, port.Trace || Trace);
                    if (value.HasValue)
                    {
                        ri = ConnectorValueSetInput(port.Current, value.Value / PWM_FAKTOR, ri, port.ReadBeforeWrite, null);
                    }
                    else
                    {
                        CheckAndSetNull(port.Current, value.NullReason, port.ReadBeforeWrite);
                    }
                }
                else if (port.AssignablePortType.HasFlag(AssignablePortTypes.Impuls))
                {
                    DoubleN value = ReadInputRegisterChecked(analogInRegister, false, port.Trace || Trace);
                    if (value.HasValue)
                    {
                        // The reported count is the amount above TotStart. For example, raw 1500
                        // with TotStart 1200 gives 300. If TotStart has no value or is not
                        // exceeded, Current is left unchanged, but Total_Impulse still receives
                        // the raw count.
                        var pcon = (ImpulsPortMfc)port;
                        if (pcon.TotStart.Value.HasValue && value.Value > pcon.TotStart.Value.Value)
                        {
                            var valueToSet = value.Value - pcon.TotStart.Value.Value;
                            ri = ConnectorValueSetInput(port.Current, valueToSet, ri, port.ReadBeforeWrite, null);
                        }
                        pcon.Total_Impulse(ri, value.Value);
                    }
                    else
                    {
                        CheckAndSetNull(port.Current, value.NullReason, port.ReadBeforeWrite);
                    }
                }
            }
            catch (Exception exc)
            {
                // An exception replaces the result and counts as a communication failure for the
                // null rule.
                ri = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"EapModbus.ReadAnalogInputValue on submodule {port.Modul.Address} at register {analogInRegister}" });
                CheckAndSetNull(port.Current, NullReasons.CommunicationError, port.ReadBeforeWrite);
            }
            return ri;
        }

        /// <summary>
        /// Applies the calibration offset, then checks the range. An in-range value is stored. A
        /// value just outside Min/Max but within the port's tolerance is clamped. A value beyond
        /// the tolerance becomes OutOfRange and adds a ValueOutOfRange result. For example, with
        /// Max 10 and tolerance up 0.5, 10.3 is stored as 10, while 10.7 is out of range.
        /// </summary>
        protected ResultInfo ConnectorValueSetInput(PortConnector pcon, double dValue, ResultInfo ri, bool bReadBeforeWrite, DoubleN dKalibri)
        {
            // When an earlier step already demands a stop, no value is stored and the connector
            // goes through the null rule instead.
            if (ri.MustStop)
            {
                CheckAndSetNull(pcon, NullReasons.CommunicationError, bReadBeforeWrite);
                return ri;
            }
            if (dKalibri != null && dKalibri.HasValue)
            {
                dValue += dKalibri.Value;
            }

            if (dValue < pcon.Min || dValue > pcon.Max)
            {
                if (dValue < pcon.Min - pcon.Port.OutOfRangeToleranceDown || dValue > pcon.Max + pcon.Port.OutOfRangeToleranceUp)
                {
                    CheckAndSetNull(pcon, NullReasons.OutOfRange, bReadBeforeWrite);
                    ResultInfo riAdd = new ResultInfo(SystemMessageId.ValueOutOfRange, new string[] { dValue.ToString(), pcon.Port.GetModulInfo() }, true);
                    ri = ResultInfo.Add(ri, riAdd);
                }
                else if (dValue < pcon.Min)
                {
                    // Clearing SetNull after a good or clamped value restarts the two-step null
                    // rule in CheckAndSetNull.
                    pcon.SetNull = false;
                    dValue = pcon.Min;
                    pcon.SetValueFromPin(dValue, bReadBeforeWrite);
                }
                else if (dValue > pcon.Max)
                {
                    pcon.SetNull = false;
                    dValue = pcon.Max;
                    pcon.SetValueFromPin(dValue, bReadBeforeWrite);
                }
            }
            else
            {
                pcon.SetValueFromPin(dValue, bReadBeforeWrite);
                pcon.SetNull = false;
            }
            return ri;
        }

        /// <summary>
        /// Two failures in a row are needed before a value becomes null. The first only arms
        /// SetNull and keeps the last value. The second stores the null reason.
        /// </summary>
        protected static void CheckAndSetNull(PortConnector pcon, NullReasons nullReason, bool bReadBeforeWrite)
        {
            if (pcon.SetNull)
            {
                pcon.SetValueFromPin((DoubleN)nullReason, bReadBeforeWrite);
            }
            else
            {
                pcon.SetNull = true;
            }
        }

        /// <summary>
        /// All outputs start at zero or false, so a type that is not listed yields an empty layout.
        /// pinsDI, pinsDO and pinsAO are pin counts, while fromDOPin and fromAOPin are the number
        /// of pins before each range.
        /// </summary>
        protected static void GetEapModulPins(ushort modulType, out int pinsDO, out int fromDOPin, out int pinsAO, out int fromAOPin, out int pinsDI,
            out bool manualMode, out int minPwmPeriod, out bool isPhase, out int pulsePinOffset)
        {
            pinsDO = 0;
            pinsAO = 0;
            pinsDI = 0;
            pulsePinOffset = 0;
            fromDOPin = 0;
            fromAOPin = 0;
            minPwmPeriod = 0;
            isPhase = false;
            const ushort HandMode = 100;

            // Types above 5800 are manual-mode variants laid out like the type 100 lower. For
            // example, 5819 yields manualMode true and the 5719 layout.
            if (modulType > 5800)
            {
                manualMode = true;
                modulType -= HandMode;
            }
            else
            {
                manualMode = false;
            }

            switch (modulType)
            {
                case 5710: pinsDI = 16; break;
                // Pins 1..8 are DI and pins 9..12 are DO.
                case 5721:
                    {
                        fromDOPin = 8;
                        pinsDI = 8;
                        pinsDO = 4;
                        break;
                    }
                // Pins 1..4 are DI and pins 9..10 are DO. The AO range starts after pin 10 (pins
                // 11..12). Counter registers are shifted by 4.
                case 5719:
                    {
                        pulsePinOffset = 4;
                        fromDOPin = 8;
                        fromAOPin = 10;
                        pinsDI = 4;
                        pinsAO = 2;
                        pinsDO = 2;
                        break;
                    }
                case 5724: pinsDO = 4; break;
                case 5714: pinsDO = 6; break;
                case 5713:
                case 5725: pinsDO = 8; break;
                case 5715:
                // These types also enable PWM setup in InitializeModul, with the given minimum
                // period.
                case 5722: pinsDO = 8; minPwmPeriod = 1; break;
                case 5717: pinsDO = 16; minPwmPeriod = 4; break;
                case 5723: pinsDO = 8; minPwmPeriod = 100; isPhase = true; break;
                // The AO pins follow 4 leading pins (5..8 here, 9..12 for type 5712). For type
                // 5718 they start at pin 1.
                case 5716: fromAOPin = 4; pinsAO = 4; break;
                case 5712: fromAOPin = 8; pinsAO = 4; break;
                case 5718: pinsAO = 8; break;
                // All of these types have 8 digital inputs on pins 1..8 and no outputs.
                case 5700:
                case 5701:
                case 5702:
                case 5703:
                case 5704:
                case 5705:
                case 5706:
                case 5707:
                case 5708:
                case 5709:
                case 5711:
                case 5720:
                    pinsDI = 8; break;

            }
        }

        /// <summary>
        /// returns configuration value for EAP,
        /// dependent on configtype of port and modul type (ethernet or modbus)
        /// </summary>
        protected ushort GetUniversalConfigForType(PortTypes portType, byte configType, ModulConfigTypes modulConfigType)
        {
            // Returns NO_CONFIG whenever no code applies, so callers skip the write. NPTC modules
            // have no Analog/FastDI case, so those ports always get NO_CONFIG there.
            ushort retValue = NO_CONFIG;
            switch (modulConfigType)
            {
                case ModulConfigTypes.XI:
                    {
                        if (portType == PortTypes.Analog || portType == PortTypes.FastDI)
                        {
                            // ConfigType 1 and 2 both select 0-10V. GetPortConfig reports this as
                            // 1.
                            if (configType == 1)
                            {
                                retValue = ANALOG_CONFIG_010V;
                            }
                            else if (configType == 2)
                            {
                                retValue = ANALOG_CONFIG_010V;
                            }
                        }
                        else if (portType == PortTypes.Temperature || portType == PortTypes.TemperatureCustom
                            || portType == PortTypes.Impuls || portType == PortTypes.Wmz || portType == PortTypes.Mixing)
                        {
                            switch (configType)
                            {
                                // Port ConfigType numbers map to module sensor codes. For example,
                                // 2 maps to Pt1000, 56 to Pt100, and both 52 and 54 map to Ni1000.
                                case 6: retValue = EINGANG_CONFIG_WIDERSTAND; break;
                                case 2: retValue = EINGANG_CONFIG_TEMP_PT1000; break;
                                case 56: retValue = EINGANG_CONFIG_TEMP_PT100; break;
                                case 52:
                                case 54: retValue = EINGANG_CONFIG_TEMP_NI1000; break;
                                case 53:
                                case 55: retValue = EINGANG_CONFIG_TEMP_NI1000TK5000; break;
                            }
                        }
                        break;
                    }
                case ModulConfigTypes.NPTC:
                    {
                        if (portType == PortTypes.Temperature || portType == PortTypes.TemperatureCustom
                            || portType == PortTypes.Impuls || portType == PortTypes.Wmz || portType == PortTypes.Mixing)
                        {
                            switch (configType)
                            {
                                case 6: retValue = EINGANG_CONFIG_WIDERSTAND; break;
                                case 2: retValue = EINGANG_CONFIG_TEMP_PT1000; break;
                                case 56: retValue = EINGANG_CONFIG_TEMP_PT100; break;
                                case 52:
                                case 54: retValue = EINGANG_CONFIG_TEMP_NI1000; break;
                                case 53:
                                case 55: retValue = EINGANG_CONFIG_TEMP_NI1000TK5000; break;
                            }
                        }
                        break;
                    }
            }

            return retValue;
        }

        protected ModulConfigTypes GetEapAnalogModulConfigType(ModulTypes modulType)
        {
            // The _H variants share the configuration scheme of their base types. Every type not
            // listed gets OTHER, which turns off configuration register access.
            ModulConfigTypes configReg = ModulConfigTypes.OTHER;
            switch (modulType)
            {
                case ModulTypes.Eap2020E16XI:
                case ModulTypes.Eap2020E8XI4AO:
                case ModulTypes.Eap2020E4DI4XI2AO2DO:
                case ModulTypes.Eap2020E8XI4AO_H:
                case ModulTypes.Eap2020E4DI4XI2AO2DO_H:
                    configReg = ModulConfigTypes.XI; break;
                case ModulTypes.Eap2020E16NPTC: configReg = ModulConfigTypes.NPTC; break;
            }

            return configReg;
        }
        #endregion Methods
    }
}
