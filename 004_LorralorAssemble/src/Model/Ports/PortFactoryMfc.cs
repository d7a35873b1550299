/*
 * Builds a new port object for a given PortTypes value through a single switch in each overload.
 * The first overload attaches the port to a function block and covers every function-block port
 * type. The second attaches it to a module and accepts only 18 of those types, each of which also
 * appears in the first overload. The class keeps no state, so one instance can serve any number of
 * calls in any order. For PortTypes.Nayax both overloads return null, and any type they do not
 * list raises an InvalidCastException.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports.Database;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Torvonix;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Ports.Oblerio;
using Lorralor.Assemble.Model.Resources;

namespace Lorralor.Assemble.Model.Ports
{
    /// <summary>
    /// Provides functions to create Ports
    /// </summary>
    public class PortFactoryMfc : IPortFactoryMfc
    {
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public PortFactoryMfc() { }

        #endregion

        #region IPortFactory Members
        /// <summary>
        /// Creates Port by given portType
        /// </summary>
        /// <param name="portType">PortType</param>
        /// <param name="fb">Corresponding Function Block</param>
        /// <param name="iFBAddress">Function Block Address</param>
        public PortBaseMfc CreatePort(PortTypes portType, FunctionBlockMfc fb, ushort iFBAddress)
        {
            // This stays null only on the Nayax path, because every other listed case assigns a
            // port and the default case throws.
            PortBaseMfc port = null;

            // Every case passes fb and iFBAddress to the port constructor unchanged, so any checks
            // on a null block or an out-of-range address happen in the constructors.
            switch (portType)
            {
                case PortTypes.FunctionBlock:
                    port = new FunctionBlockPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Message:
                    port = new MessagePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.MinMax:
                    port = new MinMaxPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Boolean:
                    port = new BooleanPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.FlipFlop:
                    port = new FlipFlopPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Compare:
                    port = new ComparePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Compute:
                    port = new ComputePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Hysterese:
                    port = new HysteresePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Convert:
                    port = new ConvertPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Scale:
                    port = new ScalePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Date:
                    port = new DatePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Color:
                    port = new ColorPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Text:
                    port = new TextPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Delay:
                    port = new DelayPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Summary:
                    port = new SummaryPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.UpDownCounter:
                    port = new UpDownCounterPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Kwh:
                    port = new KwhPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Parameter:
                    port = new ParameterPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.NetRcv:
                    port = new NetRcvPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.NetSnd:
                    port = new NetSndPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.BusSlaveRcv:
                    port = new BusSlaveRcvPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.BusSlaveSnd:
                    port = new BusSlaveSndPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Switch:
                    port = new SwitchPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Emsel:
                    port = new EmselPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Mux:
                    port = new MuxPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Memory:
                    port = new MemoryPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Sine:
                    port = new SinePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Timer:
                    port = new TimerPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Event:
                    port = new EventPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.TimeRange:
                    port = new TimeRangePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Heating:
                    port = new HeatingPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Heatlin:
                    port = new HeatlinPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Heatout:
                    port = new HeatoutPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.History:
                    port = new HistoryPortMfc(fb, iFBAddress);
                    break;
                // Analog through Thermo, along with MBus, CustomProtocol, Sms, DundH, KNXIn and
                // KNXOut, are the types the module overload also accepts. These classes therefore
                // have a constructor for a function block and another for a module.
                case PortTypes.Analog:
                    port = new AnalogPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.FastDI:
                    port = new FastDIPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Impuls:
                    port = new ImpulsPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Wmz:
                    port = new WmzPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.RaumTA:
                    port = new RaumTAPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Phase:
                    port = new PhasePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.TimePhase:
                    port = new TimePhasePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Relais:
                    port = new RelaisPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.TimeRelais:
                    port = new TimeRelaisPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Temperature:
                    port = new TemperaturePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.TemperatureCustom:
                    // Here the class name puts Custom after Port, so a search for
                    // TemperatureCustomPortMfc finds nothing.
                    port = new TemperaturePortCustomMfc(fb, iFBAddress);
                    break;
                case PortTypes.Thermo:
                    port = new ThermoPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.CpuPID:
                    port = new CpuPIDPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.CpuPID010V:
                    port = new CpuPID010VPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.PID010V:
                    port = new PID010VPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Mixing:
                    port = new MixingPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Mixing2:
                    // Here the 2 comes after Port in the class name, unlike Cascade2PortMfc below,
                    // which keeps the enum's spelling.
                    port = new MixingPort2Mfc(fb, iFBAddress);
                    break;
                case PortTypes.Valve:
                    port = new ValvePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.PID:
                    port = new PIDPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Calc:
                    port = new CalcPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Cascade:
                    port = new CascadePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Cascade2:
                    port = new Cascade2PortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Priority:
                    port = new PriorityPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Jalousie:
                    port = new JalousiePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Licht:
                    port = new LichtPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.MBus:
                    port = new MBusPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.CustomProtocol:
                    port = new CustomProtocolPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Sms:
                    port = new SmsPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.DundH:
                    port = new DundHPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.SystemState:
                    port = new SystemStatePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.CardCheck:
                    port = new CardCheckPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Invoice:
                    port = new InvoicePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.ChargePoint:
                    port = new ChargePointPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.EnergyCommunity:
                    port = new EnergyCommunityPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Lan:
                    port = new LanPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Bacnet:
                    port = new BacnetPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Modbus:
                    port = new ModbusPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Codesys:
                    port = new CodesysPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.OpcXml:
                    port = new OpcXmlPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Snmp:
                    port = new SnmpPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Owm:
                    port = new OwmPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Roomi:
                    port = new RoomiPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.KNXIn:
                    port = new KNXInPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.KNXOut:
                    port = new KNXOutPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Enocean:
                    port = new EnoceanPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Bit:
                    port = new BitPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Sun:
                    port = new SunPortMfc(fb, iFBAddress);
                    break;
                // The Oblerio enum names map to class names without the prefix, so the enum and class
                // names differ for these three cases.
                case PortTypes.OblerioDali:
                    port = new DaliPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.OblerioThreePowerMeasure:
                    port = new ThreePowerMeasurePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.OblerioRBG:
                    port = new RBGPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Smi:
                    port = new SmiPortMfc(fb, iFBAddress);
                    break;
                case PortTypes.File:
                    port = new FilePortMfc(fb, iFBAddress);
                    break;
                case PortTypes.Plugin:
                    port = new PluginPortMfc(fb, iFBAddress);
                    break;
                // No port is built for this type, so the method returns null. Callers must handle
                // a null result and must not read it as a failure, since failures throw.
                case PortTypes.Nayax:
                    break;
                // The message is the resource text followed by portType.ToString(). For a named
                // member this is its name, and for a number cast to PortTypes with no matching
                // member it is the digits, for example 9999. Callers must catch
                // InvalidCastException, not ArgumentException.
                default:
                    throw new InvalidCastException(TextResourcesMfc.ks_error_portType + portType.ToString());
            }

            // Every call returns a new instance, because nothing is cached or shared between
            // calls.
            return port;
        }

        /// <summary>
        /// Builds a port for a module instead of a function block, using the same switch pattern.
        /// Many types the first overload accepts, such as PortTypes.Boolean or PortTypes.Bacnet,
        /// reach the default branch here and throw.
        /// </summary>
        public BasicPortBaseMfc CreatePort(PortTypes portType, AnyModulMfc modul, ushort iMAddress)
        {
            // This stays null only for Nayax, because each other case assigns and the default case
            // throws.
            BasicPortBaseMfc port = null;

            switch (portType)
            {
                // Each case hands modul and iMAddress to the class's module constructor, which
                // these classes have alongside their function-block constructor.
                case PortTypes.Analog:
                    port = new AnalogPortMfc(modul, iMAddress);
                    break;
                case PortTypes.FastDI:
                    port = new FastDIPortMfc(modul, iMAddress);
                    break;
                case PortTypes.Impuls:
                    port = new ImpulsPortMfc(modul, iMAddress);
                    break;
                case PortTypes.Wmz:
                    port = new WmzPortMfc(modul, iMAddress);
                    break;
                case PortTypes.RaumTA:
                    port = new RaumTAPortMfc(modul, iMAddress);
                    break;
                case PortTypes.Phase:
                    port = new PhasePortMfc(modul, iMAddress);
                    break;
                case PortTypes.TimePhase:
                    port = new TimePhasePortMfc(modul, iMAddress);
                    break;
                case PortTypes.Relais:
                    port = new RelaisPortMfc(modul, iMAddress);
                    break;
                case PortTypes.TimeRelais:
                    port = new TimeRelaisPortMfc(modul, iMAddress);
                    break;
                case PortTypes.Temperature:
                    port = new TemperaturePortMfc(modul, iMAddress);
                    break;
                case PortTypes.TemperatureCustom:
                    port = new TemperaturePortCustomMfc(modul, iMAddress);
                    break;
                case PortTypes.Thermo:
                    port = new ThermoPortMfc(modul, iMAddress);
                    break;
                case PortTypes.MBus:
                    port = new MBusPortMfc(modul, iMAddress);
                    break;
                case PortTypes.CustomProtocol:
                    port = new CustomProtocolPortMfc(modul, iMAddress);
                    break;
                case PortTypes.Sms:
                    port = new SmsPortMfc(modul, iMAddress);
                    break;
                case PortTypes.DundH:
                    port = new DundHPortMfc(modul, iMAddress);
                    break;
                case PortTypes.KNXIn:
                    port = new KNXInPortMfc(modul, iMAddress);
                    break;
                case PortTypes.KNXOut:
                    port = new KNXOutPortMfc(modul, iMAddress);
                    break;
                // As in the function-block overload, Nayax builds no port and yields null.
                case PortTypes.Nayax:
                    break;
                // Any type that only the function-block overload handles ends here, with the same
                // message format and exception type.
                default:
                    throw new InvalidCastException(TextResourcesMfc.ks_error_portType + portType.ToString());
            }

            // The returned object is new for each call and is typed as BasicPortBaseMfc, so
            // callers need a cast to reach members of the concrete port class.
            return port;
        }
        #endregion
    }
}
