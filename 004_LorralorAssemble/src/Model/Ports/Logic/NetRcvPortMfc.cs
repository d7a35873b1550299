/*
 * Watches Current for fresh values. Each change on Current restarts a single-tick timer of Timeout
 * seconds, and when that timer fires without a newer value, Current is set to a NotComputable
 * null. The timer is stopped in SchemaStopping, and it is started only while FreigabeEuI is true
 * and Timeout has a value. Timeout defaults to 60 seconds, with limits from 0 to int.MaxValue.
 * Serialization writes one code byte ahead of the base data and rejects any other code on reading.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class NetRcvPortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        /// <summary>
        /// Timeout in seconds. It is read each time the timer starts, so a new value takes effect
        /// from the next restart.
        /// </summary>
        public PortConnector Timeout;
        TimerMfc mTimer;

        private byte mSerialCode = 1;

        public NetRcvPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.NetRcv)
        {
            Current = new PortConnector(this, (byte)Connectors.Current
                , false, true, PortConnectorValueTypes.Number);
            Current.Send2Flash = true;
            Current.AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean };
            Current.SignalUnchangedValues = true;

            // Limits are 0 to int.MaxValue and cannot be changed; the default of 60 gives a due
            // time of 60000 ms.
            Timeout = new PortConnector(this, (byte)Connectors.Timeout,
                false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0d, int.MaxValue));
            Timeout.Value = (DoubleN)60d;
            Timeout.Send2Flash = true;
            Timeout.AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number };
            Timeout.CanChangeLimits = false;
            // The period is Infinite, so each start produces a single tick unless the timer is
            // restarted first.
            mTimer = new TimerMfc(
                new System.Threading.TimerCallback(NetRcvPortMfc_TimerTick),
                null, (int)(Timeout.Value.Value * 1000d), System.Threading.Timeout.Infinite);

            ConnectorList.Add(Current);
            ConnectorList.Add(Timeout);
        }
        public enum Connectors : byte
        {
            Current = 1,
            Timeout = 11
        }
        public override void SchemaStarted()
        {
            base.SchemaStarted();
            if (Timeout.Value.HasValue && FreigabeEuI)
            {
                // Seconds are converted to milliseconds, so 2.5 becomes 2500.
                mTimer.Start((int)(Timeout.Value.Value * 1000d));
            }
        }
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            mTimer.Stop();
        }
        public override void Dispose()
        {
            mTimer.Stop();
            mTimer.Dispose();
            DisposeConnector(ref Timeout);
            base.Dispose();
        }
        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                if (connector == Current)
                {
                    if (Trace)
                    {
                        LogMfc.Debug("NetRcvPortMfc.ConnectorValueChanged: ["
                                + connector.Value.ToString());
                    }
                    // Stopping before starting makes the countdown measure from the latest value
                    // instead of the first.
                    mTimer.Stop();
                    if (Timeout.Value.HasValue && FreigabeEuI)
                    {
                        mTimer.Start((int)(Timeout.Value.Value * 1000d));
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
        /// Takes the same lock as ConnectorValueChanged, so a tick and a restart do not run at the
        /// same time.
        /// </summary>
        private void NetRcvPortMfc_TimerTick(object part1)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                if (Trace)
                {
                    LogMfc.Debug("NetRcvPortMfc.Timer.Tick");
                }
                Current.Value = (DoubleN)NullReasons.NotComputable;
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }
        public override void OnFreigabeChanged()
        {
            base.OnFreigabeChanged();
        }

        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            stream.WriteByte(mSerialCode);

            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // At the end of the stream, ReadByte's -1 casts to 255 and fails the code check.
            byte serialCode = (byte)stream.ReadByte();
            if (serialCode == mSerialCode)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new NotSupportedException("SerialCode: " + serialCode.ToString());
            }
        }
    }
}
