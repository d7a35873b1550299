/*
 * Switches a state on for a fixed runtime after an input has stayed off for a fixed delay, using
 * two timers whose callbacks run under the port's lock. When the input turns off
 * (OnOffChanged(true)), the delay timer starts, and turning back on stops it. When the delay timer
 * fires while the schema runs, the run timer starts, StateIsOn becomes true and StateChanged is
 * raised. When the runtime ends, StateIsOn is cleared and StateChanged is raised again. Timers are
 * armed only while the object is activated, FreigabeAbs is set, the schema runs and both durations
 * are at least one second.
 */
using System;
using System.IO;

using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Internal;
using Lorralor.Assemble.Model.Ins;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Sff;
using Lorralor.Assemble.Model.Values;
using Lorralor.Assemble.Model.MimeTypes;
using Lorralor.Assemble.Model.MimeTypes.File;
using Lorralor.Assemble.Model.Compatibility;


namespace Lorralor.Assemble.Model.Ports
{
    /// <summary>
    /// Delay- und Rundlaufzeit-Element
    /// </summary>
    public class AbsBaseMfc : IDisposable
    {
        /// <summary>
        /// Windowslaufzeit in 100ns
        /// </summary>
        private long                    m_DelayTime;
        /// <summary>
        /// Windowslaufzeit in 100ns
        /// </summary>
        private long                    m_RunTime;
        /// <summary>
        /// Port Objekt um den Freigabeflag zu checken
        /// </summary>
        private PortBaseMfc             m_Port;
        /// <summary>
        /// Delay-Timer
        /// </summary>
        private TimerMfc                      m_DelayTimer;
        /// <summary>
        /// Runtime-Timer
        /// </summary>
        private TimerMfc                      m_RunTimer;
        /// <summary>
        /// Off-Flag des Moduls
        /// </summary>
        private bool                    m_BoolOffFlag;
        /// <summary>
        /// Event das ggfs. beim Wechsel des abs-Status'signalisert werden muss
        /// </summary>
        private RssEventHandler         m_StateChanged;
        /// <summary>
        /// Abs-Status
        /// </summary>
        private bool                    m_IsOn;
        /// <summary>
        /// Freigabe fuer die gesamte Funktion
        /// </summary>
        private bool                    m_FreigabeAbs;
        /// <summary>
        /// Set by Activate and cleared by Deactivate. While it is false, AlignTimer,
        /// ParameterChanged, SchemaStopping and OnOffChanged leave the timers alone.
        /// </summary>
        bool m_Active;

