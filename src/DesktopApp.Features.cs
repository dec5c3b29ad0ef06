/*
 * Builds the WPF dialogs for recovery, appearance, work groups, archiving and local candidates in
 * the partial DesktopApp class, and reacts to desktop display and power events. Most setting
 * changes write to State, restyle or invalidate the open panels, then call Save(). The archive and
 * recheck actions call Scan() afterwards. Lifecycle events pass through the dispatcher into a 300
 * ms restartable timer, so a burst of events leads to one HandleDesktopLifecycle call. The Create…
 * methods only build and return a window; the caller shows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Norvetra
{
    public partial class DesktopApp
    {
        /// <summary>
        /// Lists every asset that IsPendingAsset reports as unfinished or that has a non-empty
        /// LastFailureKind, one card each. Cards are not rebuilt after a retry; only "重新检查" reopens
        /// the dialog with fresh data.
        /// </summary>
        public Window CreateRecoveryWindow()
        {
            var win = UI.Dialog("恢复与异常记录", 660);
            var panel = new StackPanel { Margin = new Thickness(22, 12, 22, 22) };
            win.Content = new ScrollViewer { Content = panel, MaxHeight = 500, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var pending = State.Assets.Where(a => IsPendingAsset(a) || !string.IsNullOrEmpty(a.LastFailureKind)).ToList();
            panel.Children.Add(UI.Text(pending.Count == 0 ? "没有待处理的文件" : "还有 " + pending.Count + " 项需要处理", 19));
            panel.Children.Add(UI.Text("这里只列出未完成的操作。重试会核对实体位置，不覆盖不同内容的文件。", 11));
            foreach (var item in pending)
            {
                var card = new StackPanel();
                var title = UI.Text(Path.GetFileName(item.Current), 14); title.FontWeight = FontWeights.SemiBold; card.Children.Add(title);
                card.Children.Add(UI.Text(FailureHint(item.LastFailureCode), 12));
                // Prefers Current, then PendingTarget, whichever exists. If neither exists it
                // falls back to Current, so the next line then reports it as not accessible.
                var location = StorageEngine.Exists(item.Current) ? item.Current : StorageEngine.Exists(item.PendingTarget) ? item.PendingTarget : item.Current;
                card.Children.Add(UI.Text("当前记录位置 · " + (StorageEngine.Exists(location) ? "可访问" : "暂不可访问"), 11));
                card.Children.Add(UI.Text(location, 11));
                var status = UI.Text("", 11); card.Children.Add(status);
                var actions = new WrapPanel();
                actions.Children.Add(UI.Button("查看所在位置", () => Reveal(location)));
                if (!string.IsNullOrEmpty(item.PendingTarget)) actions.Children.Add(UI.Button("查看待核对目标", () => Reveal(item.PendingTarget)));
                if (!string.IsNullOrEmpty(item.BackupTarget) && StorageEngine.Exists(item.BackupTarget)) actions.Children.Add(UI.Button("查看恢复备份", () => Reveal(item.BackupTarget)));
                // The button is declared before it is assigned so the click lambda can disable and
                // relabel the same button once RetryRecovery reports it resolved.
                Button retry = null;
                // The label follows LastFailureKind: "restore", "collect" and "archive" each have
                // their own retry text. Any other value, including empty, gets the generic "核对记录".
                retry = UI.Primary(item.LastFailureKind == "restore" ? "重试放回桌面" : item.LastFailureKind == "collect" ? "重试收纳" : item.LastFailureKind == "archive" ? "重试归档" : "核对记录", () =>
                {
                    // RetryRecovery decides the outcome and the message. A failed retry leaves the
                    // button enabled so it can be tried again.
                    string message; bool resolved = RetryRecovery(item, out message);
                    status.Text = message;
                    if (resolved) { retry.IsEnabled = false; retry.Content = "已完成"; }
                });
                actions.Children.Add(retry); card.Children.Add(actions);
                panel.Children.Add(new Border { Child = card, CornerRadius = new CornerRadius(10), BorderBrush = diagnosticSurface, BorderThickness = new Thickness(1), Padding = new Thickness(14), Margin = new Thickness(0, 12, 0, 0) });
            }
            // The expander appears only when issues were collected, and repeated lines are shown
            // once through Distinct.
            if (RecoveryIssues.Count > 0)
            {
                var details = UI.Text(string.Join("\n", RecoveryIssues.Distinct()), 11);
                panel.Children.Add(new Expander { Header = "本次运行的详细记录（含本地路径）", Content = details, Margin = new Thickness(0, 12, 0, 0) });
            }
            var actions2 = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            actions2.Children.Add(UI.Button("重新检查", () =>
            {
                // Clears the old issues first so the reopened dialog shows only this pass. If
                // Store.Recover throws, Scan is skipped and only the exception message is
                // recorded.
                RecoveryIssues.Clear();
                try { RecoveryIssues.AddRange(Store.Recover()); Scan(); } catch (Exception e) { RecoveryIssues.Add(e.Message); }
                // The window is closed and RecoveryDialog is opened again, so the pending list is
                // recomputed from the updated State.
                win.Close();
                RecoveryDialog();
            }));
            actions2.Children.Add(UI.Button("保存诊断…", () => CreateDiagnosticExportWindow().ShowDialog()));
            actions2.Children.Add(UI.Primary("完成", () => win.Close()));
            panel.Children.Add(actions2);
            return win;
        }

        /// <summary>
        /// Returns the work area of the screen under the panel's centre, or the primary work area
        /// when the panel has no presentation source yet.
        /// </summary>
        public Rect PanelArea(PanelWindow panel)
        {
            var source = PresentationSource.FromVisual(panel);
            // PointToScreen needs the visual to be connected to a presentation source, which the
            // null check guarantees.
            if (source != null) return panel.WorkAreaAt(panel.PointToScreen(new Point(panel.Width / 2, panel.Height / 2)));
            return SystemParameters.WorkArea;
        }
        /// <summary>
        /// Does nothing in isolated mode or when already running, so the static SystemEvents
        /// handlers are never subscribed twice.
        /// </summary>
        void StartLifecycleObserver()
        {
            if (IsIsolated || lifecycleActive) return;
            lifecycleActive = true;
            lifecycleTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // The timer is used one-shot: Tick stops it, passes whether any display change was
            // queued, then clears the flag for the next burst.
            lifecycleTimer.Tick += (o, e) => { lifecycleTimer.Stop(); HandleDesktopLifecycle(displayPending); displayPending = false; };
            // These static events are subscribed here and removed in StopLifecycleObserver; each
            // start must be paired with a stop.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }
        void OnDisplaySettingsChanged(object sender, EventArgs args) { QueueLifecycle(true); }
        /// <summary>
        /// Only a resume triggers handling; suspend and other power modes are ignored.
        /// </summary>
        void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs args) { if (args.Mode == Microsoft.Win32.PowerModes.Resume) QueueLifecycle(false); }
        /// <summary>
        /// BeginInvoke moves the work onto the UI dispatcher where the timer lives. The
        /// Exiting/active check is repeated inside because shutdown can happen before the queued
        /// callback runs.
        /// </summary>
        void QueueLifecycle(bool display)
        {
            if (Exiting || !lifecycleActive) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Exiting || !lifecycleActive) return;
                // The flag is ORed so a display change is not lost when a resume arrives in the
                // same burst.
                displayPending = displayPending || display;
                // Restarting the timer debounces. For example, events at 0, 100 and 200 ms give a
                // single HandleDesktopLifecycle call at about 500 ms.
                lifecycleTimer.Stop(); lifecycleTimer.Start();
            }));
        }
        public void HandleDesktopLifecycle(bool displayChanged)
        {
            if (Exiting) return;
            // Panels are repositioned only on display changes, and not while a drag is in
            // progress. The toolbar and hidden panels are left alone.
            if (displayChanged && !IsDragging)
            {
                // Clamp brings each panel back within bounds, and Remember stores the adjusted
                // placement before Save persists it.
                foreach (var panel in Panels.Where(p => p.Key != "toolbar" && p.Place.Visible)) { panel.Clamp(); panel.Remember(); }
                RefreshGroupHandles(); Save();
            }
            // Module recovery and the diagnostic record run on every lifecycle event, whether
            // display or resume.
            RecoverDesktopModules();
            RecordDiagnostic(displayChanged ? "display-change" : "resume", "ok", 1);
        }
        void StopLifecycleObserver()
        {
            // Safe to call repeatedly. Stopping the timer prevents a queued tick from firing after
            // the observer is off.
            if (!lifecycleActive) return; lifecycleActive = false;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            if (lifecycleTimer != null) lifecycleTimer.Stop();
        }

        /// <summary>
        /// True only for the exact value "compact"; any other stored value counts as comfortable.
        /// </summary>
        public bool CompactDensity { get { return State.DisplayDensity == "compact"; } }
        /// <summary>
        /// Choosing an explicit appearance always turns off system-theme following. Any mode other
        /// than "dark" becomes light.
        /// </summary>
        public void SetBaseAppearance(string mode)
        {
            State.FollowSystemTheme = false;
            // Surface and text colours are reset to the fixed pair for the chosen mode, so earlier
            // global colour choices are replaced.
            State.BaseAppearance = mode == "dark" ? "dark" : "light"; State.BaseSurfaceColor = State.BaseAppearance == "dark" ? "#202B28" : "#FAFCF9"; State.TextColor = State.BaseAppearance == "dark" ? "#EFF6EF" : "#28372E"; ApplyThemeTokens();
            foreach (var panel in Panels)
            {
                // Only panels set to use the global surface get the new colour; panels with their
                // own colour keep it but are still reshaped and restyled.
                if (panel.Place.UseGlobalSurfaceColor) panel.Place.Color = State.BaseSurfaceColor;
                panel.ApplyShape();
                // File and task lists are invalidated so their items are rebuilt with the new
                // colours.
                var files = panel as FilesPanel; if (files != null) { files.InvalidateFileList(); files.RefreshFlyoutSurface(); }
                var tasks = panel as TasksPanel; if (tasks != null) tasks.InvalidateTaskList();
                panel.RefreshTextAppearance();
            }
            Save();
        }
        public void SetDisplayDensity(string density)
        {
            // Normalised to one of two values, so any unknown input becomes "comfortable".
            State.DisplayDensity = density == "compact" ? "compact" : "comfortable";
            foreach (var files in Panels.OfType<FilesPanel>()) files.InvalidateFileList();
            foreach (var tasks in Panels.OfType<TasksPanel>()) tasks.InvalidateTaskList();
            Save();
        }
        public Window CreateDisplayPreferencesWindow()
        {
            var win = UI.Dialog("整体外观", 400);
            var root = new StackPanel { Margin = new Thickness(22) }; win.Content = root;
            root.Children.Add(UI.Text("主题", 13));
            // Index 0 means follow the system, 2 dark, 1 light. The index is set before the
            // handler is attached, so building the window triggers no change.
            var theme = new ComboBox { Name = "GlobalTheme", ItemsSource = new[] { "跟随系统", "浅色", "深色" }, SelectedIndex = State.FollowSystemTheme ? 0 : State.BaseAppearance == "dark" ? 2 : 1, Margin = new Thickness(3, 6, 3, 14) };
            theme.SelectionChanged += (o, e) =>
            {
                // Following the system keeps BaseAppearance as it was and lets RefreshSystemTheme
                // apply the theme. The other choices go through SetBaseAppearance, which clears
                // the follow flag again.
                if (theme.SelectedIndex == 0) { State.FollowSystemTheme = true; RefreshSystemTheme(); Save(); }
                else SetBaseAppearance(theme.SelectedIndex == 2 ? "dark" : "light");
            }; root.Children.Add(theme);
            root.Children.Add(UI.Text("清单密度", 13));
            var density = new ComboBox { Name = "GlobalDensity", ItemsSource = new[] { "舒适", "紧凑" }, SelectedIndex = CompactDensity ? 1 : 0, Margin = new Thickness(3, 6, 3, 14) };
            density.SelectionChanged += (o, e) => SetDisplayDensity(density.SelectedIndex == 1 ? "compact" : "comfortable"); root.Children.Add(density);
            // In isolated mode the dialog is still created but closed at once instead of being
            // shown modally.
            root.Children.Add(UI.Button("颜色与透明度…", () => { var dialog = CreateTransparencyDialog(); if (!IsIsolated) dialog.ShowDialog(); else dialog.Close(); }));
            root.Children.Add(UI.Text("以上设置作用于全部模块；独立文字颜色继续保留。", 11));
            root.Children.Add(UI.Primary("完成", () => win.Close()));
            return win;
        }
        public Window CreateWorkContextWindow(string group)
        {
            var win = UI.Dialog("工作主题 · " + group, 640);
            var panel = new StackPanel { Margin = new Thickness(22, 12, 22, 22) }; win.Content = panel;
            panel.Children.Add(UI.Text(group, 21));
            var tasks = State.Tasks.Where(t => !t.Deleted && t.Group == group).ToList();
            var files = Entries.Where(e => InGroup(e, group)).ToList();
            panel.Children.Add(UI.Text(files.Count + " 份资料 · " + tasks.Count(t => !t.Done) + " 件未完成事项", 12));
            panel.Children.Add(UI.Text("接下来", 14));
            // Shows up to eight open tasks, earliest due first. Tasks whose Due is
            // DateTime.MinValue are mapped to MaxValue so they sort last.
            foreach (var item in tasks.Where(t => !t.Done).OrderBy(t => t.Due == DateTime.MinValue ? DateTime.MaxValue : t.Due).Take(8))
                panel.Children.Add(UI.Button(item.Text + " · " + NaturalTime.Describe(item.Due, item.AllDay), () => FocusTodo(item)));
            if (!tasks.Any(t => !t.Done)) panel.Children.Add(UI.Text("当前主题没有未完成事项", 12));
            panel.Children.Add(UI.Text("相关资料", 14));
            foreach (var file in files.Take(8))
            {
                var button = UI.Button(file.Name, () => Preview(file.Path)); button.HorizontalContentAlignment = HorizontalAlignment.Left; button.ToolTip = file.Name; panel.Children.Add(button);
            }
            if (files.Count == 0) panel.Children.Add(UI.Text("暂无资料，可从分区的整理预览加入。", 12));
            if (State.LocalSuggestions)
            {
                panel.Children.Add(UI.Text("最近使用", 14));
                // Entries are resolved to assets, and only assets with a use record are kept. They
                // are ordered by the Last value of the first matching use, and the top three are
                // shown.
                var recent = files.Select(e => Store.Find(e.Path)).Where(a => a != null && State.Uses.Any(u => u.AssetId == a.Id)).OrderByDescending(a => State.Uses.First(u => u.AssetId == a.Id).Last).Take(3);
                foreach (var recentFile in recent) { var asset = recentFile; panel.Children.Add(UI.Button(asset.DisplayName, () => Preview(asset.Current))); }
            }
            var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            actions.Children.Add(UI.Button("查看完整分区", () => FocusGroup(group)));
            // If there is no TasksPanel nothing happens and the window stays open. QuickGroup is
            // set before Add so the new task belongs to this group.
            actions.Children.Add(UI.Button("新建关联待办", () => { var planner = Panels.OfType<TasksPanel>().FirstOrDefault(); if (planner == null) return; planner.QuickGroup = group; planner.Add(); win.Close(); }));
            actions.Children.Add(UI.Button("资料提示…", () => CreateLocalSuggestionsWindow(group).Show()));
            actions.Children.Add(UI.Button("工作收尾…", () => CreateWorkReviewWindow(group).Show()));
            panel.Children.Add(actions);
            return win;
        }
        public Window CreateWorkReviewWindow(string group)
        {
            var win = UI.Dialog("工作收尾 · " + group, 540);
            var panel = new StackPanel { Margin = new Thickness(22, 12, 22, 22) }; win.Content = panel;
            // Deleted tasks are excluded from both counts; done and open tasks are counted
            // separately.
            var tasks = State.Tasks.Where(t => !t.Deleted && t.Group == group).ToList();
            panel.Children.Add(UI.Text(tasks.Count(t => t.Done) + " 项已完成 · " + tasks.Count(t => !t.Done) + " 项待处理", 18));
            panel.Children.Add(UI.Text("这些是供你选择的提示。查看、收起或归档均由你执行。", 12));
            foreach (var item in tasks.Where(t => !t.Done).Take(6)) panel.Children.Add(UI.Button(item.Text, () => FocusTodo(item)));
            panel.Children.Add(UI.Button("查看主题资料", () => FocusGroup(group)));
            panel.Children.Add(UI.Button("选择归档资料…", () => CreateArchiveSelectionWindow(group).Show()));
            panel.Children.Add(UI.Button("完成", () => win.Close()));
            return win;
        }
        public Window CreateArchiveSelectionWindow(string group)
        {
            // Only assets in the "stored" stage can be archived. Distinct drops repeats when
            // several entries resolve to the same asset.
            var assets = Entries.Where(e => InGroup(e, group)).Select(e => Store.Find(e.Path)).Where(a => a != null && a.Stage == "stored").Distinct().ToList();
            var win = UI.Dialog("选择归档资料", 570);
            var panel = new StackPanel { Margin = new Thickness(22, 12, 22, 22) }; win.Content = panel;
            panel.Children.Add(UI.Text("只归档你勾选的资料", 18));
            panel.Children.Add(UI.Text("同名自动编号，不覆盖；类别、主题与待办资料引用保持。", 11));
            // Selections are tracked by asset Id in a set, so the check and uncheck handlers
            // cannot create duplicates.
            var list = new StackPanel(); var chosen = new HashSet<string>();
            foreach (var item in assets)
            {
                var asset = item;
                var box = new CheckBox { Content = asset.DisplayName, Margin = new Thickness(5, 8, 5, 8) };
                box.Checked += (o, e) => chosen.Add(asset.Id); box.Unchecked += (o, e) => chosen.Remove(asset.Id); list.Children.Add(box);
            }
            panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 300, MinHeight = 60 });
            var status = UI.Text("", 11); panel.Children.Add(status);
            panel.Children.Add(UI.Primary("选择位置并预览…", () =>
            {
                // Archiving goes through three steps: at least one item must be selected, a folder
                // must be picked (null means cancelled), and OK must be confirmed.
                if (chosen.Count == 0) { status.Text = "请至少选择一项。"; return; }
                var target = UI.PickFolder("归档到"); if (target == null) return;
                if (UI.Message("归档 " + chosen.Count + " 份资料到：\n" + target, "确认归档", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
                // Each asset is archived in its own try block, so one failure is reported by
                // display name and the rest continue. Scan then refreshes entries even after
                // partial failure.
                foreach (var asset in assets.Where(a => chosen.Contains(a.Id))) try { Store.Archive(asset, target); } catch (Exception e) { ReportErrors(new[] { asset.DisplayName + "：" + e.Message }); }
                Scan(); win.Close();
            }));
            panel.Children.Add(UI.Button("取消", () => win.Close()));
            return win;
        }
        public Window CreateFileRecordPreferences()
        {
            var win = UI.Dialog("资料设置", 340);
            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(UI.Text("本地文件打开记录功能已移除。", 12));
            panel.Children.Add(UI.Button("完成", () => win.Close())); win.Content = panel; return win;
        }
        /// <summary>
        /// Scores stored or archived assets whose current file exists. Group membership adds 3 and
        /// a link to the task adds 5, so an asset meeting both scores 8 and shows both reasons.
        /// Assets scoring 0 are skipped, so with no group and no task the list is empty. At most
        /// eight are returned, highest first.
        /// </summary>
        public List<LocalCandidate> LocalCandidates(string group = "", Todo task = null)
        {
            var values = new List<LocalCandidate>();
            foreach (var asset in State.Assets.Where(a => (a.Stage == "stored" || a.Stage == "archived") && StorageEngine.Exists(a.Current)))
            {
                // The ignore key combines asset, group and task Id, so ignoring a candidate in one
                // context does not hide it in another.
                var key = asset.Id + "|" + group + "|" + (task == null ? "" : task.Id); if (State.IgnoredCandidates.Contains(key)) continue;
                var reasons = new List<string>(); double score = 0; var owner = Entries.FirstOrDefault(e => e.Path == asset.Current);
                if (!string.IsNullOrEmpty(group) && owner != null && InGroup(owner, group)) { reasons.Add("属于「" + group + "」"); score += 3; }
                if (task != null && task.AssetIds.Contains(asset.Id)) { reasons.Add("已关联当前事项"); score += 5; }
                if (score <= 0) continue;
                values.Add(new LocalCandidate { Asset = asset, Key = key, Reason = string.Join(" · ", reasons), Score = score });
            }
            return values.OrderByDescending(v => v.Score).Take(8).ToList();
        }
        /// <summary>
        /// Adds the key once, then keeps only the newest 200 keys by skipping the oldest. For
        /// example, 201 keys skip 1. The trimmed list is saved.
        /// </summary>
        public void IgnoreCandidate(LocalCandidate candidate) { if (!State.IgnoredCandidates.Contains(candidate.Key)) State.IgnoredCandidates.Add(candidate.Key); State.IgnoredCandidates = State.IgnoredCandidates.Skip(Math.Max(0, State.IgnoredCandidates.Count - 200)).ToList(); Save(); }
    }
}
