/*
 * Builds and drives the capture-review step that sits between typing a task in the quick box and
 * committing it, in a compact layout and an older legacy layout. BeginCaptureReview and
 * BeginFilesReview open the review, RefreshCaptureReview or RefreshLegacyCaptureReview redraw it
 * from the draft fields, and ConfirmCaptureReview or CancelCaptureReview close it. The draft lives
 * in shared fields such as quick.Text, capturePriority, captureDeadline and draftBudget, and the
 * review shows those fields rather than holding its own copy. The file also handles dragging a
 * task card, keeping the overview window inside a screen area, and the calculator and
 * tool-recommendation dialogs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Norvetra
{
    public partial class TasksPanel : PanelWindow
    {
        /// <summary>
        /// Lets a whole task card start a drag, except when the press begins on a text box, button,
        /// combo box or thumb inside it. The press point and an armed flag are kept in closure
        /// variables, so each card has its own pair.
        /// </summary>
        internal void AttachWholeTaskDrag(Border card, Todo task)
        {
            Point start = new Point();
            bool armed = false;
            // Passing true as the last argument means this handler also runs when a child control
            // has already handled the press, so the card's drag state is always updated.
            card.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((o, e) =>
            {
                DependencyObject node = e.OriginalSource as DependencyObject;
                bool interactive = false;
                // Walks up from the clicked element to the card. A node that is not a Visual, such
                // as text content inside a TextBlock, ends the walk and counts as not interactive.
                while (node != null && node != card)
                {
                    if (node is TextBox || node is Button || node is ComboBox || node is System.Windows.Controls.Primitives.Thumb) { interactive = true; break; }
                    node = node is Visual ? VisualTreeHelper.GetParent(node) : null;
                }
                armed = !interactive;
                start = e.GetPosition(card);
            }), true);
            // Releasing the button disarms the drag, so a later move with the button up cannot
            // start one.
            card.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((o, e) => { armed = false; }), true);
            card.PreviewMouseMove += (o, e) =>
            {
                if (!armed || e.LeftButton != MouseButtonState.Pressed || !TaskDragThreshold(start, e.GetPosition(card))) return;
                // Disarms before the drag because DoDragDrop blocks until the drop ends, and mouse
                // moves during it must not start a second drag.
                armed = false;
                Mouse.Capture(null);
                // The overviewLeave timer is stopped for the whole drag. The finally block
                // restarts it and clears the drop feedback even if the drag throws.
                overviewLeave.Stop();
                try { DragDrop.DoDragDrop(card, new DataObject(TaskDragFormat, task.Id), DragDropEffects.Move); }
                finally { ResetTaskDropFeedback(null); overviewLeave.Start(); }
                e.Handled = true;
            };
        }

        /// <summary>
        /// Opens the reminder-time popup for an existing task and writes the chosen time through
        /// SetDue.
        /// </summary>
        private void OpenOverviewTime(Todo task, FrameworkElement anchor)
        {
            DraftTimePopup = TimePopup(anchor, task.Due, d => SetDue(task, d), () => !SaveFailureVisible, "提醒时间");
            // Assumes the popup's child is a Border. The extra button is added only when that
            // Border holds a StackPanel, and it closes the popup before opening the full details
            // window.
            StackPanel panel = ((Border)DraftTimePopup.Child).Child as StackPanel;
            if (panel != null) panel.Children.Add(UI.Button("提醒与重复…", () => { DraftTimePopup.IsOpen = false; CreateTaskDetailsWindow(task).Show(); }));
            // The overviewLeave timer is restarted whenever this popup closes.
            DraftTimePopup.Closed += (o, e) => overviewLeave.Start();
        }
        internal bool CaptureReviewOpen { get { return captureReviewOpen; } }
        /// <summary>
        /// Builds the legacy review: a title, plan-time and deadline rows, a four-way importance
        /// row, a hint, and a back/confirm pair of buttons. It returns the panel wrapped in a
        /// surface.
        /// </summary>
        private FrameworkElement BuildLegacyCaptureReview()
        {
            StackPanel panel = new StackPanel();
            TextBlock title = UI.Text("补充时间与重要性（均选填）", 13);
            title.FontWeight = FontWeights.SemiBold;
            title.Margin = new Thickness(0);
            panel.Children.Add(title);
            // The plan-time button opens the shared draft-time popup. The deadline button opens
            // its own popup that writes captureDeadline and clears DraftTimePopup when it closes.
            reviewPlanTime = Small("", () => OpenDraftTime(reviewPlanTime));
            reviewDeadline = Small("", () =>
            {
                DraftTimePopup = TimePopup(reviewDeadline, captureDeadline, d => { captureDeadline = d; RefreshCaptureReview(); }, null, "截止时间");
                DraftTimePopup.Closed += (o, e) => DraftTimePopup = null;
            });
            panel.Children.Add(CaptureTimeRow("计划时间", reviewPlanTime));
            panel.Children.Add(CaptureTimeRow("截止时间", reviewDeadline));
            TextBlock priorityLabel = UI.Text("重要性", 12);
            priorityLabel.Margin = new Thickness(0, 8, 0, 4);
            panel.Children.Add(priorityLabel);
            Grid importance = new Grid();
            for (int column = 0; column < 4; column++) importance.ColumnDefinitions.Add(new ColumnDefinition());
            // Each importance option stores priority-1 in its Tag. Columns 0 to 3 map to values -1
            // to 2, where -1 means unmarked. RefreshLegacyCaptureReview reads this Tag to
            // highlight the chosen option.
            for (int priority = 0; priority < 4; priority++)
            {
                int value = priority - 1;
                Button option = Small(new[] {"未标记", "普通", "重要", "很重要"}[priority], () => { capturePriority = value; RefreshCaptureReview(); });
                option.Tag = value;
                option.Height = 26;
                option.Margin = new Thickness(1);
                option.Padding = new Thickness(2);
                Grid.SetColumn(option, priority);
                importance.Children.Add(option);
            }
            importance.Name = "ReviewImportance";
            panel.Children.Add(importance);
            TextBlock hint = UI.Text("可以不填写；确认后再创建这件事", 12);
            hint.Margin = new Thickness(0, 6, 0, 8);
            panel.Children.Add(hint);
            Grid buttons = new Grid { Margin = new Thickness(0) };
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            // Has two roles, which match the label set in RefreshLegacyCaptureReview. If a
            // priority, deadline or plan time is set, it goes back to editing. Otherwise it
            // confirms with skip set, adding the task with no extras.
            reviewBack = Small("暂不设置并添加", () => { if (capturePriority >= 0 || captureDeadline != DateTime.MinValue || PreviewTime.Due != DateTime.MinValue) CancelCaptureReview(); else ConfirmCaptureReview(true); });
            reviewBack.Height = 32; reviewBack.Margin = new Thickness(0, 0, 3, 0);
            Button save = Small("确认添加", () => ConfirmCaptureReview(false));
            save.Height = 32; save.Margin = new Thickness(3, 0, 0, 0); save.Background = OverviewMaterial.B("Green"); save.Foreground = Brushes.White;
            Grid.SetColumn(save, 1);
            buttons.Children.Add(reviewBack);
            buttons.Children.Add(save);
            panel.Children.Add(buttons);
            // Applies the theme font and colours to every button and text block. The confirm
            // button stays white on green, and the hint uses the muted colour.
            foreach (FrameworkElement child in ReviewElements(panel))
            {
                Button button = child as Button;
                if (button != null) { OverviewMaterial.Button(button); button.FontFamily = (FontFamily)OverviewMaterial.Tokens["Font"]; button.Foreground = button == save ? Brushes.White : OverviewMaterial.B("Ink"); }
                TextBlock text = child as TextBlock;
                if (text != null) { text.FontFamily = (FontFamily)OverviewMaterial.Tokens["Font"]; text.Foreground = OverviewMaterial.B(text == hint ? "Muted" : "Ink"); }
            }
            return OverviewMaterial.Surface(panel, OverviewMaterial.B("ControlSurface"), new Thickness(12, 8, 12, 8), 8);
        }
        /// <summary>
        /// One labelled row: a fixed 70-pixel label column, then the given button filling the rest,
        /// with its content left-aligned.
        /// </summary>
        private FrameworkElement CaptureTimeRow(string label, Button button)
        {
            Grid row = new Grid { Height = 30, Margin = new Thickness(0, 4, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            TextBlock text = UI.Text(label, 12);
            text.Margin = new Thickness(0);
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);
            button.Height = 30;
            button.Margin = new Thickness(0);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Background = OverviewMaterial.B("ControlSurface");
            Grid.SetColumn(button, 1);
            row.Children.Add(button);
            return row;
        }
        /// <summary>
        /// Redraws the legacy review from the draft fields. It does nothing until the review has
        /// been built (captureReview is null before that). Unset times show a placeholder, and set
        /// times use the M/d HH:mm format.
        /// </summary>
        private void RefreshLegacyCaptureReview()
        {
            if (captureReview == null) return;
            ParsedTime preview = PreviewTime;
            reviewPlanTime.Content = preview.Due == DateTime.MinValue ? "未设置 · 点击填写" : preview.Due.ToString("M/d HH:mm");
            reviewDeadline.Content = captureDeadline == DateTime.MinValue ? "未设置 · 点击填写" : captureDeadline.ToString("M/d HH:mm");
            reviewBack.Content = capturePriority >= 0 || captureDeadline != DateTime.MinValue || preview.Due != DateTime.MinValue ? "返回修改" : "暂不设置并添加";
            StackPanel panel = FindReviewBody(captureReview);
            if (panel != null)
            {
                // Finds the importance grid by the name given when it was built. An option is
                // highlighted only when its Tag equals capturePriority and the priority is at
                // least 0, so unmarked is never shown as selected.
                Grid importance = panel.Children.OfType<Grid>().FirstOrDefault(g => g.Name == "ReviewImportance");
                if (importance != null) foreach (Button option in importance.Children)
                {
                    bool selected = (int)option.Tag == capturePriority && capturePriority >= 0;
                    option.Background = OverviewMaterial.B(selected ? "Green" : "ControlSurface");
                    option.Foreground = selected ? Brushes.White : OverviewMaterial.B("Ink");
                }
            }
        }
        /// <summary>
        /// Depth-first search that returns the first StackPanel found, checking the node itself
        /// before its visual children, or null if there is none.
        /// </summary>
        private static StackPanel FindReviewBody(DependencyObject node)
        {
            StackPanel panel = node as StackPanel;
            if (panel != null) return panel;
            for (int child = 0; child < VisualTreeHelper.GetChildrenCount(node); child++)
            {
                StackPanel found = FindReviewBody(VisualTreeHelper.GetChild(node, child));
                if (found != null) return found;
            }
            return null;
        }
        /// <summary>
        /// Opens the review for the text in the quick box. It does nothing when that text is empty
        /// or whitespace.
        /// </summary>
        private void BeginCaptureReview()
        {
            if (string.IsNullOrWhiteSpace(quick.Text)) return;
            // The focus and expanded state are saved only on the first open. A repeat call while
            // the review is open would otherwise save overviewFocus after the next line has
            // already set it to false.
            if (!captureReviewOpen) { reviewReturnFocus = overviewFocus; reviewReturnExpanded = overviewExpanded; }
            captureReviewOpen = true;
            overviewFocus = false;
            overviewHover.Stop();
            overviewLeave.Stop();
            // Stops both hover timers, redraws the review and then syncs the presentation, so the
            // first frame already shows current draft values.
            RefreshCaptureReview();
            SyncOverviewPresentation();
        }
        /// <summary>
        /// When a task is being edited, this closes the full editor and leaves the review state as
        /// it is. Otherwise it restores the focus and expanded state saved by BeginCaptureReview,
        /// closes any open time popup and puts focus back in the quick box.
        /// </summary>
        private void CancelCaptureReview()
        {
            if (editingTask != null) { CloseFullTaskEditor(); return; }
            captureReviewOpen = false;
            overviewFocus = reviewReturnFocus;
            overviewExpanded = reviewReturnExpanded;
            if (DraftTimePopup != null) DraftTimePopup.IsOpen = false;
            SyncOverviewPresentation();
            quick.Focus();
        }
        /// <summary>
        /// Starts a review for dropped files. Before the overview is ready it creates the tasks
        /// directly instead. Paths that StorageEngine.Exists rejects are removed, duplicates are
        /// removed ignoring case, and an empty result ends the call.
        /// </summary>
        internal void BeginFilesReview(string[] paths, bool today = false)
        {
            if (!overviewReady) { CreateFromFiles(paths, today); return; }
            reviewFiles = paths.Where(StorageEngine.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (reviewFiles.Length == 0) return;
            reviewJoinToday = today;
            // Fills in a default title only when the quick box is empty. With one file it uses
            // that file name, and with three files the text includes the count, as in "处理这 3 份资料".
            if (string.IsNullOrWhiteSpace(quick.Text)) quick.Text = reviewFiles.Length == 1 ? "处理 " + Path.GetFileName(reviewFiles[0]) : "处理这 " + reviewFiles.Length + " 份资料";
            BeginCaptureReview();
        }
        /// <summary>
        /// Commits the draft only while the review is open, no submit is in progress and the text
        /// is not blank. With skip set, it first clears the time, deadline and priority and marks
        /// the time as manual and ignored, so CommitQuickAdd adds a bare task.
        /// </summary>
        private void ConfirmCaptureReview(bool skip)
        {
            if (!captureReviewOpen || submitting || string.IsNullOrWhiteSpace(quick.Text)) return;
            if (skip) { manualTime = ignoredTime = true; draftDue = DateTime.MinValue; captureDeadline = DateTime.MinValue; capturePriority = -1; }
            CommitQuickAdd();
        }
        /// <summary>
        /// Moves the overview window so its visible card follows the point (x, y). The window
        /// extends 12 pixels past the card on each side, which is why 12 is added to the point and
        /// 24 is taken from the size.
        /// </summary>
        internal bool MoveOverviewWithoutSession(double x, double y, Rect area, bool free)
        {
            if (!overviewReady) return false;
            Size size = new Size(Width - 24, Height - 24);
            // In free mode the card is clamped into the area. Example: x=100, an area from 0 to
            // 800 and a window 324 wide give a card width of 300 and card left = max(0, min(112,
            // 500)) = 112, so Left = 100. Otherwise Model.Snap aligns the card against other
            // visible panels, excluding this one and the toolbar.
            Point point = free
                ? new Point(Math.Max(area.Left, Math.Min(x + 12, area.Right - size.Width)), Math.Max(area.Top, Math.Min(y + 12, area.Bottom - size.Height)))
                : Model.Snap(x + 12, y + 12, size.Width, size.Height, area, App.Panels.Where(p => p != this && p.Place.Visible && p.Key != "toolbar").Select(DesktopApp.CardBounds), 12);
            Left = point.X - 12; Top = point.Y - 12;
            return true;
        }
        /// <summary>
        /// Shrinks the window to fit inside bounds plus its 12-pixel margin, then clamps its
        /// position. Example: bounds from 0 to 1000, Width 324 and Left 900 give min(900, 688) =
        /// 688, and max(-12, 688) leaves 688.
        /// </summary>
        internal bool ClampOverview(Rect bounds)
        {
            if (!overviewReady) return false;
            Width = Math.Min(Width, bounds.Width + 24); Height = Math.Min(Height, bounds.Height + 24);
            Left = Math.Max(bounds.Left - 12, Math.Min(Left, bounds.Right - Width + 12));
            Top = Math.Max(bounds.Top - 12, Math.Min(Top, bounds.Bottom - Height + 12));
            return true;
        }
        /// <summary>
        /// Builds the current review: an editable title with an importance menu, two optional time
        /// fields, a host panel for tool recommendations, a create button and a back link.
        /// </summary>
        private FrameworkElement BuildCaptureReview()
        {
            StackPanel panel = new StackPanel();
            Grid header = new Grid { Height = 36 };
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            reviewTitle = UI.Input(quick.Text);
            OverviewMaterial.Input(reviewTitle);
            reviewTitle.FontFamily = (FontFamily)OverviewMaterial.Tokens["Font"]; reviewTitle.FontSize = 15;
            reviewTitle.FontWeight = FontWeights.SemiBold; reviewTitle.Foreground = OverviewMaterial.B("Ink");
            reviewTitle.Background = Brushes.Transparent; reviewTitle.Margin = new Thickness(0); reviewTitle.Padding = new Thickness(0);
            // Edits in the title box are copied into the quick box. The syncingReviewTitle guard
            // skips this copy while RefreshCaptureReview writes quick.Text into the title, so the
            // two boxes do not echo each other.
            reviewTitle.TextChanged += (o, e) => { if (syncingReviewTitle) return; quick.Text = reviewTitle.Text; };
            // Escape closes the review. Return is marked handled so it goes no further than this
            // box.
            reviewTitle.PreviewKeyDown += (o, e) => { if (e.Key == System.Windows.Input.Key.Escape) { CancelCaptureReview(); e.Handled = true; } if (e.Key == System.Windows.Input.Key.Return) e.Handled = true; };
            header.Children.Add(reviewTitle);
            reviewImportance = Small("未标记 ▾", () =>
            {
                ContextMenu menu = new ContextMenu();
                // The menu offers values 0 to 2, taking labels 1 to 3 of the four-label list.
                // Picking one sets priorityManual, which stops RefreshCaptureReview from
                // recomputing the priority from the text.
                for (int i = 0; i < 3; i++)
                {
                    int selectedValue = i;
                    MenuItem item = new MenuItem { Header = new[] { "未标记", "普通", "重要", "很重要" }[i + 1], IsCheckable = true, IsChecked = capturePriority == i };
                    item.Click += (o, e) => { capturePriority = selectedValue; priorityManual = true; RefreshCaptureReview(); };
                    menu.Items.Add(item);
                }
                // The menu is rebuilt on every click, so its check marks always match the current
                // capturePriority.
                reviewImportance.ContextMenu = menu; menu.PlacementTarget = reviewImportance; menu.IsOpen = true;
            });
            reviewImportance.Height = 26; reviewImportance.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(reviewImportance, 1); header.Children.Add(reviewImportance);
            panel.Children.Add(OverviewMaterial.Surface(header, OverviewMaterial.B("ControlSurface"), new Thickness(8, 0, 8, 0), 8));
            reviewPlanTime = Small("", () => OpenDraftTime(reviewPlanTime));
            reviewDeadline = Small("", () => DraftTimePopup = TimePopup(reviewDeadline, captureDeadline, d => { captureDeadline = d; RefreshCaptureReview(); }, null, "截止时间"));
            panel.Children.Add(ReviewTimeField("计划时间（选填）", reviewPlanTime));
            panel.Children.Add(ReviewTimeField("截止时间（选填）", reviewDeadline));
            // An empty panel that RefreshReviewRecommendations is expected to fill.
            reviewTools = new StackPanel();
            panel.Children.Add(reviewTools);
            Button create = Small("创建待办", () => ConfirmCaptureReview(false)); create.Name = "ConfirmCreate";
            create.Height = 34; create.Margin = new Thickness(0, 4, 0, 8); create.Background = OverviewMaterial.B("Green"); create.Foreground = Brushes.White;
            panel.Children.Add(create);
            reviewBack = Small("返回修改", CancelCaptureReview);
            reviewBack.Background = Brushes.Transparent;
            reviewBack.Height = 24;
            reviewBack.Margin = new Thickness(0, 0, 0, 16);
            panel.Children.Add(reviewBack);
            return panel;
        }
        /// <summary>
        /// A titled field: a label above a 32-pixel button that fills the width and has
        /// left-aligned content.
        /// </summary>
        private FrameworkElement ReviewTimeField(string title, Button button)
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            TextBlock label = UI.Text(title, 12);
            label.Foreground = OverviewMaterial.B("Ink");
            label.FontFamily = (FontFamily)OverviewMaterial.Tokens["Font"];
            panel.Children.Add(label);
            button.Height = 32;
            button.Margin = new Thickness(0, 4, 0, 0);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            OverviewMaterial.Button(button); button.Foreground = OverviewMaterial.B("Ink");
            button.Background = OverviewMaterial.B("ControlSurface");
            panel.Children.Add(button);
            return panel;
        }
        /// <summary>
        /// Redraws the current review. It does nothing while a task is being edited or before the
        /// review has been built.
        /// </summary>
        private void RefreshCaptureReview()
        {
            if (editingTask != null) return;
            if (reviewTitle == null) return;
            syncingReviewTitle = true;
            try { if (reviewTitle.Text != quick.Text) reviewTitle.Text = quick.Text; }
            finally { syncingReviewTitle = false; }
            // Until the user picks an importance, the priority follows TaskToolRules.Importance of
            // the draft text. The label index is capturePriority+1, so -1 shows as unmarked and 2
            // shows as the last label.
            if (!priorityManual) capturePriority = TaskToolRules.Importance(quick.Text);
            reviewImportance.Content = WidgetIcons.Label("down", new[] {"未标记", "普通", "重要", "很重要"}[capturePriority + 1]);
            reviewImportance.Background = OverviewMaterial.B(capturePriority >= 1 ? "Green" : "ControlSurface");
            reviewImportance.Foreground = capturePriority >= 1 ? Brushes.White : OverviewMaterial.B("Ink"); reviewImportance.ToolTip = "修改重要性";
            ParsedTime preview = PreviewTime;
            // An all-day plan time shows only M/d with a note that no time of day is set. A timed
            // plan shows M/d HH:mm, and no time shows a placeholder.
            reviewPlanTime.Content = preview.Due == DateTime.MinValue ? "暂不设置" : preview.AllDay ? preview.Due.ToString("M/d") + " · 日期，未定时刻" : preview.Due.ToString("M/d HH:mm");
            reviewDeadline.Content = captureDeadline == DateTime.MinValue ? "暂不设置" : captureDeadline.ToString("M/d HH:mm");
            RefreshReviewRecommendations();
        }
        /// <summary>
        /// A small informational dialog for a tool that cannot act yet. The timer case asks the
        /// user to create the task first, and other tools show a pending notice with the task
        /// title.
        /// </summary>
        internal Window CreateToolPending(string tool, string title)
        {
            Window win = UI.Dialog(tool == "计时" ? "先创建待办" : tool + " · 待完成", 340);
            StackPanel panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(UI.Text(title, 15));
            panel.Children.Add(UI.Text(tool == "计时" ? "创建待办后，在正在做页面开始计时。" : tool + "组件接入待完成。本版仅用于评估推荐是否合适。", 12));
            panel.Children.Add(UI.Button("关闭", () => win.Close()));
            win.Content = panel; return win;
        }
        /// <summary>
        /// Text for a recommended tool's action button. A calculator with a budget shows the result
        /// with up to eight decimals and no trailing zeros, plus the unit when it has one; for
        /// example, 12.5 and a unit give "计算预算 12.5" followed by the unit. Unrecognised tools fall
        /// through to the timer label.
        /// </summary>
        private string ToolLabel(string tool, TaskBudget budget)
        {
            if (tool == "计算器") return budget == null ? "计算器" : "计算预算 " + budget.Result.ToString("0.########", CultureInfo.InvariantCulture) + (budget.Unit.Length == 0 ? "" : " " + budget.Unit);
            if (tool == "地图") return "查看路线与天气";
            if (tool == "天气") return "查看天气";
            if (tool == "AI") return "帮我列提纲";
            if (tool == "资料") return "添加工作文件";
            return "开始计时";
        }
        /// <summary>
        /// Calculator dialog that saves a budget to the draft, to a given task, or in independent
        /// mode to a task chosen from a list.
        /// </summary>
        internal Window LegacyCreateBudgetWindow(Todo task = null, bool independent = false)
        {
            // The draft revision is captured now, so a save after the draft has changed does not
            // overwrite draftBudget.
            long revision = captureDraftRevision;
            string context = independent ? "独立计算" : task == null ? quick.Text : task.Text;
            TaskBudget parsed; TaskToolRules.Budget(context, out parsed);
            TaskBudget existing = independent ? null : task == null ? draftBudget : PlanInfo(task).Budget;
            // An existing budget takes precedence over one parsed from the context text. The
            // parsed one only prefills the fields.
            TaskBudget budget = existing ?? parsed;
            Window win = UI.Dialog("计算器", 314);
            StackPanel panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(UI.Text(independent ? "独立计算" : task == null ? "关联草稿：" + context : "关联任务：" + context, 12));
            TextBox expression = UI.Input(budget == null ? "" : budget.Expression);
            expression.ToolTip = "支持四则、小数、括号；10%为0.1";
            panel.Children.Add(expression);
            // A snapshot of tasks that are neither deleted nor done. Combo index 0 means calculate
            // only, and index i maps to targets[i-1].
            List<Todo> targets = App.State.Tasks.Where(t => !t.Deleted && !t.Done).ToList();
            ComboBox chooseTask = new ComboBox { ItemsSource = new[] { "仅计算，不保存到任务" }.Concat(targets.Select(t => t.Text)).ToArray(), SelectedIndex = 0 };
            if (independent) panel.Children.Add(chooseTask);
            TextBlock result = UI.Text("", 16);
            panel.Children.Add(result);
            TextBox unit = UI.Input(budget == null ? "" : budget.Unit);
            unit.ToolTip = "单位（选填，例如元、小时）";
            panel.Children.Add(unit);
            UniformGrid calculator = new UniformGrid { Columns = 4 };
            // The keypad turns the ×, ÷ and − keys into *, / and -. The percent key appends /100,
            // clear empties the box, backspace removes one character, and the caret is then moved
            // to the end.
            foreach (string key in new[] {"清除", "退格", "%", "÷", "7", "8", "9", "×", "4", "5", "6", "−", "1", "2", "3", "+", "(", "0", ".", ")"})
            { string tokenText = key; calculator.Children.Add(UI.Button(tokenText, () => { if (tokenText == "清除") expression.Text = ""; else if (tokenText == "退格") { if (expression.Text.Length > 0) expression.Text = expression.Text.Substring(0, expression.Text.Length - 1); } else if (tokenText == "%") expression.Text += "/100"; else expression.Text += tokenText.Replace("×", "*").Replace("÷", "/").Replace("−", "-"); expression.CaretIndex = expression.Text.Length; })); }
            panel.Children.Add(calculator);
            double? calculated = null;
            // Recomputes the result line and stores the value in calculated. Empty input shows a
            // prompt in the muted colour, and an expression that fails to parse shows a
            // could-not-calculate message.
            Action evaluate = () =>
            {
                if (expression.Text.Trim().Length == 0) { result.Text = "输入一个算式"; result.Foreground = OverviewMaterial.B("Muted"); return; }
                double value; result.Text = TaskToolRules.TryCalculate(expression.Text, out value) ? (calculated = value).Value.ToString("0.########", CultureInfo.InvariantCulture) + (unit.Text.Trim().Length == 0 ? "" : " " + unit.Text.Trim()) : "暂时无法计算"; result.Foreground = OverviewMaterial.B("Ink");
            };
            expression.TextChanged += (o, e) => evaluate(); unit.TextChanged += (o, e) => evaluate();
            panel.Children.Add(UI.Button("计算", evaluate));
            panel.Children.Add(UI.Primary(independent ? "保存到所选任务" : task == null ? "保存到待办草稿" : "保存到这件事", () =>
            {
                double value; string expr = expression.Text.Trim();
                // Shows the result again if it is stale or differs from a fresh calculation by
                // more than 1e-7. The save then stops if the expression is empty or still fails to
                // parse.
                if (!TaskToolRules.TryCalculate(expr, out value) || calculated == null || Math.Abs(calculated.Value - value) > 0.0000001) evaluate();
                if (expr.Length == 0 || !TaskToolRules.TryCalculate(expr, out value)) return;
                bool saveToTask = !independent || chooseTask.SelectedIndex > 0;
                // A budget is saved through TaskToolRules.SaveBudget only when it goes to a task.
                // If that returns null, the dialog closes without applying anything. A
                // calculate-only result is built locally with the value cast to decimal.
                TaskBudget saved = saveToTask ? TaskToolRules.SaveBudget(expr, value, unit.Text.Trim()) : null;
                if (saveToTask && saved == null) { win.Close(); return; }
                if (saved == null) saved = new TaskBudget { Expression = expr, Result = (decimal)value, Unit = unit.Text.Trim() };
                if (task != null) ApplyBudgetToTask(task, saved);
                if (!independent && task == null && revision == captureDraftRevision) { draftBudget = saved; RevalidateCaptureSourceAfterToolSave(); }
                if (independent && chooseTask.SelectedIndex > 0) { Todo target = targets[chooseTask.SelectedIndex - 1]; ApplyBudgetToTask(target, saved); }
                win.Close();
            }));
            panel.Children.Add(UI.Button("取消", () => win.Close()));
            win.Content = panel; evaluate(); return win;
        }
        /// <summary>
        /// Calculator, map, weather and AI open as app services, with the draft text passed when
        /// there is no task. Attachments open a picker. A timer for a task starts the task's plan
        /// if needed and begins the timer only once that task is the active plan.
        /// </summary>
        private void OpenRecommendedTool(string tool, Todo task = null)
        {
            if (tool == "计算器" || tool == "地图" || tool == "天气" || tool == "AI") { App.OpenService(tool, task, task == null ? quick.Text : null); return; }
            if (tool == "计算器") PresentTaskTool(CreateBudgetWindow(task, false));
            else if (tool == "资料") PresentTaskTool(CreateTaskAttachmentPicker(task));
            else if (tool == "计时" && task != null) { if (task.Id != activePlanId) StartPlan(task); if (activePlanId == task.Id) BeginOptionalTimer(false); }
            else PresentTaskTool(tool == "计时" ? CreateToolPending(tool, task == null ? quick.Text : task.Text) : CreateExternalToolWindow(tool, task, false));
        }
        /// <summary>
        /// A horizontal icon-and-text label. The icon key is chosen by tool name, and any unlisted
        /// tool gets the generic open icon.
        /// </summary>
        private FrameworkElement ToolActionLabel(string tool, string label)
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(OverviewVisual.Icon(tool == "资料" ? "attach" : tool == "计时" ? "clock" : tool == "计算器" ? "calculator" : tool == "AI" ? "bolt" : "open", 16, null));
            TextBlock text = UI.Text(label, 12);
            text.Margin = new Thickness(0);
            text.Foreground = OverviewMaterial.B("Ink");
            panel.Children.Add(text);
            return panel;
        }
    }
}
