/*
 * Watches one channel connector of a port and drives a boolean alarm connector from it. On
 * construction it creates Quit and Alarm connectors, plus Min, Max and hysteresis connectors for a
 * numeric channel or an invert connector for a boolean one. Activate registers them in the port's
 * connector list and subscribes to the port's config changes and the channel's value-type changes,
 * and those handlers swap the type-specific connectors when the channel switches type. Value
 * changes on watched connectors, a schema start while active, or a restored release all lead to
 * Check, which recomputes the alarm. Deactivate and Dispose undo registration and subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication;
namespace Lorralor.Assemble.Model.Ports
{
    /// <summary>
    /// Dieser Alarm prüft, ob der übergebene Kanal einen Minimum- oder Maximum-Wert
    /// überschritten hat und stellt in diesem Falle einen Alarm fest. Der Alarm
    /// bleibt solange aktiv, bis er vom Bediener quittiert wird.
    /// </summary>
    public class AlarmBaseMfc : IDisposable
    {
        #region private vars
        /// <summary>
        /// While Quit holds a value above 0 and the alarm stands at its maximum, Check leaves the
        /// alarm unchanged.
        /// </summary>
        PortConnector pcQuit;
        PortConnector pcAlarm;
        /// <summary>
        /// Min, Max and hysteresis belong to a numeric channel only and stay null until
        /// CreateAnalogPorts runs.
        /// </summary>
        PortConnector pcMin;
        PortConnector pcMax;
        PortConnector pcHysterese;
        /// <summary>
        /// Invers belongs to a boolean channel only; when its value is above 0, Check inverts the
        /// channel's boolean sense.
        /// </summary>
        PortConnector pcInvers;
        /// <summary>
        /// The watched channel; its ValueType decides which type-specific connectors Check
        /// evaluates and which ones Deactivate removes.
        /// </summary>
        PortConnector pcCurrent;
        /// <summary>
        /// Owning port, taken from the watched connector; Dispose sets it to null, so a second
        /// Dispose does nothing.
        /// </summary>
        PortBaseMfc brick;
        /// <summary>
        /// Set by Activate and cleared by Deactivate; Test runs Check only while it is true.
        /// </summary>
        bool isActive;
        #endregion
        #region constructor
        /// <summary>
        /// Quit and Alarm are created for every value type; a channel that is neither Number nor
        /// Boolean gets no type-specific connectors, and Activate then registers only Quit and
        /// Alarm.
        /// </summary>
        public AlarmBaseMfc(PortConnector pcCurrent)
        {
            brick = pcCurrent.Port;
            this.pcCurrent = pcCurrent;
            pcQuit = new PortConnector(brick, (byte)Connectors.Quit, false, false, PortConnectorValueTypes.Boolean);
            pcQuit.CanChangeLimits = false;
            pcQuit.Send2Flash = true;
            pcAlarm = new PortConnector(brick, (byte)Connectors.Alarm, false, true, PortConnectorValueTypes.Boolean);
            pcAlarm.CanChangeLimits = false;
            pcAlarm.Send2Flash = true;
            if (this.pcCurrent.ValueType == PortConnectorValueTypes.Number)
                CreateAnalogPorts();
            if (this.pcCurrent.ValueType == PortConnectorValueTypes.Boolean)
                CreateDigitalPorts();

            // The type-specific connectors already exist at this point, so Activate finds them
            // non-null and only registers them.
            Activate(this.pcCurrent.ValueType);
        }
        #endregion
        #region Activate
        /// <summary>
        /// Creates missing connectors for valueType and removes registered ones of the other type.
        /// On first activation it adds Quit and Alarm and subscribes the handlers; on a later call
        /// for Number it re-copies the channel's type and limits onto Min, Max and hysteresis
        /// instead. Exceptions are reported through MsgMfc and swallowed, and in that case isActive
        /// is not set.
        /// </summary>
        public void Activate(PortConnectorValueTypes valueType)
        {
            try
            {
                //Aktivieren
                if (valueType == PortConnectorValueTypes.Number && pcMin == null)
                {
                    CreateAnalogPorts();
                }
                if (valueType == PortConnectorValueTypes.Boolean && pcInvers == null)
                {
                    CreateDigitalPorts();
                }

                // Presence of the AMin or Invers ID in the list, not the fields, decides whether
                // connectors of the other type are still registered and must be removed.
                if (valueType != PortConnectorValueTypes.Number && 
                    brick.ConnectorList.FindConnectorByConID((byte)Connectors.AMin) != null)
                {
                    brick.ConnectorList.Remove(pcMin);
                    brick.ConnectorList.Remove(pcMax);
                    brick.ConnectorList.Remove(pcHysterese);
                }
                if (valueType != PortConnectorValueTypes.Boolean && 
                    brick.ConnectorList.FindConnectorByConID((byte)Connectors.Invers) != null)
                {
                    brick.ConnectorList.Remove(pcInvers);
                }

                // Quit being absent marks the first activation, so the handlers are subscribed
                // once per Activate/Deactivate pair.
                if (brick.ConnectorList.FindConnectorByConID((byte)Connectors.Quit) == null)
                {
                    //alle Ports
                    brick.ConnectorList.Add(pcQuit);
                    brick.ConnectorList.Add(pcAlarm);
                    brick.ConfigChanged += new RssEventHandler(ChannelTypeChanged);
                    pcCurrent.ValueTypeChanged += new RssEventHandler(ValueTypeChanged);
                }
                else if (valueType == PortConnectorValueTypes.Number)
                {
                    pcMin.SetValueTypeAndLimitsLike(pcCurrent);
                    pcMax.SetValueTypeAndLimitsLike(pcCurrent);
                    // The hysteresis limits are rederived from the channel range, matching the
                    // range CreateAnalogPorts gives it.
                    pcHysterese.SetValueTypeOrLimits(pcCurrent.ValueType, 0, (pcCurrent.Max - pcCurrent.Min) / 10, 1, true);
                }
                //nur Analog
                if (valueType == PortConnectorValueTypes.Number)
                {
                    brick.ConnectorList.Add(pcMin);
                    brick.ConnectorList.Add(pcMax);
                    brick.ConnectorList.Add(pcHysterese);
                }
                if (valueType == PortConnectorValueTypes.Boolean)
                {
                    brick.ConnectorList.Add(pcInvers);
                }
                isActive = true;
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(brick, "AlarmBase.Activate(PortConnectorValueTypes valueType)", ex);
            }
        }

        /// <summary>
        /// Only KNXIn and Temperature ports react to configuration changes; for them the channel
        /// type is derived from the configuration and Activate runs again with it.
        /// </summary>
        private void ChannelTypeChanged(object s)
        {
            if (brick.PortType == PortTypes.KNXIn ||
                brick.PortType == PortTypes.Temperature)
            {
                PortConnectorValueTypes valueType = ValueTypeList(brick);
                Activate(valueType);
            }
        }
        /// <summary>
        /// Temperature with ConfigType 4 and KNXIn with ConfigType 1 yield Boolean; every other
        /// configuration and port type yields Number.
        /// </summary>
        private PortConnectorValueTypes ValueTypeList(PortBaseMfc brick)
        {
            switch (brick.PortType)
            {
                case PortTypes.Temperature: { if (brick.ConfigType == 4) return PortConnectorValueTypes.Boolean; else return PortConnectorValueTypes.Number; }
                case PortTypes.KNXIn: { if (brick.ConfigType == 1) return PortConnectorValueTypes.Boolean; else return PortConnectorValueTypes.Number; }
                default: break;
            }
            return PortConnectorValueTypes.Number;
        }
        #endregion
        #region Dispose
        /// <summary>
        /// Deactivate must run first, while brick and the connectors are still set, because it
        /// unregisters connectors and handlers through them.
        /// </summary>
        public void Dispose()
        {
            if (brick != null)
            {
                Deactivate();

                this.brick.DisposeConnector(ref pcMax);
                this.brick.DisposeConnector(ref pcMin);
                this.brick.DisposeConnector(ref pcHysterese);
                this.brick.DisposeConnector(ref pcInvers);
                this.brick.DisposeConnector(ref pcAlarm);
                this.brick.DisposeConnector(ref pcQuit);

                this.brick = null;
            }
            if (pcCurrent != null)
                pcCurrent = null;
        }
        #endregion
        #region Deactivate
        /// <summary>
        /// Acts only while Quit is registered. Which type-specific connectors are removed follows
        /// the channel's current ValueType: String removes all four, Number the three analog ones,
        /// Boolean only Invers.
        /// </summary>
        public void Deactivate()
        {
            try
            {
                if (brick.ConnectorList.FindConnectorByConID((byte)Connectors.Quit) != null)
                {
                    if (pcCurrent.ValueType == PortConnectorValueTypes.String)
                    {
                        if (pcMax != null)
                            brick.ConnectorList.Remove(pcMax);
                        if (pcMin != null)
                            brick.ConnectorList.Remove(pcMin);
                        if (pcHysterese != null)
                            brick.ConnectorList.Remove(pcHysterese);
                        if (pcInvers != null)
                            brick.ConnectorList.Remove(pcInvers);
                    }
                    if (pcCurrent.ValueType == PortConnectorValueTypes.Number)
                    {
                        if (pcMax != null)
                            brick.ConnectorList.Remove(pcMax);
                        if (pcMin != null)
                            brick.ConnectorList.Remove(pcMin);
                        if (pcHysterese != null)
                            brick.ConnectorList.Remove(pcHysterese);
                    }
                    if (pcCurrent.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        if (pcInvers != null)
                            brick.ConnectorList.Remove(pcInvers);
                    }
                    pcCurrent.ValueTypeChanged -= ValueTypeChanged;
                    // A freshly created delegate unsubscribes the earlier one because delegates
                    // compare equal by target and method.
                    brick.ConfigChanged -= new RssEventHandler(ChannelTypeChanged);
                    brick.ConnectorList.Remove(pcAlarm);
                    brick.ConnectorList.Remove(pcQuit);
                    isActive = false;
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(brick, "AlarmBase.Deactivate()", ex);
            }
        }
        #endregion
        #region Analog

        #region CreateAnalogPorts
        /// <summary>
        /// Min and Max take the channel's decimal places and limits, so thresholds can lie anywhere
        /// in the channel range; their limits cannot be changed.
        /// </summary>
        void CreateAnalogPorts()
        {
            pcMin = new PortConnector(brick, (byte)Connectors.AMin, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Number,
                    pcCurrent.DecimalPlaces, pcCurrent.Min, pcCurrent.Max));
            pcMin.Send2Flash = true;
            pcMin.CanChangeLimits = false;

            pcMax = new PortConnector(brick, (byte)Connectors.AMax, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Number,
                    pcCurrent.DecimalPlaces, pcCurrent.Min, pcCurrent.Max));
            pcMax.Send2Flash = true;
            pcMax.CanChangeLimits = false;

            // Hysteresis gets one decimal place and a range from 0 to a tenth of the channel span,
            // e.g. a channel of 0 to 100 gives 0 to 10; it starts at 0, so no hysteresis applies
            // until it is set.
            pcHysterese = new PortConnector(brick, (byte)Connectors.Hysterese, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Number,
                    1, 0,
                    (pcCurrent.Max - pcCurrent.Min)/10));
            pcHysterese.AlternateValueTypes = new PortConnectorValueTypes[]{PortConnectorValueTypes.Number};
            pcHysterese.Value = 0;
            pcHysterese.Send2Flash = true;
        }

        #endregion
        #region CreateDigitalPorts
        void CreateDigitalPorts()
        {
            // Invers is a boolean on a 0 to 100 scale and starts at 0, meaning not inverted.
            pcInvers = new PortConnector(brick, (byte)Connectors.Invers, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Boolean, 0, 0, 100));
            pcInvers.Send2Flash = true;
            pcInvers.CanChangeLimits = false;
            pcInvers.Value = 0;
        }
        #endregion
        #endregion
        #region ValueTypeChanged
        /// <summary>
        /// Handles the channel switching between Number and Boolean at runtime by disposing the old
        /// type's connectors and creating and registering the new type's, running Check after each
        /// step so the alarm reflects the new set. Other value types change nothing here.
        /// </summary>
        void ValueTypeChanged(object s)
        {
            if (pcCurrent.ValueType == PortConnectorValueTypes.Number)
            {
                if (pcInvers != null)
                {
                    brick.DisposeConnector(ref pcInvers);
                    Check();
                }
                if (pcMin == null)
                {
                    CreateAnalogPorts();
                    brick.ConnectorList.Add(pcMin);
                    brick.ConnectorList.Add(pcMax);
                    brick.ConnectorList.Add(pcHysterese);
                    Check();
                }
            }
            if (pcCurrent.ValueType == PortConnectorValueTypes.Boolean)
            {
                if (pcMin != null)
                {
                    brick.DisposeConnector(ref pcMin);
                    brick.DisposeConnector(ref pcMax);
                    brick.DisposeConnector(ref pcHysterese);
                    Check();
                }
                if (pcInvers == null)
                {
                    CreateDigitalPorts();
                    brick.ConnectorList.Add(pcInvers);
                    Check();
                }
            }
        }
        #endregion
        #region Test
        /// <summary>
        /// A deactivated alarm is not re-evaluated, so its output is not written.
        /// </summary>
        internal void Test()
        {
            if (isActive) Check();
        }
        internal void SerializeUpdate() { }
        /// <summary>
        /// Evaluates once at schema start so the alarm matches the values present then.
        /// </summary>
        public void SchemaStarted()
        {
            Test();
        }
        public void SchemaStopping() { }
        #endregion
        #region ConnectorValueChanged
        /// <summary>
        /// Changes on the channel, Quit, Invers, Min, Max or hysteresis recompute the alarm; other
        /// connectors, including Alarm itself, are ignored. Exceptions go to
        /// MsgMfc.SendCVCException instead of propagating.
        /// </summary>
        public void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                if (connector == pcCurrent)
                {
                    Check();
                }
                else if (connector == pcQuit)
                {
                    Check();
                }
                else if (connector == pcInvers || connector == pcMin || connector == pcMax || connector == pcHysterese)
                {
                    Check();
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
        }
        #endregion
        #region OnFreigabeChanged
        /// <summary>
        /// With the port's FreigabeEuI flag off, the alarm becomes a null value with reason
        /// UseSilent; with it on, the alarm is recomputed.
        /// </summary>
        public void OnFreigabeChanged()
        {
            if (!brick.FreigabeEuI)
            {
                pcAlarm.Value = (DoubleN)NullReasons.UseSilent;
            }
            else
            {
                Check();
            }
        }
        #endregion
        #region Check
        /// <summary>
        /// Analysiert die Werte
        /// </summary>
        private void Check()
        {
            try
            {
                // True whenever the alarm is currently at its maximum, whatever Quit holds; it
                // only decides whether hysteresis applies.
                bool quitted = pcAlarm.Value.HasValue && pcAlarm.Value.Value == pcAlarm.Max;
                // With the alarm at its maximum and Quit above 0, the alarm stays set and nothing
                // else is evaluated.
                if (pcAlarm.Value.HasValue && pcQuit.Value.HasValueGT0 && pcAlarm.Value.Value == pcAlarm.Max)
                    return;
                bool toAlarm = false;
                if (pcCurrent.ValueType == PortConnectorValueTypes.Number)
                {
                    if (pcMin != null && pcMax != null)
                    {
                        // With neither threshold set the alarm becomes an Unvisible null value;
                        // with only one set, only that side is tested.
                        if (pcMin.Value.HasValue || pcMax.Value.HasValue)
                        {
                            double hysterese = 0;
                            // Hysteresis narrows the non-alarm band only while the alarm is set:
                            // with Min 10, Max 50 and hysteresis 2, the alarm sets below 10 or
                            // above 50 but clears only once the value is between 12 and 48.
                            if (quitted)
                            {
                                if (pcHysterese.Value.HasValueGT0)
                                    hysterese = pcHysterese.Value.Value;
                            }
                            if (pcMin.Value.HasValue && pcMax.Value.HasValue)
                            {
                                if (pcCurrent.Value.HasValue)
                                    toAlarm = pcCurrent.Value.Value < pcMin.Value.Value + hysterese || pcCurrent.Value > pcMax.Value - hysterese;
                                else
                                {
                                    // A channel without a value yields an Important null value
                                    // instead of an alarm decision.
                                    pcAlarm.Value = NullReasons.Important;
                                    return;
                                }
                            }
                            else if (pcMin.Value.HasValue)
                            {
                                if (pcCurrent.Value.HasValue)
                                    toAlarm = pcCurrent.Value.Value < pcMin.Value.Value + hysterese;
                                else
                                {
                                    pcAlarm.Value = NullReasons.Important;
                                    return;
                                }
                            }
                            else
                            {
                                if (pcCurrent.Value.HasValue)
                                    toAlarm = pcCurrent.Value.Value > pcMax.Value - hysterese;
                                else
                                {
                                    pcAlarm.Value = NullReasons.Important;
                                    return;
                                }
                            }
                        }
                        else
                        {
                            pcAlarm.Value = NullReasons.Unvisible;
                            return;
                        }
                    }
                    else
                    {
                        // Without the analog connectors the alarm is Unvisible.
                        pcAlarm.Value = NullReasons.Unvisible;
                        return;
                    }
                }
                else if (pcCurrent.ValueType == PortConnectorValueTypes.Boolean)
                {
                    // Boolean channel: alarm when the channel is above 0, or, with Invers above 0,
                    // when it is not, which includes a channel without a value.
                    if (pcInvers != null && pcInvers.Value.HasValueGT0)
                        toAlarm = !pcCurrent.Value.HasValueGT0;
                    else
                        toAlarm = pcCurrent.Value.HasValueGT0;
                }
                else
                {
                    // Any other channel type makes the alarm NotAvailable.
                    pcAlarm.Value = NullReasons.NotAvailable;
                    return;
                }
                // The alarm is written as the connector's own Max for alarm and its Min for no
                // alarm.
                if (toAlarm)
                {
                    pcAlarm.Value = pcAlarm.Max; //Alarmstatus
                }
                else
                {
                    pcAlarm.Value = pcAlarm.Min; //Alarmstatus
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported and not rethrown.
                MsgMfc.SendExceptionMessage(brick, "AlarmBase.Check()", ex);
            }
        }
        #endregion
        #region AlarmMinText
        /// <summary>
        /// Empty when no Min connector exists, as for a boolean channel.
        /// </summary>
        public String GetAlarmMinValue()
        {
            if (pcMin != null)
                return pcMin.Value.ToString();
            return String.Empty;
        }
        #endregion
        #region AlarmMaxText
        public String GetAlarmMaxValue()
        {
            if (pcMax != null)
                return pcMax.Value.ToString();
            return String.Empty;
        }
        #endregion
        #region enums
        /// <summary>
        /// IDs under which these connectors are registered on the port; Activate and Deactivate
        /// look them up to tell which connectors are present.
        /// </summary>
        public enum Connectors : byte
        {
            Quit = 3,
            Alarm = 4,
            AMin = 5,
            AMax = 6,
            Hysterese = 8,
            Invers = 10
        }        
        #endregion
    }
}
