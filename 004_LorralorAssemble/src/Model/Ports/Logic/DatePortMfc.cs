/*
 * Turns date inputs into a calendar date and publishes its parts, the current time of day and an
 * optional formatted string on output connectors. ConfigType chooses how the inputs are read: as a
 * day index from 1 January 1900, as day, month and year, as ISO weekday, week and year, or as day
 * of year. Missing inputs fall back to today in the schema's time zone, and so do out-of-limit
 * ones, except the year in day-of-year mode. Each recompute runs under the port lock and writes
 * every date output from the one field dateOutDate. It also queues a timed command for the next
 * whole minute, whose callback recomputes and so queues itself again. Starting the schema or
 * enabling the port starts this chain, and stopping or disabling cancels it.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Serializer;
    public partial class DatePortMfc : LogicPortBaseMfc, ISerializeMfc, System.IDisposable
    {
        /// <summary>
        /// Connector IDs: each value equals the ID passed to the matching PortConnector in the
        /// constructor and in the AddConnector methods.
        /// </summary>
        public enum Connectors : byte { 
            Current = 1,
            InDays = 11,
            InMoWo = 12,
            InYear = 13,
            OutYear = 14,
            OutDayOfY = 15,
            OutMonth = 16,
            OutDayOfM = 17,
            OutWeek = 18,
            OutDayOfW = 19,
            OutFeb29 = 20,
            OutHour = 21,
            OutMinute = 22,
            OutMinOfD = 23,
            ParTimeFormat = 24,
            OutTimeString = 25
        }

        /// <summary>
        /// 0x76c is 1900, so day 1 of the index used by InDays and Current is 1 January 1900;
        /// _maxDate below is 31 December 2999.
        /// </summary>
        public static readonly DateTime _minDate = new DateTime(0x76c, 1, 1);
        public static readonly DateTime _maxDate = new DateTime(0xbb7, 12, 0x1f);
        /// <summary>
        /// 0xc92a69c000 equals TimeSpan.TicksPerDay (864,000,000,000), so the division gives whole
        /// days; the +1 makes _maxDate itself index _maxDays, which is 401,767.
        /// </summary>
        public static readonly int _maxDays = ((int) ((_maxDate.Ticks - _minDate.Ticks) / 0xc92a69c000L)) + 1;
        public PortConnector InDays;
        public PortConnector InMoWo;
        public PortConnector InYear;
        public PortConnector OutYear;
        public PortConnector OutDayOfY;
        public PortConnector OutMonth;
        public PortConnector OutDayOfM;
        public PortConnector OutWeek;
        public PortConnector OutDayOfW;
        public PortConnector OutFeb29;
        public PortConnector OutHour;
        public PortConnector OutMinute;
        public PortConnector OutMinOfD;
        public PortConnector ParTimeFormat;
        public PortConnector OutTimeString;
        private DateTime dateInDays;
        /// <summary>
        /// Set to today's date in the schema time zone at the start of every recompute; every mode
        /// takes its fallback parts from it.
        /// </summary>
        private DateTime dateInMoWo;
        /// <summary>
        /// Resolved date that all date outputs and Current are derived from; ClearDaysValues resets
        /// it to _minDate.
        /// </summary>
        private DateTime dateOutDate;
        private bool outIsLeapYear;
        private DateTime outDateTime;
        private int outDaysInYear;
        /// <summary>
        /// One timed command reused for every per-minute recompute; InQueue and StartTicks show
        /// whether and when it is scheduled.
        /// </summary>
        private TimedCommandItem tci;
        private CultureInfo ciInvariant = new CultureInfo(ce.zs(1204919885));
        /// <summary>
        /// Format byte written ahead of the base data; DeSerialize accepts only 1.
        /// </summary>
        private byte versionSerialize = 1;

        public DatePortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Date)
        {
            this.ClearDaysValues();
            // Current has the same 1.._maxDays range as InDays in day-index mode, so an index read
            // from Current and fed to InDays gives the same date.
            this.Current = new PortConnector(this, 1, false, true, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 1.0, (double) _maxDays));
            this.Current.CanChangeLimits = false;
            // InYear and InMoWo start with limits 0..0, the same limits OnConfigChanged gives them
            // in day-index mode (ConfigType 0).
            this.InYear = new PortConnector(this, 13, true, false, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 0.0, 0.0));
            this.InYear.CanChangeLimits = false;
            this.InMoWo = new PortConnector(this, 12, true, false, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 0.0, 0.0));
            this.InMoWo.CanChangeLimits = false;
            this.InDays = new PortConnector(this, 11, true, false, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 1.0, (double) _maxDays));
            this.InDays.CanChangeLimits = false;
            this.OutYear = new PortConnector(this, 14, false, true, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 1900.0, 2999.0));
            this.OutYear.CanChangeLimits = false;
            this.OutDayOfY = new PortConnector(this, 15, false, true, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 1.0, 366.0));
            this.OutDayOfY.CanChangeLimits = false;
            this.OutMonth = new PortConnector(this, 0x10, false, true, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 1.0, 12.0));
            this.OutMonth.CanChangeLimits = false;
            this.OutDayOfM = new PortConnector(this, 0x11, false, true, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 1.0, 31.0));
            this.OutDayOfM.CanChangeLimits = false;
            this.OutWeek = new PortConnector(this, 0x12, false, true, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 1.0, 53.0));
            this.OutWeek.CanChangeLimits = false;
            this.OutDayOfW = new PortConnector(this, 0x13, false, true, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 1.0, 7.0));
            this.OutDayOfW.CanChangeLimits = false;
            this.OutFeb29 = new PortConnector(this, 20, false, true, PortConnectorValueTypes.Logic);
            this.OutFeb29.CanChangeLimits = false;
            this.OutHour = new PortConnector(this, 0x15, false, true, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 0.0, 23.0));
            this.OutHour.CanChangeLimits = false;
            this.OutMinute = new PortConnector(this, 0x16, false, true, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 0.0, 59.0));
            this.OutMinute.CanChangeLimits = false;
            this.OutMinOfD = new PortConnector(this, 0x17, false, true, new PortConnectorValues(PortConnectorValueTypes.Natural, 0, 0.0, 1440.0));
            this.OutMinOfD.CanChangeLimits = false;
            // The format parameter and the string output are created only when the owning schema's
            // version number is at least 0x17 (23); with no function block or schema they stay
            // null, so later code null-checks them.
            if ((this.FunctionBlock != null) && ((this.FunctionBlock.Schema != null) && (this.FunctionBlock.Schema.VersionNumber >= 0x17)))
            {
                this.AddConnectorTimeFormatString();
                this.AddConnectorTimeString();
            }
            // Current and the inputs are listed first, then the parameter, then the outputs;
            // SetSerializeCompatiblity appends the string connectors at the end instead.
            base.ConnectorList.Add(this.Current);
            base.ConnectorList.Add(this.InDays);
            base.ConnectorList.Add(this.InMoWo);
            base.ConnectorList.Add(this.InYear);
            if ((this.FunctionBlock != null) && ((this.FunctionBlock.Schema != null) && (this.FunctionBlock.Schema.VersionNumber >= 0x17)))
            {
                base.ConnectorList.Add(this.ParTimeFormat);
            }
            base.ConnectorList.Add(this.OutDayOfM);
            base.ConnectorList.Add(this.OutMonth);
            base.ConnectorList.Add(this.OutYear);
            base.ConnectorList.Add(this.OutDayOfY);
            base.ConnectorList.Add(this.OutWeek);
            base.ConnectorList.Add(this.OutDayOfW);
            base.ConnectorList.Add(this.OutFeb29);
            base.ConnectorList.Add(this.OutHour);
            base.ConnectorList.Add(this.OutMinute);
            base.ConnectorList.Add(this.OutMinOfD);
            if ((this.FunctionBlock != null) && ((this.FunctionBlock.Schema != null) && (this.FunctionBlock.Schema.VersionNumber >= 0x17)))
            {
                base.ConnectorList.Add(this.OutTimeString);
            }
            // OnConfigChanged resets the input limits for the selected mode; the handler is
            // removed again in Dispose.
            base.ConfigChanged += new RssEventHandler(this.OnConfigChanged);
            // The command is created once here; ConnectorValueChangedVperIorP queues it with the
            // tick of the next minute.
            this.tci = new TimedCommandItem(DateTime.Now, new DelegateTimedCommand(this.TimedCommand), null);
            this.tci.Name = ce.zs(1204919929);
        }

        public override void SchemaStarted()
        {
            base.SchemaStarted();
            // Runs only when the port is enabled; the first recompute fills the outputs and queues
            // the first minute tick.
            this.ComputeResult();
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();
            // Cancels the queued minute tick so no recompute runs after stop, then puts the date
            // fields back to _minDate.
            this.CancelTimedCommand();
            this.ClearDaysValues();
        }

        public override void Dispose()
        {
            // Removes the handler added in the constructor before any connector is disposed.
            base.ConfigChanged -= new RssEventHandler(this.OnConfigChanged);
            this.DisposeConnector(ref this.InDays);
            this.DisposeConnector(ref this.InMoWo);
            this.DisposeConnector(ref this.InYear);
            // The string connectors are null when the schema version was below 23 or when V52
            // compatibility removed them.
            if (this.ParTimeFormat != null)
            {
                this.DisposeConnector(ref this.ParTimeFormat);
            }
            this.DisposeConnector(ref this.OutYear);
            this.DisposeConnector(ref this.OutDayOfY);
            this.DisposeConnector(ref this.OutMonth);
            this.DisposeConnector(ref this.OutDayOfM);
            this.DisposeConnector(ref this.OutWeek);
            this.DisposeConnector(ref this.OutDayOfW);
            this.DisposeConnector(ref this.OutFeb29);
            this.DisposeConnector(ref this.OutHour);
            this.DisposeConnector(ref this.OutMinute);
            this.DisposeConnector(ref this.OutMinOfD);
            if (this.OutTimeString != null)
            {
                this.DisposeConnector(ref this.OutTimeString);
            }
            base.Dispose();
        }

        private void AddConnectorTimeFormatString()
        {
            // As a parameter, a change to it reaches ConnectorValueChanged and triggers a
            // recompute; its default format comes from the stored string and Send2Flash is set.
            this.ParTimeFormat = new PortConnector(this, 0x18, false, false, PortConnectorValueTypes.ZeroTerminatedString);
            this.ParTimeFormat.Value = new DoubleN(ce.zs(1204919914));
            this.ParTimeFormat.Send2Flash = true;
        }
        private void AddConnectorTimeString()
        {
            this.OutTimeString = new PortConnector(this, 0x19, false, true, PortConnectorValueTypes.ZeroTerminatedString);
        }
        /// <summary>
        /// Called on construction, on schema stop and from ResetValues.
        /// </summary>
        private void ClearDaysValues()
        {
            this.dateOutDate = _minDate;
            this.dateInMoWo = _minDate;
            this.dateInDays = _minDate;
        }
        private void CancelTimedCommand()
        {
            // Cancels only a queued command; the trace message is sent only when tracing is on.
            if (this.tci.InQueue)
            {
                this.FunctionBlock.Schema.CommandQueue.Cancel(this.tci);
                if (base.Trace)
                {
                    MsgMfc.SendTraceMessage(this, ce.zs(1204941660));
                }
            }
        }
        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(base.LockObject, this);
            try
            {
                base.OnFreigabeChanged();
                // When disabled, the minute tick is cancelled and every date and time output gets
                // the Disabled null reason; OutTimeString only if it exists.
                if (!base.FreigabeEuI)
                {
                    this.CancelTimedCommand();
                    this.OutDayOfM.Value = (DoubleN) NullReasons.Disabled;
                    this.OutMonth.Value = (DoubleN) NullReasons.Disabled;
                    this.OutYear.Value = (DoubleN) NullReasons.Disabled;
                    this.OutDayOfY.Value = (DoubleN) NullReasons.Disabled;
                    this.OutWeek.Value = (DoubleN) NullReasons.Disabled;
                    this.OutDayOfW.Value = (DoubleN) NullReasons.Disabled;
                    this.OutFeb29.Value = (DoubleN) NullReasons.Disabled;
                    this.OutHour.Value = (DoubleN) NullReasons.Disabled;
                    this.OutMinute.Value = (DoubleN) NullReasons.Disabled;
                    this.OutMinOfD.Value = (DoubleN) NullReasons.Disabled;
                    if (this.OutTimeString != null)
                    {
                        this.OutTimeString.Value = (DoubleN) NullReasons.Disabled;
                    }
                }
                else
                {
                    // On enable, outputs are cleared first and then recomputed, which also queues
                    // the minute tick again.
                    this.ResetValues(true);
                    this.ComputeResult();
                }
            }
            finally
            {
                // The lock is released in finally even if the base call throws.
                Monitor.Exit(base.LockObject);
            }
        }
        public override void ResetValues(bool complete)
        {
            if (base.Trace)
            {
                MsgMfc.SendMessage(this, SystemMessageId.ResetOutput, new string[0]);
            }
            // Values are cleared only when FreigabeExt is true: every dynamic-value connector
            // except the one with ConID 2 becomes Undefined; the date fields are reset either way.
            if (base.FreigabeExt)
            {
                for (int i = 0; i < base.ConnectorList.Count; i++)
                {
                    PortConnectorEntry entry = base.ConnectorList.Get(i);
                    if ((entry.Connector.ConID != 2) && (entry.Connector.IsDynamicValue))
                    {
                        entry.Connector.Value = (DoubleN) NullReasons.Undefined;
                    }
                }
            }
            this.ClearDaysValues();
        }
        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(base.LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                // Output changes do not recompute; only input and parameter changes do.
                if (connector.IsInput || connector.IsParameter)
                {
                    this.ConnectorValueChangedVperIorP();
                }
            }
            catch (Exception exception)
            {
                // Errors are reported through SendCVCException and not rethrown, so the lock is
                // still released by finally.
                MsgMfc.SendCVCException(connector, exception);
            }
            finally
            {
                Monitor.Exit(base.LockObject);
            }
        }
        private void OnConfigChanged(object sender)
        {
            byte configType = base.ConfigType;
            // Sets input limits per mode: 0 day index 1.._maxDays, 1 day 1-31 and month 1-12, 2
            // weekday 1-7 and week 1-53, 3 day of year 1-366; years are 1900-2999 in modes 1 to 3.
            switch (configType)
            {
                case 0:
                    this.InDays.SetValueTypeOrLimits(this.InDays.ValueType, 1.0, (double) _maxDays, this.InDays.DecimalPlaces, true);
                    this.InMoWo.SetValueTypeOrLimits(this.InMoWo.ValueType, 0.0, 0.0, this.InMoWo.DecimalPlaces, true);
                    this.InYear.SetValueTypeOrLimits(this.InYear.ValueType, 0.0, 0.0, this.InYear.DecimalPlaces, true);
                    break;

                case 1:
                    this.InDays.SetValueTypeOrLimits(this.InDays.ValueType, 1.0, 31.0, this.InDays.DecimalPlaces, true);
                    this.InMoWo.SetValueTypeOrLimits(this.InMoWo.ValueType, 1.0, 12.0, this.InMoWo.DecimalPlaces, true);
                    this.InYear.SetValueTypeOrLimits(this.InYear.ValueType, 1900.0, 2999.0, this.InYear.DecimalPlaces, true);
                    break;

                case 2:
                    this.InDays.SetValueTypeOrLimits(this.InDays.ValueType, 1.0, 7.0, this.InDays.DecimalPlaces, true);
                    this.InMoWo.SetValueTypeOrLimits(this.InMoWo.ValueType, 1.0, 53.0, this.InMoWo.DecimalPlaces, true);
                    this.InYear.SetValueTypeOrLimits(this.InYear.ValueType, 1900.0, 2999.0, this.InYear.DecimalPlaces, true);
                    break;

                case 3:
                    this.InDays.SetValueTypeOrLimits(this.InDays.ValueType, 1.0, 366.0, this.InDays.DecimalPlaces, true);
                    this.InMoWo.SetValueTypeOrLimits(this.InMoWo.ValueType, 1.0, this.InMoWo.Min, this.InMoWo.DecimalPlaces, true);
                    this.InYear.SetValueTypeOrLimits(this.InYear.ValueType, 1900.0, 2999.0, this.InYear.DecimalPlaces, true);
                    break;
            }
            // Recomputes with the new limits; config types outside 0 to 3 leave the limits as they
            // are but still recompute.
            this.ConnectorValueChangedVperIorP();
        }
        /// <summary>
        /// Called when tci comes due: recomputes under the lock, which queues the next minute, and
        /// reports OK.
        /// </summary>
        private ResultInfo TimedCommand(object caller)
        {
            MonitorExt.Enter2(base.LockObject, this);
            try
            {
                this.ComputeResult();
                return ResultInfo.OK;
            }
            finally
            {
                Monitor.Exit(base.LockObject);
            }
        }
        public override void ComputeResult()
        {
            // ConnectorValueChangedVperIorP checks the flag again after taking the lock.
            if (base.FreigabeEuI)
            {
                this.ConnectorValueChangedVperIorP();
            }
        }
        private void ConnectorValueChangedVperIorP()
        {
            MonitorExt.Enter2(base.LockObject, this);
            try
            {
                if (base.FreigabeEuI)
                {
                    DateTime time;
                    DateTime time2;
                    DateTime time3;
                    // c is the machine's local time; time3 is the same instant in the schema's
                    // time zone and supplies today's date and the hour and minute outputs.
                    DateTime c = DateTime.Now;
                    time3 = TimeZoneInfo.ConvertTimeFromUtc(c.ToUniversalTime(), this.FunctionBlock.Schema.SchemaTimeZone);
                    this.dateInMoWo = time3.Date;
                    byte configType = base.ConfigType;
                    switch (configType)
                    {
                        case 0:
                            this.ConnectorValueChangedVperIorPdays();
                            break;

                        case 1:
                            this.ConnectorValueChangedVperIorPmonthDay();
                            break;

                        case 2:
                            this.ConnectorValueChangedVperIorPweekDay();
                            break;

                        case 3:
                            this.ConnectorValueChangedVperIorPyearDay();
                            break;
                    }
                    // Hour and minute come from the current zoned time, not from the resolved
                    // date, so they keep ticking even when inputs fix another day; 14:05 gives
                    // OutMinOfD 14*60+5 = 845.
                    this.OutHour.Value = time3.Hour;
                    this.OutMinute.Value = time3.Minute;
                    this.OutMinOfD.Value = (time3.Hour * 60) + time3.Minute;
                    time = time3;
                    try
                    {
                        // Joins the resolved date outputs with the current time for formatting; if
                        // building it throws, the zoned current time is kept.
                        time = new DateTime((int) this.OutYear.Value, (int) this.OutMonth.Value, (int) this.OutDayOfM.Value, (int) this.OutHour.Value, (int) this.OutMinute.Value, time3.Second, time3.Millisecond);
                    }
                    catch (Exception)
                    {
                    }
                    this.ConnectorValueChangedVperIorPtimeFormat(time);
                    // Next whole minute in local time: 09:41:27 becomes 09:42:00, the tick at
                    // which tci is queued.
                    time2 = new DateTime(c.Year, c.Month, c.Day, c.Hour, c.Minute, 0);
                    time2 = time2.AddMinutes(1.0);
                    long startTicks = time2.Ticks;
                    // If tci is already queued for that same tick nothing changes, so several
                    // input changes within one minute keep a single queued entry; a different tick
                    // is cancelled and replaced. The early return still passes through finally.
                    if (this.tci.InQueue)
                    {
                        if (this.tci.StartTicks == startTicks)
                        {
                            return;
                        }
                        this.FunctionBlock.Schema.CommandQueue.Cancel(this.tci);
                    }
                    this.tci.Trace = base.Trace;
                    this.FunctionBlock.Schema.CommandQueue.EnqueueTicks(this.tci, startTicks);
                }
            }
            catch (Exception exception2)
            {
                // Any failure is reported as an exception message; outputs written before it keep
                // their values, and EnqueueTicks is not reached on that pass if the failure came
                // earlier.
                MsgMfc.SendExceptionMessage(this, ce.zs(1204917079), exception2);
            }
            finally
            {
                Monitor.Exit(base.LockObject);
            }
        }
        private void ConnectorValueChangedVperIorPtimeFormat(DateTime date)
        {
            // Writes OutTimeString only when both string connectors exist. A non-blank format goes
            // to DateTime.ToString with the culture held in ciInvariant, so yyyy-MM-dd HH:mm gives
            // 2021-03-10 14:05. A missing or blank format yields NoValue, and an invalid one
            // throws FormatException, which the caller catches.
            if ((this.ParTimeFormat != null) && (this.OutTimeString != null))
            {
                if (this.ParTimeFormat.Value.HasValue)
                {
                    string format = this.ParTimeFormat.Value.ToString();
                    if (!string.IsNullOrWhiteSpace(format))
                    {
                        this.OutTimeString.Value = new DoubleN(date.ToString(format, this.ciInvariant));
                    }
                    else
                    {
                        this.OutTimeString.Value = (DoubleN) NullReasons.NoValue;
                    }
                }
                else
                {
                    this.OutTimeString.Value = (DoubleN) NullReasons.NoValue;
                }
            }
        }
        private void ConnectorValueChangedVperIorPdays()
        {
            // Checked against the limits OnConfigChanged set; a missing or out-of-limit index
            // gives today's date.
            if (((!this.InDays.Value.HasValue || (this.InDays.Value.Value > this.InDays.Max)) || (this.InDays.Value.Value < this.InDays.Min)))
            {
                this.dateOutDate = this.dateInMoWo;
            }
            else
            {
                // Counts from _minDate: 1 gives 1 January 1900, and 366 gives 1 January 1901
                // because 1900 is not a leap year.
                this.dateOutDate = _minDate.AddDays(this.InDays.Value.Value - 1.0);
            }
            this.ConnectorValueChangedVperIorPcalc();
        }
        private void ConnectorValueChangedVperIorPmonthDay()
        {
            // Day, month and year each fall back on their own to today's part.
            int day = this.dateInMoWo.Day;
            if (this.InDays.Value.HasValue && ((this.InDays.Value.Value <= this.InDays.Max) && (this.InDays.Value.Value >= this.InDays.Min)))
            {
                day = (int) ((int) this.InDays.Value.Value);
            }
            int month = this.dateInMoWo.Month;
            if ((this.InMoWo.Value.HasValue && (this.InMoWo.Value.Value <= this.InMoWo.Max)) && (this.InMoWo.Value.Value >= this.InMoWo.Min))
            {
                month = (int) ((int) this.InMoWo.Value.Value);
            }
            int year = this.dateInMoWo.Year;
            if ((this.InYear.Value.HasValue && (this.InYear.Value.Value <= this.InYear.Max)) && (this.InYear.Value.Value >= this.InYear.Min))
            {
                year = (int) ((int) this.InYear.Value.Value);
            }
            // The day is added to the first of the month rather than passed to the constructor, so
            // day 31 with month 2 of 2021 rolls over to 3 March instead of throwing.
            this.dateOutDate = new DateTime(year, month, 1).AddDays((double) (day - 1));
            this.ConnectorValueChangedVperIorPcalc();
        }
        private void ConnectorValueChangedVperIorPyearDay()
        {
            int year = this.dateInMoWo.Year;
            // The year is taken whenever it has a value, without the limit check used for the day.
            if (this.InYear.Value.HasValue)
            {
                year = (int) ((int) this.InYear.Value.Value);
            }
            // A day of year within limits counts from 1 January: 60 gives 1 March 2021 or 29
            // February 2024, and 366 in a non-leap year gives 1 January of the next year.
            if (((this.InDays.Value.HasValue && (this.InDays.Value.Value <= this.InDays.Max)) && (this.InDays.Value.Value >= this.InDays.Min)))
            {
                DateTime time = new DateTime(year, 1, 1);
                this.dateOutDate = time.AddDays((double) ((int) this.InDays.Value.Value - 1));
            }
            else
            {
                // Without a usable day of year, today's month and day are kept in the chosen year.
                this.dateOutDate = new DateTime(year, this.dateInMoWo.Month, this.dateInMoWo.Day);
            }
            this.ConnectorValueChangedVperIorPcalc();
        }
        private static int IsoDayOfWeek(DateTime date)
        {
            // Maps DayOfWeek (Sunday = 0) to 1 = Monday through 7 = Sunday: Sunday gives (0+6)%7+1
            // = 7, Monday gives 7%7+1 = 1.
            return (((int) date.DayOfWeek + 6) % 7) + 1;
        }
        private void ConnectorValueChangedVperIorPweekDay()
        {
            // Day of week (1 = Monday) and ISO week; missing or out-of-range parts come from
            // today, as in the other modes.
            int day = IsoDayOfWeek(this.dateInMoWo);
            if (this.InDays.Value.HasValue && ((this.InDays.Value.Value <= this.InDays.Max) && (this.InDays.Value.Value >= this.InDays.Min)))
            {
                day = (int) this.InDays.Value.Value;
            }
            // ISO week of today: moves to the Thursday of the same week and counts 7-day blocks of
            // its day of year; Friday 1 January 2021 moves to Thursday 31 December 2020, day 366,
            // giving 365/7+1 = 53.
            int week = (this.dateInMoWo.AddDays((double) (4 - IsoDayOfWeek(this.dateInMoWo))).DayOfYear - 1) / 7 + 1;
            if ((this.InMoWo.Value.HasValue && (this.InMoWo.Value.Value <= this.InMoWo.Max)) && (this.InMoWo.Value.Value >= this.InMoWo.Min))
            {
                week = (int) this.InMoWo.Value.Value;
            }
            int year = this.dateInMoWo.Year;
            if ((this.InYear.Value.HasValue && (this.InYear.Value.Value <= this.InYear.Max)) && (this.InYear.Value.Value >= this.InYear.Min))
            {
                year = (int) this.InYear.Value.Value;
            }
            // Week 1 is the week holding 4 January.
            DateTime jan4 = new DateTime(year, 1, 4);
            // Steps back from 4 January to that week's Monday, then forward whole weeks and days;
            // in 2021, where 4 January is a Monday, week 10 day 3 gives 4 January + 63 + 2 =
            // Wednesday 10 March.
            this.dateOutDate = jan4.AddDays((double) ((1 - IsoDayOfWeek(jan4)) + ((week - 1) * 7) + (day - 1)));
            this.ConnectorValueChangedVperIorPcalc();
        }
        private void ConnectorValueChangedVperIorPcalc()
        {
            // All outputs follow dateOutDate; Current is its day index, _minDate being day 1.
            this.UpdateYearValuesOfOutDate();
            // The inverse of day-index mode: 1 January 1901 gives 366.
            this.Current.Value = (double) ((int) ((this.dateOutDate.Date.Ticks - _minDate.Ticks) / TimeSpan.TicksPerDay) + 1);
            this.OutDayOfM.Value = this.dateOutDate.Day;
            this.OutMonth.Value = this.dateOutDate.Month;
            this.OutYear.Value = this.dateOutDate.Year;
            this.OutDayOfY.Value = this.dateOutDate.DayOfYear;
            this.OutDayOfW.Value = IsoDayOfWeek(this.dateOutDate);
            // Same Thursday rule as for today, so the week belongs to the ISO week-year, which can
            // differ from OutYear: Tuesday 31 December 2024 gives week 1 while OutYear is 2024.
            this.OutWeek.Value = (this.dateOutDate.AddDays((double) (4 - IsoDayOfWeek(this.dateOutDate))).DayOfYear - 1) / 7 + 1;
        }
        private void UpdateYearValues(int year)
        {
            this.outIsLeapYear = DateTime.IsLeapYear(year);
            this.outDaysInYear = this.outIsLeapYear ? 366 : 365;
            // OutFeb29 takes the logic connector's Max in a leap year and its Min otherwise;
            // DateTime.IsLeapYear uses the Gregorian rule, so 1900 and 2100 are not leap years but
            // 2000 is.
            this.OutFeb29.Value = this.outIsLeapYear ? this.OutFeb29.Max : this.OutFeb29.Min;
        }
        private void UpdateYearValuesOfOutDate()
        {
            this.UpdateYearValues(this.dateOutDate.Year);
        }
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            // Versions up to V52 drop both string connectors; later versions recreate any missing
            // one and append it to ConnectorList.
            if (version <= SerializeVersion.V52)
            {
                this.RemoveNewFeatureConnector(ref this.ParTimeFormat);
                this.RemoveNewFeatureConnector(ref this.OutTimeString);
                return;
            }
            if (this.OutTimeString == null)
            {
                this.AddConnectorTimeString();
                base.ConnectorList.Add(this.OutTimeString);
            }
            if (this.ParTimeFormat == null)
            {
                this.AddConnectorTimeFormatString();
                base.ConnectorList.Add(this.ParTimeFormat);
            }
        }
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The version byte precedes the base data, and DeSerialize reads them in the same
            // order.
            stream.WriteByte(this.versionSerialize);
            base.Serialize(serializer, stream);
        }
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream, which the unchecked cast turns into 255, so an
            // empty stream also fails the check; base data is read only after a 1.
            byte num = (byte) stream.ReadByte();
            if (num != 1)
            {
                throw new NotSupportedException(ce.zs(1204919827) + num.ToString());
            }
            base.DeSerialize(serializer, stream);
        }
    }
}
