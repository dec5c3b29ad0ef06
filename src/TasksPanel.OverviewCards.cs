/*
 * Builds the overview list of task cards and the small widgets around it: the drop area, file and
 * folder marks, the filter menu and the attachment rows. RenderOverviewCards picks the visible
 * tasks, or in focus mode only the active plan. It skips the rebuild when a signature of layout
 * and row state is unchanged. Otherwise it recreates one card per task with its priority dot,
 * title, start action, time buttons, attachments and, for the running task, its tools. The
 * attachment helpers share the focusAttachments* popup fields, so the popup is closed before the
 * rows that anchor it are torn down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
using WinMedia = System.Windows.Media;
using WinShapes = System.Windows.Shapes;

namespace Norvetra {
    public partial class TasksPanel : PanelWindow {
        void RenderOverviewCards() {
            // While any editor is open the rebuild is deferred by setting pendingRender instead of
            // clearing rows.
            if (editors > 0) { pendingRender = true; return; }
            ApplyOverviewShape();
            filterButton.Content = filter + " ▾";
            var now = DateTime.Now; var list = VisibleAt(now);
            // In focus mode the filter is ignored and only undone, undeleted tasks whose Id
            // matches activePlanId are shown.
            if (OverviewFocused) list = App.State.Tasks.Where(t => t.Id == activePlanId && !t.Done && !t.Deleted).ToList();
            // The signature joins the width (round-trip format, so even a fractional change
            // counts), the mode flags and every row's signature; a change to any of them forces a
            // full rebuild.
            var signature = Width.ToString("R") + "|" + OverviewFocused + "|" + focusTools + "|" + focusCountdown + "|" + focusSettings + "|" + string.Join("|", list.Select(t => RowSignature(t, now, null)).ToArray());
            // With an identical signature the existing cards are kept and only presentation is
            // synced, so controls and keyboard focus survive.
            if (signature == renderedSignature) { SyncOverviewPresentation(); return; }
            renderedSignature = signature;
            // ListRevision only advances when the cards are really rebuilt.
            ListRevision += 1;
            if (OverviewFocused && !overviewPreserveFocusResize) overviewFocusAutoFit = true;
            // The attachments popup is closed because its anchor button is about to be removed,
            // and the scroll offset is saved so it can be restored after rows are replaced.
            CloseFocusAttachments();
            var offset = scroll.VerticalOffset;
            rows.Children.Clear();
            // One-based position shown in the first column, e.g. the third task gets "3".
            int number = 0;
            foreach (var task in list) {
                number++; bool running = task.Id == activePlanId;
                var container = new StackPanel();
                var grid = new Grid { MinHeight = 22 };
                // Columns are index (22, or 0 in focus mode), priority dot (18), title (star) and
                // the start action (76).
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(OverviewFocused ? 0 : 22) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
                if (!OverviewFocused) {
                    var idx = UI.Text(number.ToString(), 11);
                    idx.Foreground = UI.Muted; idx.Margin = new Thickness(0);
                    grid.Children.Add(idx);
                }
                Button level = null;
                // The button is declared as null first so the click delegate can pass the very
                // button it belongs to as the menu anchor; due, deadline and more use the same
                // pattern.
                level = Small("", delegate { OverviewPriorityMenu(task, level); });
                level.Padding = new Thickness(0); level.Margin = new Thickness(0, 0, 4, 0);
                level.Width = 12; level.Height = 16; level.Background = Brushes.Transparent;
                level.Content = new WinShapes.Ellipse { Width = 9, Height = 9, Fill = OverviewLevelBrush(task) };
                level.ToolTip = "修改重要性";
                Grid.SetColumn(level, 1); grid.Children.Add(level);
                var text = UI.Text(task.Text, OverviewFocused ? 16 : 15);
                text.Foreground = OverviewVisual.Navy;
                text.FontFamily = (FontFamily)OverviewMaterial.Tokens["Font"];
                text.FontWeight = FontWeights.SemiBold;
                text.TextWrapping = TextWrapping.NoWrap;
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                text.Margin = new Thickness(0, 0, 3, 0); text.ToolTip = task.Text + "\n双击编辑";
                var left = new StackPanel { Orientation = Orientation.Horizontal };
                // Title width is the window width minus fixed chrome. At Width 360 a normal row
                // gets 360-188 = 172; a running row also subtracts 70 for the badge and is clamped
                // to 70..135, giving 102; focus mode subtracts only 90, giving 270. None goes
                // below 70.
                text.MaxWidth = OverviewFocused ? Math.Max(70, Width - 24 - 20 - 16 - 18 - 12) : running && !OverviewFocused ? Math.Min(135, Math.Max(70, Width - 24 - 20 - 16 - 22 - 18 - 76 - 12 - 70)) : Math.Max(70, Width - 24 - 20 - 16 - 22 - 18 - 76 - 12);
                // Fixing Width to MaxWidth keeps the badge at the same spot regardless of title
                // length.
                text.Width = text.MaxWidth;
                left.Children.Add(text);
                if (running && !OverviewFocused) {
                    // The badge appears only on the running task in list mode; clicking it enters
                    // focus and marks the event handled so the card below does not react too.
                    var badge = UI.Text("正在做", 11); badge.Margin = new Thickness(4, 2, 2, 2); badge.Foreground = OverviewMaterial.B("Green"); badge.FontWeight = FontWeights.SemiBold; badge.ToolTip = "点击回到焦点"; badge.Cursor = Cursors.Hand;
                    badge.MouseLeftButtonUp += delegate(object o, MouseButtonEventArgs e) { EnterOverviewFocus(); e.Handled = true; };
                    left.Children.Add(OverviewMaterial.Surface(badge, OverviewMaterial.B("CurrentBadgeSurface"), new Thickness(4, 1, 4, 1), 5));
                }
                Grid.SetColumn(left, 2); grid.Children.Add(left);
                // Only a double click opens the full editor; single clicks pass through to drag
                // handling.
                text.MouseLeftButtonDown += delegate(object o, MouseButtonEventArgs e) { if (e.ClickCount == 2) { OpenFullTaskEditor(task); e.Handled = true; } };
                // The start action is offered only for tasks that are neither running, done nor
                // deleted.
                if (!running && !task.Done && !task.Deleted) {
                    var run = Small("现在做", delegate { StartPlan(task); });
                    run.Name = "StableStartAction";
                    run.Content = WidgetIcons.Label("play", "现在做");
                    run.Width = 76; run.Padding = new Thickness(2, 1, 2, 1); run.Margin = new Thickness(0);
                    run.Background = Brushes.Transparent;
                    Grid.SetColumn(run, 3); grid.Children.Add(run);
                }
                container.Children.Add(grid);
                var info = new StackPanel { Margin = new Thickness(18, 0, 0, 0) };
                // DateTime.MinValue means no due time. A task due today at 14:30 shows "今天 14:30";
                // an all-day task on March 5 shows "3/5 全天".
                if (task.Due != DateTime.MinValue) {
                    Button due = null;
                    due = Small((task.Due.Date == DateTime.Today ? "今天 " : task.Due.ToString("M/d ")) + (task.AllDay ? "全天" : task.Due.ToString("HH:mm")), delegate { OpenOverviewTime(task, due); });
                    due.Background = Brushes.Transparent; due.Foreground = OverviewMaterial.B("Muted"); due.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; due.Padding = new Thickness(0, 1, 0, 1); due.Margin = new Thickness(OverviewFocused ? 0 : 22, 0, 0, 0);
                    info.Children.Add(due);
                }
                if (PlanInfo(task).Deadline != DateTime.MinValue) {
                    Button deadline = null;
                    // The deadline popup captures the previous value before opening, so
                    // CommitTaskChange gets both an apply and a revert action for the change.
                    deadline = Small("截止 · " + PlanInfo(task).Deadline.ToString("M/d HH:mm"), delegate {
                        var previous = PlanInfo(task).Deadline;
                        DraftTimePopup = TimePopup(deadline, previous, d => CommitTaskChange(() => PlanInfo(task).Deadline = d, () => PlanInfo(task).Deadline = previous, "已更新截止时间"), () => !SaveFailureVisible, "提醒时间");
                    });
                    deadline.Background = Brushes.Transparent; deadline.Foreground = OverviewMaterial.B("Muted"); deadline.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; deadline.Padding = new Thickness(0, 1, 0, 1); deadline.Margin = new Thickness(OverviewFocused ? 0 : 22, 0, 0, 0);
                    info.Children.Add(deadline);
                }
                var clock = TimeStatusMark(task, now);
                // The time status mark is added only when TimeStatusMark made it visible for this
                // task.
                if (clock.Visibility == Visibility.Visible) info.Children.Add(clock);
                if (task.AssetIds.Count > 0) info.Children.Add(BuildFocusAttachments(task));
                // The running task gets a compact timer in list mode with tools on, full tool and
                // plan actions in focus mode with tools on, and scene actions when tools are off.
                if (running) {
                    if (focusTools && !OverviewFocused) info.Children.Add(CompactRunningTimer(task));
                    else if (focusTools) { BuildTaskToolActions(task, info); BuildPlanActions(task, info); }
                    else BuildOverviewSceneActions(task, info);
                }
                container.Children.Add(info);
                FrameworkElement cardContent = container;
                // When tools are off, the last WrapPanel in info is treated as the action row and
                // moved out into a four-row grid at row 3; row 2 stays empty and, being Auto
                // height, takes no space.
                if (running && !focusTools) {
                    var focusActions = info.Children.OfType<WrapPanel>().LastOrDefault();
                    if (focusActions != null) {
                        info.Children.Remove(focusActions);
                        container.Children.Remove(grid); container.Children.Remove(info);
                        var cardGrid = new Grid();
                        cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        cardGrid.Children.Add(grid);
                        Grid.SetRow(info, 1);
                        cardGrid.Children.Add(info);
                        focusActions.Margin = new Thickness(0);
                        Grid.SetRow(focusActions, 3); cardGrid.Children.Add(focusActions);
                        cardContent = cardGrid;
                    }
                }
                // MinHeight is chosen in order: focused running card without tools 88 with
                // attachments or 56 without; any other running card 122; a card with a due time 50
                // compact or 56; otherwise 36 compact or 42. Tag holds the task Id.
                var card = new Border { Tag = task.Id, Child = cardContent, MinHeight = running && OverviewFocused && !focusTools ? (task.AssetIds.Count > 0 ? 88 : 56) : running ? 122 : task.Due != DateTime.MinValue ? (App.CompactDensity ? 50 : 56) : (App.CompactDensity ? 36 : 42), Padding = new Thickness(App.CompactDensity ? 5 : 8), Margin = new Thickness(0, 0, 0, App.CompactDensity ? 3 : 5), CornerRadius = new CornerRadius(8), Background = OverviewMaterial.B("RowSurface"), BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0) };
                OverviewMaterial.Soften(card);
                // Each card is both a drop target and a drag source for its whole task.
                AttachTaskDrop(card, task); AttachWholeTaskDrag(card, task);
                card.ContextMenu = BuildOverviewTaskMenu(task);
                // The menu is rebuilt on every opening so it reflects the task's current state
                // rather than its state at render time.
                card.ContextMenuOpening += delegate { card.ContextMenu = BuildOverviewTaskMenu(task); };
                rows.Children.Add(card);
            }
            // The last card loses its bottom margin so the list ends without a trailing gap.
            if (rows.Children.Count > 0) { var lastCard = rows.Children[rows.Children.Count - 1] as Border; if (lastCard != null) lastCard.Margin = new Thickness(0); }
            if (list.Count == 0 && overviewExpanded) rows.Visibility = Visibility.Collapsed;
            // Restores the offset saved before the rows were cleared.
            scroll.ScrollToVerticalOffset(offset);
            SyncOverviewPresentation();
            QueueAppearance();
        }
        /// <summary>
        /// Priority 2 maps to red, 1 to orange, 0 to green, and any other value to grey; a new
        /// brush is created per call.
        /// </summary>
        internal Brush OverviewLevelBrush(Todo task) {
            var level = PlanInfo(task).Priority;
            return new SolidColorBrush(level == 2 ? Color.FromRgb(245, 64, 49) : level == 1 ? Color.FromRgb(255, 145, 0) : level == 0 ? Color.FromRgb(35, 168, 75) : Color.FromRgb(135, 148, 153));
        }
        void ShowOverviewTitleEditor(Todo task) {
            var win = UI.Dialog("编辑事项", 380);
            var panel = new StackPanel { Margin = new Thickness(18) };
            var input = UI.Input(task.Text);
            panel.Children.Add(input);
            // The dialog only closes when CommitTitle accepts the text; clearing renderedSignature
            // forces the next render to rebuild even if nothing else changed.
            panel.Children.Add(UI.Primary("保存", delegate { if (CommitTitle(task, input.Text)) { renderedSignature = null; Render(); win.Close(); } }));
            panel.Children.Add(UI.Button("取消", delegate { win.Close(); }));
            // In isolated mode the dialog is built but never shown.
            win.Content = panel; if (!App.IsIsolated) win.Show();
        }
        /// <summary>
        /// Builds the dashed quick-entry area: the dashed rectangle spans both rows behind the
        /// content, and the subtitle sits in the 26-pixel bottom row.
        /// </summary>
        FrameworkElement BuildOverviewDropEntry() {
            var grid = new Grid();
            var border = new WinShapes.Rectangle {
                RadiusX = 8, RadiusY = 8, Stroke = new SolidColorBrush(Color.FromArgb(105, 113, 125, 139)),
                StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 }, IsHitTestVisible = false
            };
            Grid.SetRowSpan(border, 2); grid.Children.Add(border);
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
            // Kept in a field so UpdateOverviewStatus can swap its text for feedback later.
            overviewDropSubtitle = new TextBlock { Text = "输入文字后回车继续 · 资料也可拖进来", FontSize = 12, FontFamily = (FontFamily)OverviewMaterial.Tokens["Font"], Foreground = OverviewMaterial.B("Muted"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(12, 0, 12, 8), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(overviewDropSubtitle, 1); grid.Children.Add(overviewDropSubtitle);
            var border2 = new Border {
                Height = 76, Child = grid,
                CornerRadius = new CornerRadius(10), Background = Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = "输入文字后回车继续；也可拖入文件创建待办"
            };
            // Clicking anywhere in the area moves keyboard focus to the quick input.
            border2.MouseLeftButtonUp += delegate(object o, MouseButtonEventArgs e) { quick.Focus(); e.Handled = true; };
            border2.AllowDrop = true;
            // Only file drops are accepted, and as Link; any other data shows the no-drop cursor.
            border2.DragOver += delegate(object o, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Link : DragDropEffects.None; e.Handled = true; };
            border2.Drop += delegate(object o, DragEventArgs e) {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Dropped paths go to BeginFilesReview; a drop without a file list is ignored but
                // still marked handled.
                if (files != null) BeginFilesReview(files, true);
                e.Handled = true;
            };
            return border2;
        }
        /// <summary>
        /// Draws a folder icon from an 8x4 tab at the top-left and a 16x11 body shifted down by 3
        /// so the tab peeks above it.
        /// </summary>
        static FrameworkElement FolderMark() {
            var c = new Canvas { Width = 17, Height = 15, Margin = new Thickness(0, 0, 5, 0) };
            c.Children.Add(new WinShapes.Rectangle { Width = 8, Height = 4, RadiusX = 1, RadiusY = 1, Fill = new SolidColorBrush(Color.FromRgb(126, 162, 183)) });
            var body = new WinShapes.Rectangle { Width = 16, Height = 11, RadiusX = 2, RadiusY = 2, Fill = new SolidColorBrush(Color.FromRgb(144, 182, 200)) };
            Canvas.SetTop(body, 3); c.Children.Add(body);
            return c;
        }
        void AddOverviewFilterMenu(System.Windows.Controls.ContextMenu menu) {
            // Nothing is added until the overview is ready.
            if (!overviewReady) return;
            var root = new MenuItem { Header = "计划范围" };
            foreach (var value in new[] { "今天", "全部", "过期", "已完成", "已移除" }) {
                // The item matching the current filter is checked; clicking one sets Filter and
                // saves immediately.
                var item = new MenuItem { Header = value, IsCheckable = true, IsChecked = filter == value };
                item.Click += delegate { Filter = value; App.Save(); }; root.Items.Add(item);
            }
            menu.Items.Add(root);
        }
        /// <summary>
        /// Opens the task menu programmatically, anchored to the given element instead of at the
        /// mouse.
        /// </summary>
        void OverviewTaskMenu(Todo task, FrameworkElement anchor) {
            var menu = BuildOverviewTaskMenu(task);
            anchor.ContextMenu = menu;
            menu.PlacementTarget = anchor;
            menu.IsOpen = true;
        }
        void UpdateOverviewStatus() {
            if (!overviewReady || overviewDropHint == null) return;
            // The drop hint always stays collapsed; feedback is shown through the subtitle
            // instead, which falls back to the default prompt when no feedback is visible.
            overviewDropHint.Text = FeedbackVisible ? lastFeedback : "";
            overviewDropHint.Visibility = Visibility.Collapsed;
            if (overviewDropSubtitle != null) overviewDropSubtitle.Text = FeedbackVisible ? lastFeedback : "输入文字后回车继续 · 资料也可拖进来";
        }
        /// <summary>
        /// Picks a letter and color from the lowercased extension: ".XLSX" or ".csv" give a green
        /// "X", ".pdf" a red "P", and anything else, including a path with no extension, a blue
        /// "D". The substring test on "xls" covers .xls, .xlsx and .xlsm alike.
        /// </summary>
        static FrameworkElement FileMark(string path) {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            bool spreadsheet = extension.Contains("xls") || extension == ".csv";
            bool pdf = extension == ".pdf";
            var label = UI.Text(spreadsheet ? "X" : pdf ? "P" : "D", 10);
            label.Foreground = Brushes.White; label.Margin = new Thickness(0); label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; label.VerticalAlignment = VerticalAlignment.Center;
            return new Border { Width = 14, Height = 16, Margin = new Thickness(0,1,4,0), CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(spreadsheet ? Color.FromRgb(65, 130, 91) : pdf ? Color.FromRgb(190, 89, 81) : Color.FromRgb(102, 139, 177)), Child = label };
        }
        FrameworkElement FocusAttachmentRow(Todo task, string id, bool full) {
            // The asset may be missing for an id; then the row shows a placeholder name, no file
            // mark and a disabled open button.
            var source = App.State.Assets.FirstOrDefault(a => a.Id == id);
            var wrap = new Grid { Height = 32, Margin = new Thickness(0, 2, 0, 2) };
            wrap.ColumnDefinitions.Add(new ColumnDefinition());
            wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            var open = Small("", delegate { OpenLinkedFile(id); });
            open.Name = "FocusAttachmentOpen";
            open.Tag = id;
            open.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            open.Background = Brushes.Transparent; open.Padding = new Thickness(3); open.Margin = new Thickness(0);
            open.ToolTip = source == null ? "资料记录暂不可用" : source.Current;
            // Opening is enabled only when the asset exists and its current path is present in
            // storage.
            open.IsEnabled = source != null && StorageEngine.Exists(source.Current);
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            FrameworkElement mark = null;
            if (source != null) {
                mark = OverviewVisual.File(source.Current);
                mark.Margin = new Thickness(0);
                content.Children.Add(mark);
            }
            var name = UI.Text(source == null ? "资料暂不可用" : source.DisplayName, 12);
            name.Margin = new Thickness(0); name.TextWrapping = TextWrapping.NoWrap; name.TextTrimming = TextTrimming.CharacterEllipsis; name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 1); content.Children.Add(name);
            open.Content = content;
            wrap.Children.Add(open);
            // The popup is closed before unlinking, since the rows inside it would otherwise point
            // at a removed link; the tooltip states the file itself is kept.
            var remove = Small("", delegate { CloseFocusAttachments(); UnlinkTaskFile(task, id); });
            remove.Name = "FocusAttachmentRemove";
            remove.Tag = id;
            remove.Content = WidgetIcons.Make("close", 16);
            remove.ToolTip = "解除当前事项关联，保留文件";
            remove.Background = Brushes.Transparent; remove.Padding = new Thickness(3); remove.Margin = new Thickness(0);
            Grid.SetColumn(remove, 1); wrap.Children.Add(remove);
            return wrap;
        }
        /// <summary>
        /// Shows at most two attachment rows inline; with five ids the rest button reads "··· 其余 3
        /// 个" and leads to the popup.
        /// </summary>
        FrameworkElement BuildFocusAttachments(Todo task) {
            var stack = new StackPanel { Name = "FocusAttachments", Margin = new Thickness(0, 7, 0, 0) };
            var ids = App.OrderedMaterialIds(task);
            foreach (var id in ids.Take(2)) stack.Children.Add(FocusAttachmentRow(task, id, false));
            if (ids.Count > 2) {
                Button more = null;
                more = Small("··· 其余 " + (ids.Count - 2) + " 个", delegate {
                    // Clicking while the popup is already open for this same task toggles pinning;
                    // otherwise the popup opens for this task.
                    if (focusAttachmentsPopup != null && focusAttachmentsPopup.IsOpen && focusAttachmentsTask == task.Id) SetFocusAttachmentsPinned(!focusAttachmentsPinned);
                    else ShowFocusAttachments(task, more, true);
                });
                more.Name = "FocusAttachmentsMore";
                more.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                more.Margin = new Thickness(0, 4, 0, 0);
                more.Padding = new Thickness(8, 3, 8, 3);
                more.Background = OverviewMaterial.B("ControlSurface");
                // Down arrow and click open the popup with true, hovering opens it with false.
                more.PreviewKeyDown += delegate(object o, KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Down) { ShowFocusAttachments(task, more, true); e.Handled = true; } };
                more.MouseEnter += delegate { ShowFocusAttachments(task, more, false); };
                // Leaving the button starts the delayed close rather than closing at once, so the
                // pointer can travel into the popup.
                more.MouseLeave += delegate { DelayFocusAttachmentsClose(); };
                stack.Children.Add(more);
            }
            return stack;
        }
        void DelayFocusAttachmentsClose() {
            // A pinned popup, or no popup at all, never starts the close timer.
            if (focusAttachmentsPopup == null || focusAttachmentsPinned) return;
            if (focusAttachmentsLeave == null) {
                // The 280 ms timer is created once and reused across calls.
                focusAttachmentsLeave = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
                // On tick the popup closes only if it is still unpinned and the pointer is over
                // neither the anchor nor the popup.
                focusAttachmentsLeave.Tick += delegate { focusAttachmentsLeave.Stop(); if (!focusAttachmentsPinned && focusAttachmentsAnchor != null && !focusAttachmentsAnchor.IsMouseOver && focusAttachmentsPopup != null && !focusAttachmentsPopup.IsMouseOver) CloseFocusAttachments(); };
            }
            focusAttachmentsLeave.Start();
        }
    }
}
