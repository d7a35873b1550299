/*
 * Models one connector of a function-block port. It holds the connector's value for each operating
 * mode, its value type and limits, and its counts of links to other connectors. Values enter
 * through the Value setter, SetValueFromPin or SetValueFromFlash and end in ChangeValue or
 * ChangeValueWithoutSignal. Those two lock the port, write into the active mode's value set, stamp
 * LastModifiedTicks and raise ValueChanged, and ChangeValue also queues the connector for logic
 * processing. The polling methods GetHistory, GetVisualOffline, GetVisualOnline and GetFlash
 * compare their own tick stamps with LastModifiedTicks or with an interval to decide whether to
 * emit a data item. Mode value sets come from the function block through AddConnectorModeClient
 * and DoModeChanged, or from DeSerialize, which must read exactly the byte layout that Serialize
 * writes.
 */
using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using System.IO;

namespace Lorralor.Assemble.Model.Connect
{
    #region PortConnector
    /// <summary>
    /// Implements a connector to a port on a FB.
    /// </summary>
    public class PortConnector : IModeObject, IDisposable, ISerializeMfc
    {
        #region private fields

        private string mAutoConnectName;
        private bool mIgnoreEmptyValues = false;
        private string mVirtualConnectionGroup = null;
        private bool mIsUsedOnVisualization = false;

        private bool mIsImportantForLogic = false;
        /// <summary>
        /// Count of unchanged values in a row; this file only resets it in ResetConsecutive and
        /// reads it in SetConsecutive and the two visual interval helpers.
        /// </summary>
        internal int mConsecutiveUnchangedValues = 0;

        /// <summary>
        /// Used to mark connectors which should be set null (e.g. for supressions).
        /// </summary>
        public bool SetNull = false;
        /// <summary>
        /// Set to true by SetProcessQueue each time the connector is queued for logic; nothing in
        /// this class sets it back to false.
        /// </summary>
        public bool HasChanged = false;

        /// <summary>
        /// When true, ChangeValue puts the connector at the front of Processor.LogicQueue instead
        /// of at the end.
        /// </summary>
        public bool SendImmediately = false;
        /// <summary>
        /// Reason recorded by SetValueFromPin: HasValue for real readings, otherwise the NullReason
        /// carried by the incoming empty value.
        /// </summary>
        public NullReasons NullReason = NullReasons.HasValue;

        private bool mIsInLogicQueue = false;
        /// <summary>
        /// Cached link counts, refreshed only by SinkConnectionListChanged and
        /// SinkSourceConnectionListChanged; IsConnected, IsDynamicValue and the CanAdd checks read
        /// these caches rather than the lists themselves.
        /// </summary>
        private int mSinkConnectionsCount = 0;
        private int mSourceConnectionsCount = 0;
        public byte ConID;
        private bool mIsExternChangeable = false;
        /// <summary>
        /// One value set per operating mode, with index 0 as the default set; it is handed to the
        /// function block in AddConnectorModeClient and refilled by DeSerialize1.
        /// </summary>
        private PortConnectorValuesList mPortModeValues;

        private bool mShowExternChangeable = false;
        private PortBaseMfc mPort;
        /// <summary>
        /// Passed by reference to the connection-list lookups in SourceConnectionList and
        /// SinkConnectionList.
        /// </summary>
        private int mConnListCounterSrc = 0;
        private bool mIsInput;
        private bool mIsOutput;
        private bool mIsParameter;

        /// <summary>
        /// Value set of the currently active mode, replaced by DoModeChanged and DeSerialize1;
        /// mPortModeDefault is the index-0 set and supplies the type, limits and fallback value the
        /// public properties report.
        /// </summary>
        private PortConnectorValues mPortMode;
        private PortConnectorValues mPortModeDefault;
        public bool SignalUnchangedValues = false;
        /// <summary>
        /// Re-entrancy guard for ChangeValue and ChangeValueWithoutSignal. The port lock is a
        /// Monitor, which lets the same thread enter again, so this flag is what stops a
        /// ValueChanged handler on that thread from changing this connector's value during the
        /// change.
        /// </summary>
        private bool mChangeInProgress = false;
        /// <summary>
        /// Last value received from the pin, already rounded by SetValueFromPin when it had a
        /// value.
        /// </summary>
        private DoubleN mPinValue;
        private bool mCanScale = false;
        private bool mSend2Flash = false;
        /// <summary>
        /// LastModifiedTicks as of the last flash enqueue; GetFlash sends only when
        /// LastModifiedTicks is newer than this.
        /// </summary>
        internal long mFlashSendTicks = 0;
        private DoubleN mConnValue;
        /// <summary>
        /// Tick stamps of the last history send and of the last offline (mVisualTicks) and online
        /// (mVisualTicks2) visual sends; ResetVisualAndHistoryTicks zeros all three.
        /// </summary>
        private long mHistTicks = 0;
        private long mVisualTicks2 = 0;
        private long mVisualTicks = 0;
        /// <summary>
        /// Visual send period in ticks: -1 for none, 0 for on change, otherwise seconds times
        /// c1Sec.
        /// </summary>
        private long mVisualInterval = 0;
        private bool mBlockConnections = false;
        /// <summary>
        /// Connectors that receive this connector's value in CheckAndChangeVirtualSinkConnections,
        /// in addition to the real links.
        /// </summary>
        public List<PortConnector> VirtualSourceConnections = new List<PortConnector>();
        public bool SinkConnectionListRequired = true;
        public bool AllowManySourceConnections = true;
        public bool AllowManySinkConnections = true;
        /// <summary>
        /// Types that CanChangeValueTypeTo accepts; the port constructor replaces this empty array
        /// with a one-element array holding the initial type.
        /// </summary>
        public PortConnectorValueTypes[] AlternateValueTypes = new PortConnectorValueTypes[0];
        /// <summary>
        /// Time of the last accepted value change in DateTime ticks; every polling method compares
        /// its own stamp against it.
        /// </summary>
        public long LastModifiedTicks = DateTime.Now.Ticks;
        private double mScale = 1;
        public bool CanSend2Flash = true;
        /// <summary>
        /// DateTime ticks are 100 ns, so 10,000,000 ticks make one second; history intervals are
        /// stored as seconds times this.
        /// </summary>
        private long c10Mil = 10000000L;
        /// <summary>
        /// History intervals in ticks, where -1 means none and 0 means on every change;
        /// mHistoryInterval and mHistoryInterval2 are the two configured settings, and
        /// mHistIntervalActive is the one SetHistoryInterval picks for polling.
        /// </summary>
        private long mHistIntervalActive = -1;
        private long mHistoryInterval = -1;
        private long mHistoryInterval2 = -1;
        /// <summary>
        /// Leading tag bytes of the serialized form: Flag when neither Send2Flash nor a history
        /// interval is stored, FlagV for Send2Flash, FlagH for a history interval, FlagVH for both.
        /// FlagScaleLink is added when Scale is not 1, giving tags 6 to 9.
        /// </summary>
        private byte Flag = 1;
        private byte FlagV = 2;
        private byte FlagH = 3;
        private byte FlagVH = 4;
        private byte FlagScaleLink = 5;
        private const long c1Sec = 10000000L;

        /// <summary>
        /// Failed reads in a row, kept by the drivers; a value is blanked only above 1.
        /// </summary>
        public int ErrorCount, FailCount, TimeoutCount, TimeoutErrorCount;

        /// <summary>
        /// First connector id of the multi connectors of bus ports (one config item each).
        /// </summary>
        public enum IoConnectors : byte { OUT1 = 32 }

        #endregion private fields

        #region Constructors

        /// <summary>
        /// Default Constructor only wants serialisation
        /// </summary>
        public PortConnector()
        {
            // Creates independent current and default value sets so that ModeProp and
            // ModePropDefault are not null.
            mPortMode = new PortConnectorValues();
            mPortModeDefault = new PortConnectorValues();

            // Aligning the flash stamp with the creation time keeps GetFlash from sending until
            // LastModifiedTicks moves on.
            mFlashSendTicks = LastModifiedTicks;
        }

        /// <summary>
        /// Convenience overloads: a missing isOutput defaults to false and a missing value type to
        /// Number; all of them end in the PortConnectorValues constructor.
        /// </summary>
        public PortConnector(PortBaseMfc pPort, byte iConID, bool isInput)
            : this(pPort, iConID, isInput, false)
        {
        }

        public PortConnector(PortBaseMfc pPort, byte iConID, bool isInput, bool isOutput)
            : this(pPort, iConID, isInput, isOutput, PortConnectorValueTypes.Number)
        {
        }

        public PortConnector(PortBaseMfc pPort, byte iConID, bool isInput, bool isOutput, PortConnectorValueTypes portValueType)
            : this(pPort, iConID, isInput, isOutput, new PortConnectorValues(portValueType))
        {
        }

