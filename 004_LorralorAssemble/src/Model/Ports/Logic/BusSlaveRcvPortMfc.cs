/*
 * Holds a value received on Current and marks it FBCellIsInvalid when it is not refreshed in time.
 * Each value change on Current restarts the timer for Timeout seconds through the parameterless
 * onTimerCallback. The Object overload, which fits the timer's callback and state arguments,
 * writes the invalid marker. The timer runs from SchemaStarted to SchemaStopping, and only while
 * FreigabeEuI holds and Timeout has a value.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Ports.Logic {
    public class BusSlaveRcvPortMfc : LogicPortBaseMfc, ISerializeMfc {
        public enum Connectors : byte { Current = 1, Timeout = 11 }
        public PortConnector Timeout;
        private TimerMfc _timerMfc;
        private byte _registerId = 0; 
        private byte _serialVersion = 1;

        public BusSlaveRcvPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.BusSlaveRcv ) {
            this.Current = new PortConnector(this, 1, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, Int16.MinValue, Int16.MaxValue ));
            this.Current.Send2Flash = true;
            this.Current.CanChangeLimits = false;
            this.Timeout = new PortConnector(this, 11, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, Int32.MaxValue ));
            this.Timeout.Value = (DoubleN)60;
            this.Timeout.Send2Flash = true;
            this.Timeout.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number } ;
            this.Timeout.CanChangeLimits = false;
            // The due time is in milliseconds from Timeout seconds, so the default 60 gives 60000.
            this._timerMfc = new TimerMfc(this.onTimerCallback, null, (Int32)(this.Timeout.Value.Value * 1000), -1);
            this.ConnectorList.Add(this.Current);
            this.ConnectorList.Add(this.Timeout);
            // Flags the schema as containing slave ports.
            this.FunctionBlock.Schema.HasSlavePorts = true;
        }
        /// <summary>
        /// Registeradresse im Ziel-Slave
        /// </summary>
        public Byte RegisterID {
            get { return this._registerId; }
            set {
                // Values are clamped into 101..200, so 50 becomes 101 and 250 becomes 200; the
                // field itself starts at 0.
                if (value > 200) {
                    value = 200;
                } else if (value < 101) {
                    value = 101;
                }
                this._registerId = value;
            }
        }
        public override void SchemaStarted() {
            base.SchemaStarted();
            // Starts the timer only when Timeout has a value and FreigabeEuI is set.
            if ((this.Timeout.Value.HasValue) && (this.FreigabeEuI)) { this._timerMfc.Start((Int32)(this.Timeout.Value.Value * 1000)); }
        }
        public override void SchemaStopping() {
            base.SchemaStopping();
            this._timerMfc.Stop();
        }

        public override void Dispose() {
            // The timer is stopped before it is disposed, and Timeout is disposed before the base.
            this._timerMfc.Stop();
            this._timerMfc.Dispose();
            this.DisposeConnector(ref this.Timeout);
            base.Dispose();
        }

        public override void ConnectorValueChanged(PortConnector connector) {
            lock (LockObject) {
                try {
                    base.ConnectorValueChanged(connector);
                    // Every change of Current pushes the deadline forward.
                    if (connector == this.Current) { this.onTimerCallback(); }
                } catch (Exception ex) {
                    MsgMfc.SendCVCException(connector, ex);
                }
            }
        }
        internal void onTimerCallback() {
            try {
                // Stop followed by Start restarts the countdown with the Timeout value at this
                // moment, so a changed Timeout takes effect at the next refresh; with no Timeout
                // or no FreigabeEuI the timer stays stopped.
                this._timerMfc.Stop();
                if ((this.Timeout.Value.HasValue) && (this.FreigabeEuI)) { this._timerMfc.Start((Int32)(this.Timeout.Value.Value * 1000)); }
            } catch (Exception ex) { MsgMfc.SendCVCException(this.Current, ex); }
        }

        private void onTimerCallback(Object sender) {
            lock (LockObject) {
                // Runs under the port lock, as other value changes do, so the invalid marker
                // cannot interleave with them.
                this.Current.Value = (DoubleN)NullReasons.FBCellIsInvalid;
            }
        }

        /// <summary>
        /// Der Master hat denselben Wert erneut geschrieben: er wird trotzdem als neuer Wert weitergegeben.
        /// </summary>
        public void ResendHartValue() {
            lock (LockObject) {
                // Forcing SignalUnchangedValues makes reassigning the same value count as a
                // change; finally restores the previous setting even if the assignment throws.
                bool signalUnchanged = this.Current.SignalUnchangedValues;
                this.Current.SignalUnchangedValues = true;
                try {
                    this.Current.Value = this.Current.Value;
                } finally {
                    this.Current.SignalUnchangedValues = signalUnchanged;
                }
            }
        }

        public override void OnFreigabeChanged() {
            base.OnFreigabeChanged(); 
        }

        public void Serialize(SerializeMfc serializer, Stream stream) {
            stream.WriteByte(this._serialVersion);
            // RegisterID comes right after the version byte and before the base data, and
            // DeSerialize reads it in that order.
            stream.WriteByte(this._registerId);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream) {
            Byte serialVersion = (byte)stream.ReadByte();
            if ( serialVersion == 1) {
                this._registerId = (byte)stream.ReadByte();
                base.DeSerialize(serializer, stream);
            } else {
                // Only version 1 is accepted.
                throw new NotSupportedException("BusSlaveRcvPort.DeSerialize: Unsupported SerialVersion = " + serialVersion.ToString());
            }
        }
    }
}
