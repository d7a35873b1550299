/*
 * Computes a heat amount from a pulse counter and two temperatures, keeping a stored running total
 * and a sliding-window rate. Each change on Impulse is turned into an amount by multiplying the
 * new pulse count (the value itself, or its difference from the last reading, depending on the
 * config type) by the temperature difference, LiterProImpuls and a fixed factor. That amount is
 * added to Summary, queued in vals and added to running sums. Once per cycle through GetPortValue,
 * and after every accepted pulse, expired queue entries are dropped and Current is recomputed from
 * what remains; Current reads NotEnoughValues until a full DeltaTime window has passed since the
 * last output reset. A Reset input set to its maximum clears Summary and the window once, and the
 * next computation writes Reset back to its minimum; handlers and computation share state under
 * LockObject.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// Kwh-Port
    /// </summary>
    public class KwhPortMfc : LogicPortBaseMfc, ITimedGetValue, ISerializeMfc
    {
        /// <summary>
        /// OnKwhPortConfigChanged selects the mode through ConfigType: ImpulseTotal treats Impulse
        /// as a running counter and uses its rise over the previous reading, while ImpulseDelta
        /// takes each Impulse value as the count since the last one.
        /// </summary>
        public enum KwhPortTypes : byte
        {
            ImpulseTotal = 0,
            ImpulseDelta
        }

        /// <summary>
        /// Constant multiplier applied to every computed amount in ValueChanged_Impulse, together
        /// with the temperature difference, LiterProImpuls and the pulse count.
        /// </summary>
        private double literFactor = 0.00116;

        #region Serialisierung

        /// <summary>
        /// Versionsnumer
        /// </summary>
        private byte versionNumber = 1;

        /// <summary>
        /// Serialiserung
        /// </summary>
        /// <param name="serializer">Serializer</param>
        /// <param name="stream">Stream zum serialisieren</param>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The version byte is written first so DeSerialize can choose the layout before
            // handing the rest of the stream to the base class.
            stream.WriteByte(versionNumber);
            base.Serialize(serializer, stream);
        }

        /// <summary>
        /// Deserialiserung
        /// </summary>
        /// <param name="serializer">Serializer</param>
        /// <param name="stream">Stream zum deserialisieren</param>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream; the cast turns that into 255, which falls to
            // the default branch and throws.
            byte version=(byte)(stream.ReadByte());
            switch (version)
            {
                case 1:
                    base.DeSerialize(serializer, stream);
                    break;
                default:
                    throw new NotSupportedException(ce.zs(1204920523) + version);
            }
        }

        #endregion

        #region "Connectors"


        /// <summary>
        /// Liste der Connectors.
        /// Die Reihenfolge entspricht der Serialiserungsreigenfolge.
        /// </summary>
        public enum Connectors : byte
        {
            /// <summary>
            /// These values are the connector IDs given to each PortConnector; ResetValues(bool)
            /// compares ConID with Summary to leave the total untouched.
            /// </summary>
            Current = 1,
            Freigabe = 2,
            Impulse = 11,
            LiterProImpuls = 12,
            DeltaTime = 13,
            Summary = 14,
            VorlaufTemp = 15,
            RuecklaufTemp = 16,
            Reset = 19
        }
        #endregion

        /// <summary>
        /// Holds one TimedValue per accepted pulse in arrival order; ValueChanged_DeltaTime()
        /// removes entries from the front once their TicksOut has passed.
        /// </summary>
        private TimedValueQueue vals;

        #region "Functional Propertys"

        public PortConnector Impulse;
        public PortConnector LiterProImpuls;
        public PortConnector DeltaTime;
        public PortConnector Summary;
        public PortConnector VorlaufTemp;
        public PortConnector RuecklaufTemp;
        public PortConnector Reset;

        /// <summary>
        /// Averaging window length in ticks, derived from the DeltaTime seconds; it is 0 while
        /// DeltaTime has no value.
        /// </summary>
        private long avegrageDynamicInterwal;
        /// <summary>
        /// Sum of Value over every TimedValue still in vals, updated on each Enqueue and Dequeue so
        /// that Current can be computed without walking the queue.
        /// </summary>
        private double ticksSum = 0;
        /// <summary>
        /// Sum of DeltaTicks over the queued entries; only its sign matters, deciding between a
        /// computed Current and 0.
        /// </summary>
        private long deltaTicksSum = 0;
        /// <summary>
        /// Passed by reference into each new TimedValue, and set to now whenever an Impulse change
        /// is not counted.
        /// </summary>
        private long sumStartDateTicks;
        /// <summary>
        /// Time of the last output reset; Current stays NotEnoughValues until one full window has
        /// elapsed since then.
        /// </summary>
        private long avegrageDynStartDateTicks;
        /// <summary>
        /// Previous Impulse reading, used as the baseline for the difference in ImpulseTotal mode;
        /// while it has no value, no pulse is counted in that mode.
        /// </summary>
        private DoubleN lastImpulse;

        /// <summary>
        /// Reset-Anforderung von aussen verarbeitet
        /// </summary>
        private bool resetFromOutside;

        /// <summary>
        /// Modus
        /// </summary>
        private bool impulseDeltaMode;

        #endregion

        #region "Object"

        /// <summary>
        /// Creates the connectors with fixed limits, registers them and subscribes to config
        /// changes. Summary, LiterProImpuls and DeltaTime are flagged Send2Flash, and
        /// LiterProImpuls starts at 0.5 while DeltaTime starts at 60.
        /// </summary>
        public KwhPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Kwh)
        {
            vals = new TimedValueQueue(this);
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, (byte)3, 0.0, 2147483647.0));
            Current.CanChangeLimits = false;

            Summary = new PortConnector(this, (byte)Connectors.Summary, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, (byte)3, 0.0, 2147483647.0));
            Summary.CanChangeLimits = false;
            Summary.Send2Flash = true;

            LiterProImpuls = new PortConnector(this, (byte)Connectors.LiterProImpuls, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, (byte)3, 0.0, 2147483647.0));
            LiterProImpuls.CanChangeLimits = false;
            LiterProImpuls.Value = 0.5;
            LiterProImpuls.Send2Flash = true;
            LiterProImpuls.IsImportantForLogic = true;


            VorlaufTemp = new PortConnector(this, (byte)Connectors.VorlaufTemp, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, (byte)3, -50d, 200.0));
            VorlaufTemp.CanChangeLimits = false;
            VorlaufTemp.Value = 0.0;
            RuecklaufTemp = new PortConnector(this, (byte)Connectors.RuecklaufTemp, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, (byte)3, -50d, 200.0));
            RuecklaufTemp.CanChangeLimits = false;
            RuecklaufTemp.Value = 0.0;


            Impulse = new PortConnector(this, (byte)Connectors.Impulse, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, (byte)3, 0.0, 2147483647.0));
            Impulse.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };

            // A minimum of 1.0 keeps the window at one second or longer whenever DeltaTime has a
            // value.
            DeltaTime = new PortConnector(this, (byte)Connectors.DeltaTime, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, (byte)3, 1.0, 2147483647.0));
            DeltaTime.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
            DeltaTime.Value = 60.0; // Mindesmittelzeit
            DeltaTime.Send2Flash = true;
            // The window is kept in ticks, so 60.0 seconds give 600000000 ticks.
            avegrageDynamicInterwal = (long)(TimeSpan.TicksPerSecond * (double)DeltaTime.Value);


            // Starts at Min; a change to Max is taken as a reset request in ConnectorValueChanged.
            Reset = new PortConnector(this, (byte)Connectors.Reset, false, false, PortConnectorValueTypes.Bool);
            Reset.CanChangeLimits = false;
            Reset.Value = Reset.Min;

            ConnectorList.Add(Impulse);
            ConnectorList.Add(LiterProImpuls);
            ConnectorList.Add(VorlaufTemp);
            ConnectorList.Add(RuecklaufTemp);
            ConnectorList.Add(DeltaTime);
            ConnectorList.Add(Current);
            ConnectorList.Add(Summary);
            ConnectorList.Add(Reset);

            ConfigChanged += OnKwhPortConfigChanged;
            // Below schema version 25 the configuration cannot be changed here, so the mode does
            // not switch through this port.
            if (FunctionBlock.Schema.VersionNumber > 24)
            {
                CanChangeConfig = true;
            }
        }
        #endregion
        private void OnKwhPortConfigChanged(object c)
        {
            // A config value outside the two enum members leaves impulseDeltaMode as it was.
            switch ((KwhPortTypes)this.ConfigType)
            {
                case KwhPortTypes.ImpulseTotal:
                    impulseDeltaMode = false;
                    break;
                case KwhPortTypes.ImpulseDelta:
                    impulseDeltaMode = true;
                    break;
            }
        }
        #region "Life-Cycle"

        /// <summary>
        /// Start and stop both clear Current and the window but keep Summary, so the total carries
        /// over schema restarts.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();

            this.ResetOutputValues();

        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();

            ResetOutputValues();
        }

        public override void Dispose()
        {

            DisposeConnector(ref Impulse);
            DisposeConnector(ref LiterProImpuls);
            DisposeConnector(ref DeltaTime);
            DisposeConnector(ref Summary);
            DisposeConnector(ref VorlaufTemp);
            DisposeConnector(ref RuecklaufTemp);
            DisposeConnector(ref Reset);

            base.Dispose();
        }

        /// <summary>
        /// A complete reset clears the base state and also Summary. A partial reset acts only when
        /// FreigabeExt is set, and then nulls every dynamic connector except Summary.
        /// </summary>
        public override void ResetValues(bool complete)
        {
            if (complete)
            {
                base.ResetValues(complete);
                this.ResetValues();
            }
            else
            {
                if (Trace) { MsgMfc.SendMessage(this, SystemMessageId.ResetOutput); }
                if (FreigabeExt)
                {
                    for (int i = 0; i < ConnectorList.Count; i++)
                    {
                        PortConnectorEntry connEntry = ConnectorList.Get(i);
                        if (connEntry.Connector.IsDynamicValue && connEntry.Connector.ConID!=(byte)Connectors.Summary)
                        {
                            connEntry.Connector.Value = NullReasons.FromInside;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Full internal reset shared by complete resets and the external Reset input: clears
        /// Summary, then everything ResetOutputValues clears.
        /// </summary>
        private void ResetValues()
        {
            Summary.Value = NullReasons.FromInside;
            ResetOutputValues();
        }

        /// <summary>
        /// Clears Current, the queue and both running sums, and restarts the window start, so
        /// Current reads NotEnoughValues for the next full DeltaTime.
        /// </summary>
        private void ResetOutputValues()
        {
            Current.Value = NullReasons.FromInside;
            vals.Reset();
            ticksSum = 0;
            deltaTicksSum = 0;
            avegrageDynStartDateTicks = DateTime.Now.Ticks;
        }

        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                // Losing release discards the window. Regaining it does nothing here, so the
                // window refills from empty.
                if (!FreigabeEuI)
                {
                    ResetOutputValues();
                }
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }
        #endregion

        /// <summary>
        /// Runs the base handler and dispatches under LockObject; exceptions are reported through
        /// MsgMfc for that connector rather than rethrown.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                if (ReferenceEquals(connector, Impulse))
                {
                    ValueChanged_Impulse(connector);
                }
                else if (ReferenceEquals(connector, DeltaTime))
                {
                    ValueChanged_DeltaTime(connector);
                }
                else if (ReferenceEquals(connector, Reset))
                {
                    // The resetFromOutside flag makes a held Max act only once. Further changes
                    // are ignored until ValueChanged_DeltaTime() clears the flag and writes Reset
                    // back to Min.
                    if ((!resetFromOutside) && (connector.Value == connector.Max))
                    {
                        ResetValues();
                        resetFromOutside = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Counts a pulse only while the schema runs with release, LiterProImpuls and both
        /// temperatures set, supply above return, and, in ImpulseTotal, a reading that rose over
        /// lastImpulse.
        /// </summary>
        private void ValueChanged_Impulse(object connector)
        {
            if (Impulse.Value.HasValue)
            {
                if (FunctionBlock.Schema.IsRunning)
                {
                    if (FreigabeEuI)
                    {
                        if (impulseDeltaMode || (lastImpulse.HasValue && Impulse.Value.Value > lastImpulse.Value))
                        {
                            if (LiterProImpuls.Value.HasValue)
                            {
                                if (VorlaufTemp.Value.HasValue)
                                {
                                    if (RuecklaufTemp.Value.HasValue)
                                    {
                                        if (VorlaufTemp.Value.Value > RuecklaufTemp.Value.Value)
                                        {
                                            double dImpuls;
                                            if (impulseDeltaMode)
                                            {
                                                dImpuls = Impulse.Value.Value;
                                            }
                                            else
                                            {
                                                dImpuls = Impulse.Value.Value - lastImpulse.Value;
                                            }

                                            // Example: ImpulseTotal with lastImpulse 100 and
                                            // Impulse 110, VorlaufTemp 60, RuecklaufTemp 40,
                                            // LiterProImpuls 0.5 gives 20 * 0.5 * 10 * 0.00116 =
                                            // 0.116.
                                            double litres = (VorlaufTemp.Value.Value - RuecklaufTemp.Value.Value) * LiterProImpuls.Value.Value * dImpuls * literFactor;
                                            lastImpulse = Impulse.Value;
                                            TimedValue tv = new TimedValue(litres, avegrageDynamicInterwal, ref sumStartDateTicks);
                                            vals.Enqueue(tv);
                                            // Summary accumulates the amount rounded to its own
                                            // decimal places, while the window sums use the
                                            // unrounded value.
                                            Summary.Value += MathMfc.Round(litres, Summary.DecimalPlaces);
                                            ticksSum += tv.Value.Value;
                                            deltaTicksSum += tv.DeltaTicks;
                                            // Recomputes Current at once so it reflects this pulse
                                            // without waiting for the next cycle.
                                            ValueChanged_DeltaTime();
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Reached for every Impulse change that is not counted. In ImpulseTotal this
                    // covers the first reading and a counter that did not rise, and missing or
                    // reversed temperatures apply in both modes; such a change only moves the
                    // baseline, so its pulses never enter Summary.
                    sumStartDateTicks = DateTime.Now.Ticks;
                    lastImpulse = Impulse.Value;
                }
            }
        }

        /// <summary>
        /// Reacts to a DeltaTime change only by recomputing the window length, so 120 s gives
        /// 1200000000 ticks. The overload without parameters computes Current.
        /// </summary>
        private void ValueChanged_DeltaTime(object connector)
        {
            if (DeltaTime.Value.HasValue)
            {
                avegrageDynamicInterwal = (long)(TimeSpan.TicksPerSecond * (double)DeltaTime.Value);
            }
            else
            {
                avegrageDynamicInterwal = 0;
            }
        }

        /// <summary>
        /// Wird in jedem Zyklus einmal aufgerufen
        /// </summary>
        /// <returns></returns>
        public override bool GetPortValue()
        {
            try
            {
                if (FreigabeEuI)
                {
                    // This overload recomputes Current from the queue; it does not read DeltaTime.
                    ValueChanged_DeltaTime();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // The exception is reported and false returned, the same result as missing
                // release.
                MsgMfc.SendMessage(this, SystemMessageId.PortComputeValueFailed, ex, true);
                return false;
            }
        }

        /// <summary>
        /// Acknowledges a pending external reset, drops expired entries, then derives Current from
        /// the sums of the entries that remain.
        /// </summary>
        private void ValueChanged_DeltaTime()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                if (resetFromOutside)
                {
                    resetFromOutside = false;
                    // Writing Min here ends the reset pulse, and clearing the flag lets a later
                    // change to Max act again.
                    Reset.Value = Reset.Min;
                }

                DateTime endTime = DateTime.Now;
                if (vals.Count < 1)
                {
                    ComputeValuesFinish(endTime);
                    return;
                }
                else
                {
                    TimedValue tv = vals.Peek();
                    if (tv == null)
                    {
                        ComputeValuesFinish(endTime);
                        return;
                    }
                    else
                    {
                        TimedValue lasttv = tv;
                        // Eviction stops at the first entry whose TicksOut lies after now; entries
                        // behind it are not examined in this pass.
                        while (tv != null)
                        {
                            if (tv.TicksOut > endTime.Ticks)
                            {
                                break;
                            }
                            lasttv = vals.Dequeue();
                            // Each removed entry is subtracted from both sums, keeping them equal
                            // to the totals over what is still queued.
                            deltaTicksSum -= lasttv.DeltaTicks;
                            ticksSum -= lasttv.Value.Value;
                            tv = vals.Peek();
                        }

                        // Same warm-up rule as ComputeValuesFinish: no rate is reported until a
                        // full window has passed since the last output reset.
                        if (endTime.Ticks - avegrageDynStartDateTicks < avegrageDynamicInterwal)
                        {
                            Current.Value = NullReasons.NotEnoughValues;
                        }
                        else
                        {
                            if (deltaTicksSum > 0)
                            {
                                // Scales the window sum to 600000000 ticks, the length of a
                                // 60-second window. With DeltaTime 120 (1200000000 ticks) and
                                // ticksSum 0.116 the result is 0.116 / 1200000000 * 600000000 =
                                // 0.058; with DeltaTime 60 the factor is 1 and Current equals
                                // ticksSum.
                                Current.Value = MathMfc.Round(ticksSum / avegrageDynamicInterwal * 600000000.0, Current.DecimalPlaces);
                                // Trace output only, reporting Summary and Current.
                                if (Trace) { MsgMfc.SendTraceMessage(this, ce.zs(1204921145) + Summary.Value.ToString() + ce.zs(1204921123) + Current.Value.ToString() + ce.zs(1204842081)); }
                            }
                            else
                            {
                                // Entries remain but their DeltaTicks sum is not positive, so
                                // Current is set to 0.
                                Current.Value = 0.0;
                            }
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Used when the queue is empty. It gives NotEnoughValues while the window since the last
        /// output reset has not elapsed, otherwise 0, since no pulse lies in the window.
        /// </summary>
        private void ComputeValuesFinish(DateTime endTime)
        {
            if (endTime.Ticks - avegrageDynStartDateTicks < avegrageDynamicInterwal)
            {
                Current.Value = NullReasons.NotEnoughValues;
            }
            else
            {
                Current.Value = 0.0;
            }
        }
    }
}
