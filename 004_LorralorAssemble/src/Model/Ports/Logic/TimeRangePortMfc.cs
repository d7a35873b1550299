/*
 * Turns one or more weekly time-range inputs into a boolean Current output, plus outputs for the
 * next and last switch as minutes, a day index and formatted text. Value changes on the range,
 * multi-input, week, year or format connectors lead to ComputeResult, as do schema start and the
 * command-queue timer. GetTimeRange maps one encoded range onto concrete start and end times
 * around now. IsInTimeRange combines all inputs and records _RangeStart, _RangeEnd and
 * _LastRangeEnd, which UpdateSwitchTimes then reads to fill the switch outputs. The newer
 * connectors are listed only for schema version 23 or later, or for a serialize version above
 * V500.
 */
using System;
using System.Globalization;
using System.Threading;

using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Implement.UI;
using System.IO;


namespace Lorralor.Assemble.Model.Ports.Logic
{
    public partial class TimeRangePortMfc : LogicPortBaseMfc, Model.Serializer.ISerializeMfc
    {
        /// <summary>
        /// Connector IDs. Each multi input takes 32 plus its index, which keeps it apart from the
        /// fixed connectors 1 to 20.
        /// </summary>
        public enum Connectors : byte
        {

            Current = 1,
            Freigabe = 2,
            TimeRange = 11,
            CalendarWeek = 12,
            Year = 13,
            NextSwitchMinutes = 14,
            NextSwitchDate = 15,
            LastSwitchMinutes = 16,
            LastSwitchDate = 17,
            ParTimeFormat = 18,
            NextSwitchString = 19,
            LastSwitchString = 20,

            MultiInputs = 32,
        }

        /// <summary>
        /// Day-mode codes decoded from a range value. GetTimeRange treats the values 1 to 7 as a
        /// single weekday, with Monday as 1 and Sunday as 7.
        /// </summary>
        private const int DayModeWorkdays = 0;
        private const int DayModeEveryDay = 8;
        private const int DayModeWeekend = 9;

        public PortConnector TimeRange;
        public PortConnector Year;
        public PortConnector CalendarWeek;
        public PortConnector NextSwitchMinutes;
        public PortConnector NextSwitchDate;
        public PortConnector LastSwitchMinutes;
        public PortConnector LastSwitchDate;
        public PortConnector ParTimeFormat;
        public PortConnector NextSwitchString;
        public PortConnector LastSwitchString;

        #region private things

        //property timer on command queue
        private TimedCommandItem _TimerCommand = null;

        /// <summary>
        /// Holds the start of the active range or, when no range is active, the earliest next
        /// start. MinValue means unknown; SchemaStopping sets it back to MinValue.
        /// </summary>
        private DateTime _RangeStart = DateTime.MinValue;
        private DateTime _RangeEnd = DateTime.MinValue;
        /// <summary>
        /// Latest end of a past range seen so far. While the schema runs it only moves forward.
        /// </summary>
        private DateTime _LastRangeEnd = DateTime.MinValue;
        private bool _IgnoreTimeRange = false;
        /// <summary>
        /// Starts empty so that IsInTimeRange and Dispose work before the connector count is first
        /// applied.
        /// </summary>
        private PortConnector[] _MultiInputs = new PortConnector[0];
        private DoubleN _DefaultText = new DoubleN(ce.zs(1204835101));
        private CultureInfo _Culture = new CultureInfo(ce.zs(1204919885));
        private byte _SerializeVersion = 2;

