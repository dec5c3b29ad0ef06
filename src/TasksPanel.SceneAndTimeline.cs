/*
 * Handles drag-and-drop on task cards, the in-progress action block, optional timers, a day
 * timeline dialog, a review dialog, reordering, and splitting a task by its linked files.
 * Reordering and splitting go through CommitTaskChange with an apply action and an undo action,
 * and report success only when that commit succeeds. overviewReady and activePlanId decide which
 * tasks count as peers. Outside overview mode, only tasks with the same Pinned state move
 * together, and the active plan never moves. Drag handling, MoveTodoBy and both split methods read
 * the same App.State task, asset and plan-detail lists. The timeline and review dialogs draw their
 * tasks from LightScope.
 */
using System;

using System.Collections.Generic;



using System.Windows;

using System.Windows.Controls;

using System.Windows.Media;




using System.Windows.Media.Effects;

using System.Windows.Threading;



using System.Runtime.Serialization.Json;

using System.Linq;


using System.Text.RegularExpressions;


using System.Xml.Serialization;



using System.ComponentModel;

using System.ComponentModel.Design;

using Microsoft.Win32;



namespace Norvetra

{
    public partial class TasksPanel : PanelWindow

    {

        /// <summary>
        /// Wires one card so that dragging a task onto it reorders tasks, and dropping files onto
        /// it links those files to the card's task.
        /// </summary>
        void AttachTaskDrop(Border card, Todo task)
        {
            card.AllowDrop = true;

            card.PreviewDragOver += (o, e) => {
                if (e.Data.GetDataPresent(TaskDragFormat))
                {
                    Todo from = App.State.Tasks.FirstOrDefault(t => t.Id == Convert.ToString(e.Data.GetData(TaskDragFormat)));

                    // A move is allowed only when the dragged task is found, is not this card,
                    // and, outside overview mode, shares this card's Pinned state and neither task
                    // is the active plan. PreviewDrop and MoveTodoBy apply the same rule.
                    e.Effects = from != null && from.Id != task.Id && (overviewReady || from.Pinned == task.Pinned) && (overviewReady || from.Id != activePlanId && task.Id != activePlanId) ? DragDropEffects.Move : DragDropEffects.None;

                    if (e.Effects == DragDropEffects.Move)
                    {
                        // Called before the border is overwritten; ResetTaskDropFeedback on leave,
                        // drop or refusal is the matching reset.
                        RememberTaskDropStyle(card);

                        // A pointer below the card's vertical midpoint means the task goes after
                        // this card, so the bottom edge is drawn; otherwise the top edge is drawn.
                        bool lower = e.GetPosition(card).Y > card.ActualHeight / 2;

                        card.BorderBrush = UI.Accent;

                        card.BorderThickness = new Thickness(4, lower ? 0 : 2, 0, lower ? 2 : 0);
                    }

                    else ResetTaskDropFeedback(card);

                    e.Handled = true;
                }

                else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // File drops get the Link effect and a full outline, separate from the edge
                    // marker used for reordering.
                    e.Effects = DragDropEffects.Link;

                    RememberTaskDropStyle(card);

                    card.BorderBrush = UI.Accent;

                    card.BorderThickness = new Thickness(2);

                    e.Handled = true;
                }
            };

            card.DragLeave += (o, e) => ResetTaskDropFeedback(card);

