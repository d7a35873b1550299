/*
 * Converts between one number on Current and a set of boolean connectors, each paired with a bit
 * number connector that chooses a bit position. ConfigType decides the direction. As INPUT,
 * Current is read and each bit value is set to 100 or 0 from its bit; otherwise the bit values are
 * read and their bits are combined into Current. onConnectorCountChanged hands both arrays and
 * their factories to ManageMultiPortConnector, and the constructor asks for 8 pairs. A change of
 * ConfigType flips connector directions, but only while nothing is connected.
 */
using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Ports.Logic {
    public class BitPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable {
        /// <summary>
        /// Connector IDs are 1 for Current, then bit numbers from 32 and bit values from 48, with
        /// one of each per pair index.
        /// </summary>
        public enum Connectors : byte { Current = 1, Freigabe = 2, BitNumbers = 32, BitValues = 48, }
        /// <summary>
        /// The last applied ConfigType, compared in onConfigTypeChanged to spot a real change and
        /// restored when a change is refused.
        /// </summary>
        private byte _configType;
        /// <summary>
        /// BitNumbers[i] and BitValues[i] form one pair; loops index one array with the other's
        /// length, so both must keep the same length.
        /// </summary>
        public PortConnector[] BitNumbers = new PortConnector[0];
        public PortConnector[] BitValues = new PortConnector[0];
        private Boolean _isInput = true;
        private byte _serialVersion = 1;

        public BitPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress) : base(fb, iFBAddress, PortTypes.Bit) {
            this.init();
        }

        private void init() {
            this.ConfigChanged += new RssEventHandler(this.onConfigTypeChanged);
            this.Current = new PortConnector(this, 1, this._isInput, !this._isInput, new PortConnectorValues(PortConnectorValueTypes.Number, 1, -50, 200));
            this.Current.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            this.Current.CanChangeLimits = true;
            this.Current.SignalUnchangedValues = false;
            this.Current.IsImportantForLogic = true;
            this.CanChangeConfig = false;
            this.ConnectorList.Add(this.Current);
            this.ConnectorCountChanged += new RssEventHandler(this.onConnectorCountChanged);
            this.ConnectorCount = 8;
        }

        private void onConfigTypeChanged(Object sender) {
            // Acts only when ConfigType really differs from the last applied type.
            if (this._configType != (byte)this.ConfigType) {
                Boolean isConnected = this.Current.IsConnected;
                if (!isConnected) {
                    for (Int32 i = 0; i < this.BitValues.Length; i++) {
                        if ((this.BitValues[i] != null) && (this.BitValues[i].IsConnected)) { isConnected = true; break; }
                        if ((this.BitNumbers[i] != null) && (this.BitNumbers[i].IsConnected)) { isConnected = true; break; }
                    }
                }
                // While Current or any pair is connected, the change is refused and ConfigType is
                // put back; if that raises the event again, the equality check above ends it.
                if (isConnected) { this.ConfigType = this._configType; return; }
                this._configType = (byte)this.ConfigType;
                // Outside loading, all pairs are dropped before the switch and one pair is
                // recreated afterwards; while loading, the connector count is left alone.
                if (!this.FunctionBlock.Schema.IsLoading) { this.ConnectorCount = 0; }
                PortConnectorEntry pce = null;
                // While loading, the entry for Current is captured before removal, so its
                // IsFBInput and IsFBOutput flags can be copied onto the entry found after Current
                // is added again.
                if (this.FunctionBlock.Schema.IsLoading) { pce = this.ConnectorList.FindConnectorEntryByConID(this.Current.ConID); }
                this.ConnectorList.Remove(this.Current);
                // Current is removed and re-added around the direction change; the bit values
                // always take the opposite direction to Current.
                this._isInput = (this.ConfigType == (byte)BitPortTypes.INPUT);
                this.Current.IsInput = this._isInput;
                this.Current.IsOutput = !this._isInput;
                for (Int32 i = 0; i < this.BitValues.Length; i ++) {
                    this.BitValues[i].IsInput = this.Current.IsOutput;
                    this.BitValues[i].IsOutput = this.Current.IsInput;
                }
                this.ConnectorList.Add(this.Current);
                if (!this.FunctionBlock.Schema.IsLoading) { this.ConnectorCount = 1; return; }
                if (pce != null) {
                    PortConnectorEntry npce = this.ConnectorList.FindConnectorEntryByConID(this.Current.ConID);
                    npce.IsFBInput = pce.IsFBInput;
                    npce.IsFBOutput = pce.IsFBOutput;
                }
            }
        }

        public override void OnFreigabeChanged() {
            lock (LockObject) {
                if (this.FreigabeEuI) {
                    // With a null argument, C# overload resolution picks the PortConnector
                    // overloads. This line therefore recomputes values, decoding Current in INPUT
                    // mode and composing it otherwise, rather than handling a config change.
                    if (this._isInput) { this.onConfigTypeChanged(null); } else { this.onConnectorCountChanged(null); };
                    return;
                }
                // Without FreigabeEuI, the connectors this port drives are marked NotInitialized:
                // the bit values in INPUT mode, Current otherwise.
                if (this._isInput) {
                    for (Int32 i = 0; i < this.BitNumbers.Length; i++) {
                        this.BitValues[i].Value = (DoubleN)NullReasons.NotInitialized;
                    }
                } else {
                    this.Current.Value = (DoubleN)NullReasons.NotInitialized;
                }
            }
        }
        
        public override void Dispose() {
            // Removing a newly created delegate works because delegates compare equal by target
            // and method.
            this.ConfigChanged -= new RssEventHandler(this.onConfigTypeChanged);
            this.ConnectorCountChanged -= new RssEventHandler(this.onConnectorCountChanged);
            this.DisposeConnectors(this.BitNumbers);
            this.DisposeConnectors(this.BitValues);
            base.Dispose();
        }
        private void onConnectorCountChanged(Object sender) {
            this.ManageMultiPortConnector(ref this.BitNumbers, ref this.BitValues, new CreateMultiPortConnector(this.CreateBitNumbers), new CreateMultiPortConnector(this.CreateBitValues));
        }
        private PortConnector CreateBitNumbers(Int32 iAddress) {
            // The ID is 32 plus the pair index, so index 3 gives 35.
            PortConnector pc = new PortConnector(this, (Byte)(32 + iAddress), false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 63));
            pc.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            pc.Send2Flash = true;
            pc.IsParameter = true;
            pc.IsImportantForLogic = true;
            return pc;
        }
        private PortConnector CreateBitValues(Int32 iAddress) {
            // The ID is 48 plus the pair index. The direction is the opposite of Current, so in
            // INPUT mode these are outputs.
            return new PortConnector(this, (Byte)(48 + iAddress), !this._isInput, this._isInput, PortConnectorValueTypes.Boolean);
        }

        public override void ConnectorValueChanged(PortConnector connector) {
            lock (LockObject) {
                try {
                    base.ConnectorValueChanged(connector);
                    // A change of Current only matters in INPUT mode, where it is decoded; in the
                    // other mode any other connector change, whether bit value or bit number,
                    // recomposes Current.
                    if (connector == this.Current) {
                        if (this._isInput) { this.onConfigTypeChanged(connector); }
                        return;
                    }
                    if (!this._isInput) { this.onConnectorCountChanged(connector); }
                } catch (Exception ex) {
                    MsgMfc.SendCVCException(connector, ex);
                }
            }
        }
        private void onConfigTypeChanged(PortConnector connector) {
            lock (LockObject) {
                if (!this.FreigabeEuI) { return; }
                if (this.Current.Value.HasValue) {
                    // The number is truncated to Int64. Each pair whose bit number has a value
                    // gets 100 when GetBool reports that bit as true and 0 otherwise; pairs
                    // without a bit number keep their old value.
                    Int64 iValue = (Int64)this.Current.Value.Value;
                    for (int i = 0; i < this.BitNumbers.Length; i++) {
                        if (this.BitNumbers[i].Value.HasValue) {
                            this.BitValues[i].Value = (DoubleN)(Bits.GetBool(iValue, (Int32)this.BitNumbers[i].Value.Value) ? (Double)100 : (Double)0);
                        }
                    }
                } else {
                    // A null Current makes every bit value FBCellIsInvalid.
                    for (int i = 0; i < this.BitNumbers.Length; i++) {
                        this.BitValues[i].Value = (DoubleN)NullReasons.FBCellIsInvalid;
                    }
                }
            }
        }
        private void onConnectorCountChanged(PortConnector connector) {
            lock (LockObject) {
                if (!this.FreigabeEuI) { return; }
                // Starts from 0, so bits not named by any pair stay clear.
                Int64 value = 0;
                for (Int32 i = 0; i < this.BitNumbers.Length; i++) {
                    PortConnector pcValue = this.BitValues[i];
                    PortConnector pcBitNumber = this.BitNumbers[i];
                    if (pcValue.Value.HasValue) {
                        if (pcBitNumber.Value.HasValue) {
                            // A bit is only set when both the value and the bit number are
                            // present, and it counts as on only if the value equals that
                            // connector's Max. For example, values at Max on bit numbers 0 and 3
                            // give Current 9.
                            Bits.SetBit(ref value, (Int32)pcBitNumber.Value.Value, (pcValue.Value == (DoubleN)pcValue.Max));
                        }
                    }
                }
                this.Current.Value = (DoubleN)(Double)value;
            }
        }
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream) {
            // Only a version byte precedes the base data, and DeSerialize accepts version 1 only.
            stream.WriteByte(this._serialVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream) {
            Byte serialVersion = (byte)stream.ReadByte();
            if (serialVersion == 1) {
                base.DeSerialize(serializer, stream);
                return;
            }
            throw new NotSupportedException("BitPort.DeSerialize: Unsupported SerialVersion = " + serialVersion.ToString());
        }
    }
}
