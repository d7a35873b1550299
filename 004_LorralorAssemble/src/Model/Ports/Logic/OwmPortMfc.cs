/*
 * Publishes weather data from an OwmService on a set of output connectors. ComputeResult runs on
 * schema start, on a change of the switch connector and from GetPortValue for ITimedGetValue
 * polling. Unless a fetch is already running, it queues getOwmWeather on the thread pool. That
 * worker fills the shared _values through the service, and SetValues copies them onto the
 * connectors. On the way it turns sunrise and sunset into minutes of the day in the schema time
 * zone and derives an icon number with a night variant. Without an OWM app id all outputs are set
 * to NoAccess. The icon connector exists only for schema version 23 or above, or for serialization
 * compatibility V510 and later.
 */
using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.OpenWeaterMap;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class OwmPortMfc : LogicPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable
    {
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            Longitude = 11,
            Latitude = 12,
            Switch = 13,
            Sunrise = 14,
            Sunset = 15,
            TempCur = 16,
            TempMin = 17,
            TempMax = 18,
            Humidity = 19,
            Pressure = 20,
            WindSpeed = 21,
            WindDirect = 22,
            Clouds = 23,
            WeatherId = 24,
            RainMm = 25,
            SnowMm = 26,
            IconId = 28
        }

        /// <summary>
        /// Input whose value, cast to int, is passed to GetWeather; its range is 0 to 107.
        /// ComputeResult does nothing while it has no value.
        /// </summary>
        private PortConnector _currentSwitch;

        private PortConnector _connSunrise;
        private PortConnector _connSunset;

        private PortConnector _connTempCur;
        private PortConnector _connTempMin;
        private PortConnector _connTempMax;
        private PortConnector _connHumidity;
        private PortConnector _connPressure;
        private PortConnector _connWindSpeed;
        private PortConnector _connWindDirect;
        private PortConnector _connClouds;
        private PortConnector _connWeatherId;
        private PortConnector _connRainMm;
        private PortConnector _connSnowMm;
        private PortConnector _connIconId;

        /// <summary>
        /// Filled by the service on a thread-pool thread and then read by SetValues on the same
        /// thread.
        /// </summary>
        private OwmWeatherValues _values = new OwmWeatherValues();

        private byte _serializeVersion = 1;
        private OwmService _svc;
        /// <summary>
        /// Set by getOwmWeather while a fetch runs and cleared in its finally block. ComputeResult
        /// checks it so it does not queue another fetch during one.
        /// </summary>
        private bool _isGetWeather;

        public OwmPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress) : base(fb, iFBAddress, PortTypes.Owm)
        {
            init();
        }

        /// <summary>
        /// Lets a derived port pass its own port type while keeping the same connector setup.
        /// </summary>
        public OwmPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress, PortTypes portType) : base(fb, iFBAddress, portType)
        {
            init();
        }

        /// <summary>
        /// Passes the flag on to the service once one exists. getOwmWeather also copies it each
        /// time it obtains the service.
        /// </summary>
        public override bool Trace
        {
            set
            {
                if (_svc != null) _svc.Trace = value;
                base.Trace = value;
            }

            get { return base.Trace; }
        }

        /// <summary>
        /// Sets GetValueInterval to 600 for timed polling. Current is a byte flag that SetValues
        /// sets to its Max when the service reports online and to its Min otherwise, and it starts
        /// at Min. Output limits are fixed through CanChangeLimits = false.
        /// </summary>
        private void init()
        {
            this.GetValueInterval = 600;

            this.Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Byte);
            ((PortConnector)this.Current).CanChangeLimits = false;
            this.Current.Value = new DoubleN(this.Current.Min);
            this.Current.Send2Flash = false;

            _currentSwitch = new PortConnector(this, (byte)Connectors.Switch, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 107));
            _currentSwitch.CanChangeLimits = false;
            _currentSwitch.Send2Flash = true;
            _currentSwitch.Value = 0;
            _currentSwitch.IsImportantForLogic = true;

            _connSunrise = new PortConnector(this, (byte)Connectors.Sunrise, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0D, 1440D)); //in Minuten ab 0Uhr
            _connSunrise.CanChangeLimits = false;

            _connSunset = new PortConnector(this, (byte)Connectors.Sunset, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0D, 1440D)); //in Minuten ab 0Uhr
            _connSunset.CanChangeLimits = false;

            // Temperatures are shown with 2 decimals in the range -50 to 200.
            _connTempCur = new PortConnector(this, (byte)Connectors.TempCur, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 2, -50D, 200D));
            _connTempCur.CanChangeLimits = false;

            _connTempMin = new PortConnector(this, (byte)Connectors.TempMin, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 2, -50D, 200D));
            _connTempMin.CanChangeLimits = false;

            _connTempMax = new PortConnector(this, (byte)Connectors.TempMax, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 2, -50D, 200D));
            _connTempMax.CanChangeLimits = false;

            _connHumidity = new PortConnector(this, (byte)Connectors.Humidity, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0D, 100D)); //in Percent
            _connHumidity.CanChangeLimits = false;

            _connPressure = new PortConnector(this, (byte)Connectors.Pressure, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 2, 0D, 1100D)); //in hPa
            _connPressure.CanChangeLimits = false;

            _connWindSpeed = new PortConnector(this, (byte)Connectors.WindSpeed, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 2, 0D, 200D)); //m/sec
            _connWindSpeed.CanChangeLimits = false;

            _connWindDirect = new PortConnector(this, (byte)Connectors.WindDirect, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0D, 360D)); //degrees
            _connWindDirect.CanChangeLimits = false;

            _connClouds = new PortConnector(this, (byte)Connectors.Clouds, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0D, 100D)); //%
            _connClouds.CanChangeLimits = false;

            _connRainMm = new PortConnector(this, (byte)Connectors.RainMm, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 2, 0D, 200D)); //mm per last 3 hours
            _connRainMm.CanChangeLimits = false;

            _connSnowMm = new PortConnector(this, (byte)Connectors.SnowMm, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 2, 0D, 200D)); //mm per last 3 hours
            _connSnowMm.CanChangeLimits = false;

            _connWeatherId = new PortConnector(this, (byte)Connectors.WeatherId, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0D, 999D)); //https://openweathermap.org/weather-conditions
            _connWeatherId.CanChangeLimits = false;

            // With no FunctionBlock or Schema, or a schema version below 23, _connIconId stays
            // null. Later code tests for null before using it.
            if (this.FunctionBlock != null && this.FunctionBlock.Schema != null && this.FunctionBlock.Schema.VersionNumber >= 23)
            {
                createIconConnector();
            }

            this.ConnectorList.Add(_currentSwitch);
            this.ConnectorList.Add(_connSunrise);
            this.ConnectorList.Add(_connSunset);
            this.ConnectorList.Add(_connTempCur);
            this.ConnectorList.Add(_connTempMin);
            this.ConnectorList.Add(_connTempMax);
            this.ConnectorList.Add(_connWindSpeed);
            this.ConnectorList.Add(_connWindDirect);
            this.ConnectorList.Add(_connClouds);
            this.ConnectorList.Add(_connHumidity);
            this.ConnectorList.Add(_connPressure);
            this.ConnectorList.Add(_connRainMm);
            this.ConnectorList.Add(_connSnowMm);
            this.ConnectorList.Add(_connWeatherId);

            if (this.FunctionBlock != null && this.FunctionBlock.Schema != null && this.FunctionBlock.Schema.VersionNumber >= 23)
            {
                this.ConnectorList.Add(_connIconId);
            }
        }

        /// <summary>
        /// Fetches once at start if FreigabeEIC is set, so the outputs fill without waiting for the
        /// first poll.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();

            if (FreigabeEIC) ComputeResult();
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();
        }

        /// <summary>
        /// The icon connector is disposed only if it was created.
        /// </summary>
        public override void Dispose()
        {
            DisposeConnector(ref _currentSwitch);
            DisposeConnector(ref _connSunrise);
            DisposeConnector(ref _connSunset);
            DisposeConnector(ref _connTempCur);
            DisposeConnector(ref _connTempMin);
            DisposeConnector(ref _connTempMax);
            DisposeConnector(ref _connHumidity);
            DisposeConnector(ref _connPressure);
            DisposeConnector(ref _connWindSpeed);
            DisposeConnector(ref _connWindDirect);
            DisposeConnector(ref _connClouds);
            DisposeConnector(ref _connWeatherId);
            DisposeConnector(ref _connRainMm);
            DisposeConnector(ref _connSnowMm);
            if (_connIconId != null) DisposeConnector(ref _connIconId);

            base.Dispose();
        }

        private void createIconConnector()
        {
            // Starts as NotAvailable until the first fetch and is not sent to flash.
            _connIconId = new PortConnector(this, (byte)Connectors.IconId, false, true, PortConnectorValueTypes.Number) { Value = NullReasons.NotAvailable, Send2Flash = false };
        }
        /// <summary>
        /// Enabling only resets the service's wait times, and only if a service was already
        /// obtained. No fetch is started here.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            lock (LockObject)
            {
                base.OnFreigabeChanged();

                if (this.FreigabeEuI)
                {
                    if (_svc != null) _svc.ResetWaitTimes();
                }
            }
        }

        /// <summary>
        /// Only a change of the switch input triggers a fetch. The other connectors are outputs
        /// written by SetValues.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            lock (LockObject)
            {
                try
                {
                    base.ConnectorValueChanged(connector);

                    if (connector == _currentSwitch)
                    {
                        ComputeResult();
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendCVCException(connector, ex);
                }
            }
        }

        /// <summary>
        /// Sunrise and sunset arrive in UTC. DateTime.MinValue marks a missing time and gives
        /// NoData. Otherwise the time is converted to the schema time zone and given as minutes
        /// after midnight, so 05:30 local becomes 330.
        /// </summary>
        private void SetValues(int currentSwitch)
        {
            this.Current.Value = _values.IsOnline ? this.Current.Max : this.Current.Min;

            if (_values.SunRise == DateTime.MinValue)
            {
                _connSunrise.Value = NullReasons.NoData;
            }
            else
            {
                _connSunrise.Value = TimeZoneInfo.ConvertTimeFromUtc(_values.SunRise, FunctionBlock.Schema.SchemaTimeZone).TimeOfDay.TotalMinutes;
            }

            if (_values.SunSet == DateTime.MinValue)
            {
                _connSunset.Value = NullReasons.NoData;
            }
            else
            {
                _connSunset.Value = TimeZoneInfo.ConvertTimeFromUtc(_values.SunSet, FunctionBlock.Schema.SchemaTimeZone).TimeOfDay.TotalMinutes;
            }

            _connTempCur.Value = _values.TempCur;
            _connTempMin.Value = _values.TempMin;
            _connTempMax.Value = _values.TempMax;
            _connHumidity.Value = _values.Humidity;
            _connPressure.Value = _values.Pressure;
            _connWindSpeed.Value = _values.WindSpeed;
            _connWindDirect.Value = _values.WindDirect;
            _connClouds.Value = _values.Clouds;
            _connWeatherId.Value = _values.WeatherId;
            _connRainMm.Value = _values.RainMm;
            _connSnowMm.Value = _values.SnowMm;

            // Maps the weather id to an icon number: 200–299 gives 7, 300–399 and 520–531 give 5,
            // 500–504 gives 6, 511 and 600–699 give 8, 700–799 gives 9, 800 gives 1, 801 gives 2,
            // 802 gives 3, and 803 and 804 give 4. Ids outside these ranges, such as 505 or 900,
            // give InvalidData.
            if (_connIconId != null)
            {
                if (_values.WeatherId.HasValue)
                {
                    int iconNum = -1;

                    if (_values.WeatherId.Value >= 200 && _values.WeatherId.Value <= 299) //Gewitter
                    {
                        iconNum = 7;
                    }
                    else if (_values.WeatherId.Value >= 300 && _values.WeatherId.Value <= 399) //Regen (Nieseln)
                    {
                        iconNum = 5;
                    }
                    else if (_values.WeatherId.Value >= 500 && _values.WeatherId.Value <= 504) //Regen
                    {
                        iconNum = 6;
                    }
                    else if (_values.WeatherId.Value == 511) //Eisregen
                    {
                        iconNum = 8;
                    }
                    else if (_values.WeatherId.Value >= 520 && _values.WeatherId.Value <= 531) //Regen
                    {
                        iconNum = 5;
                    }
                    else if (_values.WeatherId.Value >= 600 && _values.WeatherId.Value <= 699) //Schnee
                    {
                        iconNum = 8;
                    }
                    else if (_values.WeatherId.Value >= 700 && _values.WeatherId.Value <= 799) //Nebel
                    {
                        iconNum = 9;
                    }
                    else if (_values.WeatherId.Value == 800) //klar
                    {
                        iconNum = 1;
                    }
                    else if (_values.WeatherId.Value == 801) //etwas Wolken
                    {
                        iconNum = 2;
                    }
                    else if (_values.WeatherId.Value == 802) //leichte Wolken
                    {
                        iconNum = 3;
                    }
                    else if (_values.WeatherId.Value == 803) //Wolken
                    {
                        iconNum = 4;
                    }
                    else if (_values.WeatherId.Value == 804) //Dichte Wolken
                    {
                        iconNum = 4;
                    }

                    if (iconNum == -1)
                    {
                        _connIconId.Value = NullReasons.InvalidData;
                    }
                    else
                    {
                        // When now in UTC lies outside the closed interval from sunrise to sunset,
                        // 50 is added, so 801 gives 2 by day and 52 at night. If both times are
                        // DateTime.MinValue, now is after sunset and the night variant is chosen.
                        if (!(DateTime.UtcNow >= _values.SunRise && DateTime.UtcNow <= _values.SunSet))
                        {
                            //Nachts
                            iconNum += 50;
                        }

                        _connIconId.Value = iconNum;
                    }
                }
                else
                {
                    // When there is no weather id the icon is set to NoAccess, not NoData.
                    _connIconId.Value = NullReasons.NoAccess;
                }
            }
        }

        /// <summary>
        /// Returns false without fetching when FreigabeEIC is off. True means only that
        /// ComputeResult was called; that call may still return early, and any fetch finishes later
        /// on another thread.
        /// </summary>
        public override bool GetPortValue()
        {
            if (!FreigabeEIC) return false;
            ComputeResult();
            return true;
        }

        /// <summary>
        /// Checks FreigabeEuI and the switch value before taking the lock. Without an app id every
        /// output gets NoAccess and Current goes to Min right away. Otherwise the fetch runs
        /// asynchronously, and the outputs change only when the worker calls SetValues. Exceptions
        /// are reported, not rethrown.
        /// </summary>
        public override void ComputeResult()
        {
            if (!FreigabeEuI) return;
            if (!_currentSwitch.Value.HasValue) return;

            lock (LockObject)
            {
                try
                {
                    if (string.IsNullOrEmpty(FunctionBlock.Schema.OwmAppId))
                    {
                        // no AppId -> no result
                        this.Current.Value = Current.Min;
                        _connSunrise.Value = NullReasons.NoAccess;
                        _connSunset.Value = NullReasons.NoAccess;
                        _connTempCur.Value = NullReasons.NoAccess;
                        _connTempMin.Value = NullReasons.NoAccess;
                        _connTempMax.Value = NullReasons.NoAccess;
                        _connHumidity.Value = NullReasons.NoAccess;
                        _connPressure.Value = NullReasons.NoAccess;
                        _connWindSpeed.Value = NullReasons.NoAccess;
                        _connWindDirect.Value = NullReasons.NoAccess;
                        _connClouds.Value = NullReasons.NoAccess;
                        _connWeatherId.Value = NullReasons.NoAccess;
                        _connRainMm.Value = NullReasons.NoAccess;
                        _connSnowMm.Value = NullReasons.NoAccess;

                        if (_connIconId != null)
                        {
                            _connIconId.Value = NullReasons.NoAccess;
                        }
                    }
                    else if (!_isGetWeather)
                    {
                        ThreadPool.QueueUserWorkItem(getOwmWeather);
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, "Funktionsaufruf fehlgeschlagen.", ex);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread without taking LockObject. The switch value is truncated to
        /// int, so 12.0 becomes 12. The service is looked up on each call by the schema's
        /// longitude, latitude and app id. If none is returned, no output changes. The finally
        /// block clears _isGetWeather even after an exception, so later fetches are not blocked.
        /// </summary>
        private void getOwmWeather(object state)
        {
            try
            {
                _isGetWeather = true;
                int currentSwitch = (int)_currentSwitch.Value.Value;

                if (Trace) LogMfc.Debug(string.Format("Read Weather for Lon: {0}, Lat: {1}", FunctionBlock.Schema.Longitude, FunctionBlock.Schema.Latitude));

                this._svc = OwmService.GetInstance(FunctionBlock.Schema.Longitude, FunctionBlock.Schema.Latitude, FunctionBlock.Schema.OwmAppId);
                if (this._svc != null)
                {
                    this._svc.Trace = this.Trace;
                    this._svc.GetWeather(currentSwitch, this._values);
                    this.SetValues(currentSwitch);
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(this, "Funktionsaufruf fehlgeschlagen.", ex);
            }
            finally
            {
                this._isGetWeather = false;
            }
        }

        /// <summary>
        /// From V510 on, the icon connector is created and listed if it is missing. For older
        /// versions it is taken out through RemoveNewFeatureConnector, so older formats see no icon
        /// connector.
        /// </summary>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);

            if (version >= SerializeVersion.V510)
            {
                if (this._connIconId == null)
                {
                    this.createIconConnector();
                    ConnectorList.Add(_connIconId);
                }
            }
            else
            {
                RemoveNewFeatureConnector(ref _connIconId);
            }
        }

        /// <summary>
        /// Only the version byte and base data are written. Weather values are not stored and are
        /// fetched again at run time.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_serializeVersion);

            base.Serialize(serializer, stream);
        }

        /// <summary>
        /// Any version other than 1, including 255 from reading at end of stream, throws
        /// NotSupportedException.
        /// </summary>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            if (version == 1)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new System.NotSupportedException("Version der Serialisierung wird nicht unterstützt: " + version.ToString());
            }
        }
    }
}
