/*
 * Binds a logic port to a sub function block. The port mirrors the sub-block's mode on the Current
 * connector and its internal enable on the FreigabeIntern connector. Assigning SubFunctionBlock,
 * directly or by GUID, first tears down the previous block's connectors and subscriptions. It then
 * sizes Current to the new block's mode count, builds the connector array from its ports and
 * subscribes to its mode and connector events. Connector value changes arrive under LockObject and
 * push a mode or enable flag into the sub-block, while the sub-block's mode events flow back into
 * ConfigType and Current. Serialization writes a version byte, the GUID unless in copy mode, then
 * the base port data.
 */
using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class FunctionBlockPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
    {
        /// <summary>
        /// Current's value 1 matches the 1 passed to the PortConnector created for Current in the
        /// constructor.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2
        }

        /// <summary>
        /// Backing delegate for SubFunctionBlockChanged; Dispose sets it to null, which drops every
        /// subscriber at once.
        /// </summary>
        private RssEventHandler mSubFunctionBlockChanged;

        private FunctionBlockMfc mSubFunctionBlock;

        /// <summary>
        /// True only while OnCurrentConnectorValueChanged writes Modus, so OnModeInfoChanged does
        /// not write that same mode back onto Current.
        /// </summary>
        private bool SetModus;

        /// <summary>
        /// Written first by Serialize; DeSerialize accepts only version 1 and throws on anything
        /// else.
        /// </summary>
        private byte mSerializeVersion = 1;

        public event RssEventHandler SubFunctionBlockChanged
        {
            add
            {
                // Lock-free subscribe: the compare-exchange loop retries until no other thread
                // replaced the delegate between the read and the write.
                RssEventHandler rssEventHandler = mSubFunctionBlockChanged;
                RssEventHandler rssEventHandler2;
                do
                {
                    rssEventHandler2 = rssEventHandler;
                    RssEventHandler value2 = (RssEventHandler)Delegate.Combine(rssEventHandler2, value);
                    rssEventHandler = Interlocked.CompareExchange(ref mSubFunctionBlockChanged, value2, rssEventHandler2);
                }
                while ((object)rssEventHandler != rssEventHandler2);
            }
            remove
            {
                RssEventHandler rssEventHandler = mSubFunctionBlockChanged;
                RssEventHandler rssEventHandler2;
                do
                {
                    rssEventHandler2 = rssEventHandler;
                    RssEventHandler value2 = (RssEventHandler)Delegate.Remove(rssEventHandler2, value);
                    rssEventHandler = Interlocked.CompareExchange(ref mSubFunctionBlockChanged, value2, rssEventHandler2);
                }
                while ((object)rssEventHandler != rssEventHandler2);
            }
        }

        public void SignalSubFunctionBlockChanged()
        {
            // The handler is copied to a local so a concurrent unsubscribe between the null check
            // and the call cannot null it out.
            RssEventHandler rssEventHandler = mSubFunctionBlockChanged;
            if (rssEventHandler != null)
            {
                rssEventHandler(this);
            }
        }

        /// <summary>
        /// An empty string stands for "no sub-block" in both directions: the getter returns it when
        /// unset, and the setter clears the block when given it.
        /// </summary>
        public string SubFunctionBlockGuid
        {
            get
            {
                if (mSubFunctionBlock == null)
                {
                    return string.Empty;
                }
                return mSubFunctionBlock.Guid;
            }
            set
            {
                if (value == string.Empty)
                {
                    SubFunctionBlock = null;
                }
                else
                {
                    SubFunctionBlock = FunctionBlock.FindFBGuid(value);
                }
            }
        }

        public FunctionBlockMfc SubFunctionBlock
        {
            get
            {
                return mSubFunctionBlock;
            }
            set
            {
                // Assigning the same instance does nothing, so connectors are not rebuilt and no
                // change event is raised.
                if (value == mSubFunctionBlock)
                {
                    return;
                }
                // The old block's connectors are removed first; the helper then unsubscribes,
                // disposes the old block and nulls the field before the new value is stored.
                if (mSubFunctionBlock != null)
                {
                    ConnectorList.RemoveAllConnectors();
                    OnFreigabeFbConnectorsRemoved();
                }
                mSubFunctionBlock = value;
                if (mSubFunctionBlock != null)
                {
                    // Limits become 0 to Modes-1; for example, a block with 3 modes allows Current
                    // values 0, 1 and 2.
                    Current.SetValueTypeOrLimits(Current.ValueType, 0d, mSubFunctionBlock.Modes - 1, 0, forceValueTypeApply: true);
                    Current.Value = (double)mSubFunctionBlock.Modus;
                    // Configuration can only be changed when the block has more than one mode.
                    CanChangeConfig = mSubFunctionBlock.Modes > 1;
                    ConnectorList.CreateFBArray(FreigabeIntern, Current, mSubFunctionBlock.PortListMfc, this);
                    OnModeInfoChanged();
                    mSubFunctionBlock.FreeConnectorAdded += OnSubFBConnectorsChanged;
                    mSubFunctionBlock.FreeConnectorsRemoved += OnSubFBConnectorsChanged;
                    mSubFunctionBlock.ModeAdded += OnModeInfoChanged;
                    mSubFunctionBlock.ModeRemoved += OnModeInfoChanged;
                    mSubFunctionBlock.ModeChanged += OnSubFBModeChanged;
                }
                // Raised on every real change, including clearing to null.
                SignalSubFunctionBlockChanged();
            }
        }

        public FunctionBlockPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.FunctionBlock)
        {
            // Until a sub-block is assigned, Current is fixed at 0 with limits 0..0 that cannot be
            // changed.
            base.Current = new PortConnector(this, 1, false, false, PortConnectorValueTypes.DefaultValue);
            base.Current.SetValueTypeOrLimits(base.Current.ValueType, 0.0, 0.0, 0, forceValueTypeApply: true);
            base.Current.CanChangeLimits = false;
            base.Current.Value = 0.0;
            // Removed again in Dispose.
            ConfigChanged += OnConfigChanged;
        }

        private void OnFreigabeFbConnectorsRemoved()
        {
            // Failures while unsubscribing or disposing are reported, not thrown, and the field is
            // cleared either way.
            try
            {
                mSubFunctionBlock.FreeConnectorAdded -= OnSubFBConnectorsChanged;
                mSubFunctionBlock.FreeConnectorsRemoved -= OnSubFBConnectorsChanged;
                mSubFunctionBlock.ModeAdded -= OnModeInfoChanged;
                mSubFunctionBlock.ModeRemoved -= OnModeInfoChanged;
                mSubFunctionBlock.ModeChanged -= OnSubFBModeChanged;
                mSubFunctionBlock.Dispose();
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(this, "Cleanup SubFunctionblock Port", ex);
            }
            mSubFunctionBlock = null;
        }

        public override void Dispose()
        {
            // Subscribers are dropped before teardown; the helper called below does not raise
            // SubFunctionBlockChanged.
            mSubFunctionBlockChanged = null;
            ConfigChanged -= OnConfigChanged;
            if (mSubFunctionBlock != null)
            {
                OnFreigabeFbConnectorsRemoved();
            }
            base.Dispose();
        }

        private void OnSubFBConnectorsChanged(object sender)
        {
            // The whole connector array is rebuilt whenever the sub-block adds or removes free
            // connectors.
            ConnectorList.CreateFBArray(FreigabeIntern, Current, mSubFunctionBlock.PortListMfc, this);
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            // Paired with Monitor.Exit in the finally block; exceptions are reported through
            // SendCVCException and not rethrown.
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                if (connector == Current)
                {
                    OnCurrentConnectorValueChanged(connector);
                }
                else if (connector == FreigabeIntern)
                {
                    OnFreigabeIntConnectorValueChanged(connector);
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

        private void OnModeInfoChanged(object sender)
        {
            if (sender is FunctionBlockMfc functionBlockMfc)
            {
                // Limits follow the ModeInfoList count; with 4 entries, Current is limited to
                // 0..3. Senders of any other type are ignored.
                Current.SetValueTypeOrLimits(Current.ValueType, 0.0, functionBlockMfc.ModeInfoList.Count - 1, 0, forceValueTypeApply: true);
            }
        }

        private void OnFreigabeIntConnectorValueChanged(object sender)
        {
            if (mSubFunctionBlock == null)
            {
                return;
            }
            // A missing value, or a value equal to Min, counts as off and anything else as on. For
            // example, with Min 0 a value of 1 sets FreigabeInt to true; the flag is written only
            // when it differs.
            if (!FreigabeIntern.Value.HasValue || FreigabeIntern.Value.Value == FreigabeIntern.Min)
            {
                if (mSubFunctionBlock.FreigabeInt)
                {
                    mSubFunctionBlock.FreigabeInt = false;
                }
            }
            else if (!mSubFunctionBlock.FreigabeInt)
            {
                mSubFunctionBlock.FreigabeInt = true;
            }
        }

        /// <summary>
        /// Left empty; the enable reaches the sub-block only through
        /// OnFreigabeIntConnectorValueChanged.
        /// </summary>
        public override void OnFreigabeChanged()
        {
        }

        private void OnCurrentConnectorValueChanged(object sender)
        {
            // The write is skipped while the sub-block is mid mode change, when there is no value,
            // when the value is out of range, or when it is already the current mode. For example,
            // with Modes 3 and Modus 0, a value of 2 sets Modus and ConfigType to 2, while 3 is
            // ignored; the byte cast truncates fractions.
            if (mSubFunctionBlock != null && !mSubFunctionBlock.IsModeChanging && Current.Value.HasValue && Current.Value.Value < (double)((int)mSubFunctionBlock.Modes) && Current.Value.Value != (double)mSubFunctionBlock.Modus)
            {
                // Guards the mode write so that any resulting path into OnModeInfoChanged leaves
                // Current untouched.
                SetModus = true;
                mSubFunctionBlock.Modus = (byte)Current.Value.Value;
                ConfigType = mSubFunctionBlock.Modus;
                SetModus = false;
            }
        }

        private void OnConfigChanged(object sender)
        {
            if (mSubFunctionBlock != null)
            {
                OnModeInfoChanged();
            }
        }

        private void OnSubFBModeChanged(object sender)
        {
            // A mode change made inside the sub-block is mirrored into this port's ConfigType.
            ConfigType = mSubFunctionBlock.Modus;
        }

        private void OnModeInfoChanged()
        {
            // An out-of-range ConfigType is ignored; for example, with 2 modes, ConfigType 2
            // returns without changing anything.
            if (ConfigType >= mSubFunctionBlock.Modes)
            {
                return;
            }
            if (ConfigType != mSubFunctionBlock.Modus)
            {
                mSubFunctionBlock.Modus = ConfigType;
            }
            if (!SetModus)
            {
                Current.Value = (double)mSubFunctionBlock.Modus;
            }
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(mSerializeVersion);
            if (!serializer.COPYMODE)
            {
                stream.Write(serializer.SerializeString(SubFunctionBlockGuid));
            }
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream; the cast turns that into 255, which fails the
            // version check and throws.
            byte b = (byte)stream.ReadByte();
            if (b == 1)
            {
                if (!serializer.COPYMODE)
                {
                    // Resolving the GUID runs the full SubFunctionBlock setter, so connectors are
                    // rebuilt before the base data is read.
                    SubFunctionBlockGuid = serializer.DeSerializeString(stream);
                }
                base.DeSerialize(serializer, stream);
                return;
            }
            throw new NotSupportedException("FunctionBlockPort deserialize: " + b);
        }
    }
}
