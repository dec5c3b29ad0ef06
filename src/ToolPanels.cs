/*
 * Hosts one of three tools chosen by its key (a calculator, a route-and-weather view, or an AI
 * request helper) inside a panel window. The panel can be bound to a task, to a capture draft
 * taken from the tasks panel's quick entry, or used independently. Bind chooses a context key and
 * its ToolDraft, then RenderService rebuilds the body from that draft. Edits restart a 600 ms
 * timer whose save calls App.TrySaveState, and Flush forces that save before any rebind, release,
 * close or launch. Refreshes requested while the user is typing or has the context menu open are
 * deferred until focus leaves the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Norvetra
{
    /// <summary>
    /// Key selects the tool: "calculator" and "ai-helper" get their own builders, and any other key
    /// renders the route view.
    /// </summary>
    public sealed class TaskServicePanel : PanelWindow
    {
        /// <summary>
        /// Null when the panel serves a capture draft or runs independently.
        /// </summary>
        private Todo task;
        /// <summary>
        /// Quick-entry text captured at bind time; Valid compares it with Plan.QuickEntry.Text to
        /// detect that the capture has changed underneath the panel.
        /// </summary>
        private string draftText;
        /// <summary>
        /// Stays null for the calculator. Capture drafts live only in captureDrafts and never in
        /// App.State.ToolDrafts.
        /// </summary>
        private ToolDraft draft;
        private TextBox input;
        private TextBlock status, answer;
        private ComboBox chooser;
        /// <summary>
        /// Window built by Plan.CreateRouteWeather whose content is moved into this panel. It is
        /// closed before every rebind or route rebuild.
        /// </summary>
        private Window embedded;
        /// <summary>
        /// Re-entrancy guard for RenderService. While it is set, size-change and status handlers
        /// skip FitWidgetContent.
        /// </summary>
        private bool rendering;
        /// <summary>
        /// Calculator expression per ContextKey, held in memory only and never passed through the
        /// draft save.
        /// </summary>
        private readonly Dictionary<string, string> expressions = new Dictionary<string, string>();
        private DispatcherTimer saveTimer;
        /// <summary>
        /// Holds "" when unbound, otherwise a task id, "independent" or "capture:" plus a revision.
        /// Joined with Key it forms the draft key, e.g. "ai-helper:independent".
        /// </summary>
        internal string ContextKey;
        /// <summary>
        /// Status survives re-renders here, because RenderService recreates the status TextBlock
        /// each time.
        /// </summary>
        private string unsavedStatus = "";
        /// <summary>
        /// Snapshot of Plan.ToolDraftRevision at bind time, checked again by Valid.
        /// </summary>
        private long captureRevision;
        private readonly Dictionary<string, ToolDraft> captureDrafts = new Dictionary<string, ToolDraft>();
        private bool deferredTaskRefresh;
        private bool serviceMenuOpen;

        /// <summary>
        /// Any key other than the two named ones gets the AI title. Only "ai-helper" opens 380
        /// wide; the others open 320 wide.
        /// </summary>
        internal TaskServicePanel(DesktopApp app, string key)
            : base(app, key, key == "calculator" ? "计算器" : key == "route-weather" ? "路线与天气" : "AI辅助",
                   SystemParameters.WorkArea.Left + 40, SystemParameters.WorkArea.Top + 60, key == "ai-helper" ? 380 : 320, 360)
        {
            MinWidth = 300;
            saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            // Each edit stops and restarts the timer, so the save runs once, 600 ms after the last
            // edit in a burst.
            saveTimer.Tick += (o, e) => { saveTimer.Stop(); SaveDraft(); };
            SizeChanged += (o, e) => { if (!rendering) FitWidgetContent(); };
            // Closing is never cancelled, even if this save fails.
            Closing += (o, e) => Flush();
            ContextMenuOpening += (o, e) => serviceMenuOpen = true;
            ContextMenuClosing += (o, e) => {
                serviceMenuOpen = false;
                // Queued at Background priority so the focus test sees the state after the menu
                // has closed. A refresh deferred by RefreshAssignedTask then runs only if focus
                // has left the panel.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
                    if (deferredTaskRefresh && !IsKeyboardFocusWithin) {
                        deferredTaskRefresh = false;
                        RefreshAssignedTask();
                    }
                }));
            };
            LostKeyboardFocus += (o, e) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
                if (deferredTaskRefresh && !IsKeyboardFocusWithin) {
                    deferredTaskRefresh = false;
                    RefreshAssignedTask();
                }
            }));
        }

        /// <summary>
        /// Refits the window unless a render is in progress, since the render fits the window
        /// itself at its end.
        /// </summary>
        internal void SetStatus(string value)
        {
            unsavedStatus = value;
            if (status != null) { status.Text = value; if (!rendering) FitWidgetContent(); }
        }

        /// <summary>
        /// Guards actions against a stale context and explains any refusal in the status line. A
        /// capture binding is stale once review closes, the draft revision moves, or the
        /// quick-entry text differs. A task binding is stale once the task is done, deleted or no
        /// longer in App.State.Tasks.
        /// </summary>
        private bool Valid()
        {
            if (task == null && ContextKey.StartsWith("capture:")) {
                if (!Plan.CaptureReviewOpen || Plan.ToolDraftRevision != captureRevision || Plan.QuickEntry.Text != draftText) {
                    SetStatus("待办草稿已改变，请从当前草稿重新打开。");
                    return false;
                }
            }
            if (task != null && (!App.State.Tasks.Contains(task) || task.Deleted || task.Done)) {
                SetStatus("任务已完成或移除，请切换到当前任务。");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A task that is gone releases the panel. Otherwise a re-render is postponed while the
        /// user is typing or using the menu. Unbound panels are never re-rendered from here.
        /// </summary>
        internal void RefreshAssignedTask()
        {
            if (task != null && (task.Done || task.Deleted || !App.State.Tasks.Contains(task))) {
                ReleaseAssignedTask();
                return;
            }
            if (IsKeyboardFocusWithin || serviceMenuOpen) {
                deferredTaskRefresh = true;
                return;
            }
            if (task != null) RenderService();
        }

        internal string BoundTaskId { get { return task == null ? "" : task.Id; } }

        /// <summary>
        /// Returns true with nothing to do when unbound. The draft is flushed before hiding so
        /// unsaved input is not lost.
        /// </summary>
        internal bool ReleaseAssignedTask()
        {
            if (task == null) return true;
            if (!Flush()) return false;
            string previous = Place.ToolTaskId;
            // ToolTaskId is cleared before the visibility change and restored on failure, so the
            // place record keeps matching a panel that is still shown.
            Place.ToolTaskId = "";
            string error;
            if (!App.SetServiceVisible(this, false, out error)) {
                Place.ToolTaskId = previous;
                SetStatus("组件未能关闭，草稿已保留，请重试。 " + error);
                return false;
            }
            task = null; draft = null; ContextKey = "";
            deferredTaskRefresh = false;
            return true;
        }

        /// <summary>
        /// Stopping the timer first prevents a second save once this one has run.
        /// </summary>
        internal bool Flush() { saveTimer.Stop(); return SaveDraft(); }
        /// <summary>
        /// Returns true without saving when there is no draft, as for the calculator.
        /// </summary>
        private bool SaveDraft()
        {
            if (draft == null) return true;
            string error;
            if (!App.TrySaveState(out error)) { SetStatus("草稿保存失败，输入已保留，请重试。"); return false; }
            // Clears only a previous save-failure message and leaves every other status in place.
            if (unsavedStatus.StartsWith("草稿保存失败")) { unsavedStatus = ""; if (status != null) status.Text = ""; }
            return true;
        }

        /// <summary>
        /// Flushes the previous context first. If that fails it returns false with the old binding
        /// untouched.
        /// </summary>
        internal bool Bind(Todo target, string capture = null)
        {
            if (ContextKey != "" && !Flush()) return false;
            if (embedded != null) { embedded.Close(); embedded = null; }
            unsavedStatus = "";
            task = target; Place.ToolTaskId = target == null ? "" : target.Id;
            draftText = capture ?? ""; captureRevision = Plan.ToolDraftRevision;
            // Example: a target with Id "t1" gives "t1"; no target with a blank capture gives
            // "independent"; capture text at revision 7 gives "capture:7".
            ContextKey = target != null ? target.Id : string.IsNullOrWhiteSpace(capture) ? "independent" : "capture:" + captureRevision;
            string key = Key + ":" + ContextKey;
            // Non-calculator drafts are found or created per context key, capture drafts in
            // captureDrafts and the rest in App.State.ToolDrafts. The AI helper seeds Input from
            // the title once and then sets Initialized, so later binds keep the user's edits.
            if (Key == "calculator") draft = null;
            else { if (ContextKey.StartsWith("capture:")) { if (!captureDrafts.TryGetValue(key, out draft)) { draft = new ToolDraft { Key = key }; captureDrafts[key] = draft; } } else { draft = App.State.ToolDrafts.FirstOrDefault(d => d.Key == key); if (draft == null) { draft = new ToolDraft { Key = key }; App.State.ToolDrafts.Add(draft); } } if (Key == "ai-helper" && !draft.Initialized) { if (TitleContext.Length > 0) draft.Input = Plan.ServiceIsImage(task, TitleContext) ? Plan.ServiceImagePrompt(TitleContext) : ExternalToolLinks.Prompt(TitleContext, ""); draft.Initialized = true; } }
            RenderService(); return true;
        }

        private static void AutoMessage(TextBlock text)
        {
            // Without a converter parameter the text shows only when it is not blank.
            text.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Text") { Source = text, Converter = new ToolMessageVisibility() });
        }

        private string TitleContext { get { return task != null ? task.Text : draftText; } }
        /// <summary>
        /// First throws InvalidOperationException when App.Panels holds no TasksPanel.
        /// </summary>
        private TasksPanel Plan { get { return App.Panels.OfType<TasksPanel>().First(); } }
        private UIElement Soft(UIElement child)
        {
            return OverviewMaterial.Surface(child, OverviewMaterial.B("ControlSurface"), new Thickness(6, 6, 6, 6));
        }
        private Button ActionButton(string label, Action action, bool primary = false)
        {
            Button button = primary ? UI.Primary(label, action) : UI.Button(label, action);
            if (primary) OverviewMaterial.PrimaryButton(button); else OverviewMaterial.Button(button);
            button.Margin = new Thickness(2);
            return button;
        }

        internal void RenderService()
        {
            // The whole body is rebuilt on every call; input controls are recreated from the
            // draft.
            if (rendering) return;
            rendering = true;
            try {
                ApplyContentChrome();
                ApplyOverviewMaterial();
                Body.Children.Clear();
                status = UI.Text("");
                AutoMessage(status);
                status.Text = unsavedStatus;
                var body = new StackPanel { Margin = new Thickness(6, 24, 6, 4) };
            // An unbound panel falls back to the persisted independent draft, creating it if
            // needed.
            if (ContextKey == "") { ContextKey = "independent"; if (Key != "calculator") { draft = App.State.ToolDrafts.FirstOrDefault(d => d.Key == Key + ":independent"); if (draft == null) { draft = new ToolDraft { Key = Key + ":independent" }; App.State.ToolDrafts.Add(draft); } } }
                // The folded view shows only a trimmed one-line title and a one-line summary for
                // the tool.
                if (Place.Folded) {
                    var title = UI.Text(Key == "calculator" ? expressions.ContainsKey(ContextKey) ? expressions[ContextKey] : "计算器"
                        : Key == "route-weather" ? RouteBrief() : TitleContext.Length == 0 ? "AI辅助" : TitleContext, 16);
                    title.TextTrimming = TextTrimming.CharacterEllipsis;
                    title.TextWrapping = TextWrapping.NoWrap;
                    // Keeps at least 100 pixels of title even in a very narrow window.
                    title.MaxWidth = Math.Max(100, Width - 40);
                    body.Children.Add(title);
                    body.Children.Add(UI.Text(Key == "calculator" ? ResultForExpression() : Key == "ai-helper" ? AiBrief() : RoutePlaceBrief()));
                }
                else {
                    if (Key == "calculator") BuildCalculator(body);
                    else if (Key == "ai-helper") BuildAi(body);
                    else BuildRoute(body);
                }
                Body.Children.Add(Soft(body));
                FitWidgetContent(body);
                QueueAppearance();
            } finally { rendering = false; }
        }

        private string AiBrief()
        {
            // An empty Platform means the default external AI URL. If no shortcut matches, "AI" is
            // shown.
            AiShortcut chosen = App.State.AiShortcuts.FirstOrDefault(a => a.Url == (draft.Platform.Length == 0 ? App.State.DefaultExternalAiUrl : draft.Platform));
            return (chosen == null ? "AI" : chosen.Name) + " · 需求草稿已保留";
        }
        private WeatherCity RouteCity()
        {
            // A saved city name missing from WeatherCities yields null, and RouteBrief then shows
            // the generic title.
            if (draft.City.Length != 0) return App.State.WeatherCities.FirstOrDefault(c => c.Name == draft.City);
            return TaskWeather.Home(App.State);
        }
        private DateTime RouteDate()
        {
            // Precedence: the draft's date, then the task's due date, then today.
            return draft.Date != DateTime.MinValue ? draft.Date : task != null && task.Due != DateTime.MinValue ? task.Due : DateTime.Today;
        }
        private string RouteBrief()
        {
            WeatherCity city = RouteCity();
            // Only the first line of the weather summary fits the folded view.
            return city == null ? "路线与天气" : WeatherPanel.ShortName(city) + " · " + TaskWeather.Summary(city, RouteDate()).Split('\n')[0];
        }
        private string RoutePlaceBrief()
        {
            // Destination falls back from the draft to the task's plan info, then to text
            // extracted from the title.
            string destination = draft.Location.Length > 0 ? draft.Location : task == null ? "" : Plan.PlanInfo(task).Location;
            if (destination.Length == 0) destination = TaskDestination.Extract(TitleContext);
            return (destination.Length == 0 ? "未填写目的地" : destination) + " · " + RouteDate().ToString("M/d");
        }
        private string ResultForExpression()
        {
            decimal value; string error;
            string expression = expressions.ContainsKey(ContextKey) ? expressions[ContextKey] : "";
            // Up to 28 fractional digits with trailing zeros dropped, using the invariant culture:
            // 2.50 shows as "2.5". A failed evaluation gives "".
            return LocalCalculator.Try(expression, out value, out error)
                ? value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        private void BuildCalculator(StackPanel body)
        {
            string expression;
            // The first visit to a context seeds the expression from a budget found in the title;
            // the result, even "", is cached so seeding happens once.
            if (!expressions.TryGetValue(ContextKey, out expression)) { TaskBudget budget; TaskToolRules.Budget(TitleContext, out budget); expression = budget == null ? "" : budget.Expression; expressions[ContextKey] = expression; }
            input = UI.Input(expression); input.Name = "CalculatorExpression";
            input.MaxLength = AppState.UiTextLimit;
            input.TextAlignment = TextAlignment.Right;
            // Stored on every keystroke but outside the draft, so the expression is not saved with
            // state.
            input.TextChanged += (o, e) => expressions[ContextKey] = input.Text;
            body.Children.Add(Soft(input));
            answer = UI.Text("0", 34);
            answer.Name = "CalculatorResult";
            answer.TextAlignment = TextAlignment.Right;
            body.Children.Add(answer);
            Action calculate = () => {
                decimal value; string error;
                bool ok = LocalCalculator.Try(input.Text, out value, out error);
                // Errors replace the result in a 12-point font so longer messages fit.
                answer.FontSize = ok ? 34 : 12;
                answer.Text = ok ? value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture) : error;
            };
            var functions = new UniformGrid { Columns = 2 };
            functions.Children.Add(ActionButton("清空", () => { input.Clear(); answer.Text = "0"; answer.FontSize = 34; }));
            functions.Children.Add(ActionButton("退格", () => { if (input.Text.Length > 0) input.Text = input.Text.Substring(0, input.Text.Length - 1); }));
            body.Children.Add(functions);
            var pad = new UniformGrid { Columns = 4 };
            string[] keys = { "7", "8", "9", "÷", "4", "5", "6", "×", "1", "2", "3", "−", "0", ".", "%", "+" };
            foreach (string key in keys) {
                string current = key;
                Button button = ActionButton(current, () => { input.Text += current; input.CaretIndex = input.Text.Length; });
                button.Height = 38; button.FontSize = 16; pad.Children.Add(button);
            }
            body.Children.Add(pad);
            body.Children.Add(ActionButton("=", calculate, true));
            // Enter evaluates and is marked handled so it does not reach the text box.
            input.PreviewKeyDown += (o, e) => { if (e.Key == System.Windows.Input.Key.Return) { calculate(); e.Handled = true; } };
            // Seeded expressions show their result immediately.
            if (expression.Length > 0) calculate();
        }

        private void BuildAi(StackPanel body)
        {
            var title = UI.Text(TitleContext.Length == 0 ? "AI辅助" : TitleContext, 14);
            title.FontWeight = FontWeights.SemiBold; title.TextTrimming = TextTrimming.CharacterEllipsis; title.TextWrapping = TextWrapping.NoWrap;
            title.ToolTip = task == null ? title.Text : "点击返回当前任务";
            if (task != null) { Button linkButton = UI.Button("", () => { if (Valid()) Plan.OpenRecommendedTask(task); }); linkButton.Name = "AiTaskReturn"; linkButton.Content = title; linkButton.ToolTip = "返回当前任务"; linkButton.Cursor = System.Windows.Input.Cursors.Hand; linkButton.Padding = new Thickness(0); linkButton.Margin = new Thickness(0); linkButton.MinHeight = 0; linkButton.Background = System.Windows.Media.Brushes.Transparent; linkButton.HorizontalContentAlignment = HorizontalAlignment.Left; body.Children.Add(linkButton); }
            else body.Children.Add(title);
            body.Children.Add(UI.Text(task == null ? ContextKey.StartsWith("capture:") ? "服务待办草稿" : "独立使用" : "服务当前任务 · AI辅助"));
            var choices = App.State.AiShortcuts.Where(a => ExternalToolLinks.Safe(a.Url)).ToList();
            // Selection starts at the entry matching the saved platform, or the default URL when
            // none is saved.
            chooser = new ComboBox { Name = "ToolPlatform", ItemsSource = choices.Select(a => a.Name).ToArray(), Margin = new Thickness(3, 8, 3, 8), SelectedIndex = choices.FindIndex(a => a.Url == (draft.Platform.Length == 0 ? App.State.DefaultExternalAiUrl : draft.Platform)) };
            // For an image task with no saved platform, the entry named MindVideo is preferred; if
            // it is absent the index becomes -1.
            if (draft.Platform.Length == 0 && Plan.ServiceIsImage(task, TitleContext)) chooser.SelectedIndex = choices.FindIndex(c => c.Name.Equals("MindVideo", StringComparison.OrdinalIgnoreCase));
            // With no match, no saved platform and no default URL, the first entry is chosen.
            if (chooser.SelectedIndex < 0 && draft.Platform.Length == 0 && App.State.DefaultExternalAiUrl == "" && choices.Count > 0) chooser.SelectedIndex = 0;
            // The chosen entry is written back to the draft so the next render starts from it.
            if (chooser.SelectedIndex >= 0 && draft.Platform.Length == 0) draft.Platform = choices[chooser.SelectedIndex].Url;
            chooser.SelectionChanged += (o, e) => { draft.Platform = chooser.SelectedIndex < 0 ? "" : choices[chooser.SelectedIndex].Url; saveTimer.Stop(); saveTimer.Start(); };
            body.Children.Add(chooser);
            var templates = new UniformGrid { Columns = 2 };
            // A template replaces the whole request. The TextChanged handler then copies it into
            // the draft and restarts the save timer.
            foreach (string name in new[] { "列提纲", "整理思路", "改写文案", "图片处理" }) { string type = name; templates.Children.Add(ActionButton(name, () => input.Text = (TitleContext.Length > 0 ? "我正在处理：" + TitleContext + "\n" : "") + "请帮我" + type + "。\n目标：请补充\n需要保留的内容：请补充\n缺少的信息请先询问，不要编造事实。", false)); }
            body.Children.Add(templates);
            body.Children.Add(UI.Text("准备需求（可编辑）", 11));
            input = UI.Input(draft.Input);
            input.Name = "ToolPrompt";
            OverviewMaterial.WidgetInput(input);
            input.MaxLength = 16000;
            input.AcceptsReturn = true; input.TextWrapping = TextWrapping.Wrap; input.Height = 104; input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            input.TextChanged += (o, e) => { draft.Input = input.Text; saveTimer.Stop(); saveTimer.Start(); };
            body.Children.Add(Soft(input));
            if (task != null) {
                // At most two names, from assets that still exist, in the app's material order.
                string materialNames = string.Join(" · ", App.OrderedMaterialIds(task).Select(id => App.State.Assets.FirstOrDefault(a => a.Id == id)).Where(a => a != null).Select(a => a.DisplayName).Take(2));
                if (materialNames.Length > 0) body.Children.Add(UI.Text("相关资料：" + materialNames, 10));
            }
            body.Children.Add(UI.Text("需要分析资料时，请在所选平台自行上传。", 10));
            // Steps run in a fixed order: validate, require text, require a platform only when
            // opening, save, copy, then open. A failed save or copy stops before anything leaves
            // the panel.
            Action<bool> launch = open => {
                if (!Valid()) return;
                if (string.IsNullOrWhiteSpace(input.Text)) { SetStatus("请先填写需求。"); return; }
                if (open && chooser.SelectedIndex < 0) { SetStatus("请选择平台；可在工具偏好中管理入口。"); return; }
                if (!Flush()) return;
                if (!Plan.CopyServiceText(input.Text)) { SetStatus("复制失败，输入已保留，请重试。"); return; }
                if (!open) { SetStatus("已复制需求。"); return; }
                SetStatus(App.TryOpen(choices[chooser.SelectedIndex].Url, true) ? "已复制并打开，请在平台粘贴发送。" : "已复制，但打开失败；可重试或仅复制。");
            };
            Button copyOpen = ActionButton("复制需求并打开 AI", () => launch(true), true); copyOpen.Name = "AiCopyOpen";
            body.Children.Add(copyOpen);
            body.Children.Add(ActionButton("仅复制", () => launch(false)));
            body.Children.Add(status);
            Button retrySave = ActionButton("重试保存草稿", () => { if (Flush()) SetStatus("草稿已保存。"); });
            // The retry button appears only while the status holds a save-failure message.
            retrySave.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Text") { Source = status, Converter = new ToolMessageVisibility(), ConverterParameter = "save" });
            body.Children.Add(retrySave);
        }

        private void BuildRoute(StackPanel body)
        {
            if (embedded != null) { embedded.Close(); embedded = null; }
            // The route view runs independently only when there is neither a task nor a capture.
            // Its edits reuse this panel's save timer.
            embedded = Plan.CreateRouteWeather("地图", task, task == null && !ContextKey.StartsWith("capture:"), () => Valid(), draft, () => { saveTimer.Stop(); saveTimer.Start(); });
            var content = (StackPanel)embedded.Content;
            // The StackPanel is detached from the hidden window first, since a WPF element can
            // have only one parent.
            embedded.Content = null;
            content.Margin = new Thickness(0);
            // Refits when the route content resizes after load, outside a render.
            content.SizeChanged += (o, e) => { if (!rendering && IsLoaded) FitWidgetContent(); };
            body.Children.Add(content);
            body.Children.Add(status);
        }
    }
    /// <summary>
    /// With parameter "empty", text shows only when blank. With "save", it shows only when it
    /// starts with the save-failure prefix. Otherwise it shows when not blank.
    /// </summary>
    internal sealed class ToolMessageVisibility : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type target, object parameter, System.Globalization.CultureInfo culture)
        {
            string text = value as string;
            bool show = parameter as string == "empty" ? string.IsNullOrWhiteSpace(text) : !string.IsNullOrWhiteSpace(text) && (!(parameter as string == "save") || text.StartsWith("草稿保存失败"));
            return show ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// The binding is one-way, so nothing is written back.
        /// </summary>
        public object ConvertBack(object value, Type target, object parameter, System.Globalization.CultureInfo culture) { return System.Windows.Data.Binding.DoNothing; }
    }
}
