namespace Lorralor.Assemble.View.Visualization.Grafics
{
    /// <summary>
    /// Values come from position, with None at 0. Website and Warning are fixed at 100 and 101.
    /// </summary>
    public enum GraficsContentTypes
    { None, Image, Counter, HeatPump, mASensor, Mixer, PhasePump, Priority, Pump, QuickMixer,
        RadiationSensor, Release, SensorValueBox, StreamingSensor, SwitchValve,
        TemperaturSensor, Timer, VoltSensor, CentralHeatingBoiler, HeizkesselNr2,
        SolarPanel, Waermetauscher, Wall, Group, DigitalSensor, CpuPid,
        RadiationSensorSymbol, TemperaturSensorSymbol, VoltSensorSymbol, mASensorSymbol,
        TextControl, Interlock, Alarm,
        Ventilator, Pressure, Flap, Filter, FireDamper, FilamentHeating,
        SteamHumidifier, CoolingCompressor, WrgRotation, WrgCrossStream,
        Register, LinkButton, DirectSwitch,
        SensorValueBoxV2, SensorValueBoxV3, Modus,
        /// <summary>
        /// ValueDisplay is 55. New kinds go here and get 56 onward, which stays below 100 without
        /// moving Website or Warning.
        /// </summary>
        ValueButton, ValueArea, ValuePolygon, Ventilator2, ImagePresenter, SvgPresenter, ValueDisplay,
        AbsoluteActualGraphic, AbsoluteFluctuatingGraphic, AbsoluteMinGraphic, Button, ColorPaletteControl,
        Ellipse, EnumGraphic, IndicatorWithNeedle, NDState, PercentChartWithBackground, PercentWithBackground,
        Polygon, Rectangle, RelativePercentChart, SimpleImageGraphic, WatchStopControl, BatteryChild,
        MultipleNumericValue, ProportionalBarWithText, TextDisplayWithBackground, WaterTank,
        RoundWithImageAndText, SimpleImageWithRightLeftClick, IFrame, OptionRichListBox, Dragable,
        EmojiSmileRating, VerticalMeter, CompositeGauge, StatusMonitoring, MotionSensor, Frame, ControlIndicator = SensorValueBoxV3,
        /// <summary>Rückwärtskompatiblität</summary>
        Website = 100,
        /// <summary>Rückwärtskompatiblität</summary>
        Warning
    }
}
