/*
 * Keeps several application-level behaviours on the shared State and the Panels list. It polls the
 * Windows light/dark setting, migrates the tasks panel's overview layout, and places panels and
 * tool dialogs inside the panel area without overlapping other cards. It also builds the tool
 * chooser and the alarm dialog, and turns task reminders and deadlines into alarms that are shown,
 * marked and saved. Fatal-exit and unclean-session handling are here too, along with opt-in usage
 * statistics. Where a setter changes State before TrySaveState, a failed save restores the earlier
 * values so memory and disk stay in step.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using Shapes = System.Windows.Shapes;
namespace Norvetra {
public partial class DesktopApp : System.Windows.Application {
    // MARK: - Theme follows the system (no manual桌面 switch)
    void StartThemeObserver() {
        // Polls the registry every three seconds. DispatcherTimer ticks on the UI thread, so
        // RefreshSystemTheme can change the appearance directly.
        themeObserver = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(3) };
        themeObserver.Tick += delegate { RefreshSystemTheme(); };
        themeObserver.Start();
        // Stops the timer when the application exits, so no tick runs during shutdown.
        Exit += delegate { themeObserver.Stop(); };
    }
    // Only when "follow system" is on; an explicit 整体基调 choice is kept.
    internal void RefreshSystemTheme() {
        if (!State.FollowSystemTheme) return;
        try {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")) {
                // A missing key, or a missing AppsUseLightTheme value (default 1), gives "light";
                // only a stored zero gives "dark". A non-numeric value throws
                // InvalidCastException, which is caught below and leaves the theme unchanged.
                string want = key == null || System.Convert.ToInt32(key.GetValue("AppsUseLightTheme", 1)) != 0 ? "light" : "dark";
                // FollowSystemTheme is set to true again after SetBaseAppearance, so this
                // automatic switch leaves following on. Save runs only when the appearance
                // actually changed.
                if (State.BaseAppearance != want) { SetBaseAppearance(want); State.FollowSystemTheme = true; Save(); }
            }
        } catch (System.Security.SecurityException) {
        } catch (System.InvalidCastException) { }
    }
    /// <summary>
    /// Forwards the message to the first tasks panel; it does nothing when no tasks panel exists.
    /// </summary>
    internal void ReportOperationStatus(string text) { var plan = Panels.OfType<TasksPanel>().FirstOrDefault(); if (plan != null) plan.ReportOperationStatus(text); }
    /// <summary>
    /// Applies layout steps keyed by OverviewVersion. The &lt;3 step runs before the &lt;2 step, so
    /// versions 0 and 1 jump to 3 and skip the 380→390 fix. Fresh state: H=390, then v=1, v=3, and
    /// the &lt;4 step turns 390 into 320, ending at v=4. A version-2 state with H=380 is set to 390
    /// by the &lt;3 step, then to 320.
    /// </summary>
    internal void ConfigureOverviewFirst() {
        var plan = Panels.OfType<TasksPanel>().FirstOrDefault();
        if (plan == null) return;
        bool first = State.OverviewVersion < 1;
        if (first) {
            // On first run, every files panel is hidden and marked not visible, leaving the tasks
            // overview alone on screen.
            foreach (var filesPanel in Panels.OfType<FilesPanel>()) { filesPanel.Place.Visible = false; filesPanel.Hide(); }
            plan.Place.Visible = true;
            plan.Place.Folded = false;
            plan.Place.W = 340; plan.Place.H = 390;
            plan.Place.ColumnGroup = "";
            var work = System.Windows.SystemParameters.WorkArea;
            // Both the open and folded positions sit near the right edge; with a work area right
            // edge of 1920, X = 1920 − 340 − 36 = 1544.
            plan.Place.X = plan.Place.FoldX = work.Right - plan.Place.W - 36;
            plan.Place.Y = plan.Place.FoldY = work.Top + 12;
            plan.Place.UseGlobalOpacity = false;
            plan.Place.Opacity = 0.28;
            State.OverviewVersion = 1;
        }
        if (State.OverviewVersion < 3) {
            plan.Place.W = 340; plan.Place.H = 390;
            plan.Place.OverviewBaseHeight = 214;
            plan.Place.OverviewFocusHeight = 230;
            plan.Place.UseGlobalOpacity = false;
            plan.Place.Opacity = 0.28;
            State.OverviewVersion = 3;
        }
        if (State.OverviewVersion < 2) {
            if (Math.Abs(plan.Place.H - 380D) < 1) plan.Place.H = 390;
            State.OverviewVersion = 2;
        }
        if (State.OverviewVersion < 4) {
            if (Math.Abs(plan.Place.H - 390) < .01) plan.Place.H = 320;
            State.OverviewVersion = 4;
        }
        plan.Left = plan.Place.X; plan.Top = plan.Place.Y;
        plan.ApplyShape();
        // The overview opens expanded on first run or when pinned, and collapsed otherwise.
        plan.SetOverviewExpanded(first || plan.Place.OverviewPinned);
        plan.Render();
        if (first) {
            // After rendering, the actual Width is known, so the panel is moved 12 px inside the
            // panel area's top-right corner. Remember stores this position before companions are
            // laid out to its left.
            var area = PanelArea(plan); plan.Left = area.Right - plan.Width - 12; plan.Top = area.Top + 12; plan.Remember();
            ArrangeInitialCompanions();
        }
        // Saves on every call, even when no migration step ran.
        Save();
    }
    /// <summary>
    /// Returns early when the card already lies inside the area and overlaps no other card.
    /// Otherwise, candidate x values (area edges and either side of each card, with a 16 px gap)
    /// are crossed with candidate y values (area edges, each card's top, and above or below each
    /// card). The fitting, non-overlapping spot nearest the current card position by squared
    /// distance wins.
    /// </summary>
    internal void PlacePanelByVisibleBounds(PanelWindow panel) {
        if (panel.Key == "toolbar") return;
        var area = PanelArea(panel); var current = CardBounds(panel); var inset = CardInset(panel);
        double w = current.Width, h = current.Height;
        var others = Panels.Where(p => p != panel && p.Key != "toolbar").Select(CardBounds).ToArray();
        if (area.Contains(current) && !others.Any(r => current.IntersectsWith(r))) return;
        var xs = new List<double> { area.Left + 16, area.Right - w - 16 };
        var ys = new List<double> { area.Top + 24, area.Bottom - h - 16 };
        foreach (var r in others) { xs.Add(r.Right + 16); xs.Add(r.Left - w - 16); ys.Add(r.Top); ys.Add(r.Bottom + 16); ys.Add(r.Top - h - 16); }
        // Each candidate rect is offset by the inset so it is tested as the card's visible bounds;
        // the window Left/Top are later set back by the inset.
        var candidates = xs.SelectMany(x => ys.Select(y => new { x, y })).Select(a => new { a, r = new Rect(a.x + inset, a.y + inset, w, h) }).Where(a => area.Contains(a.r) && !others.Any(a.r.IntersectsWith)).OrderBy(a => Math.Pow(a.r.Left - current.Left, 2) + Math.Pow(a.r.Top - current.Top, 2)).Select(a => a.r).ToList();
        if (candidates.Count > 0) { panel.Left = candidates[0].X - inset; panel.Top = candidates[0].Y - inset; panel.Remember(); }
        else { panel.Left = Math.Max(area.Left, Math.Min(current.Left, area.Right - w)) - inset; panel.Top = Math.Max(area.Top, Math.Min(current.Top, area.Bottom - h)) - inset; panel.Remember(); ReportOperationStatus("空间不足，请收起组件或调整布局。"); }
    }
    /// <summary>
    /// The anchor is the dialog's AnchorPanel, or else its Owner; an unanchored dialog is left
    /// where it is. Bounds come from the panel area when the anchor is a PanelWindow in this app,
    /// and from the work area otherwise.
    /// </summary>
    internal static void PlaceToolDialog(System.Windows.Window win) {
        var anchor = (win as DesignedWindow)?.AnchorPanel ?? win.Owner; if (anchor == null) return;
        var app = Application.Current as DesktopApp; var panel = anchor as PanelWindow;
        var area = app != null && panel != null ? app.PanelArea(panel) : System.Windows.SystemParameters.WorkArea;
        // Before layout, ActualWidth/Height are zero, so the requested width is used, and the
        // height falls back to at least 220.
        double width = win.ActualWidth > 0 ? win.ActualWidth : win.Width, height = win.ActualHeight > 0 ? win.ActualHeight : Math.Max(220, win.DesiredSize.Height);
        var bounds = panel != null ? CardBounds(panel) : new Rect(anchor.Left, anchor.Top, anchor.Width, anchor.Height);
        var leftSpace = bounds.Left - area.Left - 16; var rightSpace = area.Right - bounds.Right - 16;
        // The left side is chosen when the dialog fits there or the left has at least as much
        // room. With leftSpace 300, rightSpace 500 and width 350, it goes right.
        bool left = leftSpace >= width || leftSpace >= rightSpace;
        var available = Math.Max(leftSpace, rightSpace);
        // The dialog is narrowed only when the larger side has at least 280 px; narrower spaces
        // keep the width and are clamped below instead.
        if (available >= 280 && width > available) { width = available; win.Width = width; }
        win.MaxHeight = Math.Max(220, area.Height - 16);
        win.Left = left ? Math.Max(area.Left + 8, bounds.Left - width - 16) : Math.Min(area.Right - width - 8, bounds.Right + 16);
        // The top aligns with the card but is clamped so the dialog stays 8 px inside the area's
        // top and bottom.
        win.Top = Math.Max(area.Top + 8, Math.Min(bounds.Top, area.Bottom - height - 8));
        if (available < 280) win.Left = Math.Max(area.Left + 8, Math.Min(win.Left, area.Right - width - 8));
    }
    internal Window CreateWidgetChooser() {
        // EnsureTaskTools runs first so the three tool panels exist and appear in the list.
        var win = UI.Dialog("工具", 400); var panel = new StackPanel { Margin = new Thickness(20) }; win.Content = panel;
        EnsureTaskTools();
        foreach (var item in Panels.Where(p => p.Key == "tasks" || p.ContentWidget)) { var target = item;
            var box = new CheckBox { Content = target.TitleTextForMenu(), IsChecked = target.Place.Visible, Margin = new Thickness(6, 8, 6, 8) };
            // target is copied per iteration so each checkbox acts on its own panel. On failure,
            // the box shows the panel's real visibility again and the error is shown.
            box.Click += delegate { string error; if (!SetServiceVisible(target, box.IsChecked == true, out error)) { box.IsChecked = target.Place.Visible; UI.Notify(error); } };
            panel.Children.Add(box);
        }
        return win;
    }
    /// <summary>
    /// Lays out visible weather, clock and ai-shortcuts panels in that order, right to left from 16
    /// px left of the tasks card, each 272 wide.
    /// </summary>
    internal void ArrangeInitialCompanions() {
        var plan = Panels.OfType<TasksPanel>().FirstOrDefault(); if (plan == null) return;
        var area = PanelArea(plan); double x = CardBounds(plan).Left - 16, y = area.Top + 24;
        foreach (var helper in Panels.Where(p => p.Place.Visible && (p.Key == "weather" || p.Key == "clock" || p.Key == "ai-shortcuts")).OrderBy(p => p.Key == "weather" ? 0 : p.Key == "clock" ? 1 : 2)) {
            helper.MinWidth = 260; helper.Width = helper.Place.W = 272; helper.Place.AutoHeight = true;
            helper.ApplyShape();
            // When the next helper would cross the area's left margin, the row restarts beside the
            // tasks card, below the lowest visible panel other than the tasks panel and this
            // helper.
            if (x - helper.Width < area.Left + 16) { x = CardBounds(plan).Left - 16; y = Math.Max(area.Top + 24, Panels.Where(p => p != plan && p != helper && p.Place.Visible && p.Top >= area.Top + 16).Select(p => p.Top + p.Height + 16).DefaultIfEmpty(area.Top + 24).Max()); }
            // TryPlacePanel may still move the helper after its row position is remembered.
            helper.Left = x - helper.Width; helper.Top = y; helper.Remember(); TryPlacePanel(helper);
            x = helper.Left - 16;
        }
    }
    internal Window CreateAlarmAlert(IEnumerable<TaskAlarm> due) {
        var dialog = UI.Dialog("由我 · 提醒", 430); var panel = new StackPanel { Margin = new Thickness(20) };
        // The list scrolls once it exceeds the work area height minus 140, with a floor of 120.
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = Math.Max(120, SystemParameters.WorkArea.Height - 140), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        foreach (var alarm in due) panel.Children.Add(UI.Text(alarm.Task.Text + " · " + alarm.Label + " " + alarm.At.ToString("M/d HH:mm"), 16));
        panel.Children.Add(UI.Button("知道了", () => dialog.Close()));
        dialog.Topmost = true;
        return dialog;
    }
    /// <summary>
    /// DateTime.MinValue marks "no alarm". Each open, undeleted task yields a plan alarm (Kind 1)
    /// unless it is all-day or cancelled, and a deadline alarm (Kind 2) when it has a detail whose
    /// deadline reminder is not cancelled.
    /// </summary>
    internal List<TaskAlarm> Alarms() {
        var result = new List<TaskAlarm>(); var details = State.PlanDetails.ToLookup(d => d.Id);
        foreach (var task in State.Tasks.Where(t => !t.Done && !t.Deleted)) {
            var detail = details[task.Id].FirstOrDefault(); var deadline = detail == null || detail.DeadlineReminderCancelled ? DateTime.MinValue : detail.Deadline;
            var plan = task.AllDay || (detail != null && detail.PlanReminderCancelled) ? DateTime.MinValue : Model.ReminderAt(task);
            if (plan != DateTime.MinValue) result.Add(new TaskAlarm { Task = task, At = plan, Kind = 1, Fired = task.Fired });
            // If the deadline equals the plan time, the plan alarm was just added, so the last
            // element is reused as Kind 3. It counts as fired only when both parts were delivered.
            if (deadline != DateTime.MinValue) { var coincident = plan == deadline ? result[result.Count - 1] : null;
                if (coincident != null) { coincident.Kind = 1 | 2; coincident.Fired = task.Fired && detail.DeadlineNotified == deadline; }
                else result.Add(new TaskAlarm { Task = task, At = deadline, Kind = 2, Fired = detail.DeadlineNotified == deadline }); }
        }
        return result;
    }
    /// <summary>
    /// The key includes kind and time, so a rescheduled alarm for the same task is treated as new.
    /// </summary>
    string AlarmDeliveryKey(TaskAlarm alarm) { return alarm.Task.Id + ":" + alarm.Kind + ":" + alarm.At.Ticks; }
    internal bool DeliverAlarms(DateTime now, bool show) {
        // An alarm is due at or before now when it is enabled and any of its parts is unfired; a
        // Kind 3 alarm is due if either part is.
        var due = Alarms().Where(a => a.At <= now && !a.Task.ReminderDisabled && (((a.Kind & 1) != 0 && !a.Task.Fired) || ((a.Kind & 2) != 0 && State.PlanDetails.First(d => d.Id == a.Task.Id).DeadlineNotified != a.At))).ToList();
        if (due.Count == 0) return true;
        if (show && (!IsIsolated || PresentAlarmsForTest != null)) {
            // Keys stay in presentedAlarms until a save succeeds, so a retry after a failed save
            // does not show the same dialog again.
            var present = due.Where(a => !presentedAlarms.Contains(AlarmDeliveryKey(a))).ToList();
            if (present.Count > 0) {
                try {
                    if (PresentAlarmsForTest != null) { PresentAlarmsForTest(present); }
                    else {
                        CreateAlarmAlert(present).Show();
                        try { SystemSounds.Exclamation.Play(); } catch { }
                    }
                    foreach (var alarm in present) presentedAlarms.Add(AlarmDeliveryKey(alarm));
                } catch { TrackUsage("error_application"); return false; }
            }
        }
        // Snapshots Fired and DeadlineNotified before they change, so a failed save can restore
        // them.
        var old = due.Select(a => new { Task = a.Task, Fired = a.Task.Fired, Detail = State.PlanDetails.FirstOrDefault(d => d.Id==a.Task.Id), Notified = State.PlanDetails.Where(d => d.Id == a.Task.Id).Select(d => d.DeadlineNotified).FirstOrDefault() }).ToList();
        foreach (var alarm in due) {
            if ((alarm.Kind & 1) != 0) alarm.Task.Fired = true;
            if ((alarm.Kind & 2) != 0) State.PlanDetails.First(d => d.Id == alarm.Task.Id).DeadlineNotified = alarm.At;
        }
        string error;
        // A failed save restores every snapshot and reports the error to each tasks panel.
        // Presented keys are kept, so the dialog is not repeated.
        if (!TrySaveState(out error)) { foreach (var value in old) { value.Task.Fired = value.Fired; if (value.Detail != null) value.Detail.DeadlineNotified = value.Notified; } foreach (var plan in Panels.OfType<TasksPanel>()) plan.ReminderFailure(error); return false; }
        // Once saved, these alarms are fired and will not be due again, so their keys can be
        // dropped.
        foreach (var alarm in due) presentedAlarms.Remove(AlarmDeliveryKey(alarm));
        foreach (var plan in Panels.OfType<TasksPanel>()) plan.Render();
        if (AlarmDeliveredForTest != null) AlarmDeliveredForTest(due);
        return true;
    }

    /// <summary>
    /// Runs only when the last session stayed active or assets remain in "stored". SessionActive
    /// remains true while exit-file issues exist, so the next start tries again.
    /// </summary>
    internal void RecoverUncleanSession() {
        if (!State.SessionActive && !State.Assets.Any(a => a.Stage == "stored")) return;
        if (!InPlaceMode) startupRecoveryBlocked = true;
        State.LiveCollect = false;
        var issues = PrepareExitFiles();
        // This overwrites the earlier flag, so recovery stays blocked only while issues remain.
        startupRecoveryBlocked = issues.Count > 0;
        foreach (var item in State.Assets) item.ResumeOnStart = false;
        State.SessionActive = issues.Count > 0;
        RecoveryIssues.AddRange(issues);
        SaveStrict();
    }
    internal void HandleFatalExit(Exception error) {
        // The flag makes repeated fatal errors run the exit sequence only once.
        if (fatalExitStarted) return;
        fatalExitStarted = true;
        TrackUsage("error_application");
        quitting = true;
        RecordFatalLog(error);
        try {
            // Timers and file watchers stop first, so no new work starts while files are prepared
            // and state is saved.
            if (debounce != null) debounce.Stop();
            if (startupCollectionQueue != null) startupCollectionQueue.Stop();
            foreach (var watcher in watchers) watcher.EnableRaisingEvents = false;
            var issues = PrepareExitFiles();
            foreach (var item in State.Assets) item.ResumeOnStart = false;
            if (!InPlaceMode) startupRecoveryBlocked = true;
            RestoreIconSession();
            State.SessionActive = issues.Count > 0;
            SaveStrict();
        } catch {
            // If the orderly save throws, the session is marked active, so the next start runs
            // RecoverUncleanSession.
            try { State.SessionActive = true; SaveStrict(); } catch { }
        }
        Exiting = true;
        if (!IsIsolated) {
            try {
                if (tray != null) tray.ShowBalloonTip(6000, "由我发生异常，即将退出", "已尝试保存与恢复；重新打开后请核对最近操作。详情仅保存在本机。", Forms.ToolTipIcon.Warning);
            } catch {}
        }
        // Exit code 1 marks an abnormal shutdown.
        Shutdown(1);
    }
    void RecordUsageSessionStart() {
        // Records app_start at most once per usageStatistics flag, and only with statistics
        // enabled under consent version 2 or later.
        if (usageSessionRecorded || !State.UsageStatisticsEnabled || State.UsageConsentVersion < 2) return;
        TrackUsage("app_start");
        if (previousSessionUnclean) TrackUsage("unclean_start");
        usageSessionRecorded = true;
    }
    internal void InitializeUsageStatistics() {
        if (IsIsolated) return;
        try {
            // Records live beside the state file. An empty endpoint gives a null transport, and
            // any failure leaves usageStatistics null, which makes TrackUsage a no-op.
            usageStatistics = new UsageStatistics(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(StateFilePath), "usage-statistics"), StatisticsEndpoint.Length == 0 ? null : new HttpUsageTransport(StatisticsEndpoint));
            usageStatistics.Configure(State.UsageStatisticsEnabled && State.UsageConsentVersion >= 2);
            RecordUsageSessionStart();
        } catch { usageStatistics = null; }
    }
    internal void TrackUsage(string name) { try { if (usageStatistics != null) usageStatistics.Track(name); } catch {} }
    internal bool SetUsageStatistics(bool value, out string feedback) {
        bool oldValue = State.UsageStatisticsEnabled; int oldVersion = State.UsageConsentVersion;
        // Consent version 2 is written whether the user turns statistics on or off, recording that
        // a choice was made.
        State.UsageStatisticsEnabled = value; State.UsageConsentVersion = 2;
        string error;
        if (!TrySaveState(out error)) { State.UsageStatisticsEnabled = oldValue; State.UsageConsentVersion = oldVersion; feedback = "保存失败，原统计设置已保留。"; return false; }
        // The collector is reconfigured only after the save succeeds. RecordUsageSessionStart's
        // own flag prevents a duplicate app_start.
        try { if (usageStatistics != null) { usageStatistics.Configure(value); if (value) { RecordUsageSessionStart(); TrackUsage("settings_changed"); } } } catch {}
        feedback = value ? (StatisticsEndpoint.Length == 0 ? "已开启，仅限量保存在本机；此候选未连接统计服务。" : "谢谢支持。已开启基础统计，可随时关闭。关闭会清理待发送记录。") : "已关闭统计；正在清理本机待发送记录，不再发起新请求。";
        return true;
    }
    internal void EnsureTaskTools() {
        if (!Panels.OfType<TasksPanel>().Any()) return;
        // Creates each missing tool panel. A panel with no saved layout entry starts hidden, and
        // it binds to its remembered task only if that task is still open and not deleted.
        foreach (var key in new[] { "route-weather", "calculator", "ai-helper" }) {
            if (Panels.Any(p=>p.Key==key)) continue;
            var hadLayout = State.Layout.Any(p=>p.Key==key);
            var panel = new TaskServicePanel(this, key);
            if (!hadLayout) panel.Place.Visible = false;
            Panels.Add(panel);
            panel.Bind(State.Tasks.FirstOrDefault(t => t.Id == panel.Place.ToolTaskId && !t.Done && !t.Deleted), null);
        }
    }
    internal bool SetServiceVisible(PanelWindow panel, bool value, out string error) {
        bool old = panel.Place.Visible;
        // PrepareWidgetOpen runs before visibility changes. A failed save puts visibility back and
        // leaves the window untouched.
        if (value && panel.ContentWidget) PrepareWidgetOpen(panel);
        panel.Place.Visible = value;
        if (!TrySaveState(out error)) { panel.Place.Visible = old; return false; }
        // A service without a context is bound to nothing. Content widgets skip automatic
        // placement, and isolated mode never shows windows.
        if (value) { var service = panel as TaskServicePanel; if (service != null && service.ContextKey == "") service.Bind(null, null); if (!panel.ContentWidget) TryPlacePanel(panel); if (!IsIsolated) panel.Show(); }
        else panel.Hide();
        return true;
    }
}
}
