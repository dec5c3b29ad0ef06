using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Norvetra
{
    public class PlanCenter : Window
    {
        private readonly DesktopApp app;
        /// <summary>
        /// list holds the task cards and current holds the in-progress panel. files holds one card
        /// per group, and attachments shows the pending dropped files as removable buttons.
        /// </summary>
        private readonly StackPanel list = new StackPanel(), files = new StackPanel(), current = new StackPanel(), attachments = new StackPanel();
        private readonly TextBox input = UI.Input(""); private readonly TextBlock hint = UI.Text("时间也可以一起写，例如：明天下午3点核对报表", 11), status = UI.Text("", 11);
        /// <summary>
        /// pending holds file paths dropped on the capture box that are not yet linked to a task;
        /// Add links them to the new task and then clears the list.
        /// </summary>
        private readonly Button add; private readonly List<string> pending = new List<string>();
        /// <summary>
        /// completed picks whether the list shows done or open tasks. composition is true from IME
        /// composition start until text input arrives. began marks when the running timing session
        /// started and is null while paused.
        /// </summary>
        private Todo active; private bool completed, composition; private DateTime? began;
        /// <summary>
        /// time is recreated on every Render of the in-progress panel; UpdateTime writes only into
        /// the latest instance.
        /// </summary>
        private readonly DispatcherTimer timer; private TextBlock time;
        private Dictionary<string, PlanDetail> detail = new Dictionary<string, PlanDetail>();
        private string stateFile;
        public PlanCenter(DesktopApp a, string detailsPath = null)
        { app = a; Title = "由我 · 今天"; Width = 880; Height = 660; MinWidth = 620; MinHeight = 460; WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = new SolidColorBrush(Color.FromRgb(250, 252, 249)); Foreground = UI.Ink; FontFamily = new FontFamily("Microsoft YaHei UI");
            // Details are loaded before any UI is built, so the first Render already sees stored
            // notes, domains and seconds.
            stateFile = detailsPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvetraPlanPreview", "plan-details.xml"); LoadDetails();
            var root = new DockPanel { Margin = new Thickness(24), Background = new SolidColorBrush(Color.FromRgb(250, 252, 249)) }; Content = root;
            var head = new StackPanel { Margin = new Thickness(0, 0, 0, 18) }; head.Children.Add(UI.Text("由我 / 计划中心 · 首版试用", 11)); head.Children.Add(UI.Text("今天，从一件事开始。", 24)); head.Children.Add(UI.Text("工作与生活放在一起，资料仍在手边。", 12)); DockPanel.SetDock(head, Dock.Top); root.Children.Add(head);
            DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
            var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); root.Children.Add(grid);
            var left = new DockPanel(); grid.Children.Add(left); var leftHead = new DockPanel(); var toggle = UI.Button("已完成", () => { completed = !completed; Render(); }); DockPanel.SetDock(toggle, Dock.Right); leftHead.Children.Add(toggle); leftHead.Children.Add(UI.Text("今天与接下来", 16)); DockPanel.SetDock(leftHead, Dock.Top); left.Children.Add(leftHead);
            var capture = new StackPanel { Margin = new Thickness(0, 14, 0, 0) }; DockPanel.SetDock(capture, Dock.Bottom); left.Children.Add(capture);
            capture.Children.Add(UI.Text("加一件事", 12)); var box = new Border { Background = new SolidColorBrush(Color.FromRgb(250, 252, 249)), BorderBrush = UI.Muted, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(10), Margin = new Thickness(0, 6, 0, 0) }; var boxStack = new StackPanel(); box.Child = boxStack; capture.Children.Add(box);
            // The placeholder sits in the same Grid cell as the TextBox with hit testing off, so
            // clicks still reach the input; it hides as soon as any text exists.
            var inputLine = new DockPanel(); add = UI.Primary("添加", Add); add.IsEnabled = false; DockPanel.SetDock(add, Dock.Right); inputLine.Children.Add(add); input.BorderThickness = new Thickness(0); input.ToolTip = "要做什么？也可以拖入文件"; var inputWrap = new Grid(); inputWrap.Children.Add(input); var placeholder = UI.Text("要做什么？也可以拖入文件", 12); placeholder.IsHitTestVisible = false; placeholder.VerticalAlignment = VerticalAlignment.Center; placeholder.Margin = new Thickness(12, 0, 0, 0); inputWrap.Children.Add(placeholder); input.TextChanged += (o, e) => placeholder.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; inputLine.Children.Add(inputWrap); boxStack.Children.Add(inputLine); boxStack.Children.Add(attachments); boxStack.Children.Add(hint);
            // Add stays enabled while there is non-blank text or at least one pending file. Return
            // submits only when no IME composition is running, so confirming a candidate does not
            // add a task.
            input.TextChanged += (o, e) => add.IsEnabled = !string.IsNullOrWhiteSpace(input.Text) || pending.Count > 0; System.Windows.Input.TextCompositionManager.AddPreviewTextInputStartHandler(input, (o, e) => { composition = true; }); input.PreviewTextInput += (o, e) => { composition = false; }; input.PreviewKeyDown += (o, e) => { if (e.Key == System.Windows.Input.Key.Return && !composition) { Add(); e.Handled = true; } };
            // Only file drops get the Link effect; any other data shows no drop effect.
            box.AllowDrop = true; box.DragOver += (o, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Link : DragDropEffects.None; hint.Text = "松开，用这些文件创建待办"; e.Handled = true; };
            box.DragLeave += (o, e) => hint.Text = "时间也可以一起写，例如：明天下午3点核对报表";
            // Paths that fail StorageEngine.Exists or are already pending are skipped. If the
            // input is empty a name is proposed, e.g. one file gives "处理 report.xlsx" and three
            // files give "处理这3份资料". Nothing is linked until Add runs.
            box.Drop += (o, e) =>
            { if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped) { pending.AddRange(dropped.Where(StorageEngine.Exists).Where(p => !pending.Contains(p))); RenderAttachments(); if (string.IsNullOrWhiteSpace(input.Text)) input.Text = pending.Count == 1 ? "处理 " + Path.GetFileName(pending[0]) : "处理这" + pending.Count + "份资料"; input.Focus(); status.Text = "资料已接住。改个名称后添加，原文件位置保持不变。"; } hint.Text = "时间也可以一起写，例如：明天下午3点核对报表"; e.Handled = true; };
            var rightStack = new StackPanel(); rightStack.Children.Add(current); rightStack.Children.Add(list); left.Children.Add(new ScrollViewer { Content = rightStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var right = new DockPanel(); Grid.SetColumn(right, 2); grid.Children.Add(right); var rightHead = new DockPanel(); var groups = UI.Button("分区", () => app.GroupManager()); DockPanel.SetDock(groups, Dock.Right); rightHead.Children.Add(groups); rightHead.Children.Add(UI.Text("手边资料", 16)); DockPanel.SetDock(rightHead, Dock.Top); right.Children.Add(rightHead); right.Children.Add(new ScrollViewer { Content = files, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // Pause must run before saving so the seconds of a running session are folded into the
            // active task's detail.
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }; timer.Tick += (o, e) => UpdateTime(); timer.Start(); Closing += (o, e) => { Pause(); timer.Stop(); SafeSave(); }; Render();
        }
        /// <summary>
        /// Creates and registers a detail on first access, so later edits to it are included by the
        /// next Persist.
        /// </summary>
        private PlanDetail Info(Todo t) { if (!detail.TryGetValue(t.Id, out PlanDetail d)) { d = new PlanDetail { Id = t.Id }; detail[t.Id] = d; } return d; }
        /// <summary>
        /// If two stored details share an Id, the later one wins.
        /// </summary>
        private void LoadDetails() { foreach (var d in app.State.PlanDetails) detail[d.Id] = d; }
        /// <summary>
        /// Replaces the stored detail list with every entry in the dictionary; any exception from
        /// SaveStrict reaches the caller.
        /// </summary>
        private void Persist() { app.State.PlanDetails = detail.Values.ToList(); app.SaveStrict(); }
        private void SafeSave()
        { try { Persist(); } catch (Exception ex) { status.Text = "保存失败，请保留窗口重试：" + ex.Message; } }
        /// <summary>
        /// Each button captures its own path and removes only that entry. The Add state is
        /// recomputed here because changing pending does not raise TextChanged.
        /// </summary>
        private void RenderAttachments() { attachments.Children.Clear(); foreach (var p in pending.ToList()) { var path = p; attachments.Children.Add(UI.Button(Path.GetFileName(p) + "  ×", () => { pending.Remove(path); RenderAttachments(); })); } add.IsEnabled = !string.IsNullOrWhiteSpace(input.Text) || pending.Count > 0; }
        private void Add()
        {
            // Text is parsed against the current time; NaturalTime reports whether a time was
            // recognized.
            if (composition) return; var text = input.Text.Trim(); if (text.Length == 0) return; var parsed = NaturalTime.Parse(text, DateTime.Now);
            // Files are linked only if a TasksPanel exists, but pending is cleared either way.
            // Info creates the task's detail so the save includes it.
            var t = new Todo { Text = text, Due = parsed.Due, AllDay = parsed.AllDay }; app.State.Tasks.Add(t); var tasks = app.Panels.OfType<TasksPanel>().FirstOrDefault(); if (pending.Count > 0 && tasks != null) tasks.LinkTaskFiles(t, pending); pending.Clear(); input.Clear(); RenderAttachments(); Info(t); SafeSave(); Render(); status.Text = parsed.Recognized ? "已添加 · 识别时间 " + NaturalTime.Describe(t.Due, t.AllDay) : "已添加，暂不安排也可以。";
        }
        /// <summary>
        /// Adds the running session to the stored total, e.g. began 10:00:00 and now 10:05:30 adds
        /// 330 seconds. Clearing began stops the same span being counted twice. It saves even when
        /// nothing was running.
        /// </summary>
        private void Pause() { if (active != null && began != null) { Info(active).Seconds += (DateTime.Now - began.Value).TotalSeconds; began = null; } SafeSave(); }
        /// <summary>
        /// Pausing first credits any running time to the previous task. Timing for the new task
        /// starts only when its 正计时 button is pressed.
        /// </summary>
        private void Start(Todo t) { Pause(); active = t; Render(); status.Text = "相关资料与继续点已放到手边。"; }
        /// <summary>
        /// Shown time is stored seconds plus the live session, e.g. 90 stored and 30 running shows
        /// 00:02:00. The hh format shows the hours part only, so a whole day is not displayed.
        /// </summary>
        private void UpdateTime() { if (active == null || time == null) return; var d = Info(active); var seconds = d.Seconds + (began == null ? 0 : (DateTime.Now - began.Value).TotalSeconds); time.Text = "已投入 " + TimeSpan.FromSeconds(seconds).ToString("hh\\:mm\\:ss"); }
        private void Render()
        {
            list.Children.Clear(); current.Children.Clear();
            // The panel is drawn only while the active task is not done. The note is saved on
            // losing focus, and the completion button saves it once more before pausing and
            // marking the task done.
            if (active != null && !active.Done)
            { var t = active; var d = Info(t); var panel = new StackPanel { Margin = new Thickness(12) }; panel.Children.Add(UI.Text("正在处理", 11)); panel.Children.Add(UI.Text(t.Text, 18)); foreach (string id in t.AssetIds) { var asset = app.State.Assets.FirstOrDefault(v => v.Id == id); if (asset != null) { var copy = asset; panel.Children.Add(UI.Button(Path.GetFileName(copy.Current) + " ↗", () => app.Open(copy.Current))); } } time = UI.Text("", 26); panel.Children.Add(time); UpdateTime(); var actions = new WrapPanel(); actions.Children.Add(UI.Button(began == null ? "正计时" : "暂停计时", () => { if (began == null) began = DateTime.Now; else Pause(); Render(); })); actions.Children.Add(UI.Button("倒计时…", () => { var c = app.Panels.OfType<ClockPanel>().FirstOrDefault(); if (c != null) { c.Place.Visible = true; c.Show(); c.SelectPage("countdown"); } })); actions.Children.Add(UI.Button("先放一放", () => { Pause(); active = null; Render(); })); panel.Children.Add(actions); panel.Children.Add(UI.Text("留一个继续点", 11)); var note = UI.Input(d.Note); note.LostKeyboardFocus += (o, e) => { d.Note = note.Text; SafeSave(); }; panel.Children.Add(note); panel.Children.Add(UI.Primary("这件事完成了 ✓", () => { d.Note = note.Text; Pause(); t.Done = true; active = null; SafeSave(); Render(); })); current.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(234, 241, 232)), CornerRadius = new CornerRadius(14), Child = panel, Margin = new Thickness(0, 10, 0, 8) }); }
            // Deleted tasks and the active task are left out, and only tasks whose Done matches
            // the toggle are shown. Tasks without a due date (MinValue) sort last. The domain
            // button cycles 未标记→工作→生活→未标记, and any other value resets to 未标记. The action label
            // prefers a note, then linked files, then 现在做. Files dropped on a card are linked
            // right away.
            foreach (var t in app.State.Tasks.Where(t => !t.Deleted && t.Done == completed && t != active).OrderBy(t => t.Due == DateTime.MinValue ? DateTime.MaxValue : t.Due))
            { var c = t; var d = Info(c); var card = new StackPanel { Margin = new Thickness(5, 10, 5, 10) }; var top = new DockPanel(); var check = new CheckBox { IsChecked = c.Done, Margin = new Thickness(0, 3, 8, 0) }; check.Click += (o, e) => { c.Done = check.IsChecked == true; SafeSave(); Render(); }; top.Children.Add(check); top.Children.Add(UI.Text(c.Text, 14)); card.Children.Add(top); var tags = new WrapPanel(); tags.Children.Add(UI.Button(d.Domain, () => { d.Domain = d.Domain == "未标记" ? "工作" : d.Domain == "工作" ? "生活" : "未标记"; SafeSave(); Render(); })); tags.Children.Add(UI.Button(NaturalTime.Describe(c.Due, c.AllDay), () => { var w = app.Panels.OfType<TasksPanel>().FirstOrDefault(); if (w != null) w.CreateTaskDetailsWindow(c).Show(); })); card.Children.Add(tags); if (d.Note != "") card.Children.Add(UI.Text("上次：" + d.Note, 11)); if (c.AssetIds.Count > 0) card.Children.Add(UI.Text(c.AssetIds.Count + "份相关资料", 11)); if (!c.Done) { string action = d.Note != "" ? "继续处理 →" : (c.AssetIds.Count > 0 ? "打开相关资料 →" : "现在做 →"); var b = UI.Button(action, () => Start(c)); b.HorizontalAlignment = HorizontalAlignment.Left; card.Children.Add(b); } card.AllowDrop = true; card.Drop += (o, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped) { var tasks = app.Panels.OfType<TasksPanel>().FirstOrDefault(); if (tasks != null) tasks.LinkTaskFiles(c, dropped); Render(); } e.Handled = true; }; list.Children.Add(card); }
            // Groups are rebuilt on every Render, so expanded sections and sort choices reset to
            // their defaults.
            RenderFiles();
        }
        /// <summary>
        /// Only the two named groups start expanded. Sort indices 3 and 4 order by name and by
        /// modified time, and 1 by last use. The others order by summed use count, then by last
        /// use. Last use is MinValue and count is 0 for paths not in the store. At most 200 entries
        /// are drawn. Dragging a button with the left mouse held starts a file drop of its path.
        /// </summary>
        private void RenderFiles()
        { files.Children.Clear(); foreach (string group in app.AllGroups) { string g = group; var entries = app.Entries.Where(e => app.InGroup(e, g)).ToList(); var card = new StackPanel { Margin = new Thickness(0, 8, 0, 8) }; var body = new StackPanel { Visibility = (g == "工作文档" || g == "常用应用") ? Visibility.Visible : Visibility.Collapsed }; var head = UI.Button(g + " · " + entries.Count + "  ▾", () => { body.Visibility = body.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; }); head.HorizontalContentAlignment = HorizontalAlignment.Left; card.Children.Add(head); var sort = new ComboBox { ItemsSource = new[] { "近期常用", "最近打开", "打开频次", "名称", "修改时间" }, SelectedIndex = 0, Margin = new Thickness(0, 6, 0, 6) }; body.Children.Add(sort); var items = new StackPanel(); Action draw = () => { items.Children.Clear(); Func<Entry, DateTime> lastUse = e => { var item = app.Store.Find(e.Path); return item == null ? DateTime.MinValue : app.State.Uses.Where(u => u.AssetId == item.Id).Select(u => u.Last).DefaultIfEmpty(DateTime.MinValue).Max(); }; Func<Entry, int> uses = e => { var item = app.Store.Find(e.Path); return item == null ? 0 : app.State.Uses.Where(u => u.AssetId == item.Id).Sum(u => u.Count); }; IEnumerable<Entry> ordered = sort.SelectedIndex == 3 ? entries.OrderBy(e => e.Name) : sort.SelectedIndex == 4 ? entries.OrderByDescending(e => e.Modified) : sort.SelectedIndex == 1 ? entries.OrderByDescending(lastUse) : entries.OrderByDescending(uses).ThenByDescending(lastUse); foreach (var entry in ordered.Take(200)) { var path = entry.Path; var button = UI.Button(entry.Name, () => app.Open(path)); button.HorizontalContentAlignment = HorizontalAlignment.Left; button.ToolTip = path; button.PreviewMouseMove += (o, e) => { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragDrop.DoDragDrop(button, new DataObject(DataFormats.FileDrop, new[] { path }), DragDropEffects.Copy | DragDropEffects.Link); }; items.Children.Add(button); } if (entries.Count == 0) items.Children.Add(UI.Text("暂无资料 · 从分区菜单添加", 11)); }; sort.SelectionChanged += (o, e) => draw(); body.Children.Add(items); body.Children.Add(UI.Button("打开桌面分区", () => app.FocusGroup(g))); card.Children.Add(body); files.Children.Add(card); draw(); } }
    }
}
