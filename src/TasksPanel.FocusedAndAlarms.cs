/*
 * Builds the task panel's focused-overview action row, the tool-preference and global-settings
 * dialogs, a file picker that links files to a task or to the capture draft, the overview height
 * calculations, and the overdue and cancelled-reminder status with its alarm edits. Each change to
 * App.State follows one pattern: keep the old values, apply the new ones, call TrySaveState or
 * CommitTaskChange, and put the old values back if saving fails. This keeps memory in line with
 * what was saved. The attachment picker and the alarm editor also compare a revision taken when
 * they opened and refuse to save if the draft or task has changed since then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Norvetra
{
    public partial class TasksPanel : PanelWindow
    {
        /// <summary>
        /// Builds the complete, put-aside and start-timer buttons under the recommended tools.
        /// OverviewFocused decides where the block goes and where its divider sits. When focused,
        /// the block replaces focusActionHost's child and the divider goes below the buttons.
        /// Otherwise the block is appended to content and the divider goes above them.
        /// </summary>
        void BuildOverviewSceneActions(Todo task, StackPanel content)
        {
            var tools = new StackPanel();
            BuildTaskToolActions(task, tools);
            var buttons = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 12, 0, 0) };
            var done = UI.Primary("完成", () => CompleteFocusedTask(task)); done.Content = WidgetIcons.Label("check", "完成");
            // The primary button's content is replaced by an icon label, so its text and the path
            // strokes inside Viewbox, Canvas and Path are set to white here.
            foreach (var text in ((StackPanel)done.Content).Children.OfType<TextBlock>()) text.Foreground = Brushes.White;
            foreach (var icon in ((StackPanel)done.Content).Children.OfType<Viewbox>()) if (icon.Child is Canvas canvas) foreach (Path path in canvas.Children.OfType<Path>()) path.Stroke = Brushes.White;
            var stash = Small("先放一放", () => PutFocusedTaskAside()); stash.Content = WidgetIcons.Label("clock", "先放一放");
            var timer = Small("开始计时", () => BeginOptionalTimer(false)); timer.Content = WidgetIcons.Label("play", "开始计时");
            // Gives all three buttons the same size so they split the grid's three columns evenly;
            // MinWidth 0 lets them shrink with the panel.
            foreach (var button in new[] { done, stash, timer }) { button.Height = 36; button.MinWidth = 0; button.Padding = new Thickness(2); button.Margin = new Thickness(3, 0, 3, 0); buttons.Children.Add(button); }
            if (!OverviewFocused) tools.Children.Add(new Border { Height = 1, Background = OverviewMaterial.B("BorderBrush"), Margin = new Thickness(0, 8, 0, 0) });
            tools.Children.Add(buttons);
            if (OverviewFocused) tools.Children.Add(new Border { Height = 1, Background = OverviewMaterial.B("BorderBrush"), Margin = new Thickness(0, 16, 0, 0) });
            if (OverviewFocused) focusActionHost.Child = tools; else content.Children.Add(tools);
        }
        void BuildTaskToolActions(Todo task, StackPanel content)
        {
            content.Children.Add(RecommendedActions(task.Text, task));
        }
        /// <summary>
        /// Rebuilds the review tools from the quick input's current text with no task, and does
        /// nothing if reviewTools has not been built yet. The save-failure line and the linked-file
        /// count come after the recommendations.
        /// </summary>
        void RefreshReviewRecommendations()
        {
            if (reviewTools == null) return;
            reviewTools.Children.Clear();
            reviewTools.Children.Add(RecommendedActions(quick.Text, null));
            if (SaveFailureVisible) reviewTools.Children.Add(UI.Text("保存失败，输入已保留，请重试", 12));
            if (reviewFiles.Length > 0) reviewTools.Children.Add(UI.Text("已关联 " + reviewFiles.Length + " 份资料", 12));
        }
        internal System.Windows.Controls.ContextMenu BuildFocusedMenu()
        {
            return BuildCommonCardMenu();
        }
        void OpenTaskToolsMenu()
        {
            // The menu is attached to the header and placed against it before it opens, so it pops
            // up at the header.
            var menu = BuildFocusedMenu(); overviewHeader.ContextMenu = menu; menu.PlacementTarget = overviewHeader; menu.IsOpen = true;
        }
        internal Window CreateToolPreferences()
        {
            // Preferences for the default map, the default AI shortcut and the home weather city;
            // nothing is written to state until the save button passes.
            var win = UI.Dialog("工具偏好", 360); var root = new StackPanel { Margin = new Thickness(24, 18, 24, 24) }; win.Content = root;
            // Any stored map value other than the second option selects index 0.
            root.Children.Add(UI.Text("默认地图", 13)); var map = new ComboBox { Name = "PreferredMap", ItemsSource = new[] { "高德", "百度" }, SelectedIndex = App.State.DefaultExternalMap == "百度" ? 1 : 0 }; root.Children.Add(map);
            // Only shortcuts whose URL passes ExternalToolLinks.Safe are listed, and choices keeps
            // the same order as the combo items, so SelectedIndex maps straight back to a URL.
            // FindIndex gives -1 when the stored URL is not listed; the first entry is preselected
            // only when no default URL is stored at all.
            root.Children.Add(UI.Text("默认 AI", 13)); var choices = App.State.AiShortcuts.Where(a => ExternalToolLinks.Safe(a.Url)).ToList(); var ai = new ComboBox { Name = "PreferredAi", ItemsSource = choices.Select(a => a.Name).ToArray(), SelectedIndex = choices.FindIndex(a => a.Url == App.State.DefaultExternalAiUrl) }; if (ai.SelectedIndex < 0 && App.State.DefaultExternalAiUrl == "" && choices.Count > 0) ai.SelectedIndex = 0; root.Children.Add(ai);
            // Does nothing when isolated or when no AI shortcuts panel exists; otherwise this
            // dialog closes before the manager opens.
            root.Children.Add(UI.Button("管理 AI 入口", () => { if (App.Panels.OfType<AiShortcutsPanel>().FirstOrDefault() is AiShortcutsPanel panel && !App.IsIsolated) { win.Close(); panel.Manage().Show(); } }));
            var clock = App.Panels.OfType<ClockPanel>().FirstOrDefault();
            // clockButton is declared as null first so the lambda can capture it as the menu's
            // placement target once it has been assigned.
            if (clock != null) { Button clockButton = null; clockButton = UI.Button("时间组件偏好…", () => { var menu = clock.CreateClockMenu(); menu.PlacementTarget = clockButton; menu.IsOpen = true; }); root.Children.Add(clockButton); }
            // Index 0 is the automatic option, so a city's index is its list position plus one;
            // for example, the third city is index 3. A missing home lookup gives 0, and a home
            // not found in cities gives IndexOf -1 plus one, which is also 0.
            root.Children.Add(UI.Text("本城市", 13)); var cities = App.State.WeatherCities.ToList(); var home = TaskWeather.Home(App.State); var city = new ComboBox { Name = "HomeCity", ItemsSource = new[] { "自动选择" }.Concat(cities.Select(c => c.Name)).ToArray(), SelectedIndex = App.State.HomeWeatherCity.Length == 0 || home == null ? 0 : cities.IndexOf(home) + 1 }; city.ToolTip = "自动选择天气组件当前城市；选择具体城市后固定。任务中的选城只用于这次出行。"; root.Children.Add(city);
            root.Children.Add(UI.Button("管理天气城市", () => { if (App.Panels.OfType<WeatherPanel>().FirstOrDefault() is WeatherPanel panel && !App.IsIsolated) { win.Close(); panel.ManageCities(); } }));
            var status = UI.Text("", 11);
            // Stops with a message if AI choices exist but none is selected. The three old values
            // are kept, the new ones written (the city index minus one undoes the offset), and all
            // three are restored if TrySaveState fails. The dialog then stays open so the user can
            // retry.
            root.Children.Add(status); root.Children.Add(UI.Primary("保存偏好", () => { if (ai.SelectedIndex < 0 && choices.Count > 0) { status.Text = "请选择默认 AI。"; return; } var oldMap = App.State.DefaultExternalMap; var oldAi = App.State.DefaultExternalAiUrl; var oldHome = App.State.HomeWeatherCity; App.State.DefaultExternalMap = map.SelectedIndex == 1 ? "百度" : "高德"; App.State.DefaultExternalAiUrl = ai.SelectedIndex < 0 ? "" : choices[ai.SelectedIndex].Url; App.State.HomeWeatherCity = city.SelectedIndex <= 0 ? "" : cities[city.SelectedIndex - 1].Name; if (!App.TrySaveState(out var error)) { App.State.DefaultExternalMap = oldMap; App.State.DefaultExternalAiUrl = oldAi; App.State.HomeWeatherCity = oldHome; status.Text = "保存失败，原偏好已保留，请重试。"; return; } win.Close(); }));
            return win;
        }
        CheckBox CreateGlobalStartupToggle(TextBlock status)
        {
            return App.CreateStartupToggle(status);
        }
        internal Window CreateFocusedSettings()
        {
            // The scroll viewer's height is capped at the work area minus 180, but never below
            // 240; for example, a 1040-pixel work area allows 860.
            var win = UI.Dialog("全局设置", 400); var body = new StackPanel { Margin = new Thickness(22, 16, 22, 20) };
            win.Content = new ScrollViewer { Content = body, MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height - 180), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Adds a named button that uses UI.ReplaceDialog to swap this dialog for the one built
            // by create, passing whether the app is not isolated.
            System.Action<string, string, System.Func<Window>> open = (label, name, create) => {
                var button = UI.Button(label, () => UI.ReplaceDialog(win, create, !App.IsIsolated)); button.Name = name; body.Children.Add(button);
            };
            open("整体外观…", "GlobalAppearance", () => App.CreateDisplayPreferencesWindow());
            open("快捷键…", "GlobalShortcuts", () => App.CreateSystemPreferencesWindow());
            body.Children.Add(UI.Button("分区管理", () => { if (!App.IsIsolated) { win.Close(); App.GroupManager(); } }));
            body.Children.Add(UI.Button("保存与切换布局", () => { if (!App.IsIsolated) { win.Close(); App.LayoutManager(); } }));
            var status = UI.Text("", 11);
            var automatic = new CheckBox { Name = "AutomaticCollection", Content = "启动时按规则自动整理", IsChecked = App.State.Automatic, Margin = new Thickness(3,12,3,8) };
            // Writes the new value and then saves it; on failure both the state and the checkbox
            // go back to the old value. The success text says the change applies at the next
            // start.
            automatic.Click += (_, _) => { bool old = App.State.Automatic; App.State.Automatic = automatic.IsChecked == true; if (!App.TrySaveState(out var saveError)) { App.State.Automatic = old; automatic.IsChecked = old; status.Text = "保存失败，原设置已保留。"; return; } status.Text = "设置将在下次启动时生效。"; };
            body.Children.Add(automatic);
            var locked = new CheckBox { Name = "LayoutLocked", Content = "锁定组件位置与尺寸", IsChecked = App.State.Locked, Margin = new Thickness(3,4,3,8) };
            // Same pattern as the automatic option, but the success text reports whether the
            // layout is now locked or unlocked.
            locked.Click += (_, _) => { bool old = App.State.Locked; App.State.Locked = locked.IsChecked == true; if (!App.TrySaveState(out var saveError)) { App.State.Locked = old; locked.IsChecked = old; status.Text = "保存失败，原锁定状态已保留。"; return; } status.Text = App.State.Locked ? "布局已锁定。" : "布局已解锁，可拖动与调整尺寸。"; };
            body.Children.Add(locked);
            // The startup, desktop-icon (in-place mode only) and partition-hover toggles all
            // report through the same status text, which is added after them.
            body.Children.Add(CreateGlobalStartupToggle(status));
            if (App.InPlaceMode) body.Children.Add(App.CreateDesktopIconToggle(status));
            open("备份与恢复设置…", "SettingsBackup", () => App.CreateSettingsBackupWindow());
            body.Children.Add(App.CreatePartitionHoverToggle(status));
            body.Children.Add(status);
            open("帮助改进由我…", "UsagePreferences", () => App.CreateUsagePreferences());
            var publicFeedback = UI.Button("公开反馈与开发者回复", () => App.OpenFeedbackPage()); publicFeedback.Name = "PublicFeedback";
            body.Children.Add(publicFeedback);
            open("一键恢复丢失文件", "FindMissingFiles", () => App.CreateManagedFilesWindow());
            return win;
        }
        /// <summary>
        /// Three checkable priority items for values 0 to 2; the one matching the task's current
        /// priority starts checked.
        /// </summary>
        internal ContextMenu FocusedPriorityMenu(Todo task)
        {
            var menu = new ContextMenu();
            for (int priority = 0; priority < 3; priority++)
            {
                // A C# for loop shares one variable across iterations, so capturing priority
                // directly would make every click set 3; value holds each item's own number.
                int value = priority;
                var item = new MenuItem { Header = new[] { "普通", "重要", "很重要" }[priority], IsCheckable = true, IsChecked = PlanInfo(task).Priority == priority };
                item.Click += (_, _) => SetPriority(task, value);
                menu.Items.Add(item);
            }
            return menu;
        }
        /// <summary>
        /// Links chosen files to task, or adds them to reviewFiles for the capture draft when task
        /// is null; the files themselves are not moved.
        /// </summary>
        internal Window CreateTaskAttachmentPicker(Todo? task = null)
        {
            var win = UI.Dialog("添加工作文件", 480);
            var body = new StackPanel { Margin = new Thickness(20) };
            win.Content = body;
            // Partition combo items sit one place after groupKeys because "all partitions" is item
            // 0.
            var groupKeys = App.AllGroups.ToArray();
            var groups = new ComboBox { Name = "AttachmentPartition", ItemsSource = new[] { "全部分区" }.Concat(groupKeys.Select(App.GroupName)).ToArray(), SelectedIndex = 0 };
            body.Children.Add(groups);
            var search = UI.Input(""); search.Name = "AttachmentSearch"; search.ToolTip = "搜索文件名"; body.Children.Add(search);
            var rows = new StackPanel { Name = "AttachmentResults" };
            body.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 280, MinHeight = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // The selection ignores case and survives re-renders and filter changes, so files
            // hidden by a filter stay selected.
            var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The candidates are the current paths of non-deleted assets plus entry paths, kept
            // only if they exist and with case-insensitive duplicates removed.
            var paths = App.State.Assets.Where(a => a.Stage != "deleted").Select(a => a.Current).Concat(App.Entries.Select(e => e.Path))
                .Where(StorageEngine.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var feedback = UI.Text("只建立任务关联，不移动文件", 11);
            // The draft revision is taken when the picker opens and compared again on confirm.
            var captureRevision = captureDraftRevision;
            // render is declared before it is assigned so its own picker callback can call it
            // again.
            System.Action render = null!;
            render = () => {
                rows.Children.Clear();
                IEnumerable<string> source = paths;
                // The group filter applies only for indices 1 through groupKeys.Length, and index
                // minus one picks the key.
                if (groups.SelectedIndex > 0 && groups.SelectedIndex <= groupKeys.Length)
                    source = source.Where(path => App.PrimaryGroup(path) == groupKeys[groups.SelectedIndex - 1]);
                string query = (search.Text ?? "").Trim();
                if (query.Length > 0) source = source.Where(path => System.IO.Path.GetFileName(path).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                // Shows at most 80 matches; anything further down stays hidden until the search
                // narrows the list.
                var shown = source.Take(80).ToList();
                // When nothing is selected, the first shown file is preselected. Unchecking
                // everything and then filtering therefore selects the first visible file again.
                if (selected.Count == 0 && shown.Count > 0) selected.Add(shown[0]);
                foreach (string path in shown)
                {
                    string itemPath = path;
                    var item = new CheckBox { Content = OverviewFacts.FileName(itemPath), IsChecked = selected.Contains(itemPath), ToolTip = itemPath, Margin = new Thickness(4), Width = 420, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                    // These handlers are attached after IsChecked is set in the initializer, so
                    // building a row does not change the selection.
                    item.Checked += (_, _) => selected.Add(itemPath);
                    item.Unchecked += (_, _) => selected.Remove(itemPath);
                    rows.Children.Add(item);
                }
                rows.Children.Add(UI.Button("从电脑选择…", () => { if (PickFiles() is string[] picked && picked.Length > 0)
                    {
                        // Picked files that exist are added to both the selection and the
                        // candidates, then render runs again so they appear if they pass the
                        // filters and fall within the first 80.
                        foreach (string path in picked.Where(StorageEngine.Exists)) if (!selected.Contains(path)) { selected.Add(path); paths.Add(path); }
                        render();
                    } }));
            };
            groups.SelectionChanged += (_, _) => render();
            search.TextChanged += (_, _) => render();
            body.Children.Add(feedback);
            body.Children.Add(UI.Primary("添加所选", () => {
                // Checks run in this order: the draft revision is unchanged, at least one file is
                // selected, and the task still exists.
                if (CaptureCurrentDraft() != captureRevision) { feedback.Text = "待办已改变，请关闭后重新添加文件。"; return; }
                if (selected.Count == 0) { feedback.Text = "请选择文件。"; return; }
                if (task != null && !App.State.Tasks.Contains(task)) { feedback.Text = "待办已移除。"; return; }
                var added = new List<string>();
                // Snapshot used to restore reviewFiles if saving the draft fails.
                string[] before = reviewFiles.ToArray();
                if (task != null)
                {
                    // Works on a copy of the ids. Each path is registered to get an id, and blank
                    // ids or ids already linked are skipped. If nothing new is left, the method
                    // stops without saving.
                    var ids = task.AssetIds.ToList();
                    foreach (string path in selected)
                    {
                        string id = MeaningCapture.RegisterExisting(path);
                        if (!string.IsNullOrWhiteSpace(id) && !ids.Contains(id)) { ids.Add(id); added.Add(id); }
                    }
                    if (added.Count == 0) { feedback.Text = "没有可添加的新文件。"; return; }
                    List<string> beforeIds = task.AssetIds.ToList();
                    // CommitTaskChange receives both the apply and undo actions; on failure the
                    // dialog stays open with a message.
                    if (!CommitTaskChange(() => task.AssetIds = ids,
                        () => task.AssetIds = beforeIds, "已添加文件")) feedback.Text = "保存失败，文件关联未改变，请重试。";
                    else win.Close();
                }
                else
                {
                    // Merges the selection into the draft ignoring case, then persists it; on
                    // failure the snapshot is restored and manual capture is shown.
                    reviewFiles = reviewFiles.Concat(selected).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    if (!PersistCaptureDraft()) { reviewFiles = before; feedback.Text = "保存失败，输入已保留，请重试。"; ShowCaptureManual(); return; }
                    RefreshReviewRecommendations(); win.Close();
                }
            }));
            body.Children.Add(UI.Button("从电脑选择…", () => { if (PickFiles() is string[] picked && picked.Length > 0)
                {
                    foreach (string path in picked.Where(StorageEngine.Exists)) if (!selected.Contains(path)) { selected.Add(path); paths.Add(path); }
                    render();
                } }));
            render();
            return win;
        }
        /// <summary>
        /// Adds up the heights of the footer's non-collapsed children, each measured at the given
        /// width with unlimited height.
        /// </summary>
        double MeasureOverviewFooter(double width)
        {
            double total = 0;
            foreach (FrameworkElement child in overviewFooter.Children)
                if (child.Visibility != Visibility.Collapsed)
                {
                    child.InvalidateMeasure(); child.Measure(new Size(width, double.PositiveInfinity));
                    total += child.DesiredSize.Height;
                }
            return total;
        }
        /// <summary>
        /// Sets MinHeight and possibly Height for the overview. It is skipped before the overview
        /// is ready or during a resize. While a task is being edited, the minimum is the smaller of
        /// the panel area height and 560.
        /// </summary>
        void ApplyMeasuredOverviewMinimum()
        {
            if (!overviewReady || overviewResizing) return;
            double width = Math.Max(1, Width - 46);
            Rect area = App.PanelArea(this);
            if (editingTask != null)
            {
                double editorMinimum = Math.Min(area.Height, 560);
                // In both branches, overviewMeasuredFloor is the minimum less 24.
                overviewMeasuredFloor = editorMinimum - 24;
                MinHeight = editorMinimum;
                if (Place.AutoHeight || Height < editorMinimum) Height = editorMinimum;
                ClampOverview(area);
                return;
            }
            overviewFooter.InvalidateMeasure(); overviewFooter.Measure(new Size(width, double.PositiveInfinity));
            double footer = MeasureOverviewFooter(width);
            // Estimated list height. It is 0 while review is open. When collapsed it is 54 per
            // task for up to three tasks, at least 36, plus 10: two tasks give 118 and none give
            // 46. When expanded it is 0 with no tasks, 430 or 180 when focused (with or without
            // tools), and otherwise 150.
            double listMinimum = captureReviewOpen ? 0
                : !overviewExpanded ? Math.Max(36, Math.Min(3, VisibleTasks.Count) * 54) + 10
                : !VisibleTasks.Any() ? 0 : OverviewFocused ? (focusTools ? 430 : 180) : 150;
            // For an expanded, unfocused list of up to three tasks, the measured rows height is
            // used when it exceeds the estimate.
            if (overviewExpanded && !OverviewFocused && !captureReviewOpen && VisibleTasks.Count <= 3)
            {
                rows.InvalidateMeasure(); rows.Measure(new Size(width, double.PositiveInfinity));
                listMinimum = Math.Max(listMinimum, rows.DesiredSize.Height);
            }
            // In expanded focus mode the measured rows height replaces the estimate entirely.
            if (overviewExpanded && OverviewFocused) { rows.InvalidateMeasure(); rows.Measure(new Size(width, double.PositiveInfinity)); listMinimum = rows.DesiredSize.Height; }
            // Adds fixed chrome of 84 pixels when focused or 92 otherwise. The result is at least
            // 250 and at most the area height; for example, footer 60 plus list 150 plus 92 gives
            // 302.
            double measured = footer + listMinimum + (OverviewFocused ? 84 : 92);
            double minimum = Math.Min(area.Height, Math.Max(250, measured));
            overviewMeasuredFloor = minimum - 24;
            // MinHeight changes of one pixel or less are ignored.
            if (Math.Abs(MinHeight - minimum) > 1) MinHeight = minimum;
            // Height is set to the minimum when focus auto-fit is on, when auto height is on, when
            // the panel is too short, or when an unfocused, non-review panel that was never sized
            // by hand has no visible tasks.
            if ((overviewExpanded && OverviewFocused && overviewFocusAutoFit) || Place.AutoHeight || Height < minimum || (!Place.OverviewManualSize && !captureReviewOpen && !OverviewFocused && !VisibleTasks.Any())) Height = minimum;
            // Auto-fitted focus heights are saved less 24, in separate Place fields for timer
            // tools and for plain focus.
            if (overviewExpanded && OverviewFocused && overviewFocusAutoFit)
            {
                if (focusTools) Place.OverviewTimerHeight = Height - 24;
                else Place.OverviewFocusHeight = Height - 24;
            }
            ClampOverview(area);
        }
        /// <summary>
        /// One-line row showing the running task, trimmed with an ellipsis, with a button that
        /// enters focus mode.
        /// </summary>
        FrameworkElement CompactRunningTimer(Todo task)
        {
            var row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
            var open = Small("查看计时", () => EnterOverviewFocus()); DockPanel.SetDock(open, Dock.Right); row.Children.Add(open);
            var text = UI.Text("正在计时 · " + task.Text);
            text.TextTrimming = TextTrimming.CharacterEllipsis; text.TextWrapping = TextWrapping.NoWrap;
            row.Children.Add(text); return row;
        }
        /// <summary>
        /// Collapsed mode only. The needed height is the footer plus 54 per task for up to three
        /// tasks (at least 46) plus 100, capped at the area height plus 24; a footer of 80 with
        /// three tasks needs 342. The panel only grows, unless auto height is on, and never goes
        /// below MinHeight.
        /// </summary>
        void FitTaskListHeight()
        {
            if (overviewExpanded) return;
            overviewFooter.Measure(new Size(Math.Max(220, Width - 44), double.PositiveInfinity));
            double need = overviewFooter.DesiredSize.Height + Math.Max(46, Math.Min(3, VisibleTasks.Count) * 54) + 100;
            double wanted = Math.Min(App.PanelArea(this).Height + 24, need);
            if (Height < wanted || Place.AutoHeight) Height = Math.Max(MinHeight, wanted);
            overviewFooterHost.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }
        internal void ReminderFailure(string error) => SaveFailed(error);
        /// <summary>
        /// Empty for done or deleted tasks. A passed deadline shows minutes (at least 1) under an
        /// hour, whole hours under a day, and days after that: 150 minutes gives 2 hours and 3000
        /// minutes gives 2 days. With no deadline, a timed plan whose Due has passed gets the
        /// plan-passed text.
        /// </summary>
        internal string TimeStatus(Todo task, DateTime now)
        {
            if (task.Done || task.Deleted) return "";
            DateTime deadline = PlanInfo(task).Deadline;
            if (deadline != DateTime.MinValue && deadline < now)
            {
                double minutes = (now - deadline).TotalMinutes;
                return "逾期" + (minutes < 60 ? Math.Max(1, (int)minutes) + "分钟" : minutes < 1440 ? (int)(minutes / 60) + "小时" : (int)(minutes / 1440) + "天");
            }
            return deadline == DateTime.MinValue && task.Due != DateTime.MinValue && !task.AllDay && task.Due < now
                ? "计划已过" : "";
        }
        /// <summary>
        /// A plan reminder counts only for a timed, non-all-day Due, and a deadline reminder only
        /// when a deadline is set; the text says whether both or just one is cancelled.
        /// </summary>
        internal string CancelledReminderText(Todo task)
        {
            var plan = PlanInfo(task);
            if (task.Done || task.Deleted) return "";
            bool plannedCancelled = task.Due != DateTime.MinValue && !task.AllDay && plan.PlanReminderCancelled;
            bool deadlineCancelled = plan.Deadline != DateTime.MinValue && plan.DeadlineReminderCancelled;
            return plannedCancelled && deadlineCancelled ? "提醒均已取消"
                : plannedCancelled ? "计划提醒已取消"
                : deadlineCancelled ? "截止提醒已取消" : "";
        }
        /// <summary>
        /// Overdue and cancelled texts go on separate lines. Overdue text turns the mark amber,
        /// otherwise it uses the muted color, and the mark is collapsed when both texts are empty.
        /// </summary>
        TextBlock TimeStatusMark(Todo task, DateTime now)
        {
            string overdue = TimeStatus(task, now);
            string cancelled = CancelledReminderText(task);
            var mark = UI.Text(overdue + (overdue.Length > 0 && cancelled.Length > 0 ? "\n" : "") + cancelled, 10);
            if (cancelled.Length > 0) mark.ToolTip = "待办和时间保留；右键待办可恢复对应提醒";
            mark.Name = "TaskTimeStatus"; mark.Margin = new Thickness(0);
            mark.Foreground = overdue.Length > 0
                ? new SolidColorBrush(Color.FromRgb(177, 121, 32)) : UI.Muted;
            mark.HorizontalAlignment = HorizontalAlignment.Right;
            mark.Visibility = overdue.Length == 0 && cancelled.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            return mark;
        }
        /// <summary>
        /// kind 1 is the plan reminder and kind 2 the deadline reminder. Any other kind, or a task
        /// that is gone, done or deleted, returns false with no change. After a save,
        /// renderedSignature is reset and the panel re-rendered.
        /// </summary>
        internal bool SetAlarmCancelled(Todo task, int kind, bool cancelled)
        {
            if (!App.State.Tasks.Contains(task) || task.Done || task.Deleted || (kind != 1 && kind != 2)) return false;
            var info = PlanInfo(task);
            bool old = kind == 1 ? info.PlanReminderCancelled : info.DeadlineReminderCancelled;
            bool saved = CommitTaskChange(() => {
                if (kind == 1) info.PlanReminderCancelled = cancelled;
                else info.DeadlineReminderCancelled = cancelled;
            }, () => {
                if (kind == 1) info.PlanReminderCancelled = old;
                else info.DeadlineReminderCancelled = old;
            }, cancelled ? "已取消提醒，待办及时间保留" : "已恢复提醒");
            if (saved) { renderedSignature = null; Render(); }
            return saved;
        }
        internal string AlarmEditRevision(Todo task) => TaskEditorRevision(task);
        /// <summary>
        /// Saves the title, planned time and deadline from the alarm editor, but only if the task
        /// still exists, is open, and matches the revision taken when the editor opened.
        /// </summary>
        internal bool SaveAlarmEdit(Todo task, string revision, string title, DateTime due, DateTime deadline, out string error)
        {
            error = "";
            if (!App.State.Tasks.Contains(task) || task.Deleted || task.Done || revision != TaskEditorRevision(task))
            { error = "待办已改变或移除，请取消后重新打开；输入已保留"; return false; }
            var plan = PlanInfo(task);
            string oldTitle = task.Text; DateTime oldDue = task.Due, oldRemind = task.RemindAt;
            DateTime oldDeadline = plan.Deadline, oldNotified = plan.DeadlineNotified; bool oldFired = task.Fired;
            DateTime nextRemind = oldRemind;
            // Keeps the reminder's lead time when Due moves: with due 10:00 and reminder 9:45, a
            // new due of 14:00 gives 13:45. This applies only when both old values are set;
            // out-of-range DateTime arithmetic reports an error without saving.
            try { if (due != oldDue && oldRemind != DateTime.MinValue && oldDue != DateTime.MinValue) nextRemind = due - (oldDue - oldRemind); }
            catch (ArgumentOutOfRangeException) { error = "提醒时间超出范围，请调整"; return false; }
            bool saved = CommitTaskChange(() => {
                // A changed Due re-arms Fired and a changed deadline clears DeadlineNotified; the
                // undo action restores all six old values.
                task.Text = title; task.Due = due; task.RemindAt = nextRemind; if (due != oldDue) task.Fired = false;
                plan.Deadline = deadline; if (deadline != oldDeadline) plan.DeadlineNotified = DateTime.MinValue;
            }, () => {
                task.Text = oldTitle; task.Due = oldDue; task.RemindAt = oldRemind; task.Fired = oldFired;
                plan.Deadline = oldDeadline; plan.DeadlineNotified = oldNotified;
            });
            if (!saved) error = "未保存，原提醒和输入已保留，请重试";
            return saved;
        }
        /// <summary>
        /// A task counts as an image task if the text has an image extension followed by its end,
        /// whitespace or a comma, or one of the image-editing keywords, or if any linked asset's
        /// path ends in an image extension.
        /// </summary>
        internal bool IsImageTask(Todo task, string text)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(text ?? "", @"\.(png|jpe?g|webp|bmp|gif|tiff?)(?:$|[\s，,])|修图|图片处理|生成图片|图片背景|海报|图片风格", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            return task != null && App.State.Assets.Any(a => task.AssetIds.Contains(a.Id) && System.Text.RegularExpressions.Regex.IsMatch(a.Current ?? a.Original ?? "", @"\.(png|jpe?g|webp|bmp|gif|tiff?)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        }
        /// <summary>
        /// Fixed request template with the task title placed after the description label.
        /// </summary>
        internal static string ImagePrompt(string title) => "请帮我处理这张图片。\n任务说明：" + title + "\n处理目标：请补充\n需要保留的内容：请补充\n请根据我上传的图片和要求处理。";
    }
}
