/*
 * Computes sun data for the schema's location and publishes it on output connectors: the current
 * minute of the day, azimuth and elevation from a UTC-based solar position calculation, sunrise
 * and sunset as minutes of the day, and an estimated maximum radiation. computeResult drives
 * everything under LockObject. It sets the shared DayOfYear helper to the current UTC time, fills
 * Current, runs ippoSonne and ippoMaxAngabe, and then re-arms the timed command so that the whole
 * calculation repeats at the next full minute. A recalculation also happens when the schema
 * starts, when the port is enabled and when a parameter connector changes, while disabling or
 * stopping cancels the timer. Schemas older than version 11 and serialize versions up to V320 get
 * additional Latitude and Longitude connectors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Compatibility;
#pragma warning disable 1591
namespace Lorralor.Assemble.Model.Ports.Logic {
    /// <summary>
    /// Management-Porttype für die Sonnenposition
    /// </summary>
    #region public partial class SunPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
    public partial class SunPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable {

        #region Connectors
        
        /// <summary>
        /// Connector IDs: Current is 1, and the rest count up from Latitude = 11, so Longitude is
        /// 12 and MaxRadiation is 20.
        /// </summary>
        public enum Connectors : byte {
            Current = 1,
            Latitude = 11,
            Longitude,
            Azimut,
            Sonnenhoehe,
            Sunrise,
            Suntransit,
            Sunset,
            Slope,
            Rotation,
            MaxRadiation
        }
        #endregion

        #region feld
        
        /// <summary>
        /// Latitude and Longitude are created only for schema versions below 11 or by
        /// SetSerializeCompatiblity for V320 and older, so they can be null; the code checks them
        /// for null before creating them.
        /// </summary>
        public PortConnector Latitude;
        public PortConnector Longitude;
        
        public PortConnector Slope;
        public PortConnector Rotation;
        public PortConnector Azimut;
        public PortConnector Sonnenhoehe;
        public PortConnector Sunrise;
        public PortConnector Suntransit;
        public PortConnector Sunset;
        public PortConnector MaxRadiation;
        
        /// <summary>
        /// Timed command whose callback, dayChangedMethod, recalculates all outputs; enqueDayChange
        /// schedules it for the next full minute and cleanupSchemaStoping cancels it.
        /// </summary>
        private TimedCommandItem dayChanged;
        
        /// <summary>
        /// Schema latitude in radians; ippoMaxAngabe sets it before cosBreiteCosDelta and
        /// sinBreiteSinDelta read it.
        /// </summary>
        private double breitengrad;
        
        /// <summary>
        /// Degrees-to-radians factor; dividing by it turns radians back into degrees, as ippoSonne
        /// does after each inverse trig call.
        /// </summary>
        private const double umrechnungsfaktor_grad_rad = Math.PI / 180;
        
        #endregion
        


        #region New
        
        /// <summary>
        /// Every connector gets fixed limits (CanChangeLimits false), and a range of 0..1440 means
        /// minutes of the day, so 14:35 is 875. ConnectorList receives Current, Azimut,
        /// Sonnenhoehe, Sunrise, Sunset and MaxRadiation, plus Latitude and Longitude when the
        /// schema version is below 11.
        /// </summary>
        public SunPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Sun) {
            Current = new PortConnector(this, (byte)Connectors.Current, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 1440));  // Werteebereich vom Konnektor
            Current.CanChangeLimits = false;
            if(FunctionBlock.Schema.VersionNumber<11) {
                newInstancelangitude();
                newInstanceLatitude();
            }
            
            // Nur von PortConnector ableiten! Deserializielrung wird nicht unterstüzt!
            Azimut = new PortConnector(this, (byte)Connectors.Azimut, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Number, 2, 0, 360));
            Azimut.CanChangeLimits = false;

                    Sonnenhoehe = new PortConnector(this, (byte)Connectors.Sonnenhoehe, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Number, 2, -180, 180));
            Sonnenhoehe.CanChangeLimits = false;

                    Sunrise = new PortConnector(this, (byte)Connectors.Sunrise, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 1440));
            Sunrise.CanChangeLimits = false;

                    Suntransit = new PortConnector(this, (byte)Connectors.Suntransit, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 1440));
            Suntransit.CanChangeLimits = false;

                    Sunset = new PortConnector(this, (byte)Connectors.Sunset, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 1440));
            Sunset.CanChangeLimits = false;

                    Slope = new PortConnector(this, (byte)Connectors.Slope, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Number, 2, -360, 360));
            Slope.CanChangeLimits = false;

                    Rotation = new PortConnector(this, (byte)Connectors.Rotation, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Number, 2, -360, 360));
            Rotation.CanChangeLimits = false;

            MaxRadiation = new PortConnector(this, (byte)Connectors.MaxRadiation, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 1050));
            MaxRadiation.CanChangeLimits = false;

            ConnectorList.Add(Current);
            if(FunctionBlock.Schema.VersionNumber < 11) {
                ConnectorList.Add(Latitude);
                ConnectorList.Add(Longitude);
            }
            ConnectorList.Add(Azimut);
            ConnectorList.Add(Sonnenhoehe);
            ConnectorList.Add(Sunrise);
            ConnectorList.Add(Sunset);
            ConnectorList.Add(MaxRadiation);

            // The item is not queued here; enqueDayChange queues it the first time and passes its
            // own start ticks.
            dayChanged = new TimedCommandItem(DateTime.Now, new DelegateTimedCommand(dayChangedMethod), null);
            dayChanged.Name = "Tageswechsel";
        }
        #endregion

        #region Methodes
        
        #region Events
        
        /// <summary>
        /// Computes once at start; ComputeResult does nothing while the port is disabled, and when
        /// it runs through it also queues the next-minute timer.
        /// </summary>
        public override void SchemaStarted() {
            base.SchemaStarted();
            ComputeResult();
        }
        
        /// <summary>
        /// Cancels the pending timer, so no recalculation stays queued after the schema stops.
        /// </summary>
        public override void SchemaStopping() {
            base.SchemaStopping();
            cleanupSchemaStoping();
        }
        #endregion
        
        #region public override void Dispose()
        
        public override void Dispose() {
            DisposeConnector(ref Slope);
            DisposeConnector(ref Rotation);
            DisposeConnector(ref Azimut);
            DisposeConnector(ref Sonnenhoehe);
            DisposeConnector(ref Sunrise);
            DisposeConnector(ref Suntransit);
            DisposeConnector(ref Sunset);
            DisposeConnector(ref MaxRadiation);
            base.Dispose();
        }
        #endregion
        
        #region private void newInstanceLatitude()
        
        /// <summary>
        /// Seeds Latitude from the schema value and sets Send2Flash; the range -180..180 with six
        /// decimals cannot be changed.
        /// </summary>
        private void newInstanceLatitude() {
            Latitude = new PortConnector(this, (byte)Connectors.Latitude, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Number, 6, -180, 180));
            Latitude.CanChangeLimits = false;
            Latitude.Send2Flash = true;
            Latitude.Value = FunctionBlock.Schema.Latitude;
        }
        #endregion
        
        #region private void newInstancelangitude()
        
        private void newInstancelangitude() {
            Longitude = new PortConnector(this, (byte)Connectors.Longitude, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Number, 6, -90, 90));
            Longitude.CanChangeLimits = false;
            Longitude.Send2Flash = true;
            Longitude.Value = FunctionBlock.Schema.Longitude;
        }
        #endregion
        
        #region private void cleanupSchemaStoping()
        /// <summary>
        /// <para>Die registrierten Anmeldungen vorm Dispose aufheben.</para>
        /// </summary>
        private void cleanupSchemaStoping() {
            // Only an item still in the queue is cancelled, so a second call, or a call before the
            // first enqueue, has no effect.
            if(dayChanged.InQueue) {
                FunctionBlock.Schema.CommandQueue.Cancel(dayChanged);
                if(Trace) {
                    MsgMfc.SendTraceMessage(this, "Max-Time-Alarm gelöscht");
                }
            }
        }
        #endregion
        
        #region private void enqueDayChange()
        /// <summary>
        /// Registiert das Ereigniss, wenn "Jetzt" zeitscheibe wechselt.
        /// </summary>
        private void enqueDayChange() {
            // Rounds the current time down to the minute and adds one minute, e.g. 10:17:42
            // becomes 10:18:00, so the timer fires at the start of each new minute.
            DateTime aktuelleZeit = DateTime.Now;
            DateTime next2Hour = new DateTime(aktuelleZeit.Year, aktuelleZeit.Month, aktuelleZeit.Day,
                                         aktuelleZeit.Hour, aktuelleZeit.Minute, 0);
            long t;
            next2Hour = next2Hour.AddMinutes(1);
            t = next2Hour.Ticks;
            // An item already queued for that same minute is left alone; an item queued for a
            // different time is cancelled first, so the item is never queued twice.
            if(dayChanged.InQueue) {
                if(dayChanged.StartTicks == t) {
                    return;
                } else {
                    FunctionBlock.Schema.CommandQueue.Cancel(dayChanged);
                }
            }
            dayChanged.Trace = Trace;
            FunctionBlock.Schema.CommandQueue.EnqueueTicks(dayChanged, t);
        }
        #endregion
        
        #region public override void OnFreigabeChanged()
        
        /// <summary>
        /// Under LockObject. When the port is disabled, this cancels the timer and sets six outputs
        /// to InactiveOutput, leaving Current as it is. When the port is enabled, ResetValues
        /// clears the dynamic values and ComputeResult recalculates them, which also re-arms the
        /// timer.
        /// </summary>
        public override void OnFreigabeChanged() {
            MonitorExt.Enter2(LockObject, this);
            try {
                base.OnFreigabeChanged();
                if(!FreigabeEuI) {
                    cleanupSchemaStoping();
                    Suntransit.Value = NullReasons.InactiveOutput;
                    Sunrise.Value = NullReasons.InactiveOutput;
                    Azimut.Value = NullReasons.InactiveOutput;
                    Sonnenhoehe.Value = NullReasons.InactiveOutput;
                    Sunset.Value = NullReasons.InactiveOutput;
                    MaxRadiation.Value = NullReasons.InactiveOutput;
                    return;
                }
                ResetValues(true);
                ComputeResult();
            } finally {
                Monitor.Exit(LockObject);
            }
        }
        #endregion
        
        #region public override void ResetValues(bool complete)
        
        /// <summary>
        /// The complete flag is not read. When FreigabeExt is set, every dynamic connector other
        /// than ConID 2 gets NullReasons.Disconnect until the next calculation writes it.
        /// </summary>
        public override void ResetValues(bool complete) {
            if(Trace) {
                MsgMfc.SendMessage(this, SystemMessageId.ResetOutput);
            }
            if(FreigabeExt) {
                for(int i = 0; i < ConnectorList.Count; i++) {
                    PortConnectorEntry conn = ConnectorList.Get(i);
                    if(conn.Connector.ConID != 2 && conn.Connector.IsDynamicValue) {
                        conn.Connector.Value = NullReasons.Disconnect;
                    }
                }                
            }
        }
        #endregion
        
        #region public override void ConnectorValueChanged(PortConnector connector)
        
        /// <summary>
        /// Only parameter connectors trigger a recalculation. The call goes straight to
        /// computeResult, which checks FreigabeEuI itself, and exceptions are reported for the
        /// connector through SendCVCException instead of being thrown.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector) {
            MonitorExt.Enter2(LockObject, this);
            try {
                base.ConnectorValueChanged(connector);
                if(connector.IsParameter) {
                    computeResult();
                }
            } catch(Exception ex) {
                MsgMfc.SendCVCException(connector, ex);
            } finally {
                Monitor.Exit(LockObject);
            }
        }
        #endregion
        
        #region private ResultInfo dayChangedMethod(object state)
        /// <summary>
        /// Wird mit Ablauf der Registierung aufgerufen.
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        private ResultInfo dayChangedMethod(object state) {
            // Runs on the command queue when the minute is over. ComputeResult queues the item
            // again, which keeps the per-minute cycle going. While the port is disabled nothing is
            // queued, so the cycle stops until OnFreigabeChanged or SchemaStarted restarts it; OK
            // is returned in both cases.
            MonitorExt.Enter2(LockObject, this);
            try {
                ComputeResult();
                return ResultInfo.OK;
            } finally {
                Monitor.Exit(LockObject);
            }
        }
        #endregion
        
        #region public override void ComputeResult()
        
        /// <summary>
        /// Returns without work while the port is disabled; computeResult repeats the check under
        /// the lock.
        /// </summary>
        public override void ComputeResult() {
            if(!FreigabeEuI) {
                return;
            }
            computeResult();
        }
        #endregion
        
        #region private void computeResult()
        
        private void computeResult() {
            MonitorExt.Enter2(LockObject, this);
            try {
                if(!FreigabeEuI) {
                    return;
                }
                // The UTC time feeds the solar position through doy, while local time in the
                // schema time zone gives Current and the day-based sunrise, sunset and radiation
                // values.
                DateTime aktuelleZeit = DateTime.Now;
                DateTime aktuelleZeit_UTC = aktuelleZeit.ToUniversalTime();
                
                doy.SetTime(aktuelleZeit_UTC);
                DateTime aktuelleZeitZ = TimeZoneInfo.ConvertTimeFromUtc(aktuelleZeit_UTC, FunctionBlock.Schema.SchemaTimeZone);
                
                // Minutes since local midnight, e.g. 14:35 gives 14 * 60 + 35 = 875.
                Current.Value = (double)(aktuelleZeitZ.Hour * 60 + aktuelleZeitZ.Minute);
                ippoSonne();
                ippoMaxAngabe(aktuelleZeitZ);
                // Re-arming is the last step; when an earlier step throws, the catch reports the
                // exception and this call never reaches enqueDayChange.
                enqueDayChange();
            } catch (Exception ex) {
                MsgMfc.SendExceptionMessage(this, "Avarage", ex);
            } finally {
                Monitor.Exit(LockObject);
            }
        }
        #endregion
        
        #region public override void SetSerializeCompatiblity(SerializeVersion version)
        
        /// <summary>
        /// For V320 and older, Latitude and Longitude are created and added to ConnectorList when
        /// they are missing; for newer versions both fields are passed by ref to
        /// RemoveNewFeatureConnector.
        /// </summary>
        public override void SetSerializeCompatiblity(SerializeVersion version) {
            base.SetSerializeCompatiblity(version);
            if(version <= SerializeVersion.V320) {
                if(Longitude == null) {
                    newInstancelangitude();
                    ConnectorList.Add(Longitude);
                }
                if(Latitude == null) {
                    newInstanceLatitude();
                    ConnectorList.Add(Latitude);
                }
            } else {
                RemoveNewFeatureConnector(ref Longitude);
                RemoveNewFeatureConnector(ref Latitude);
            }
        }
        #endregion
        #endregion
        
        #region DayOfYear
        /// <summary>
        /// Shared time state: computeResult calls SetTime before ippoSonne reads the values, and
        /// ippoSonne depends on that order.
        /// </summary>
        DayOfYear doy = new DayOfYear();
        /// <summary>
        /// Hilfsklasse für die Zeitangaben zur Berechnung des Sonnenstands.
        /// </summary>
        #region class DayOfYear
        private sealed partial class DayOfYear {
            private double julianDay;
            private double utcHours;
            /// <summary>
            /// Julian day of the epoch, assigned by the static constructor.
            /// </summary>
            public static double EpochJulianDay;

            // J2000.0, the epoch of the solar position formulas.
            static DayOfYear() {
                EpochJulianDay = 2451545.0;
            }

            /// <summary>
            /// Takes a UTC time: julianDay is the Julian day at 0 h UT, utcHours the hours since.
            /// </summary>
            public void SetTime(DateTime utc) {
                // An OADate of 0 corresponds to Julian day 2415018.5 at midnight; utc.Date drops
                // the time, so an OADate of 36526 gives 36526 + 2415018.5 = 2451544.5.
                julianDay = utc.Date.ToOADate() + 2415018.5;
                utcHours = utc.TimeOfDay.TotalHours;
            }

            public double DaysSinceEpoch() {
                // Fractional days since the epoch, e.g. julianDay 2451544.5 with utcHours 12 gives
                // 2451544.5 + 0.5 - 2451545 = 0.
                return julianDay + utcHours / 24 - EpochJulianDay;
            }

            public double CenturiesSinceEpoch() {
                // Leaves out utcHours, which reaches ippoSonne separately through HoursOfDay;
                // 36525 days make one century.
                return (julianDay - EpochJulianDay) / 36525;
            }

            public double HoursOfDay() {
                return utcHours;
            }
        }
        #endregion
        #endregion
        
        #region ippoSonne()
        /// <summary>
        /// Befüllen der Portausgänge Azimut und Sonnenhöhe
        /// </summary>
        private void ippoSonne() {
            double azimut, hoehenwinkel, lambda, rektaszension, deklination, stundenwinkel;
            double tmp;               //tmp in grad
            
            // Mean longitude in degrees. The % applies to the product before the addition, so for
            // non-negative day counts the value lies between 280.46 and 640.46, which the sine and
            // cosine below accept.
            double laenge = 280.46 + 0.9856474 * doy.DaysSinceEpoch() % 360;
            // Mean anomaly, built the same way, lies between 357.528 and 717.528 degrees.
            double anomalie = 357.528 + 0.9856003 * doy.DaysSinceEpoch() % 360;
            // Ecliptic longitude in degrees: the mean longitude plus two sine terms of the
            // anomaly.
            lambda = laenge + 1.9147103597681852 * Math.Sin(anomalie * umrechnungsfaktor_grad_rad)
                            + 0.019995559625854132 * Math.Sin(2 * anomalie * umrechnungsfaktor_grad_rad);
            // Obliquity in degrees, decreasing slowly as the day count grows.
            double ekliptik = 23.439 - 0.0000004 * doy.DaysSinceEpoch();
            double cosLambda = Math.Cos(lambda * umrechnungsfaktor_grad_rad);
            
            // Atan returns -90..90 degrees; adding 180 when cosLambda is negative puts the right
            // ascension in the quadrant of lambda, which gives a range of -90..270.
            rektaszension = Math.Atan(Math.Cos(ekliptik * umrechnungsfaktor_grad_rad) * Math.Sin(lambda * umrechnungsfaktor_grad_rad) / cosLambda) / umrechnungsfaktor_grad_rad;
            if(cosLambda < 0) {
                rektaszension += 180;
            }
            // Declination in degrees; Asin keeps it within -90..90.
            deklination = Math.Asin(Math.Sin(ekliptik * umrechnungsfaktor_grad_rad) * Math.Sin(lambda * umrechnungsfaktor_grad_rad)) / umrechnungsfaktor_grad_rad;
            
            //Stundenwinkel
            stundenwinkel = (6.697376 + 2400.05134 * doy.CenturiesSinceEpoch() + 1.002738 * doy.HoursOfDay() % 24) * 15
                            + FunctionBlock.Schema.Longitude - rektaszension;
            
            // stundenwinkel above is the sidereal time in hours times 15, plus the schema
            // longitude, minus the right ascension, all in degrees and not reduced to 0..360.
            // nenner is the denominator of the azimuth tangent, and its sign chooses the
            // half-plane below.
            double nenner = Math.Cos(stundenwinkel * umrechnungsfaktor_grad_rad) * Math.Sin(FunctionBlock.Schema.Latitude * umrechnungsfaktor_grad_rad)
                            - Math.Tan(deklination * umrechnungsfaktor_grad_rad) * Math.Cos(FunctionBlock.Schema.Latitude * umrechnungsfaktor_grad_rad);
            // Atan gives -90..90. With nenner >= 0 the two added 180s give 90..270. With nenner <
            // 0 they give 270..450, which % 360 folds to 270..360 or 0..90, so Azimut always ends
            // in 0..360, counted from north.
            azimut = Math.Atan(Math.Sin(stundenwinkel * umrechnungsfaktor_grad_rad) / nenner) / umrechnungsfaktor_grad_rad;
            if(nenner < 0) {
                azimut += 180;
            }
            //von Norden
            azimut += 180;
            // The smallest value reaching this line is above 90, so the sign-keeping C# % never
            // returns a negative result here.
            azimut %= 360;
            
            // Elevation from the spherical formula; Asin keeps it within -90..90 before the
            // conversion with 180 / PI.
            hoehenwinkel = Math.Asin(Math.Cos(deklination * umrechnungsfaktor_grad_rad) * Math.Cos(stundenwinkel * umrechnungsfaktor_grad_rad) * Math.Cos(FunctionBlock.Schema.Latitude * umrechnungsfaktor_grad_rad)
                                     + Math.Sin(deklination * umrechnungsfaktor_grad_rad) * Math.Sin(FunctionBlock.Schema.Latitude * umrechnungsfaktor_grad_rad)) * 180 / Math.PI;
            
            // Correction in arc minutes that grows as the elevation nears the horizon. At an
            // elevation of 0, the inner angle is 10.3 / 5.11, about 2.02 degrees, which gives
            // about 29 arc minutes; dividing by 60 turns this into degrees.
            tmp = 1.02/Math.Tan((hoehenwinkel + 10.3/(hoehenwinkel + 5.11))* umrechnungsfaktor_grad_rad);
            hoehenwinkel += tmp / 60; ;
            
            Azimut.Value = azimut;
            Sonnenhoehe.Value = hoehenwinkel;
        }
        #endregion

        #region ippoMaxAngabe(DateTime zeit)

        /// <summary>
        /// Sunrise, sunset and maximum radiation from a day-of-year model: zeit is the local time
        /// in the schema time zone from computeResult, and all results are minutes of the day.
        /// </summary>
        private void ippoMaxAngabe(DateTime zeit) {
            double tgl, tgd, c, t0;
            
            // TotalHours keeps the minutes, so an offset of +5:30 gives a StdBias of 82.5 degrees.
            double StdBias = FunctionBlock.Schema.SchemaTimeZone.GetUtcOffset(zeit).TotalHours * 15;
            // Stored in the field because cosBreiteCosDelta and sinBreiteSinDelta read it there
            // instead of taking a parameter.
            breitengrad = gradToRad(FunctionBlock.Schema.Latitude);
            
            // Offset in minutes with 4 minutes per degree of longitude, e.g. longitude 10 with
            // StdBias 15 gives (10 - 15) * 4 = -20, which moves sunrise and sunset 20 minutes
            // later.
            tgl = zeitgleichung(zeit.DayOfYear, StdBias);
            // Declination in radians for the local day of the year.
            tgd = delta1(zeit.DayOfYear);
            
            // Berechnungen
            double d = sinBreiteSinDelta(tgd);
            c = cosBreiteCosDelta(tgd);
            // d / c is clamped to -1..1, so Acos in sunUp and sunDown stays defined on days when
            // the sun does not cross the horizon.
            t0 = limitValue(d / c);

            // The constant is 720 / PI, turning half a turn of hour angle into 720 minutes. With
            // t0 = 0, Acos(0) is PI / 2, so sunrise is 360 - tgl and sunset is 1080 - tgl. At t0 =
            // 1 both Acos terms become PI, giving -tgl and 1440 - tgl before wrapping; at t0 = -1
            // both results are 720 - tgl.
            Sunrise.Value = (double)sunUp(t0, tgl);
            Sunset.Value = (double)sunDown(t0, tgl);

            // t2 is the local minute of the day shifted by tgl, e.g. 12:00 with tgl -20 gives 700.
            int t2 = m(zeit, tgl);
            // This is d + c * cos(hour angle), with the hour angle taken from t2: at t2 = 720 the
            // cosine is cos(2 PI) = 1, and at t2 = 0 it is -1. Adding 0.08 gives the s0 passed to
            // maxBestrahlung.
            double s0_cos = d + c * Math.Cos(2 * Math.PI * (t2 + 720d) / 1440) + 0.08;
            double halbm = Math.Cos(2 * Math.PI * zeit.DayOfYear / 365);
            // With halbm between -1 and 1, this ranges from 1370 * 0.967 = 1324.79 to 1370 * 1.033
            // = 1415.21.
            double s1 = 1370*(1+0.033*halbm);

            MaxRadiation.Value =  maxBestrahlung(s0_cos, s1);
        }
        #endregion
        #region gradToRad(double grad)

        private static double gradToRad(double grad) {
            return grad * umrechnungsfaktor_grad_rad;
        }
        #endregion
        #region cosBreiteCosDelta(double delta)

        private double cosBreiteCosDelta(double delta) {
            return Math.Cos(breitengrad) * Math.Cos(delta);
        }
        #endregion
        #region sinBreiteSinDelta(double delta)

        private double sinBreiteSinDelta(double delta) {
            return Math.Sin(breitengrad) * Math.Sin(delta);
        }
        #endregion
        #region zeitgleichung(int n, double StdBias)

        /// <summary>
        /// Returns minutes; only the longitude term depends on the location, while the two sine
        /// terms depend only on the day number n.
        /// </summary>
        private double zeitgleichung(int n, double StdBias) {
            double e, g;
            e = 7.95204 * Math.Sin(0.01768 * n + 3.03217);
            g = 9.98906 * Math.Sin(0.03383 * n + 3.4687);
            return e + g + (FunctionBlock.Schema.Longitude - StdBias) * 4.0;
        }
        #endregion
        #region delta1(int n)

        /// <summary>
        /// Declination in radians; n = 355 makes the cosine argument 2 PI, giving Asin(-0.39795),
        /// about -0.409.
        /// </summary>
        static double delta1(int n) {
            return Math.Asin(-0.39795 * Math.Cos((2 * Math.PI) * (n + 10) / 365));
        }
        #endregion
        #region sunUp(double t0, double tgl)

        static int sunUp(double t0, double tgl) {
            return in24h2((int)(720 - 229.1831180523293 * Math.Acos(-t0) - tgl));
        }
        #endregion
        #region sunDown(double t0, double tgl)

        static int sunDown(double t0, double tgl) {
            return in24h((int)(720 + 229.1831180523293 * Math.Acos(-t0) - tgl));
        }
        #endregion
        #region maxBestrahlung(double s0, double baseR)

        /// <summary>
        /// Returns 0 unless s0 &gt; 0.005, because 0.25 / s0 &lt; 50 needs that; e.g. s0 = 0.5 with
        /// baseR 1370 gives 1370 * 0.5 * e^-0.5, about 415.5.
        /// </summary>
        private static double maxBestrahlung(double s0, double baseR) {
            if ((s0 > 0) && (Math.Abs(0.25 / s0) < 50)) 
                return baseR * s0 * Math.Exp(-0.25 / s0);
            else 
                return 0d;
        }
        #endregion
        #region in24h(int value)

        /// <summary>
        /// Subtracts 1440 once from values above 1439, e.g. 1500 becomes 60; values below 1440,
        /// negatives included, are returned unchanged.
        /// </summary>
        private static int in24h(int value) {
            if(value > 1439) {
                value = value - 1440;
            }
            return value;
        }
        #endregion
        #region in24h2(int value)

        /// <summary>
        /// Adds 1440 once to a negative value, e.g. -20 becomes 1420; other values pass unchanged.
        /// </summary>
        private static int in24h2(int value) {
            if(value < 0) {
                value = value + 1440;
            }
            return value;
        }
        #endregion
        #region limitValue(double median)

        private static double limitValue(double median) {
            if (median < -1) {
                median = -1;
            }

            if (median > 1) {
                median = 1;
            }
            return median;
        }
        #endregion
        #region m(DateTime zeit, double tgl)

        private static int m(DateTime zeit, double tgl) {
            // The cast truncates tgl toward zero, so -20.7 becomes -20.
            return zeit.Hour * 60 + zeit.Minute + (int)tgl;
        }
        #endregion

        #region ISerializeMfc Members

        /// <summary>
        /// Format version written ahead of the base data; DeSerialize accepts only this value.
        /// </summary>
        private byte Version = (byte)1;

        /// <summary>
        /// Serialisieren des Sun-Port
        /// </summary>
        /// <param name="serializer"></param>
        /// <param name="stream"></param>
        public void Serialize(SerializeMfc serializer, Stream stream) {
            stream.WriteByte(Version);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream) {
            // ReadByte returns -1 at the end of the stream, which the byte cast turns into 255;
            // any value other than Version throws NotSupportedException.
            byte v = (byte)stream.ReadByte();

            if (v == Version)
                base.DeSerialize(serializer, stream);
            else
                throw new NotSupportedException("SunPortMfc Version=" + v.ToString());
        }
        #endregion
    }
    #endregion
}
#pragma warning restore 1591