        /// <param name="pPort">Port that recieves data from FunctionBlock</param>
        /// <param name="isOutput"></param>
        /// <param name="iConID"></param>
        /// <param name="isInput"></param>
        public PortConnector(PortBaseMfc pPort, byte iConID, bool isInput, bool isOutput, PortConnectorValues portMode)
        {
            // As in the default constructor, the flash stamp starts at the creation time.
            mFlashSendTicks = LastModifiedTicks;

            mPort = pPort;
            ConID = iConID;

            // Only the initial type is allowed as a change target until a caller assigns a longer
            // AlternateValueTypes.
            AlternateValueTypes = new PortConnectorValueTypes[] { portMode.ValueType };
            IsInput = isInput;
            IsOutput = isOutput;
            // A connector that is neither input nor output is a parameter, so ShowExternChangeable
            // comes out true for all three kinds; only a later assignment can turn it off.
            IsParameter = !(isInput || isOutput);
            ShowExternChangeable = (isInput || IsParameter) || isOutput;
            //last change in order to connect connectors one index higer
            mPortModeValues = new PortConnectorValuesList();

            mPortMode = portMode;

            //Firmware: ist FB nicht aktiviert! 
            if (mPort.FunctionBlock != null)
            {
                //last change in order to connect connectors one index higer
                mPort.FunctionBlock.AddConnectorModeClient(this, portMode, mPortModeValues);
                // Once the function block has registered this connector, index 0 of the mode list
                // becomes the default set, and mPortMode stays the passed set unless DoModeChanged
                // replaces it.
                mPortModeDefault = mPortModeValues.Values[0];
            }
            else
            {
                // Without a function block the mode list stays empty, so GetModusCount is 0,
                // IsModusConfigurated is false, and the passed set serves as both the current and
                // the default set.
                mPortModeDefault = mPortMode;
            }
        }

        #endregion Constructors

        #region public properties
        /// <summary>
        /// if set the property VirtualOutputConnections works. if this property is set additional to the 
        /// sink-connector this property will contain all other virtual output connectors with the same name stored by its key
        /// </summary>
        public string AutoConnectName
        {
            get { return mAutoConnectName; }
            set { mAutoConnectName = value; }
        }

        /// <summary>
        /// if set the value will not be set by any neighbours. 
        /// this flag doens't have any affect to OnMoved-events send to neighbours via property VirtualSourceConnections
        /// </summary>
        public bool IgnoreEmptyValues
        {
            get { return mIgnoreEmptyValues; }
            set { mIgnoreEmptyValues = value; }
        }

        /// <summary>
        /// free string to get a subgroup of connectors in a virtual way i.g used in comunicator
        /// </summary>
        public string VirtualConnectionGroup
        {
            get { return mVirtualConnectionGroup; }
            set { mVirtualConnectionGroup = value; }
        }

        /// <summary>
        /// flag if connector is used by intigrative visualisation. used e.g. at Comunicator
        /// </summary>
        public bool IsUsedOnVisualization
        {
            get { return mIsUsedOnVisualization; }
            set { mIsUsedOnVisualization = value; }
        }

        /// <summary>
        /// HasChanged to be viewed
        /// </summary>
        public bool IsImportantForLogic
        {
            get { return mIsImportantForLogic; }
            set { mIsImportantForLogic = value; }
        }

