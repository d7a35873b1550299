/*
 * Turns a GraficsContentTypes value into a new instance of the matching visualization control,
 * taking some classes from the Dynamic namespace and others from the Static namespace. One static
 * method does all the work, and the class keeps no state. Callers receive an object and must cast
 * it themselves. They must also handle null, which comes back for None, for values without a case,
 * and when a constructor throws.
 */
namespace Lorralor.Assemble.View.Visualization.Grafics
{
    public class GraficsContentFactory
    {
        /// <summary>
        /// The constructor sets nothing; CreateContent is static, so no instance is needed to use
        /// the factory.
        /// </summary>
        public GraficsContentFactory()
        {
        }

        /// <summary>
        /// Each call builds a new object, so two calls with the same type give two separate
        /// controls; nothing is cached or shared between calls. The return type is object, so the
        /// caller casts to the control type or interface it expects.
        /// </summary>
        public static object CreateContent(GraficsContentTypes type)
        {
            // The try covers every constructor call. If one throws, the exception is dropped and
            // control falls through to the null return below, so the caller cannot tell a failed
            // construction from an unknown type.
            try
            {
                switch (type)
                {
                    // Each case returns at once, so case order has no effect and nothing falls
                    // through from one type to the next.
                    case GraficsContentTypes.Counter:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Counter();
                    case GraficsContentTypes.HeatPump:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.HeatPump();
                    case GraficsContentTypes.mASensor:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.mASensor();
                    case GraficsContentTypes.Mixer:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Mixer();
                    // The enum name and the class name differ here: CpuPid builds CpuPidValues.
                    case GraficsContentTypes.CpuPid:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.CpuPidValues();
                    case GraficsContentTypes.PhasePump:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.PhasePump();
                    case GraficsContentTypes.Pump:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Pump();
                    case GraficsContentTypes.RadiationSensor:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.RadiationSensor();
                    case GraficsContentTypes.Release:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Release();
                    case GraficsContentTypes.Alarm:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Alarm();
                    case GraficsContentTypes.SensorValueBoxV3:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.SensorValueBoxV3();
                    case GraficsContentTypes.ValueDisplay:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.ValueDisplay();
                    case GraficsContentTypes.SensorValueBox:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.SensorValueBox();
                    case GraficsContentTypes.SensorValueBoxV2:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.SensorValueBoxV2();
                    case GraficsContentTypes.Modus:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Modus();
                    case GraficsContentTypes.ValueButton:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.ValueButton();
                    case GraficsContentTypes.ValueArea:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.ValueArea();
                    case GraficsContentTypes.ValuePolygon:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.ValuePolygon();
                    case GraficsContentTypes.StreamingSensor:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.StreamingSensor();
                    case GraficsContentTypes.DigitalSensor:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.DigitalSensor();
                    case GraficsContentTypes.DirectSwitch:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.DirectSwitch();
                    case GraficsContentTypes.SwitchValve:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.SwitchValve();
                    case GraficsContentTypes.TemperaturSensor:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.TemperaturSensor();
                    case GraficsContentTypes.Timer:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Timer();
                    case GraficsContentTypes.VoltSensor:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.VoltSensor();
                    // The symbol cases, LinkButton and TextControl build Static classes, while
                    // Interlock after them goes back to Dynamic, so check the namespace of each
                    // case when adding a type.
                    case GraficsContentTypes.TemperaturSensorSymbol:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Static.TemperaturSensorSymbol();
                    case GraficsContentTypes.RadiationSensorSymbol:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Static.RadiationSensorSymbol();
                    case GraficsContentTypes.VoltSensorSymbol:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Static.VoltSensorSymbol();
                    case GraficsContentTypes.mASensorSymbol:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Static.mASensorSymbol();
                    case GraficsContentTypes.LinkButton:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Static.LinkButton();
                    case GraficsContentTypes.TextControl:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Static.TextControl();
                    case GraficsContentTypes.Interlock:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Interlock();
                    case GraficsContentTypes.Ventilator:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Ventilator();
                    case GraficsContentTypes.Pressure:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Pressure();
                    case GraficsContentTypes.Flap:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Flap();
                    // Website builds WebsiteControl from the Static namespace, another case where
                    // the class name does not match the enum name.
                    case GraficsContentTypes.Website:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Static.WebsiteControl();
                    case GraficsContentTypes.Ventilator2:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Ventilator2();
                    case GraficsContentTypes.ImagePresenter:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.ImagePresenter();
                    case GraficsContentTypes.SvgPresenter:
                        return new Lorralor.Assemble.View.Visualization.Grafics.Dynamic.SvgPresenter();
                    // None breaks out of the switch just like an unlisted value, so both reach the
                    // null return; a new enum member added without a case here also yields null.
                    case GraficsContentTypes.None:
                        break;
                    default:
                        break;
                }
            }
            catch (System.Exception)
            {
            }
            // Reached for None, for values with no case, and after a swallowed constructor
            // exception.
            return null;
        }
    }
}
