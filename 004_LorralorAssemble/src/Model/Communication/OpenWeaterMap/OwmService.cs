/*
 * Fetches weather from openweathermap.org through OwmWebServiceClient, deserializes the returned
 * XML into the nested classes, and copies the requested figures into a caller's OwmWeatherValues
 * object. Objects are shared: GetInstance hands out one per longitude, latitude and appid and
 * keeps them in a static array. GetWeather is the main entry. Under one static lock shared by all
 * instances, it refreshes the cached current or 3-hourly forecast data only when that kind's wait
 * time has passed. It then maps the cached data onto the caller's object, writing a NullReasons
 * value wherever data is absent. Changing Appid, Longitude or Latitude clears the wait times, so
 * the next GetWeather call reads again.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Properties;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication.OpenWeaterMap {
  /// <summary>
  /// Openweathermap.org-Webservice
  /// </summary>
  public class OwmService {
    #region Private Fields

    /// <summary>
    /// Local trace flag; the Trace setter also copies it to the web service client, so both get the
    /// same setting.
    /// </summary>
    private bool _trace;

    /// <summary>
    /// Holds the request settings and performs the service call; each Read method sets Function
    /// before InvokeService, so all three kinds of request share this one client.
    /// </summary>
    private OwmWebServiceClient _webServiceClient;

    /// <summary>
    /// Outcome of the last ReadWeatherActual: true only when the call and deserialization gave a
    /// non-null result. GetWeather reports it as IsOnline.
    /// </summary>
    private bool withActual;

    /// <summary>
    /// Outcome of the last ReadForecast, set the same way as withActual and reported as IsOnline
    /// for forecast hours.
    /// </summary>
    private bool withForecast;

    /// <summary>
    /// Last deserialized results. A failed call or parse leaves them untouched, so GetWeather can
    /// keep copying older data while IsOnline is false.
    /// </summary>
    private OwmService.Current cachedActual;
    private OwmService.WeatherDataHourly cachedForecast;
    private OwmService.WeatherDataDaily cachedForecastDaily;

    /// <summary>
    /// UTC instants before which GetWeather will not call the service again. A new object starts at
    /// default DateTime, which is DateTime.MinValue, so the first request of each kind reads at
    /// once.
    /// </summary>
    private DateTime waitUntilActual;
    private DateTime waitUntilForecast;
    private DateTime waitUntilForecastDaily;

    /// <summary>
    /// One serializer per root type, built once and shared by every instance; building an
    /// XmlSerializer on each call would repeat its costly type analysis.
    /// </summary>
    private static XmlSerializer serializerActual = new XmlSerializer(typeof(Current));
    private static XmlSerializer serializerForecastDaily = new XmlSerializer(typeof(WeatherDataDaily));
    private static XmlSerializer serializerForecast = new XmlSerializer(typeof(WeatherDataHourly));

    #endregion Private Fields

    #region Private Constructors

    /// <summary>
    /// Constructor (private because you can't get an instance of object OwmService by yourself.
    /// Certain instances can be got only by calling static OwmService.GetInstance(...))
    /// </summary>
    /// <param name="longitude">geo coord</param>
    /// <param name="latitude">geo coord</param>
    /// <param name="appid">appid for openweathermap.org</param>
    private OwmService(double longitude, double latitude, String appid) {
      // Only GetInstance calls this constructor, while holding the lock. The client gets fixed
      // language and country settings, five days for daily forecasts, and the given position and
      // appid.
      _webServiceClient = new OwmWebServiceClient();
      _webServiceClient.Language = OwmWebServiceClient.Languages.de;
      _webServiceClient.Country = Builder.__(Internationalization.Language_en);
      _webServiceClient.DailyForecastDays = 5;
      _webServiceClient.Longitude = longitude;
      _webServiceClient.Latitude = latitude;
      _webServiceClient.Appid = appid;
    }

    #endregion Private Constructors

    #region Public Properties

    /// <summary>
    /// true if method invokeService() should print trace messages
    /// </summary>
    public bool Trace {
      get { return _trace; }
      // The local flag gates this class's own debug lines; the client copy controls the client's
      // tracing.
      set { _trace = value; _webServiceClient.Trace = value; }
    }

    /// <summary>
    /// appid, you can obtain it from openweathermap.org
    /// </summary>
    public String Appid {
      get { return _webServiceClient.Appid; }
      // Only the wait times are reset, not the cached data, which is still served until the next
      // read replaces it. Since GetInstance matches objects by their current values, this also
      // changes which arguments find this object.
      set {
        _webServiceClient.Appid = value;

        // Deinitialize validity
        ResetWaitTimes();
      }
    }

    /// <summary>
    /// longitude in geo coord
    /// </summary>
    public double Longitude {
      // Reads through to the client, so GetInstance compares exactly what the client will send.
      get { return (double)_webServiceClient.Longitude; }

      // Same reset as for Appid: the next GetWeather for each kind calls the service with the new
      // position.
      set {
        _webServiceClient.Longitude = value;

        // Deinitialize validity
        ResetWaitTimes();
      }
    }

    /// <summary>
    /// latitude in geo coord
    /// </summary>
    public double Latitude {
      // Reads through to the client, like Longitude.
      get { return (double)_webServiceClient.Latitude; }

      // Same reset as for Appid and Longitude.
      set {
        _webServiceClient.Latitude = value;

        // Deinitialize validity
        ResetWaitTimes();
      }
    }

    #endregion Public Properties

    #region Private Methods

    /// <summary>
    /// Does a webservice call to service.openweathermap.org and fills fields for current weather
    /// </summary>
    private void ReadWeatherActual() {
      // Runs inside GetWeather's lock. Any exception from either call attempt or from parsing is
      // caught below, setting withActual to false and logging it.
      try {
        if (Trace) {
          LogMfc.Debug("Webservice-call");
        }
        // Initialize web service call
        _webServiceClient.Function = OwmWebServiceClient.Functions.weather;

        // Do webservice call; if first attempt raises exception, give a second chance...
        // ...the second one may also raise exception (bumm!), so this exception goes to
        //    'our' calling function (and makes this undesired end)
        XmlDocument xmldoc = null;
        try {
          // At most two attempts: if the first throws, the second runs straight away with no
          // delay, and its exception goes to the outer catch.
          xmldoc = _webServiceClient.InvokeService();
        }
        catch (Exception) {
          xmldoc = _webServiceClient.InvokeService();
        }
        if (Trace) {
          LogMfc.Debug("Parsing XML");
        }

        // Read-only XML deserialization
        XmlNodeReader reader = new XmlNodeReader(xmldoc.DocumentElement);
        using (reader) {
            cachedActual = (OwmService.Current)(object)serializerActual.Deserialize(reader);
        }
        // Free memory
        xmldoc.RemoveAll();

        if (Trace) {
          LogMfc.Debug("Finished reading weather data for current weather");
        }

        // Fetch values
        this.withActual = cachedActual != null;
      }
      catch (Exception exc) {
        this.withActual = false;
        LogMfc.DebugExc("Reading weather data - failed!", exc);
      }
    }

    /// <summary>
    /// Does a webservice call to service.openweathermap.org and fills fields for 3-hourly forecast weather data for 108 hours
    /// </summary>
    private void ReadForecast() {
      // Same flow as ReadWeatherActual for the 3-hourly forecast: two call attempts,
      // deserialization into cachedForecast, and withForecast telling whether a non-null result
      // arrived.
      try {
        if (Trace) {
          LogMfc.Debug("Webservice-call");
        }
        // Initialize web service call
        _webServiceClient.Function = OwmWebServiceClient.Functions.forecast;

        // Do webservice call; if first attempt raises exception, give a second chance...
        // ...the second one may also raise exception (bumm!), so this exception goes to
        //    'our' calling function (and makes this undesired end)
        XmlDocument xmldoc = null;
        try {
          xmldoc = _webServiceClient.InvokeService();
        }
        catch (Exception) {
          xmldoc = _webServiceClient.InvokeService();
        }
        if (Trace) {
          LogMfc.Debug("Parsing XML");
        }

        // Read-only XML deserialization
        XmlNodeReader reader = new XmlNodeReader(xmldoc.DocumentElement);
        using (reader) {
            // Replaces cachedForecast only when Deserialize returns; a failure keeps the old list.
            cachedForecast = (OwmService.WeatherDataHourly)(object)serializerForecast.Deserialize(reader);
        }
        // Free memory
        xmldoc.RemoveAll();

        if (Trace) {
          LogMfc.Debug("Finished reading weather data for hourly forecast");
        }

        // Fetch values
        withForecast = cachedForecast != null;
      }
      catch (Exception exc) {
        withForecast = false;
        LogMfc.DebugExc("Reading weather data - failed!", exc);
      }
    }

    /// <summary>
    /// Fills cachedForecastDaily from the daily forecast call. Unlike the other Read methods it
    /// takes the static lock itself, keeps no success flag and no wait time, and rethrows after
    /// logging, so the caller sees the failure.
    /// </summary>
    private void ReadForecastDaily() {
      MonitorExt.Enter(_lockObject);
      try {
        if (Trace) {
          LogMfc.Debug("Webservice-call for daily forecast ...");
        }
        // Initialize web service call
        _webServiceClient.Function = OwmWebServiceClient.Functions.daily;

        // Do webservice call; if first attempt raises exception, give a second chance...
        // ...the second one may also raise exception (bumm!), so this exception goes to
        //    'our' calling function (and makes this undesired end)
        XmlDocument xmldoc = null;
        try {
          xmldoc = _webServiceClient.InvokeService();
        }
        catch (Exception) {
          xmldoc = _webServiceClient.InvokeService();
        }
        if (Trace) {
          LogMfc.Debug("Parsing XML...");
        }

        // Read-only deserialisation
        XmlNodeReader reader = new XmlNodeReader(xmldoc.DocumentElement);
        using (reader) {
            cachedForecastDaily = (OwmService.WeatherDataDaily)(object)serializerForecastDaily.Deserialize(reader);
        }
        // Free memory
        xmldoc.RemoveAll();

        if (Trace) {
          LogMfc.Debug("...Finished reading weather data for daily forecast...");
        }
      }
      catch (Exception exc) {
        LogMfc.DebugExc("Reading weather data - failed!", exc);
        // The bare throw keeps the original stack trace; the finally still runs before the
        // exception leaves.
        throw;
      }
      finally {
        // Releases the lock on every path, including the rethrow.
        Monitor.Exit(_lockObject);
      }
    }

    #endregion Private Methods

    #region Public Methods

    /// <summary>
    /// Another type for constructing: calculates the instance to construct
    /// </summary>
    /// <param name="longitude">longitude in degrees (geo coord)</param>
    /// <param name="latitude">latitude in degrees (geo coord)</param>
    /// <param name="appid">appid for openweathermap.org</param>
    /// <returns>one instance for {longitude, latitude, appid}</returns>
    public static OwmService GetInstance(double longitude, double latitude, String appid) {
      // Out-of-range coordinates return null without locking or creating anything, so callers must
      // check the result. Example: latitude 91 gives null, while latitude 90 with longitude -180
      // is accepted.
      if (longitude < -180.0 || longitude > 180.0 || latitude < -90.0 || latitude > 90.0) {
        return null;
      }

      // The lock makes lookup and insertion one step, so two threads asking for the same key
      // cannot both create an object.
      MonitorExt.Enter(_lockObject);
      try {
        // Check for already existent instance
        for (int k = 0; k < _instances.Length; k++) {
          OwmService ws = _instances[k];
          if (ws.Longitude == longitude && ws.Latitude == latitude && ws.Appid == appid) {
            return ws;
          }
        }

        // Make a bigger array and create a new instance at the end of array
        OwmService[] newInstances = new OwmService[_instances.Length + 1];
        for (int k = 0; k < _instances.Length; k++) {
          newInstances[k] = _instances[k];
          _instances[k] = null;
        }
        OwmService ret = new OwmService(longitude, latitude, appid);
        newInstances[_instances.Length] = ret;
        _instances = newInstances;
        return ret;
      }
      finally {
        Monitor.Exit(_lockObject);
      }
    }

    /// <summary>
    /// Changed WebService setting -> resets wait times (no wait until next invoke at web service)
    /// </summary>
    public void ResetWaitTimes() {
      // DateTime.MinValue is earlier than any UtcNow, so the next GetWeather call for each kind
      // goes to the service.
      waitUntilActual = DateTime.MinValue;
      waitUntilForecast = DateTime.MinValue;
      waitUntilForecastDaily = DateTime.MinValue;
    }

    /// <summary>
    /// Get values of current weather data from web service
    /// </summary>
    /// <param name="inHours">hour (0..107)</param>
    /// <param name="value">gets values</param>
    public void GetWeather(int inHours, OwmWeatherValues value) {
      // Holds the static lock for the whole method, so refresh and copy never interleave across
      // any instances; a slow service call blocks every other caller. The value object is only
      // written here, never read.
      MonitorExt.Enter(_lockObject);
      try {
        // Hour 0 means current weather and 1 to 107 the forecast; any other hour gets
        // arrayIndexOutOfBounds in every field that forgotValues sets.
        if (inHours == 0) {
          // Until the wait time has passed, the cache is reused without a call.
          if (DateTime.UtcNow > waitUntilActual) {
            ReadWeatherActual();
            // Success schedules the next read 1 min 58 s later, failure 1 min later: a successful
            // read at time t blocks calls until t+1:58, a failed one until t+1:00.
            if (withActual) waitUntilActual = DateTime.UtcNow.AddMinutes(2).AddSeconds(-2); // will reverify after 2 minutes
            else waitUntilActual = DateTime.UtcNow.AddMinutes(1);   // delay: next try in 1 minutes
          }
          // IsOnline reflects the last read, but the data below comes from the cache. After a
          // failure, IsOnline can be false while values from an earlier read are still copied.
          value.IsOnline = withActual;
          if (cachedActual != null) {
            // Sunrise and sunset are written only when present; otherwise the object keeps its
            // earlier values, since forgotValues does not touch them either.
            if (cachedActual.City != null && cachedActual.City.Sun != null) {
              value.SunRise = cachedActual.City.Sun.Rise;
              value.SunSet = cachedActual.City.Sun.Set;
            }
            // Each group falls back to NullReasons.unfamiliar on its own when its element was
            // missing from the XML, so one absent element does not void the others.
            if (cachedActual.Wind == null) {
              value.WindDirect = NullReasons.unfamiliar;
              value.WindSpeed = NullReasons.unfamiliar;
            }
            else {
              // Both wind elements supply the number from their inherited 'value' attribute.
              value.WindDirect = cachedActual.Wind.Direction.Value;
              value.WindSpeed = cachedActual.Wind.Speed.Value;
            }
            if (cachedActual.Weather == null) {
              value.WeatherId = NullReasons.unfamiliar;
            }
            else {
              // WeatherId takes the 'number' attribute of the weather element.
              value.WeatherId = cachedActual.Weather.Number;
            }
            if (cachedActual.Temperature == null) {
              value.TempMin = NullReasons.unfamiliar;
              value.TempMax = NullReasons.unfamiliar;
              value.TempCur = NullReasons.unfamiliar;
            }
            else {
              value.TempMin = cachedActual.Temperature.Min;
              value.TempMax = cachedActual.Temperature.Max;
              value.TempCur = cachedActual.Temperature.Value;
            }
            if (cachedActual.Pressure == null) {
              value.Pressure = NullReasons.unfamiliar;
            }
            else {
              value.Pressure = cachedActual.Pressure.Value;
            }
            // No precipitation element, a value of 0, or an empty mode all give 0 mm for both rain
            // and snow rather than unfamiliar.
            if (cachedActual.Precipitation == null || cachedActual.Precipitation.Value == 0 || cachedActual.Precipitation.RainSnowNo == String.Empty) {
              value.SnowMm = 0;
              value.RainMm = 0;
            }
            else {
              // The mode is compared with the texts Builder.__ returns for the rain and snow
              // states: rain fills RainMm and zeroes SnowMm, and snow does the reverse.
              if (cachedActual.Precipitation.RainSnowNo == Builder.__(Internationalization.Weatherstate_rain)) {
                value.SnowMm = 0;
                value.RainMm = cachedActual.Precipitation.Value;
              }
              else if (cachedActual.Precipitation.RainSnowNo == Builder.__(Internationalization.Weatherstate_snow)) {
                value.RainMm = 0;
                value.SnowMm = cachedActual.Precipitation.Value;
              }
            }
            if (cachedActual.Humidity == null) {
              value.Humidity = NullReasons.unfamiliar;
            }
            else {
              value.Humidity = cachedActual.Humidity.Value;
            }
            if (cachedActual.Clouds == null) {
              value.Clouds = NullReasons.unfamiliar;
            }
            else {
              // Current clouds come from the 'value' attribute, while the forecast reads the 'all'
              // attribute of its Clouds element.
              value.Clouds = cachedActual.Clouds.Value;
            }
          }
          else {
            // A null cache means no read has filled it yet, or the last deserialization gave null;
            // every data field is then marked webserviceError.
            forgotValues(value, NullReasons.webserviceError);
          }
        }
        else if (inHours > 0 && inHours < 108) {
          // Forecast entries are three hours apart, so the hour is integer-divided by 3: hours 1
          // and 2 give index 0, hour 7 gives 2, and hour 107 gives 35.
          int inHourIndex = inHours / 3;
          if (DateTime.UtcNow > waitUntilForecast) {
            ReadForecast();
            // The forecast refreshes less often: 5 min 57 s after success, 1 min after failure.
            if (withForecast) waitUntilForecast = DateTime.UtcNow.AddMinutes(6).AddSeconds(-3); // will reverify after 6 minutes
            else waitUntilForecast = DateTime.UtcNow.AddMinutes(1);    // delay: next try in 1 minutes
          }
          value.IsOnline = withForecast;
          if (cachedForecast != null) {
            // Here sun data comes from the weatherdata root, not from a city element.
            if (cachedForecast.Sun != null) {
              value.SunRise = cachedForecast.Sun.Rise;
              value.SunSet = cachedForecast.Sun.Set;
            }
            // The returned list may hold fewer entries than the index needs. Then every field is
            // marked arrayIndexOutOfBounds, and the early return still runs the finally that
            // releases the lock.
            if (inHourIndex >= cachedForecast.Forecast.Length) {
              forgotValues(value, NullReasons.arrayIndexOutOfBounds);
              return;
            }
            // The entry is picked by its position in the list; its From and To times are not
            // checked against the requested hour.
            ForecastHourly forecHour = cachedForecast.Forecast[inHourIndex];
            // Same per-group fallback to unfamiliar as for current weather.
            if (forecHour.WindDirection == null) {
              value.WindDirect = NullReasons.unfamiliar;
            }
            else {
              value.WindDirect = forecHour.WindDirection.Deg;
            }
            if (forecHour.WindSpeed == null) {
              value.WindSpeed = NullReasons.unfamiliar;
            }
            else {
              value.WindSpeed = forecHour.WindSpeed.Mps;
            }
            if (forecHour.Symbol == null) {
              value.WeatherId = NullReasons.unfamiliar;
            }
            else {
              value.WeatherId = forecHour.Symbol.Number;
            }
            if (forecHour.Temperature == null) {
              value.TempMin = NullReasons.unfamiliar;
              value.TempMax = NullReasons.unfamiliar;
              value.TempCur = NullReasons.unfamiliar;
            }
            else {
              value.TempMin = forecHour.Temperature.Min;
              value.TempMax = forecHour.Temperature.Max;
              value.TempCur = forecHour.Temperature.Value;
            }
            if (forecHour.Pressure == null) {
              value.Pressure = NullReasons.unfamiliar;
            }
            else {
              value.Pressure = forecHour.Pressure.Value;
            }
            // Same zero rule as for current weather, but the kind comes from the forecast's 'type'
            // attribute.
            if (forecHour.Precipitation == null || forecHour.Precipitation.Value == 0 || forecHour.Precipitation.RainSnowNo == String.Empty) {
              value.SnowMm = 0;
              value.RainMm = 0;
            }
            else {
              // Same rain and snow split as for current weather, with the same Builder.__ texts.
              if (forecHour.Precipitation.RainSnowNo == Builder.__(Internationalization.Weatherstate_rain)) {
                value.SnowMm = 0;
                value.RainMm = forecHour.Precipitation.Value;
              }
              else if (forecHour.Precipitation.RainSnowNo == Builder.__(Internationalization.Weatherstate_snow)) {
                value.RainMm = 0;
                value.SnowMm = forecHour.Precipitation.Value;
              }
            }
            if (forecHour.Humidity == null) {
              value.Humidity = NullReasons.unfamiliar;
            }
            else {
              value.Humidity = forecHour.Humidity.Value;
            }
            if (forecHour.Clouds == null) {
              value.Clouds = NullReasons.unfamiliar;
            }
            else {
              // The forecast cloud figure is the 'all' attribute.
              value.Clouds = forecHour.Clouds.All;
            }
          }
          else {
            forgotValues(value, NullReasons.webserviceError);
          }
        }
        else {
          // Reached without any service call and without touching IsOnline.
          forgotValues(value, NullReasons.arrayIndexOutOfBounds);
        }
      }
      finally {
        Monitor.Exit(_lockObject);
      }
    }

    /// <summary>
    /// Writes one reason into every data field, so the caller can tell why values are missing;
    /// IsOnline, SunRise and SunSet keep their earlier values.
    /// </summary>
    private static void forgotValues(OwmWeatherValues value, NullReasons reason) {
      value.WindDirect = reason;
      value.WindSpeed = reason;
      value.WeatherId = reason;
      value.TempMin = reason;
      value.TempMax = reason;
      value.TempCur = reason;
      value.Pressure = reason;
      value.Humidity = reason;
      value.Clouds = reason;
      value.SnowMm = reason;
      value.RainMm = reason;
    }

    #endregion Public Methods

    #region Internal Classes

    /// <summary>
    /// Registry that GetInstance searches and grows; it is accessed only under _lockObject.
    /// </summary>
    private static OwmService[] _instances = new OwmService[0];
    /// <summary>
    /// One lock for the whole class: GetInstance, GetWeather and ReadForecastDaily all take it, so
    /// calls on different instances also wait for each other.
    /// </summary>
    private static readonly TraceLockObject _lockObject = new TraceLockObject(Builder.__(Internationalization.Api_invoke));

    #endregion Internal Classes

    #region Nested Types

    /// <summary>
    /// Base for a city element: 'name' and 'id' attributes, 'coord' and 'country' child elements.
    /// </summary>
    public class City {

      #region Public Constructors

      public City() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("name")]
      public string Name { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("id")]
      public int Id { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("coord")]
      public Coord Coord { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("country")]
      public string Country { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Forecast clouds element; GetWeather copies its 'all' attribute.
    /// </summary>
    public class Clouds {

      #region Public Constructors

      public Clouds() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("all")]
      public int All { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Position from the 'lat' and 'lon' attributes of a coord element.
    /// </summary>
    public class Coord {

      #region Public Constructors

      public Coord() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("lat")]
      public double Latitude { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("lon")]
      public double Longitude { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Root of the current-weather XML. A child element missing from the response leaves its
    /// property null, which GetWeather turns into NullReasons.unfamiliar.
    /// </summary>
    [System.SerializableAttribute()]
    [XmlRootAttribute("current")]
    public class Current {

      #region Public Constructors

      public Current() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlElementAttribute("city")]
      public CurrentCity City { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("temperature")]
      public TemperatureHourly Temperature { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("humidity")]
      public ValueUnit Humidity { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("pressure")]
      public ValueUnit Pressure { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("wind")]
      public Wind Wind { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("clouds")]
      public ValueName Clouds { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("visibility")]
      public ValueAttr Visibility { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("precipitation")]
      public CurrentPrecipitation Precipitation { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("weather")]
      public Weather Weather { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Adds the sun element, the source of SunRise and SunSet for current weather.
    /// </summary>
    public class CurrentCity : City {

      #region Public Constructors

      public CurrentCity() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlElementAttribute("sun")]
      public Sun Sun { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Amount from the inherited 'value' attribute; rain or snow kind from the 'mode' attribute.
    /// </summary>
    public class CurrentPrecipitation : ValueAttr {

      #region Public Constructors

      public CurrentPrecipitation() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("mode")]
      public string RainSnowNo { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Wind direction: the inherited 'value' attribute, used as WindDirect, plus a 'code'
    /// attribute.
    /// </summary>
    public class Direction : ValueName {

      #region Public Constructors

      public Direction() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("code")]
      public string Code { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Child elements shared by hourly and daily forecast entries; the derived classes add their
    /// own time attributes and temperature shape.
    /// </summary>
    public class ForecastBase {

      #region Public Constructors

      public ForecastBase() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlElementAttribute("symbol")]
      public Symbol Symbol { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("precipitation")]
      public ForecastPrecipitation Precipitation { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("windDirection")]
      public WindDirection WindDirection { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("windSpeed")]
      public WindSpeed WindSpeed { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("pressure")]
      public ValueUnit Pressure { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("humidity")]
      public ValueUnit Humidity { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("clouds")]
      public Clouds Clouds { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Daily entry: a 'day' attribute and a temperature element with day, min, max and part-of-day
    /// values.
    /// </summary>
    public class ForecastDaily : ForecastBase {

      #region Public Constructors

      public ForecastDaily() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("day")]
      public System.DateTime Day { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("temperature")]
      public TemperatureDaily Temperature { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// One 'time' entry of the hourly list, with 'from' and 'to' attributes read as DateTime.
    /// </summary>
    public class ForecastHourly : ForecastBase {

      #region Public Constructors

      public ForecastHourly() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("from")]
      public System.DateTime From { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("to")]
      public System.DateTime To { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("temperature")]
      public TemperatureHourly Temperature { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Forecast precipitation: amount in 'value', kind in 'type' rather than 'mode' as in current
    /// weather, plus 'unit'.
    /// </summary>
    public class ForecastPrecipitation : ValueAttr {

      #region Public Constructors

      public ForecastPrecipitation() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("unit")]
      public string Unit { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("type")]
      public string RainSnowNo { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Attributes of the location element nested inside Location.
    /// </summary>
    public class GeoLocation {

      #region Public Constructors

      public GeoLocation() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("altitude")]
      public double Altitude { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("latitude")]
      public double Latitude { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("longitude")]
      public double Longitude { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("geobaseid")]
      public int Geobaseid { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// A single 'value' attribute read as DateTime.
    /// </summary>
    public class LastUpdate {

      #region Public Constructors

      public LastUpdate() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("value")]
      public System.DateTime Value { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Location block of forecast responses: name and country are child elements here, unlike City,
    /// where name is an attribute.
    /// </summary>
    public class Location {

      #region Public Constructors

      public Location() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlElementAttribute("name")]
      public string Name { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("country")]
      public string Country { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("location")]
      public GeoLocation GeoLoc { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// A 'nextupdate' child element read as DateTime.
    /// </summary>
    public class Meta {

      #region Public Constructors

      public Meta() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlElementAttribute("nextupdate")]
      public System.DateTime Nextupdate { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// 'rise' and 'set' attributes read as DateTime, copied to SunRise and SunSet.
    /// </summary>
    public class Sun {

      #region Public Constructors

      public Sun() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("set")]
      public System.DateTime Set { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("rise")]
      public System.DateTime Rise { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Forecast weather code from 'number' as int; current weather reads Weather.Number as double
    /// instead.
    /// </summary>
    public class Symbol {

      #region Public Constructors

      public Symbol() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("number")]
      public int Number { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Daily temperatures; GetWeather does not map these onto OwmWeatherValues.
    /// </summary>
    public class TemperatureDaily {

      #region Public Constructors

      public TemperatureDaily() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("day")]
      public double Day { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("min")]
      public double Min { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("max")]
      public double Max { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("morn")]
      public double Morn { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("eve")]
      public double Eve { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("night")]
      public double Night { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Used by current weather and hourly forecast alike: 'value' becomes TempCur, with 'min',
    /// 'max' and 'unit' beside it.
    /// </summary>
    public class TemperatureHourly {

      #region Public Constructors

      public TemperatureHourly() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("value")]
      public double Value { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("min")]
      public double Min { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("max")]
      public double Max { get; set; }

      [System.Xml.Serialization.XmlAttributeAttribute("unit")]
      public string Unit { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Base for elements carrying a numeric 'value' attribute; derived classes add unit, code, mode
    /// or type.
    /// </summary>
    public class ValueAttr {

      #region Public Constructors

      public ValueAttr() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("value")]
      public double Value { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Adds nothing to ValueAttr; only 'value' is read.
    /// </summary>
    public class ValueName : ValueAttr {

      #region Public Constructors

      public ValueName() {
      }

      #endregion Public Constructors
    }

    /// <summary>
    /// Adds the 'unit' attribute; used for humidity and pressure.
    /// </summary>
    public class ValueUnit : ValueAttr {

      #region Public Constructors

      public ValueUnit() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("unit")]
      public string Unit { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Current weather code from 'number', read as double.
    /// </summary>
    public class Weather {

      #region Public Constructors

      public Weather() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("number")]
      public double Number { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Root for daily forecasts. It shares the 'weatherdata' root name with WeatherDataHourly, so
    /// the resulting class depends only on which serializer is used. Entries are 'time' elements
    /// inside a 'forecast' wrapper.
    /// </summary>
    [System.SerializableAttribute()]
    [XmlRootAttribute("weatherdata")]
    public class WeatherDataDaily {

      #region Public Constructors

      public WeatherDataDaily() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlElementAttribute("location")]
      public Location Location { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("sun")]
      public Sun Sun { get; set; }

      [System.Xml.Serialization.XmlArrayAttribute("forecast")]
      [XmlArrayItem(typeof(ForecastDaily), ElementName = "time")]
      public ForecastDaily[] Forecast { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Root for the 3-hourly forecast; GetWeather indexes its 'time' entries in steps of three
    /// hours.
    /// </summary>
    [System.SerializableAttribute()]
    [XmlRootAttribute("weatherdata")]
    public class WeatherDataHourly {

      #region Public Constructors

      public WeatherDataHourly() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlElementAttribute("location")]
      public Location Location { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("sun")]
      public Sun Sun { get; set; }

      [System.Xml.Serialization.XmlArrayAttribute("forecast")]
      [XmlArrayItem(typeof(ForecastHourly), ElementName = "time")]
      public ForecastHourly[] Forecast { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// Current wind: 'speed' and 'direction' child elements, each carrying a 'value' attribute.
    /// </summary>
    public class Wind {

      #region Public Constructors

      public Wind() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlElementAttribute("speed")]
      public ValueName Speed { get; set; }

      [System.Xml.Serialization.XmlElementAttribute("direction")]
      public Direction Direction { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// 'deg' attribute, copied as WindDirect for forecast hours.
    /// </summary>
    public class WindDirection {

      #region Public Constructors

      public WindDirection() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("deg")]
      public double Deg { get; set; }

      #endregion Public Properties
    }

    /// <summary>
    /// 'mps' attribute, copied as WindSpeed for forecast hours.
    /// </summary>
    public class WindSpeed {

      #region Public Constructors

      public WindSpeed() {
      }

      #endregion Public Constructors

      #region Public Properties

      [System.Xml.Serialization.XmlAttributeAttribute("mps")]
      public double Mps { get; set; }

      #endregion Public Properties
    }

    #endregion Nested Types
  }
}