        /// <summary>
        /// Blanks the value once the same value has been seen more than once in a row. With value
        /// true, a count of 2 and a stored 21.5, the DoubleN converted from
        /// NullReasons.ConsecutiveFlagSet is written through the Value setter, so through
        /// ChangeValue with its locking, queueing and events, and true is returned. With a count of
        /// 0 or 1, a false argument, or an already empty value, nothing changes and false is
        /// returned.
        /// </summary>
        internal bool SetConsecutive(bool value)
        {
            if (value && mConsecutiveUnchangedValues > 1)
            {
                if (Value.HasValue)
                {
                    this.Value = (DoubleN)NullReasons.ConsecutiveFlagSet;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Restarts the unchanged-values run, which also brings both visual interval helpers back
        /// to 0.
        /// </summary>
        internal void ResetConsecutive()
        {
            mConsecutiveUnchangedValues = 0;
        }

        /// <summary>
        /// returns nearest visual offline interval regarding consecutive states
        /// </summary>
        internal int GetVisualOfflineInterval()
        {
            // Maps the run length to an interval: counts 0 and 1 give 0, 2 gives 30, 3 gives 60
            // and anything higher gives 180.
            switch (mConsecutiveUnchangedValues)
            {
                case 0:
                    return 0;
                case 1:
                    return 0;
                case 2:
                    return 30;
                case 3:
                    return 60;
                default:
                    return 180;
            }
        }

        /// <summary>
        /// Coarser steps than the offline variant: counts 0 to 2 give 0, 3 to 10 give 10, and 11 or
        /// more give 30; for example a count of 5 yields 10.
        /// </summary>
        internal int GetVisualOnlineInterval()
        {
            if (mConsecutiveUnchangedValues > 10)
            {
                return 30;
            }
            if (mConsecutiveUnchangedValues > 2)
            {
                return 10;
            }
            return 0;
        }

        public bool IsInLogicQueue
        {
            get { return mIsInLogicQueue; }
            set { mIsInLogicQueue = value; }
        }

        public int SinkConnectionsCount
        {
            get { return mSinkConnectionsCount; }
        }

        public int SourceConnectionsCount
        {
            get { return mSourceConnectionsCount; }
        }

        public bool IsExternChangeable
        {
            get { return mIsExternChangeable; }
            set
            {
                // The port is told on every assignment, even when the value does not change,
                // including the assignment DeSerialize1 makes while loading.
                mIsExternChangeable = value;
                Port.OnIsExternChangeableChanged(this);
            }
        }

        public bool ShowExternChangeable
        {
            get { return mShowExternChangeable; }
            set { mShowExternChangeable = value; }
        }

        public PortBaseMfc Port
        {
            get { return mPort; }
        }

        private void SetPort(PortBaseMfc v)
        {
            mPort = v;
        }

        public PortConnectionMfcList SourceConnectionList
        {
            get
            {
                try
                {
                    // Looks the list up again on each read in the function block's connection
                    // list, keyed by the block's Guid, the port's FBAddress and ConID; any
                    // exception, for example from a port without a function block, turns into
                    // null.
                    return mPort.FunctionBlock.PortConnectionList.GetSourceConnectionList(mPort.FunctionBlock.Guid, mPort.FBAddress, this.ConID, ref mConnListCounterSrc);
                }
                catch (Exception)
                {
                    return null;
                }
            }

        }

        public PortConnectionMfcList SinkConnectionList
        {
            get
            {
                try
                {
                    // Same lookup for the sink side; callers such as AddSinkConnection read this
                    // property several times, and each read repeats the lookup.
                    return mPort.FunctionBlock.PortConnectionList.GetSinkConnectionList(mPort.FunctionBlock.Guid, mPort.FBAddress, this.ConID, ref mConnListCounterSrc);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public bool IsConnected
        {
            get
            {
                // Reads the cached counts, so it reflects only links added or removed through this
                // connector's Add and Remove methods.
                return (SourceConnectionsCount > 0 || SinkConnectionsCount > 0);
            }
        }

        /// <summary>
        /// True if connector is part of the logic, false for parameter.
        /// </summary>
        public bool IsDynamicValue
        {
            // An input or parameter carries a changing value only while some sink link feeds it;
            // with no sink link it holds a fixed setting. Outputs count as dynamic in every case.
            get
            {
                if (IsInput || IsParameter)
                {
                    if (this.SinkConnectionsCount > 0)
                        return true;
                    else
                        return false;
                }
                else//output
                    return true;
            }
        }

        /// <summary>
        /// A String source may be linked only to a connector that can switch to String or is
        /// LinkOnly. Every other pair, and any String source that passes that test, is decided by
        /// PortConnectorValues.CanConvert on the two current types.
        /// </summary>
        public static bool CanConvert(PortConnector SourceConnector, PortConnector HitConnector)
        {
            PortConnectorValueTypes vt = SourceConnector.ValueType;
            PortConnectorValueTypes ohvt = HitConnector.ValueType;
            if (SourceConnector.ValueType == PortConnectorValueTypes.String)
            {
                if (!HitConnector.CanChangeValueTypeTo(PortConnectorValueTypes.String))
                {
                    if (HitConnector.ValueType != PortConnectorValueTypes.LinkOnly)
                    {
                        return false;
                    }
                }
            }
            return PortConnectorValues.CanConvert(vt, ohvt);
        }

        public bool IsInput
        {
            get { return mIsInput; }
            set { mIsInput = value; }
        }

        public bool IsOutput
        {
            get { return mIsOutput; }
            set { mIsOutput = value; }
        }

        public bool IsParameter
        {
            get { return mIsParameter; }
            set { mIsParameter = value; }
        }

        #endregion public properties

        #region Making stuff visible
        /// <summary>
        /// Raised through OnValueChanged; see ChangeValue, SetProcessQueue, SignalModeChanged and
        /// TriggerConnectorChanged for the cases that raise it.
        /// </summary>
        public event RssEventHandler ValueChanged;
        public event RssEventHandler PinValueChanged;
        public event RssEventHandler LimitsChanged;
        public event RssEventHandler ValueTypeChanged;
        public event RssEventHandler SinkConnectionAdded;
        public event RssEventHandler SinkConnectionRemoved;

        /// <summary>
        /// Raised by AddSinkConnection after the cached sink count and the port have been updated,
        /// so handlers already see the new count.
        /// </summary>
        private void OnSinkConnectionAdded(PortConnectionMfc pcMfc)
        {
            if (SinkConnectionAdded != null)
            {
                SinkConnectionAdded(pcMfc);
            }
        }

        /// <summary>
        /// Raised by RemoveSinkConnection after the count refresh, and only when the link was
        /// actually in the list.
        /// </summary>
        private void OnSinkConnectionRemoved(PortConnectionMfc pcMfc)
        {
            if (SinkConnectionRemoved != null)
            {
                SinkConnectionRemoved(pcMfc);
            }
        }

        public void SignalValueTypeChanged()
        {
            if (ValueTypeChanged != null)
            {
                ValueTypeChanged(this);
            }
        }

        public void SignalLimitsChanged()
        {
            if (LimitsChanged != null)
            {
                LimitsChanged(this);
            }
        }

        /// <summary>
        /// PinValueChanged is held back while the schema is loading and whenever the port or
        /// function block is missing, so values set during loading reach no pin listener.
        /// </summary>
        private void OnPinValueChanged()
        {
            if (mPort != null)
            {
                if (mPort.FunctionBlock != null)
                {
                    if (mPort.FunctionBlock.Schema.IsLoading == false)
                    {
                        if (PinValueChanged != null)
                        {
                            PinValueChanged(this);
                        }
                    }
                }
            }                        
        }

        /// <summary>
        /// Handler exceptions are logged at debug level and not rethrown, so a failing subscriber
        /// does not abort ChangeValue or the other callers; subscribers after the failing one in
        /// the delegate chain are not invoked.
        /// </summary>
        public void OnValueChanged()
        {
            if (ValueChanged != null)
            {
                try
                {
                    ValueChanged(this);
                }
                catch (Exception ex)
                {
                    LogMfc.Debug("Möglicher Folgefehler" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Decides how a change reaches logic processing. While the schema is resetting values it
        /// raises ValueChanged instead of queueing; otherwise it marks HasChanged and adds the
        /// connector to Processor.LogicQueue, at the front when immediately is true so it runs
        /// before connectors already waiting.
        /// </summary>
        private void SetProcessQueue(bool immediately)
        {
            if (mPort.FunctionBlock.Schema.ResettingValues)
            {
                OnValueChanged();
            }
            else
            {
                if (immediately == false)
                {
                    HasChanged = true;
                    Processor.LogicQueue.Enqueue(this);
                }
                else
                {
                    HasChanged = true;
                    Processor.LogicQueue.EnqueueFirst(this);
                }
            }
        }

        /// <summary>
        /// Refreshes the cached sink count from the list and lets the port react; it has to run
        /// after every change to the sink list, or IsConnected and CanAddSinkConnection read a
        /// stale count.
        /// </summary>
        private void SinkConnectionListChanged(PortConnectionMfcList pcList)
        {
            mSinkConnectionsCount = pcList.Count;
            mPort.SinkConnectionListChanged(this);
                
        }

        /// <summary>
        /// Source-side counterpart: refreshes the cached source count and notifies the port.
        /// </summary>
        private void SinkSourceConnectionListChanged(PortConnectionMfcList pcList)
        {
            mSourceConnectionsCount = pcList.Count;
            mPort.SourceConnectionListChanged(this);
        }

        /// <summary>
        /// Queues and signals the connector after a mode switch, but only outside loading and only
        /// when at least one mode entry, index 0 included, is active. LastModifiedTicks is
        /// restamped so the history, visual and flash polls pick the value up again.
        /// </summary>
        public void SignalModeChanged()
        {
            if (mPort.FunctionBlock != null)
            {

                if (mPort.FunctionBlock.Schema.IsLoading == false)
                {
                    if (IsModusConfigurated)
                    {
                        LastModifiedTicks = DateTime.Now.Ticks;
                        SetProcessQueue(false);
                        OnValueChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Same as SignalModeChanged without the mode check: it restamps, queues at the end of the
        /// logic queue and raises ValueChanged, and leaves the value, PinValue and SetNull
        /// untouched.
        /// </summary>
        public void TriggerConnectorChanged()
        {
            //not setnull and pinvalue
            if (mPort.FunctionBlock != null)
            {
                

                if (mPort.FunctionBlock.Schema.IsLoading == false)
                {
                 
                    LastModifiedTicks = DateTime.Now.Ticks;
                    SetProcessQueue(false);
                    OnValueChanged();
                }
            }
        }
        #endregion Making stuff visible

        #region public methods
        #region interface IModeObject
        /// <summary>
        /// Dirty part to acess to port property values.
        /// Hoffentlich in Zukunft unnötig, wenn alle Methoden nach PortMode umgezogen sind...
        /// </summary>
        protected PortConnectorValues ModeProp
        {
            get
            {
                return mPortMode;
            }
        }

        /// <summary>
        /// Dirty part to acess to (default) port property values
        /// </summary>
        protected PortConnectorValues ModePropDefault
        {
            // Type, limits, decimal places and the fallback value of Value are all taken from this
            // set.
            get { return mPortModeDefault; }
        }

        public PortConnectorValues GetModusValue()
        {
            // Without an argument this returns the default set, not the current mode's set.
            return ModePropDefault;
        }

        public PortConnectorValues GetModusValue(int modus)
        {
            try
            {
                // Indexes the mode list directly. An index outside it lets the array's
                // out-of-range exception reach the caller, and with no function block the list is
                // empty, so every index fails.
                return mPortModeValues.Values[modus];
            }
            catch (Exception)
            {
                throw;
            }
        }

        public byte GetModusCount
        {
            get
            {
                // The array length, narrowed to a byte.
                return (byte)mPortModeValues.Values.Length;
            }
        }

        public bool IsModusConfigurated
        {
            get
            {
                // True as soon as any non-null entry, the default at index 0 included, is active;
                // false for an empty list.
                foreach (PortConnectorValues pconVal in mPortModeValues.Values)
                {
                    if (pconVal != null && pconVal.IsModeActive == true)
                        return true;
                }
                return false;
            }
        }
        #endregion interface IModeObject

        /// <summary>
        /// Do I need to mention that I'm a property for first/default values?
        /// </summary>
        public PortConnectorValueTypes ValueType
        {
            get
            {
                // Reported from the default set, so a mode switch does not change the reported
                // type.
                return ModePropDefault.ValueType;
            }
        }

        public bool CanChangeLimits
        {
            get
            {
                // The getter asks the default set whether limits of its current type may change;
                // the setter only stores the flag on that set.
                return ModePropDefault.CanChangeCurrentTypeLimits();
            }
            set
            {
                ModePropDefault.CanChangeLimits = value;
            }
        }

        public bool CanChangeValueTypeTo(PortConnectorValueTypes vtNew)
        {
            // Requires both the default set's CanChangeValueType flag and vtNew being listed in
            // AlternateValueTypes; with the constructor's one-element list, the only accepted type
            // is the one the connector started with.
            if (ModePropDefault.CanChangeValueType)
            {
                for (int f = 0, j = AlternateValueTypes.Length; f < j; f++)
                {
                    if (AlternateValueTypes[f] == vtNew)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public double Min
        {
            get { return ModePropDefault.Min; }
        }

        public double Max
        {
            get { return ModePropDefault.Max; }
        }

        public byte DecimalPlaces
        {
            get { return ModePropDefault.DecimalPlaces; }
        }

        public bool CanChangeValueType
        {
            get { return ModePropDefault.CanChangeValueType; }
            set { ModePropDefault.CanChangeValueType = value; }
        }

        public void ChangeValueType(PortConnectorValueTypes newValueType, PortConnector matchConnector)
        {
            // Changes only the default set. Limits follow the match connector when it already has
            // the new type; otherwise they take the defaults that a fresh PortConnectorValues of
            // that type carries. Both are skipped when limits may not change, and ValueTypeChanged
            // is raised only when the type actually changed.
            if (ModePropDefault.ValueType != newValueType && CanChangeValueTypeTo(newValueType))
            {
                ModePropDefault.ValueType = newValueType;
                if (CanChangeLimits)
                {
                    if (newValueType == matchConnector.ValueType)
                    {
                        ModePropDefault.Min = matchConnector.Min;
                        ModePropDefault.Max = matchConnector.Max;
                        ModePropDefault.DecimalPlaces = matchConnector.DecimalPlaces;
                    }
                    else
                    {
                        PortConnectorValues pvI = new PortConnectorValues(newValueType);
                        ModePropDefault.Min = pvI.Min;
                        ModePropDefault.Max = pvI.Max;
                        ModePropDefault.DecimalPlaces = pvI.DecimalPlaces;
                    }
                }
                this.SignalValueTypeChanged();
            }
        }

        public void MatchTypesAndLimits(PortConnector sourceConnector)
        {
            // Nothing is matched when either side is LinkOnly, or when both sides are already
            // connected.
            if (ValueType == PortConnectorValueTypes.LinkOnly || sourceConnector.ValueType == PortConnectorValueTypes.LinkOnly)
            {
                return;
            }
            if (sourceConnector.IsConnected && IsConnected)
            {
                return;
            }

            PortConnectorValueTypes valueTypeNew = sourceConnector.ValueType;
            double dMinSource = sourceConnector.Min;
            double dMaxSource = sourceConnector.Max;
            byte iDecimalPlacesSource = sourceConnector.DecimalPlaces;
            bool bSetSource = false;
            PortConnectorValueTypes valueTypeThis = ValueType;
            double dMin = Min;
            double dMax = Max;
            byte iDecimalPlaces = DecimalPlaces;
            bool bSetThis = false;

            // Type resolution prefers changing the source: the source takes this connector's type
            // if it is unconnected and allows it; otherwise this connector takes the source's type
            // under the same two conditions. If neither can change, the types stay different and
            // no limits are copied.
            if (valueTypeThis != valueTypeNew)
            {
                if (!sourceConnector.IsConnected && sourceConnector.CanChangeValueTypeTo(ValueType))
                {
                    valueTypeNew = ValueType;
                    bSetSource = true;
                }
                else if (!IsConnected && CanChangeValueTypeTo(sourceConnector.ValueType))
                {
                    valueTypeThis = sourceConnector.ValueType;
                    bSetThis = true;
                }
            }
            if (valueTypeThis == valueTypeNew)
            {
                // When this connector's type was changed, its limits preferably follow the source;
                // otherwise the source preferably takes this connector's limits. Example: this
                // Number connector is unconnected, the source Bool connector is connected, and
                // this one allows Bool; this switches to Bool, copies the source's Min, Max and
                // DecimalPlaces, and only this side is written.
                if (bSetThis)
                {
                    if (!IsConnected && ModePropDefault.CanChangeLimits)
                    {
                        dMin = sourceConnector.Min;
                        dMax = sourceConnector.Max;
                        iDecimalPlaces = sourceConnector.DecimalPlaces;
                    }
                    else if (!sourceConnector.IsConnected && sourceConnector.ModePropDefault.CanChangeLimits)
                    {
                        dMinSource = Min;
                        dMaxSource = Max;
                        iDecimalPlacesSource = DecimalPlaces;
                        bSetSource = true;
                    }
                }
                else
                {
                    if (!sourceConnector.IsConnected && sourceConnector.ModePropDefault.CanChangeLimits)
                    {
                        dMinSource = Min;
                        dMaxSource = Max;
                        iDecimalPlacesSource = DecimalPlaces;
                        bSetSource = true;
                    }
                    else if (!IsConnected && ModePropDefault.CanChangeLimits)
                    {
                        dMin = sourceConnector.Min;
                        dMax = sourceConnector.Max;
                        iDecimalPlaces = sourceConnector.DecimalPlaces;
                        bSetThis = true;
                    }
                }
            }
            // Writes without force, so SetValueTypeOrLimits still applies each side's own
            // CanChangeValueTypeTo and CanChangeLimits checks.
            if (bSetSource)
            {
                sourceConnector.SetValueTypeOrLimits(valueTypeNew, dMinSource, dMaxSource, iDecimalPlacesSource, false);
            }
            if (bSetThis)
            {
                this.SetValueTypeOrLimits(valueTypeThis, dMin, dMax, iDecimalPlaces, false);
            }
        }

        /// <summary>
        /// Changes value type and limits.
        /// </summary>
        /// <param name="pc"></param>
        public void SetValueTypeAndLimitsLike(PortConnector pc)
        {
            this.SetValueTypeAndLimitsLike(pc, true);
        }

        /// <summary>
        /// checkLimits is ignored; limits are always forced.
        /// </summary>
        public void SetValueTypeAndLimitsLike(PortConnector pc, bool checkLimits)
        {
            // Forced write: type and limits are copied from pc onto every mode set, whatever this
            // connector's change permissions are.
            this.SetValueTypeOrLimits(pc.ValueType, pc.Min, pc.Max, pc.DecimalPlaces, true);
        }

        /// <summary>
        /// Set's the ValueType (ForProp & ForModus) to given value and let's (ForProp) initial (min, max, decimalPlaces).
        /// Intended for internal use.
        /// </summary>
        /// <param name="type">The value type to use for values.</param>
        /// <param name="bAllModes">If true ValueType will be assigned to all modes.</param>
        public void SetValueTypeAndInitialLimits(PortConnectorValueTypes type, bool bAllModes)
        {
            //set type and initialize for default
            ModePropDefault.ValueType = type;
            // The default set gets fresh limits for the type even when bAllModes is false; in that
            // case the other mode sets keep their old type and limits.
            ModePropDefault.SetInitialLimits(type);
            //set type for all modes
            if (bAllModes)
            {
                for (int i = 0, j = mPortModeValues.Values.Length; i < j; i++)
                {
                    mPortModeValues.Values[i].ValueType = type;
                    mPortModeValues.Values[i].SetInitialLimits(type);
                }
            }
            // Raised on every call, even when the type was already the same.
            SignalValueTypeChanged();
        }
        /// <summary>
        /// forceValueTypeApply forces type and limits onto all modes even when the connector would
        /// otherwise refuse the change.
        /// </summary>
        public void SetValueTypeOrLimits(PortConnectorValueTypes type, double dMin, double dMax, byte iDecimalPlaces,
bool forceValueTypeApply)
        {
            bool bTypeChanged = false;
            bool bLimitChanged = false;
            // Type and limits are compared against the default set but written to every set in the
            // mode list.
            if (ModePropDefault.ValueType != type)
            {
                if (forceValueTypeApply || CanChangeValueTypeTo(type))
                {
                    for (int i = 0, j = mPortModeValues.Values.Length; i < j; i++)
                    {
                        mPortModeValues.Values[i].ValueType = type;
                    }
                    bTypeChanged = true;
                }
            }
            if (forceValueTypeApply || CanChangeLimits)
            {
                if (ModePropDefault.Min != dMin || ModePropDefault.Max != dMax || ModePropDefault.DecimalPlaces != iDecimalPlaces)
                {
                    for (int i = 0, j = mPortModeValues.Values.Length; i < j; i++)
                    {
                        mPortModeValues.Values[i].Min = dMin;
                        mPortModeValues.Values[i].Max = dMax;
                        mPortModeValues.Values[i].DecimalPlaces = iDecimalPlaces;
                    }
                    bLimitChanged = true;
                }
            }
            // Only one event is raised: a type change returns after ValueTypeChanged, so
            // LimitsChanged fires only when the limits changed and the type did not.
            if (bTypeChanged)
            {
                SignalValueTypeChanged();
                return;
            }
            if (bLimitChanged)
            {
                this.SignalLimitsChanged();
            }
        }

        /// <summary>
        /// Value property
        /// </summary>
        public DoubleN Value
        {
            get
            {
                // Reads the current mode's set while it is active and falls back to the default
                // set otherwise; the change methods write to a set chosen by the same rule.
                if (ModeProp.IsModeActive == false)
                {
                    return ModePropDefault.Value;
                }
                return ModeProp.Value;
            }
            set
            {//Vom Nutzer verändert
                // User edits are stamped with the current time and go through the full ChangeValue
                // path.
                ChangeValue(value, DateTime.Now.Ticks);
            }
        }

        /// <summary>
        /// The shorter overloads default bReadBeforeWrite and forceSignalChange to false and take
        /// DateTime.Now as the item time.
        /// </summary>
        public void SetValueFromPin(DoubleN dvalue)
        {
            SetValueFromPin(dvalue, false);
        }

        public void SetValueFromPin(DoubleN dvalue, bool bReadBeforeWrite)
        {
            SetValueFromPin(dvalue, bReadBeforeWrite, false);
        }

        public void SetValueFromPin(DoubleN value, bool bReadBeforeWrite, bool forceSignalChange)
        {
            SetValueFromPin(value, bReadBeforeWrite, forceSignalChange, DateTime.Now);
        }

        /// <summary>
        /// Set's value comming from pin, everything is already validated.
        /// Intended for internal use only!
        /// </summary>
        /// <param name="value">The value to set to, validating and rounding.</param>
        /// <param name="forceSignalChange">Does signal chang event even if value is not new.</param>
        public void SetValueFromPin(DoubleN value, bool bReadBeforeWrite, bool forceSignalChange, DateTime itemTime)
        {
            // A real value is rounded to the connector's DecimalPlaces with MathMfc.Round before
            // storage; an empty value is stored as it comes and keeps its NullReason.
            if (value.HasValue)
            {
                PinValue = MathMfc.Round(value.Value, DecimalPlaces);
                NullReason = NullReasons.HasValue;
            }
            else
            {
                PinValue = value;
                NullReason = value.NullReason;
            }
            // A read-before-write only records PinValue and raises PinValueChanged; the
            // connector's own value, stamps and queues stay untouched.
            if (bReadBeforeWrite)
            {
                return;
            }
            // Inputs take the variant that does not queue logic unless forceSignalChange asks for
            // the full path; outputs and parameters use ChangeValue. In both cases the item's
            // time, not the current time, is what lands in LastModifiedTicks when the value is
            // accepted.
            if (IsInput == true && forceSignalChange == false)
            {//kein Ticks-Update bzw. ValueChanged-Event, aber Zeit für History
                ChangeValueWithoutSignal(PinValue, itemTime.Ticks);
            }
            else
            {//alle updates
                ChangeValue(PinValue, itemTime.Ticks);
            }
        }

        public DoubleN PinValue
        {
            get { return mPinValue; }
            // Every assignment raises PinValueChanged through OnPinValueChanged, even when the
            // value is the same.
            set
            {
                mPinValue = value;
                OnPinValueChanged();
            }
        }

        public void SetValueFromFlash(DoubleN inValue, long lTicks)
        {
            // Zeroing the flash stamp makes the next GetFlash, when flash sending is enabled,
            // enqueue the value again even if the incoming value equals the stored one, because
            // any LastModifiedTicks above 0 is then newer.
            mFlashSendTicks = 0;
            ChangeValue(inValue, lTicks);
        }

        /// <summary>
        /// Same locking, empty-value filter and re-entrancy guard as ChangeValue, but it does not
        /// call SetProcessQueue, does not look at the schema's loading state, and lets exceptions
        /// propagate after releasing the lock instead of reporting them.
        /// </summary>
        public void ChangeValueWithoutSignal(DoubleN value, long lTicks)
        {
            // Enter2 takes the port's lock object; the matching Monitor.Exit sits in the outer
            // finally, so every return path releases it.
            MonitorExt.Enter2(mPort.LockObject, mPort);
            try
            {
                // With IgnoreEmptyValues set, an empty value is dropped before any state changes,
                // leaving the previous value in place.
                if (IgnoreEmptyValues && !value.HasValue)
                {
                    return;
                }
                if (mChangeInProgress == false)
                {
                    mChangeInProgress = true;
                    try
                    {
                        // The comparison is against the effective Value, so writing the number
                        // already stored changes nothing except, with SignalUnchangedValues, the
                        // time stamp.
                        if (value != this.Value)
                        {
                            #region Setze Wert
                            if (ModeProp.IsModeActive)
                            {
                                ModeProp.Value = value;
                            }
                            else
                            {
                                ModePropDefault.Value = value;
                            }
                            this.LastModifiedTicks = lTicks;

                            // Only the first history interval decides on-change history here: when
                            // it is 0, history is sent right after the stamp moves.
                            if (mHistoryInterval == 0)
                            {
                                SendHistoryIfModified();
                            }
                            OnValueChanged();
                            #endregion Setze Wert
                        }
                        else
                        {
                            if (SignalUnchangedValues)
                            {
                                this.LastModifiedTicks = lTicks;
                            }
                        }
                    }
                    finally
                    {
                        // As in ChangeValue, the flag is cleared in a finally on every path.
                        mChangeInProgress = false;
                    }
                }
                else
                {
                    // A nested call is refused with a RecursiveOperation message; the value set by
                    // the outer call stands.
                    MsgMfc.SendMessage(this, SystemMessageId.RecursiveOperation, new string[0], true);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(mPort.LockObject);
            }
        }

        public void ChangeValue(DoubleN value, long lTicks)
        {
            MonitorExt.Enter2(mPort.LockObject, mPort);
            try
            {
                if (IgnoreEmptyValues && !value.HasValue)
                {
                    return;
                }
                // While the schema loads, or when there is no function block or schema, the value
                // and stamp are written directly: no re-entrancy check, no history, no queue and
                // no ValueChanged.
                if (mPort.FunctionBlock == null || mPort.FunctionBlock.Schema == null || mPort.FunctionBlock.Schema.IsLoading)
                {
                    if (ModeProp.IsModeActive)
                    {
                        ModeProp.Value = value;
                    }
                    else
                    {
                        ModePropDefault.Value = value;
                    }
                    this.LastModifiedTicks = lTicks;
                    return;
                }
                if (mChangeInProgress == false)
                {
                    try
                    {
                        mChangeInProgress = true;
                        if (value != this.Value)
                        {
                            #region Setze Wert
                            if (ModeProp.IsModeActive)
                            {
                                ModeProp.Value = value;
                            }
                            else
                            {
                                ModePropDefault.Value = value;
                            }
                            this.LastModifiedTicks = lTicks;

                            if (mHistoryInterval == 0)
                            {
                                SendHistoryIfModified();
                            }
                            // Queue before event: ValueChanged handlers run after the connector is
                            // already in the logic queue.
                            SetProcessQueue(SendImmediately);
                            OnValueChanged();
                            #endregion Setze Wert
                        }
                        else
                        {
                            // With SignalUnchangedValues, an identical value is still restamped,
                            // queued and signalled, so downstream logic sees each reading even
                            // when nothing changed.
                            if (SignalUnchangedValues)
                            {
                                this.LastModifiedTicks = lTicks;
                                SetProcessQueue(SendImmediately);
                                OnValueChanged();
                            }
                        }
                    }
                    finally
                    {
                        mChangeInProgress = false;
                    }
                }
                else
                {
                    MsgMfc.SendMessage(this, SystemMessageId.RecursiveOperation, new string[0], true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions here are reported through MsgMfc and not rethrown; the finally still
                // releases the lock.
                MsgMfc.SendExceptionMessage(this, "ChangeValue", ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(mPort.LockObject);
            }
        }

        public bool CanScale
        {
            get { return mCanScale; }
            set { mCanScale = value; }
        }

        public double Scale
        {
            // A Scale other than 1 adds FlagScaleLink to the serialized tag and makes Serialize
            // write the double after the tag's own data.
            get { return mScale; }
            set { mScale = value; }
        }

        /// <summary>
        /// Signaling Flash to store connector value.
        /// </summary>
        public bool Send2Flash
        {
            get { return mSend2Flash; }
            set
            {
                // Each assignment raises Send2FlashChanged, including the assignments DeSerialize
                // makes.
                mSend2Flash = value;
                OnSend2FlashChanged();
            }
        }

        public event RssEventHandler Send2FlashChanged;

        private void OnSend2FlashChanged()
        {
            if (Send2FlashChanged != null)
            {
                Send2FlashChanged(this);
            }
        }

        public DoubleN ConnValue
        {
            // Snapshot taken by BlockConnections; apart from its setter, nothing else in this
            // class changes it.
            get { return mConnValue; }
            set { mConnValue = value; }
        }

        /// <summary>
        /// timer to fetch history; 0 means change; max means none;
        /// </summary>
        public virtual uint GetHistoryInterval1
        {
            get
            {
                // Converts the stored ticks back to seconds: -1 gives uint.MaxValue (none), 0
                // gives 0 (on change), and 50,000,000 ticks give 5.
                if (mHistoryInterval < 0)
                {
                    return uint.MaxValue;
                }
                else if (mHistoryInterval > 0)
                {
                    return (uint)  (mHistoryInterval / c10Mil);
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                // Setting the interval also reselects the active interval and may send history at
                // once.
                SetHistoryOfflineInterval1(value);
                SetHistoryInterval(true);
            }
        }

        /// <summary>
        /// sets history interval 1 acording to object in mFlash
        /// </summary>
        /// <param name="interval"></param>
        private void SetHistoryOfflineInterval1(uint interval)
        {
            // uint.MaxValue and 0 are markers mapped to -1 and 0; any other number of seconds is
            // multiplied out in long arithmetic, so 5 becomes 50,000,000 ticks.
            if (interval == uint.MaxValue)
            {
                mHistoryInterval = -1;
            }
            else if (interval == 0)
            {
                mHistoryInterval = 0;
            }
            else
            {
                mHistoryInterval = interval * c10Mil;
            }
        }

        public void SetHistoryIntervalFromFlash(uint interval)
        {
            // Used while loading: passing false sets the interval without sending anything.
            SetHistoryOfflineInterval1(interval);
            SetHistoryInterval(false);
        }

        /// <summary>
        /// timer to fetch history; 0 means change; max means none;
        /// </summary>
        public virtual uint GetHistoryInterval2
        {
            get
            {
                if (mHistoryInterval2 < 0)
                {
                    return uint.MaxValue;
                }
                else if (mHistoryInterval2 > 0)
                {
                    return  (uint)  (mHistoryInterval2 / c10Mil);
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                // Same mapping as for the first interval.
                if (value == uint.MaxValue)
                {
                    mHistoryInterval2 = -1;
                }
                else if (value == 0)
                {
                    mHistoryInterval2 = 0;
                }
                else
                {
                    mHistoryInterval2 = value * c10Mil;
                }
                SetHistoryInterval(true);
            }
        }

        private void SetHistoryInterval(bool fromFlash)
        {
            // The second interval wins unless it is disabled: with interval 2 at -1 the first one
            // is used, which may itself be -1; with interval 1 at -1 the second is used; with both
            // set, the second. Example: interval 1 = 5 s and interval 2 = 0 gives 0, that is,
            // history on change.
            if (mHistoryInterval < 0 || mHistoryInterval2 < 0)
            {
                if (mHistoryInterval2 < 0)
                {
                    mHistIntervalActive = mHistoryInterval;
                }
                else
                {
                    mHistIntervalActive = mHistoryInterval2;
                }
            }
            else
            {
                mHistIntervalActive = mHistoryInterval2;
            }

            // The property setters pass true and get an immediate check: in on-change mode history
            // is sent if the value is newer than the last history send, otherwise
            // CheckAndCreateHistory sends when the interval has elapsed and the value was
            // modified.
            if (fromFlash)
            {
                if (mHistIntervalActive == 0)
                {
                    SendHistoryIfModified();
                }
                else
                {
                    this.CheckAndCreateHistory();
                }
            }
        }

        public void SendHistoryIfModified()
        {
            // Sends only when the value changed after the last history send, stamped with
            // LastModifiedTicks.
            if (mHistTicks < LastModifiedTicks)
            {
                SendHistory(LastModifiedTicks);
            }
        }

        public void SendHistory(long currentTimeTicks)
        {
            // The stamp is taken before sending, so SendHistoryIfModified does not send the same
            // modification twice.
            mHistTicks = currentTimeTicks;
            mPort.FunctionBlock.Packs.SendHistory(CreateValueDataItem(), currentTimeTicks);
        }

        /// <summary>
        /// Timer to fetch visual; 0 means change; max means none;
        /// </summary>
        public virtual uint GetVisualInterval
        {
            get
            {
                // Same seconds encoding as the history intervals, using c1Sec.
                if (mVisualInterval < 0)
                {
                    return uint.MaxValue;
                }
                else if (mVisualInterval > 0)
                {
                    return (uint) (mVisualInterval / c1Sec);
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                // uint.MaxValue disables visual sending, 0 selects on-change, and any other value
                // is stored as seconds times c1Sec.
                if (value == uint.MaxValue)
                {
                    mVisualInterval = -1;
                    return;
                }
                else if (value == 0)
                {
                    if (mVisualInterval != 0)
                    {
                        mVisualInterval = 0;
                        return;
                    }
                }
                else
                {
                    mVisualInterval = value * c1Sec;
                    return;
                }
            }
        }

        public bool BlockConnections
        {
            get { return mBlockConnections; }
            set
            {
                // Only a change of the flag has an effect: switching on while no sink link exists
                // freezes the current Value in ConnValue; switching off leaves ConnValue as it is.
                if (value != mBlockConnections)
                {
                    mBlockConnections = value;
                    if (mBlockConnections && this.mSinkConnectionsCount < 1)
                    {
                        this.ConnValue = this.Value;
                    }
                }
            }
        }

        public void AssignFB()
        {
            if (mPort.FunctionBlock != null)
            {
                // Registers again with the function block, passing the current set and the mode
                // list.
                mPort.FunctionBlock.AddConnectorModeClient(this, mPortMode, mPortModeValues);
            }
        }

        public void RemoveFB()
        {
            if (mPort.FunctionBlock != null)
            {
                mPort.FunctionBlock.RemoveConnectorModeClient(this);
            }
        }

        public void AddSourceConnection(PortConnectionMfc pcon)
        {
            // Adding a second source link throws unless AllowManySourceConnections is set; after a
            // link is added, the cached count is refreshed from the list.
            if (CanAddSourceConnection())
            {
                SourceConnectionList.Add(pcon);
                SinkSourceConnectionListChanged(SourceConnectionList);
            }
            else
            {
                throw new InvalidOperationException("Die Verbindung zum Ausgang kann nicht ergänzt werden");
            }
        }
        #region flash
        /// <summary>
        /// creates data item of connector value;
        /// </summary>
        public DataItem CreateValueDataItem()
        {
            // Serializes the effective Value with the function block's serializer, addressed by
            // the block's Guid, FBAddress and ConID; it needs a port that has a function block.
            return new DataItem(ConfigProperties.value, Value.Serialize(mPort.FunctionBlock.Serializer), mPort.FunctionBlock.Guid, mPort.FBAddress, ConID);
        }

        /// <summary>
        /// creates data item of connector value; with specific value and modus aside to objectmethods
        /// </summary>
        public DataItem CreateValueDataItem(DoubleN value, byte modus)
        {
            // The extra modus byte tags the item with the index of the mode the value belongs to.
            return new DataItem(ConfigProperties.value, value.Serialize(mPort.FunctionBlock.Serializer), mPort.FunctionBlock.Guid, mPort.FBAddress, ConID, modus);
        }

        public DataItem CreateHistoryIntervalDataItem()
        {
            // Carries the first history interval in seconds, or uint.MaxValue for none.
            return new DataItem(ConfigProperties.offlineinterval, mPort.FunctionBlock.Serializer.SerializeUint(GetHistoryInterval1), mPort.FunctionBlock.Guid, mPort.FBAddress, ConID);
        }

        public ConfigItem CreateHistoryIntervalConfigItem()
        {
            return new ConfigItem(0, ConfigProperties.offlineinterval, mPort.FunctionBlock.Serializer.SerializeUint(GetHistoryInterval1), mPort.FunctionBlock.Guid, mPort.FBAddress, ConID);
        }

        public ConfigItem CreateModeValueConfigItem(byte modi)
        {
            // Mode 0 is always produced; any other mode yields null unless it is active, so
            // callers must skip nulls. An index beyond the mode list throws from GetModusValue.
            PortConnectorValues pcval = GetModusValue(modi);
            if (modi != 0 && pcval.IsModeActive == false)
            {
                return null;
            }
            return new ConfigItem(modi, ConfigProperties.value, pcval.Value.Serialize(mPort.FunctionBlock.Serializer), mPort.FunctionBlock.Guid, mPort.FBAddress, ConID);
        }

        /// <summary>
        /// creates config item with the current value, tagged with the given modus
        /// </summary>
        /// <param name="modi"></param>
        public ConfigItem CreateValueConfigItem(byte modi)
        {
            // Unlike CreateModeValueConfigItem, this uses the effective Value whatever mode modi
            // names.
            return new ConfigItem(modi, ConfigProperties.value, Value.Serialize(mPort.FunctionBlock.Serializer), mPort.FunctionBlock.Guid, mPort.FBAddress, ConID);
        }
        #endregion flash

        public bool CanAddSourceConnection()
        {
            // These checks use the cached counts; with the matching Allow flag cleared, a second
            // link is refused once one exists.
            return (AllowManySourceConnections || SourceConnectionsCount < 1);
        }

        public bool CanAddSinkConnection()
        {
            return (AllowManySinkConnections || SinkConnectionsCount < 1);
        }

        public bool RemoveSourceConnection(PortConnectionMfc pcon)
        {
            // Without port, function block or schema, nothing is removed and false is returned.
            if (mPort == null || mPort.FunctionBlock == null || mPort.FunctionBlock.Schema == null)
            {
                return false;
            }
            bool bOK = SourceConnectionList.Remove(pcon);
            if (bOK)
            {
                SinkSourceConnectionListChanged(SourceConnectionList);
            }
            return bOK;
        }

        public void AddSinkConnection(PortConnectionMfc pcon)
        {
            // Connectors that keep no sink list accept the call silently and leave the cached
            // count and events unchanged.
            if (SinkConnectionListRequired == false)
            {
                return;
            }
            if (CanAddSinkConnection())
            {
                // The link is added to the list first, then the count and port are refreshed, and
                // only then does SinkConnectionAdded fire.
                SinkConnectionList.Add(pcon);               
                SinkConnectionListChanged(SinkConnectionList);                
                OnSinkConnectionAdded(pcon);
            }
            else
            {
                throw new InvalidOperationException("An den Eingang kann nicht noch eine Verbindung hinzugefügt werden");
            }
        }

        public bool RemoveConnections()
        {
            if (mPort == null || mPort.FunctionBlock == null || mPort.FunctionBlock.Schema == null)
            {
                return false;
            }
            bool bOK = true;
            // Removes from the end of each list through the single-removal methods, so the cached
            // counts and events follow every removal; the result is false if any removal reported
            // failure.
            while (SinkConnectionList.Count > 0)
            {
                PortConnectionMfc pcon = SinkConnectionList.Value(SinkConnectionList.Count - 1);
                if (!RemoveSinkConnection(pcon))
                {
                    bOK = false;
                }
            }
            while (SourceConnectionList.Count > 0)
            {
                PortConnectionMfc pcon = SourceConnectionList.Value(SourceConnectionList.Count - 1);
                if (!RemoveSourceConnection(pcon))
                {
                    bOK = false;
                }
            }
            return bOK;
        }

        public bool RemoveSinkConnection(PortConnectionMfc pcon)
        {
            if (mPort == null || mPort.FunctionBlock == null || mPort.FunctionBlock.Schema == null)
            {
                return false;
            }
            bool bOK = SinkConnectionList.Remove(pcon);
            if (bOK)
            {
                SinkConnectionListChanged(SinkConnectionList);               
                OnSinkConnectionRemoved(pcon);                
            }
            return bOK;
        }
        #endregion public methods

        #region Random-Mimik
        public virtual void Dispose()
        {
            // Detaching all subscribers first keeps handlers from running during teardown and
            // drops the references to them.
            Send2FlashChanged = null;
            ValueTypeChanged = null;
            ValueChanged = null;
            PinValueChanged = null;
            LimitsChanged = null;
            ValueTypeChanged = null;
            SinkConnectionAdded = null;
            SinkConnectionRemoved = null;
            if (mPort != null)
            {
                // Each unregistration step has its own try, so a failure in one still lets the
                // other run; errors are reported, not thrown.
                try
                {
                    this.RemoveFB();
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, "Rund um den Port", ex);
                }
                try
                {
                    if (mPort.FunctionBlock != null)
                    {
                        mPort.FunctionBlock.RemoveSchemaConnectionItem(mPort.FBAddress, ConID);
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, "Rund um den Port", ex);
                }
                mPort = null;
            }
        }

        /// <summary>
        /// Called by attached FB as EventHandler.
        /// </summary>
        /// <param name="oValues">The new active values.</param>
        /// <param name="modus">The active modus (not used by this method).</param>
        public void DoModeChanged(Object oValues, int modus)
        {
            // The function block hands over the set for the new mode; Value, ChangeValue and
            // ChangeValueWithoutSignal work on it from then on while its IsModeActive is true.
            mPortMode = (PortConnectorValues)oValues;
        }

        public bool ForceDirectMove(PortConnector sink)
        {
            // Passes both default sets to PortConnectorValues.ForceDirectMove, which makes the
            // decision.
            return ModePropDefault.ForceDirectMove(sink.ModePropDefault);
        }
        #endregion Random-Mimik

        #region Virtual sequential for possible overwriting

        /// <summary>
        /// Queue cyclic get.
        /// </summary>
        public void GetHistory(long currentTicks)
        {
            // Only a positive active interval is handled here; 0 and -1 are skipped. The elapsed
            // time is measured on the wall clock, but the sent item is stamped with currentTicks.
            // Example: with 50,000,000 ticks (5 s) and a last send 3 s ago, nothing is sent.
            if (mHistIntervalActive > 0)
            {
                if ((DateTime.Now.Ticks - mHistTicks) >= mHistIntervalActive)
                {
                    SendHistory(currentTicks);
                }
            }
        }

        /// <summary>
        /// called by polling techniques and folder-wide-history;
        /// </summary>
        private void CheckAndCreateHistory()
        {
            // Unlike GetHistory, this also requires a modification since the last send; with a
            // negative active interval the elapsed-time test is always met.
            if ((DateTime.Now.Ticks - mHistTicks) >= mHistIntervalActive)
            {
                SendHistoryIfModified();
            }
        }

        public void GetVisualOffline()
        {
            //Notloesung bis Firmware dieses Funktionsmuster erfüllt
            if (mPort.FunctionBlock.Schema.SendVisual2Offline)
            {
                // With a positive interval the value is resent whenever the interval has elapsed,
                // changed or not; with 0 or -1 it is sent only when it was modified after the last
                // offline send.
                if (mVisualInterval > 0)
                {
                    if (DateTime.Now.Ticks - mVisualTicks >= mVisualInterval)
                    {
                        CreateVisualOffline();
                    }
                }
                else if (mVisualTicks < this.LastModifiedTicks)
                {
                    CreateVisualOffline();
                }
            }
        }

        internal void SetVisualTicks()
        {
            // Marks an offline send now, so GetVisualOffline waits for the next modification or
            // interval.
            mVisualTicks = DateTime.Now.Ticks;
        }

        /// <summary>
        /// The value goes into a full offline pack now, so the next GetVisualOffline does not send
        /// it again.
        /// </summary>
        public void PrepareOfflineValue()
        {
            SetVisualTicks();
        }

        private void CreateVisualOffline()
        {
            //Reagiert mit dem Aufrufer zusammen...
            this.mVisualTicks = DateTime.Now.Ticks;
            // When the function block sends mode arrays and some mode is active, one item per
            // active mode goes out tagged with its index, index 0 included, followed by the
            // untagged effective value; otherwise only the effective value is sent.
            if (mPort.FunctionBlock.SendModusArray && IsModusConfigurated)
            {
                for (byte a = 0; a < mPortModeValues.Values.Length; a++)
                {
                    PortConnectorValues pcval = mPortModeValues.Values[a];
                    if (pcval != null)
                    {
                        if (pcval.IsModeActive || a == 0)
                        {
                            mPort.FunctionBlock.Packs.SendVisualOffline(CreateValueDataItem(pcval.Value, a));
                        }
                    }
                }
                mPort.FunctionBlock.Packs.SendVisualOffline(CreateValueDataItem());
            }
            else
            {
                mPort.FunctionBlock.Packs.SendVisualOffline(this.CreateValueDataItem());
            }
        }

        /// <summary>
        /// Sends value and modus to visual. Used by polling technique.
        /// </summary>
        /// <param name="force">Sends immediately</param>
        public void GetVisualOnline(bool force = false)
        {
            // force bypasses only the schema switch; the interval and modification checks still
            // apply.
            if (mPort.FunctionBlock.Schema.SendVisual2Online || force)
            {
                if (mVisualInterval > 0)
                {
                    if (DateTime.Now.Ticks - mVisualTicks2 >= mVisualInterval)
                    {
                        CreateVisualOnline();
                    }
                }
                else if (mVisualTicks2 < this.LastModifiedTicks)
                {
                    CreateVisualOnline();
                }
            }
        }

        /// <summary>
        /// Online counterpart of CreateVisualOffline with its own stamp mVisualTicks2, so online
        /// and offline timing do not affect each other.
        /// </summary>
        private void CreateVisualOnline()
        {
            this.mVisualTicks2 = DateTime.Now.Ticks;
            if (mPort.FunctionBlock.SendModusArray && IsModusConfigurated)
            {
                for (byte a = 0; a < mPortModeValues.Values.Length; a++)
                {
                    PortConnectorValues pcval = mPortModeValues.Values[a];
                    if (pcval != null)
                    {
                        if (pcval.IsModeActive || a == 0)
                        {
                            mPort.FunctionBlock.Packs.SendVisualOnline(CreateValueDataItem(pcval.Value, a));
                        }
                    }
                }
                mPort.FunctionBlock.Packs.SendVisualOnline(CreateValueDataItem());
            }
            else
            {
                mPort.FunctionBlock.Packs.SendVisualOnline(this.CreateValueDataItem());
            }
        }

        public void GetFlash()
        {
            // Flash storage happens when Send2Flash is set or the port's FreigabeExt is false, and
            // only for a modification newer than the last flash send; the item is tagged with the
            // function block's current Modus.
            if (Send2Flash || !Port.FreigabeExt)
            {
                if (mFlashSendTicks < LastModifiedTicks)
                {
                    mFlashSendTicks = LastModifiedTicks;
                    mPort.FunctionBlock.Schema.FlashConfigPack.Enqueue(CreateValueConfigItem(mPort.FunctionBlock.Modus), LastModifiedTicks);
                }
            }
        }

        /// <summary>
        /// Creates data item any connector value type
        /// </summary>
        /// <param name="datapack"></param>
        public void AddValueDataItem(DataPack dataPack)
        {
            // Stamped with LastModifiedTicks; the Quick variant below uses the shorter Enqueue
            // overload without a time stamp.
            dataPack.Enqueue(CreateValueDataItem(), LastModifiedTicks, false);
        }

        /// <summary>
        /// Creates data item any connector value type
        /// </summary>
        /// <param name="datapack"></param>
        public void AddValueDataItem(DataPack dataPack, long ticks)
        {
            dataPack.Enqueue(CreateValueDataItem(), ticks, false);
        }

        /// <summary>
        /// Creates data item any connector value type without modi check
        /// </summary>
        /// <param name="datapack"></param>
        public void AddValueDataItemQuick(DataPack dataPack)
        {
            dataPack.Enqueue(CreateValueDataItem());
        }

        public void AddValueDataItemModusQuick(DataPack dataPack)
        {
            // Same selection as the visual senders but without their conditions: index 0 and every
            // active mode, then the untagged effective value.
            for (byte a = 0; a < mPortModeValues.Values.Length; a++)
            {
                PortConnectorValues pcval = mPortModeValues.Values[a];
                if (pcval != null)
                {
                    if (pcval.IsModeActive || a == 0)
                    {
                        dataPack.Enqueue(CreateValueDataItem(pcval.Value, a));
                    }
                }
            }
            dataPack.Enqueue(CreateValueDataItem());
        }

        /// <summary>
        /// Creates data item any connector history type
        /// </summary>
        /// <param name="datapack"></param>
        public void AddHistoryIntervalDataItem(DataPack dataPack, long ticks)
        {
            dataPack.Enqueue(CreateHistoryIntervalDataItem(), ticks, false);
        }

        /// <summary>
        /// Creates data item any connector histoys type without modi check
        /// </summary>
        /// <param name="datapack"></param>
        public void AddHistoryIntervalDataItemQuick(DataPack dataPack)
        {
            dataPack.Enqueue(CreateHistoryIntervalDataItem());
        }

        public void ResetVisualAndHistoryTicks()
        {
            // Zeroing the stamps and restamping LastModifiedTicks makes the next history, visual
            // and flash polls treat the value as modified.
            mHistTicks = 0;
            mVisualTicks = 0;
            mVisualTicks2 = 0;
            this.LastModifiedTicks = DateTime.Now.Ticks;
        }
        #endregion Virtual

        #region ISerializable Members
        public virtual void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The tag tells the reader which optional fields follow. Example: Send2Flash on, a
            // history interval of 5 s and Scale 2 give tag FlagVH + FlagScaleLink = 9, followed by
            // the Send2Flash byte, the 4-byte interval, the scale and then the common tail.
            if (this.GetHistoryInterval1 == uint.MaxValue)
            {//optimized by seondintervall!!
                if (this.Send2Flash == true)
                {
                    byte typ = FlagV;
                    if (this.Scale != 1)
                    {
                        typ += FlagScaleLink;
                    }
                    stream.WriteByte(typ);
                    stream.WriteByte(serializer.SerializeBoolToByte(this.Send2Flash));
                }
                else
                {
                    byte typ = Flag;
                    if (this.Scale != 1)
                    {
                        typ += FlagScaleLink;
                    }
                    stream.WriteByte(typ);
                }
            }
            else
            {
                if (this.Send2Flash == true)
                {
                    byte typ = FlagVH;
                    if (this.Scale != 1)
                    {
                        typ += FlagScaleLink;
                    }
                    stream.WriteByte(typ);

                    stream.WriteByte(serializer.SerializeBoolToByte(this.Send2Flash));
                }
                else
                {
                    byte typ = FlagH;
                    if (this.Scale != 1)
                    {
                        typ += FlagScaleLink;
                    }
                    stream.WriteByte(typ);
                }
                // Writes 4 bytes from the serialized first interval, in seconds.
                stream.Write(serializer.SerializeUint(GetHistoryInterval1), 0, 4);
            }
            // Scale is stored only when it differs from 1; the tag carries the +5 marker so the
            // reader knows to expect these 9 bytes.
            if (this.Scale != 1)
            {
                stream.Write(serializer.SerializeDouble(this.Scale));
            }
            // Common tail shared by all tags, read back by DeSerialize1 in the same order.
            stream.WriteByte(serializer.SerializeBoolToByte(this.IsExternChangeable));
            serializer.Serialize(stream, mPortModeValues);
            // Later fields are written only above fixed schema version numbers; DeSerialize1
            // checks the same thresholds, so both sides must change together.
            if (mPort.FunctionBlock.Schema.VersionNumber > 6)
            {
                stream.WriteByte(serializer.SerializeBoolToByte(SignalUnchangedValues));
            }
            //Start Ab Version 15
            if (mPort.FunctionBlock.Schema.VersionNumber > 15)
            {
                byte[] groupBytes = serializer.SerializeString(this.VirtualConnectionGroup);
                stream.Write(groupBytes, 0, groupBytes.Length);
            }
            if (mPort.FunctionBlock.Schema.VersionNumber > 18)
            {
                stream.WriteByte(serializer.SerializeBoolToByte(this.IgnoreEmptyValues));
            }
            if (mPort.FunctionBlock.Schema.VersionNumber > 20)
            {
                byte[] nameBytes = serializer.SerializeString(this.AutoConnectName);
                stream.Write(nameBytes, 0, nameBytes.Length);
            }
            if (mPort.FunctionBlock.Schema.VersionNumber > 23)
            {
                stream.WriteByte(serializer.SerializeBoolToByte(this.IsUsedOnVisualization));
            }
        }

        public virtual void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at the end of the stream; the cast turns that into 255, which
            // ends in the NotSupportedException below.
            byte typ = (byte)stream.ReadByte();

            bool toScale = false;
            // Tags above FlagVH carry the scale marker: 9 becomes 4 with toScale set, while 1 to 4
            // are read as they are.
            if (typ > FlagVH)
            {
                typ -= FlagScaleLink;
                toScale = true;
            }

            // Field order per tag must mirror Serialize: Send2Flash byte, then the 4-byte history
            // interval, then the 9-byte scale, then the common tail read by DeSerialize1.
            if (typ == Flag)
            {
                Send2Flash = false;
                if (toScale)
                {
                    Scale = serializer.DeSerializeDouble(stream);
                }
                DeSerialize1(serializer, stream);
            }
            else if (typ == FlagV)
            {
                Send2Flash = serializer.DeSerializeBool(stream);
                if (toScale)
                {
                    Scale = serializer.DeSerializeDouble(stream);
                }
                DeSerialize1(serializer, stream);
            }
            else if (typ == FlagH)
            {
                this.Send2Flash = false;
                // Recomputes the active history interval without sending history while loading.
                this.SetHistoryIntervalFromFlash(serializer.DeSerializeUint(stream));

                if (toScale)
                {
                    Scale = serializer.DeSerializeDouble(stream);
                }
                DeSerialize1(serializer, stream);
            }
            else if (typ == FlagVH)
            {
                this.Send2Flash = serializer.DeSerializeBool(stream);
                this.SetHistoryIntervalFromFlash(serializer.DeSerializeUint(stream));
                if (toScale)
                {
                    Scale = serializer.DeSerializeDouble(stream);
                }
                DeSerialize1(serializer, stream);
            }
            else
            {
                // Any other tag is rejected, including 5, which reduces to 0 after the marker is
                // removed.
                throw new NotSupportedException("lade Datei nicht mehr: " + typ.ToString());
            }
        }

        private void DeSerialize1(SerializeMfc serializer, Stream stream)
        {
            this.IsExternChangeable = serializer.DeSerializeBool(stream);
            serializer.DeSerialize(stream, mPortModeValues);
            // A file written with a different number of modes is resized to the function block's
            // Modes before the current and default sets are taken from it.
            if (mPortModeValues.Values.Length != mPort.FunctionBlock.Modes)
            {
                mPortModeValues.AdjustCountNew(mPort.FunctionBlock.Modes);
            }
            //Setze den Anbindungsvariable zu der aktuellen Variablen
            mPortMode = mPortModeValues.Values[mPort.FunctionBlock.Modus];
            // The current set follows the function block's active Modus and the default is index
            // 0, matching the port constructor.
            mPortModeDefault = mPortModeValues.Values[0];
            if (mPort.FunctionBlock.Schema.VersionNumber > 6)
            {
                SignalUnchangedValues = serializer.DeSerializeBool(stream);
            }
            //Ab Version 15
            if (mPort.FunctionBlock.Schema.VersionNumber > 15)
            {
                VirtualConnectionGroup = serializer.DeSerializeString(stream);
            }
            if (mPort.FunctionBlock.Schema.VersionNumber > 18)
            {
                IgnoreEmptyValues = serializer.DeSerializeBool(stream);
            }
            if (mPort.FunctionBlock.Schema.VersionNumber > 20)
            {
                AutoConnectName = serializer.DeSerializeString(stream);
            }
            if (mPort.FunctionBlock.Schema.VersionNumber > 23)
            {
                IsUsedOnVisualization = serializer.DeSerializeBool(stream);
            }
            else
            {
                //-wenn neues bauteil und nicht geladen
                IsUsedOnVisualization = ((this.ConID == 1) || (this.ConID == 4) || (this.ConID == 2) || (this.ConID == 11)
                    || (this.ConID == 15) || (this.ConID == 19) || (this.ConID == 14) || (this.ConID == 11) || (this.ConID == 13));
            }
        }
        #endregion ISerializable Members

        #region still intort

        /// <summary>
        /// Passes the value on along each non-null source link by calling its ConvertValue, then to
        /// the virtual connectors; the list is read once and its count taken before the loop.
        /// </summary>
        public void ProcessSourceConnections()
        {
            //Value-Weitergabe
            if (mSourceConnectionsCount > 0)
            {
                PortConnectionMfcList pcList = this.SourceConnectionList;
                for (int i = 0, j = pcList.Count; i < j; i++)
                {
                    if (pcList.Value(i) != null)
                    {
                        pcList.Value(i).ConvertValue();
                    }
                }
            }
            CheckUnModifiedVirtualSinkConnections();
        }

        internal void CheckUnModifiedVirtualSinkConnections()
        {
            // Uses LastModifiedTicks, so virtual receivers get the same time stamp as this
            // connector's last change.
            this.CheckAndChangeVirtualSinkConnections(this.LastModifiedTicks);
        }

        internal void CheckAndChangeVirtualSinkConnections(long lticks)
        {
            if (VirtualSourceConnections.Count > 0)
            {
                // The count is reread on each pass. Each receiver whose port has FreigabeEIC set
                // gets this Value through its own ChangeValue, with that connector's lock, filters
                // and queueing.
                for (int i = 0; i < VirtualSourceConnections.Count; i++)
                {
                    PortConnector pC = VirtualSourceConnections[i];
                    if (pC != null)
                    {
                        if (pC.Port.FreigabeEIC)
                        {
                            pC.ChangeValue(Value, lticks);
                        }
                    }
                }
            }
        }
        #endregion
    }
    #endregion PortConnector
}
