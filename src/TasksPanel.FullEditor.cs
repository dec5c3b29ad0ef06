/*
 * Builds an inline full editor for one task, shows it in the overview footer in place of the
 * capture review, and removes it again; it also holds small panel event handlers and internal
 * pass-throughs. OpenFullTaskEditor saves the current review view, focus and expansion flags, and
 * the quick draft text, then puts a new StackPanel in the review's slot. CloseFullTaskEditor puts
 * the saved view back, restores that state and re-renders. Title, importance, dates and location
 * stay in captured locals until Save, which checks them, works out the reminder and applies them
 * through CommitTaskChange with an undo closure. Asset removal unlinks at once, not at Save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Norvetra;

public partial class TasksPanel : PanelWindow
{
    /// <summary>
    /// Passes true to BeginOptionalTimer only when neither focusCountdown nor focusSettings is set.
    /// </summary>
    void OpenActiveAct() => BeginOptionalTimer(!focusCountdown && !focusSettings);

    void FocusActiveAct() => PutFocusedTaskAside();

    void PlanTimerTick(object sender, EventArgs e) => UpdatePlanTime();

    void PanelClosing(object sender, CancelEventArgs e) => PausePlan();

    /// <summary>
    /// Pauses the plan again and stops planTimer, so PlanTimerTick no longer calls UpdatePlanTime
    /// once the panel has closed.
    /// </summary>
    void PanelClosed(object sender, EventArgs e)
    {
        PausePlan();
        planTimer.Stop();
    }

    /// <summary>
    /// Static, so one byte-keyed brush map is shared by every TasksPanel instance.
    /// </summary>
    static readonly Dictionary<byte, System.Windows.Media.SolidColorBrush> softSurfaces
        = new Dictionary<byte, System.Windows.Media.SolidColorBrush>();

    internal long ToolDraftRevision => captureDraftRevision;

    /// <summary>
    /// A null or deleted task is ignored. An open editor is closed first so that savedCaptureView
    /// later captures the real review view and not the previous editor's stack.
    /// </summary>
    internal void OpenFullTaskEditor(Todo task)
    {
        if (task == null || task.Deleted) return;
        if (editingTask != null) CloseFullTaskEditor();
        reviewReturnFocus = overviewFocus; reviewReturnExpanded = overviewExpanded;
        editOldDraft = quick.Text;
        editingTask = task;
        savedCaptureView = captureReview;
        // The editor's buttons change only these captured locals. The task and its plan info stay
        // untouched until Save commits them.
        var info = PlanInfo(task);
        var due = task.Due;
        var deadline = info.Deadline;
        bool allDay = task.AllDay;
        int importance = info.Priority;
        var assets = App.OrderedMaterialIds(task);
        var pending = new List<Asset>();
        var original = task.Text;
        var originalLocation = info.Location;
        var oldDue = task.Due;
        var oldDeadline = info.Deadline;
        var oldPriority = info.Priority;
        var oldAllDay = task.AllDay;
        var oldManual = info.PriorityManual;
        // A new list copied at opening, so later unlinking does not change it; cancel restores the
        // task's assets from it.
        var originalAssets = new List<string>(task.AssetIds);

        var stack = new StackPanel();
        var title = UI.Input(task.Text);
        title.Name = "EditTaskTitle";
        OverviewMaterial.Input(title);
        title.Height = 32;
        title.MinHeight = 0;
        title.Padding = new Thickness(0);
        title.Margin = new Thickness(0);
        title.FontSize = 15;
        title.FontWeight = FontWeights.SemiBold;
        // The title fills the first column, and the importance button takes the fixed 84-pixel
        // second column.
        var titleRow = new Grid { Height = 36 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition());
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        titleRow.Children.Add(title);
        stack.Children.Add(OverviewMaterial.Surface(
            titleRow, OverviewMaterial.B("ControlSurface"), new Thickness(8, 0, 8, 0), 8));
        Button level = null;
        // Chooses the surface from the current importance. If App.Nominal(importance, 0) returns
        // 0, it uses the keep surface; otherwise importance 1 gives the soon surface and any other
        // value the due surface. It runs only on clicks, so the button keeps its default look
        // until the first click.
        Action<Button> paint = button =>
        {
            string status = App.Nominal(importance, 0) == 0 ? "UrgencyKeepSurface"
                : importance == 1 ? "ImportanceSoonSurface" : "UrgencyDueSurface";
            button.Background = OverviewMaterial.B(status);
            button.BorderBrush = OverviewMaterial.B("SecondaryAction");
            button.BorderThickness = new Thickness(0.5);
        };
        // The label index is clamped to 0..2. Each click steps importance through the three labels
        // and wraps to 0 after 2.
        level = Small(new[] { "普通", "重要", "很重要" }[Math.Max(0, Math.Min(2, importance))], () =>
        {
            // Example: importance 2 becomes (2 + 1) % 3 = 0, and the label returns to 普通.
            importance = (importance + 1) % 3;
            paint(level);
            level.Content = importance == 0 ? "普通" : importance == 1 ? "重要" : "很重要";
        });
        level.Name = "EditTaskImportance";
        // A task with a reminder keeps its lead time when saved (reminder choice 5).
        if (task.RemindAt != DateTime.MinValue) level.Tag = 5;
        level.Height = 26;
        level.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(level, 1);
        titleRow.Children.Add(level);
        // Declared as null first so each click lambda can refer to the button it belongs to.
        Button plan = null, end = null;
        plan = Small(due == DateTime.MinValue ? "暂不设置"
            : due.ToString(allDay ? "M/d · 全天" : "M/d HH:mm"), () =>
        {
            // The picker starts at the current due, or at App.UserNow when no due is set. Each
            // pick is reported to ToolHost under a name keyed by the task id.
            var picked = OverviewMaterial.PickDate(
                plan, due == DateTime.MinValue ? App.UserNow : due, allDay,
                arguments => ToolHost?.Observe($"tasks.edit.due:{task.Id}", arguments));
            // A MinValue result clears the plan time and also resets all-day, so a cleared due
            // never stays all-day.
            if (picked.When == DateTime.MinValue) { due = DateTime.MinValue; allDay = false; }
            else { due = picked.When; allDay = picked.AllDay; }
            plan.Content = due == DateTime.MinValue ? "暂不设置"
                : due.ToString(allDay ? "M/d · 全天" : "M/d HH:mm");
        });
        plan.Name = "EditTaskDue";
        end = Small(deadline == DateTime.MinValue ? "暂不设置"
            : deadline.ToString("M/d HH:mm"), () =>
        {
            var picked = OverviewMaterial.PickDate(
                end, deadline == DateTime.MinValue ? App.UserNow : deadline,
                false, arguments => ToolHost?.Observe($"tasks.edit.deadline:{task.Id}", arguments));
            // The deadline is moved to 23:59 of the picked day; for example, 3/5 10:20 becomes 3/5
            // 23:59. Its picker never offers all-day.
            deadline = picked.When == DateTime.MinValue ? DateTime.MinValue
                : picked.When.Date.AddHours(23).AddMinutes(59);
            end.Content = deadline == DateTime.MinValue ? "暂不设置"
                : deadline.ToString("M/d HH:mm");
        });
        end.Name = "EditTaskDeadline";
        var timeRow = ReviewTimeField("计划时间（选填）", plan);
        var endRow = ReviewTimeField("截止时间（选填）", end);
        stack.Children.Add(timeRow);
        stack.Children.Add(endRow);
        stack.Children.Add(UI.Text("目的地（选填）", 12));
        var location = UI.Input(info.Location);
        location.Name = "EditTaskLocation";
        location.Height = 32;
        location.MinHeight = 0;
        location.Padding = new Thickness(4);
        OverviewMaterial.Input(location);
        stack.Children.Add(location);
        var list = new StackPanel();
        // Declared before assignment so the lambda can pass itself as the refresh callback and
        // call itself after a removal.
        Action draw = null;
        draw = () =>
        {
            // Each call rebuilds the whole list from the current assets and pending lists.
            list.Children.Clear();
            var box = new StackPanel();
            var collection = OverviewMaterial.CollectUncategorized(box, assets, pending,
                arguments => ToolHost?.Observe($"files.attach.collect:{task.Id}", arguments), () => draw());
            collection.Name = "EditTaskAssetsExpand";
            foreach (var id in assets)
            {
                var current = App.State.Assets.FirstOrDefault(a => a.Id == id);
                // A file counts as 固定 when any layout entry pins it. A missing asset record shows
                // a placeholder name and 普通.
                string meta = current != null && App.State.Layout.Any(p => p.PinnedFiles.Contains(current.Id)) ? "固定" : "普通";
                var line = new StackPanel { Background = OverviewMaterial.B("ControlSurface"), Margin = new Thickness(0, 3, 0, 3) };
                line.Children.Add(UI.Text((current == null ? "资料记录暂不可用" : current.DisplayName), 12));
                line.Children.Add(UI.Text(meta, 11));
                var row = new DockPanel { Margin = new Thickness(8) };
                string assetTarget = $"tasks.edit.remove-id:{task.Id}/{id}";
                var remove = UI.Button("移除", () =>
                {
                    // The removal is reported before it runs. The attributable action unlinks from
                    // the task at once, drops the id from the local list and redraws.
                    ToolHost?.Observe($"tasks.edit.remove:{task.Id}", Meta.Object(
                        Meta.Pair("taskId", task.Id), Meta.Pair("assetId", id)));
                    ToolAttributableAction(assetTarget, () =>
                    { App.UnlinkAssetFromTask(task.Id, id); assets.Remove(id); draw(); });
                    draw();
                });
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                row.Children.Add(line);
                var surface = OverviewMaterial.Surface(
                    row, OverviewMaterial.B("ControlSurface"), new Thickness(0), 8);
                // Tool use of the row surface raises the remove button's Click, so it takes the
                // same path as a real click.
                BindToolMeta(surface, "选择移除已关联资料", Meta.Object(
                    Meta.Pair("taskId", task.Id), Meta.Pair("assetId", id)),
                    () => remove.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
                BindToolMeta(remove, $"从当前事项移除资料：{(current == null ? "资料记录暂不可用" : current.DisplayName)}",
                    Meta.Object(Meta.Pair("taskId", task.Id), Meta.Pair("assetId", id)));
                collection.Assets.Add(surface);
            }
            list.Children.Add(collection);
        };
        draw();
        stack.Children.Add(list);
        var files = Small("添加工作文件", () =>
        {
            // Isolation mode is set before picking. Each picked entry is wrapped with the task's
            // group and queued in pending, which draw passes to CollectUncategorized.
            StorageEngine.IsolationMode = App.IsIsolated;
            var picked = OverviewMaterial.PickWorkFiles(pick =>
                pending.Add(App.AssetAssignedToGroup(pick.EntryPath, task.Group, LinkedAsset.Task, task)));
            draw();
        });
        files.Name = "EditTaskAttachments";
        stack.Children.Add(files);
        var failure = UI.Text("", 11);
        stack.Children.Add(failure);
        stack.Children.Add(UI.Primary("保存修改", () =>
        {
            // The task is checked again at Save time. If it is gone, the editor stays open with
            // its inputs.
            if (task.Deleted || !App.State.Tasks.Contains(task))
            {
                failure.Text = "事项已改变或移除，请重新打开；当前输入保留。";
                return;
            }
            var newTitle = title.Text.Trim();
            if (newTitle.Length == 0) { failure.Text = "请输入事项标题。"; return; }
            double remindMinutes = 0;
            // An int Tag is a reminder choice and needs a plan time. Choices 1, 2 and 3 map to 15,
            // 30 and 60 minutes. Choice 5 keeps the saved lead; for example, Due 10:00 with
            // RemindAt 9:45 gives 15. It uses the task's stored Due, not the edited one.
            if (level.Tag is int selected)
            {
                if (due == DateTime.MinValue)
                { failure.Text = "请先选择计划时间。"; return; }
                if (selected == 1) remindMinutes = 15;
                else if (selected == 2) remindMinutes = 30;
                else if (selected == 3) remindMinutes = 60;
                else if (selected == 5 && task.RemindAt != DateTime.MinValue && task.Due != DateTime.MinValue)
                    remindMinutes = (task.Due - task.RemindAt).TotalMinutes;
                if (remindMinutes < 0) remindMinutes = 0;
            }
            // A lead of zero means no reminder. AddMinutes throws when due minus the lead falls
            // before DateTime.MinValue, and the message then asks for an adjustment.
            DateTime reminder;
            try
            {
                reminder = due == DateTime.MinValue || remindMinutes == 0
                    ? DateTime.MinValue : due.AddMinutes(-remindMinutes);
            }
            catch (ArgumentOutOfRangeException)
            { failure.Text = "提醒时间超出有效范围，请调整。"; return; }
            // Every field the undo closure writes back is taken here, just before the commit.
            var oldTitle = task.Text;
            var oldLocation = info.Location;
            var oldGroup = task.Group;
            var oldRepeat = task.Repeat;
            var oldToday = task.TodayPinned;
            var oldManual = info.PriorityManual;
            var oldAll = task.AllDay;
            var oldDisabled = task.ReminderDisabled;
            var oldFired = task.Fired;
            var oldPriority = info.Priority;
            var oldDue = task.Due;
            var oldRemind = task.RemindAt;
            var oldDeadline = info.Deadline;
            var oldAssets = task.AssetIds;
            // CommitTaskChange receives the apply and undo closures and a message. On true,
            // renderedSignature is cleared so Render rebuilds, and the editor closes. On false,
            // the editor and its inputs remain.
            if (CommitTaskChange(() =>
            {
                task.Text = newTitle; task.Due = due; task.AllDay = allDay; task.RemindAt = reminder;
                // With no lead the reminder is disabled. Fired is reset, and the saved importance
                // is marked as manual.
                task.ReminderDisabled = remindMinutes == 0; task.Fired = false; info.Priority = importance;
                info.Location = location.Text.Trim(); info.Deadline = deadline; info.PriorityManual = true;
            }, () =>
            {
                task.Text = oldTitle; info.Location = oldLocation; task.Group = oldGroup; task.Repeat = oldRepeat;
                task.TodayPinned = oldToday; info.PriorityManual = oldManual; task.AllDay = oldAll;
                task.ReminderDisabled = oldDisabled; task.Fired = oldFired; info.Priority = oldPriority;
                task.Due = oldDue; task.RemindAt = oldRemind; info.Deadline = oldDeadline;
                // Assets are restored from the id list the task held when Save was pressed.
                App.RestoreMaterials(task, oldAssets);
            }, "事项已保存"))
            { renderedSignature = null; Render(); CloseFullTaskEditor(); }
            else failure.Text = "未保存，原数据和输入已保留。";
        }));
        // Removing or adding files links them at once, so cancel puts back the list from opening.
        stack.Children.Add(Small("取消", () => { App.RestoreMaterials(task, originalAssets); App.Save(); CloseFullTaskEditor(); }));
        // The index is read before removal, so the editor goes into the review's exact slot.
        int captureIndex = overviewFooter.Children.IndexOf(captureReview);
        overviewFooter.Children.Remove(captureReview);
        captureReview = stack;
        overviewFooter.Children.Insert(captureIndex, captureReview);
        captureReviewOpen = true;
        // Editing shows the footer unfocused with auto scrolling. Measurement is reset, and the
        // hover and leave timers are stopped before the presentation syncs.
        overviewFocus = false;
        overviewFooterHost.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        overviewFooter.InvalidateMeasure();
        overviewMeasuredFloor = 0;
        overviewHover.Stop(); overviewLeave.Stop(); SyncOverviewPresentation();
    }

    internal void CloseFullTaskEditor()
    {
        // Does nothing when no editor is open, so repeated calls have no effect.
        if (editingTask == null) return;
        // Any open draft time popup is closed first.
        if (DraftTimePopup != null) DraftTimePopup.IsOpen = false;
        int captureIndex = overviewFooter.Children.IndexOf(captureReview);
        overviewFooter.Children.Remove(captureReview);
        captureReview = savedCaptureView;
        overviewFooter.Children.Insert(captureIndex, captureReview);
        savedCaptureView = null;
        editingTask = null;
        captureReviewOpen = false;
        overviewFocus = reviewReturnFocus;
        overviewExpanded = reviewReturnExpanded;
        // The quick draft text saved at opening is put back. The cleared signature forces Render
        // to rebuild.
        quick.Text = editOldDraft;
        renderedSignature = null;
        Render();
    }

    /// <summary>
    /// Internal wrappers that let other code reach the panel's image-task checks, image prompt and
    /// copy helpers.
    /// </summary>
    internal bool ServiceIsImage(Todo task, string title) => IsImageTask(task, title);
    internal string ServiceImagePrompt(string title) => ImagePrompt(title);
    internal bool CopyServiceText(string value) => CopyToolText(value);

    /// <summary>
    /// For example, group "g1" gives "g1:" followed by App.GroupName("g1").
    /// </summary>
    string GroupLabel(string g) => $"{g}:{App.GroupName(g)}";
}
