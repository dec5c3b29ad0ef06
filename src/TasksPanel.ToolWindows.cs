/*
 * Builds the small tool dialogs that TasksPanel opens: tool preferences, a calculator, an AI
 * prompt helper, and a combined route-and-weather window. Each factory takes its starting text
 * from the given task, from quick.Text when there is no task and the window is not independent, or
 * from an empty string when it is independent. It returns a Window whose behaviour lives in
 * closures over local variables. CreateExternalToolWindow sends "AI" to CreateFocusedAi and every
 * other tool name to CreateRouteWeather. App.State supplies the AI shortcuts, the default map and
 * AI URL, and the saved weather cities. In the route-weather window, request counters let only the
 * newest city search or weather refresh update the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Norvetra {
    public partial class TasksPanel : PanelWindow {
        /// <summary>
        /// Preferences dialog. A failed save leaves the previous preferences in App.State and keeps
        /// the dialog open.
        /// </summary>
        internal Window LegacyCreateToolPreferences() {
            var win = UI.Dialog("工具偏好", 320); var b = new StackPanel { Margin = new Thickness(14) }; win.Content = b;
            b.Children.Add(UI.Text("默认地图", 14));
            // Index 1 is chosen only when the stored map is exactly "百度"; any other stored value,
            // including empty, shows index 0.
            var map = new ComboBox { ItemsSource = new[] { "高德", "百度" }, SelectedIndex = App.State.DefaultExternalMap == "百度" ? 1 : 0 }; b.Children.Add(map);
            b.Children.Add(UI.Text("默认 AI（入口沿用常用 AI）", 14));
            // Only shortcuts whose URL passes ExternalToolLinks.Safe are offered. ComboBox
            // positions index straight into choices, so the names array and choices must stay in
            // the same order.
            var choices = App.State.AiShortcuts.Where(a => ExternalToolLinks.Safe(a.Url)).ToList();
            var ai = new ComboBox { ItemsSource = choices.Select(a => a.Name).ToArray(), SelectedIndex = choices.FindIndex(a => a.Url == App.State.DefaultExternalAiUrl) };
            // The first shortcut is picked only when no default URL is stored. A stored URL that
            // matches no offered shortcut leaves nothing selected, so the user must choose.
            if (ai.SelectedIndex < 0 && string.IsNullOrEmpty(App.State.DefaultExternalAiUrl) && choices.Count > 0) ai.SelectedIndex = 0;
            b.Children.Add(ai);
            var status = UI.Text("", 12); b.Children.Add(status);
            // An empty AI choice is refused only when choices exist; with zero choices an empty
            // URL is stored. The old values are captured before writing, so a failed TrySaveState
            // puts them back and App.State does not keep unsaved preferences.
            b.Children.Add(UI.Primary("保存偏好", () => { if (ai.SelectedIndex < 0 && choices.Count > 0) { status.Text = "请选择默认 AI。"; return; } var oldMap = App.State.DefaultExternalMap; var oldAi = App.State.DefaultExternalAiUrl; App.State.DefaultExternalMap = map.SelectedIndex == 1 ? "百度" : "高德"; App.State.DefaultExternalAiUrl = ai.SelectedIndex < 0 ? "" : choices[ai.SelectedIndex].Url; string e; if (!App.TrySaveState(out e)) { App.State.DefaultExternalMap = oldMap; App.State.DefaultExternalAiUrl = oldAi; status.Text = "保存失败，原偏好已保留，请重试。"; return; } win.Close(); }));
            b.Children.Add(UI.Button("关闭", () => win.Close())); return win;
        }
        /// <summary>
        /// Calculator dialog. When the source text holds a budget expression, it is prefilled and
        /// evaluated at once.
        /// </summary>
        internal Window CreateBudgetWindow(Todo task = null, bool independent = false) {
            var win = UI.Dialog("计算器", 360); var b = new StackPanel { Margin = new Thickness(24, 18, 24, 24) }; win.Content = b;
            // When parsed is null, no expression was found, so the input starts empty and the
            // opening calculation at the end is skipped.
            TaskBudget parsed; TaskToolRules.Budget(task == null ? (independent ? "" : quick.Text) : task.Text, out parsed);
            var input = UI.Input(parsed == null ? "" : parsed.Expression); input.Name = "CalculatorExpression"; input.TextAlignment = TextAlignment.Right;
            input.ToolTip = "支持四则、小数、括号；百分比为数值除以100"; b.Children.Add(input);
            var result = UI.Text("0", 30); result.Name = "CalculatorResult"; result.TextAlignment = TextAlignment.Right; result.Margin = new Thickness(3, 8, 3, 16); b.Children.Add(result);
            // Formats with up to 28 fractional digits and drops trailing zeros, so 2.50 shows as
            // "2.5" and 10 as "10". On failure the error text replaces the number at font size 12.
            Action calculate = () => { decimal value; string error; var ok = LocalCalculator.Try(input.Text, out value, out error); result.FontSize = ok ? 30 : 12; result.Text = ok ? value.ToString("0.############################", CultureInfo.InvariantCulture) : error; };
            var grid = new UniformGrid { Columns = 4 };
            // Twenty keys in a four-column UniformGrid give five rows, in the order listed.
            foreach (var text in new[] { "C", "⌫", "%", "÷", "7", "8", "9", "×", "4", "5", "6", "−", "1", "2", "3", "+", "±", "0", ".", "=" }) {
                // "=" evaluates and "C" clears both fields, restoring the large font. "⌫" drops
                // the last character, and empty input stays empty. "±" toggles a "-(…)" wrapper:
                // "3+4" becomes "-(3+4)" and back, while empty input becomes "-(0)". Other keys
                // append their label as shown, including ÷, × and −, for LocalCalculator.Try to
                // interpret. The caret is then moved to the end.
                var key = text; var button = UI.Button(text, () => { if (key == "=") { calculate(); return; } if (key == "C") { input.Text = ""; result.Text = "0"; result.FontSize = 30; return; } else if (key == "⌫") input.Text = input.Text.Length == 0 ? "" : input.Text.Substring(0, input.Text.Length - 1); else if (key == "±") input.Text = input.Text.StartsWith("-(") && input.Text.EndsWith(")") ? input.Text.Substring(2, input.Text.Length - 3) : "-(" + (input.Text.Length == 0 ? "0" : input.Text) + ")"; else input.Text += key; input.CaretIndex = input.Text.Length; });
                if (text == "×") button.Content = "×";
                // The backspace key shows an icon instead of text, so its tooltip and automation
                // name carry the label.
                if (text == "⌫") { button.Content = WidgetIcons.Make("backspace", 16); button.ToolTip = "退格"; System.Windows.Automation.AutomationProperties.SetName(button, "退格"); }
                button.Height = 43; button.Margin = new Thickness(3);
                if (text == "=") { button.Background = UI.Accent; button.Foreground = Brushes.White; }
                grid.Children.Add(button);
            }
            // Enter in the input evaluates the expression and is marked handled so the key goes no
            // further.
            b.Children.Add(grid); input.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) { calculate(); e.Handled = true; } }; if (parsed != null) calculate(); return win;
        }
        internal Window CreateExternalToolWindow(string tool, Todo task = null, bool independent = false) {
            if (tool == "AI") return CreateFocusedAi(task, independent);
            return CreateRouteWeather(tool, task, independent);
        }
        /// <summary>
        /// AI helper. It copies a prepared prompt to the clipboard and opens the chosen shortcut
        /// URL; in image mode it targets the MindVideo shortcut.
        /// </summary>
        Window CreateFocusedAi(Todo task, bool independent) {
            // The draft revision is recorded at open, so a later edit to the quick draft makes
            // this window's send refuse to act.
            var revision = captureDraftRevision;
            var value = task == null ? (independent ? "" : quick.Text) : task.Text;
            // Image mode changes the title, the prompt template, the hint text and the preselected
            // platform.
            var image = IsImageTask(task, value);
            var win = UI.Dialog(image ? "图片处理" : "AI辅助", 360);
            var b = new StackPanel { Margin = new Thickness(24, 18, 24, 24) }; win.Content = b;
            // The label appears only for non-empty text. MaxHeight keeps it to about two lines,
            // with the full text in the tooltip.
            var label = UI.Text(value, 14); label.TextTrimming = TextTrimming.CharacterEllipsis; label.MaxHeight = 42; label.ToolTip = value; if (value.Length > 0) b.Children.Add(label);
            b.Children.Add(UI.Text(image ? "准备图片处理需求" : "准备问题", 12));
            // Empty source text gives an empty prompt. Otherwise image tasks use ImagePrompt and
            // others use ExternalToolLinks.Prompt.
            var prompt = UI.Input(value.Length == 0 ? "" : image ? ImagePrompt(value) : ExternalToolLinks.Prompt(value, "")); prompt.Name = "ToolPrompt"; prompt.AcceptsReturn = true; prompt.TextWrapping = TextWrapping.Wrap; prompt.Height = 132; prompt.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; b.Children.Add(prompt);
            var choices = App.State.AiShortcuts.Where(a => ExternalToolLinks.Safe(a.Url)).ToList();
            var chooser = new ComboBox { Name = "ToolPlatform", ItemsSource = choices.Select(a => a.Name).ToArray(), SelectedIndex = choices.FindIndex(a => a.Url == App.State.DefaultExternalAiUrl), Margin = new Thickness(3, 12, 3, 8) };
            if (chooser.SelectedIndex < 0 && App.State.DefaultExternalAiUrl == "" && choices.Count > 0) chooser.SelectedIndex = 0;
            // In image mode this overrides the default. With no shortcut named MindVideo (any
            // case) the index becomes -1, and sending asks for a platform.
            if (image) chooser.SelectedIndex = choices.FindIndex(a => a.Name.Equals("MindVideo", StringComparison.OrdinalIgnoreCase));
            b.Children.Add(chooser);
            var status = UI.Text(image ? "在 MindVideo 中上传图片，并粘贴处理需求。" : "复制后，在平台粘贴发送", 11); b.Children.Add(status);
            // Checks run in order: the task is still listed and not deleted; for a quick draft,
            // the review is still open at the same revision; the prompt is not blank; a platform
            // is selected; the copy succeeded. Any failure leaves the prompt text in place. The
            // URL opens only after a successful copy, so an open failure still leaves the text on
            // the clipboard.
            b.Children.Add(UI.Primary(image ? "复制需求并打开 MindVideo" : "复制问题并打开 AI", () => { if (task != null && (!App.State.Tasks.Contains(task) || task.Deleted)) { status.Text = "任务已移除，请重新打开。"; return; } if (task == null && !independent && (!captureReviewOpen || captureDraftRevision != revision)) { status.Text = "草稿已改变，请重新打开。"; return; } if (string.IsNullOrWhiteSpace(prompt.Text)) { status.Text = "请先填写问题。"; return; } if (chooser.SelectedIndex < 0) { status.Text = "请选择平台。"; return; } if (!CopyToolText(prompt.Text)) { status.Text = "复制失败，输入已保留，请重试。"; return; } status.Text = App.TryOpen(choices[chooser.SelectedIndex].Url, false) ? (image ? "需求已复制，请在平台上传图片并粘贴需求。" : "已复制，请在平台粘贴发送。") : "已复制，但打开失败，请重试。"; }));
            return win;
        }
        /// <summary>
        /// Delegate form of the city search, passed to TaskToolRules.FindCities.
        /// </summary>
        async Task<List<WeatherCity>> FindWeatherCities(string name) => await SearchCityAsync(name);
        async Task RefreshTaskWeather(WeatherCity city) => await RefreshWeatherCity(city);
        /// <summary>
        /// Route-and-weather window. serviceDraft, when given, receives city, date and location
        /// edits, and draftChanged is called after city and date edits. contextValid gates opening
        /// the route map.
        /// </summary>
        internal Window CreateRouteWeather(string tool, Todo task, bool independent, Func<bool> contextValid = null, ToolDraft serviceDraft = null, Action draftChanged = null) {
            var taskText = task == null ? (independent ? "" : quick.Text) : task.Text;
            // Location priority: the service draft when it is initialized or non-empty, then the
            // task's plan location or draftLocation, then a destination extracted from the text.
            var saved = task == null ? draftLocation : PlanInfo(task).Location;
            if (string.IsNullOrWhiteSpace(saved)) saved = TaskDestination.Extract(taskText);
            if (serviceDraft != null && (serviceDraft.Initialized || serviceDraft.Location.Length > 0)) saved = serviceDraft.Location;
            var win = UI.Dialog("路线与天气", 360);
            var stack = new StackPanel { Margin = new Thickness(22, 18, 22, 22) }; win.Content = stack;
            var title = UI.Text(taskText.Length > 0 ? taskText : "路线与天气", 15); title.FontWeight = FontWeights.SemiBold; title.Margin = new Thickness(0, 0, 0, 12); title.TextTrimming = TextTrimming.CharacterEllipsis; title.TextWrapping = TextWrapping.NoWrap; title.ToolTip = title.Text; stack.Children.Add(title);
            var cityBox = UI.Input(""); cityBox.Name = "WeatherCity"; OverviewMaterial.Input(cityBox); OverviewMaterial.WidgetInput(cityBox); cityBox.Padding = new Thickness(10, 2, 24, 2); cityBox.VerticalContentAlignment = VerticalAlignment.Center; cityBox.Margin = new Thickness(0); cityBox.Height = 36; cityBox.MinHeight = 36; cityBox.FontSize = 13; cityBox.MinWidth = 90; cityBox.ToolTip = "输入城市自动查找；回车立即查找，点击结果选择";
            // The city hint comes from the location and falls back to the task text. An empty hint
            // uses the home city instead.
            var hint = TaskWeather.Hint(saved, App.State.WeatherCities); if (hint.Length == 0) hint = TaskWeather.Hint(taskText, App.State.WeatherCities);
            var selected = hint.Length == 0 ? TaskWeather.Home(App.State) : App.State.WeatherCities.FirstOrDefault(c => TaskWeather.Matches(c, hint));
            // A saved city rejected by ValidSaved is dropped unless WeatherLookupForTest is set.
            if (selected != null && WeatherLookupForTest == null && !DirectCitySearch.ValidSaved(selected)) selected = null;
            // Box text priority: the draft's city, then the matched city's name, then the raw
            // hint.
            cityBox.Text = serviceDraft != null && serviceDraft.City.Length > 0 ? serviceDraft.City : selected == null ? hint : selected.Name;
            if (serviceDraft != null && serviceDraft.City.Length > 0)
                selected = App.State.WeatherCities.FirstOrDefault(c => TaskWeather.Matches(c, serviceDraft.City));
            if (selected != null && WeatherLookupForTest == null && !DirectCitySearch.ValidSaved(selected)) selected = null;
            // ShortName replaces the text for a known city. choosingCity later stops programmatic
            // writes from counting as user edits.
            if (selected != null) cityBox.Text = WeatherPanel.ShortName(selected); bool choosingCity = false;
            // The date starts at the task's due date or the preview time. Independent windows and
            // unset dates use today, and a draft date overrides both.
            var date = task == null ? PreviewTime.Due : task.Due; if (independent || date == DateTime.MinValue) date = DateTime.Today;
            if (serviceDraft != null && serviceDraft.Date != DateTime.MinValue) date = serviceDraft.Date.Date;
            // The year is shown only for dates outside the current year, and "（今天）" marks today.
            Func<string> dateText = () => date.ToString(date.Year == DateTime.Today.Year ? "M月d日" : "yyyy年M月d日") + (date.Date == DateTime.Today ? "（今天）" : "");
            // The no-op action is a placeholder; the date toggle is attached through Click further
            // down.
            var dateButton = UI.Button(dateText() + "  ▾", () => { }); dateButton.Name = "WeatherDate"; dateButton.Background = Brushes.Transparent; dateButton.Padding = new Thickness(0); dateButton.Margin = new Thickness(0); dateButton.MinHeight = 0; dateButton.MinWidth = 112; dateButton.Height = 36; dateButton.FontSize = 12; dateButton.HorizontalContentAlignment = HorizontalAlignment.Right;
            // Columns: the city box takes the remaining width, then a 12-pixel gap, then the
            // 112-pixel date button.
            var selectors = new Grid { Margin = new Thickness(0, 0, 0, 16) }; selectors.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); selectors.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) }); selectors.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) }); selectors.Children.Add(cityBox);
            var cityArrow = UI.Button("", () => { }); cityArrow.Name = "OpenCityChoices"; cityArrow.Content = WidgetIcons.Make("down", 12); cityArrow.Width = 20; cityArrow.Height = 24; cityArrow.MinWidth = cityArrow.MinHeight = 0; cityArrow.Margin = new Thickness(0); cityArrow.Padding = new Thickness(0); cityArrow.Background = Brushes.Transparent; cityArrow.HorizontalAlignment = HorizontalAlignment.Right; cityArrow.VerticalAlignment = VerticalAlignment.Center; cityArrow.ToolTip = "选择或输入城市"; selectors.Children.Add(cityArrow);
            // The placeholder's visibility follows cityBox.Text through the converter with
            // "empty". Disabling hit-testing lets clicks reach the box underneath.
            var placeholder = UI.Text("选择城市", 12); placeholder.Margin = new Thickness(10, 0, 24, 0); placeholder.VerticalAlignment = VerticalAlignment.Center; placeholder.IsHitTestVisible = false; placeholder.Foreground = UI.Muted; placeholder.SetBinding(UIElement.VisibilityProperty, new Binding("Text") { Source = cityBox, Converter = new ToolMessageVisibility(), ConverterParameter = "empty" }); selectors.Children.Add(placeholder);
            Grid.SetColumn(dateButton, 2); selectors.Children.Add(dateButton); stack.Children.Add(selectors);
            // The box takes the grid's height only on the first layout, when the previous height
            // is zero.
            selectors.SizeChanged += (_, e) => { if (e.PreviousSize.Height <= 0) cityBox.Height = e.NewSize.Height; };
            var destinationLabel = UI.Text("目的地", 12); stack.Children.Add(destinationLabel); var address = UI.Input(saved); address.Name = "ToolLocation"; OverviewMaterial.Input(address); OverviewMaterial.WidgetInput(address); address.Padding = new Thickness(10, 6, 10, 6); address.Margin = new Thickness(0); address.Height = 42; address.FontSize = 14; address.MaxLength = AppState.UiTextLimit; address.ToolTip = "输入地点名称或具体地址";
            var destinationSurface = OverviewMaterial.Surface(address, OverviewMaterial.B("ControlSurface"), new Thickness(8, 4, 8, 4), 8); stack.Children.Add(destinationSurface);
            var weather = UI.Text("", 13); weather.Name = "TaskWeatherSummary"; weather.Margin = new Thickness(0);
            var range = UI.Text("", 23); range.Name = "TaskWeatherRange"; range.FontWeight = FontWeights.SemiBold; range.Margin = new Thickness(10, 0, 0, 0); range.TextWrapping = TextWrapping.NoWrap;
            var updated = UI.Text("", 10); updated.Name = "TaskWeatherUpdated"; updated.Margin = new Thickness(0, 8, 0, 0);
            var retry = UI.Button("重试", () => { }); retry.Name = "RouteWeatherRetry"; retry.Background = Brushes.Transparent; retry.Margin = new Thickness(0); retry.Padding = new Thickness(3); retry.MinHeight = 0; retry.Height = 26; retry.Visibility = Visibility.Collapsed;
            var weatherIcon = new ContentControl { Name = "RouteWeatherIcon", Width = 20, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            var summary = new Grid(); summary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); summary.ColumnDefinitions.Add(new ColumnDefinition()); summary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            summary.Children.Add(weatherIcon); Grid.SetColumn(weather, 1); summary.Children.Add(weather); Grid.SetColumn(range, 2); summary.Children.Add(range);
            var weatherStack = new StackPanel(); weatherStack.Children.Add(summary); weatherStack.Children.Add(updated); weatherStack.Children.Add(retry);
            var weatherSurface = OverviewMaterial.Surface(weatherStack, OverviewMaterial.B("ControlSurface"), new Thickness(10), 8);
            // The last child is weatherSurface, which is spaced 16 pixels from its neighbours.
            stack.Children.Add(weatherSurface); ((FrameworkElement)stack.Children[stack.Children.Count - 1]).Margin = new Thickness(0, 16, 0, 16);
            var status = UI.Text("", 11); status.Margin = new Thickness(0, 5, 0, 0); status.SetBinding(UIElement.VisibilityProperty, new Binding("Text") { Source = status, Converter = new ToolMessageVisibility() });
            // request counts city searches and weatherRequest counts weather refreshes. A callback
            // compares its own id with these to know whether it is still current.
            string cityFeedback = ""; bool closed = false; int request = 0; int weatherRequest = 0;
            var results = new ListBox { Name = "CityResults", DisplayMemberPath = "Name", MaxHeight = 180, MinWidth = 220 };
            // The result list goes in at index 2, right below the selectors grid, and its width
            // follows the grid.
            results.Visibility = Visibility.Collapsed; results.MinWidth = 0; results.MaxHeight = 120; results.Margin = new Thickness(0, 2, 0, 10); results.HorizontalAlignment = HorizontalAlignment.Left; results.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = selectors }); selectors.Margin = new Thickness(0, 0, 0, 2); stack.Children.Insert(2, results);
            // These start as null because the closures refer to each other. Retry and the handlers
            // read them when they run, after the real assignments below.
            Action show = null; string refreshingTarget = null; Action refresh = null;
            retry.Click += (_, __) => refresh();
            // A reply is dropped when a newer search started, the content is hidden (it may sit in
            // a tool panel instead of win), the address changed, or the query no longer matches
            // the box.
            Action search = () => { status.Text = TaskToolRules.WaitingStatus(TaskToolRules.LocationWaitingKind("天气"), AppState.UiTextLimit); int id = ++request, routeKey = address.Text.GetHashCode(); selected = null; TaskToolRules.FindCities(cityBox.Text, FindWeatherCities, (items, query, error) => { if (id != request || !stack.IsVisible || routeKey != address.Text.GetHashCode() || !string.Equals(query, DirectCitySearch.CurrentQuery(cityBox), StringComparison.Ordinal)) return; results.ItemsSource = items; show(); if (items.Count == 1) { selected = items[0]; cityBox.Text = WeatherPanel.ShortName(items[0]); selected = null; status.Text = "左下角有城市建议，请选择一项"; } ToolChoiceSearchHost.SetStatus(status, TaskToolRules.CityResultStatus(items.Count, error)); }); };
            // The list and status are lifted by a margin of the grid offset minus 135. The window
            // grows to fit, clamped to 322–560: an offset of 40 with a 100-pixel list gives 164,
            // so 322 is used. Z-index 40 draws both over later siblings.
            show = () => { results.Measure(new Size(win.Width - 44, 140)); var point = selectors.TransformToAncestor(stack).Transform(new Point(0, 0)); results.Margin = new Thickness(0, point.Y - 135.0, 0, 0); status.Margin = results.Margin; if (selected == null || results.ItemsSource != null) win.Height = Math.Min(560, Math.Max(322, point.Y + results.DesiredSize.Height + 24)); foreach (var element in new UIElement[] { results, status }) { element.Visibility = Visibility.Visible; Panel.SetZIndex(element, 40); } };
            // Every edit hides old results, resets the height, starts a new search and goes into
            // the service draft; the text a pick writes does neither.
            cityBox.TextChanged += (_, __) => { if (choosingCity) return; results.Visibility = Visibility.Collapsed; status.Visibility = Visibility.Collapsed; win.Height = 322; search(); if (serviceDraft != null) { serviceDraft.City = cityBox.Text; draftChanged?.Invoke(); } };
            // Like WeatherRouteScope.HasNoCity: a delayed or Enter search runs only while no city
            // is chosen, so a picked city is not searched again.
            DirectCitySearch.Bind(cityBox, win, search, () => selected == null);
            // The arrow shows the list area at once, before the new results arrive.
            cityArrow.Click += (_, __) => { search(); show(); };
            // Choosing a city remembers it, puts its display name in the box and clears the list
            // before the weather refresh. A city that can't be remembered is not used.
            results.SelectionChanged += (_, __) => { if (results.SelectedItem is WeatherCity city) { if (!DirectCitySearch.Remember(App, city, out var chosen, false)) { status.Text = "城市选择未保存，请重试"; results.SelectedIndex = -1; return; } choosingCity = true; try { cityBox.Text = WeatherPanel.ShortName(chosen); } finally { choosingCity = false; } selected = chosen; if (serviceDraft != null) { serviceDraft.City = chosen.Name; draftChanged?.Invoke(); } results.Visibility = Visibility.Collapsed; results.ItemsSource = null; status.Text = ""; win.Height = 322; refresh(); } };
            // The date steps forward from today and back from any other day. Today goes to
            // tomorrow and back, while a due date five days ahead steps to four days ahead. Each
            // step hides the list, stores the date in the draft and refreshes the weather.
            dateButton.Click += (_, __) => { ToolChoiceSearchHost.HideChoices(results, status); win.Height = 322; date = date.Date.AddDays(date.Date == DateTime.Today ? 1 : -1); dateButton.Content = dateText() + "  ▾"; if (serviceDraft != null) { serviceDraft.Date = date; draftChanged?.Invoke(); } refresh(); };
            // The forecast shown is the chosen city's cached day; a refresh fetches it again, and
            // only the latest request may write back. cancelRefresh makes any request in flight stale.
            WeatherCity weatherCity = null;
            // The first summary line is used when no cached day matches the date; the other lines
            // are joined with " · " below it. The day is matched by its yyyy-MM-dd string. The
            // range rounds with "0", so 12.4 and 20.6 show "12–21°".
            Action showWeather = () => { var lines = TaskWeather.Summary(weatherCity, date).Split('\n'); var day = weatherCity == null ? null : weatherCity.Days.FirstOrDefault(d => d.Date == date.ToString("yyyy-MM-dd")); weatherIcon.Content = day == null ? null : WidgetIcons.Weather(day.Code, 20d); weather.Text = day == null ? lines[0] : WeatherPanel.Label(day.Code); range.Text = day == null ? "" : day.Low.ToString("0") + "–" + day.High.ToString("0") + "°"; updated.Text = string.Join(" · ", lines.Skip(1)); retry.Visibility = weatherCity == null ? Visibility.Collapsed : Visibility.Visible; };
            Action cancelRefresh = () => { weatherRequest++; refreshingTarget = null; };
            // The cached forecast is shown before fetching. A city already being refreshed is not
            // fetched twice. A failure is stored on city.Error. A stale request returns without
            // touching the retry button, which the newer request now owns. Redrawing happens only
            // if the same city is still shown.
            refresh = async () => { weatherCity = selected ?? App.State.WeatherCities.FirstOrDefault(c => TaskWeather.Matches(c, cityBox.Text)); showWeather(); var city = weatherCity; if (city == null || refreshingTarget == city.Name) return; int id = ++weatherRequest; refreshingTarget = city.Name; retry.IsEnabled = false; try { await RefreshTaskWeather(city); } catch { city.Error = "更新失败，请重试"; } if (id != weatherRequest) return; refreshingTarget = null; retry.IsEnabled = true; if (weatherCity == city) showWeather(); };
            // Like the other route buttons, the map opens through OpenRouteMap with the chosen city.
            var route = UI.Primary("查看路线", () => { if (contextValid != null && !contextValid()) return; var location = address.Text.Trim(); if (location.Length == 0) return; status.Text = OpenRouteMap(location, weatherCity, contextValid != null); }); route.Name = "OpenRoute"; route.Height = 36; route.Margin = new Thickness(0); route.IsEnabled = !string.IsNullOrWhiteSpace(address.Text);
            stack.Children.Add(route);
            var tip = UI.Text(App.State.DefaultExternalMap == "百度" ? "在百度地图确认路线与起点" : "在高德确认路线与起点", 10); tip.Margin = new Thickness(0, 8, 0, 0); stack.Children.Add(tip); stack.Children.Add(status);
            // For the weather tool only, the destination and route controls are hidden; they are
            // still built and wired.
            if (tool == "天气") { destinationLabel.Visibility = Visibility.Collapsed; destinationSurface.Visibility = Visibility.Collapsed; route.Visibility = Visibility.Collapsed; tip.Visibility = Visibility.Collapsed; }
            // Each address edit stores the text in the draft, marks it initialized so a reopen
            // prefers it even when empty, and asks ToolDraftStore to save.
            address.TextChanged += (_, __) => { route.IsEnabled = !string.IsNullOrWhiteSpace(address.Text); if (serviceDraft != null) { serviceDraft.Location = address.Text; serviceDraft.Initialized = true; ToolDraftStore.Request(); } };
            if (serviceDraft != null) { serviceDraft.Location = address.Text; serviceDraft.Initialized = true; }
            // started keeps the first refresh to a single run if Loaded fires again. Unloading or
            // closing makes any fetch in flight stale. The closing show() positions and reveals
            // the list and status.
            bool started = false; stack.Loaded += (_, __) => { if (!started) { started = true; refresh(); } }; stack.Unloaded += (_, __) => cancelRefresh(); win.Closed += (_, __) => cancelRefresh(); show();
            return win;
        }
        /// <summary>
        /// Opens the priority menu for the task as the anchor's context menu, placed at the anchor.
        /// </summary>
        void OverviewPriorityMenu(Todo task, FrameworkElement anchor) {
            var menu = FocusedPriorityMenu(task);
            anchor.ContextMenu = menu; menu.PlacementTarget = anchor; menu.IsOpen = true;
        }
    }
}
