/*
 * Implements an event logic port: a boolean Current output driven from an Input that may be
 * Boolean or Number, with all timing handed to an EventTimerBase built over those two connectors.
 * Each lifecycle and change hook first lets the base class act, then forwards the same call to the
 * timer. The connector-change and Freigabe hooks do both steps under LockObject. EventTimerBase
 * supplies the rule that decides when the input counts as off. Serialization puts a one-byte
 * format version ahead of the base data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class EventPortMfc : LogicPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable
    {
        #region Enumeration EventPortMfc.Connectors

        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            Input = 11,
            OnTimeMax = 12,
            OnTimeMin = 13,
            OffTimeMax = 14,
            OffTimeMin = 15,
            Nachlaufzeit = 16,
            Verzoegerung = 17,
            Laufzeit = 18,
            Reset = 19,
        }

        #endregion Enumeration EventPortMfc.Connectors

        /// <summary>
        /// Format version byte written ahead of the base data; DeSerialize accepts only the value
        /// 1.
        /// </summary>
        private byte SerializerVersion = 1;
        private EventTimerBase eventTimer;

        public PortConnector Input;

        public EventPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Event)
        {
            // Output connector with fixed limits; the EventTimerBase constructor takes its Max as
            // the timer's on value.
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Boolean);
            Current.CanChangeLimits = false;

            // Input - Eingang des Ereignisports
            Input = new PortConnector(this, (byte)Connectors.Input, true, false, PortConnectorValueTypes.Boolean);
            // Starts without a value, which IsInputOff reports as off until a real value arrives.
            Input.Value = NullReasons.NoValue;
            Input.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean, PortConnectorValueTypes.Number };
            Input.CanChangeLimits = true;
            Input.IsImportantForLogic = true;

            // Created last because it receives both connectors, so they must already exist.
            eventTimer = new EventTimerBase(Current, Input);
        }

        public override void SchemaStarted()
        {
            base.SchemaStarted();

            eventTimer.SchemaStarted();
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();

            eventTimer.SchemaStopping();
        }

        public override void Dispose()
        {
            eventTimer.Dispose();
            eventTimer = null;

            DisposeConnector(ref Input);

            base.Dispose();
        }

        public override void ResetValues(bool complete)
        {
            if (complete)
            {
                base.ResetValues(complete);
            }
            else
            {
                if (Trace)
                {
                    MsgMfc.SendMessage(this, SystemMessageId.ResetOutput);
                }

                // On a partial reset with FreigabeExt set, every dynamic connector except Laufzeit
                // loses its value, so the run time survives. The timer is reset afterwards on both
                // partial and complete resets.
                if (FreigabeExt)
                {
                    for (int i = 0; i < ConnectorList.Count; i++)
                    {
                        PortConnectorEntry cre = ConnectorList.Get(i);
                        if (cre.Connector.IsDynamicValue && cre.Connector.ConID != (byte)Connectors.Laufzeit)
                        {
                            cre.Connector.Value = NullReasons.NoValue;
                        }
                    }
                }
            }

            eventTimer.ResetValues(complete);
        }

        /// <summary>
        /// Returns false and leaves the timer untouched while FreigabeEuI is off. Otherwise it asks
        /// the timer to update its run time and returns true.
        /// </summary>
        public override bool GetPortValue()
        {
            if (!FreigabeEuI)
            {
                return false;
            }

            eventTimer.GetLaufzeit();

            return true;
        }

        /// <summary>
        /// Wird ausgelöst wenn ein Connector seinen Wert ändert
        /// </summary>
        /// <param name="connector">der veränderte Port</param>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            // Base and timer both see the change within one hold of LockObject. An exception is
            // reported through MsgMfc rather than thrown to the caller, and finally always
            // releases the lock.
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);

                eventTimer.ConnectorValueChanged(connector);
            }
            catch (Exception exj)
            {
                MsgMfc.SendCVCException(connector, exj);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.OnFreigabeChanged();

                eventTimer.OnFreigabeChanged();
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Does nothing without FreigabeEuI; otherwise the timer computes the output.
        /// </summary>
        public override void ComputeResult()
        {
            if (!FreigabeEuI)
            {
                return;
            }
            eventTimer.ComputeResult();
        }

        #region ISerialize Members

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(SerializerVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream, which the cast turns into 255, and the default
            // case then rejects it with NotSupportedException.
            byte serializerVersion = (byte)stream.ReadByte();
            switch (serializerVersion)
            {
                case 1:
                    base.DeSerialize(serializer, stream);
                    break;
                default:
                    throw new System.NotSupportedException("DeSerialize EventPortMfc wrong SerializerVersion: " + serializerVersion.ToString());
            }
        }

        #endregion ISerialize Members
    }
    
   
    
    /// <summary>
    /// Timer specialisation for the event port. It remembers the last number seen on Input and the
    /// last on/off decision made for boolean input.
    /// </summary>
    public class EventTimerBase : TimerBaseMfc
    {
        /// <summary>
        /// Last number seen on Input. It stays NoValue until the first value arrives, which lets
        /// IsInputOff recognise the first value after a restart.
        /// </summary>
        private DoubleN dOldInputValue = NullReasons.NoValue;
        /// <summary>
        /// Last decision for boolean input, returned again while the input stays at its Min; it
        /// starts as off.
        /// </summary>
        private bool bOnTime = true;

        public EventTimerBase(PortConnector pcCurrent, PortConnector pcInput)
            : base(pcCurrent, pcInput)
        {
            dOnValue = Current.Max;
        }

        /// <summary>
        /// Empty override, so a change of Input's value type or limits triggers no action in this
        /// timer.
        /// </summary>
        protected override void Input_ValueTypeOrLimitsChanged(object sender)
        {
        }

        protected override bool IsInputOff()
        {
            // IsInputOff soll TRUE zurückgeben wenn der Min Value am Eingang anliegt und
            // soll FALSE zurück geben wenn ein anderer Wert als der Min Value am Eingang anliegt.

            if (!Input.Value.HasValue)                              // Eingang kann nicht NULL sein!!!
            {
                return true;
            }

            // Boolean case, traced: Input on with Current at Min gives false (input active). Input
            // on with Current above Min gives true. Input back at Min returns the stored answer
            // unchanged.
            if (Input.ValueType == PortConnectorValueTypes.Boolean)
            {
                if (Input.Value.Value != Input.Min)
                {
                    if (!Current.Value.HasValue)                             // Current kann nicht NULL sein!!!
                    {
                        return true;
                    }

                    bOnTime = !(Current.Value.Value == Current.Min);   // Zeitgesteuert

                }
                return bOnTime;
            }

            // Value Eingang !!!
            if (Input.Value != dOldInputValue)
            {
                // Number case: a changed value returns true only when no earlier value was stored.
                // Example: stored NoValue and Input 5 gives true and stores 5. Input 7 then gives
                // false and stores 7. Input 7 again falls through to true.
                bool useMax = false;
                if (!dOldInputValue.HasValue)
                {
                    // Ausloesung bei Neustart
                    useMax = true;
                }

                dOldInputValue = Input.Value;
                return useMax;
            }

            // konstanter Wert am Eingang
            return true;
        }
    }

}
