/*
 * Builds an OpenWeatherMap request from the client's settings, downloads the XML reply and parses
 * it into an XmlDocument. The Functions value picks the URL path, the location comes from
 * coordinates or a city name, and fixed parameters ask for XML in metric units. InvokeService
 * holds a per-client lock for the whole request, so concurrent calls on one client run one after
 * another. BeginInvokeService runs the same method through a delegate asynchronous call. Download
 * failures are logged and then surface as an XML parse error, which is logged again and rethrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Lorralor.Assemble.Model.Compatibility;
namespace Lorralor.Assemble.Model.Communication.OpenWeaterMap
{
    /// <summary>
    /// 服务实现
    /// </summary>
    public class OwmWebServiceClient
    {
        /// <summary>
        /// 跟踪客户端信息调试
        /// </summary>
        private bool _trace;

        /// <summary>
        /// 接口函数类型枚举: weather、forecast、daily
        /// </summary>
        private Functions _function;

        /// <summary>
        /// 结果返回语言枚举: en ru it es uk de pt ro pl fi nl fr bg sv tr hr ca 
        /// </summary>
        private Languages _language;

        /// <summary>
        /// APIID
        /// </summary>
        private string _appid;

        /// <summary>
        /// 城市Id编码(WeatherCityCodeListFull.xls)(上海:1796231,杭州:1808926,苏州:1765739)
        /// </summary>
        private int? _cityId;

        /// <summary>
        /// 城市经度
        /// </summary>
        private double? _longitude;

        /// <summary>
        /// 城市纬度
        /// </summary>
        private double? _latitude;

        /// <summary>
        /// 城市名称
        /// </summary>
        private string _cityName;

        /// <summary>
        /// 国家名称
        /// </summary>
        private string _country;

        /// <summary>
        /// 获取未来天气预报天数
        /// </summary>
        private int _dailyForecastDays;

        /// <summary>
        /// Lock held by InvokeService for the whole request; it also guards the shared _apiXmlMain
        /// below.
        /// </summary>
        private readonly TraceLockObject _syncObj = new TraceLockObject("♐♊SyncObj");

        /// <summary>
        /// One document per client, reloaded by every InvokeService call; each caller receives this
        /// same instance, so a later call overwrites what an earlier caller holds.
        /// </summary>
        private readonly XmlDocument _apiXmlMain = new XmlDocument();

        /// <summary>
        /// Base URL of the API; a setting, so a run can point it at a local server.
        /// </summary>
        public static string UrlHead = "http://api.openweathermap.org/data/2.5/";

        /// <summary>
        /// Copied from the static UrlHead when the client is constructed, so changing UrlHead
        /// afterwards only affects clients created later.
        /// </summary>
        private readonly string _urlHead = UrlHead;

        public OwmWebServiceClient()
        {
            // Default of seven days, sent as the cnt parameter only for the daily function.
            DailyForecastDays = 7;
        }

        /// <summary>
        /// 跟踪客户端信息调试
        /// </summary>
        public bool Trace
        {
            get { return _trace; }
            set { _trace = value; }
        }

        /// <summary>
        /// 接口函数类型枚举: weather、forecast、daily
        /// </summary>
        public Functions Function
        {
            get { return _function; }
            set { _function = value; }
        }

        /// <summary>
        /// 结果返回语言枚举: en ru it es uk de pt ro pl fi nl fr bg sv tr hr ca 
        /// </summary>
        public Languages Language
        {
            get { return _language; }
            set { _language = value; }
        }

        /// <summary>
        /// APIID
        /// </summary>
        public string Appid
        {
            get { return _appid; }
            set { _appid = value; }
        }

        /// <summary>
        /// 城市Id编码(WeatherCityCodeListFull.xls)(上海:1796231,杭州:1808926,苏州:1765739)
        /// </summary>
        public int? CityId
        {
            get { return _cityId; }
            set { _cityId = value; }
        }

        /// <summary>
        /// 城市经度
        /// </summary>
        public double? Longitude
        {
            get { return _longitude; }
            set { _longitude = value; }
        }

        /// <summary>
        /// 城市纬度
        /// </summary>
        public double? Latitude
        {
            get { return _latitude; }
            set { _latitude = value; }
        }

        /// <summary>
        /// 城市名称
        /// </summary>
        public string CityName
        {
            get { return _cityName; }
            set { _cityName = value; }
        }

        /// <summary>
        /// 国家名称
        /// </summary>
        public string Country
        {
            get { return _country; }
            set { _country = value; }
        }

        /// <summary>
        /// 获取未来天气预报天数
        /// </summary>
        public int DailyForecastDays
        {
            get { return _dailyForecastDays; }
            set { _dailyForecastDays = value; }
        }

        public delegate XmlDocument DelegateInvokeService();

        public void BeginInvokeService(AsyncCallback InvokeCompleted)
        {
            // No state object is passed, so the callback must recover the delegate from the
            // IAsyncResult and call EndInvoke to get the document or the exception.
            new DelegateInvokeService(InvokeService).BeginInvoke(InvokeCompleted, null);
        }

        /// <summary>
        /// 为了实现点播，下载XML文档
        /// </summary>
        public XmlDocument InvokeService()
        {
            // The finally below releases this with Monitor.Exit on every exit path, including the
            // rethrow.
            MonitorExt.Enter(_syncObj);
            try
            {
                using (var webClient = new WebClientWithTimeout())
                {
                    webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    var urlSb = new StringBuilder(_urlHead);
                    // Daily forecasts live under a forecast/ sub-path: with the default base,
                    // daily gives data/2.5/forecast/daily, while weather and forecast give
                    // data/2.5/weather and data/2.5/forecast.
                    if (Function == Functions.daily) urlSb.Append("forecast/");
                    urlSb.Append(Function.ToString());
                    //url追加城市查询参数,相信经纬度为more precise
                    if (Longitude != null && Latitude != null)
                    {
                        // Invariant culture keeps a dot as the decimal separator, e.g. 31.23
                        // rather than 31,23 on a comma locale.
                        webClient.QueryString.Add("lat", Latitude.Value.ToString(CultureInfo.InvariantCulture));
                        webClient.QueryString.Add("lon", Longitude.Value.ToString(CultureInfo.InvariantCulture));
                    }
                    else if (!string.IsNullOrWhiteSpace(CityName))
                    {
                        // Without a country the name alone is sent, e.g. q=London; with one it
                        // becomes q=London,GB.
                        if (string.IsNullOrWhiteSpace(Country))
                        {
                            webClient.QueryString.Add("q", CityName);
                        }
                        else
                        {
                            webClient.QueryString.Add("q", CityName + "," + Country);
                        }
                    }
                    else
                    {
                        // Thrown when neither a full coordinate pair nor a non-blank city name is
                        // set; the outer catch logs and rethrows it, and the finally still
                        // releases the lock.
                        throw new ArgumentNullException("OwmWsImplicitClient.CityName");
                    }
                    //Daily追加参数
                    if (Function == Functions.daily)
                    {
                        // cnt=7 by default; weather and forecast requests never carry it.
                        webClient.QueryString.Add("cnt", DailyForecastDays.ToString());
                    }
                    // The enum member name is sent verbatim, e.g. lang=de.
                    webClient.QueryString.Add("lang", Language.ToString());
                    if (!string.IsNullOrWhiteSpace(Appid))
                    {
                        webClient.QueryString.Add("appid", Appid);
                    }
                    // The reply must be XML because LoadXml below parses it.
                    webClient.QueryString.Add("mode", "xml");
                    webClient.QueryString.Add("units", "metric");
                    webClient.QueryString.Add("myid", "Ichthyosaur");
                    // url path
                    string url = urlSb.ToString();

                    if (Trace)
                    {
                        // Builds key=value pairs for the log with the appid value replaced by ***,
                        // so the key never reaches the debug log.
                        var parasStr = string.Join("&", webClient.QueryString.Cast<string>().Select(k =>
                            webClient.QueryString[k] is string ? string.Equals(k, "appid", StringComparison.OrdinalIgnoreCase) ? k + "=***" : k + "=" + webClient.QueryString[k] : null));
                        string requestStr = url + "?" + parasStr;
                        LogMfc.Debug("InvokeService invoke start : " + requestStr);
                    }
                    string resultStr = string.Empty;
                    try
                    {
                        // WebClient appends the QueryString collection to this base URL, so url
                        // itself carries no parameters.
                        resultStr = webClient.DownloadString(url);
                    }
                    catch (Exception ex)
                    {
                        var parasStr = string.Join("&", webClient.QueryString.Cast<string>().Select(k =>
                            webClient.QueryString[k] is string ? string.Equals(k, "appid", StringComparison.OrdinalIgnoreCase) ? k + "=***" : k + "=" + webClient.QueryString[k] : null));
                        string requestStr = url + "?" + parasStr;
                        LogMfc.DebugExc("InvokeService invoke start error : " + requestStr, ex);
                    }
                    if (Trace)
                    {
                        LogMfc.Debug("InvokeService invoke resultStr : \r\n" + resultStr);
                    }
                    // Replaces the content of the shared document; a reply that is not well-formed
                    // XML throws here and is logged and rethrown by the outer catch.
                    _apiXmlMain.LoadXml(resultStr);

                    return _apiXmlMain;
                }
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("InvokeService invoke error.", ex);
                // A bare throw keeps the original exception, so callers see ArgumentNullException
                // or XmlException unchanged.
                throw;
            }
            finally
            {
                Monitor.Exit(_syncObj);
            }
        }

        public class Parameter
        {
            private string _name;
            private string _value;

            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }

            public string Value
            {
                get { return _value; }
                set { _value = value; }
            }
        }

        /// <summary>
        /// 接口函数类型枚举
        /// </summary>
        public enum Functions
        {
            /// <summary>
            /// Member names double as URL path segments, so renaming a member changes the endpoint
            /// requested.
            /// </summary>
            weather,
            forecast,
            daily
        }

        /// <summary>
        /// 结果返回语言枚举: en ru it es uk de pt ro pl fi nl fr bg sv tr hr ca 
        /// </summary>
        public enum Languages
        {
            /// <summary>
            /// Member names are sent as the lang value, so renaming one changes what the service
            /// receives.
            /// </summary>
            en,
            ru,
            it,
            es,
            uk,
            de,
            pt,
            ro,
            pl,
            fi,
            nl,
            fr,
            bg,
            sv,
            tr,
            hr,
            ca
        }

        /// <summary>
        /// 指示天气类型枚举
        /// </summary>
        public enum Precipitations
        {
            no,
            rain,
            snow
        }
    }

    /// <summary>
    /// 附属于OWM.WebServiceClient.cs之后的网途
    /// </summary>
    public class WebClientWithTimeout : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var wr = base.GetWebRequest(address);
            // 100000 ms is 100 seconds, applied to every request this client creates, including
            // DownloadString.
            wr.Timeout = 100000; // timeout in milliseconds (ms)
            return wr;
        }

    }
}
