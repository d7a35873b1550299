/*
 * Combines the last values of every connection feeding Value1 into one boolean result on Current,
 * using the XOR, AND or OR rule that ConfigType selects. ComputeResult runs when a value arrives
 * on Value1, when its sink connection list changes and when the config changes. Each connection
 * counts as high, low or empty, and the chosen rule is applied to those three counts.
 */
using System;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Ports.Logic {
    public class BooleanPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable {
        public enum Connectors : byte { Current = 1, Value1 = 11 }
        public PortConnector Value1;
        private byte _serialVersion = 1;

        public BooleanPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress) : base(fb, iFBAddress, PortTypes.Boolean) {
            this.Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Boolean);
            this.Current.CanChangeLimits = false;
            this.ConfigChanged += new RssEventHandler(this.onConfigTypeChanged);
            this.Value1 = new PortConnector(this, 11, true, false, PortConnectorValueTypes.Boolean);
            this.Value1.CanChangeLimits = false;
            this.Value1.SignalUnchangedValues = true;
            // ComputeResult walks Value1's SinkConnectionList, one entry per connection into it.
            this.Value1.SinkConnectionListRequired = true;
            this.Value1.IsImportantForLogic = true;
            this.ConnectorList.Add(this.Current);
            this.ConnectorList.Add(this.Value1);
        }
        public override void Dispose() {
            this.ConfigChanged -= new RssEventHandler(this.onConfigTypeChanged);
            this.DisposeConnector(ref this.Value1);
            base.Dispose();
        }        
        
        public override void ConnectorValueChanged(PortConnector connector) {
            lock (LockObject) {
                try {
                    base.ConnectorValueChanged(connector);
                    if (connector == this.Value1) { this.ComputeResult(); }
                }
                catch (Exception ex) {
                    MsgMfc.SendCVCException(connector, ex);
                }
            }
        }

        public override void SinkConnectionListChanged(PortConnector connector) {
            base.SinkConnectionListChanged(connector);
            if (connector == this.Value1) { this.onValue1ConnectorListChanged(connector); }
        }

        private void onValue1ConnectorListChanged(Object sender) {
            this.ComputeResult();
        }

        private void onFreigabeChanged(Object sender) {
            this.ComputeResult();
        }

        private void onConfigTypeChanged(Object sender) {
            this.ComputeResult();
        }

        public override void ComputeResult() {
            lock (LockObject) {
                try {
                    // Without FreigabeEuI, or with no connection into Value1, nothing is computed
                    // and Current keeps its previous value.
                    if ((!this.FreigabeEuI) || (this.Value1.SinkConnectionsCount < 1)) { return; }
                    Int32 lLow = 0;
                    Int32 lHigh = 0;
                    Int32 lNull = 0;
                    PortConnectionMfcList connectionList = this.Value1.SinkConnectionList;
                    Int32 iCount = connectionList.Count;
                    for (Int32 i = 0; i < iCount; i++) {
                        PortConnectionValues pcvPortInput = connectionList.Value(i).ModeProp;
                        // A connection without ModeProp or without a last value counts as empty;
                        // any other value counts as high unless it equals Value1's minimum.
                        if ((pcvPortInput == null) || (!pcvPortInput.LastValue.HasValue)) {
                            lNull ++;
                            continue;
                        }
                        if (pcvPortInput.LastValue != (DoubleN)this.Value1.Min) {
                            lHigh ++;
                        } else {
                            lLow ++;
                        }
                    }
                    switch (this.ConfigType) {
                        // XOR here means exactly one high input, not odd parity. One high gives
                        // Max, three highs give Min, and only empty inputs give PartnerEmpty.
                        case (byte)BooleanPortTypes.XOR : {
                            if (lHigh == 1) {
                                this.Current.Value = (DoubleN)this.Current.Max;
                            } else if ((lLow > 0) || (lHigh > 1)) {
                                this.Current.Value = (DoubleN)this.Current.Min;
                            } else {
                                this.Current.Value = (DoubleN)NullReasons.PartnerEmpty;
                            }
                            break; 
                        }
                        case (byte)BooleanPortTypes.AND: {
                            // Empty inputs are ignored, so one high plus one empty gives Max,
                            // while a single low gives Min.
                            if (lHigh > 0 && lLow == 0) {
                                this.Current.Value = (DoubleN)this.Current.Max;
                            } else if (lLow > 0) {
                                this.Current.Value = (DoubleN)this.Current.Min;
                            } else {
                                this.Current.Value = (DoubleN)NullReasons.PartnerEmpty;
                            }
                            break;
                        }
                        case (byte)BooleanPortTypes.OR: {
                            // Any high gives Max, only lows and empties give Min, and only empties
                            // give PartnerEmpty.
                            if (lHigh > 0) {
                                this.Current.Value = (DoubleN)this.Current.Max;
                            } else if (lLow > 0) {
                                this.Current.Value = (DoubleN)this.Current.Min;
                            } else {
                                this.Current.Value = (DoubleN)NullReasons.PartnerEmpty;
                            }
                            break;
                        }
                        // An unknown ConfigType leaves Current unchanged and sends no trace.
                        default : {
                            return;
                        }
                    }
                    // The trace shows the result with the high, low and empty counts.
                    if (this.Trace) { MsgMfc.SendTraceMessage(this, "Ergebnis = " + this.Current.Value.ToString() + " (H=" + lHigh.ToString() + "/L=" + lLow.ToString() + "/P=" + lNull.ToString() + ")"); }
                }
                catch (Exception ex) {
                    // Exceptions are reported as messages rather than passed to the caller.
                    MsgMfc.SendCRException(this, ex);
                }
            }
        }

        public void Serialize(SerializeMfc serializer, System.IO.Stream stream) {
            // Writes a version byte, then the base data; only version 1 is read back.
            stream.WriteByte(this._serialVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream) {
            Byte serialVersion = (byte)stream.ReadByte();
            if (serialVersion == 1) {
                base.DeSerialize(serializer, stream);
                return;
            }
            throw new NotSupportedException("BooleanPort.DeSerialize: Unsupported SerialVersion = " + serialVersion.ToString());
        }
    }
}
