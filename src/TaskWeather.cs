/*
 * Builds the weather text shown when a task is created, using only forecasts already stored on
 * each WeatherCity. Hint pulls a city name out of free text, and Home picks the default city from
 * State. Matches compares a city with a hint, and Summary turns one cached day into display lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvetra
{
    // 新建任务页的天气摘要；只读取已缓存的预报，不直接请求网络。
    internal static class TaskWeather
    {
        internal static string Hint(string text, IEnumerable<WeatherCity> cities)
        {
            string value = text ?? "";
            // Saved cities are tried longest display name first, comparing only the part before
            // '·', so a longer name beats a shorter one it contains. A fixed list of major city
            // names is the fallback, and no match returns an empty string.
            WeatherCity match = cities.OrderByDescending(c => c.Name.Length).FirstOrDefault(c => !String.IsNullOrWhiteSpace(c.Name) && value.Contains(c.Name.Split('·')[0].Trim()));
            if (match != null) return match.Name;
            foreach (string city in new[] { "北京", "上海", "天津", "重庆", "杭州", "南京", "苏州", "深圳", "广州", "成都", "武汉", "西安", "长沙", "郑州", "济南", "青岛", "厦门", "福州", "宁波", "合肥", "南昌", "昆明", "贵阳", "南宁", "海口", "沈阳", "长春", "哈尔滨", "太原", "石家庄", "兰州", "西宁", "银川", "乌鲁木齐", "拉萨", "呼和浩特" }) if (value.Contains(city)) return city;
            return "";
        }

        /// <summary>
        /// A city matches a hint by its exact display name or by its normalized city name.
        /// </summary>
        internal static bool Matches(WeatherCity city, string hint)
        {
            string name = String.IsNullOrEmpty(city.CityName) ? (city.Name ?? "").Split('·')[0] : city.CityName;
            return city.Name == hint || (DirectCitySearch.Normalize(hint).Length > 0 && DirectCitySearch.Normalize(name) == DirectCitySearch.Normalize(hint));
        }

        internal static WeatherCity Home(State state)
        {
            // A named home city that is no longer in the list gives null; the saved index is not
            // used as a fallback.
            if (!String.IsNullOrEmpty(state.HomeWeatherCity)) return state.WeatherCities.FirstOrDefault(c => c.Name == state.HomeWeatherCity);
            // Without a named home city the index is clamped into range, so index 5 with three
            // cities gives the third and a negative index gives the first.
            return state.WeatherCities.Count == 0 ? null : state.WeatherCities[Math.Max(0, Math.Min(state.WeatherCityIndex, state.WeatherCities.Count - 1))];
        }

        internal static string Summary(WeatherCity city, DateTime date)
        {
            if (city == null) return "请先选择本城市，或查找目的地城市。";
            WeatherDay day = city.Days.FirstOrDefault(d => d.Date == date.ToString("yyyy-MM-dd"));
            if (day == null) return city.Error != "" ? city.Error + (city.Updated == DateTime.MinValue ? "" : " · 暂无该日预报") : "暂无该日预报；请刷新或选择预报范围内的日期。";
            string result = WeatherPanel.Label(day.Code) + "   " + day.Low.ToString("0") + "–" + day.High.ToString("0") + "℃";
            // A stored error replaces the staleness note, so data that was never updated or is
            // older than 90 minutes is flagged only when no error is recorded.
            if (city.Error != "") result += "\n" + city.Error + " · 显示上次数据";
            else if (city.Updated == DateTime.MinValue || DateTime.Now - city.Updated > TimeSpan.FromMinutes(90)) result += "\n数据尚未更新或已过期，请刷新";
            if (city.Updated != DateTime.MinValue) result += "\n更新于 " + city.Updated.ToString("M/d HH:mm");
            return result;
        }
    }
}
