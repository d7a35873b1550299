/*
 * Passes the value arriving on Current to a variable number of output connectors held in mConns,
 * picking the targets with the mSelector input according to ConfigType. ConfigType 2 treats the
 * selector as a bit mask. Any other type reads it as a one-based output number, and type 0 also
 * sets every unselected output to a CalledFromOther null. Changing ConnectorCount rebuilds mConns
 * through ManageMultiPortConnector and then re-limits the selector. Value changes and FreigabeEuI
 * changes route or inhibit values under LockObject. String values are allowed only for schema
 * versions above 10 or for newer serialize compatibility.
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
    public class MuxPortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        /// <summary>
        /// Input that chooses the targets; its limits follow ConnectorCount and ConfigType.
        /// </summary>
        private PortConnector mSelector;
        /// <summary>
        /// Output connectors in order, where index i is output number i + 1 in the selector and in
        /// trace messages. It stays empty until ConnectorCount is first applied.
        /// </summary>
        private PortConnector[] mConns = new PortConnector[0];
        /// <summary>
        /// Zero-based index of the output that last received Current in index modes, or -1 after
        /// the selector pointed outside the range. Later Current changes go straight to this output
        /// without a selector change.
        /// </summary>
        private int mLastSel = -1;

        private byte mSerialCode = 1;

        public MuxPortMfc(FunctionBlockMfc fb,ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Mux)
        {
            // Here Current is an input: it carries the value that is distributed to the outputs.
            Current = new PortConnector(this, (byte)Connectors.Current,
                true, false, PortConnectorValueTypes.Number);
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                Current.AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean,
                            PortConnectorValueTypes.String };
            }
            else
            {
                Current.AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean };
            }
            Current.SinkConnectionListRequired = true;
            mSelector = new PortConnector(this, (byte)Connectors.Selector,
                false, false, PortConnectorValueTypes.Number);
            mSelector.CanChangeLimits = false;
            mSelector.IsImportantForLogic = true;

            ConnectorList.Add(Current);
            ConnectorList.Add(mSelector);
            // Subscribed before ConnectorCount is assigned, so the resulting change notification
            // builds the outputs and sets the selector limits.
            ConnectorCountChanged += new RssEventHandler(MuxPortMfc_ConnectorCountChanged);
            ConnectorCount = 2;
            ConfigChanged += new RssEventHandler(MuxPortMfc_ConfigChanged);
        }
        public enum Connectors : byte
        {
            Current = 1,
            Selector = 11,
            /// <summary>
            /// Base id for the outputs; output number no gets id 32 + no.
            /// </summary>
            MultiOutputs = 32
        }
        /// <summary>
        /// Adapts the event signature to the parameterless method that re-limits the selector.
        /// </summary>
        void MuxPortMfc_ConfigChanged(object part1)
        {
            MuxPortMfc_ConfigChanged();
        }
        public override void Dispose()
        {
            ConnectorCountChanged -= new RssEventHandler(MuxPortMfc_ConnectorCountChanged);
            DisposeConnector(ref mSelector);
            DisposeConnectors(mConns);
            base.Dispose();
        }
        /// <summary>
        /// For schema 11 and above the base setter is bypassed. The field changes, and the change
        /// is signalled, only when the value differs, so assigning the same count does not rebuild
        /// the outputs.
        /// </summary>
        public override ushort ConnectorCount
        {
            get
            {
                return base.ConnectorCount;
            }
            set
            {
                if (FunctionBlock.Schema.VersionNumber < 11)
                {
                    base.ConnectorCount = value;
                }
                else if (value != _connectorCount)
                {
                    _connectorCount = value;
                    SignalConnectorCountChanged();
                }
            }
        }
        /// <summary>
        /// Resizes mConns through ManageMultiPortConnector, creating any new outputs with
        /// MuxPortMfc_Create, then adapts the selector limits to the new count.
        /// </summary>
        void MuxPortMfc_ConnectorCountChanged(object part1)
        {
            ManageMultiPortConnector(ref mConns, new CreateMultiPortConnector(MuxPortMfc_Create));
            MuxPortMfc_ConfigChanged();
        }
        /// <summary>
        /// Bit mode allows every mask from 0 to 2^count - 1, so 4 outputs give 0 to 15; index mode
        /// allows 1 to count. A selector above the new maximum is lowered to it, so shrinking from
        /// 5 outputs to 3 with selector 5 leaves selector 3.
        /// </summary>
        void MuxPortMfc_ConfigChanged()
        {
            if (ConfigType == 2) //bits
            {
                mSelector.SetValueTypeOrLimits(mSelector.ValueType,
                    0, Math.Pow(2, ConnectorCount) - 1, 0, true);
            }
            else
            {
                mSelector.SetValueTypeOrLimits(mSelector.ValueType,
                    1, ConnectorCount, 0, true);
            }
            if (mSelector.Value > (DoubleN)mSelector.Max)
            {
                mSelector.Value = (DoubleN)mSelector.Max;
            }
        }
        private PortConnector MuxPortMfc_Create(int no)
        {
            // Output ids continue after MultiOutputs; for example, no 3 gives id 35.
            PortConnector res = new PortConnector(this, (byte)((byte)Connectors.MultiOutputs + no),
                false, true, PortConnectorValueTypes.Number);
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                res.AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean,
                            PortConnectorValueTypes.String };
            }
            else
            {
                res.AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean };
            }
            return res;
        }
        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                // Nothing is routed while FreigabeEuI is false or the selector has no value,
                // though the base handling above still runs.
                if (!FreigabeEuI) return;
                if (!mSelector.Value.HasValue) return;
                if (connector == mSelector)
                {
                    MuxPortMfc_SelectorValueChanged(connector);
                }
                else if (connector == Current)
                {
                    // In bit mode, a new Current value is written again to every output the mask
                    // selects. In index modes only the remembered output mLastSel receives it, and
                    // nothing happens when mLastSel is -1.
                    if (ConfigType == 2) //bits
                    {
                        MuxPortMfc_SelectorValueChanged(connector);
                    }
                    else if (mLastSel >= 0)
                    {
                        mConns[mLastSel].Value = Current.Value;
                        if (Trace)
                        {
                            // Reports the one-based output number, so index 1 of four outputs
                            // appears as "passed to 2/4".
                            MsgMfc.SendTraceMessage(this, "Value: "
                                    + Current.Value.ToString() + " passed to "
                                    + (mLastSel + 1).ToString() + "/" + mConns.Length.ToString() + ".");
                        }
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
        private void MuxPortMfc_SelectorValueChanged(object part1)
        {
            if (ConfigType == 2)//bits
            {
                MuxPortMfc_SelectorValueBits(part1);
            }
            else
            {
                MuxPortMfc_SelectorValueNoBits(part1);
            }
        }
        private void MuxPortMfc_SelectorValueBits(object part1)
        {
            // With no selector value the mask stays -1, whose two's complement form has every bit
            // set. Each output takes Current where Bits.GetBool reports its index bit set, and a
            // CalledFromOther null otherwise.
            long bits = -1;
            if (mSelector.Value.HasValue)
            {
                bits = (long)mSelector.Value.Value;
            }
            for (int i = 0; i < mConns.Length; i++)
            {
                if (Bits.GetBool(bits, i))
                {
                    mConns[i].Value = Current.Value;
                }
                else
                {
                    mConns[i].Value = (DoubleN)NullReasons.CalledFromOther;
                }
            }
        }
        private void MuxPortMfc_SelectorValueNoBits(object part1)
        {
            // The selector is one-based, so selector 3 becomes index 2, the third output; a
            // missing selector leaves -1.
            int sel = -1;
            if (mSelector.Value.HasValue)
            {
                sel = (int)mSelector.Value.Value - 1;
            }
            // Clearing runs before the range check, so in selection mode an out-of-range selector
            // nulls every output. Other index modes leave unselected outputs at their previous
            // values.
            if (ConfigType == 0) //selection
            {
                for (int i = 0; i < mConns.Length; i++)
                {
                    if (i != sel)
                    {
                        mConns[i].Value = (DoubleN)NullReasons.CalledFromOther;
                    }
                }
            }
            // An out-of-range selection writes nothing and forgets the last target, so later
            // Current changes are not forwarded.
            if (sel < 0 || sel >= ConnectorCount)
            {
                mLastSel = -1;
                return;
            }
            mLastSel = sel;
            mConns[sel].Value = Current.Value;
            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, "Value: "
                        + Current.Value.ToString() + " passed to "
                        + (mLastSel + 1).ToString() + "/" + mConns.Length.ToString() + ".");
            }
        }
        /// <summary>
        /// Enabling replays the routing for the present selector. Disabling sets all outputs to an
        /// Inhibited null, and Current too when it has sink connections, but only in selection and
        /// bit modes. There is no catch here, so exceptions reach the caller after the lock is
        /// released.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                if (FreigabeEuI)
                {
                    MuxPortMfc_SelectorValueChanged(this);
                }
                else
                {
                    if (ConfigType == 0 || ConfigType == 2) //selection, bits
                    {
                        if (Current.SinkConnectionsCount > 0)
                        {
                            Current.Value = (DoubleN)NullReasons.Inhibited;
                        }
                        for (int idx = 0; idx < mConns.Length; idx++)
                        {
                            mConns[idx].Value = (DoubleN)NullReasons.Inhibited;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            if (version == SerializeVersion.V120
                    || version == SerializeVersion.V110
                    || version == SerializeVersion.V100)
            {
                // Older formats allow at most 16 outputs and no String type. The count is capped,
                // and any String connector falls back to Number with initial limits.
                if (ConnectorCount > 16) ConnectorCount = 16;
                Current.AlternateValueTypes = new PortConnectorValueTypes[] {
                    PortConnectorValueTypes.Number,
                    PortConnectorValueTypes.Boolean };
                if (Current.ValueType == PortConnectorValueTypes.String)
                {
                    Current.SetValueTypeAndInitialLimits(
                        PortConnectorValueTypes.Number, true);
                }
                for (int i = 0; i < mConns.Length; i++)
                {
                    if (mConns[i] == null) continue;
                    mConns[i].AlternateValueTypes = new PortConnectorValueTypes[] {
                    PortConnectorValueTypes.Number,
                    PortConnectorValueTypes.Boolean };
                    if (mConns[i].ValueType == PortConnectorValueTypes.String)
                    {
                        mConns[i].SetValueTypeAndInitialLimits(
                            PortConnectorValueTypes.Number, true);
                    }
                }
            }
            else if (version == SerializeVersion.V400)
            {
                // V400 and every other newer version restore String as an allowed type, but
                // neither restore the output count nor convert types back.
                Current.AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean,
                            PortConnectorValueTypes.String };
                for (int i = 0; i < mConns.Length; i++)
                {
                    if (mConns[i] == null) continue;
                    mConns[i].AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean,
                            PortConnectorValueTypes.String };
                }
            }
            else
            {
                Current.AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean,
                            PortConnectorValueTypes.String };
                for (int i = 0; i < mConns.Length; i++)
                {
                    if (mConns[i] == null) continue;
                    mConns[i].AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean,
                            PortConnectorValueTypes.String };
                }
            }
        }
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            stream.WriteByte(mSerialCode);

            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // ReadByte returns -1 at the end of the stream, which casts to 255 and fails the code
            // check.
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