        /// <summary>
        /// The port supplies the lock object, the trace flag and the schema state. Both timers are
        /// created here but not started, and both callbacks ignore their state object.
        /// </summary>
        public AbsBaseMfc(PortBaseMfc port)
        {
            m_Port = port;
            m_DelayTimer = new TimerMfc(new System.Threading.TimerCallback(ReachedDelayTime), null);
            m_DelayTimer.Name = "DelayTimer";
            m_RunTimer = new TimerMfc(new System.Threading.TimerCallback(ReachedRuntime), null);
            m_RunTimer.Name = "RunTimer";
        }
        public uint DelaySEC
        {
            // Durations are stored in 100 ns ticks, so 5 seconds is held as 50,000,000. Reading
            // divides and truncates back to whole seconds.
            get { return (uint)(m_DelayTime / 10000000); }
            // Setting a duration realigns the timers at once, so deserializing or reparameterizing
            // can start the delay timer.
            set { m_DelayTime = value * 10000000L; AlignTimer(); }
        }
        public uint RuntimeSEC
        {
            get { return (uint)(m_RunTime / 10000000); }
            set { m_RunTime = value * 10000000L; AlignTimer(); }
        }
        public event RssEventHandler StateChanged
        {
            add { m_StateChanged += value; }
            remove { m_StateChanged -= value; }
        }
        /// <summary>
        /// Handlers run synchronously on the calling thread; when called from a timer callback,
        /// that thread still holds the port lock.
        /// </summary>
        protected void SignalStateChanged()
        {
            if (m_StateChanged != null)
                m_StateChanged(this);
        }
        public bool StateIsOn
        {
            get { return m_IsOn; }
        }
        /// <summary>
        /// Freigabe fuer die gesamte Funktion
        /// </summary>
        public bool FreigabeAbs
        {
            get { return m_FreigabeAbs; }
            set
            {
                // Only a real change has an effect. Enabling aligns the timers. Disabling stops
                // the delay timer and the run timer, and if the state was on, it ends at once
                // through ReachedRuntime so that StateChanged reports off.
                if (m_FreigabeAbs != value)
                {
                    m_FreigabeAbs = value;
                    if (m_FreigabeAbs)
                        AlignTimer();
                    else
                    {
                        if (m_DelayTimer.IsRunning)
                            m_DelayTimer.Stop();
                        if (m_RunTimer.IsRunning || m_IsOn)
                        {
                            m_RunTimer.Stop();
                            if (m_IsOn)
                                ReachedRuntime();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Delay timer callback. The port lock is taken with MonitorExt.Enter2 and released in
        /// finally, so the callback never interleaves with other code locking the same object. If
        /// the schema has stopped, nothing is started or signalled.
        /// </summary>
        private void ReachedDelayTime(Object stateObject)
        {
            MonitorExt.Enter2(m_Port.LockObject, m_Port);
            try
            {
                if (m_Port.FunctionBlock.Schema.IsRunning)
                {
                    if (m_Port.Trace) MsgMfc.SendTraceMessage(this, "ReachedDelayTime()");
                    // The runtime is added to the delay timer's StartTicks rather than to the
                    // current time.
                    m_RunTimer.Start(m_DelayTimer.StartTicks + m_RunTime);
                    m_IsOn = true;
                    SignalStateChanged();
                }//if( m_Port.FunctionBlock.Schema.IsRunning )
            }
            catch (Exception ex)
            {
                // Errors are reported through MsgMfc and not rethrown, so none escapes the timer
                // thread.
                MsgMfc.SendMessage(this, SystemMessageId.PortComputeValueFailed, ex, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(m_Port.LockObject);
            }
        }
        /// <summary>
        /// Run timer callback; it wraps the shared ReachedRuntime in the port lock, in the same way
        /// as ReachedDelayTime.
        /// </summary>
        private void ReachedRuntime(Object stateObject)
        {
            MonitorExt.Enter2(m_Port.LockObject, m_Port);
            try
            {
                ReachedRuntime();
            }
            catch (Exception ex)
            {
                MsgMfc.SendMessage(this, SystemMessageId.PortComputeValueFailed, ex, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(m_Port.LockObject);
            }
        }
        /// <summary>
        /// Shared by the run timer callback and the FreigabeAbs setter. While the schema is
        /// stopped, m_IsOn keeps its value and no event is raised.
        /// </summary>
        private void ReachedRuntime()
        {
            if (m_Port.FunctionBlock.Schema.IsRunning)
            {
                if (m_Port.Trace) MsgMfc.SendTraceMessage(this, "ReachedRuntime()");
                m_IsOn = false;
                SignalStateChanged();
            }//if( m_Port.FunctionBlock.Schema.IsRunning )
        }
        public void Activate()
        {
            // Uses the port's FreigabeEuI as the enable flag.
            Activate(m_Port.FreigabeEuI);
        }
        public void Activate(bool bFreigabeAbs)
        {
            try
            {
                if (m_Port.Trace) MsgMfc.SendTraceMessage(this, "activate(" + bFreigabeAbs);
                // Writes the field rather than the property, so activation neither starts nor
                // stops a timer; SchemaStarted or ParameterChanged does the aligning.
                m_FreigabeAbs = bFreigabeAbs;
                m_Active = true;
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(m_Port, ResultValue.PortActivationFailed, ex);
            }
        }
        /// <summary>
        /// Reparameterirung
        /// </summary>
        internal void ParameterChanged()
        {
            if (m_Active && m_FreigabeAbs)
                AlignTimer();
        }
        /// <summary>
        /// Schema laeuft: Timer wie nach einer Reparameterierung ausrichten
        /// </summary>
        public void SchemaStarted()
        {
            ParameterChanged();
        }
        /// <summary>
        /// Stoppt beide Timer, wenn das Schema des Ports einen CommandQueue hat
        /// </summary>
        public void SchemaStopping()
        {
            // Timers are stopped only when every link down to the schema's CommandQueue exists.
            // m_IsOn is left unchanged and StateChanged is not raised.
            if (m_Active && m_Port != null && m_Port.FunctionBlock != null && m_Port.FunctionBlock.Schema != null && m_Port.FunctionBlock.Schema.CommandQueue != null)
            {
                m_DelayTimer.Stop();
                m_RunTimer.Stop();
            }
        }
        public void Dispose()
        {
            // Timers are disposed first. Deactivate must run before the port is cleared because it
            // reads m_Port.Trace, and the null check keeps a second Dispose from calling it again.
            m_RunTimer.Dispose();
            m_DelayTimer.Dispose();
            if (m_Port != null)
            {
                Deactivate();
                m_Port = null;
            }
        }
        public void Deactivate()
        {
            try
            {
                if (m_Port.Trace) MsgMfc.SendTraceMessage(this, "deactivate()");
                // Only the flag is cleared; timers already running are not stopped here.
                m_Active = false;
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(m_Port, ResultValue.PortDeactivationFailed, ex);
            }
        }
        /// <summary>
        /// Timer referenzieren
        /// </summary>
        void AlignTimer()
        {
            // Besides the enable conditions, both durations must be at least
            // TimeSpan.TicksPerSecond and the input must currently be off. For example, a delay of
            // 0 seconds never arms the timer.
            if (m_Active && m_FreigabeAbs && m_Port.FunctionBlock.Schema.IsRunning && m_DelayTime >= TimeSpan.TicksPerSecond && m_RunTime >= TimeSpan.TicksPerSecond && m_BoolOffFlag)
            {//ganze Funktion muss aktiv sein und Timer muessen einen Plausiblen Wert enthalten
                if (m_Port.Trace) MsgMfc.SendTraceMessage(this, "AlignTimer()");
                // Only the delay timer is started here; the run timer is started later by
                // ReachedDelayTime.
                m_DelayTimer.Start(System.DateTime.Now.Ticks + m_DelayTime);
            }
        }
        public void OnOffChanged(bool bIsOff)
        {
            try
            {

                // If any condition fails, the timers are left as they are, but the off flag below
                // is still recorded so that a later AlignTimer sees the current input state.
                if (m_Active && FreigabeAbs && m_Port.FunctionBlock.Schema.IsRunning && m_DelayTime >= TimeSpan.TicksPerSecond && m_RunTime >= TimeSpan.TicksPerSecond)
                {//ganze Funktion muss aktiv sein und Timer muessen einen Plausiblen Wert enthalten
                    if (bIsOff)
                    {//Schleife liegt auf Off
                        // Only the on-to-off edge starts the delay, so repeated off reports do not
                        // push its end further out.
                        if (!m_BoolOffFlag)
                        {//Wird Off
                            if (m_Port.Trace)
                                MsgMfc.SendTraceMessage(this, "OnOffChanged(bIsOff=True)::Starting abs-delay (isOn=" + m_IsOn);
                            m_DelayTimer.Start(System.DateTime.Now.Ticks + m_DelayTime);
                        }
                        else
                        {//ist bereit Off
                            if (m_Port.Trace)
                                MsgMfc.SendTraceMessage(this, "OnOffChanged(bIsOff=True)::Ignoriert, (ist bereits off) (isOn=" + m_IsOn);
                        }
                    }
                    else
                    {//muss On sein
                        if (m_BoolOffFlag)
                        {//von Off --> On
                            if (m_Port.Trace)
                                MsgMfc.SendTraceMessage(this, "OnOffChanged(bIsOff=False)::Stopping DelayTimer (isOn=" + m_IsOn);
                            // Turning back on cancels a pending delay but leaves a running runtime
                            // and m_IsOn alone.
                            m_DelayTimer.Stop();
                        }
                        else//ist bereits On
                        {
                            if (m_Port.Trace)
                                MsgMfc.SendTraceMessage(this, "OnOffChanged(bIsOff=False)::Ignoriert, (ist bereits ON) (isOn=" + m_IsOn);
                        }
                    }
                }
                // Recorded after the edge checks above, so each of them compares against the
                // previous input state.
                m_BoolOffFlag = bIsOff;
            }
            catch (Exception ex)
            {
                MsgMfc.SendMessage(this, SystemMessageId.PortComputeValueFailed, ex, true);
            }
        }
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Writes the delay first and then the runtime, both as whole seconds. DeSerialize
            // reads them in the same order, and any fraction of a second is lost.
            serializer.SerializeCount(stream, DelaySEC);
            serializer.SerializeCount(stream, RuntimeSEC);
        }
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Each assignment goes through the property setter and so may arm the delay timer.
            DelaySEC = serializer.DeSerializeCount(stream);
            RuntimeSEC = serializer.DeSerializeCount(stream);
        }
    }
}
