using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace Norvetra {
    public partial class TasksPanel : PanelWindow {
        private sealed partial class TaskEditorScope {
            public Todo task; public PlanDetail info; public TextBox location; public CheckBox today; public CheckBox all;
            public string[] groupKeys; public List<string> selected; public ComboBox groups; public ComboBox priority; public ComboBox remind; public ComboBox repeat;
        }

        /// <summary>
        /// The same actions as the card menu, as a menu model: CreateTaskActionEditor mirrors it.
        /// </summary>
        internal ContextMenu BuildTaskActionModel(Todo task) {
            var menu = new ContextMenu();
            if (task.Deleted) { var restore = new MenuItem { Header = "恢复事项" }; restore.Click += delegate { RestoreTask(task); }; menu.Items.Add(restore); return menu; }
            var done = new MenuItem { Header = task.Done ? "恢复未完成" : "完成事项" }; done.Click += delegate { if (task.Id == activePlanId && !task.Done) CompleteFocusedTask(task); else SetDone(task, !task.Done); }; menu.Items.Add(done);
            var start = new MenuItem { Header = "现在做", IsEnabled = !task.Done && task.Id != activePlanId }; start.Click += delegate { StartPlan(task); }; menu.Items.Add(start);
            var time = new MenuItem { Header = "时间与重复…" }; time.Click += delegate { CreateTaskDetailsWindow(task).Show(); }; menu.Items.Add(time);
            var files = new MenuItem { Header = "事项资料…" }; files.Click += delegate { CreateTaskFilesWindow(task).Show(); }; menu.Items.Add(files);
            var scene = new MenuItem { Header = "主要动作…" }; scene.Click += delegate { CreateSceneChoiceWindow(task).Show(); }; menu.Items.Add(scene);
            if (task.AssetIds.Distinct().Count() > 1 && !task.Done) { var split = new MenuItem { Header = "按资料拆分事项…" }; split.Click += delegate { CreateSplitWindow(task).Show(); }; menu.Items.Add(split); }
            AddPlanMenu(menu, task);
            var remove = new MenuItem { Header = "移除事项" }; remove.Click += delegate { DeleteTask(task); }; menu.Items.Add(remove);
            return menu;
        }

        /// <summary>
        /// "overdue" once the deadline has passed, "upcomingDeadline" while it is ahead, then
        /// "planPassed" or "planned" for the plan time, and "none" without either.
        /// </summary>
        internal string TaskTimeClass(Todo task) {
            var now = DateTime.Now; var deadline = PlanInfo(task).Deadline;
            if (deadline != DateTime.MinValue) return deadline < now ? "overdue" : "upcomingDeadline";
            if (task.Due == DateTime.MinValue) return "none";
            return !task.AllDay && task.Due < now ? "planPassed" : "planned";
        }

        /// <summary>
        /// The chosen main action, or for "auto" the one the task suggests: its files, then a
        /// route, then focus.
        /// </summary>
        internal string SceneAction(Todo task) {
            var info = PlanInfo(task);
            if (info.PrimaryAction != "auto" && new[] { "file", "route", "focus", "none" }.Contains(info.PrimaryAction)) return info.PrimaryAction;
            if (task.AssetIds.Count > 0) return "file";
            if (!string.IsNullOrWhiteSpace(info.Location) || TaskToolRules.Recommend(task.Text).Contains("地图")) return "route";
            return "focus";
        }

        /// <summary>
        /// A file choice must name one of the task's files. The choice is saved with undo.
        /// </summary>
        internal bool SetSceneChoice(Todo task, string action, string assetId) {
            if (!new[] { "auto", "file", "route", "focus", "none" }.Contains(action)) return false;
            if (action == "file" && (string.IsNullOrEmpty(assetId) || !task.AssetIds.Contains(assetId))) return false;
            var info = PlanInfo(task); string oldAction = info.PrimaryAction, oldAsset = info.PrimaryAssetId;
            bool saved = CommitTaskChange(() => { info.PrimaryAction = action; if (action == "file") info.PrimaryAssetId = assetId; },
                () => { info.PrimaryAction = oldAction; info.PrimaryAssetId = oldAsset; }, "主要动作已更新");
            if (saved) { renderedSignature = null; Render(); }
            return saved;
        }

        internal Window CreateSceneChoiceWindow(Todo task) {
            var win = UI.Dialog("主要动作", 380); var body = new StackPanel { Margin = new Thickness(20) }; win.Content = body;
            body.Children.Add(UI.Text(task.Text, 15));
            body.Children.Add(UI.Text("开始这件事时先做什么", 12));
            var status = UI.Text("", 11);
            Action<string, string, string> choice = (label, action, asset) => {
                var info = PlanInfo(task);
                var b = UI.Button(label, () => { if (SetSceneChoice(task, action, asset)) win.Close(); else status.Text = "未保存，原设置已保留。请重试。"; });
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                if (info.PrimaryAction == action && (action != "file" || info.PrimaryAssetId == asset)) { b.Background = UI.Accent; b.Foreground = System.Windows.Media.Brushes.White; }
                body.Children.Add(b);
            };
            choice("自动建议", "auto", "");
            foreach (var id in App.OrderedMaterialIds(task)) {
                var asset = App.State.Assets.FirstOrDefault(a => a.Id == id);
                if (asset != null) choice("打开 " + asset.DisplayName, "file", id);
            }
            choice("查看路线", "route", "");
            choice("开始专注", "focus", "");
            choice("只开始，不打开工具", "none", "");
            body.Children.Add(status);
            body.Children.Add(UI.Button("取消", () => win.Close()));
            return win;
        }

        /// <summary>
        /// One check box and one title per linked file. Only checked files move to new tasks, and
        /// confirming needs at least one checked file with a title.
        /// </summary>
        internal Window CreateSplitWindow(Todo task) {
            var win = UI.Dialog("按资料拆分事项", 460); var root = new StackPanel { Margin = new Thickness(20) };
            win.Content = new ScrollViewer { Content = root, MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height - 160), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            root.Children.Add(UI.Text("选中的资料各自成为一件事项；未选中的留在原事项。", 12));
            var pairs = new List<Tuple<string, CheckBox, TextBox>>();
            Button confirm = null;
            Action update = () => {
                foreach (var pair in pairs) pair.Item3.IsEnabled = pair.Item2.IsChecked == true;
                var chosen = pairs.Where(p => p.Item2.IsChecked == true).ToList();
                confirm.IsEnabled = chosen.Count > 0 && chosen.All(p => !string.IsNullOrWhiteSpace(p.Item3.Text));
            };
            foreach (var id in App.OrderedMaterialIds(task)) {
                var asset = App.State.Assets.FirstOrDefault(a => a.Id == id);
                string name = asset == null ? "资料记录暂不可用" : asset.DisplayName;
                var check = new CheckBox { Content = name, IsChecked = true, Margin = new Thickness(3, 8, 3, 2), ToolTip = asset == null ? name : asset.Current };
                var title = UI.Input("处理 " + name);
                check.Checked += (o, e) => update(); check.Unchecked += (o, e) => update(); title.TextChanged += (o, e) => update();
                pairs.Add(Tuple.Create(id, check, title));
                root.Children.Add(check); root.Children.Add(title);
            }
            var status = UI.Text("", 11); root.Children.Add(status);
            confirm = UI.Primary("拆分", () => {
                var chosen = pairs.Where(p => p.Item2.IsChecked == true).ToList();
                if (SplitSelectedFiles(task, chosen.Select(p => p.Item1).ToList(), chosen.Select(p => p.Item3.Text).ToList()).Count == 0) { status.Text = "未拆分，原事项与资料关联已保留。请重试。"; return; }
                win.Close();
            });
            root.Children.Add(confirm);
            root.Children.Add(UI.Button("取消", () => win.Close()));
            update();
            return win;
        }

        /// <summary>
        /// Chooses stored files for the details dialog. Only the dialog's list changes; the task is
        /// saved with the dialog.
        /// </summary>
        internal Window CreateTaskAssetPicker(List<string> selected, Window owner, Action refresh) {
            var win = UI.Dialog("选择已收纳资料", 520); var body = new StackPanel { Margin = new Thickness(20) }; win.Content = body;
            if (owner != null && owner.IsVisible) win.Owner = owner;
            var list = new StackPanel(); var checks = new List<Tuple<string, CheckBox>>();
            foreach (var asset in App.State.Assets.Where(a => StorageEngine.Exists(a.Current)).Take(200)) {
                var check = new CheckBox { Content = asset.DisplayName, IsChecked = selected.Contains(asset.Id), Margin = new Thickness(5, 7, 5, 7), ToolTip = asset.Current };
                checks.Add(Tuple.Create(asset.Id, check)); list.Children.Add(check);
            }
            if (checks.Count == 0) list.Children.Add(UI.Text("暂无可选择的资料", 12));
            body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 300 });
            body.Children.Add(UI.Primary("确定", () => {
                foreach (var pair in checks) { if (pair.Item2.IsChecked == true) { if (!selected.Contains(pair.Item1)) selected.Add(pair.Item1); } else selected.Remove(pair.Item1); }
                refresh(); win.Close();
            }));
            body.Children.Add(UI.Button("取消", () => win.Close()));
            return win;
        }

        /// <summary>
        /// "从这里继续": the continue note and the location of a task, saved together with undo.
        /// A failed save keeps the window and the input.
        /// </summary>
        void ContextDetails(Todo task) {
            var info = PlanInfo(task);
            var win = UI.Dialog("从这里继续", 380); var root = new StackPanel { Margin = new Thickness(20) }; win.Content = root;
            root.Children.Add(UI.Text(task.Text, 15));
            root.Children.Add(UI.Text("继续点 / 下一步", 12));
            var note = UI.Input(info.Note); note.AcceptsReturn = true; note.TextWrapping = TextWrapping.Wrap; note.Height = 70; root.Children.Add(note);
            root.Children.Add(UI.Text("地点（用于路线与天气）", 12));
            var location = UI.Input(info.Location); root.Children.Add(location);
            var status = UI.Text("", 11);
            root.Children.Add(UI.Primary("保存", () => {
                string oldNote = info.Note, oldLocation = info.Location, nextNote = note.Text.Trim(), nextLocation = location.Text.Trim();
                if (!CommitTaskChange(() => { info.Note = nextNote; info.Location = nextLocation; }, () => { info.Note = oldNote; info.Location = oldLocation; }, "已保存")) { status.Text = "未保存，输入已保留。请重试。"; return; }
                renderedSignature = null; Render(); win.Close();
            }));
            root.Children.Add(UI.Button("取消", () => win.Close()));
            root.Children.Add(status);
            if (!App.IsIsolated) win.Show();
        }

        /// <summary>Shows what the importance and the urgency of a task rest on.</summary>
        void PriorityDetails(Todo task) {
            var info = PlanInfo(task); var now = DateTime.Now;
            var win = UI.Dialog("重要与紧急的依据", 380); var body = new StackPanel { Margin = new Thickness(20) }; win.Content = body;
            body.Children.Add(UI.Text(task.Text, 15));
            string[] levels = { "未标记", "普通", "重要", "很重要" };
            body.Children.Add(UI.Text("重要性：" + levels[Math.Max(0, Math.Min(3, info.Priority + 1))] + (info.PriorityManual ? " · 由你设置" : " · " + TaskImportance.Reason(task.Text)), 12));
            int urgency = info.Urgency >= 0 ? info.Urgency : UrgencyLevel(task, now);
            string basis = info.Urgency >= 0 ? "由你设置" : info.Deadline != DateTime.MinValue ? "截止 " + NaturalTime.Describe(info.Deadline, false) : task.Due != DateTime.MinValue ? "计划 " + NaturalTime.Describe(task.Due, task.AllDay) : "未设时间";
            body.Children.Add(UI.Text("紧急性：" + (urgency == 2 ? "高" : urgency == 1 ? "中" : urgency == 0 ? "低" : "未标记") + " · " + basis, 12));
            body.Children.Add(UI.Text("显示的颜色取重要性与紧急性中较高的一项。", 11));
            body.Children.Add(UI.Button("关闭", () => win.Close()));
            if (!App.IsIsolated) win.Show();
        }

        /// <summary>
        /// Opens the default map at the location, in the city's short name when one is chosen, and
        /// returns the status line. For 百度 the location is copied to the clipboard first, and a
        /// failed copy stops the map from opening.
        /// </summary>
        string OpenRouteMap(string location, WeatherCity city, bool quiet) {
            if (App.State.DefaultExternalMap == "百度" && !CopyToolText(location)) return "复制地点失败，请重试。";
            return App.TryOpen(ExternalToolLinks.Map(location, App.State.DefaultExternalMap, city == null ? null : WeatherPanel.ShortName(city)), quiet) ? "已打开地图，请确认目的地、路线及起点。" : "打开失败，目的地已保留，请重试。";
        }

        /// <summary>A tool reported a result for the task; the feedback line shows it.</summary>
        void RecordToolResult(Todo task, string tool, string result) {
            if (!string.IsNullOrEmpty(result)) SetFeedback(result);
            renderedSignature = null; Render();
        }
        /// <summary>Closes a tool window; the window may refuse in its Closing handler.</summary>
        bool CancelDraftTool(Window win, string tool, Todo task, bool independent, bool material) {
            win.Close();
            return !win.IsVisible;
        }
        bool HasTaskMaterial(Todo task) { var info = PlanInfo(task); return !string.IsNullOrWhiteSpace(info.Location) || !string.IsNullOrWhiteSpace(info.Note) || info.Budget != null || task.AssetIds.Count > 0; }
        static string LimitToolText(string text) { var value = (text ?? "").Trim(); return value.Length > AppState.UiTextLimit ? value.Substring(0, AppState.UiTextLimit) : value; }
        /// <summary>Saves the state and throws when that fails.</summary>
        void Save() { App.SaveStrict(); }
        void Overview() { renderedSignature = null; Render(); }

        void ApplyBudgetToTask(Todo task, TaskBudget budget) {
            var info = PlanInfo(task); var previous = info.Budget;
            if (CommitTaskChange(() => info.Budget = budget, () => info.Budget = previous, "预算已保存")) { renderedSignature = null; Render(); }
        }
        void RevalidateCaptureSourceAfterToolSave() { RefreshCaptureReview(); }

        /// <summary>The revision of the draft being captured; it changes with every edit.</summary>
        long CaptureCurrentDraft() { return captureDraftRevision; }
        bool PersistCaptureDraft() {
            App.State.TaskDraft = quick.Text; string error;
            if (!App.TrySaveState(out error)) { SaveFailed(error); return false; }
            return true;
        }
        /// <summary>Shows the capture review so the draft and its files can be finished by hand.</summary>
        void ShowCaptureManual() {
            if (overviewReady && !captureReviewOpen && !string.IsNullOrWhiteSpace(quick.Text)) BeginCaptureReview();
            RefreshCaptureReview();
        }
        string[] PickFiles() { return OverviewMaterial.PickWorkFiles(_ => { }); }

        /// <summary>The host that observes tool actions; null when none is attached.</summary>
        internal ITaskToolHost ToolHost { get; set; }
        /// <summary>Runs an action on behalf of a tool target and reports it to the host.</summary>
        void ToolAttributableAction(string target, Action action) {
            if (ToolHost != null) ToolHost.Observe(target, Meta.Object());
            action();
        }
        /// <summary>
        /// Describes an element for automation. An element with an action runs it on Delete.
        /// </summary>
        void BindToolMeta(FrameworkElement element, string description, Dictionary<string, object> meta, Action invoke = null) {
            AutomationProperties.SetName(element, description);
            AutomationProperties.SetHelpText(element, Meta.Describe(meta));
            if (invoke == null) return;
            element.Focusable = true;
            element.PreviewKeyDown += (o, e) => { if (e.Key == System.Windows.Input.Key.Delete) { invoke(); e.Handled = true; } };
        }
    }
}
