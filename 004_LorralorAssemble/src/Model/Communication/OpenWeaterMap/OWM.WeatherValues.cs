/*
 * Holds one set of weather readings as public fields: an online flag, sunrise and sunset times,
 * and DoubleN values for temperature, humidity, pressure, wind, clouds, weather id, rain and snow.
 */
using System;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication.OpenWeaterMap
{
    /// <summary>
    /// 天气数据
    /// </summary>
    public class OwmWeatherValues
    {
        public bool IsOnline;
        public DateTime SunRise;
        public DateTime SunSet;
        public DoubleN TempCur;
        public DoubleN TempMin;
        public DoubleN TempMax;
        public DoubleN Humidity;
        public DoubleN Pressure;
        public DoubleN WindSpeed;
        public DoubleN WindDirect;
        public DoubleN Clouds;
        public DoubleN WeatherId;
        public DoubleN RainMm;
        public DoubleN SnowMm;
    }
}
