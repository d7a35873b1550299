/*
 * Links a source PortConnector to a sink PortConnector inside a function block and carries values
 * across them according to per-mode options. The value types of the two ends select one of three
 * option sets: a boolean source with on/off targets, a number source into a boolean sink with
 * threshold bands, or plain scaling with four bounds. ForceDirectMove can override this and make
 * the connection copy a clamped value. ConvertValue computes ModeProp.LastValue, and DoTheConvert
 * writes it to the sink. Linking subscribes to both connectors' ValueTypeChanged events and
 * registers with the block and the connectors; Dispose undoes this. Serialization stores the mode
 * values and, outside copy mode, each end's guid, address and connector ID, which DeSerialize
 * resolves back to connectors.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;
using System.IO;
using System.Xml.Schema;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Connect
{
    public class PortConnectionMfc : IModeObject, IDisposable, ISerializeMfc
    {

        /// <summary>
        /// Per-mode value sets; the constructors and DeSerialize take entry 0 as the current set
        /// read by options and conversion.
        /// </summary>
        private PortConnectionValuesList _modeProps;

        private string _sourceFBGuid;
        /// <summary>
        /// The stored address and connector ID are used only while the matching connector is not
        /// linked; the public getters prefer live connector data.
        /// </summary>
        private UInt16 _sourceFBAddress;
        private byte _sourcePortConID;
        
        private string _sinkFBGuid;
        private UInt16 _sinkFBAddress;
        private byte _sinkPortConID;

        /// <summary>
        /// Backing delegate for ModeChanged, updated without a lock by the event accessors.
        /// </summary>
        private RssEventHandler _modeChanged;
        private PortConnectionValues _currentModeProp;

        public PortConnector Source;
        public PortConnector Sink;
        private FunctionBlockMfc _fb;

        /// <summary>
        /// Set by AdjustStatics from the connector value types; they select the option group that
        /// AdjustOptions and ConvertValue use.
        /// </summary>
        private bool _isFromBoolean;
        private bool _isToOptions;
        private bool _is2Numbers;
        public bool IsDisposing;

        // new serializing
        private byte _sertype = 2;
        private bool _isVirtual;

        public PortConnectionMfc(FunctionBlockMfc fb) 
        {
            // ModeProp stays null after this constructor until DoModeChanged or DeSerialize sets
            // the current values.
            this.FB = fb;
            this._modeProps = new PortConnectionValuesList();
            this._modeProps.AdjustCountNew(1);
        }
        /// <summary>
        /// The copy shares the original's connectors and its current PortConnectionValues object.
        /// When linked, it registers itself as a further connection on the same block and
        /// connectors.
        /// </summary>
        public PortConnectionMfc(PortConnectionMfc old) : this(old.FB ,old.Source , old.Sink, old.ModeProp) { }

        public PortConnectionMfc(FunctionBlockMfc fb, PortConnector source, PortConnector sink, PortConnectionValues modeProp)
        {
            this.FB = fb;

            this._modeProps = new PortConnectionValuesList();
            this._modeProps.AdjustCountNew(1);
            // AdjustCountNew(1) is called first so that entry 0 exists to hold the supplied
            // values.
            this._modeProps.Values[0] = modeProp;
            _currentModeProp = modeProp;

            // Both connectors and both their ports must be present. Otherwise Source and Sink stay
            // null and nothing is subscribed or registered.
            if (source != null && sink != null)
            {
                if (source.Port != null && sink.Port != null)
                {
                    this.Source = source;
                    this.SourceFBGuid = source.Port.FunctionBlock.Guid;

                    this.Sink = sink;
                    this.SinkFBGuid = sink.Port.FunctionBlock.Guid;

                    // adjust static properties
                    if (source != null && sink != null)
                    {
                        // Options are derived before Init, so the ConvertValue call inside Init
                        // already uses the right DirectMove flag and bounds.
                        AdjustOptions();
                        Init(true);
                    }
                }
            }
        }
        public string SourceFBGuid
        {
            get { return _sourceFBGuid; }
            set
            { _sourceFBGuid = value; }
        }
        public UInt16 SourceFBAddress
        {
            get 
            {
                // Falls back to the stored address while unlinked. Serialize can then write an
                // unlinked connection's address unchanged, and DeSerialize can fill the field
                // before the ports are looked up.
                if (Source == null || Source.Port == null)
                {
                    return _sourceFBAddress;
                }
                else
                {
                    return Source.Port.FBAddress;
                }
            }
            set
            { _sourceFBAddress = value; }
        }
        public byte SourcePortConID
        {
            get
            {
                // Only Source is checked here, because the connector ID comes from the connector
                // itself, not from its port.
                if (Source == null)
                {
                    return _sourcePortConID;
                }
                else
                {
                    return Source.ConID;
                }
            }
            set
            { _sourcePortConID = value; }
        }
        
        public string SinkFBGuid
        {
            get { return _sinkFBGuid; }
            set
            { _sinkFBGuid = value; }
        }
        public UInt16 SinkFBAddress
        {
            get
            {
                if (Sink == null || Sink.Port == null)
                {
                    return _sinkFBAddress;
                }
                else
                {
                    return Sink.Port.FBAddress;
                }
            }
            set
            { _sinkFBAddress = value; }
        }
        public byte SinkPortConID
        {
            get
            {
                if (Sink == null)
                {
                    return _sinkPortConID;
                }
                else
                {
                    return Sink.ConID;
                }
            }
            set
            { _sinkPortConID = value; }
        }
        public event RssEventHandler ModeChanged
        {
            add
            {
                RssEventHandler oldHandler;
                RssEventHandler currentHandler = this._modeChanged;
                // Compare-and-swap loop: if another thread changed the delegate between the read
                // and the exchange, CompareExchange returns the newer value and the combine is
                // retried against it.
                do
                {
                    oldHandler = currentHandler;
                    RssEventHandler newHandler = (RssEventHandler)Delegate.Combine(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<RssEventHandler>(
                        ref this._modeChanged, newHandler, oldHandler);
                } while (currentHandler != oldHandler);
            }
            remove
            {
                RssEventHandler oldHandler;
                RssEventHandler currentHandler = this._modeChanged;
                // Same retry pattern as add, using Delegate.Remove.
                do
                {
                    oldHandler = currentHandler;
                    RssEventHandler newHandler = (RssEventHandler)Delegate.Remove(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<RssEventHandler>(
                        ref this._modeChanged, newHandler, oldHandler);
                } while (currentHandler != oldHandler);
            }
        }

      
        public void SignalModeChanged()
        {
            // Nothing is raised while the schema is loading, or when FB is null, as it is after a
            // full Dispose.
            if (FB != null && FB.Schema.IsLoading == false)
            {
                // The value-type flags are refreshed before listeners run.
                AdjustStatics();

                // Copying the delegate first means a handler removed concurrently cannot make it
                // null between the check and the call.
                RssEventHandler modech = this._modeChanged;
                if (modech != null)
                {
                    modech(this);
                }
            }
        }

        #region SubProperties
        public PortConnectionValues ModeProp
        {
            get { return _currentModeProp; }
        }
        protected FunctionBlockMfc FB
        {
            get { return _fb; }
            set
            { _fb = value; }
        }

        // Option properties of Mode-Values

        public bool CbConvertChecked
        {
            // True only when all four bounds are present; a single missing bound turns scaling off
            // in ConvertValue.
            get 
            {
                return ModeProp.FromMaxValue.HasValue && ModeProp.ToMaxValue.HasValue
                    && ModeProp.FromMinValue.HasValue && ModeProp.ToMinValue.HasValue;
            }
            // Turning on fills only the missing bounds. From takes the source range; To takes the
            // source range when the sink is boolean and the sink range otherwise. Example: source
            // 0..100 and a numeric sink 0..10 give From 0..100 and To 0..10. Turning off clears
            // all four bounds.
            set 
            { 
                if (value)
                {
                    if (!ModeProp.FromMinValue.HasValue)
                    {
                        ModeProp.FromMinValue = (DoubleN) Source.Min;
                    }
                    if (!ModeProp.FromMaxValue.HasValue)
                    {
                        ModeProp.FromMaxValue = (DoubleN) Source.Max;
                    }
                    if (this.Sink.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        if (!ModeProp.ToMinValue.HasValue)
                        {
                            ModeProp.ToMinValue = (DoubleN)Source.Min;
                        }
                        if (!ModeProp.ToMaxValue.HasValue)
                        {
                            ModeProp.ToMaxValue = (DoubleN)Source.Max;
                        }
                    }
                    else
                    {
                        if (!ModeProp.ToMinValue.HasValue)
                        {
                            ModeProp.ToMinValue = (DoubleN)Sink.Min;
                        }
                        if (!ModeProp.ToMaxValue.HasValue)
                        {
                            ModeProp.ToMaxValue = (DoubleN)Sink.Max;
                        }
                    }
                }
                else
                {
                    ModeProp.FromMaxValue = (DoubleN)null;
                    ModeProp.ToMaxValue = (DoubleN)null;
                    ModeProp.FromMinValue = (DoubleN)null;
                    ModeProp.ToMinValue = (DoubleN)null;
                }
            }
        }
        public bool CbOnSourceChecked
        {
            get 
            {
                // False unless the source is boolean; the "on" target is ToMaxValue.
                return this._isFromBoolean && ModeProp.ToMaxValue.HasValue; 
            }
            set 
            {
                // The setter does nothing when the source is not boolean. Enabling keeps an
                // existing ToMaxValue and otherwise takes Sink.Max; disabling clears it.
                if (this._isFromBoolean)
                {
                    if (value)
                    {
                        if (!ModeProp.ToMaxValue.HasValue)
                        {
                            ModeProp.ToMaxValue = (DoubleN)Sink.Max;
                        }
                    }
                    else
                    {
                        ModeProp.ToMaxValue = (DoubleN)null;
                    }
                }
            }
        }
        public bool CbOffSourceChecked
        {
            get
            {
                // The "off" target for a boolean source is ToMinValue, which defaults to Sink.Min
                // when enabled.
                return this._isFromBoolean && ModeProp.ToMinValue.HasValue;
            }
            set
            {
                if (this._isFromBoolean)
                {
                    if (value)
                    {
                        if (!ModeProp.ToMinValue.HasValue)
                        {
                            ModeProp.ToMinValue = (DoubleN)Sink.Min;
                        }
                    }
                    else
                    {
                        ModeProp.ToMinValue = (DoubleN)null;
                    }
                }
            }
        }
        public bool CbOnSinkCheckVal
        {
            get
            {
                // For a number source into a boolean sink, FromMaxValue..ToMaxValue is the band
                // that switches the sink to its maximum.
                return this._isToOptions && (ModeProp.FromMaxValue.HasValue && ModeProp.ToMaxValue.HasValue);
            }
            set
            {
                if (this._isToOptions)
                {
                    // Enabling fills the missing band ends from Source.Max; disabling clears both
                    // ends.
                    if (value)
                    {
                        if (!ModeProp.FromMaxValue.HasValue)
                        {
                            ModeProp.FromMaxValue = (DoubleN)Source.Max;
                        }
                        if (!ModeProp.ToMaxValue.HasValue)
                        {
                            ModeProp.ToMaxValue = (DoubleN)Source.Max;
                        }
                    }
                    else
                    {
                        ModeProp.FromMaxValue = (DoubleN)null;
                        ModeProp.ToMaxValue = (DoubleN)null;
                    }
                }
            }
        }
        public bool CbOffSinkCheckVal
        {
            get
            {
                // FromMinValue..ToMinValue is the band that switches the sink to its minimum.
                return _isToOptions && (ModeProp.FromMinValue.HasValue && ModeProp.ToMinValue.HasValue);
            }
            set
            {
                if (_isToOptions)
                {
                    if (value)
                    {
                        if (!ModeProp.FromMinValue.HasValue)
                        {
                            ModeProp.FromMinValue = (DoubleN)Source.Min;
                        }
                        if (!ModeProp.ToMinValue.HasValue)
                        {
                            ModeProp.ToMinValue = (DoubleN)Source.Min;
                        }
                    }
                    else
                    {
                        ModeProp.FromMinValue = (DoubleN)null;
                        ModeProp.ToMinValue = (DoubleN)null;
                    }
                    // Recomputes the sink value each time this setter runs on a number-to-boolean
                    // connection, whether the band is enabled or disabled.
                    ConvertValue();
                }
            }
        }

        public bool IsVirtual
        {
            get { return _isVirtual; }
            set { _isVirtual = value; }
        }

        #endregion SubProperties

        private void Init(bool connect)
        {
            if (connect)
            {
                // Subscribes the one-argument Init overload, which re-runs AdjustOptions when
                // either end changes its value type.
                Source.ValueTypeChanged += new RssEventHandler(Init);
                Sink.ValueTypeChanged += new RssEventHandler(Init);
            }

            // adjust properties
            ConvertValue();

            // Connect
            if (connect)
            {
                // Registration happens last, after the first conversion has already set the sink's
                // value.
                FB.AddConnection(this);
                Source.AddSourceConnection(this);
                Sink.AddSinkConnection(this);
            }
        }

        /// <summary>
        /// The new sink must have a port with a function block, because that block's guid is read.
        /// The old sink is unsubscribed and unregistered before the field changes; otherwise it
        /// would keep a reference to this connection.
        /// </summary>
        public void ChangeSink(PortConnector newSink)
        {
            //Remove Sink-connection
            Sink.ValueTypeChanged -= new RssEventHandler(Init);
            Sink.RemoveSinkConnection(this);

            // change
            this.Sink = newSink;
            this.SinkFBGuid = newSink.Port.FunctionBlock.Guid;

            // new sink connection
            Sink.ValueTypeChanged += new RssEventHandler(Init);

            // adjust static
            AdjustOptions();

            // adjust 'dynamic" options and display
            ConvertValue();

            // add new sink
            Sink.AddSinkConnection(this);

        }
        /// <summary>
        /// Handler for ValueTypeChanged; it only recomputes the options, without converting or
        /// registering.
        /// </summary>
        private void Init(object sender)
        {
            AdjustOptions();
        }

        /// <summary>
        /// Switches the value set that the options and the conversion use; the cast throws if an
        /// object of another type is passed.
        /// </summary>
        public void DoModeChanged(object oValues, int modus)
        {
            _currentModeProp = (PortConnectionValues)oValues;
        }
        #region Modus-Administration

        private void AdjustStatics()
        {
            // If either end is missing, both flags keep their previous values.
            if (Source != null && Sink != null)
            {
                // A boolean source takes precedence over the number-to-boolean case; when both
                // flags are false, plain scaling applies.
                this._isFromBoolean = (Source.ValueType == PortConnectorValueTypes.Boolean) ;
                this._isToOptions = ((Source.ValueType == PortConnectorValueTypes.Number) && (Sink.ValueType == PortConnectorValueTypes.Boolean));

            }
        }

        private void AdjustOptions()
        {
            AdjustStatics();
            // The source connector decides DirectMove for this sink, and the result is stored in
            // the current values before the option setters run.
            bool directMove = Source.ForceDirectMove(Sink);
            ModeProp.DirectMove = directMove;
            // Only one option group is touched, with the same precedence as ConvertValue. Each
            // group is enabled exactly when DirectMove is false; disabling clears that group's
            // bounds.
            if (this._isFromBoolean)
            {
                this.CbOnSourceChecked = !directMove;
                this.CbOffSourceChecked = !directMove;
                return;
            }
            if (this._isToOptions)
            {
                this.CbOnSinkCheckVal = !directMove;
                this.CbOffSinkCheckVal = !directMove;
                return;
            }
            this.CbConvertChecked = !directMove;
        }


        #endregion Modus-Administration

        #region Do convert
        public bool ConvertValue()
        {
            // LinkOnly on either end means no value is carried: the sink is left unchanged and
            // false is returned.
            if (Source.ValueType == PortConnectorValueTypes.LinkOnly)
            {
                return false;
            }
            if (Sink.ValueType == PortConnectorValueTypes.LinkOnly)
            {
                return false;
            }
            bool isValueChanged = false;
            // A source without a value is passed on as ModeProp.EmptyValue and counts as a change.
            if (Source.Value.HasValue)
            {
                // Direct move clamps into the sink range: with a sink of 0..100, a source of 120
                // gives 100 and a source of 40 gives 40.
                if (this.ModeProp.DirectMove)
                {
                    if (Source.Value < (DoubleN)Sink.Min)
                    {
                        ModeProp.LastValue = (DoubleN)Sink.Min;
                    }
                    else if (Source.Value > (DoubleN)Sink.Max)
                    {
                        ModeProp.LastValue = (DoubleN)Sink.Max;
                    }
                    else
                    {
                        ModeProp.LastValue = this.Source.Value;
                    }
                    isValueChanged = true;
                }
                else if (this._isFromBoolean)
                {
                    // Boolean --------------------------------------------------------------------------------
                    if (this.CbOnSourceChecked || this.CbOffSourceChecked)
                    {
                        // Only exact equality with the source's Min or Max matches; any other
                        // value, or a missing target, leaves the sink unchanged.
                        if (Source.Value.Value == this.Source.Min && this.ModeProp.ToMinValue.HasValue)
                        {
                            ModeProp.LastValue = this.ModeProp.ToMinValue;
                            isValueChanged = true;
                        }
                        else if (Source.Value.Value == this.Source.Max && this.ModeProp.ToMaxValue.HasValue)
                        {
                            ModeProp.LastValue = this.ModeProp.ToMaxValue;
                            isValueChanged = true;
                        }
                    }
                }
                else if (this._isToOptions)
                {
                    // TO: Boolean --------------------------------------------------------------------------------
                    if (this.CbOffSinkCheckVal || this.CbOnSinkCheckVal)
                    {
                        // Two bands are checked in order, so a value inside both ends at Sink.Max.
                        // Example: with bands 0..10 and 90..100, a value of 5 gives Sink.Min, 95
                        // gives Sink.Max, and 50 changes nothing and returns false.
                        if (Source.Value.Value >= this.ModeProp.FromMinValue.Value)
                        {
                            if (Source.Value.Value <= this.ModeProp.ToMinValue.Value)
                            {
                                ModeProp.LastValue = (DoubleN)Sink.Min;
                                isValueChanged = true;
                            }
                        }
                        if (Source.Value.Value >= this.ModeProp.FromMaxValue.Value)
                        {
                            if (Source.Value.Value <= this.ModeProp.ToMaxValue.Value)
                            {
                                ModeProp.LastValue = (DoubleN)Sink.Max;
                                isValueChanged = true;
                            }
                        }
                    }
                }
                else
                {
                    // normal ----------------------------------------------------------------
                    if (this.CbConvertChecked)
                    {
                        // Passes the source value, the From and To bounds and the sink's decimal
                        // places to MathMfc.ConvertLinear.
                        double newValue = MathMfc.ConvertLinear(Source.Value.Value, this.ModeProp.FromMinValue.Value, this.ModeProp.FromMaxValue.Value,
                            this.ModeProp.ToMinValue.Value, this.ModeProp.ToMaxValue.Value, Sink.DecimalPlaces);
                        isValueChanged = true;
                        ModeProp.LastValue = (DoubleN)newValue;
                    }
                }
            }
            else
            {
                this.ModeProp.LastValue = this.ModeProp.EmptyValue;
                isValueChanged = true;
            }

            // Only a computed value is written to the sink; false tells the caller that nothing
            // was pushed.
            if (isValueChanged)
            {
                DoTheConvert();
            }
            return isValueChanged;
        }

        private void DoTheConvert()
        {
            // Rounding to the sink's decimal places applies only when the source and sink differ
            // in decimal places and a value is present; an empty value is written as it is.
            if (Sink.DecimalPlaces != Source.DecimalPlaces && ModeProp.LastValue.HasValue)
            {
                Sink.ConnValue = (DoubleN)Lorralor.Assemble.Model.Compatibility.MathMfc.Round(ModeProp.LastValue.Value, this.Sink.DecimalPlaces);
            }
            else
            {
                Sink.ConnValue = ModeProp.LastValue;
            }

            // By C# precedence this reads (not BlockConnections and FreigabeEIC) or ConID == 2, so
            // the second case pushes regardless of the two flags. ConnValue is set above in either
            // case, even when ChangeValue is not called.
            if (!Sink.BlockConnections && Sink.Port.FreigabeEIC || Sink.ConID == 2)
            {
                Sink.ChangeValue(Sink.ConnValue, Source.LastModifiedTicks);
            }

        }
        #endregion Do convert
        #region IDisposable Member

        public virtual void Dispose()
        {
            // Set before unregistering, so the flag is already true while the calls below run.
            this.IsDisposing = true;
            if (Source != null)
            {
                // A new delegate over the same target and method removes the earlier subscription,
                // because delegates compare equal by target and method.
                Source.ValueTypeChanged -= new RssEventHandler(Init);
            }
            if (Sink != null)
            {
                Sink.ValueTypeChanged -= new RssEventHandler(Init);
            }
            // Unregistering runs only for a fully linked connection; FB is then cleared, which
            // also stops SignalModeChanged from raising.
            if (Source != null && Sink != null && FB != null)
            {
                FB.RemoveConnectionModeClient(this);
                Source.RemoveSourceConnection(this);
                Sink.RemoveSinkConnection(this);
                FB.RemoveConnection(this);
                FB = null;
            }

            _modeChanged = null;
            _currentModeProp = null;
            _modeProps.Dispose();
        }

        #endregion

        #region ISerializeMfc members

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Layout: format byte 2, the mode value list, then, outside copy mode, the source
            // guid, address (written as a count) and connector ID, followed by the same three
            // values for the sink.
            stream.WriteByte(_sertype);

            serializer.Serialize(stream, this._modeProps);

            // Copy mode writes only the values, so a copy carries no link data, and DeSerialize in
            // copy mode reads none.
            if (serializer.COPYMODE)
            {
                return;
            }
            stream.Write(serializer.SerializeString(this.SourceFBGuid));
            // The property getters are used, so a linked end writes its live port address and
            // connector ID.
            serializer.SerializeCount(stream, (UInt32)SourceFBAddress);
            stream.WriteByte(this.SourcePortConID);
            stream.Write(serializer.SerializeString(this.SinkFBGuid));
            serializer.SerializeCount(stream, (UInt32)this.SinkFBAddress);
            stream.WriteByte(this.SinkPortConID);
            
        }
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte _sertype = (byte)stream.ReadByte();

            // Formats 1 and 2 share one layout and differ only in where the block guids are looked
            // up.
            switch (_sertype)
            {
                case 1:
                    DoMyDeserializeConnection(serializer, stream, 1);
                    break;
                case 2:
                    DoMyDeserializeConnection(serializer, stream, 2);
                    break;
                default:
                    throw new NotSupportedException("DeSerialize Type:" + _sertype.ToString());
            }
        }

        private void DoMyDeserializeConnection(SerializeMfc serializer, Stream stream, byte desType)
        {
            // The value list is replaced rather than merged.
            this._modeProps = new PortConnectionValuesList();
            serializer.DeSerialize(stream, this._modeProps);

            if (!serializer.COPYMODE)
            {
                string strGuid = serializer.DeSerializeString(stream);
                FunctionBlockMfc fbSource;
                // An empty guid means the end was unlinked when written; that block stays null and
                // the connection is not linked.
                if (strGuid == string.Empty)
                {
                    fbSource = null;
                }
                else
                {
                    // Format 1 searches from this connection's own block; format 2 searches from
                    // the schema's top block.
                    if (desType == 1)
                    {
                        fbSource = this.FB.FindFBGuid(strGuid);
                    }
                    else
                    {
                        fbSource = this.FB.Schema.FunctionBlock.FindFBGuid(strGuid);
                    }
                }

                // The stored guid is updated only when the block was found; otherwise the previous
                // value stays.
                if (fbSource != null)
                {
                    this.SourceFBGuid = fbSource.Guid;
                }
                this.SourceFBAddress = (UInt16)serializer.DeSerializeCount(stream);
                this.SourcePortConID = (byte)stream.ReadByte();

                strGuid = serializer.DeSerializeString(stream);
                FunctionBlockMfc fbSink;
                if (strGuid == string.Empty)
                {
                    fbSink = null;
                }
                else
                {
                    if (desType == 1)
                    {
                        fbSink = this.FB.FindFBGuid(strGuid);
                    }
                    else
                    {
                        fbSink = this.FB.Schema.FunctionBlock.FindFBGuid(strGuid);
                    }
                }

                if (fbSink != null)
                {
                    this.SinkFBGuid = fbSink.Guid;
                }
                this.SinkFBAddress = (UInt16)serializer.DeSerializeCount(stream);
                this.SinkPortConID = (byte)stream.ReadByte();

                // Ports are looked up by the stored addresses and connector IDs read above. If a
                // block is missing, the connection is left unlinked, as the constructor does.
                if (fbSource != null && fbSink != null)
                {
                    PortBaseMfc portSource = fbSource.FindFBAddress(this._sourceFBAddress);
                    PortBaseMfc portSink = fbSink.FindFBAddress(this._sinkFBAddress);

                    Source = portSource.FindConnector(this._sourcePortConID);
                    Sink = portSink.FindConnector(this._sinkPortConID);
                }
            }

            // Entry 0 becomes the current set before AdjustCountNew(1) runs on the list that was
            // read.
            this._currentModeProp = this._modeProps.Values[0];
            this._modeProps.AdjustCountNew(1);

            // The flags are computed even when the connection ends up unlinked, using whatever
            // Source and Sink hold.
            AdjustStatics();
            if (Source != null && Sink != null)
            {
                // In copy mode the connection converts without subscribing or registering;
                // otherwise Init links it the way the constructor does. Unlike the constructor,
                // AdjustOptions is not run here, so the stored DirectMove flag and bounds are
                // kept.
                Init(!serializer.COPYMODE);
            }
        }

        #endregion

    }
}
