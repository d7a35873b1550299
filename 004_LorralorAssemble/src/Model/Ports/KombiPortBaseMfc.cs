/*
 * Keeps two ports of the same module paired in the Only1Of2 mode and sends their mode through the
 * module's ComPort. Setting CurrentPortMode or CurrentKombiMAddress ends in SetKombiPortMode. That
 * call unlinks a previous partner, finds the new one by the stored module address and writes
 * KombiPort on both sides, so each port refers to the other. SetPortKombiMode sends the mode and
 * can read back the values of both ports, and OnInitializePort runs it before the base
 * initialisation. Serialization stores the mode and the partner address after the base data and
 * relinks the pair when it is read back.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Modules;

namespace Lorralor.Assemble.Model.Ports {
    public abstract class KombiPortBaseMfc : BasicPortBaseMfc, ISerializeMfc {
        private bool _canChangeKombiMode;
        private KombiPortBaseMfc _kombiPort;
        /// <summary>
        /// 65535 (ushort.MaxValue) marks no partner; the getter also reports it whenever the mode
        /// is not Only1Of2, so the stored address only counts in that mode.
        /// </summary>
        private ushort _currentKombiMAddress = 65535;
        private byte _serialVersion = 1;

        public KombiPortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType) : base(fb, iFBAddress, portType) { }
        public KombiPortBaseMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType) : base(parent, iMAddress, portType) { }

        public bool CanChangeKombiMode {
            get { return this._canChangeKombiMode; }
            protected set { this._canChangeKombiMode = value; }
        }
        public KombiPortBaseMfc KombiPort {
            get { return this._kombiPort; }
            protected set { _kombiPort = value; }
        }
        public KombiPortModes CurrentPortMode {
            // The base keeps the mode as a byte; a byte with no KombiPortModes member still casts
            // through unchanged.
            get { return (KombiPortModes)this.GetCurrentPortMode(); }
            set { this.SetCurrentPortMode((byte)value); }
        }

        /// <summary>
        /// The base must store the new mode first, because SetKombiPortMode reads CurrentPortMode
        /// to decide whether to link or drop a partner; the lock keeps both steps together.
        /// </summary>
        public override void SetCurrentPortMode(byte bMode) {
            lock (LockObject) {
                base.SetCurrentPortMode(bMode);
                this.SetKombiPortMode();
            }
        }

        /// <summary>
        /// Returns true when there is no partner, otherwise the partner's own read result.
        /// </summary>
        protected bool GetKombiPortValue() {
            if (this.KombiPort == null) { return true; }
            return this.KombiPort.GetPortValue();
        }

        /// <summary>
        /// The direct cast throws InvalidCastException when the address belongs to a port of
        /// another type; a null lookup result is returned as null.
        /// </summary>
        public KombiPortBaseMfc FindKombiPortByMAddress(int iKombiMAddress) {
            if (this.Modul == null) { return null; }
            return (KombiPortBaseMfc)this.Modul.FindMAddress(iKombiMAddress);
        }
        public ushort CurrentKombiMAddress {
            get {
                if (this.CurrentPortMode == KombiPortModes.Only1Of2) { return this._currentKombiMAddress; }
                return 65535;
            }
            set {
                // Skipping an unchanged address stops two partners that set each other's address
                // from relinking again and again; a real change only relinks while the mode is
                // Only1Of2.
                if (value == this._currentKombiMAddress) { return; }
                this._currentKombiMAddress = value;
                if (this.CurrentPortMode == KombiPortModes.Only1Of2) { this.SetKombiPortMode(); }
            }
        }
        /// <summary>
        /// Modules of type Kombi70 turn off mode changes. OnInitializePort then skips the mode
        /// transfer, and GetPortKombiMode and SetPortKombiMode return false.
        /// </summary>
        public override void SetModul(AnyModulMfc modul, ushort newMAddress) {
            base.SetModul(modul, newMAddress);
            if ((this.Modul != null) && (this.Modul.ModulType == (ushort)ModulTypes.Kombi70)) { this.CanChangeKombiMode = false; }
        }
        public override void OnInitializePort() {
            // When the mode can change, it is sent without reading values back, and the base
            // initialisation only runs if that transfer succeeds; a failed transfer logs the mode
            // and partner address instead, as an error when FreigabeEIC is set.
            if ((this.Modul != null) && (this.CanChangeKombiMode)) {
                if (this.SetPortKombiMode(false)) {
                    if (!this.FunctionBlock.Schema.IgnoreLogging) {
                        // The success message is only sent while tracing or while the schema is
                        // not running.
                        if (this.Trace || !this.FunctionBlock.Schema.IsRunning) { MsgMfc.SendMessage(this, SystemMessageId.InitializePort, new string[] { this.GetModulInfo() }); }
                    }
                    base.OnInitializePort();
                } else {
                    if (!this.FunctionBlock.Schema.IgnoreLogging) {
                        if (this.FreigabeEIC) {
                            MsgMfc.SendMessage(this, SystemMessageId.InitializePortError, new string[] { this.GetModulInfo() + " MD=" + this.CurrentPortMode.ToString() + " KA=" + this.CurrentKombiMAddress.ToString()}, true);
                        } else {
                            MsgMfc.SendMessage(this, SystemMessageId.UnInitializePort, new string[] { this.GetModulInfo() + " MD=" + this.CurrentPortMode.ToString() + " KA=" + this.CurrentKombiMAddress.ToString()});
                        }
                    }
                }
            } else {
                base.OnInitializePort();
            }
        }
        public override bool SetPortValue() {

            // A null value is written as the connector's minimum: with Min 0 and no value, 0 is
            // used. When that equals PinValue and neither ReadBeforeWrite nor IgnoreSameValue is
            // set, nothing is written and true is returned.
            DoubleN newValue = this.Current.Value;
            if (!newValue.HasValue) { newValue = (DoubleN)this.Current.Min; }
            if ((newValue == this.Current.PinValue) && (!this.ReadBeforeWrite) && (!this.IgnoreSameValue)) { return true; }
            Boolean _return = base.SetPortValue();
            // After a successful write of anything but the minimum, the partner's value is read
            // again; that read does not change the return value.
            if ((_return) && (newValue != (DoubleN)this.Current.Min)) { this.GetKombiPortValue(); }
            return _return;
        }
        public Boolean GetPortKombiMode() {
            lock (LockObject) {
                if (!this.CanChangeKombiMode) { return false; }
                if ((this.Modul == null) || (this.Modul.ComPort == null)) { return false; }
                // The lock is re-entrant, so a SetPortKombiMode call reached from within this read
                // on the same thread would pass it; _isReading makes such a call return false
                // instead.
                this._isReading = true;
                ResultInfo ri = this.Modul.ComPort.GetPortMode(this);
                this.CheckResult(ri);
                this._isReading = false;
                return ri.CanContinue;
            }
        }

        public Boolean SetPortKombiMode() {
            lock (LockObject) {
                return this.SetPortKombiMode(true);
            }
        }

        public Boolean SetPortKombiMode(Boolean bGetValue) {
            lock (LockObject) {
                if (this._isReading) { return false; }
                if (!this.CanChangeKombiMode) { return false; }
                // In Only1Of2 with no partner address there is nothing to send, and this counts as
                // success.
                if ((this.CurrentPortMode == KombiPortModes.Only1Of2) && (this._currentKombiMAddress == 65535)) { return true; }
                if ((this.Modul == null) || (this.Modul.ComPort == null)) { return false; }
                ResultInfo ri = this.Modul.ComPort.SetPortMode(this);
                // With bGetValue, the values of this port and of its partner are read after the
                // mode is sent. All results are merged into one ResultInfo, so CheckResult and the
                // return value reflect the whole sequence; & on two booleans gives the same result
                // as && here.
                if (ri.CanContinue & bGetValue) {
                    if (this.Modul.ComPort != null) {
                        ri = ResultInfo.Add(ri, this.Modul.ComPort.GetPortValue(this));
                        if (this.KombiPort != null) { ri = ResultInfo.Add(ri, this.Modul.ComPort.GetPortValue(this.KombiPort)); }
                    }
                }
                this.CheckResult(ri);
                return ri.CanContinue;
            }
        }

        private void SetKombiPortMode() {
            if (this.KombiPort != null) {
                // Already linked to the configured partner, so nothing changes.
                if ((this.CurrentPortMode == KombiPortModes.Only1Of2) && (this.KombiPort.MAddress == this._currentKombiMAddress)) { return; }
                if ((byte)this.KombiPort.CurrentPortMode != 0) {
                    // Both links are cleared before the old partner's mode is set to Clear. The
                    // SetKombiPortMode that this setter runs on the partner then finds no
                    // KombiPort and does not reach back to this port.
                    KombiPortBaseMfc k = this.KombiPort;
                    this._kombiPort = null;
                    k.KombiPort = null;
                    k.CurrentPortMode = KombiPortModes.Clear;
                }
            }
            if ((this.CurrentPortMode == KombiPortModes.Only1Of2) && (this.CurrentKombiMAddress != 65535)) {
                KombiPortBaseMfc k = this.FindKombiPortByMAddress(this.CurrentKombiMAddress);
                if (k != null) {
                    // Each setter only runs when the partner's value differs, and it may relink on
                    // the partner's side; the references are assigned afterwards so the pair ends
                    // up pointing at each other.
                    if (k.CurrentKombiMAddress != this.MAddress) { k.CurrentKombiMAddress = this.MAddress; }
                    if (k.CurrentPortMode != KombiPortModes.Only1Of2) { k.CurrentPortMode = KombiPortModes.Only1Of2; }
                    this._kombiPort = k;
                    k.KombiPort = this;
                }
            }
        }

        /// <summary>
        /// The layout is a version byte, the base data, and then, unless COPYMODE is set, the mode
        /// byte and the partner address; DeSerialize reads them in the same order.
        /// </summary>
        public new void Serialize(SerializeMfc serializer, Stream stream) {
            stream.WriteByte(this._serialVersion);
            base.Serialize(serializer, stream);
            if (serializer.COPYMODE) { return; }
            stream.WriteByte((byte)this.CurrentPortMode);
            serializer.SerializeCount(stream, (uint)this._currentKombiMAddress);
        }

        public new void DeSerialize(SerializeMfc serializer, Stream stream) {
            Byte serialVersion = (byte)stream.ReadByte();
            if (serialVersion == 1) {
                base.DeSerialize(serializer, stream);
                if (serializer.COPYMODE) { return; }
                KombiPortModes bMode = (KombiPortModes)(byte)stream.ReadByte();
                // The address is written to the field, not the property, so no relinking runs
                // before the mode has been read.
                this._currentKombiMAddress = (ushort)serializer.DeSerializeCount(stream);
                // The partner is looked up and linked before CurrentPortMode is set, so
                // SetKombiPortMode sees the link in place and returns early; if the partner is not
                // found yet, a partner read later links both sides in this same step.
                if (bMode == KombiPortModes.Only1Of2) {
                    this.KombiPort = this.FindKombiPortByMAddress(this._currentKombiMAddress);
                    if (this.KombiPort != null) { this.KombiPort.KombiPort = this; }
                }
                this.CurrentPortMode = bMode;
            } else {
                // Any version other than 1 throws, leaving the stream just past the version byte.
                throw new NotSupportedException("KombiPortBase.DeSerialize: Unsupported SerialVersion = " + serialVersion.ToString());
            }
        }
    }
}
