/*
 * Kinds of content a visualization graphic can hold, from sensors and symbols to panels. Values
 * run on implicitly from None at 0, with pinned restarts and an extra alias. Each value therefore
 * depends on every member declared before it.
 */
namespace Lorralor.Assemble.View.Visualization.Grafics
{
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
        ValueButton, ValueArea, ValuePolygon, Ventilator2, ImagePresenter, SvgPresenter, ValueDisplay,
        AbsoluteActualGraphic, AbsoluteFluctuatingGraphic, AbsoluteMinGraphic, Button, ColorPaletteControl,
        Ellipse, EnumGraphic, IndicatorWithNeedle, NDState, PercentChartWithBackground, PercentWithBackground,
        Polygon, Rectangle, RelativePercentChart, SimpleImageGraphic, WatchStopControl, BatteryChild,
        MultipleNumericValue, ProportionalBarWithText, TextDisplayWithBackground, WaterTank,
        RoundWithImageAndText, SimpleImageWithRightLeftClick, IFrame, OptionRichListBox, Dragable,
        EmojiSmileRating, VerticalMeter, CompositeGauge, MesswertKlassisch_Stufe2, Dialog, PanelToggle,
        Panel_Auswahlmenue_Stufe2_neu, Group_Invisible, Panel_Alarmliste, Liste, PDF, Panel_Navigation,
        Panel_HK_Stufe2_neu, Schalter28mm_neu, Panel_Hilfe, Grenzwertanzeige_Stufe2_neu,
        /// <summary>
        /// SelectView closes the first run at 99. Solldateieditor is pinned to 102, so it does not
        /// share 100 with Website or 101 with Warning, which are declared at the end.
        /// </summary>
        Balkenanzeige_Stufe2_neu, SelectView, Solldateieditor = 102, Kurve_3, Panel_LI_Stufe2_neu,
        MesswertKlassisch_Stufe2_StatusFehler, Panel_Auswahlmenue_Stufe2_PlusMinus,
        Panel_AnzeigewandLadewachAntriebe, Panel_Anzeigewand_Abgleich, Videostream, Sollwert,
        Panel_Handregister, Message, Balkenanzeige_Stufe2, Scaler, Panel_Farbstatus, Panel_Diagnose,
        Panel_Bohrliste, Panel_Anzeigewand, Panel_Ventilliste, Panel_Motorliste, Panel_Trend, Panel_Zaehler,
        /// <summary>
        /// Frame is 128, the highest value.
        /// </summary>
        Empty, Panel_Bohrliste_Neu, Panel_Meldungen, StatusMonitoring, MotionSensor, Frame,
        /// <summary>
        /// ControlIndicator is a second name for SensorValueBoxV3 (47), so ToString on 47 may
        /// return either name. Website is pinned to 100 and Warning becomes 101. A member added
        /// after Warning would get 102 and share it with Solldateieditor.
        /// </summary>
        ControlIndicator = SensorValueBoxV3,
        /// <summary>Rückwärtskompatiblität</summary>
        Website = 100,
        /// <summary>Rückwärtskompatiblität</summary>
        Warning
    }
}