            card.PreviewDrop += (o, e) => {
                // Feedback is cleared first so the border resets even when the drop is rejected.
                ResetTaskDropFeedback(card);
                if (e.Data.GetDataPresent(TaskDragFormat))
                {
                    Todo from = App.State.Tasks.FirstOrDefault(t => t.Id == Convert.ToString(e.Data.GetData(TaskDragFormat)));

                    if (from != null && (overviewReady || from.Pinned == task.Pinned) && (overviewReady || from.Id != activePlanId && task.Id != activePlanId))
                    {
                        // The peer list uses the same filter as MoveTodoBy, so the offset computed
                        // here lands on the same positions there.
                        List<Todo> list = VisibleTasks.Where(t => (overviewReady || t.Pinned == task.Pinned) && (overviewReady || t.Id != activePlanId)).ToList();

                        int oldIndex = list.IndexOf(from);
                        int targetIndex = list.IndexOf(task);

                        if (oldIndex >= 0 && targetIndex >= 0)

                        {
                            bool lower = e.GetPosition(card).Y > card.ActualHeight / 2;

                            int newIndex = targetIndex + (lower ? 1 : 0);

                            // Removing the task shifts later items up by one. Example: peers
                            // A,B,C,D, with A (index 0) dropped on the lower half of C (index 2).
                            // newIndex becomes 3, then 2, so the delta is 2 and the order becomes
                            // B,C,A,D.
                            if (oldIndex < newIndex) newIndex--;

                            MoveTodoBy(from, newIndex - oldIndex);
                        }
                    }

                    e.Handled = true;
                }

                else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // The FileDrop payload is cast to a string array of paths.
                    LinkTaskFiles(task, (string[])e.Data.GetData(DataFormats.FileDrop));

                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Builds the "in progress" block for the focused task; overview mode hands off to
        /// BuildOverviewSceneActions entirely.
        /// </summary>
        internal void BuildSceneActions(Todo task, StackPanel content)
        {
            if (overviewReady) { BuildOverviewSceneActions(task, content); return; }
            PlanDetail info = PlanInfo(task);
            content.Children.Add(UI.Text("正在进行", 11));
            var materials = App.OrderedMaterialIds(task).Select(id => App.State.Assets.FirstOrDefault(a => a.Id == id)).Where(a => a != null).ToList();
            string action = SceneAction(task);
            // The material matching PrimaryAssetId is preferred, then the first ordered material,
            // else null.
            Asset selected = materials.FirstOrDefault(f => f.Id == info.PrimaryAssetId) ?? materials.FirstOrDefault();
            bool selectedAvailable = selected != null && StorageEngine.Exists(selected.Current);
            // A file action shows a link prompt with no material, "open" when the file exists, and
            // an update prompt when it is missing. A route action depends on whether a location is
            // set. Any other action gets the focus label. The click handler repeats this branching
            // on the same captured values.
            string text = action == "file" ? (selected == null ? "关联资料" : selectedAvailable ? "打开 " + selected.DisplayName : "更新资料关联") :
                action == "route" ? (String.IsNullOrWhiteSpace(info.Location) ? "添加地点" : "查看路线") : "开始专注";
            Button primary = Small(text, () => {
                if (action == "file") { if (selectedAvailable) OpenLinkedFile(selected.Id); else CreateTaskFilesWindow(task).Show(); }
                else if (action == "route") { if (String.IsNullOrWhiteSpace(info.Location)) ContextDetails(task); else PresentTaskTool(CreateExternalToolWindow("地图与天气", task, false)); }
                else if (action == "focus") BeginOptionalTimer(false);
            });
            // The width cap never drops below 100, even in a narrow window.
            primary.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; primary.MaxWidth = Math.Max(100, Width - 100);
            // The label is replaced by single-line, ellipsis-trimmed text; the tooltip keeps the
            // full label.
            var primaryText = UI.Text(text, 12); primaryText.TextTrimming = TextTrimming.CharacterEllipsis; primaryText.TextWrapping = TextWrapping.NoWrap; primary.Content = primaryText; primary.ToolTip = text;
            // The "none" action gets no primary button, though its label was still built.
            if (action != "none") content.Children.Add(primary);
            if (info.Note != "") content.Children.Add(UI.Text("继续点：" + info.Note, 11));
            var flow = new WrapPanel { Margin = new Thickness(0, 4, 0, 2) };
            // Count-up and countdown buttons both go through BeginOptionalTimer, with false and
            // true respectively.
            Button countUp = null; countUp = Small("正计时", () => BeginOptionalTimer(false)); countUp.Background = Brushes.Transparent; flow.Children.Add(countUp);
            Button count = Small("倒计时", () => BeginOptionalTimer(true)); count.Background = Brushes.Transparent; flow.Children.Add(count);
            Button done = Small("完成", () => CompleteFocusedTask(task)); done.Background = Brushes.Transparent; flow.Children.Add(done);
            Button later = null; later = Small("先放一放", () => PutFocusedTaskAside()); later.Background = Brushes.Transparent; flow.Children.Add(later);
            content.Children.Add(flow);
        }

        /// <summary>
        /// Count-up mode clears the countdown flag, stops a running countdown, and starts the
        /// stopwatch only if it is idle, logging usage once per start. Countdown mode only sets the
        /// flags and starts nothing here.
        /// </summary>
        internal void BeginOptionalTimer(bool countdown)
        {
            focusTools = true; focusSettings = countdown;
            if (!countdown) { focusCountdown = false; if (focusTiming.CountRunning) focusTiming.ToggleCount(); }
            if (!countdown && !focusTiming.WatchRunning) { focusTiming.ToggleWatch(); App.TrackUsage("timer_started"); }
            renderedSignature = null; Render();
        }

        /// <summary>
        /// True while either the stopwatch or the countdown is running.
        /// </summary>
        internal bool TestFocusRunning { get { return focusTiming.WatchRunning || focusTiming.CountRunning; } }

        /// <summary>
        /// Keeps tasks that are neither deleted nor done. The filter value "全部" passes every task;
        /// any other value must appear in the task's PlanDetail Domain.
        /// </summary>
        IEnumerable<Todo> LightScope()
        {
            return App.State.Tasks.Where(t => !t.Deleted && !t.Done).Where(t => App.State.TaskDomainFilter == "全部" || (App.State.PlanDetails.FirstOrDefault(p => p.Id == t.Id) ?? new PlanDetail()).Domain.Contains(App.State.TaskDomainFilter));
        }
        /// <summary>
        /// Returns tasks due at a specific time on the given date, excluding all-day and undated
        /// tasks, ordered by time.
        /// </summary>
        internal List<Todo> TimelineTimed(DateTime date) { return LightScope().Where(t => t.Due != DateTime.MinValue && !t.AllDay && t.Due.Date == date.Date).OrderBy(t => t.Due).ToList(); }
        /// <summary>
        /// Returns undated tasks, all-day tasks on that date, and, when viewing today, today-pinned
        /// tasks due on another day. None of these can also satisfy TimelineTimed, so the two lists
        /// never overlap.
        /// </summary>
        internal List<Todo> TimelineLoose(DateTime date) { return LightScope().Where(t => t.Due == DateTime.MinValue || (t.AllDay && t.Due.Date == date.Date) || (t.TodayPinned && date.Date == DateTime.Today && t.Due.Date != date.Date)).ToList(); }

        internal System.Windows.Window CreateLightTimelineWindow()
        {
            Window win = UI.Dialog("按时间看看", 440); var stack = new StackPanel { Margin = new Thickness(20) };
            win.Content = new ScrollViewer { Content = stack, MaxHeight = Math.Max(200, SystemParameters.WorkArea.Height - 120), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // The date local is captured by the render closure; the jump buttons change it and
            // call render again.
            stack.Children.Add(UI.Text("时间只是参考，安排由你决定", 15)); DateTime date = DateTime.Today; var jump = new WrapPanel(); var list = new StackPanel(); Action render = null;
            render = () => {
                list.Children.Clear(); list.Children.Add(UI.Text(date.ToString("M月d日"), 16)); var timed = TimelineTimed(date);
                // 600,000,000 ticks are one minute, so this groups by minute. For example,
                // 09:30:10 and 09:30:50 share a bucket and produce one note saying two items fall
                // in that minute.
                foreach (var group in timed.GroupBy(t => t.Due.Ticks / 600000000).Where(g => g.Count() > 1)) list.Children.Add(UI.Text(group.First().Due.ToString("HH:mm") + " 同一分钟有 " + group.Count() + " 件事项，可自行调整", 11));
                // Choosing an item focuses it in the panel and closes the dialog.
                foreach (Todo item in timed) list.Children.Add(UI.Button(item.Due.ToString("HH:mm") + " · " + item.Text, () => { FocusTask(item); win.Close(); }));
                if (timed.Count == 0) list.Children.Add(UI.Text("没有安排到具体时刻的事项", 12));
                var loose = TimelineLoose(date);
                // Loose items show a short due date only when they have one.
                if (loose.Count > 0) { list.Children.Add(UI.Text("未安排到此日期的时刻", 13)); foreach (Todo item in loose) list.Children.Add(UI.Button(item.Text + (item.Due == DateTime.MinValue ? "" : " · 截止 " + item.Due.ToString("M/d")), () => { FocusTask(item); win.Close(); })); }
            };
            jump.Children.Add(UI.Button("今天", () => { date = DateTime.Today; render(); })); jump.Children.Add(UI.Button("明天", () => { date = DateTime.Today.AddDays(1); render(); })); jump.Children.Add(UI.Button("刷新", () => render()));
            stack.Children.Add(jump); stack.Children.Add(list); stack.Children.Add(UI.Button("完成", () => win.Close())); render();
            return win;
        }

        internal System.Windows.Window CreateLightReviewWindow()
        {
            Window win = UI.Dialog("回看待办", 440); var stack = new StackPanel { Margin = new Thickness(20) };
            win.Content = new ScrollViewer { Content = stack, MaxHeight = Math.Max(200, SystemParameters.WorkArea.Height - 120), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            stack.Children.Add(UI.Text("完成了，还是留着以后做？", 16)); stack.Children.Add(UI.Text("只有你点击才会改变事项。保留维持原日期；不会在午夜顺延、复制或归档。", 11)); var list = new StackPanel(); stack.Children.Add(list);
            // Rows marked "保留" are hidden through kept, which lives only as long as this dialog;
            // the task itself is not changed.
            HashSet<string> kept = new HashSet<string>(); Action render = null; render = () => {
                list.Children.Clear();
                // Shows undated tasks, tasks due today or earlier, and today-pinned tasks.
                var rows = LightScope().Where(t => t.Due == DateTime.MinValue || t.Due.Date <= DateTime.Today || t.TodayPinned).Where(t => !kept.Contains(t.Id)).ToList();
                if (SaveFailureVisible) list.Children.Add(UI.Text("操作未保存，原事项仍保留；可稍后重试。", 11));
                // A reschedule redraws only when the save did not fail, and the popup also
                // receives a check on SaveFailureVisible. "完成" marks the task done and redraws at
                // once.
                foreach (Todo item in rows) { list.Children.Add(UI.Text(item.Text, 13)); var row = new WrapPanel(); row.Children.Add(UI.Button("完成", () => { SetDone(item, true); render(); })); row.Children.Add(UI.Button("保留", () => { kept.Add(item.Id); render(); })); Button reschedule = null; reschedule = UI.Button("改期…", () => TimePopup(reschedule, item.Due, d => { SetDue(item, d); if (!SaveFailureVisible) render(); }, () => !SaveFailureVisible, "提醒时间")); row.Children.Add(reschedule); list.Children.Add(row); }
                if (rows.Count == 0) list.Children.Add(UI.Text("这一轮已经看完，原事项与资料仍在。", 12));
            };
            stack.Children.Add(UI.Button("完成回看", () => win.Close())); render(); return win;
        }

        /// <summary>
        /// Moves a task among its peers by delta. int.MinValue moves it to the top, int.MaxValue to
        /// the bottom, and other deltas are clamped to the list. Returns false for the active plan
        /// outside overview mode, a task not among the peers, or no change.
        /// </summary>
        internal bool MoveTodoBy(Todo task, int delta)
        {
            if (!overviewReady && task.Id == activePlanId) return false;
            var visible = VisibleTasks;
            var peers = visible.Where(t => (overviewReady || t.Pinned == task.Pinned) && (overviewReady || t.Id != activePlanId)).Select(t => t.Id).ToList();
            int pos = peers.IndexOf(task.Id); if (pos < 0) return false;
            // Example: with 5 peers, position 1 and delta 10, the destination is min(4, 11) = 4.
            int dest = delta == int.MinValue ? 0 : delta == int.MaxValue ? peers.Count - 1 : Math.Max(0, Math.Min(peers.Count - 1, pos + delta));
            if (pos == dest) return false;
            peers.RemoveAt(pos); peers.Insert(dest, task.Id);
            int p = 0; var peerSet = new HashSet<string>(peers);
            // The stored order is followed by visible ids and then all task ids, with duplicates
            // removed, so every task has a slot even if it was never ordered.
            var storedAll = App.State.TaskOrder.Concat(visible.Select(t => t.Id)).Concat(App.State.Tasks.Select(t => t.Id)).Distinct().ToList();
            // Peer slots are refilled in the new peer order while other ids keep their places.
            // Example: X,A,Y,B with peers reordered to B,A becomes X,B,Y,A.
            var order = storedAll.Select(id => peerSet.Contains(id) ? peers[p++] : id).ToList();
            var previous = App.State.TaskOrder;
            return CommitTaskChange(() => App.State.TaskOrder = order, () => App.State.TaskOrder = previous, "顺序已调整 · 可撤销");
        }

        /// <summary>
        /// Splits a task with two or more distinct linked files, all of which still exist, into one
        /// task per file. The original keeps the first file and first title. Any failed
        /// precondition returns an empty list.
        /// </summary>
        internal List<Todo> SplitByFiles(Todo task, List<string> titles)
        {
            List<string> ids = task.AssetIds.Where(id => App.State.Assets.Any(a => a.Id == id)).Distinct().ToList();
            var result = new List<Todo>();
            if (task.Done || task.Deleted || ids.Count != task.AssetIds.Distinct().Count() || ids.Count < 2 || titles == null || titles.Count != ids.Count || titles.Any(t => String.IsNullOrWhiteSpace(t))) return result;
            var oldIds = task.AssetIds; var oldTitle = task.Text;
            var originalInfo = PlanInfo(task); var oldPrimary = originalInfo.PrimaryAssetId;
            var details = new List<PlanDetail>();
            // Copies inherit due date, all-day, today pin and group, with reminders disabled.
            // Their PlanDetail copies only domain, priority and urgency.
            for (int i = 1; i < ids.Count; i++) { var copy = new Todo { Text = titles[i].Trim(), Due = task.Due, AllDay = task.AllDay, TodayPinned = task.TodayPinned, Group = task.Group, ReminderDisabled = true }; copy.AssetIds.Add(ids[i]); result.Add(copy); details.Add(new PlanDetail { Id = copy.Id, Domain = originalInfo.Domain, Priority = originalInfo.Priority, Urgency = originalInfo.Urgency }); }
            // PrimaryAssetId is moved to the first file only when it was set to some other file.
            // The undo restores ids, title and primary, and removes the added tasks and details.
            return CommitTaskChange(() => { task.AssetIds = new List<string> { ids[0] }; task.Text = titles[0].Trim(); if (originalInfo.PrimaryAssetId != "" && originalInfo.PrimaryAssetId != ids[0]) originalInfo.PrimaryAssetId = ids[0]; App.State.Tasks.AddRange(result); App.State.PlanDetails.AddRange(details); },
                () => { task.AssetIds = oldIds; task.Text = oldTitle; originalInfo.PrimaryAssetId = oldPrimary; foreach (var item in result) App.State.Tasks.Remove(item); foreach (var detail in details) App.State.PlanDetails.Remove(detail); }, "已拆分 · Ctrl+Z 撤销") ? result : new List<Todo>();
        }

        /// <summary>
        /// Moves only the selected files into new tasks; titles are matched to selected by index.
        /// </summary>
        internal List<Todo> SplitSelectedFiles(Todo task, List<string> selected, List<string> titles)
        {
            List<string> ids = App.OrderedMaterialIds(task); var result = new List<Todo>();
            if (task.Done || task.Deleted || selected == null || titles == null || selected.Count == 0 || selected.Count != titles.Count || selected.Distinct().Count() != selected.Count || selected.Any(id => !ids.Contains(id)) || ids.Any(id => !App.State.Assets.Any(a => a.Id == id)) || titles.Any(String.IsNullOrWhiteSpace)) return result;
            // Selecting every file is handed to SplitByFiles with titles reordered to match ids.
            // Example: ids a,b,c and selected c,a,b with titles T1,T2,T3 give T2,T3,T1.
            if (selected.Count == ids.Count) return SplitByFiles(task, ids.Select(id => titles[selected.IndexOf(id)]).ToList());
            // remaining always has at least one id here, because selected is a distinct, strict
            // subset of ids.
            var oldIds = task.AssetIds; var remaining = ids.Where(id => !selected.Contains(id)).ToList();
            var info = PlanInfo(task); var oldPrimary = info.PrimaryAssetId; var details = new List<PlanDetail>();
            for (int i = 0; i < selected.Count; i++) { var copy = new Todo { Text = titles[i].Trim(), Due = task.Due, AllDay = task.AllDay, TodayPinned = task.TodayPinned, Group = task.Group, ReminderDisabled = true }; copy.AssetIds.Add(selected[i]); result.Add(copy); details.Add(new PlanDetail { Id = copy.Id, Domain = info.Domain, Priority = info.Priority, Urgency = info.Urgency }); }
            // If the primary file was split off, the first remaining file becomes primary; the
            // undo restores it.
            return CommitTaskChange(() => { task.AssetIds = remaining; if (selected.Contains(info.PrimaryAssetId)) info.PrimaryAssetId = remaining[0]; App.State.Tasks.AddRange(result); App.State.PlanDetails.AddRange(details); },
                () => { task.AssetIds = oldIds; info.PrimaryAssetId = oldPrimary; foreach (var item in result) App.State.Tasks.Remove(item); foreach (var detail in details) App.State.PlanDetails.Remove(detail); }, "已拆分 · Ctrl+Z 撤销") ? result : new List<Todo>();
        }
    }
}
