/*
 * Runs the focus session for the task panel's active task. It builds the timer controls, refreshes
 * them on a dispatcher timer, folds elapsed time into the task's stored seconds, and tears the
 * session down when the task is completed, set aside, finished elsewhere or the window closes. It
 * also holds draft autosave for the quick-entry box, the linked-file chip with its hover popup,
 * and drag handles for reordering. Methods share activePlanId, focusTiming, the
 * focusTools/focusCountdown/focusSettings flags and pausingFocus. Most state changes end by
 * clearing renderedSignature and calling Render, which rebuilds the controls from those flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Norvetra {
    public partial class TasksPanel : PanelWindow {
        /// <summary>
        /// Stops both the watch and the countdown, then adds focusTiming.Elapsed to the active
        /// task's Seconds through CommitTaskChange, passing a second delegate that puts the old
        /// value back. For example, 120 stored seconds plus 30 elapsed commits 150. It returns
        /// false only when that commit fails. pausingFocus blocks re-entry: a nested call returns
        /// true at once, and UpdatePlanTime does nothing while the flag is set.
        /// </summary>
        bool PausePlan() {
            if (pausingFocus) return true;
            pausingFocus = true; bool failed=false;
            try {
                if (focusTiming.WatchRunning) focusTiming.ToggleWatch();
                if (focusTiming.CountRunning) focusTiming.ToggleCount();
                double elapsed = focusTiming.Elapsed;
                if (elapsed > 0) {
                    Todo current = App.State.Tasks.FirstOrDefault(v => v.Id == activePlanId);
                    if (current != null) {
                        PlanDetail item = PlanInfo(current); double old = item.Seconds;
                        if (!CommitTaskChange(() => item.Seconds = old + elapsed,
                                () => item.Seconds = old, "")) {
                            failed = true; return false;
                        }
                    }
                    // The watch is reset only after a successful commit, so a failed commit leaves
                    // the elapsed time in place for the next attempt.
                    focusTiming.ResetWatch();
                }
                if (focusTiming.CountRunning) focusTiming.ToggleCount();
                return true;
            } finally {
                // On failure, the display is refreshed after the guard flag clears, because
                // UpdatePlanTime would have returned early while it was still set. This only
                // happens if the task is still live.
                pausingFocus = false; if (failed) { Todo current = App.State.Tasks.FirstOrDefault(v => v.Id == activePlanId); if (current != null && !current.Done && !current.Deleted) UpdatePlanTime(); }
            }
        }

        /// <summary>
        /// Builds the action area for one task row. Non-active tasks show their last note. Done or
        /// deleted tasks get nothing more. Other non-active tasks get a start button, which reads
        /// "继续" when a note exists. An active task without focusTools goes to BuildSceneActions.
        /// Otherwise the full timer layout is built: mode switch, status, large time, optional
        /// countdown setup and the action row.
        /// </summary>
        void BuildPlanActions(Todo task, StackPanel content) {
            PlanDetail info = PlanInfo(task);
            if (!string.IsNullOrWhiteSpace(info.Note) && task.Id != activePlanId) content.Children.Add(UI.Text("上次：" + info.Note, 11));
            if (task.Done || task.Deleted) return;
            bool current = activePlanId == task.Id;
            if (!current) {
                Button start = Small(string.IsNullOrWhiteSpace(info.Note) ? "现在做" : "继续", () => StartPlan(task)); start.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; start.Background = Brushes.Transparent; start.Foreground = UI.Ink;
                content.Children.Add(start); return;
            }
            if (!focusTools) { BuildSceneActions(task, content); return; }
            DockPanel controls = new DockPanel { Margin = new Thickness(0,6,0,0) };
            Button more = null;
            // The label and the argument follow the same test. In countdown or settings mode the
            // button passes false, switching to the stopwatch. Otherwise it passes true.
            more = Small(focusCountdown || focusSettings ? "改用正计时" : "改用倒计时", () => BeginOptionalTimer(!focusCountdown && !focusSettings));
            more.Background = Brushes.Transparent; more.Padding = new Thickness(4, 2, 4, 2); DockPanel.SetDock(more, Dock.Right); controls.Children.Add(more);
            focusStatus = UI.Text("", 11); focusStatus.VerticalAlignment = System.Windows.VerticalAlignment.Center; controls.Children.Add(focusStatus); content.Children.Add(controls);
            planTime = UI.Text("", 32); planTime.FontFamily = new FontFamily("Bahnschrift"); planTime.FontWeight = FontWeights.Light; planTime.Margin = new Thickness(0, 3, 0, 6); content.Children.Add(planTime);
            if (focusSettings) {
                TextBlock inputError = UI.Text("", 11); inputError.Foreground = Brushes.Firebrick; inputError.Visibility = Visibility.Collapsed;
                // Copying the loop variable into item gives each preset button its own captured
                // minute value.
                WrapPanel presets = new WrapPanel(); foreach (int minutes in new[] { 5, 15, 25 }) { int item = minutes; presets.Children.Add(Small(minutes + "分钟", () => StartFocusCountdown(item))); } content.Children.Add(presets);
                Grid custom = new Grid { Margin = new Thickness(0,6,0,8) }; custom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) }); custom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                focusMinutes = UI.Input("25"); focusMinutes.Width=80; focusMinutes.Height=36; focusMinutes.Padding=new Thickness(8,4,8,4); focusMinutes.VerticalContentAlignment=System.Windows.VerticalAlignment.Center; focusMinutes.Name="FocusMinutes"; focusMinutes.ToolTip="分钟数，0.1—1440"; custom.Children.Add(focusMinutes);
                // Both a parse failure and StartFocusCountdown returning false show the same range
                // message. The tooltip gives the intended range of 0.1 to 1440 minutes.
                Button start = Small("开始",() => { double value; if (!double.TryParse(focusMinutes.Text, out value) || !StartFocusCountdown(value)) { inputError.Text = "请输入0.1—1440分钟"; inputError.Visibility=Visibility.Visible; SyncOverviewPresentation(); } }); start.Height=32; start.Margin=new Thickness(6,0,0,0); Grid.SetColumn(start,1); custom.Children.Add(start);
                // Enter raises the start button's Click, so keyboard entry goes through the same
                // validation as a mouse click.
                focusMinutes.PreviewKeyDown += (o,e) => { if (e.Key==System.Windows.Input.Key.Return) { start.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); e.Handled=true; } }; content.Children.Add(custom); content.Children.Add(inputError);
            }
            WrapPanel row = new WrapPanel { Margin = new Thickness(0,2,0,2) };
            // A round counts as completed only in countdown mode after focusTiming reports
            // completion. The primary button then reads "完成", and the second button reads "再来一轮",
            // which reopens the countdown settings.
            bool completed = focusCountdown && focusTiming.Completed;
            Button primary = UI.Primary(completed ? "完成" : focusTiming.WatchRunning ? "暂停" : "继续",
                () => { if (completed) CompleteFocusedTask(task); else { focusTiming.ToggleWatch(); if (focusCountdown && focusTiming.CountRunning != focusTiming.WatchRunning) focusTiming.ToggleCount(); renderedSignature=null; Render(); } }); primary.FontSize=11; primary.Padding=new Thickness(12,5,12,5); primary.Margin=new Thickness(0,0,6,0); row.Children.Add(primary);
            Button complete = Small(completed ? "再来一轮" : "完成", () => { if (completed) { focusSettings=true; renderedSignature=null; Render(); } else CompleteFocusedTask(task); }); complete.Background=Brushes.Transparent; complete.Margin=new Thickness(0,0,4,0); row.Children.Add(complete);
            Button rest = null; rest=Small("先放一放",()=>PutFocusedTaskAside()); rest.Background=Brushes.Transparent; row.Children.Add(rest); content.Children.Add(row);
            // The timer and the window handlers are attached only once, however often rows are
            // rebuilt. Closing and Closed both commit time, and the re-entry guard makes
            // overlapping calls harmless.
            if (planTimer == null) {
                planTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(70) };
                planTimer.Tick += (o,e)=>UpdatePlanTime(); planTimer.Start();
                Closing += (o,e) => PausePlan(); Closed += (o,e)=>{ PausePlan(); planTimer.Stop(); };
            }
            // Fills the new text blocks immediately rather than leaving them blank until the first
            // 70 ms tick.
            UpdatePlanTime();
        }
        /// <summary>
        /// Time is committed and tools are released before the task is marked done. If either step
        /// fails, the method stops and nothing else changes. The test hook fires between the commit
        /// and SetDone. The session is left only if SetDone actually set Done.
        /// </summary>
        void CompleteFocusedTask(Todo task) {
            if (!PausePlan() || !App.ReleaseTaskTools()) return;
            if (FocusProgressCommittedForTest != null) FocusProgressCommittedForTest();
            SetDone(task, true);
            if (task.Done) {
                activePlanId = null;
                App.ReleaseTaskTools();
                OpenOverviewPlan();
                renderedSignature = null;
                Render();
            }
        }
        /// <summary>
        /// Runs the same teardown as completion, but leaves the task's done state untouched.
        /// </summary>
        void PutFocusedTaskAside() {
            if (!PausePlan() || !App.ReleaseTaskTools()) return;
            activePlanId = null;
            App.ReleaseTaskTools();
            OpenOverviewPlan();
            renderedSignature = null;
            Render();
        }
        /// <summary>
        /// Builds the focus tools menu. The stopwatch item cancels any countdown, hides settings
        /// and starts the watch. The countdown item only switches to the settings view and starts
        /// nothing.
        /// </summary>
        void ShowFocusToolsMenu(Todo task, FrameworkElement anchor) {
            ContextMenu menu = new ContextMenu();
            MenuItem stopwatch = new MenuItem { Header = "正计时", IsCheckable = true, IsChecked = focusTools && !focusCountdown };
            stopwatch.Click += (s,e)=>{
                if (focusTiming.CountRunning) focusTiming.ToggleCount();
                focusTools=true; focusCountdown=false; focusSettings=false;
                if (!focusTiming.WatchRunning) focusTiming.ToggleWatch();
                renderedSignature=null; Render();
            }; menu.Items.Add(stopwatch);
            MenuItem countdown = new MenuItem { Header = "倒计时…", IsCheckable = true, IsChecked = focusCountdown }; countdown.Click += (s,e)=>{ focusTools=true; focusSettings=true; renderedSignature=null; Render(); }; menu.Items.Add(countdown);
            menu.Items.Add(new Separator());
            MenuItem details = new MenuItem { Header = "路线与天气" }; details.Click += (s,e)=>ContextDetails(task); menu.Items.Add(details);
            MenuItem rest = new MenuItem { Header = "先放一放" }; rest.Click += (s,e)=>PutFocusedTaskAside(); menu.Items.Add(rest);
            // The menu is stored on the anchor as well as opened, so the anchor keeps it as its
            // context menu afterwards.
            menu.PlacementTarget = anchor; anchor.ContextMenu = menu; menu.IsOpen=true;
        }
        /// <summary>
        /// Returns an empty string before the status block has been built.
        /// </summary>
        internal string TestFocusState { get { return focusStatus==null ? "" : focusStatus.Text; } }
        /// <summary>
        /// Called on each timer tick and after rebuilds. It does nothing while pausing, when there
        /// is no active task, or when the time display is missing. If the active task was finished
        /// or deleted elsewhere, it commits the time and tears the session down the same way the
        /// action buttons do.
        /// </summary>
        internal void UpdatePlanTime() {
            if (pausingFocus) return;
            Todo task = App.State.Tasks.FirstOrDefault(v => v.Id == activePlanId); if (task == null || planTime == null) return;
            if (task.Done || task.Deleted) {
                if (!PausePlan()) return;
                activePlanId = null;
                App.ReleaseTaskTools();
                OpenOverviewPlan();
                renderedSignature = null;
                Render();
                return;
            }
            // When Tick reports the round finished, the watch is stopped and the panel rebuilt, so
            // the completed-round buttons appear.
            bool finished = focusTiming.Tick();
            if (finished) {
                if (focusTiming.WatchRunning) focusTiming.ToggleWatch();
                renderedSignature=null; Render(); return;
            }
            // Countdown mode shows the remaining time. Stopwatch mode shows stored seconds plus
            // the running elapsed time, for example 150 + 12.5 = 162.5.
            planTime.Text = FocusFormat(focusCountdown ? focusTiming.Remaining : PlanInfo(task).Seconds + focusTiming.Elapsed);
            // Status precedence is: settings view first, then the countdown states (ended,
            // running, paused), then the watch state.
            if (focusStatus!=null) focusStatus.Text = focusSettings ? "设置倒计时" : focusCountdown ? (focusTiming.Completed ? "这一轮已结束" : focusTiming.CountRunning ? "专注中" : "已暂停") : (focusTiming.WatchRunning ? "专注中" : "已暂停");
        }
        internal ScrollViewer TestScroll { get { return scroll; } }
        internal StackPanel TestRows { get { return rows; } }

        void SettingsMenu() {
            OpenTaskToolsMenu();
        }

        /// <summary>
        /// The undo entry is disabled when no undoAction is pending. Placement falls back to a
        /// header button when overviewMore is null.
        /// </summary>
        void LegacyPlanSettingsMenu() {
            ContextMenu menu = new ContextMenu();
            AddOverviewFilterMenu(menu);
            MenuItem search = new MenuItem { Header="查找文件与待办", InputGestureText="Ctrl+F" }; search.Click += (o,e)=>App.SearchDialog(); menu.Items.Add(search);
            MenuItem sort = new MenuItem { Header="整理桌面文件…" }; sort.Click += (o,e)=>App.SortPreview(null); menu.Items.Add(sort);
            MenuItem transparency = new MenuItem { Header="外观与透明度" }; transparency.Click += (o,e)=>App.TransparencyDialog(this); menu.Items.Add(transparency);
            MenuItem undo = new MenuItem { Header="撤销上一步", IsEnabled=undoAction!=null }; undo.Click += (o,e)=>Undo(); menu.Items.Add(undo);
            MenuItem preferences = new MenuItem { Header="偏好与维护" }; preferences.Click += (o,e)=>App.ShowSettings(); menu.Items.Add(preferences);
            menu.PlacementTarget = overviewMore ?? HeaderButton("⚙"); menu.IsOpen=true;
        }

        /// <summary>
        /// Each keystroke writes the text into state at once and restarts the 400 ms timer, so the
        /// disk save runs only after a 400 ms pause in typing. Closing also saves, which covers
        /// edits still waiting on the timer. The quick box must already exist when this runs.
        /// </summary>
        void BuildDraftPersistence() {
            draftTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(400)};
            draftTimer.Tick += (o,e)=>{draftTimer.Stop(); SaveDraft();};
            quick.TextChanged += (o,e)=>{
                App.State.TaskDraft=quick.Text; draftTimer.Stop(); draftTimer.Start();
            };
            Closing += (o,e)=>SaveDraft();
        }

        /// <summary>
        /// A failed save is reported through SaveFailed with the returned error text.
        /// </summary>
        void SaveDraft() {
            App.State.TaskDraft=quick.Text; string error;
            if (!App.TrySaveState(out error)) SaveFailed(error);
        }

        /// <summary>
        /// Builds a compact chip for the task's first material in OrderedMaterialIds order, plus an
        /// unlink button and, when there are several, a count badge with a list popup. First()
        /// throws on an empty sequence, so callers need at least one ordered material id.
        /// </summary>
        internal FrameworkElement BuildAttachmentEntry(Todo task) {
            StackPanel panel = new StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal };
            string firstId = App.OrderedMaterialIds(task).First();
            Asset first = App.State.Assets.FirstOrDefault(a=>a.Id==firstId);
            string firstName=first == null ? "资料暂不可用" : first.DisplayName;
            Button button=Small("",()=>OpenLinkedFile(firstId));
            TextBlock caption=UI.Text(firstName,11);
            caption.TextWrapping=TextWrapping.NoWrap; caption.TextTrimming=TextTrimming.CharacterEllipsis;
            button.Content=caption;
            // Clamps the chip width to the range 80 to 160. A window Width of 300 gives 130, 200
            // gives 80, and 400 gives 160.
            button.MaxWidth=Math.Max(80,Math.Min(160,Width-170));
            button.HorizontalContentAlignment=HorizontalAlignment.Left;
            button.ToolTip=first==null ? "资料记录暂不可用" : firstName + "\n" + first.Current;
            panel.Children.Add(button);
            Button remove=Small("×",()=>UnlinkTaskFile(task,firstId));
            remove.ToolTip="移除资料关联（保留文件）";
            remove.Background=Brushes.Transparent; remove.Padding=new Thickness(3,0,3,0);
            panel.Children.Add(remove);
            // The badge counts the other links, so three AssetIds show "＋2".
            if (task.AssetIds.Count > 1) {
                // The empty action is deliberate: the badge's real Click handler is attached
                // further down.
                Button more=Small("＋"+(task.AssetIds.Count-1),()=>{}); more.Background=Brushes.Transparent;
                more.ToolTip="查看其他关联文件";
                panel.Children.Add(more);
                Popup popup=null;
                // The 240 ms delay lets the pointer move between the badge and the popup without
                // closing it. On the tick, the popup closes only if the pointer is over neither.
                DispatcherTimer delay=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(240)};
                delay.Tick+=(o,e)=>{delay.Stop(); if (popup!=null && !more.IsMouseOver && !popup.IsMouseOver) popup.IsOpen=false;};
                Action show=delegate {
                    // Cancels any pending close. If the popup is already open it is left as is.
                    // Otherwise the list is rebuilt from current state on every show.
                    delay.Stop(); if (popup!=null && popup.IsOpen) return;
                    StackPanel list=new StackPanel();
                    foreach (string id in App.OrderedMaterialIds(task)) {
                        string selected=id;
                        Asset asset=App.State.Assets.FirstOrDefault(a=>a.Id==id);
                        Button file=Small(asset==null ? "资料暂不可用" : asset.DisplayName,delegate {OpenLinkedFile(selected); if(popup!=null) popup.IsOpen=false;});
                        file.HorizontalContentAlignment=HorizontalAlignment.Left;
                        file.ToolTip=asset==null ? "资料记录暂不可用" : asset.Current;
                        // An entry is disabled when its asset record is gone or its current path
                        // no longer exists.
                        file.IsEnabled=asset!=null && StorageEngine.Exists(asset.Current);
                        // Replaces the button's string content with a text block, so long names
                        // trim with an ellipsis instead of wrapping.
                        TextBlock fileName=UI.Text(Convert.ToString(file.Content),11);
                        fileName.TextTrimming=TextTrimming.CharacterEllipsis; fileName.TextWrapping=TextWrapping.NoWrap;
                        file.Content=fileName;
                        DockPanel row=new DockPanel();
                        Button minus=Small("×",delegate { if(popup!=null) popup.IsOpen=false; UnlinkTaskFile(task,selected);});
                        minus.ToolTip="移除这项关联（保留文件）";
                        minus.Background=Brushes.Transparent;
                        DockPanel.SetDock(minus,Dock.Right);
                        // The right-docked remove button is added before the file button, so the
                        // file button fills the remaining space.
                        row.Children.Add(minus); row.Children.Add(file);
                        list.Children.Add(row);
                    }
                    Border border=new Border{
                        Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString(App.State.BaseSurfaceColor)),
                        BorderBrush=UI.Accent,BorderThickness=new Thickness(1),
                        CornerRadius=new CornerRadius(10),Padding=new Thickness(8),
                        Child=new ScrollViewer{Content=list,MaxHeight=260},Width=280
                    };
                    border.MouseEnter+=(o,e)=>delay.Stop();
                    border.MouseLeave+=(o,e)=>delay.Start();
                    border.PreviewKeyDown+=(o,e)=>{
                        if (e.Key==System.Windows.Input.Key.Escape) { popup.IsOpen=false; more.Focus(); e.Handled=true; }
                    };
                    // StaysOpen false makes a click outside close the popup.
                    popup=new Popup{PlacementTarget=more,Placement=PlacementMode.Bottom,AllowsTransparency=true,StaysOpen=false,Child=border};
                    popup.IsOpen=true;
                };
                more.MouseEnter+=(o,e)=>show();
                more.MouseLeave+=(o,e)=>delay.Start();
                more.Click+=(o,e)=>show();
                more.PreviewKeyDown+=(o,e)=>{if (e.Key==System.Windows.Input.Key.Down) { show(); e.Handled=true; }};
                // When the chip unloads, the pending timer is stopped and the popup closed, so it
                // cannot outlive the row.
                panel.Unloaded+=(o,e)=>{delay.Stop(); if(popup!=null) popup.IsOpen=false;};
            }
            return panel;
        }

        /// <summary>
        /// A missing record or a missing file shows feedback instead of opening anything.
        /// </summary>
        void OpenLinkedFile(string id) {
            Asset asset=App.State.Assets.FirstOrDefault(a=>a.Id==id);
            if (asset==null || !StorageEngine.Exists(asset.Current)) {
                SetFeedback("资料暂不可用 · 可在事项编辑中更新关联");
                return;
            }
            App.Open(asset.Current);
        }

        /// <summary>
        /// Stores a card's original border only the first time. Later drag-overs therefore cannot
        /// record a highlight as the original.
        /// </summary>
        void RememberTaskDropStyle(Border card) {
            if (!taskDropStyles.ContainsKey(card))
                taskDropStyles[card] = Tuple.Create(card.BorderBrush, card.BorderThickness);
        }

        /// <summary>
        /// Restores and forgets every saved card except the given one; passing null restores them
        /// all. ToList copies the pairs first, because the loop removes entries from the
        /// dictionary.
        /// </summary>
        void ResetTaskDropFeedback(Border card = null) {
            foreach (KeyValuePair<Border, Tuple<Brush, Thickness>> item in
                     taskDropStyles.Where(pair => pair.Key != card).ToList()) {
                item.Key.BorderBrush = item.Value.Item1;
                item.Key.BorderThickness = item.Value.Item2;
                taskDropStyles.Remove(item.Key);
            }
        }

        /// <summary>
        /// Pressing the grip arms a drag and captures the mouse. Moving more than 6 px on either
        /// axis while the button is held starts the drag with the task id. Whether the drag
        /// completes or throws, all drop highlights are cleared afterwards.
        /// </summary>
        FrameworkElement TaskDragHandle(Todo task) {
            TextBlock grip = UI.Text("⠿", 14); grip.ToolTip = "拖动调整顺序"; grip.Cursor = Cursors.SizeAll;
            grip.Margin = new Thickness(4,2,4,2);
            Point start = new Point(); bool armed=false;
            grip.MouseLeftButtonDown += (o,e) => { start = e.GetPosition(grip); armed=true; grip.CaptureMouse(); e.Handled=true; };
            grip.MouseLeftButtonUp += (o,e) => { armed=false; grip.ReleaseMouseCapture(); };
            grip.MouseMove += (o,e) => {
                Point now = e.GetPosition(grip);
                if (armed && e.LeftButton==MouseButtonState.Pressed &&
                    (Math.Abs(now.X-start.X) > 6 || Math.Abs(now.Y-start.Y) > 6)) {
                    armed=false; grip.ReleaseMouseCapture();
                    try { DragDrop.DoDragDrop(grip,new DataObject(TaskDragFormat,task.Id),DragDropEffects.Move); }
                    finally { ResetTaskDropFeedback(); }
                }
            };
            return grip;
        }
    }
}
