/*
 * Drives a port output through timed on and off phases. Each input change, timer tick or change to
 * a time setting reruns SetTimTimeAndCur, which holds the port's lock while it decides, from the
 * input and the stored phase timestamps, whether Current takes its on value or Min. The phase is
 * kept in m_DTInputOnTime and m_DTInputOffTime, and at most one of the two should be set. The
 * minimum, maximum, Nachlaufzeit and Verzoegerung times come from connectors created in the
 * constructor. A single TimerMfc is armed for the earliest pending deadline, and its tick feeds
 * back into ComputeResult. Time spent in the on phase is added up and published on Laufzeit, which
 * can be overwritten or cleared through Reset.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports
{
    /// <summary>
    /// Owns the connectors it creates and its TimerMfc, and Dispose releases them together with the
    /// Input event handlers.
    /// </summary>
    public class TimerBaseMfc : IDisposable
    {
        /// <summary>
        /// Connector numbers for the connectors this class registers on the port. Input is listed
        /// too, although its connector is supplied by the caller.
        /// </summary>
        public enum Connectors : byte
        {
            Input = 11,
            OnTimeMax = 12,
            OnTimeMin = 13,
            OffTimeMax = 14,
            OffTimeMin = 15,
            Nachlaufzeit = 16,
            Verzoegerung = 17,
            Laufzeit = 18,
            Reset = 19
        }

        public PortConnector Input;
        private PortConnector OnTimeMin;
        private PortConnector OnTimeMax;
        private PortConnector OffTimeMin;
        private PortConnector OffTimeMax;
        private PortConnector Nachlaufzeit;
        private PortConnector Verzoegerung;
        private PortConnector Laufzeit;
        private PortConnector Reset;
        /// <summary>
        /// Output connector. Input_ValueTypeOrLimitsChanged keeps its value type and limits equal
        /// to Input's.
        /// </summary>
        public PortConnector Current;

        /// <summary>
        /// Value written to Current in the on phase when Current is not Boolean. It starts as
        /// Input.Max, and IsInputOff updates it whenever the input has a value other than Min.
        /// </summary>
        protected double dOnValue;

        #region Private Eigenschaften
        private TimerMfc Timer;
        
        /// <summary>
        /// Accumulated on-phase run time in seconds. It is kept in step with m_decLaufZeit, which
        /// holds the same total in ticks at 10,000,000 per second.
        /// </summary>
        private double decVergangeneZeitSeit7030;
        private long m_decLaufZeit;
        /// <summary>
        /// Last run-time value written to Laufzeit. ConnectorValueChanged compares against it to
        /// tell writes made here from external ones.
        /// </summary>
        private double m_doubleEinschaltzeitTemp;
        /// <summary>
        /// Start of the current on phase, with DateTime.MinValue meaning no on phase. It may be
        /// backdated by the ticks that StartTimerAndComputeNextTime cut off.
        /// </summary>
        private DateTime m_DTInputOnTime = DateTime.MinValue;
        /// <summary>
        /// Start of the current off phase, with DateTime.MinValue meaning no off phase. It may also
        /// be backdated.
        /// </summary>
        private DateTime m_DTInputOffTime = DateTime.MinValue;
        /// <summary>
        /// Start of the open run-time segment. When the on phase ends, ComputeLaufzeit adds now
        /// minus this value to the total.
        /// </summary>
        private DateTime m_DTEndLagMaxTime = DateTime.MinValue;
        /// <summary>
        /// Set when the Nachlaufzeit wait begins during an on phase. MinValue means the wait has
        /// not begun.
        /// </summary>
        private DateTime m_DTEndLagMinTime = DateTime.MinValue;
        /// <summary>
        /// Set when the Verzoegerung wait begins during an off phase. MinValue means the wait has
        /// not begun.
        /// </summary>
        private DateTime m_DTDelayStartTime = DateTime.MinValue;
        /// <summary>
        /// Deadline of whichever Nachlaufzeit or Verzoegerung wait is active. Both waits share this
        /// one field.
        /// </summary>
        private DateTime m_DTStartLeadMin;
        #endregion Private Eigenschaften
        private PortBaseMfc mMfc;
        /// <summary>
        /// When set, mfbdZeitverwaltung returns false and all timing logic is bypassed.
        /// </summary>
        private Boolean blnManual;

        /// <summary>
        /// pcCurrent supplies the port kept in mMfc. pcInput's limit and type events are hooked so
        /// that Current follows Input. All time connectors are created here and registered in
        /// ConnectorList together with Current and Input, and the timer calls back into Timer_Tick.
        /// </summary>
        public TimerBaseMfc(PortConnector pcCurrent, PortConnector pcInput)
        {
            mMfc = pcCurrent.Port;
            Current = pcCurrent;
            Input = pcInput;
            Input.LimitsChanged += new RssEventHandler(Input_ValueTypeOrLimitsChanged);
            Input.ValueTypeChanged += new RssEventHandler(Input_ValueTypeOrLimitsChanged);
            dOnValue = Input.Max;

            // The six time-setting connectors all get the same value settings, are marked
            // Send2Flash, and also accept Number as a value type.
            OnTimeMin = new PortConnector(mMfc, (byte)Connectors.OnTimeMin, 
                false, 
                false,
                new PortConnectorValues(PortConnectorValueTypes.Word, 3, 1, int.MaxValue));
            OnTimeMin.Send2Flash = true;
            OnTimeMin.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };

            OnTimeMax = new PortConnector(mMfc, (byte)Connectors.OnTimeMax, 
                false, 
                false,
                new PortConnectorValues(PortConnectorValueTypes.Word, 3, 1, int.MaxValue));
            OnTimeMax.Send2Flash = true;
            OnTimeMax.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };

            OffTimeMin = new PortConnector(mMfc, (byte)Connectors.OffTimeMin, 
                false, 
                false,
                new PortConnectorValues(PortConnectorValueTypes.Word, 3, 1, int.MaxValue));
            OffTimeMin.Send2Flash = true;
            OffTimeMin.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };

            OffTimeMax = new PortConnector(mMfc, (byte)Connectors.OffTimeMax, 
                false, 
                false,
                new PortConnectorValues(PortConnectorValueTypes.Word, 3, 1, int.MaxValue));
            OffTimeMax.Send2Flash = true;
            OffTimeMax.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };

            Nachlaufzeit = new PortConnector(mMfc, (byte)Connectors.Nachlaufzeit,
                false, 
                false,
                new PortConnectorValues(PortConnectorValueTypes.Word, 3, 1, int.MaxValue));
            Nachlaufzeit.Send2Flash = true;
            Nachlaufzeit.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };

            Verzoegerung = new PortConnector(mMfc, (byte)Connectors.Verzoegerung,
                false, 
                false,
                new PortConnectorValues(PortConnectorValueTypes.Word, 3, 1, int.MaxValue));
            Verzoegerung.Send2Flash = true;
            Verzoegerung.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };

            // Laufzeit differs from the time settings in its second flag, in having 0 where they
            // have 1, and in having no alternate value types.
            Laufzeit = new PortConnector(mMfc, (byte)Connectors.Laufzeit, 
                false, 
                true,
                new PortConnectorValues(PortConnectorValueTypes.Word, 3, 0, int.MaxValue));
            Laufzeit.Send2Flash = true;

            // Reset is a Boolean with fixed limits that starts at Min. Setting it to Max clears
            // the run time in ConnectorValueChanged.
            Reset = new PortConnector(mMfc, (byte)Connectors.Reset, 
                false, 
                false,
                PortConnectorValueTypes.Boolean);
            Reset.CanChangeLimits = false;
            Reset.Value = Reset.Min;

            mMfc.ConnectorList.Add(Current);
            mMfc.ConnectorList.Add(Input);
            mMfc.ConnectorList.Add(OnTimeMin);
            mMfc.ConnectorList.Add(OnTimeMax);
            mMfc.ConnectorList.Add(OffTimeMin);
            mMfc.ConnectorList.Add(OffTimeMax);
            mMfc.ConnectorList.Add(Nachlaufzeit);
            mMfc.ConnectorList.Add(Verzoegerung);
            mMfc.ConnectorList.Add(Laufzeit);
            mMfc.ConnectorList.Add(Reset);

            // The timer gets Timer_Tick as its callback and no state object.
            Timer = new TimerMfc(Timer_Tick, null);
            Timer.Name = "TimerMfc" + mMfc.Name;
        }        

        /// <summary>
        /// Starts from clean phase timestamps. m_MainInterpreter is set so the first evaluation
        /// makes an input-driven decision. InitInput and ComputeResult run only when timing is
        /// enabled.
        /// </summary>
        public void SchemaStarted()
        {
            m_MainInterpreter = true;
            OnResetting();
            if (mfbdZeitverwaltung())
            {
                InitInput();
                ComputeResult();
            }
        }

        /// <summary>
        /// Stops any pending timer but keeps the phase timestamps.
        /// </summary>
        public void SchemaStopping()
        {
            StopTimer();
        }

        /// <summary>
        /// Removing a newly created delegate for the same method and target works, because
        /// delegates compare equal by target and method. Only the eight connectors made in the
        /// constructor go to DisposeConnector; Current and Input are not disposed here.
        /// </summary>
        public void Dispose()
        {
            Timer.Dispose();
            Input.LimitsChanged -= new RssEventHandler(Input_ValueTypeOrLimitsChanged);
            Input.ValueTypeChanged -= new RssEventHandler(Input_ValueTypeOrLimitsChanged);
            
            mMfc.DisposeConnector(ref OnTimeMax);
            mMfc.DisposeConnector(ref OnTimeMin);
            mMfc.DisposeConnector(ref OffTimeMax);
            mMfc.DisposeConnector(ref OffTimeMin);
            mMfc.DisposeConnector(ref Nachlaufzeit);
            mMfc.DisposeConnector(ref Verzoegerung);
            mMfc.DisposeConnector(ref Laufzeit);
            mMfc.DisposeConnector(ref Reset);
        }
        
        /// <summary>
        /// Copies Input's value type and limits onto Current. Derived classes may override this.
        /// </summary>
        protected virtual void Input_ValueTypeOrLimitsChanged(object sender)
        {
            Current.SetValueTypeAndLimitsLike(Input);
        }

        /// <summary>
        /// Clears the phase timestamps, and with complete also zeroes the run time. A timer that is
        /// already armed stays armed, and its tick re-evaluates against the cleared state.
        /// Exceptions are reported rather than rethrown.
        /// </summary>
        public void ResetValues(bool complete)
        {
            try
            {
                OnResetting();
                if (complete)
                {
                    ReleaseEinschaltzeit();
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage((object)mMfc, "ResetMfc", ex);
            }
        }

        /// <summary>
        /// Acts only while the schema is running. It picks the starting phase from Current, not
        /// from Input, stamps that phase with now, and arms the timer for the matching maximum time
        /// when that time is above zero. Example: with Current at Input.Min and OffTimeMax at 30,
        /// the deadline is 30 s after now.
        /// </summary>
        private void InitInput()
        {
            if (mMfc.FunctionBlock.Schema.IsRunning)
            {
                m_MainInterpreter = true;
                if (!Current.Value.HasValue || Current.Value.Value == Input.Min)
                {
                    m_DTInputOffTime = DateTime.Now;
                    if (OffTimeMax.Value.HasValueGT0)
                    {
                        StartTimerAndComputeNextTime(m_DTInputOffTime.AddSeconds(OffTimeMax.Value.Value).Ticks);
                    }
                }
                else
                {
                    m_DTInputOnTime = DateTime.Now;
                    // Entering the on phase also opens a run-time segment at the same instant.
                    m_DTEndLagMaxTime = m_DTInputOnTime;
                    if (OnTimeMax.Value.HasValueGT0)
                    {
                        StartTimerAndComputeNextTime(m_DTInputOnTime.AddSeconds(OnTimeMax.Value.Value).Ticks);
                    }
                }
            }
        }

        /// <summary>
        /// Stops only a timer that is running, so repeated calls do nothing extra.
        /// </summary>
        private void StopTimer()
        {
            if (Timer.IsRunning)
            {
                Timer.Stop();
                if (mMfc.Trace)
                {
                    MsgMfc.SendTraceMessage((object)mMfc, "TimerStop()");
                }
            }
        }

        /// <summary>
        /// Arms the timer for dateTicks, first snapping that deadline when BefehlsbündelBreite is
        /// nonzero. It returns the number of ticks cut off, so callers can backdate the new phase
        /// start by the same amount.
        /// </summary>
        private long StartTimerAndComputeNextTime(long dateTicks)
        {
            long AdditionalTicks;
            if (BefehlsbündelBreite > 0)
            {
                // Rounds the deadline down onto a grid of 1,000,000 ticks (0.1 s) anchored at
                // BefehlsbündelBreite. Example: an anchor of 5,000,000 and a deadline of 7,300,000
                // give a remainder of 300,000 and a deadline of 7,000,000. If the deadline lies
                // before the anchor, the C# remainder is zero or negative, so the deadline stays
                // put or moves later.
                AdditionalTicks = (dateTicks - BefehlsbündelBreite) % 1000000L;
                dateTicks = dateTicks - AdditionalTicks;
            }
            else
            {
                AdditionalTicks = 0;
            }
            // A running timer whose StartTicks is at or before this deadline is kept, so the
            // earliest pending deadline wins. Otherwise the timer is restarted at the new
            // deadline.
            if (!(Timer.IsRunning && Timer.StartTicks <= dateTicks))
            {
                Timer.Start(dateTicks);
                // Traces only when more than 400,000 ticks were cut off. The message shows that
                // amount divided by 10,000, which is milliseconds.
                if (AdditionalTicks > 400000 && mMfc.Trace)
                {
                    MsgMfc.SendTraceMessage((object)mMfc, "TimerStart: Addition>400000 durch Toleranz von 3 Sekunden->" + ((AdditionalTicks) / (10000)).ToString());
                }
            }
            return AdditionalTicks;
        }

        /// <summary>
        /// During the on phase, publishes a live run time: the stored seconds plus the time since
        /// m_DTEndLagMaxTime, rounded to Laufzeit's decimal places. The accumulators are not
        /// changed. Example: 120 s stored and a segment begun 5.5 s ago give 125.5. Outside the on
        /// phase it does nothing.
        /// </summary>
        public void GetLaufzeit()
        {
            try
            {
                if (m_DTInputOnTime != DateTime.MinValue && m_DTEndLagMaxTime != DateTime.MinValue)
                {
                    DateTime tnow = DateTime.Now;
                    m_doubleEinschaltzeitTemp = MathMfc.Round(decVergangeneZeitSeit7030 + (tnow.Ticks - m_DTEndLagMaxTime.Ticks) / 10000000.0, Laufzeit.DecimalPlaces);

                    Laufzeit.Value = m_doubleEinschaltzeitTemp;

                    // Sets Reset back to Min if it is still at Max.
                    if (Reset.Value == Reset.Max)
                        Reset.Value = Reset.Min;
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage((object)mMfc, "GetLaufzeit()", ex);
            }
        }

        /// <summary>
        /// Closes the open run-time segment. It adds now minus m_DTEndLagMaxTime to the tick total,
        /// converts the total to seconds and writes the rounded value to Laufzeit. Callers clear
        /// m_DTEndLagMaxTime straight afterwards, so each segment is counted once. With no open
        /// segment it returns at once.
        /// </summary>
        private void ComputeLaufzeit(DateTime now)
        {
            if (m_DTEndLagMaxTime == DateTime.MinValue)
            {
                return;
            }
            TimeSpan diff = now.Subtract(m_DTEndLagMaxTime);
            m_decLaufZeit += diff.Ticks;
            decVergangeneZeitSeit7030 = Convert.ToDouble(m_decLaufZeit) / 10000000.0;

            m_doubleEinschaltzeitTemp = MathMfc.Round(decVergangeneZeitSeit7030, Laufzeit.DecimalPlaces);

            Laufzeit.Value = m_doubleEinschaltzeitTemp;
        }

        /// <summary>
        /// Routes a changed connector. Input reruns the phase logic, any of the six time settings
        /// triggers a recompute, Reset at Max clears the run time, and a new Laufzeit value
        /// replaces the total. Exceptions are reported against the connector.
        /// </summary>
        public void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                if (connector == Input)
                {
                    OnInputChanged(connector);
                }
                else if (connector == OnTimeMin || connector == OnTimeMax || connector == OffTimeMin || connector == OffTimeMax
                    || connector == Nachlaufzeit || connector == Verzoegerung)
                {
                    OnInputTimeChanged(connector);
                }
                else if (connector == Reset)
                {
                    if (Reset.Value == Reset.Max)
                    {
                        // In the on phase the segment restarts at now, so time from before the
                        // reset is not added later.
                        if (m_DTInputOnTime != DateTime.MinValue)
                            m_DTEndLagMaxTime = DateTime.Now;
                        ReleaseEinschaltzeit();
                    }
                }
                else if (connector == Laufzeit)
                {
                    if (Laufzeit.Value.HasValue)
                    {
                        // A value equal to the last one written here is ignored. Any other value
                        // becomes the new total; for example, 100 sets m_decLaufZeit to
                        // 1,000,000,000 ticks.
                        if (Laufzeit.Value.Value != m_doubleEinschaltzeitTemp)
                        {
                            m_doubleEinschaltzeitTemp = Laufzeit.Value.Value;
                            decVergangeneZeitSeit7030 = Laufzeit.Value.Value;
                            m_decLaufZeit = (long)(decVergangeneZeitSeit7030 * 10000000);

                            // Restarts the open segment so that time already elapsed is not added
                            // on top of the new total.
                            if (m_DTInputOnTime != DateTime.MinValue && m_DTEndLagMaxTime != DateTime.MinValue)
                                m_DTEndLagMaxTime = DateTime.Now;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
        }

        /// <summary>
        /// Zeroes the Laufzeit connector and both accumulators, leaving the phase timestamps alone.
        /// </summary>
        private void ReleaseEinschaltzeit()
        {
            Laufzeit.Value = 0;
            decVergangeneZeitSeit7030 = 0.0;
            m_decLaufZeit = 0;
        }

        /// <summary>
        /// If both phase timestamps are set, the state is inconsistent, so it is reset,
        /// re-initialised from Current and reported. After that, a change between the stored off
        /// phase and the current off input forces a fresh input-driven decision and drops pending
        /// Nachlaufzeit and Verzoegerung waits.
        /// </summary>
        private void OnInputChanged(object c)
        {
            if (mfbdZeitverwaltung())
            {
                if (m_DTInputOffTime != DateTime.MinValue && m_DTInputOnTime != DateTime.MinValue)
                {
                    OnResetting();
                    InitInput();
                    MsgMfc.SendMessage((object)mMfc, SystemMessageId.InitializePort, new string[] { "OnInputChanged" });
                }
                // True when the stored phase is the off phase. It is compared with whether the
                // input is off now to detect a real transition.
                bool inputOn_bLast = (m_DTInputOffTime != DateTime.MinValue);
                bool inputOn_b = IsInputOff();
                if (inputOn_bLast != inputOn_b)
                {
                    m_MainInterpreter = true;
                    m_DTEndLagMinTime = DateTime.MinValue;
                    m_DTDelayStartTime = DateTime.MinValue;
                }
                SetTimTimeAndCur(inputOn_b);
            }
        }

        /// <summary>
        /// The input counts as off when it has no value or equals Input.Min. As a side effect, any
        /// other value is kept in dOnValue for the on-phase output, so this call has to run before
        /// Current is set.
        /// </summary>
        protected virtual bool IsInputOff()
        {
            bool result = !Input.Value.HasValue || Input.Value.Value == Input.Min;
            if (!result)
            {
                dOnValue = Input.Value.Value;
            }
            return result;
        }

        private void OnInputTimeChanged(object c)
        {
            if (mfbdZeitverwaltung())
            {
                ComputeResult();
            }
        }

        /// <summary>
        /// The setter always reruns OnFreigabeChanged, even when the value does not change.
        /// </summary>
        public bool ManualMode
        {
            get
            {
                return blnManual;
            }
            set
            {
                blnManual = value;
                OnFreigabeChanged();
            }
        }

        /// <summary>
        /// Timing is active only outside manual mode and while the port's FreigabeEuI is true.
        /// </summary>
        private bool mfbdZeitverwaltung()
        {
            return !blnManual && mMfc.FreigabeEuI;
        }

        /// <summary>
        /// When timing is enabled, the phase state is rebuilt from Current and evaluated. When it
        /// is disabled, the timer stops and the timestamps are cleared, so a later enable starts
        /// fresh. Exceptions are reported.
        /// </summary>
        public void OnFreigabeChanged()
        {
            try
            {
                if (mfbdZeitverwaltung())
                {
                    OnResetting();
                    InitInput();
                    ComputeResult();
                }
                else
                {
                    StopTimer();
                    OnResetting();
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage((object)mMfc, "OnFreigabeChanged", ex);
            }
        }

        /// <summary>
        /// Clears all five phase timestamps. m_DTStartLeadMin, m_MainInterpreter and the run time
        /// are left unchanged.
        /// </summary>
        private void OnResetting()
        {
            m_DTEndLagMinTime = DateTime.MinValue;
            m_DTInputOnTime = DateTime.MinValue;
            m_DTDelayStartTime = DateTime.MinValue;
            m_DTInputOffTime = DateTime.MinValue;
            m_DTEndLagMaxTime = DateTime.MinValue;
        }

        /// <summary>
        /// Marks the timer as not running, so StartTimerAndComputeNextTime will arm it again, then
        /// re-evaluates if timing is enabled.
        /// </summary>
        private void Timer_Tick(object state)
        {
            Timer.IsRunning = false;
            if (mfbdZeitverwaltung())
            {
                ComputeResult();
            }
        }

        /// <summary>
        /// True when the next evaluation has to react to the input, as after a start, a transition
        /// or an inconsistency. Once the input has been acted on it becomes false, and from then on
        /// only the maximum times are checked.
        /// </summary>
        private bool m_MainInterpreter;

        /// <summary>
        /// IsInputOff runs first, so dOnValue is current before SetTimTimeAndCur sets the output.
        /// </summary>
        public void ComputeResult()
        {
            SetTimTimeAndCur(IsInputOff());
        }

        // Sleeptime: Breite Befehlsbündel abbilden
        long BefehlsbündelBreite;

        /// <summary>
        /// State machine run while holding mMfc.LockObject. Here input is true when the input is
        /// off. While the schema runs, it settles the phase flags, decides transitions, arms the
        /// timer and sets Current. Otherwise it passes the input straight through. Exceptions are
        /// reported.
        /// </summary>
        private void SetTimTimeAndCur(bool input)
        {
            MonitorExt.Enter2((object)mMfc.LockObject, (object)mMfc);
            try
            {
                DateTime now = DateTime.Now;
                if (mMfc.FunctionBlock.Schema.IsRunning)
                {
                    // Local flags mirror the stored phase: on phase if m_DTInputOnTime is set, off
                    // phase if m_DTInputOffTime is set. They change as transitions happen below
                    // and decide Current at the end.
                    var blnOnTimeMin = m_DTInputOnTime != DateTime.MinValue;
                    var blnOffTimeMin = m_DTInputOffTime != DateTime.MinValue;
                    var started = false;
                    // Both phases set: with input true the off phase is dropped and the on phase
                    // kept; otherwise the on phase and its segment are dropped. The kept phase's
                    // maximum time is armed if above zero, and the inconsistency is reported along
                    // with Current's value.
                    if (blnOnTimeMin & blnOffTimeMin)
                    {
                        m_MainInterpreter = true;
                        string message;
                        if (input)
                        {
                            blnOffTimeMin = false;
                            m_DTInputOffTime = DateTime.MinValue;
                            if (OnTimeMax.Value.HasValueGT0)
                            {
                                message = "OnTimeMax.Value.Value otherwise true:";
                                StartTimerAndComputeNextTime(m_DTInputOnTime.AddSeconds(OnTimeMax.Value.Value).Ticks);
                                started = true;
                            }
                            else
                            {
                                message = "OnTimeMax.Value.Value otherwise false.";
                            }
                        }
                        else
                        {
                            m_DTInputOnTime = DateTime.MinValue;
                            m_DTEndLagMaxTime = DateTime.MinValue;
                            blnOnTimeMin = false;
                            if (OffTimeMax.Value.HasValueGT0)
                            {
                                message = "OnTimeMax.Value.Value otherwise true:";
                                StartTimerAndComputeNextTime(m_DTInputOffTime.AddSeconds(OffTimeMax.Value.Value).Ticks);
                                started = true;
                            }
                            else
                            {
                                message = "OnTimeMax.Value.Value otherwise false.";
                            }
                        }
                        message = message + " Current.Value=" + Current.Value.ToString();
                        MsgMfc.SendMessage((object)mMfc, SystemMessageId.PortComputeValueFailed, new InvalidOperationException("OnTimeMin and OffTimeMin set. Inconsistency at: " + message + "."), true);
                    }
                    // Seconds spent in the on phase so far. It stays 0 outside that phase and is
                    // used only by the OnTimeMax check.
                    double doubleWatchTimeInputOn = 0;
                    if (blnOnTimeMin)
                    {
                        doubleWatchTimeInputOn = TimeSpanExt.GetTotalSeconds(now.Subtract(m_DTInputOnTime));
                    }
                    if (m_MainInterpreter)
                    {
                        // Input off while already in the off phase needs no action. Otherwise the
                        // Nachlaufzeit wait and OnTimeMin must both pass before switching to off.
                        if (input)
                        {
                            if (blnOffTimeMin)
                            {
                                m_MainInterpreter = false;
                            }
                            else
                            {
                                var blnMinRunPassed = false;
                                // The Nachlaufzeit wait applies only in the on phase. The first
                                // pass sets its deadline and arms the timer, a pass after the
                                // deadline lets the switch go ahead, and an earlier pass re-arms
                                // the timer. Example: with Nachlaufzeit 10 started at t, the
                                // switch is considered at the first evaluation after t+10 s.
                                if (Nachlaufzeit.Value.HasValue && blnOnTimeMin)
                                {
                                    blnMinRunPassed = true;
                                    if (m_DTEndLagMinTime == DateTime.MinValue)
                                    {
                                        m_DTEndLagMinTime = now;
                                        m_DTStartLeadMin = m_DTEndLagMinTime.AddSeconds(Nachlaufzeit.Value.Value);
                                        StartTimerAndComputeNextTime(m_DTStartLeadMin.Ticks);
                                        started = true;
                                    }
                                    else if (now > m_DTStartLeadMin)
                                    {
                                        blnMinRunPassed = false;
                                    }
                                    else
                                    {
                                        StartTimerAndComputeNextTime(m_DTStartLeadMin.Ticks);
                                        started = true;
                                    }
                                }
                                if (!blnMinRunPassed)
                                {
                                    // Switches to off only once the on phase has lasted longer
                                    // than OnTimeMin. Until then, the timer is armed for the end
                                    // of OnTimeMin.
                                    if (blnOnTimeMin && OnTimeMin.Value.HasValue)
                                    {
                                        var blnOnTimeMinPassed = now > m_DTInputOnTime.AddSeconds(OnTimeMin.Value.Value);
                                        if (blnOnTimeMinPassed)
                                        {
                                            blnOnTimeMin = false;
                                            blnOffTimeMin = true;
                                            m_MainInterpreter = false;
                                            if (OffTimeMax.Value.HasValue)
                                            {
                                                // The off-phase start is backdated by the ticks cut
                                                // off, so deadline minus start still equals
                                                // OffTimeMax. Example: a cut of 300,000 ticks moves
                                                // the start 0.03 s earlier.
                                                var additionticks = StartTimerAndComputeNextTime(now.AddSeconds(OffTimeMax.Value.Value).Ticks);
                                                m_DTInputOffTime = new DateTime(now.Ticks - additionticks);
                                                started = true;
                                            }
                                            else
                                            {
                                                m_DTInputOffTime = now;
                                            }
                                            // Run time is closed before the on-phase stamps are
                                            // cleared, because ComputeLaufzeit reads
                                            // m_DTEndLagMaxTime.
                                            ComputeLaufzeit(now);
                                            m_DTInputOnTime = DateTime.MinValue;
                                            m_DTEndLagMaxTime = DateTime.MinValue;
                                            m_DTEndLagMinTime = DateTime.MinValue;
                                        }
                                        else
                                        {
                                            StartTimerAndComputeNextTime(m_DTInputOnTime.AddSeconds(OnTimeMin.Value.Value).Ticks);
                                            started = true;
                                        }
                                    }
                                    else
                                    {
                                        // With no on phase, or with no OnTimeMin value, the switch
                                        // to off happens at once.
                                        blnOffTimeMin = true;
                                        blnOnTimeMin = false;
                                        m_MainInterpreter = false;
                                        if (OffTimeMax.Value.HasValue)
                                        {
                                            var additionticks = StartTimerAndComputeNextTime(now.AddSeconds(OffTimeMax.Value.Value).Ticks);
                                            m_DTInputOffTime = new DateTime(now.Ticks - additionticks);
                                            started = true;
                                        }
                                        else
                                        {
                                            m_DTInputOffTime = now;
                                        }
                                        ComputeLaufzeit(now);
                                        m_DTInputOnTime = DateTime.MinValue;
                                        m_DTEndLagMaxTime = DateTime.MinValue;
                                        m_DTEndLagMinTime = DateTime.MinValue;
                                    }
                                }
                            }
                        }
                        else if (blnOnTimeMin)
                        {
                            m_MainInterpreter = false;
                        }
                        else
                        {
                            // Input on in any other state: the Verzoegerung wait works like the
                            // Nachlaufzeit wait above and shares m_DTStartLeadMin. OffTimeMin must
                            // also pass before switching to on.
                            var blnMinPause = false;
                            if (Verzoegerung.Value.HasValue && blnOffTimeMin)
                            {
                                blnMinPause = true;
                                if (m_DTDelayStartTime == DateTime.MinValue)
                                {
                                    m_DTDelayStartTime = now;
                                    m_DTStartLeadMin = m_DTDelayStartTime.AddSeconds(Verzoegerung.Value.Value);
                                    StartTimerAndComputeNextTime(m_DTStartLeadMin.Ticks);
                                    started = true;
                                }
                                else if (now > m_DTStartLeadMin)
                                {
                                    blnMinPause = false;
                                }
                                else
                                {
                                    StartTimerAndComputeNextTime(m_DTStartLeadMin.Ticks);
                                    started = true;
                                }
                            }
                            if (!blnMinPause)
                            {
                                if (blnOffTimeMin && OffTimeMin.Value.HasValue)
                                {
                                    var blnOffTimeMinPassed = now > m_DTInputOffTime.AddSeconds(OffTimeMin.Value.Value);
                                    if (blnOffTimeMinPassed)
                                    {
                                        // Switching to on opens a new run-time segment at now and
                                        // clears the off-phase and delay stamps.
                                        blnOnTimeMin = true;
                                        blnOffTimeMin = false;
                                        m_DTEndLagMaxTime = now;
                                        m_DTInputOffTime = DateTime.MinValue;
                                        m_DTDelayStartTime = DateTime.MinValue;
                                        m_MainInterpreter = false;
                                        if (OnTimeMax.Value.HasValue)
                                        {
                                            var additionticks = StartTimerAndComputeNextTime(now.AddSeconds(OnTimeMax.Value.Value).Ticks);
                                            m_DTInputOnTime = new DateTime(now.Ticks - additionticks);
                                            started = true;
                                        }
                                        else
                                        {
                                            m_DTInputOnTime = now;
                                        }
                                    }
                                    else
                                    {
                                        StartTimerAndComputeNextTime(m_DTInputOffTime.AddSeconds(OffTimeMin.Value.Value).Ticks);
                                        started = true;
                                    }
                                }
                                else
                                {
                                    // With no off phase, or with no OffTimeMin value, the switch
                                    // to on happens at once.
                                    blnOnTimeMin = true;
                                    blnOffTimeMin = false;
                                    m_DTEndLagMaxTime = now;
                                    m_DTInputOffTime = DateTime.MinValue;
                                    m_DTDelayStartTime = DateTime.MinValue;
                                    m_MainInterpreter = false;
                                    if (OnTimeMax.Value.HasValue)
                                    {
                                        var additionticks = StartTimerAndComputeNextTime(now.AddSeconds(OnTimeMax.Value.Value).Ticks);
                                        m_DTInputOnTime = new DateTime(now.Ticks - additionticks);
                                        started = true;
                                    }
                                    else
                                    {
                                        m_DTInputOnTime = now;
                                    }
                                }
                            }
                        }
                    }
                    else if (blnOnTimeMin)
                    {
                        if (OnTimeMax.Value.HasValue)
                        {
                            if (doubleWatchTimeInputOn <= OnTimeMax.Value.Value)
                            {
                                StartTimerAndComputeNextTime(m_DTInputOnTime.AddSeconds(OnTimeMax.Value.Value).Ticks);
                                started = true;
                            }
                            else
                            {
                                blnOnTimeMin = false;
                                blnOffTimeMin = true;
                                if (OffTimeMax.Value.HasValue)
                                {
                                    var additionticks = StartTimerAndComputeNextTime(now.AddSeconds(OffTimeMax.Value.Value).Ticks);
                                    m_DTInputOffTime = new DateTime(now.Ticks - additionticks);
                                    started = true;
                                }
                                else
                                {
                                    m_DTInputOffTime = now;
                                }
                                ComputeLaufzeit(now);
                                m_DTInputOnTime = DateTime.MinValue;
                                m_DTEndLagMaxTime = DateTime.MinValue;
                            }
                        }
                    }
                    else if (blnOffTimeMin)
                    {
                        if (OffTimeMax.Value.HasValue)
                        {
                            var doubleWatchTimeInputOff = TimeSpanExt.GetTotalSeconds(now.Subtract(m_DTInputOffTime));
                            if (doubleWatchTimeInputOff <= OffTimeMax.Value.Value)
                            {
                                StartTimerAndComputeNextTime(m_DTInputOffTime.AddSeconds(OffTimeMax.Value.Value).Ticks);
                                started = true;
                            }
                            else
                            {
                                blnOffTimeMin = false;
                                blnOnTimeMin = true;
                                m_DTEndLagMaxTime = now;
                                if (OnTimeMax.Value.HasValue)
                                {
                                    var additionticks = StartTimerAndComputeNextTime(now.AddSeconds(OnTimeMax.Value.Value).Ticks);
                                    m_DTInputOnTime = new DateTime(now.Ticks - additionticks);
                                    started = true;
                                }
                                else
                                {
                                    m_DTInputOnTime = now;
                                }
                                m_DTInputOffTime = DateTime.MinValue;
                            }
                        }
                    }
                    // The alignment anchor is taken from the first evaluation and kept while each
                    // following evaluation arms the timer. An evaluation that arms nothing clears
                    // it. Because this step runs after the timer calls, the evaluation that sets
                    // the anchor is itself not aligned.
                    if (BefehlsbündelBreite == 0)
                    {
                        BefehlsbündelBreite = now.Ticks;
                    }
                    else
                    {
                        if (!started)
                        {
                            BefehlsbündelBreite = 0;
                        }
                    }

                    // On phase gives Max for a Boolean output and dOnValue otherwise, and off
                    // phase gives Min. With neither phase set, Current is left unchanged.
                    if (blnOnTimeMin)
                    {
                        if (Current.ValueType == PortConnectorValueTypes.Boolean)
                            Current.Value = Current.Max;
                        else
                            Current.Value = dOnValue;
                    }
                    if (blnOffTimeMin)
                        Current.Value = Current.Min;
                }
                else if (!mMfc.FunctionBlock.Schema.IsStarting)
                {
                    if (input)
                    {
                        if (!Nachlaufzeit.Value.HasValueGT0)
                        {
                            Current.Value = Current.Min;
                        }
                    }
                    else
                    {
                        if (!Verzoegerung.Value.HasValueGT0)
                        {
                            if (Current.ValueType == PortConnectorValueTypes.Boolean)
                                Current.Value = Current.Max;
                            else
                                Current.Value = Input.Value.Value;
                        }
                    }
                }

                if (mMfc.Trace)
                {
                    MsgMfc.SendTraceMessage((object)mMfc, "Out:" + Current.Value.ToString() + "|TimerRunning: " + (!input).ToString() + "|Trigger ");
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage((object)mMfc, "TimerMfc_PortCompute", ex);
            }
            finally
            {
                // Exits the monitor on mMfc.LockObject on every path, including after an
                // exception.
                Monitor.Exit(mMfc.LockObject);
            }
        }
    }
}
