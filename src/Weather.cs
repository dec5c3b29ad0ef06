/*
 * Plain data for weather: daily forecasts, and a city with its location, current reading, daily
 * and hourly lists, and error text.
 */
using System;
using System.Collections.Generic;

namespace Norvetra {
    public class WeatherDay {
        public string Date;
        public double Low,High;
        public int Code;
        /// <summary>
        /// Nullable, so a missing value stays distinct from zero.
        /// </summary>
        public double? RainProbability;
    }

    public class WeatherCity {
        public string Name,CityName="",Region="",Country="",FeatureCode="";
        public double Latitude,Longitude,Temperature;
        public int Code;
        public long Population;
        public List<WeatherDay> Days=new List<WeatherDay>();
        public List<WeatherHour> Hours=new List<WeatherHour>();
        public string Error="";
        public DateTime Updated;
        public double? UV; public DateTime UVTime;
        public int UTCOffsetSeconds;
    }
}
