/*
 * Exposes a timer function-block port with a boolean-or-number Input and Current output, and hands
 * the timing work to a TimerBaseMfc built over these two connectors. Schema start and stop, value
 * changes, Freigabe changes, resets and computation each reach that object after the base class
 * has handled them. Value and Freigabe changes are handled while holding LockObject. ComputeResult
 * and GetPortValue return early unless FreigabeEuI is set. The stream format is one version byte
 * followed by the base data.
 */
using System;
using System.Threading;

using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using System.IO;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class TimerPortMfc : LogicPortBaseMfc, ITimedGetValue, Model.Serializer.ISerializeMfc
    {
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

        public PortConnector Input;

        #region private things

        TimerBaseMfc _TimerBase;
        private byte _SerializeVersion = 1;

        //constructor
        public TimerPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Timer)
        {
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Boolean);
            Current.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean, PortConnectorValueTypes.Number };
            Current.CanChangeLimits = false;
            Current.CanChangeValueType = false;

            Input = new PortConnector(this, (byte)Connectors.Input, true, false, PortConnectorValueTypes.Boolean);
            // Input starts at its minimum, so the timer begins from a defined low input rather
            // than no value.
            Input.Value = (DoubleN)Input.Min;
            Input.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean, PortConnectorValueTypes.Number };
            Input.CanChangeLimits = false;
            Input.CanChangeValueType = false;

            // Must come after both connectors are configured, since it receives them. Dispose
            // releases it before disposing Input.
            _TimerBase = new TimerBaseMfc(Current, Input);
        }

        //destructor
        public override void Dispose()
        {
            _TimerBase.Dispose();
            _TimerBase = null;
            DisposeConnector(ref Input);
            base.Dispose();
        }

        #endregion

        public override void SchemaStarted()
        {
            base.SchemaStarted();
            _TimerBase.SchemaStarted();
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();
            _TimerBase.SchemaStopping();
        }

        public override void SourceConnectionListChanged(PortConnector connector)
        {
            base.SourceConnectionListChanged(connector);
        }

        public override void SinkConnectionListChanged(PortConnector connector)
        {
            base.SinkConnectionListChanged(connector);
        }

        /// <summary>
        /// A complete reset goes to the base class. A partial one, when FreigabeExt is set, clears
        /// every dynamic connector value except Laufzeit to NullReasons.None, so the running time
        /// survives. In both cases the timer object is reset afterwards.
        /// </summary>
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
                    MsgMfc.SendMessage(this, SystemMessageId.ResetOutput, new string[0]);
                }
                if (FreigabeExt)
                {
                    for (int i = 0; i < ConnectorList.Count; i++)
                    {
                        PortConnectorEntry entry = ConnectorList.Get(i);
                        if (entry.Connector.IsDynamicValue && entry.Connector.ConID != (byte)Connectors.Laufzeit)
                        {
                            entry.Connector.Value = (DoubleN)NullReasons.None;
                        }
                    }
                }
            }
            _TimerBase.ResetValues(complete);
        }

        /// <summary>
        /// Returns false without touching the timer when FreigabeEuI is off. Otherwise it asks the
        /// timer object for its running time and returns true.
        /// </summary>
        public override bool GetPortValue()
        {
            if (!FreigabeEuI)
            {
                return false;
            }
            _TimerBase.GetLaufzeit();
            return true;
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            // Exceptions from either handler are reported through MsgMfc for the connector instead
            // of being thrown. The lock is released in every case.
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                _TimerBase.ConnectorValueChanged(connector);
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

        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.OnFreigabeChanged();
                _TimerBase.OnFreigabeChanged();
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        public override void ComputeResult()
        {
            if (!FreigabeEuI)
            {
                return;
            }
            _TimerBase.ComputeResult();
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_SerializeVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Only version 1 is read. Any other first byte, including 255 from ReadByte's -1 at
            // end of stream, throws NotSupportedException.
            byte version = (byte)stream.ReadByte();
            if (version == 1)
            {
                base.DeSerialize(serializer, stream);
                return;
            }
            throw new NotSupportedException(ce.zs(1204927102) + version.ToString());
        }
    }

}
