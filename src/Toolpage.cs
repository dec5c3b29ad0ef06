/*
 * Finds cities for weather by name, first in the offline CityCatalog and then through the
 * Open-Meteo geocoding service, and stores the chosen one in the app state. Bind debounces a
 * search box and Lookup gathers candidates. ParseCities turns the service's JSON rows into
 * WeatherCity objects, and Filter keeps city-level matches, ranks them and removes duplicates.
 * Remember merges the choice into State.WeatherCities, moves drafts and the home city over to the
 * new name, and saves, undoing the changes if the save fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace Norvetra
{
    internal static class FreshProfile
    {
        internal static string PathFor(string localRoot)
        {
            // The settings file sits in a fixed subfolder under the given local root.
            return Path.Combine(localRoot, "NorvetraInPlaceV075", "settings.xml");
        }
    }

    // 预览层捕获中文输入法状态；延迟结束时重新验证最新文本。
    internal static class DirectCitySearch
    {
        /// <summary>
        /// When this is non-null, Lookup skips the offline catalog and its early returns and runs
        /// this function's results through Filter instead of fetching.
        /// </summary>
        internal static System.Func<string, System.Threading.Tasks.Task<List<WeatherCity>>> LookupForTest;

        internal static void Bind(TextBox input, Window owner, Action search, Func<bool> needed = null)
        {
            // Every handler below shares these captured flags and this one timer, so each bound
            // box keeps its own debounce state.
            bool composing = false, closed = false;
            DispatcherTimer delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            // The search runs after 700 ms of quiet or on Enter. It is skipped once the window has
            // closed, while an input method is composing, when the box holds only whitespace, or
            // when needed returns false.
            Action run = () => { delay.Stop(); if (!closed && !composing && input.Text.Trim().Length > 0 && (needed == null || needed())) search(); };
            delay.Tick += (o, e) => run();
            TextCompositionManager.AddPreviewTextInputStartHandler(input, (o, e) => { composing = true; delay.Stop(); });
            // Each text input clears the composing flag and restarts the delay, because a
            // TextChanged during composition stopped the timer without restarting it.
            TextCompositionManager.AddPreviewTextInputHandler(input, (o, e) => { composing = false; delay.Stop(); delay.Start(); });
            input.TextChanged += (o, e) => { delay.Stop(); if (!composing) delay.Start(); };
            input.PreviewKeyDown += (o, e) => { if (e.Key == Key.Return && !composing) { run(); e.Handled = true; } };
            owner.Closed += (o, e) => { closed = true; delay.Stop(); };
        }

        /// <summary>
        /// The query a search for this box runs with: its trimmed text.
        /// </summary>
        internal static string CurrentQuery(TextBox input)
        {
            return (input.Text ?? "").Trim();
        }

        internal static string Value(Dictionary<string, object> row, string key)
        {
            object value;
            return row.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }

        internal static string Normalize(string text)
        {
            return (text ?? "").Trim().TrimEnd('市', '县', '区');
        }

        internal static bool IsCity(WeatherCity city)
        {
            // 只接受城市级地名，避免村镇或站点的坐标取代需要的城市。
            if (city != null && new[] { "PPLC", "PPLA", "PPLA2", "PPLA3", "PPLA4", "ADM2", "ADM3" }.Contains(city.FeatureCode) || city != null && city.FeatureCode == "PPL" && city.Population >= 100000) return !Double.IsNaN(city.Latitude) && !Double.IsInfinity(city.Latitude) && !Double.IsNaN(city.Longitude) && !Double.IsInfinity(city.Longitude) && Math.Abs(city.Latitude) <= 90 && Math.Abs(city.Longitude) <= 180;
            return false;
        }

        internal static bool Matches(WeatherCity city, string query)
        {
            string name = String.IsNullOrEmpty(city.CityName) ? (city.Name ?? "").Split('·')[0] : city.CityName;
            // A query whose key is under two characters never matches, and a query with no CJK
            // ideograph matches any city. Otherwise the name must match outright or, unless the
            // query has an explicit suffix, start with the query's key.
            if (CityCatalog.Key(query).Length < 2) return false;
            return !query.Any(ch => ch >= '\u4E00' && ch <= '\u9FFF') || CityCatalog.NameMatches(name, query) || (!CityCatalog.ExplicitSuffix(query) && CityCatalog.Key(name).StartsWith(CityCatalog.Key(query), StringComparison.Ordinal));
        }

        internal static List<WeatherCity> Filter(IEnumerable<WeatherCity> values, string query)
        {
            List<WeatherCity> roadCities = values.Where(IsCity).Where(c => Matches(c, query)).ToList();
            // 存在与查询同名的城市时只保留这些结果。
            if (roadCities.Any(c => CityCatalog.NameMatches(c.CityName, query))) roadCities = roadCities.Where(c => CityCatalog.NameMatches(c.CityName, query)).ToList();
            // Entries with country code CN come first, then CityCatalog.Rank, then larger
            // population. Entries with the same display name and coordinates keep the first, and
            // at most 20 remain.
            return roadCities.OrderBy(c => c.Country == "CN" ? 0 : 1).ThenBy(CityCatalog.Rank).ThenByDescending(c => c.Population).GroupBy(c => c.Name + ":" + c.Latitude.ToString("R", CultureInfo.InvariantCulture) + ":" + c.Longitude.ToString("R", CultureInfo.InvariantCulture)).Select(g => g.First()).Take(20).ToList();
        }

        internal static bool ValidSaved(WeatherCity city)
        {
            // 不满足城市级条件的已保存地点，只要坐标与离线目录中的同名城市相近也视为有效。
            if (IsCity(city)) return true;
            // A stored place that fails IsCity still counts when a catalog entry with its city
            // name lies within 0.03 degrees in both latitude and longitude.
            return city != null && CityCatalog.Find(String.IsNullOrEmpty(city.CityName) ? (city.Name ?? "").Split('·')[0] : city.CityName).Any(c => Math.Abs(c.Latitude - city.Latitude) < .03 && Math.Abs(c.Longitude - city.Longitude) < .03);
        }

        internal static List<WeatherCity> ParseCities(Dictionary<string, object> data, string query)
        {
            List<WeatherCity> cities = new List<WeatherCity>();
            object rows;
            if (data.TryGetValue("results", out rows) && rows is System.Collections.IEnumerable) foreach (object item in (System.Collections.IEnumerable)rows)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                // Rows without coordinates are skipped, and a row whose values fail to convert is
                // dropped by the catch below without ending the loop.
                if (row == null || !row.ContainsKey("latitude") || !row.ContainsKey("longitude")) continue;
                try
                {
                    long population;
                    Int64.TryParse(Value(row, "population"), out population);
                    string name = Value(row, "name"), admin = Value(row, "admin1"), country = Value(row, "country_code");
                    // The display name adds the region unless it is empty or equals the name, and
                    // adds the country only outside CN. A missing population stays 0 and so fails
                    // the PPL population test.
                    cities.Add(new WeatherCity { Name = name + (admin == "" || admin == name ? "" : " · " + admin) + (country == "CN" || country == "" ? "" : " · " + Value(row, "country")), CityName = name, Region = admin, Country = country, FeatureCode = Value(row, "feature_code"), Population = population, Latitude = Convert.ToDouble(row["latitude"], CultureInfo.InvariantCulture), Longitude = Convert.ToDouble(row["longitude"], CultureInfo.InvariantCulture) });
                }
                catch (FormatException) { } catch (InvalidCastException) { } catch (OverflowException) { }
            }
            return Filter(cities, query);
        }

        // 常见城市的英文名，作为 Geocoding 的备用查询。
        internal static string CityAlias(string name)
        {
            switch (Normalize(name)) { case "沈阳": return "Shenyang"; case "北京": return "Beijing"; case "上海": return "Shanghai"; case "天津": return "Tianjin"; case "重庆": return "Chongqing"; case "广州": return "Guangzhou"; case "深圳": return "Shenzhen"; case "杭州": return "Hangzhou"; case "南京": return "Nanjing"; case "成都": return "Chengdu"; case "武汉": return "Wuhan"; case "西安": return "Xi'an"; case "长春": return "Changchun"; case "哈尔滨": return "Harbin"; default: return ""; }
        }

        internal static async Task<List<WeatherCity>> Lookup(string name, bool isolated)
        {
            List<WeatherCity> local = LookupForTest == null ? CityCatalog.Find(name) : new List<WeatherCity>();
            // 离线目录已有可靠匹配时不再联网查询。
            if (LookupForTest == null && CityCatalog.Strong(name)) return local;
            if (isolated && LookupForTest == null) return local;
            // The trimmed name, its normalized form and its English alias are tried in order,
            // dropping repeats and entries under two characters; for example, '北京' yields '北京' and
            // 'Beijing'.
            List<string> candidates = new[] { (name ?? "").Trim(), Normalize(name), CityAlias(name) }.Where(q => q.Length >= 2).Distinct().ToList();
            foreach (string query in candidates)
            {
                List<WeatherCity> remote;
                try
                {
                    if (LookupForTest != null) remote = DirectCitySearch.Filter(await LookupForTest(query), name);
                    else { Dictionary<string, object> data = await WeatherPanel.Fetch("https://geocoding-api.open-meteo.com/v1/search?name=" + Uri.EscapeDataString(query) + "&count=100&language=zh&format=json"); remote = DirectCitySearch.ParseCities(data, name); }
                }
                catch
                {
                    // A failed query falls back to catalog results if any exist; otherwise the
                    // exception reaches the caller and the remaining queries are not tried.
                    if (local.Count > 0) return local;
                    throw;
                }
                // The first query with results ends the loop. Remote entries come before catalog
                // ones, duplicate display names keep the first, and at most 20 are returned.
                if (remote.Count > 0) return remote.Concat(local).GroupBy(c => c.Name).Select(g => g.First()).Take(20).ToList();
            }
            return local;
        }

        internal static bool Remember(DesktopApp app, WeatherCity value, out WeatherCity city, bool updateSelection = true)
        {
            // A saved city within 0.001 degrees of the new coordinates is reused and renamed
            // instead of being added again.
            city = app.State.WeatherCities.FirstOrDefault(c => Math.Abs(c.Latitude - value.Latitude) < .001 && Math.Abs(c.Longitude - value.Longitude) < .001);
            bool added = city == null;
            city = city ?? value;
            string oldName = city.Name, oldCity = city.CityName, oldRegion = city.Region, oldCountry = city.Country, oldFeature = city.FeatureCode;
            long oldPopulation = city.Population;
            // Drafts are matched by the old name before renaming so they can follow the city, and
            // the prior values are kept for rollback.
            List<ToolDraft> drafts = added ? new List<ToolDraft>() : app.State.ToolDrafts.Where(d => d.City == oldName).ToList();
            int oldIndex = app.State.WeatherCityIndex; string oldHome = app.State.HomeWeatherCity;
            if (added) app.State.WeatherCities.Add(city);
            if (!added) { city.Name = value.Name; city.CityName = value.CityName; city.Region = value.Region; city.Country = value.Country; city.FeatureCode = value.FeatureCode; city.Population = value.Population; if (app.State.HomeWeatherCity == oldName) app.State.HomeWeatherCity = city.Name; foreach (ToolDraft d in drafts) d.City = city.Name; }
            if (updateSelection)
            {
                app.State.WeatherCityIndex = app.State.WeatherCities.IndexOf(city);
                if (app.State.HomeWeatherCity == "") app.State.HomeWeatherCity = city.Name;
            }
            string error;
            if (!app.TrySaveState(out error))
            {
                // 保存失败时回滚所有内存修改。
                if (added) app.State.WeatherCities.Remove(city); else { city.Name = oldName; city.CityName = oldCity; city.Region = oldRegion; city.Country = oldCountry; city.FeatureCode = oldFeature; city.Population = oldPopulation; foreach (ToolDraft d in drafts) d.City = oldName; }
                app.State.WeatherCityIndex = oldIndex; app.State.HomeWeatherCity = oldHome;
                return false;
            }
            return true;
        }
    }
}
