using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Norvetra
{
    // 天气小组件：显示所选城市的当前天气与之后几天的预报；预报来自 Open-Meteo。
    public class WeatherPanel : PanelWindow
    {
        bool rendering;
        string status = "";
        readonly HashSet<WeatherCity> refreshing = new HashSet<WeatherCity>();
        readonly DispatcherTimer timer;
        readonly Button foldButton;

        public WeatherPanel(DesktopApp app, double x, double y) : base(app, "weather", "天气", x, y, 300, 238)
        {
            // Header buttons are inserted at index 0 and docked right, so the fold button ends up
            // rightmost.
            var forecast = UI.Button("5日", ShowForecast); forecast.ToolTip = "未来5日预报"; forecast.Background = Brushes.Transparent; forecast.Padding = new Thickness(6, 4, 6, 4); DockPanel.SetDock(forecast, Dock.Right); Header.Children.Insert(0, forecast);
            foldButton = UI.Button("⌃", () => ToggleFold()); foldButton.Width = 28; foldButton.ToolTip = "收起 / 展开天气"; foldButton.Background = Brushes.Transparent; foldButton.Padding = new Thickness(7, 4, 7, 4); DockPanel.SetDock(foldButton, Dock.Right); Header.Children.Insert(0, foldButton);
            // The header menu is rebuilt each time it opens so the city checks follow the state.
            Header.ContextMenu = CreateWeatherMenu(); Header.ContextMenuOpening += (o, e) => Header.ContextMenu = CreateWeatherMenu();
            // Forecasts older than half an hour are fetched again while the widget is shown.
            timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) }; timer.Tick += (o, e) => { if (IsVisible) RefreshStale(); }; timer.Start(); Closed += (o, e) => timer.Stop();
            IsVisibleChanged += (o, e) => { if (IsVisible) RefreshStale(); };
            Render();
        }

        /// <summary>
        /// The number of future days the widget shows inline; the "5日" window lists the same days.
        /// </summary>
        public int InlineForecastCount { get { return 5; } }

        /// <summary>
        /// The city at State.WeatherCityIndex, clamped to the list, or null when no city is saved.
        /// </summary>
        public WeatherCity Selected
        {
            get
            {
                var cities = App.State.WeatherCities;
                return cities.Count == 0 ? null : cities[Math.Max(0, Math.Min(App.State.WeatherCityIndex, cities.Count - 1))];
            }
        }

        public override string CityKey { get { var city = Selected; return city == null ? null : city.Name; } }

        /// <summary>
        /// The body is rebuilt after the fold changes, so the title and height follow it.
        /// </summary>
        public override void ToggleFold()
        {
            base.ToggleFold();
            Render();
        }

        /// <summary>
        /// An index outside the list is ignored. If saving fails, the previous index is restored.
        /// </summary>
        public void SelectCity(int index)
        {
            if (index < 0 || index >= App.State.WeatherCities.Count) return;
            int previous = App.State.WeatherCityIndex;
            App.State.WeatherCityIndex = index;
            string error;
            if (!App.TrySaveState(out error)) { App.State.WeatherCityIndex = previous; status = "城市切换未保存，请重试"; Render(); return; }
            status = "";
            Render();
            RefreshStale();
        }

        public void Render()
        {
            if (rendering) return;
            rendering = true;
            try
            {
                MinWidth = 240;
                var city = Selected;
                // Folded, only the header shows, so the title carries the current weather.
                TitleText.Text = city == null ? "天气" : ShortName(city) + (Place.Folded && city.Updated != DateTime.MinValue ? " · " + city.Temperature.ToString("0") + "° " + Label(city.Code) : "");
                foldButton.Content = Place.Folded ? "⌄" : "⌃";
                Body.Children.Clear();
                var content = new StackPanel { Name = "WeatherContent" };
                if (city == null)
                {
                    content.Children.Add(UI.Text("添加城市后显示天气", 12));
                    var add = UI.Button("添加城市…", ManageCities); add.HorizontalAlignment = HorizontalAlignment.Left; content.Children.Add(add);
                }
                else
                {
                    bool known = city.Updated != DateTime.MinValue;
                    var now = new DockPanel { LastChildFill = true };
                    var icon = WidgetIcons.Weather(city.Code, 34); icon.Margin = new Thickness(2, 0, 10, 0); icon.VerticalAlignment = VerticalAlignment.Center; icon.Visibility = known ? Visibility.Visible : Visibility.Collapsed; DockPanel.SetDock(icon, Dock.Left); now.Children.Add(icon);
                    var temperature = WidgetText(known ? city.Temperature.ToString("0") + "°" : "—", 32); temperature.Name = "WeatherTemperature"; temperature.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(temperature, Dock.Left); now.Children.Add(temperature);
                    var facts = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    var label = WidgetText(known ? Label(city.Code) : "尚无天气数据", 12); label.TextTrimming = TextTrimming.CharacterEllipsis; facts.Children.Add(label);
                    var uv = WidgetText(UVLabel(city), 11); uv.Name = "WeatherUV"; facts.Children.Add(uv);
                    now.Children.Add(facts);
                    content.Children.Add(now);
                    var days = new UniformGrid { Name = "WeatherDays", Columns = InlineForecastCount, Rows = 1, Margin = new Thickness(0, 8, 0, 0) };
                    foreach (var day in FutureDays(city).Take(InlineForecastCount)) days.Children.Add(DayCell(day));
                    if (days.Children.Count > 0) content.Children.Add(days);
                    // A failed update keeps the last forecast and says so; the source is named
                    // only in the forecast window.
                    string line = status.Length > 0 ? status : refreshing.Contains(city) ? "正在更新天气…" : city.Error != "" ? city.Error + (known ? " · 显示上次数据" : "") : known ? "更新于 " + city.Updated.ToString("M/d HH:mm") : App.IsIsolated ? "" : "尚未更新";
                    if (line.Length > 0)
                    {
                        var note = WidgetText(line, 11); note.Name = "WeatherStatus"; note.Opacity = .75; note.Margin = new Thickness(0, 6, 0, 0); note.TextTrimming = TextTrimming.CharacterEllipsis; content.Children.Add(note);
                    }
                }
                Body.Children.Add(OverviewMaterial.Surface(content, OverviewMaterial.B("ControlSurface"), new Thickness(8, 6, 8, 6), 8));
                // Folded, the body is hidden but kept, so the panel shows it again when a layout
                // unfolds it; the folded height stays the bar height.
                if (!Place.Folded) FitWidgetContent(content);
            }
            finally { rendering = false; }
        }

        FrameworkElement DayCell(WeatherDay day)
        {
            var cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, ToolTip = Label(day.Code) + (day.RainProbability.HasValue ? " · 降水概率 " + day.RainProbability.Value.ToString("0") + "%" : "") };
            var name = WidgetText(DayName(day.Date), 11); name.HorizontalAlignment = HorizontalAlignment.Center; cell.Children.Add(name);
            var icon = WidgetIcons.Weather(day.Code, 16); icon.Margin = new Thickness(0, 3, 0, 3); icon.HorizontalAlignment = HorizontalAlignment.Center; cell.Children.Add(icon);
            var high = WidgetText(day.High.ToString("0") + "°", 11); high.HorizontalAlignment = HorizontalAlignment.Center; cell.Children.Add(high);
            var low = WidgetText(day.Low.ToString("0") + "°", 11); low.Opacity = .7; low.HorizontalAlignment = HorizontalAlignment.Center; cell.Children.Add(low);
            return cell;
        }

        /// <summary>
        /// One line of the widget in the panel's text colour, without margin or wrapping.
        /// </summary>
        TextBlock WidgetText(string text, double size)
        {
            var line = UI.Text(text, size); line.Foreground = EffectiveTextBrush; line.Margin = new Thickness(0); line.TextWrapping = TextWrapping.NoWrap;
            return line;
        }

        /// <summary>
        /// "2030-01-02" shows as "周三"; a date that does not parse is shown as it is.
        /// </summary>
        static string DayName(string date)
        {
            DateTime value;
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value)) return date;
            return new[] { "周日", "周一", "周二", "周三", "周四", "周五", "周六" }[(int)value.DayOfWeek];
        }

        /// <summary>
        /// UV is shown only while the reading is within three hours of the city's local time. A
        /// missing or stale reading shows a dash, so a real 0.0 stays distinct from no value.
        /// </summary>
        public string UVLabel(WeatherCity city)
        {
            if (city == null || !city.UV.HasValue || city.UVTime == DateTime.MinValue) return "紫外线 —";
            DateTime local = DateTime.UtcNow.AddSeconds(city.UTCOffsetSeconds);
            if (Math.Abs((local - city.UVTime).TotalHours) > 3) return "紫外线 —";
            return "紫外线 " + city.UV.Value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        ContextMenu CreateWeatherMenu()
        {
            var menu = new ContextMenu();
            var cities = App.State.WeatherCities;
            var selected = Selected;
            for (int i = 0; i < cities.Count; i++)
            {
                int index = i;
                var item = new MenuItem { Header = cities[i].Name, IsCheckable = true, IsChecked = ReferenceEquals(cities[i], selected) };
                item.Click += (o, e) => SelectCity(index);
                menu.Items.Add(item);
            }
            if (cities.Count > 0) menu.Items.Add(new Separator());
            var refresh = new MenuItem { Header = "刷新天气", IsEnabled = selected != null && !App.IsIsolated };
            refresh.Click += (o, e) => { status = ""; RefreshCity(Selected); };
            menu.Items.Add(refresh);
            var forecast = new MenuItem { Header = "未来5日预报…", IsEnabled = selected != null };
            forecast.Click += (o, e) => ShowForecast();
            menu.Items.Add(forecast);
            var manage = new MenuItem { Header = "管理天气城市…" };
            manage.Click += (o, e) => ManageCities();
            menu.Items.Add(manage);
            AddAppearanceMenu(menu);
            return menu;
        }

        void ShowForecast()
        {
            var city = Selected;
            if (city == null) { ManageCities(); return; }
            var win = UI.Dialog(ShortName(city) + " · 未来5日", 360);
            var root = new StackPanel { Margin = new Thickness(18) }; win.Content = root;
            var days = FutureDays(city).Take(InlineForecastCount).ToList();
            if (days.Count == 0) root.Children.Add(UI.Text(city.Error != "" ? city.Error : "暂无预报，请稍后刷新", 12));
            foreach (var day in days)
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var icon = WidgetIcons.Weather(day.Code, 18); icon.Margin = new Thickness(0, 0, 8, 0); DockPanel.SetDock(icon, Dock.Left); row.Children.Add(icon);
                var range = UI.Text(day.Low.ToString("0") + "–" + day.High.ToString("0") + "℃", 12); DockPanel.SetDock(range, Dock.Right); row.Children.Add(range);
                row.Children.Add(UI.Text(DayName(day.Date) + "  " + Label(day.Code) + (day.RainProbability.HasValue ? " · 降水 " + day.RainProbability.Value.ToString("0") + "%" : ""), 12));
                root.Children.Add(row);
            }
            if (city.Updated != DateTime.MinValue) root.Children.Add(UI.Text("更新于 " + city.Updated.ToString("M/d HH:mm") + " · 数据来源：Open-Meteo", 11));
            root.Children.Add(UI.Button("完成", () => win.Close()));
            win.Show();
        }

        /// <summary>
        /// The city window searches with DirectCitySearch, adds a chosen city, removes saved ones
        /// and sets the home city. Every change is saved at once and undone if saving fails.
        /// </summary>
        public void ManageCities()
        {
            var win = UI.Dialog("天气城市", 430);
            var root = new StackPanel { Margin = new Thickness(18) }; win.Content = root;
            root.Children.Add(UI.Text("已保存的城市", 13));
            var rows = new StackPanel(); root.Children.Add(rows);
            root.Children.Add(UI.Text("添加城市", 13));
            var input = UI.Input(""); input.Name = "WeatherCitySearch"; input.ToolTip = "输入城市名称，例如 杭州"; root.Children.Add(input);
            var results = new ListBox { DisplayMemberPath = "Name", MaxHeight = 180, Visibility = Visibility.Collapsed, Margin = new Thickness(3) }; root.Children.Add(results);
            var note = UI.Text("", 11); root.Children.Add(note);
            bool closed = false; int request = 0;
            win.Closed += (o, e) => closed = true;
            Action render = null;
            render = () =>
            {
                rows.Children.Clear();
                var home = TaskWeather.Home(App.State);
                if (App.State.WeatherCities.Count == 0) rows.Children.Add(UI.Text("还没有城市", 12));
                foreach (var city in App.State.WeatherCities.ToList())
                {
                    var saved = city;
                    var row = new DockPanel();
                    var remove = UI.Button("×", () => { if (!RemoveCity(saved)) note.Text = "删除未保存，请重试"; else note.Text = ""; render(); Render(); }); remove.ToolTip = "删除城市"; DockPanel.SetDock(remove, Dock.Right); row.Children.Add(remove);
                    if (ReferenceEquals(saved, home) && App.State.HomeWeatherCity.Length > 0) { var mark = UI.Text("本城市", 11); mark.Foreground = UI.Muted; mark.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(mark, Dock.Right); row.Children.Add(mark); }
                    else { var set = UI.Button("设为本城市", () => { if (!SetHome(saved)) note.Text = "本城市未保存，请重试"; else note.Text = ""; render(); }); DockPanel.SetDock(set, Dock.Right); row.Children.Add(set); }
                    var name = UI.Button(saved.Name, () => { SelectCity(App.State.WeatherCities.IndexOf(saved)); render(); }); name.HorizontalContentAlignment = HorizontalAlignment.Left; name.Background = ReferenceEquals(saved, Selected) ? UI.ControlSurface : Brushes.Transparent; name.ToolTip = "在天气组件中显示"; row.Children.Add(name);
                    rows.Children.Add(row);
                }
            };
            // Only the latest search may fill the list; an older reply that arrives later is dropped.
            Action search = async () =>
            {
                string query = input.Text.Trim(); int mine = ++request;
                note.Text = "正在查找…";
                try
                {
                    var found = await DirectCitySearch.Lookup(query, App.IsIsolated);
                    if (closed || mine != request) return;
                    results.ItemsSource = found.Select(c => new RouteCityChoice { Name = c.Name, City = c }).ToList(); results.SelectedIndex = -1;
                    results.Visibility = found.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    note.Text = found.Count == 0 ? "未找到城市，请修改名称重试" : "点击城市加入";
                }
                catch (Exception)
                {
                    if (closed || mine != request) return;
                    note.Text = "查找失败，请检查网络后重试";
                }
            };
            DirectCitySearch.Bind(input, win, search);
            results.SelectionChanged += (o, e) =>
            {
                var choice = results.SelectedItem as RouteCityChoice;
                if (choice == null) return;
                WeatherCity saved;
                if (!DirectCitySearch.Remember(App, choice.City, out saved)) { note.Text = "城市未保存，请重试"; results.SelectedIndex = -1; return; }
                request++; results.Visibility = Visibility.Collapsed; input.Text = ""; note.Text = "已加入 " + saved.Name;
                status = ""; render(); Render(); RefreshCity(saved);
            };
            root.Children.Add(UI.Button("完成", () => win.Close()));
            render();
            win.Show();
        }

        bool RemoveCity(WeatherCity city)
        {
            var cities = App.State.WeatherCities;
            int index = cities.IndexOf(city);
            if (index < 0) return true;
            int oldIndex = App.State.WeatherCityIndex; string oldHome = App.State.HomeWeatherCity;
            cities.RemoveAt(index);
            // A city before the selected one shifts the selection down; removing the selected last
            // city selects the one before it.
            if (index < oldIndex || oldIndex >= cities.Count) App.State.WeatherCityIndex = Math.Max(0, oldIndex - 1);
            if (oldHome == city.Name) App.State.HomeWeatherCity = "";
            string error;
            if (!App.TrySaveState(out error)) { cities.Insert(index, city); App.State.WeatherCityIndex = oldIndex; App.State.HomeWeatherCity = oldHome; return false; }
            return true;
        }

        bool SetHome(WeatherCity city)
        {
            string oldHome = App.State.HomeWeatherCity;
            App.State.HomeWeatherCity = city.Name;
            string error;
            if (!App.TrySaveState(out error)) { App.State.HomeWeatherCity = oldHome; return false; }
            return true;
        }

        /// <summary>
        /// After a settings restore every saved city is fetched again, however recent its cache.
        /// </summary>
        public void RefreshRestoredCities()
        {
            foreach (var city in App.State.WeatherCities.ToList()) RefreshCity(city);
        }

        void RefreshStale()
        {
            var city = Selected;
            if (city != null && (city.Updated == DateTime.MinValue || DateTime.Now - city.Updated > TimeSpan.FromMinutes(30))) RefreshCity(city);
        }

        /// <summary>
        /// Isolated mode never goes online. A failed update keeps the last forecast and only sets
        /// Error. A city removed while its request ran is not saved again.
        /// </summary>
        async void RefreshCity(WeatherCity city)
        {
            if (city == null || App.IsIsolated || refreshing.Contains(city)) return;
            refreshing.Add(city);
            Render();
            try { await FetchForecast(city); }
            catch (Exception) { city.Error = "更新失败，请重试"; }
            finally { refreshing.Remove(city); }
            if (App.State.WeatherCities.Contains(city)) { string error; App.TrySaveState(out error); }
            Render();
        }

        /// <summary>
        /// Fetches the city's forecast and applies it. Invariant culture keeps the decimal point a
        /// dot in any locale (39.9, not 39,9). forecast_days=6 limits the choosable dates to today
        /// plus five. timezone=auto dates the days in the city's local time.
        /// </summary>
        internal static async Task FetchForecast(WeatherCity city)
        {
            var forecast = await Fetch("https://api.open-meteo.com/v1/forecast?latitude=" + city.Latitude.ToString(CultureInfo.InvariantCulture) + "&longitude=" + city.Longitude.ToString(CultureInfo.InvariantCulture) + "&current=temperature_2m,weather_code,uv_index&hourly=temperature_2m,precipitation_probability,precipitation&daily=temperature_2m_max,temperature_2m_min,weather_code,precipitation_probability_max&forecast_days=6&timezone=auto");
            ApplyForecast(city, forecast);
        }

        /// <summary>
        /// An HTTPS GET on the thread pool; the body is decoded with Parse.
        /// </summary>
        public static Task<Dictionary<string, object>> Fetch(string url)
        {
            return Task.Run(() =>
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Accept = "application/json";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.Timeout = 15000; request.ReadWriteTimeout = 15000;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return Parse(reader.ReadToEnd());
            });
        }

        public static Dictionary<string, object> Parse(string json)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>
        /// Everything is read before the city changes, so a response missing a required value
        /// (current temperature or code, or any daily date, low, high or code) throws
        /// InvalidDataException and leaves the cached forecast as it was. Hourly data, UV, rain
        /// probability and the UTC offset may be absent.
        /// </summary>
        public static void ApplyForecast(WeatherCity city, Dictionary<string, object> data)
        {
            var current = Section(data, "current");
            if (current == null) throw new InvalidDataException("天气数据缺少当前天气");
            double temperature = Required(Item(current, "temperature_2m"));
            int code = (int)Required(Item(current, "weather_code"));
            double? uv = Optional(Item(current, "uv_index"));
            DateTime uvTime = uv.HasValue && Item(current, "time") != null ? Time(Item(current, "time")) : DateTime.MinValue;
            double? offset = Optional(Item(data, "utc_offset_seconds"));
            var daily = Section(data, "daily");
            if (daily == null) throw new InvalidDataException("天气数据缺少逐日预报");
            var dates = Values(daily, "time"); var lows = Values(daily, "temperature_2m_min"); var highs = Values(daily, "temperature_2m_max"); var codes = Values(daily, "weather_code"); var rain = Values(daily, "precipitation_probability_max");
            if (dates == null || lows == null || highs == null || codes == null || dates.Count == 0 || lows.Count != dates.Count || highs.Count != dates.Count || codes.Count != dates.Count) throw new InvalidDataException("天气数据不完整");
            var days = new List<WeatherDay>();
            for (int i = 0; i < dates.Count; i++)
            {
                if (dates[i] == null) throw new InvalidDataException("天气数据不完整");
                days.Add(new WeatherDay { Date = Convert.ToString(dates[i], CultureInfo.InvariantCulture), Low = Required(lows[i]), High = Required(highs[i]), Code = (int)Required(codes[i]), RainProbability = rain != null && i < rain.Count ? Optional(rain[i]) : null });
            }
            var hours = new List<WeatherHour>();
            var hourly = Section(data, "hourly");
            var times = hourly == null ? null : Values(hourly, "time");
            if (times != null)
            {
                var temperatures = Values(hourly, "temperature_2m"); var chances = Values(hourly, "precipitation_probability"); var amounts = Values(hourly, "precipitation");
                for (int i = 0; i < times.Count; i++) hours.Add(new WeatherHour { Time = Time(times[i]), Temperature = At(temperatures, i), RainProbability = At(chances, i), Precipitation = At(amounts, i) });
            }
            city.Temperature = temperature; city.Code = code; city.UV = uv; city.UVTime = uvTime; city.UTCOffsetSeconds = offset.HasValue ? (int)offset.Value : 0;
            city.Days = days; city.Hours = hours; city.Updated = DateTime.Now; city.Error = "";
        }

        static object Item(Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) ? value : null;
        }

        static Dictionary<string, object> Section(Dictionary<string, object> data, string key)
        {
            return Item(data, key) as Dictionary<string, object>;
        }

        static List<object> Values(Dictionary<string, object> data, string key)
        {
            var values = Item(data, key) as IEnumerable;
            return values == null || values is string ? null : values.Cast<object>().ToList();
        }

        static double? At(List<object> values, int index)
        {
            return values != null && index < values.Count ? Optional(values[index]) : null;
        }

        static double? Optional(object value)
        {
            if (value == null) return null;
            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch (FormatException e) { throw new InvalidDataException("天气数据格式不正确", e); }
            catch (InvalidCastException e) { throw new InvalidDataException("天气数据格式不正确", e); }
            catch (OverflowException e) { throw new InvalidDataException("天气数据格式不正确", e); }
        }

        static double Required(object value)
        {
            double? number = Optional(value);
            if (!number.HasValue) throw new InvalidDataException("天气数据不完整");
            return number.Value;
        }

        /// <summary>
        /// Times come in the city's local time, e.g. "2030-01-01T15:45".
        /// </summary>
        static DateTime Time(object value)
        {
            DateTime time;
            if (!DateTime.TryParseExact(Convert.ToString(value, CultureInfo.InvariantCulture), new[] { "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) throw new InvalidDataException("天气时间格式不正确");
            return time;
        }

        public static List<WeatherDay> FutureDays(WeatherCity city)
        {
            return FutureDaysAt(city, DateTime.UtcNow);
        }

        /// <summary>
        /// The days after the city's local date at utcNow. With a +8 h offset, 2030-01-01 15:59:59
        /// UTC is still the first local day, and 16:00 is already the second.
        /// </summary>
        public static List<WeatherDay> FutureDaysAt(WeatherCity city, DateTime utcNow)
        {
            string today = utcNow.AddSeconds(city.UTCOffsetSeconds).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return city.Days.Where(d => string.CompareOrdinal(d.Date, today) > 0).ToList();
        }

        /// <summary>
        /// The Chinese label of a WMO weather code. Unknown codes give "未知天气".
        /// </summary>
        public static string Label(int code)
        {
            switch (code)
            {
                case 0: return "晴";
                case 1: return "晴间多云";
                case 2: return "多云";
                case 3: return "阴";
                case 45: return "雾";
                case 48: return "雾凇";
                case 51: return "小毛毛雨";
                case 53: return "毛毛雨";
                case 55: return "大毛毛雨";
                case 56: case 57: return "冻毛毛雨";
                case 61: return "小雨";
                case 63: return "中雨";
                case 65: return "大雨";
                case 66: case 67: return "冻雨";
                case 71: return "小雪";
                case 73: return "中雪";
                case 75: return "大雪";
                case 77: return "米雪";
                case 80: return "小阵雨";
                case 81: return "阵雨";
                case 82: return "强阵雨";
                case 85: return "小阵雪";
                case 86: return "阵雪";
                case 95: return "雷阵雨";
                case 96: case 99: return "雷阵雨伴冰雹";
                default: return "未知天气";
            }
        }

        /// <summary>
        /// Without a CityName, the text before the first '·' is used: "杭州 · 浙江" gives "杭州".
        /// </summary>
        public static string ShortName(WeatherCity city)
        {
            return string.IsNullOrWhiteSpace(city.CityName) ? (city.Name ?? "").Split('·')[0].Trim() : city.CityName;
        }
    }
}
