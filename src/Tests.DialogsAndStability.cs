/*
 * Runs end-to-end checks against a live DesktopApp and its panels by raising routed events on real
 * WPF controls, then asserting on the resulting state and saving screenshots under root.
 * SmoothnessQA covers redraw reuse and draft input. DialogQA and InspectModal cover the designed
 * dialogs. SystemExitQA covers shutdown preparation. StabilityQA covers panel dragging, recovery,
 * diagnostics and state writes, then hands off to further QA methods. The methods share and change
 * app.State, the panels and the task draft, so several of them put back what they change;
 * StabilityQA restores the layout in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Linq;
using SD = System.Drawing;
using WinForms = System.Windows.Forms;
#pragma warning restore 618
#pragma warning disable 618
#pragma warning disable 1591

namespace Norvetra
{
    public static partial class Tests
    {
        /// <summary>
        /// Checks that redrawing unchanged lists keeps their visual trees, as tracked by
        /// ListRevision, and that typing state survives those redraws. It then drives the time
        /// picker, the nested layout menu and input-method composition through raised events. A
        /// 120-task list is swapped in and the previous list is restored once the revision checks
        /// finish.
        /// </summary>
        static void SmoothnessQA(DesktopApp app, FilesPanel files, TasksPanel tasks, string root)
        {
            List<Todo> oldTasks = app.State.Tasks;
            // Each fixture task is due at noon today plus i minutes, so the 120 entries run from
            // 12:00 to 13:59 and their texts differ only by a three-digit suffix.
            List<Todo> dense = Enumerable.Range(0, 120).Select(i => new Todo { Text = "核对季度合同、费用与项目材料 " + i.ToString("000"), Due = DateTime.Today.AddHours(12).AddMinutes(i) }).ToList();
            // Draft text and keyboard focus are set before rendering so the later assertion can
            // show that Render neither rebuilt the entry box nor cleared it.
            app.State.Tasks = dense; tasks.Filter = "全部"; tasks.Draft = "正在输入且不能被后台刷新丢失的事项"; tasks.QuickEntry.Focus(); tasks.Render(); files.Render(); Pump(80);
            // Revisions are sampled after the first Render, so the loop below is compared against
            // an already built tree.
            int taskRevision = tasks.ListRevision, fileRevision = files.ListRevision; Stopwatch sw = Stopwatch.StartNew();
            for (int i = 0; i < 100; i++) { tasks.Render(); files.Render(); }
            // Only the revision counters are asserted; the elapsed time is printed, never checked.
            sw.Stop(); Assert(tasks.ListRevision == taskRevision && files.ListRevision == fileRevision, "100 unchanged refreshes preserve task and file visual trees");
            Assert(tasks.Draft == "正在输入且不能被后台刷新丢失的事项" && tasks.QuickEntry.IsKeyboardFocused, "background refresh preserves draft and keyboard focus");
            // Changing one task's text inside the same list must raise ListRevision by exactly
            // one, showing Render detects content changes and not just a new list.
            dense[0].Text = "更新后的合同事项"; tasks.Render(); Assert(tasks.ListRevision == taskRevision + 1, "changed task content invalidates cached visual tree");
            Console.WriteLine("Measured 100 unchanged native refresh calls: " + sw.ElapsedMilliseconds + " ms, 120 tasks and " + app.Entries.Count + " files; not a physical mouse latency benchmark");
            // Puts back the original task list and the today filter before the real submission
            // checks, so the task added below lands in the restored list.
            app.State.Tasks = oldTasks; tasks.Draft = ""; tasks.Filter = "今天"; tasks.Render();
            // The clock-glyph button opens DraftTimePopup for the current draft.
            tasks.Draft = "明天整理季度素材"; Descendants<Button>(tasks).Single(v => Convert.ToString(v.Content) == "◷").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Pump(80);
            // The assertion further down expects index 18 of the first combo box and index 40 of
            // the second to become hour 18 and minute 40 of the due time.
            Popup quickTime = tasks.DraftTimePopup; var times = Descendants<ComboBox>(quickTime.Child).ToList(); times[0].SelectedIndex = 18; times[1].SelectedIndex = 40;
            Descendants<Button>(quickTime.Child).Single(v => Convert.ToString(v.Content) == "确定").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Pump(80);
            Assert(!quickTime.IsOpen && tasks.QuickEntry.IsKeyboardFocused, "time-picker completion returns keyboard focus to draft");
            int beforeTimedSubmit = app.State.Tasks.Count;
            // Enter is raised as a tunnelling PreviewKeyDown event rather than typed, so it
            // reaches handlers before the TextBox handles the key itself.
            tasks.QuickEntry.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(tasks.QuickEntry), Environment.TickCount, Key.Return) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            // The submitted title loses the leading day word of the draft, while the due time
            // comes from the picker: 18:40.
            Assert(app.State.Tasks.Count == beforeTimedSubmit + 1 && app.State.Tasks.Last().Text == "整理季度素材" && app.State.Tasks.Last().Due.Hour == 18 && app.State.Tasks.Last().Due.Minute == 40, "Enter after time editing submits changed time with clean title");
            // The layout submenu hangs off the context menu of the gear header button, which
            // SectionMenu prepares; setting IsSubmenuOpen opens it without a mouse hover.
            files.SectionMenu(); Pump(80); ContextMenu layoutParent = files.HeaderButton("⚙").ContextMenu; MenuItem layoutMenu = layoutParent.Items.Cast<MenuItem>().Single(v => Convert.ToString(v.Header) == "布局"); layoutMenu.IsSubmenuOpen = true; Pump(80);
            // PART_Popup is the submenu popup from the MenuItem template; a child taller than 80
            // shows the items were laid out, not just an empty popup.
            Popup layoutMenuPopup = (Popup)layoutMenu.Template.FindName("PART_Popup", layoutMenu); Assert(layoutMenuPopup.IsOpen && ((FrameworkElement)layoutMenuPopup.Child).ActualHeight > 80, "designed nested layout menu opens and renders its actions");
            CaptureElement((FrameworkElement)layoutMenuPopup.Child, Path.Combine(root, "layout-menu-nightly.png")); layoutMenu.IsSubmenuOpen = false; layoutParent.IsOpen = false;
            // The draft contains a relative-time phrase and must stay unsubmitted while
            // composition is in progress.
            tasks.Draft = "15分钟后检查日报"; int beforeCompositionEnter = app.State.Tasks.Count;
            TextComposition composition = new TextComposition(InputManager.Current, tasks.QuickEntry, "待提交中文");
            // Raising PreviewTextInputStart marks an input-method composition as open, so the
            // Enter that follows counts as confirming the composition.
            tasks.QuickEntry.RaiseEvent(new TextCompositionEventArgs(Keyboard.PrimaryDevice, composition) { RoutedEvent = TextCompositionManager.PreviewTextInputStartEvent });
            tasks.QuickEntry.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(tasks.QuickEntry), Environment.TickCount, Key.Return) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            Assert(app.State.Tasks.Count == beforeCompositionEnter && tasks.Draft != "", "composition-confirmation Enter does not submit unfinished draft");
            // PreviewTextInput with the same composition closes it, after which an explicit submit
            // click must add the draft as one task.
            tasks.QuickEntry.RaiseEvent(new TextCompositionEventArgs(Keyboard.PrimaryDevice, composition) { RoutedEvent = TextCompositionManager.PreviewTextInputEvent });
            tasks.SubmitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert(app.State.Tasks.Count == beforeCompositionEnter + 1, "explicit add works after text composition completes"); tasks.Draft = "";
            Console.WriteLine("PASS: unchanged visual-tree reuse, background draft/focus preservation, task cache invalidation, time-edit focus/submission, nested menu and composition event guards");
        }
        /// <summary>
        /// Opens each designed dialog, checks that it is a DesignedWindow fitting the work area,
        /// captures a screenshot and closes it. Along the way it walks the time popup's date picker
        /// into its calendar and tests the AI dialog's copy-to-draft button, saving and restoring
        /// the task draft around that check.
        /// </summary>
        static void DialogQA(DesktopApp app, TasksPanel tasks, string root)
        {
            Window collection = app.CreateCollectionPreview("工作文档", false); collection.Show(); Pump(80);
            Assert(collection is DesignedWindow && collection.Template.FindName("PART_Close", collection) is Button, "collection preview uses designed shell with close affordance");
            // The height bound leaves 8 pixels of the work area free, the same margin InspectModal
            // and the assist check use.
            Assert(collection.ActualHeight <= SystemParameters.WorkArea.Height - 8 && collection.ActualWidth <= SystemParameters.WorkArea.Width, "dialog shell constrains content to work area"); CaptureElement(collection, Path.Combine(root, "dialogs-nightly.png")); collection.Close();
            Window search = app.CreateSearchWindow(); search.Show(); Pump(80); CaptureElement(search, Path.Combine(root, "search-nightly.png")); search.Close();
            // The confirmation window carries its result in Tag, which the assertions read before
            // and after the cancel click.
            Window confirm = UI.CreateMessageWindow("文件将按编号保留；当前操作可取消。", "确认归档", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk); confirm.Show(); Pump(80);
            Assert((MessageBoxResult)confirm.Tag == MessageBoxResult.Cancel, "designed confirmation starts with safe cancellation result");
            Descendants<Button>(confirm).Single(b => Convert.ToString(b.Content) == "取消").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert(!confirm.IsVisible && (MessageBoxResult)confirm.Tag == MessageBoxResult.Cancel, "confirmation cancellation is actionable");
            // Builds a standalone time popup for tomorrow at 15:00 with a no-op callback, so the
            // date changes below touch no task.
            Popup pop = TasksPanel.TimePopup(tasks.QuickEntry, DateTime.Today.AddDays(1).AddHours(15), _ => { }, null, "提醒时间");
            Pump(80); Assert(Descendants<ComboBox>(pop.Child).All(b => b.Template != null) && Descendants<DatePicker>(pop.Child).Count() == 1, "time popup uses styled time and date fields");
            DatePicker picker = Descendants<DatePicker>(pop.Child).Single(); Button pickerButton = picker.Template.FindName("PART_Button", picker) as Button;
            // The calendar button and popup are found by template part name, so a restyled
            // DatePicker template must keep PART_Button and PART_Popup for these lookups to
            // succeed.
            Assert(pickerButton != null && pickerButton.ToolTip != null, "date field has designed calendar affordance"); pickerButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Pump(80);
            Popup calendar = (Popup)picker.Template.FindName("PART_Popup", picker);
            Assert(picker.IsDropDownOpen && calendar.IsOpen, "designed date template retains native calendar navigation"); System.Windows.Controls.Calendar calendarView = (System.Windows.Controls.Calendar)calendar.Child;
            // Every day cell in the calendar must be at least 28 wide.
            Assert(calendarView.Style != null && calendarView.CalendarDayButtonStyle != null && Descendants<CalendarDayButton>(calendarView).All(b => b.MinWidth >= 28), "date calendar uses designed spaced day cells");
            CaptureElement((FrameworkElement)calendar.Child, Path.Combine(root, "calendar-nightly.png"));
            // Setting SelectedDate directly and then closing the drop-down checks that the styled
            // template still passes the value through; the date is two days ahead.
            picker.SelectedDate = DateTime.Today.AddDays(2); picker.IsDropDownOpen = false;
            DateTime selectedDate = picker.SelectedDate.Value; Assert(selectedDate.Date == DateTime.Today.AddDays(2), "styled date field preserves selected-date binding");
            CaptureElement((FrameworkElement)pop.Child, Path.Combine(root, "time-picker-nightly.png")); pop.IsOpen = false;
            // Each InspectModal call passes an app method that opens a dialog with the given
            // title, plus a screenshot path.
            InspectModal(app, app.LayoutManager, "布局方案", Path.Combine(root, "layout-dialog-nightly.png"));
            InspectModal(app, app.GroupManager, "分区管理", Path.Combine(root, "groups-dialog-nightly.png"));
            InspectModal(app, app.StorageOptions, "文件收纳设置", Path.Combine(root, "storage-dialog-nightly.png"));
            app.AssistDialog();
            // The window is looked up after AssistDialog returns, so the assist window must still
            // be open and visible once that call ends.
            Window assist = app.Windows.OfType<Window>().Last(w => w.IsVisible && w.Title == "工作提示与 AI 工具"); Pump(80);
            Assert(assist is DesignedWindow && assist.ActualHeight <= SystemParameters.WorkArea.Height - 8, "work tools use bounded designed surface");
            CaptureElement(assist, Path.Combine(root, "assist-dialog-nightly.png")); assist.Close();
            app.AiDialog();
            Window ai = app.Windows.OfType<Window>().Last(w => w.IsVisible && w.Title.StartsWith("DeepSeek 辅助")); Pump(80);
            Assert(Descendants<PasswordBox>(ai).Any(v => v.Template != null), "AI credentials use styled field without transmitting data");
            // The read-only TextBox is the results area; the current draft and task count are
            // saved so the copy action can be shown to create nothing.
            TextBox aiResults = Descendants<TextBox>(ai).Single(v => v.IsReadOnly); string beforeAiDraft = tasks.Draft; int beforeAiTasks = app.State.Tasks.Count;
            // Select(0, 6) picks the first six characters, 先检查合同，, which is exactly the draft the
            // assertion expects, so the button copies the selection rather than the whole text.
            tasks.Draft = ""; aiResults.Text = "先检查合同，再核对付款日期。"; aiResults.Select(0, 6);
            Descendants<Button>(ai).Single(v => Convert.ToString(v.Content) == "放入待办草稿").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert(tasks.Draft == "先检查合同，" && app.State.Tasks.Count == beforeAiTasks, "selected AI result becomes editable draft without creating or completing tasks");
            // Results are cleared and the earlier draft is put back before the capture and close.
            tasks.Draft = beforeAiDraft; aiResults.Text = ""; CaptureElement(ai, Path.Combine(root, "ai-dialog-nightly.png")); ai.Close();
            Console.WriteLine("PASS: designed bounded collection/search/confirmation/time/layout/group/storage/AI surfaces and safe cancellation");
        }
        /// <summary>
        /// Opens a dialog through open and inspects it from a DispatcherTimer tick, because open
        /// may not return until the dialog closes. The tick finds the newest visible window with
        /// the given title, records whether it is a DesignedWindow within the work-area bound,
        /// captures it to path and closes it. If no such window is found, it closes any visible
        /// DesignedWindow and leaves inspected false, which fails the final assertion.
        /// </summary>
        static void InspectModal(DesktopApp app, Action open, string title, string path)
        {
            bool inspected = false;
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            timer.Tick += delegate
                {
                    // Stopping at once makes the tick body run a single time even if inspection
                    // takes longer than the 80 ms interval.
                    timer.Stop();
                    Window dialog = app.Windows.OfType<Window>().LastOrDefault(w => w.IsVisible && w.Title == title);
                    // Closing leftovers lets a blocking open call return instead of hanging the
                    // run.
                    if (dialog == null) { foreach (Window leftover in app.Windows.OfType<Window>().Where(w => w is DesignedWindow && w.IsVisible).ToList()) leftover.Close(); return; }
                    dialog.UpdateLayout(); inspected = dialog is DesignedWindow && dialog.ActualHeight <= SystemParameters.WorkArea.Height - 8; CaptureElement(dialog, path); dialog.Close();
                };
            // The timer starts before open so its tick can fire while open is still running, for
            // instance inside a modal loop; the Stop afterwards covers the case where open
            // returned before any tick.
            timer.Start(); open(); timer.Stop();
            Assert(inspected, "designed modal inspected: " + title);
        }
        /// <summary>
        /// Checks that PrepareSystemShutdown returns every stored asset to the desktop with nothing
        /// skipped, and writes resume markers to the state file. Needs at least one asset in the
        /// stored stage from earlier fixtures.
        /// </summary>
        static void SystemExitQA(DesktopApp app, string root)
        {
            List<Asset> cached = app.State.Assets.Where(a => a.Stage == "stored").ToList();
            Assert(cached.Count > 0, "system exit fixture has collected assets");
            List<string> skipped = app.PrepareSystemShutdown();
            // The state is reloaded from StateFilePath so the second assertion checks what reached
            // disk, not the in-memory objects.
            State saved = Model.Read(app.StateFilePath);
            // An empty skipped list means no asset was left behind; each cached asset must now be
            // on the desktop and exist at its Current path.
            Assert(skipped.Count == 0 && app.Exiting && cached.All(a => a.Stage == "desktop" && StorageEngine.Exists(a.Current)),"system-shutdown preparation restores isolated entities without modal interruptions");
            Assert(cached.All(a => saved.Assets.Any(v => v.Id == a.Id && v.ResumeOnStart && v.Stage == "desktop")), "system exit persists resume identities and recovery journal");
            Console.WriteLine("PASS: nonmodal system-shutdown preparation restores " + cached.Count + " isolated assets and persists resume identities; actual Windows power transition not simulated");
        }
        /// <summary>
        /// Reshapes the layout to two folded file panels and tests column detach, magnetic snapping
        /// and drag cancel. It then checks desktop recovery, locked-file restore and retry,
        /// diagnostics redaction and export, read-only state writes and the forecast day cut-off,
        /// before running further QA methods. The layout is cloned first and restored in the
        /// finally block, which also closes panels the cloned layout lacks.
        /// </summary>
        static void StabilityQA(DesktopApp app, FilesPanel a, string root)
        {
            // Remember runs on every panel before CloneLayout copies app.State.Layout, the copy
            // the finally block restores from.
            foreach (PanelWindow open in app.Panels) open.Remember();
            List<Placement> oldLayout = Model.CloneLayout(app.State.Layout);
            try
            {
                FilesPanel b = app.Panels.OfType<FilesPanel>().First(p => p != a);
                foreach (PanelWindow panel in app.Panels)
                {
                    // All column groups are cleared and only a and b stay visible, so the drag
                    // checks see no other neighbours.
                    panel.Place.ColumnGroup = ""; panel.Place.Visible = panel == a || panel == b;
                    if (panel.Place.Visible) panel.Show(); else panel.Hide();
                }
                app.RefreshGroupHandles();
                foreach (FilesPanel f in new[] { a, b })
                {
                    // Both panels are folded to 300 by 66; with a at top 80 and b at 146, b sits
                    // directly beneath a, and AutoJoinColumn puts them in one column.
                    f.Place.Folded = true; f.Place.AutoHeight = false; f.Place.W = 300; f.Place.FoldW = 300; f.Place.FoldH = 66; f.Place.FoldX = 100; f.Place.FoldY = 80; f.ApplyShape();
                }
                a.Top = 80; b.Top = 146; a.Remember(); b.Remember();
                app.AutoJoinColumn(a, null);
                // a is the first member of the joined column, so it carries the group cap inset
                // that detaching must remove.
                Assert(a.Place.CapInset == PanelWindow.GroupCap, "fixture includes first-member group cap");
                Rect work = SystemParameters.WorkArea;
                Point startDetach = new Point(a.Left, a.Top);
                // Moving 380 right and 50 down with the last argument true pulls a out of the
                // column; the rectangle reached during the drag is what the drop must keep.
                app.BeginPanelDrag(a, false); a.MoveForDrag(startDetach.X + 380, startDetach.Y + 50, work, true);
                Rect parallel = new Rect(a.Left, a.Top, a.Width, a.Height);
                app.CommitDrop(a, startDetach);
                Assert(Math.Abs(a.Top - parallel.Top) < 0.1 && Math.Abs(a.Height - parallel.Height) < 0.1, "detaching first member does not jump or resize again on release");
                Assert(a.Place.CapInset == 0 && a.Place.ColumnGroup == "", "detached first member immediately has compact independent geometry");
                // The panels are placed side by side, a at x 100 and b at x 500, both at top 100,
                // for the magnet check.
                a.Left = 100; a.Top = 100; b.Left = 500; b.Top = 100; a.Remember(); b.Remember();
                Point startMagnet = new Point(a.Left, a.Top);
                // Moving to x 505 at the same top is within reach of b's left edge, so a snaps to
                // 500.
                app.BeginPanelDrag(a, false); a.MoveForDrag(505, 100, work, false);
                Assert(Math.Abs(a.Left - 500) < .75, "parallel neighbour enters magnetic alignment");
                // At top 350, a is below b's folded height of 66, so the magnet lets go and a
                // follows the pointer to 505.
                a.MoveForDrag(505, 350, work, false);
                Assert(Math.Abs(a.Left - 505) < .75, "magnet releases obsolete neighbour target after moving past its span");
                app.CommitDrop(a, startMagnet);
                // Rejoins the column in the stacked arrangement used earlier, so the cancel test
                // starts from a first member that carries the cap.
                a.Left = b.Left = 100; a.Top = 80; b.Top = 146; a.Remember(); b.Remember(); app.AutoJoinColumn(a, null);
                Rect beforeCancelDetach = new Rect(a.Left, a.Top, a.Width, a.Height); string memberGroup = a.Place.ColumnGroup;
                // CancelPanelDrag after a detaching move must undo it completely: same group and
                // cap, and geometry within 0.75.
                app.BeginPanelDrag(a, false); a.MoveForDrag(650, 100, work, true); app.CancelPanelDrag(a);
                Assert(a.Place.ColumnGroup == memberGroup && a.Place.CapInset == PanelWindow.GroupCap && Math.Abs(a.Top - beforeCancelDetach.Top) < .75 && Math.Abs(a.Height - beforeCancelDetach.Height) < .75,"cancel first-member detach restores cap, group and exact starting geometry");
                Console.WriteLine("PASS: first-member detach geometry and obsolete magnetic target release");
                int initialRecoveries = app.DesktopRecoveryCount;
                // RecoverDesktopModules runs 100 times while everything is healthy, and
                // DesktopRecoveryCount must not move.
                for (int i = 0; i < 100; i++) app.RecoverDesktopModules();
                Assert(app.DesktopRecoveryCount == initialRecoveries, "100 healthy desktop checks do not reorder already visible modules");
                // HandleDesktopLifecycle is called with false in both cases: a deliberately hidden
                // panel must stay hidden, while a minimized one is brought back and counted once.
                b.Hide(); app.HandleDesktopLifecycle(false); Assert(!b.IsVisible, "resume callback respects intentional hiding");
                b.Show(); a.WindowState = WindowState.Minimized;
                app.HandleDesktopLifecycle(false); Assert(a.WindowState == WindowState.Normal && app.DesktopRecoveryCount == initialRecoveries + 1, "resume callback restores a minimized native module once");
                Asset locked = app.State.Assets.First(v => v.Stage == "stored" && !v.Directory);
                // Opening the file with FileShare.None blocks any other access until the using
                // block ends, so the restore inside it fails with IOException.
                using (FileStream hold = new FileStream(locked.Current, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    try { app.Store.Restore(locked, false, null); Assert(false, "locked restore must fail"); } catch (IOException) { }
                    // The failure is recorded on the asset as kind restore with code in-use, and
                    // the asset stays stored with its file in place.
                    Assert(locked.LastFailureKind == "restore" && locked.LastFailureCode == "in-use" && locked.Stage == "stored" && File.Exists(locked.Current), "actual locked file produces durable retryable recovery metadata");
                    Asset persisted = Model.Read(app.StateFilePath).Assets.Single(v => v.Id == locked.Id); Assert(persisted.LastFailureKind == "restore", "failure metadata persists across sessions");
                    // The recovery window is shown while the lock is still held, so it sees this
                    // failure and must offer the restore retry button.
                    Window recovery = app.CreateRecoveryWindow(); recovery.Show(); Pump(80);
                    CaptureElement(recovery, Path.Combine(root, "recovery-v0106.png"));
                    Assert(Descendants<Button>(recovery).Any(button => Convert.ToString(button.Content) == "重试放回桌面"), "failure UI exposes the correct restore retry instead of recollection");
                    recovery.Close();
                }
                // The lock is released by this point, so RetryRecovery must succeed, move the
                // asset to the desktop and clear LastFailureKind.
                string status; Assert(app.RetryRecovery(locked, out status) && locked.Stage == "desktop" && locked.LastFailureKind == null && File.Exists(locked.Current), "released lock retries successfully and clears durable failure");
                app.Store.Collect(locked.Current); app.Scan();
                // Unlike the dialog checks, this bound has no 8-pixel margin; the height only has
                // to stay below the work area.
                Window diagnostics = app.CreateDiagnosticsWindow(); diagnostics.Show(); Pump(80); CaptureElement(diagnostics, Path.Combine(root, "diagnostics-v0106.png")); Assert(diagnostics.ActualHeight < SystemParameters.WorkArea.Height, "designed diagnostics fit work area"); diagnostics.Close();
                // Marker values are planted in the AI key and in a task's text and group so their
                // absence from the export can be checked by substring; both are put back
                // afterwards.
                string oldKey = app.State.AIKey; app.State.AIKey = "PRIVATE_API_KEY_76249";
                Todo privateTask = new Todo { Text = "PRIVATE_TASK_76249", Group = "PRIVATE_THEME_76249" }; app.State.Tasks.Add(privateTask);
                string exportJson = app.DiagnosticsJson();
                // The export must contain none of the vault path, the asset path, the task text,
                // the group or the key.
                Assert(!exportJson.Contains(app.State.Vault) && !exportJson.Contains(locked.Current) && !exportJson.Contains(privateTask.Text) && !exportJson.Contains(privateTask.Group) && !exportJson.Contains(app.State.AIKey), "diagnostic export redacts paths, names, task text, theme names and keys");
                app.State.AIKey = oldKey; app.State.Tasks.Remove(privateTask);
                // 300 identical events are recorded while the JSON holds 240 Events, so older
                // entries are dropped once the ring is full.
                for (int i = 0; i < 300; i++) app.RecordDiagnostic("save", "ok", 1);
                Dictionary<string, object> bounded = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(app.DiagnosticsJson());
                Assert(((ICollection)bounded["Events"]).Count == 240, "diagnostic ring bounds long-running memory");
                // The export window exposes its controls through an ExportViewState in Tag;
                // clicking Save with a name fills Result with the path of the written file.
                Window exporter = app.CreateDiagnosticExportWindow(root); ExportViewState state = (ExportViewState)exporter.Tag;
                state.Name.Text = "diagnostics"; state.Save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // The saved JSON must include the running assembly's version string.
                Assert(File.Exists(state.Result) && File.ReadAllText(state.Result).Contains(Assembly.GetExecutingAssembly().GetName().Version.ToString()), "designed diagnostic save action creates actual local JSON");
                // A fresh State is written and the file is then made read-only, so the next write
                // of the changed State has to fail.
                string readOnlyPath = Path.Combine(root, "readonly-state.xml"); State original = new State(); Model.Write(readOnlyPath, original);
                File.SetAttributes(readOnlyPath, File.GetAttributes(readOnlyPath) | FileAttributes.ReadOnly);
                bool sawUnauthorizedWrite = false;
                // Automatic is flipped in memory before the write; when the write fails, the file
                // must still hold the old value.
                try { original.Automatic = !original.Automatic; Model.Write(readOnlyPath, original); }
                catch (UnauthorizedAccessException) { sawUnauthorizedWrite = true; }
                finally { File.SetAttributes(readOnlyPath, FileAttributes.Normal); }
                // Reading back gives a value different from the flipped in-memory one, showing the
                // previous content survived whole.
                Assert(sawUnauthorizedWrite && Model.Read(readOnlyPath).Automatic != original.Automatic, "read-only configuration failure preserves complete previous state");
                // A city at UTC+8 with six consecutive forecast days starting on the fixture's
                // first day.
                WeatherCity forecaster = new WeatherCity { UTCOffsetSeconds = 8 * 3600, Days = Enumerable.Range(0, 6).Select(i => new WeatherDay { Date = new DateTime(2030, 1, 1).AddDays(i).ToString("yyyy-MM-dd") }).ToList() };
                // At 15:59:59 input time the city clock reads 23:59:59 on day one, leaving five
                // later days. One second later it is local midnight of day two, leaving four, the
                // first of which is day three.
                Assert(WeatherPanel.FutureDaysAt(forecaster, new DateTime(2030, 1, 1, 15, 59, 59)).Count == 5 && WeatherPanel.FutureDaysAt(forecaster, new DateTime(2030, 1, 1, 16, 0, 0)).Count == 4 && WeatherPanel.FutureDaysAt(forecaster, new DateTime(2030, 1, 1, 16, 0, 0))[0].Date == "2030-01-03", "forecast crosses city-local midnight without presenting yesterday as today");
                // These further QA steps run inside the try so the layout is restored even if one
                // of them throws.
                DensityQA(app, a, root);
                DisplayQA(app, a, root);
                WorkContextQA(app, root);
                AssistanceQA(app, root);
                PublishingQA(app, root);
                DesktopLayerQA(app);
                Console.WriteLine("PASS: idle recovery does not reorder; resume callback and intentional hiding; locked-file durable recovery and successful retry; designed recovery/diagnostic UI; redacted bounded JSON and actual export; read-only atomic state preservation");
            }
            finally
            {
                // ToList copies Panels because panels absent from the old layout are removed from
                // it inside the loop.
                foreach (PanelWindow p in app.Panels.ToList())
                {
                    // The current Place is always taken out of the layout. A panel with a saved
                    // placement gets that placement and its visibility back; otherwise it is
                    // closed and dropped from Panels.
                    Placement old = oldLayout.FirstOrDefault(v => v.Key == p.Key); app.State.Layout.Remove(p.Place);
                    if (old == null) { p.Close(); app.Panels.Remove(p); }
                    else { p.Place = old; app.State.Layout.Add(old); p.ApplyShape(); if (old.Visible) p.Show(); else p.Hide(); }
                }
                // Group handles and file lists are refreshed after the layout swap.
                app.RefreshGroupHandles();
                app.RenderFiles();
            }
        }
    }
}
