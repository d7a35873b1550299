// Stand-in for the OpenWeatherMap API 2.5 that OwmWebServiceClient downloads (weather, forecast,
// forecast/daily with mode=xml): an HTTP server on 127.0.0.1 that answers from the weather it holds
// (set by the test), in the XML layout of that API. Like the real service it needs an appid and gives
// temperatures in kelvin unless units=metric/imperial is asked. Point OwmWebServiceClient.UrlHead at Url.
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Stubs
{
    public sealed class OwmServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public double TemperatureCelsius = 20, Humidity = 50, Pressure = 1013, WindSpeed = 3, WindDeg = 180, Clouds = 20, Rain, Snow;
        public int Requests;
        public string LastQuery;
        public readonly string Url;

        public OwmServer(int port)
        {
            Url = "http://127.0.0.1:" + port + "/data/2.5/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref Requests);
                LastQuery = c.Request.Url.PathAndQuery;
                var q = c.Request.QueryString;
                string path = c.Request.Url.AbsolutePath.TrimEnd('/');
                XElement answer = null;
                int status = 200;
                if (string.IsNullOrEmpty(q["appid"]))
                    status = 401;
                else if (q["lat"] == null && q["q"] == null)
                    status = 400;
                else if (path.EndsWith("/forecast/daily"))
                    answer = Forecast(q, true);
                else if (path.EndsWith("/forecast"))
                    answer = Forecast(q, false);
                else if (path.EndsWith("/weather"))
                    answer = Current(q);
                else
                    status = 404;
                byte[] body = Encoding.UTF8.GetBytes(answer == null ? "<error/>" : answer.ToString());
                c.Response.StatusCode = status;
                c.Response.ContentType = "text/xml; charset=utf-8";
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        private static string F(double v) { return v.ToString(CultureInfo.InvariantCulture); }

        private static string D(DateTime t) { return t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }

        private string Temp(System.Collections.Specialized.NameValueCollection q, double celsius)
        {
            if (q["units"] == "metric") return F(celsius);
            if (q["units"] == "imperial") return F(celsius * 9 / 5 + 32);
            return F(Math.Round(celsius + 273.15, 2));
        }

        private string Unit(System.Collections.Specialized.NameValueCollection q)
        {
            return q["units"] == "metric" ? "celsius" : q["units"] == "imperial" ? "fahrenheit" : "kelvin";
        }

        private XElement Precipitation(bool forecast)
        {
            double v = Snow > 0 ? Snow : Rain;
            if (v <= 0) return new XElement("precipitation", new XAttribute("mode", "no"));
            string kind = Snow > 0 ? "snow" : "rain";
            return forecast
                ? new XElement("precipitation", new XAttribute("unit", "3h"), new XAttribute("value", F(v)), new XAttribute("type", kind))
                : new XElement("precipitation", new XAttribute("value", F(v)), new XAttribute("mode", kind));
        }

        private XElement City(System.Collections.Specialized.NameValueCollection q, string name)
        {
            return new XElement(name, new XAttribute("id", 0), new XAttribute("name", q["q"] ?? string.Empty),
                new XElement("coord", new XAttribute("lon", q["lon"] ?? "0"), new XAttribute("lat", q["lat"] ?? "0")),
                new XElement("country", string.Empty),
                new XElement("sun", new XAttribute("rise", D(DateTime.UtcNow.Date.AddHours(6))), new XAttribute("set", D(DateTime.UtcNow.Date.AddHours(18)))));
        }

        private XElement Current(System.Collections.Specialized.NameValueCollection q)
        {
            return new XElement("current",
                City(q, "city"),
                new XElement("temperature", new XAttribute("value", Temp(q, TemperatureCelsius)), new XAttribute("min", Temp(q, TemperatureCelsius)), new XAttribute("max", Temp(q, TemperatureCelsius)), new XAttribute("unit", Unit(q))),
                new XElement("humidity", new XAttribute("value", F(Humidity)), new XAttribute("unit", "%")),
                new XElement("pressure", new XAttribute("value", F(Pressure)), new XAttribute("unit", "hPa")),
                new XElement("wind", new XElement("speed", new XAttribute("value", F(WindSpeed))), new XElement("direction", new XAttribute("value", F(WindDeg)))),
                new XElement("clouds", new XAttribute("value", F(Clouds))),
                new XElement("visibility", new XAttribute("value", 10000)),
                Precipitation(false),
                new XElement("weather", new XAttribute("number", Snow > 0 ? 600 : Rain > 0 ? 500 : Clouds > 50 ? 803 : 800)),
                new XElement("lastupdate", new XAttribute("value", D(DateTime.UtcNow))));
        }

        private XElement Forecast(System.Collections.Specialized.NameValueCollection q, bool daily)
        {
            int count = daily ? (int.TryParse(q["cnt"], out int cnt) ? cnt : 7) : 40;
            XElement forecast = new XElement("forecast");
            DateTime start = daily ? DateTime.UtcNow.Date : DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour / 3 * 3);
            for (int i = 0; i < count; i++)
            {
                XElement time = daily
                    ? new XElement("time", new XAttribute("day", start.AddDays(i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                        new XElement("temperature", new XAttribute("day", Temp(q, TemperatureCelsius)), new XAttribute("min", Temp(q, TemperatureCelsius)), new XAttribute("max", Temp(q, TemperatureCelsius)),
                            new XAttribute("night", Temp(q, TemperatureCelsius)), new XAttribute("eve", Temp(q, TemperatureCelsius)), new XAttribute("morn", Temp(q, TemperatureCelsius))))
                    : new XElement("time", new XAttribute("from", D(start.AddHours(3 * i))), new XAttribute("to", D(start.AddHours(3 * i + 3))),
                        new XElement("temperature", new XAttribute("unit", Unit(q)), new XAttribute("value", Temp(q, TemperatureCelsius)), new XAttribute("min", Temp(q, TemperatureCelsius)), new XAttribute("max", Temp(q, TemperatureCelsius))));
                time.Add(new XElement("symbol", new XAttribute("number", Snow > 0 ? 600 : Rain > 0 ? 500 : 800)),
                    Precipitation(true),
                    new XElement("windDirection", new XAttribute("deg", F(WindDeg))),
                    new XElement("windSpeed", new XAttribute("mps", F(WindSpeed))),
                    new XElement("pressure", new XAttribute("unit", "hPa"), new XAttribute("value", F(Pressure))),
                    new XElement("humidity", new XAttribute("value", F(Humidity)), new XAttribute("unit", "%")),
                    new XElement("clouds", new XAttribute("all", F(Clouds))));
                forecast.Add(time);
            }
            return new XElement("weatherdata",
                new XElement("location", new XElement("name", q["q"] ?? string.Empty), new XElement("country", string.Empty),
                    new XElement("location", new XAttribute("altitude", 0), new XAttribute("latitude", q["lat"] ?? "0"), new XAttribute("longitude", q["lon"] ?? "0"), new XAttribute("geobaseid", 0))),
                new XElement("sun", new XAttribute("rise", D(start.AddHours(6))), new XAttribute("set", D(start.AddHours(18)))),
                forecast);
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