        //constructor
        public TimeRangePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.TimeRange)
        {
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Boolean) { CanChangeLimits = false };
            TimeRange = new PortConnector(this, (byte)Connectors.TimeRange, true, false, PortConnectorValueTypes.TimeRange) { CanChangeLimits = false, Send2Flash = true };
            CalendarWeek = new PortConnector(this, (byte)Connectors.CalendarWeek, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 1d, 53d)) { Send2Flash = true, CanChangeLimits = false };
            Year = new PortConnector(this, (byte)Connectors.Year, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 2000d, 2999d)) { Send2Flash = true, CanChangeLimits = false };
            // All new-feature connectors are created whatever the schema version, so their fields
            // are not null. Only schema version 23 or later adds them to ConnectorList below.
            CreateNewFeatureConnectors();

            ConnectorList.Add(CalendarWeek);
            ConnectorList.Add(Year);
            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 23)
            {
                ConnectorList.Add(ParTimeFormat);
            }
            ConnectorList.Add(TimeRange, true, true);
            ConnectorList.Add(Current);
            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 23)
            {
                ConnectorList.Add(NextSwitchMinutes);
                ConnectorList.Add(NextSwitchDate);
                ConnectorList.Add(LastSwitchMinutes);
                ConnectorList.Add(LastSwitchDate);
                ConnectorList.Add(NextSwitchString);
                ConnectorList.Add(LastSwitchString);
            }

            // The timer command is created once and reused. EnqueueTimer and CancelTimer only move
            // it into or out of the schema's command queue.
            _TimerCommand = new TimedCommandItem(DateTime.Now, new DelegateTimedCommand(OnTimer), null);
            _TimerCommand.Name = ce.zs(1204927876);

            // The handler is attached before ConnectorCount is set to 28, so that this first
            // change can also build the multi inputs.
            ConnectorCountChanged += new RssEventHandler(OnConnectorCountChanged);
            ConnectorCount = 28;
        }

        //destructor
        public override void Dispose()
        {
            // Detaches the count handler, then disposes every connector field and the multi inputs
            // before handing over to the base class.
            ConnectorCountChanged -= new RssEventHandler(OnConnectorCountChanged);
            DisposeConnector(ref TimeRange);
            DisposeConnector(ref ParTimeFormat);
            DisposeConnector(ref Year);
            DisposeConnector(ref CalendarWeek);
            DisposeConnector(ref NextSwitchMinutes);
            DisposeConnector(ref NextSwitchDate);
            DisposeConnector(ref LastSwitchMinutes);
            DisposeConnector(ref LastSwitchDate);
            DisposeConnector(ref NextSwitchString);
            DisposeConnector(ref LastSwitchString);
            DisposeConnectors(_MultiInputs);
            base.Dispose();
        }

        #endregion

        public override void SchemaStarted()
        {
            base.SchemaStarted();
            ComputeResult();
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();
            // Cancels any pending timer and resets all three times to MinValue. UpdateSwitch shows
            // MinValue as no value until the next computation.
            CancelTimer();
            _RangeStart = DateTime.MinValue;
            _RangeEnd = DateTime.MinValue;
            _LastRangeEnd = DateTime.MinValue;
        }

        /// <summary>
        /// Each connector is made only when its field is null. SetSerializeCompatiblity can
        /// therefore call this again without replacing existing connectors. The minutes limit of
        /// 10080 is one week (7 × 24 × 60).
        /// </summary>
        private void CreateNewFeatureConnectors()
        {
            if (NextSwitchMinutes == null)
            {
                NextSwitchMinutes = new PortConnector(this, (byte)Connectors.NextSwitchMinutes, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0d, 10080d)) { CanChangeLimits = false };
            }
            if (NextSwitchDate == null)
            {
                NextSwitchDate = new PortConnector(this, (byte)Connectors.NextSwitchDate, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 1d, DatePortMfc._maxDays)) { CanChangeLimits = false };
            }
            if (LastSwitchDate == null)
            {
                LastSwitchDate = new PortConnector(this, (byte)Connectors.LastSwitchDate, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 1d, DatePortMfc._maxDays)) { CanChangeLimits = false };
            }
            if (LastSwitchMinutes == null)
            {
                LastSwitchMinutes = new PortConnector(this, (byte)Connectors.LastSwitchMinutes, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0d, 10080d)) { CanChangeLimits = false };
            }
            if (ParTimeFormat == null)
            {
                ParTimeFormat = new PortConnector(this, (byte)Connectors.ParTimeFormat, false, false, PortConnectorValueTypes.String) { Value = new DoubleN(ce.zs(1204927912)), Send2Flash = true };
            }
            if (NextSwitchString == null)
            {
                NextSwitchString = new PortConnector(this, (byte)Connectors.NextSwitchString, false, true, PortConnectorValueTypes.String);
            }
            if (LastSwitchString == null)
            {
                LastSwitchString = new PortConnector(this, (byte)Connectors.LastSwitchString, false, true, PortConnectorValueTypes.String);
            }
        }

        public override ushort ConnectorCount
        {
            get
            {
                return base.ConnectorCount;
            }
            set
            {
                // Ignores an unchanged value and anything outside 1 to 30. For example, setting 31
                // leaves both the count and the multi inputs as they are.
                if (value != _connectorCount && value >= 1 && value <= 30)
                {
                    _connectorCount = value;
                    SignalConnectorCountChanged();
                }
            }
        }

        /// <summary>
        /// Index 0 addresses ConID 32. If no connector has that ID, the value is dropped without
        /// notice.
        /// </summary>
        public void SetTimeRangeValue(byte index, DoubleN value)
        {
            PortConnector connector = ConnectorList.FindConnectorByConID((byte)((byte)Connectors.MultiInputs + index));
            if (connector != null)
            {
                connector.Value = value;
            }
        }

        public void SetTimeRangeValue(byte index, int modus, DoubleN value)
        {
            PortConnector connector = ConnectorList.FindConnectorByConID((byte)((byte)Connectors.MultiInputs + index));
            if (connector != null)
            {
                connector.GetModusValue(modus).Value = value;
            }
        }

        private void OnConnectorCountChanged(object sender)
        {
            ManageMultiPortConnector(ref _MultiInputs, new CreateMultiPortConnector(CreateMultiInput), true, true);
        }

        /// <summary>
        /// Builds the multi input for this index with ConID 32 + index, as a flashable time-range
        /// input like TimeRange.
        /// </summary>
        private PortConnector CreateMultiInput(int index)
        {
            PortConnector connector = new PortConnector(this, (byte)((byte)Connectors.MultiInputs + index), true, false, PortConnectorValueTypes.TimeRange);
            connector.CanChangeLimits = false;
            connector.Send2Flash = true;
            connector.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.TimeRange };
            return connector;
        }

        private void CancelTimer()
        {
            // Cancelling is attempted only when the command is actually queued, and only then is
            // the trace message sent.
            if (_TimerCommand.InQueue)
            {
                FunctionBlock.Schema.CommandQueue.Cancel(_TimerCommand);
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, ce.zs(1204941660));
                }
            }
        }

        /// <summary>
        /// Keeps only the earliest wake-up. If the command is queued for 100 and 80 is requested,
        /// it is cancelled and requeued for 80. A request for 120 leaves it at 100.
        /// </summary>
        private void EnqueueTimer(long ticks)
        {
            if (_TimerCommand.InQueue)
            {
                if (_TimerCommand.StartTicks <= ticks)
                {
                    return;
                }
                FunctionBlock.Schema.CommandQueue.Cancel(_TimerCommand);
            }
            _TimerCommand.Trace = Trace;
            FunctionBlock.Schema.CommandQueue.EnqueueTicks(_TimerCommand, ticks);
        }

        /// <summary>
        /// While Current is at its maximum (inside a range), the next switch is the range end and
        /// the last switch is its start. Otherwise the next switch is the next range start and the
        /// last switch is the latest past end.
        /// </summary>
        private void UpdateSwitchTimes()
        {
            long nowTicks = DateTime.Now.Ticks;
            if (Current.Value.HasValue && Current.Value.Value == Current.Max)
            {
                UpdateNextSwitch(nowTicks, _RangeEnd);
                UpdateLastSwitch(nowTicks, _RangeStart);
                return;
            }
            UpdateNextSwitch(nowTicks, _RangeStart);
            UpdateLastSwitch(nowTicks, _LastRangeEnd);
        }

        private void UpdateNextSwitch(long nowTicks, DateTime rangeEnd)
        {
            // The parameter may hold either a start or an end. Minutes are counted forward from
            // now to that time.
            UpdateSwitch(NextSwitchMinutes, NextSwitchDate, NextSwitchString, rangeEnd, rangeEnd.Ticks - nowTicks);
        }

        private void UpdateLastSwitch(long nowTicks, DateTime rangeStart)
        {
            // Here minutes are counted backward, from the switch time up to now.
            UpdateSwitch(LastSwitchMinutes, LastSwitchDate, LastSwitchString, rangeStart, nowTicks - rangeStart.Ticks);
        }

        /// <summary>
        /// Minutes to (or since) the switch, its day index as in DatePortMfc and the time as text
        /// in ParTimeFormat; an unknown switch time (MinValue/MaxValue) gives no value.
        /// </summary>
        private void UpdateSwitch(PortConnector minutes, PortConnector date, PortConnector text, DateTime time, long ticks)
        {
            if (minutes == null || date == null || text == null)
            {
                return;
            }
            if (time == DateTime.MinValue || time == DateTime.MaxValue)
            {
                minutes.Value = NullReasons.NoValue;
                date.Value = NullReasons.NoValue;
                text.Value = _DefaultText;
                return;
            }
            // For example, 90.5 minutes of ticks floors to 90. A negative difference becomes 0,
            // and anything beyond 10080 is capped.
            minutes.Value = Math.Min(minutes.Max, Math.Max(0d, Math.Floor((double)ticks / TimeSpan.TicksPerMinute)));
            // The day index counts from DatePortMfc._minDate, which itself gives 1; the next day
            // gives 2.
            date.Value = (double)((time.Date.Ticks - DatePortMfc._minDate.Ticks) / TimeSpan.TicksPerDay + 1);
            string format = (ParTimeFormat != null && ParTimeFormat.Value.HasValue) ? ParTimeFormat.Value.ToString() : null;
            // A missing or blank format falls back to _DefaultText. Otherwise the time is
            // formatted with _Culture.
            text.Value = string.IsNullOrWhiteSpace(format) ? _DefaultText : new DoubleN(time.ToString(format, _Culture));
        }

        public bool IgnoreTimeRangeRenew
        {
            get { return _IgnoreTimeRange; }
            set { _IgnoreTimeRange = value; }
        }

        /// <summary>
        /// Called by the command queue. It takes the same lock as ConnectorValueChanged, so a timed
        /// recomputation cannot interleave with a value change.
        /// </summary>
        private ResultInfo OnTimer(object state)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                ComputeResult();
                return ResultInfo.OK;
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                // Only connectors that can change the ranges or the text format trigger a
                // recomputation. ConIDs from 32 upward are the multi inputs.
                if (connector == TimeRange
                    || connector.ConID >= (byte)Connectors.MultiInputs
                    || connector == CalendarWeek
                    || connector == Year
                    || connector == ParTimeFormat)
                {
                    OnTimeRangeChanged(connector);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported through MsgMfc for that connector instead of reaching
                // the caller.
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        private void OnTimeRangeChanged(object connector)
        {
            // While IgnoreTimeRangeRenew is set, value changes do not recompute. RefreshTimeRange
            // can still force a recomputation.
            if (IgnoreTimeRangeRenew)
            {
                return;
            }
            RefreshTimeRange();
        }

        public void RefreshTimeRange()
        {
            ComputeResult();
        }

        /// <summary>
        /// Checks TimeRange first, then each multi input, and returns true at the first range that
        /// contains now. If none does, the earliest start among them becomes _RangeStart. An input
        /// without a usable range reports MaxValue and so never wins.
        /// </summary>
        private bool IsInTimeRange(DateTime now)
        {
            DateTime nextStart;
            DateTime inputStart;
            if (IsInTimeRange(TimeRange, now, out nextStart))
            {
                return true;
            }
            for (int i = 0; i < _MultiInputs.Length; i++)
            {
                if (IsInTimeRange(_MultiInputs[i], now, out inputStart))
                {
                    return true;
                }
                if (inputStart < nextStart)
                {
                    nextStart = inputStart;
                }
            }
            // When the local base UTC offset is zero minutes, the start is converted from the
            // schema's time zone to UTC. Otherwise it is kept as computed.
            if (TimeZoneInfo.Local.BaseUtcOffset.Ticks / TimeSpan.TicksPerMinute == 0)
            {
                _RangeStart = TimeZoneInfo.ConvertTimeToUtc(nextStart, FunctionBlock.Schema.SchemaTimeZone);
            }
            else
            {
                _RangeStart = nextStart;
            }
            return false;
        }

        /// <summary>
        /// On a hit it stores the range in _RangeStart and _RangeEnd. On a miss, the end one week
        /// earlier counts as a past switch. It raises _LastRangeEnd if now is past that end and it
        /// is later than the stored value.
        /// </summary>
        private bool IsInTimeRange(PortConnector connector, DateTime now, out DateTime start)
        {
            start = DateTime.MaxValue;
            DateTime end;
            if (connector.Value.HasValue && GetTimeRange(connector.Value, now, out start, out end))
            {
                // The start is inclusive and the end exclusive, so at exactly the end time the
                // range is no longer active.
                if (now >= start && now < end)
                {
                    if (TimeZoneInfo.Local.BaseUtcOffset.Ticks / TimeSpan.TicksPerMinute == 0)
                    {
                        _RangeStart = TimeZoneInfo.ConvertTimeToUtc(start, FunctionBlock.Schema.SchemaTimeZone);
                        _RangeEnd = TimeZoneInfo.ConvertTimeToUtc(end, FunctionBlock.Schema.SchemaTimeZone);
                    }
                    else
                    {
                        _RangeStart = start;
                        _RangeEnd = end;
                    }
                    return true;
                }

                DateTime previousEnd = end.AddDays(-7);
                if (now >= previousEnd)
                {
                    DateTime lastEnd;
                    if (TimeZoneInfo.Local.BaseUtcOffset.Ticks / TimeSpan.TicksPerMinute == 0)
                    {
                        lastEnd = TimeZoneInfo.ConvertTimeToUtc(previousEnd, FunctionBlock.Schema.SchemaTimeZone);
                    }
                    else
                    {
                        lastEnd = previousEnd;
                    }
                    if (lastEnd > _LastRangeEnd)
                    {
                        _LastRangeEnd = lastEnd;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Decodes the range and places it relative to now. For 22:00 to 06:00 at 23:00, the end
        /// moves to tomorrow 06:00. At 03:00, the start moves back to yesterday 22:00. A same-day
        /// range that is already over moves both times to tomorrow.
        /// </summary>
        private static bool GetTimeRange(DoubleN value, DateTime now, out DateTime start, out DateTime end)
        {
            int dayMode;
            int startHour;
            int startMinute;
            int endHour;
            int endMinute;
            if (!DoubleN.ToTimeRange(value, out dayMode, out startHour, out startMinute, out endHour, out endMinute))
            {
                // MaxValue as the start means a failed decode can never become the earliest next
                // start.
                start = DateTime.MaxValue;
                end = DateTime.MinValue;
                return false;
            }

            DateTime today = now.Date;
            DateTime rangeStart = today.Add(new TimeSpan(startHour, startMinute, 0));
            DateTime rangeEnd = today.Add(new TimeSpan(endHour, endMinute, 0));

            // Equal start and end mean a full day: 08:00 to 08:00 runs until 08:00 the next day.
            // The exception is 00:00 to 00:00, which gives no range.
            if (rangeEnd == rangeStart)
            {
                if (rangeEnd.Hour == 0 && rangeEnd.Minute == 0)
                {
                    start = DateTime.MaxValue;
                    end = DateTime.MinValue;
                    return false;
                }
                rangeEnd = rangeEnd.AddDays(1);
            }

            if (rangeEnd < rangeStart)
            {
                if (now <= rangeEnd)
                {
                    rangeStart = rangeStart.AddDays(-1);
                }
                else
                {
                    rangeEnd = rangeEnd.AddDays(1);
                }
            }
            else if (now > rangeEnd)
            {
                rangeStart = rangeStart.AddDays(1);
                rangeEnd = rangeEnd.AddDays(1);
            }

            if (dayMode == DayModeEveryDay)
            {
                start = rangeStart;
                end = rangeEnd;
                return true;
            }

            // DayOfWeek numbers Sunday as 0. It is mapped to 7, so Monday to Sunday become 1 to 7.
            int dayOfWeek = (int)rangeStart.DayOfWeek;
            if (dayOfWeek == 0)
            {
                dayOfWeek = 7;
            }

            // For workdays, a start on Saturday or Sunday moves to Monday (1) and any other day is
            // accepted. For weekends, Saturday or Sunday is accepted and other days move to
            // Saturday (6).
            if (dayMode == DayModeWorkdays)
            {
                dayMode = dayOfWeek > 5 ? 1 : DayModeEveryDay;
            }
            else if (dayMode == DayModeWeekend)
            {
                dayMode = dayOfWeek > 5 ? DayModeEveryDay : 6;
            }

            if (dayMode == DayModeEveryDay || dayMode == dayOfWeek)
            {
                start = rangeStart;
                end = rangeEnd;
                return true;
            }

            // Counts the days forward to the target weekday. For a target of Wednesday (3) from a
            // Friday start (5), that gives 3 + 7 - 5 = 5 days.
            int days = 0;
            if (dayMode > dayOfWeek)
            {
                days = dayMode - dayOfWeek;
            }
            else if (dayMode < dayOfWeek)
            {
                days = dayMode + 7 - dayOfWeek;
            }
            start = rangeStart.AddDays(days);
            end = rangeEnd.AddDays(days);
            return true;
        }

        /// <summary>
        /// V500 or older removes the new-feature connectors. Newer versions recreate any missing
        /// ones and add to ConnectorList only those whose ConID is absent, so repeated calls add no
        /// duplicates.
        /// </summary>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            if (version <= SerializeVersion.V500)
            {
                RemoveNewFeatureConnector(ref NextSwitchMinutes);
                RemoveNewFeatureConnector(ref NextSwitchDate);
                RemoveNewFeatureConnector(ref LastSwitchMinutes);
                RemoveNewFeatureConnector(ref LastSwitchDate);
                RemoveNewFeatureConnector(ref ParTimeFormat);
                RemoveNewFeatureConnector(ref NextSwitchString);
                RemoveNewFeatureConnector(ref LastSwitchString);
                return;
            }

            CreateNewFeatureConnectors();
            if (ConnectorList.FindConnectorByConID((byte)Connectors.NextSwitchMinutes) == null)
            {
                ConnectorList.Add(NextSwitchMinutes);
            }
            if (ConnectorList.FindConnectorByConID((byte)Connectors.NextSwitchDate) == null)
            {
                ConnectorList.Add(NextSwitchDate);
            }
            if (ConnectorList.FindConnectorByConID((byte)Connectors.LastSwitchMinutes) == null)
            {
                ConnectorList.Add(LastSwitchMinutes);
            }
            if (ConnectorList.FindConnectorByConID((byte)Connectors.LastSwitchDate) == null)
            {
                ConnectorList.Add(LastSwitchDate);
            }
            if (ConnectorList.FindConnectorByConID((byte)Connectors.ParTimeFormat) == null)
            {
                ConnectorList.Add(ParTimeFormat);
            }
            if (ConnectorList.FindConnectorByConID((byte)Connectors.NextSwitchString) == null)
            {
                ConnectorList.Add(NextSwitchString);
            }
            if (ConnectorList.FindConnectorByConID((byte)Connectors.LastSwitchString) == null)
            {
                ConnectorList.Add(LastSwitchString);
            }
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Version byte 2 comes first, ahead of the base data; DeSerialize reads it back.
            stream.WriteByte(_SerializeVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Version 1 data carries an old settings block after the base data, which is read
            // through and discarded; version 2 has none. Any other byte, including 255 from
            // ReadByte's -1 at end of stream, throws.
            byte version = (byte)stream.ReadByte();
            switch (version)
            {
                case 1:
                    base.DeSerialize(serializer, stream);
                    DeSerializeOldSettings(serializer, stream);
                    return;
                case 2:
                    base.DeSerialize(serializer, stream);
                    return;
                default:
                    throw new NotSupportedException(ce.zs(1204927197) + version.ToString());
            }
        }

        private void DeSerializeOldSettings(SerializeMfc serializer, Stream stream)
        {
            // The old settings block holds its own version byte, a boolean, then a values block.
            // Each is read only to advance the stream.
            byte version = (byte)stream.ReadByte();
            if (version == 1)
            {
                serializer.DeSerializeBool(stream);
                DeSerializeOldValues(serializer, stream);
                return;
            }
            throw new NotSupportedException(ce.zs(1204927205) + version.ToString());
        }

        private void DeSerializeOldValues(SerializeMfc serializer, Stream stream)
        {
            // Reads a count and then that many DoubleN values into a local array, which is then
            // dropped.
            byte version = (byte)stream.ReadByte();
            if (version == 1)
            {
                uint count = serializer.DeSerializeCount(stream);
                DoubleN[] values = new DoubleN[count];
                for (int i = 0; i < count; i++)
                {
                    values[i].DeSerialize(serializer, stream);
                }
                return;
            }
            throw new NotSupportedException(ce.zs(1204927145) + version.ToString());
        }
    }

}
