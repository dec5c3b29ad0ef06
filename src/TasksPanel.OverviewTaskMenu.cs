/*
 * Shows a task's extra materials in a popup, builds the overview header, gives each task a context
 * menu and opens a details editor that writes the edits back to the task. The materials popup
 * keeps its state in the shared focusAttachments* fields. It opens on hover or pinned, and it
 * closes on Escape, on a delayed mouse leave, when the app is deactivated, when another window
 * comes to the foreground, or on a mouse press outside both the popup and its anchor. A 60 ms
 * DispatcherTimer polls for the last two. The details dialog takes a revision string when it opens
 * and refuses to save if the task has changed since then.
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

namespace Norvetra
{
public partial class TasksPanel : PanelWindow
{
    /// <summary>
    /// Opens or reuses the materials popup for a task, placed beside the panel and level with the
    /// anchor element; a hover call passes pinned false, a click passes true.
    /// </summary>
    void ShowFocusAttachments(Todo task, FrameworkElement anchor, bool pinned)
    {
        if(!overviewExpanded || task.Deleted) return;
        // Cancels a pending delayed close so that hovering back in keeps the current popup open.
        if(focusAttachmentsLeave != null) focusAttachmentsLeave.Stop();
        // The same task's popup is already open, so it is reused; a later hover never unpins it,
        // and only a pinned call changes its state.
        if(focusAttachmentsPopup != null && focusAttachmentsPopup.IsOpen
            && focusAttachmentsTask == task.Id)
        {
            if(pinned) SetFocusAttachmentsPinned(true);
            return;
        }
        // Any previous popup is closed before the fields below are pointed at the new task and
        // anchor.
        CloseFocusAttachments();
        focusAttachmentsTask = task.Id;
        focusAttachmentsPinned = pinned;
        focusAttachmentsAnchor = anchor;
        var panel = new StackPanel{ Margin=new Thickness(12)};
        var heading = new DockPanel();
        var pin = Small("", delegate{ SetFocusAttachmentsPinned(!focusAttachmentsPinned); });
        focusAttachmentsPin = pin; pin.Name = "FocusAttachmentsPin";
        pin.Content = OverviewVisual.Icon("pin", 16);
        pin.ToolTip = "保持 / 取消保持清单";
        // Runs only after focusAttachmentsPin is set, so the button gets its pinned background and
        // a state-specific tooltip that replaces the one just assigned.
        SetFocusAttachmentsPinned(pinned);
        DockPanel.SetDock(pin, Dock.Right);
        heading.Children.Add(pin);
        // The count is the number of distinct asset ids minus the two shown elsewhere, floored at
        // zero; 5 distinct ids give 3 and 1 id gives 0.
        heading.Children.Add(UI.Text("其余资料 · " + Math.Max(0,
            task.AssetIds.Distinct().Count() - 2) + " 项", 14));
        panel.Children.Add(heading);
        var stack = new StackPanel();
        foreach(string id in App.OrderedMaterialIds(task).Skip(2))
            stack.Children.Add(FocusAttachmentRow(task, id, true));
        // The list height is the panel area's height minus 130, clamped to 72..300; a height of
        // 400 gives 270 and a height of 150 gives 72.
        var scroll = new ScrollViewer{ Name="FocusAttachmentsList", Content=stack,
            MaxHeight = Math.Max(72, Math.Min(300, App.PanelArea(this).Height - 130)),
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,
            Style=OverviewMaterial.ScrollStyle };
        panel.Children.Add(scroll);
        var border = new Border{ Width=320, Background=UI.ControlSurface, CornerRadius=new CornerRadius(12),
            BorderBrush=OverviewMaterial.B("BorderBrush"), BorderThickness=new Thickness(1), Child=panel };
        border.MouseEnter += delegate{ if(focusAttachmentsLeave != null) focusAttachmentsLeave.Stop(); };
        border.MouseLeave += delegate{ DelayFocusAttachmentsClose(); };
        // Escape closes the popup and is marked handled so it does not reach other key handlers.
        border.PreviewKeyDown += delegate(object o, KeyEventArgs e){
            if(e.Key == System.Windows.Input.Key.Escape){ CloseFocusAttachments(); e.Handled=true; }};
        // Both placements are relative to the panel window: first 4 px to its right, then 4 px to
        // its left. WPF uses the first one that fits on screen, and the vertical offset is the
        // anchor's top inside the window.
        focusAttachmentsPopup = new Popup{ PlacementTarget=this, Placement=PlacementMode.Custom,
            AllowsTransparency=true, StaysOpen=true, Child=border,
            CustomPopupPlacementCallback=delegate(Size popupSize, Size targetSize, Point offset){
                Point origin = anchor.TranslatePoint(new Point(0, 0), this);
                double y = origin.Y;
                return new[]{
                    new CustomPopupPlacement(new Point(targetSize.Width+4, y), PopupPrimaryAxis.Vertical),
                    new CustomPopupPlacement(new Point(-popupSize.Width-4, y), PopupPrimaryAxis.Vertical)};
            }};
        // Captures this popup so its handlers act only while it is still the current one, and
        // cannot stop the monitor or unpin a popup that replaced it.
        Popup openedPopup = focusAttachmentsPopup;
        focusAttachmentsPopup.Closed += delegate{
            if(!ReferenceEquals(focusAttachmentsPopup, openedPopup)) return;
            if(focusAttachmentsLeave != null) focusAttachmentsLeave.Stop();
            focusAttachmentsPinned=false;
            if(focusAttachmentsMonitor != null) focusAttachmentsMonitor.Stop();
        };
        focusAttachmentsPopup.Opened += delegate{
            if(ReferenceEquals(focusAttachmentsPopup, openedPopup)) StartFocusAttachmentsMonitor();
        };
        focusAttachmentsPopup.IsOpen = true;
        // Started both here and from Opened; StartFocusAttachmentsMonitor returns early while the
        // popup is not yet open and reuses one timer.
        StartFocusAttachmentsMonitor();
    }

    /// <summary>
    /// Stores the flag even when no pin button exists yet, and restyles the button only when it
    /// does.
    /// </summary>
    void SetFocusAttachmentsPinned(bool pinned)
    {
        focusAttachmentsPinned=pinned;
        if(focusAttachmentsPin==null) return;
        focusAttachmentsPin.Background = pinned ? OverviewVisual.BlueSurface : Brushes.Transparent;
        focusAttachmentsPin.ToolTip = pinned ? "取消保持清单" : "保持清单";
    }

    /// <summary>
    /// Stops both timers and unpins; the popup object stays in the field, so later checks see
    /// IsOpen false rather than null.
    /// </summary>
    void CloseFocusAttachments()
    {
        if(focusAttachmentsMonitor != null) focusAttachmentsMonitor.Stop();
        if(focusAttachmentsLeave != null) focusAttachmentsLeave.Stop();
        if(focusAttachmentsPopup != null) focusAttachmentsPopup.IsOpen=false;
        focusAttachmentsPinned=false;
    }

    /// <summary>
    /// Sets up the close triggers that WPF does not supply for a StaysOpen popup, then starts
    /// polling.
    /// </summary>
    void StartFocusAttachmentsMonitor()
    {
        // The flag makes sure the App.Deactivated handler is added only once per panel, however
        // many times popups open.
        if(!focusAttachmentsDeactivationRegistered)
        {
            focusAttachmentsDeactivationRegistered=true;
            App.Deactivated += delegate{ CloseFocusAttachments(); };
        }
        if(focusAttachmentsPopup == null || !focusAttachmentsPopup.IsOpen) return;
        var source = PresentationSource.FromVisual(focusAttachmentsPopup.Child) as System.Windows.Interop.HwndSource;
        // Passes the popup's own native window handle to AttachmentZOrder with fixed arguments.
        if(source != null) AttachmentZOrder(source.Handle, new IntPtr(-2), 0, 0, 0, 0, 0x0013);
        // Baselines the current foreground window and button state, so the first tick neither
        // closes on the window already in front nor treats a button held down now as a new press.
        focusAttachmentsForeground = AttachmentForeground();
        focusAttachmentsPressed = (AttachmentMouseState(0x01) & 0x8000) != 0;
        if(focusAttachmentsMonitor == null)
        {
            // The timer is created once and reused for every later popup; it stops itself once the
            // popup is closed.
            focusAttachmentsMonitor = new DispatcherTimer{ Interval=TimeSpan.FromMilliseconds(60) };
            focusAttachmentsMonitor.Tick += delegate{
                if(focusAttachmentsPopup == null || !focusAttachmentsPopup.IsOpen)
                { focusAttachmentsMonitor.Stop(); return; }
                ProcessAttachmentForeground(AttachmentForeground());
                // The foreground check may have just closed the popup, and the press check is then
                // skipped.
                if(!focusAttachmentsPopup.IsOpen) return;
                bool pressed = (AttachmentMouseState(0x01) & 0x8000) != 0;
                AttachmentPoint point;
                // Only a change from released to pressed counts, and only when the cursor position
                // can be read; holding the button down does not close repeatedly.
                if(pressed && !focusAttachmentsPressed && AttachmentCursor(out point))
                    ProcessAttachmentPointerPress(new Point(point.X, point.Y));
                focusAttachmentsPressed=pressed;
            };
        }
        focusAttachmentsMonitor.Start();
    }

    /// <summary>
    /// Closes the popup when a different window becomes foreground, the panel window included; a
    /// zero handle or an unchanged foreground is ignored.
    /// </summary>
    internal void ProcessAttachmentForeground(IntPtr foreground)
    {
        if(focusAttachmentsPopup == null || !focusAttachmentsPopup.IsOpen
            || foreground == IntPtr.Zero || foreground == focusAttachmentsForeground) return;
        focusAttachmentsForeground=foreground;
        var source = PresentationSource.FromVisual(focusAttachmentsPopup.Child) as System.Windows.Interop.HwndSource;
        // A foreground that is the popup's own window, for example after clicking inside it, keeps
        // it open.
        if(source == null || foreground != source.Handle) CloseFocusAttachments();
    }

    /// <summary>
    /// Closes the popup on a press outside both it and its anchor; a press inside either one keeps
    /// it open, with the edges counted as inside.
    /// </summary>
    internal void ProcessAttachmentPointerPress(Point screen)
    {
        if(focusAttachmentsPopup == null || !focusAttachmentsPopup.IsOpen) return;
        var popup = focusAttachmentsPopup.Child as FrameworkElement;
        // PointFromScreen throws for an element that is not connected to a presentation source, so
        // that case returns without closing.
        if(popup == null || PresentationSource.FromVisual(popup) == null) return;
        Point inPopup = popup.PointFromScreen(screen);
        if(inPopup.X>=0 && inPopup.Y>=0 && inPopup.X<=popup.ActualWidth && inPopup.Y<=popup.ActualHeight) return;
        if(focusAttachmentsAnchor != null && PresentationSource.FromVisual(focusAttachmentsAnchor) != null)
        {
            Point inAnchor = focusAttachmentsAnchor.PointFromScreen(screen);
            if(inAnchor.X>=0 && inAnchor.Y>=0 && inAnchor.X<=focusAttachmentsAnchor.ActualWidth
                && inAnchor.Y<=focusAttachmentsAnchor.ActualHeight) return;
        }
        CloseFocusAttachments();
    }

    /// <summary>
    /// Hides the normal header and moves the pin, switch and filter buttons into a new docked
    /// header for overview mode.
    /// </summary>
    void BuildOverviewHeader()
    {
        overviewHeader = new DockPanel{LastChildFill=true};
        // Collapses every existing header child before overviewHeader is added, so the new header
        // is the one shown.
        foreach(UIElement child in Header.Children) child.Visibility=System.Windows.Visibility.Collapsed;

        overviewMore = Small("⋯", delegate{ SettingsMenu(); });
        overviewMore.Width=24; overviewMore.FontSize=18;
        overviewMore.Background=Brushes.Transparent; overviewMore.Padding=new Thickness(0);
        overviewMore.ToolTip="更多操作与设置";
        overviewMore.Visibility=Visibility.Collapsed;
        DockPanel.SetDock(overviewMore, Dock.Right);
        // Right-docked children stack from the right edge in the order they are added: more, pin,
        // switch, then filter; the title fills whatever space is left.
        overviewHeader.Children.Add(overviewMore);
        // A WPF element can have only one logical parent, so each button is removed from Header
        // before it is added to overviewHeader.
        Header.Children.Remove(overviewPin);
        Header.Children.Remove(overviewSwitch);
        var pinIcon = OverviewVisual.Icon("pin", 17);
        pinIcon.Margin=new Thickness(0);
        overviewPin.Content=pinIcon;
        overviewPin.Width=25; overviewPin.Padding=new Thickness(2);
        DockPanel.SetDock(overviewPin, Dock.Right);
        overviewHeader.Children.Add(overviewPin);
        overviewSwitch.Content=OverviewVisual.Label("focus", "回到焦点", 11);
        overviewSwitch.Padding=new Thickness(6,4,6,4);
        overviewSwitch.Background=SoftSurface(130);
        DockPanel.SetDock(overviewSwitch, Dock.Right);
        overviewHeader.Children.Add(overviewSwitch);
        Header.Children.Remove(filterButton);
        filterButton.Name="PlanScope";
        filterButton.Width=62;
        filterButton.Padding=new Thickness(2);
        filterButton.ToolTip="计划范围";
        DockPanel.SetDock(filterButton, Dock.Right);
        overviewHeader.Children.Add(filterButton);

        var title = new StackPanel{ Orientation=Orientation.Horizontal, VerticalAlignment=VerticalAlignment.Center};
        title.Children.Add(OverviewVisual.Icon("calendar", 18));
        overviewTitle = new TextBlock{ Text="今天的计划", FontSize=16, FontWeight=FontWeights.SemiBold,
            Foreground=OverviewVisual.Navy, VerticalAlignment=VerticalAlignment.Center};
        title.Children.Add(overviewTitle);
        overviewHeader.Children.Add(title);
        Header.Children.Add(overviewHeader);
        overviewHeader.ContextMenu=BuildFocusedMenu();
        // Marking the opening as handled keeps the assigned menu from showing, and
        // OpenTaskToolsMenu opens instead.
        overviewHeader.ContextMenuOpening += delegate(object o, ContextMenuEventArgs args){
            args.Handled=true; OpenTaskToolsMenu();
        };
    }

    /// <summary>
    /// A deleted task gets only a restore item; other tasks get details, restore items for any
    /// cancelled reminders, complete or reopen, split when allowed, and remove.
    /// </summary>
    internal ContextMenu BuildOverviewTaskMenu(Todo task)
    {
        var menu = new ContextMenu();
        if(task.Deleted)
        {
            var restore = new MenuItem{Header="恢复事项"};
            restore.Click += delegate{ RestoreTask(task); };
            menu.Items.Add(restore);
            return menu;
        }
        var details = new MenuItem { Header = "事项详情" };
        details.Click += delegate { CreateOverviewTaskDetails(task).Show(); };
        menu.Items.Add(details);
        PlanDetail info = PlanInfo(task);
        // Kind 1 is the plan reminder and kind 2 the deadline reminder; a restore item appears
        // only for a kind that is currently cancelled.
        foreach(int kind in new[]{ 1, 2 })
        {
            if(kind==1 && !info.PlanReminderCancelled) continue;
            if(kind==2 && !info.DeadlineReminderCancelled) continue;
            var restore = new MenuItem { Header=(kind==1?"恢复计划提醒":"恢复截止提醒"), Name=(kind==1 ? "RestorePlanAlarm" : "RestoreDeadlineAlarm") };
            restore.Click += delegate { SetAlarmCancelled(task, kind, false); };
            menu.Items.Add(restore);
        }
        var complete = new MenuItem { Header = task.Done ? "恢复未完成" : "完成事项" };
        complete.Click += delegate
        {
            // Completing the active plan task goes through CompleteFocusedTask; every other click
            // toggles Done.
            if(task.Id==activePlanId && !task.Done) CompleteFocusedTask(task);
            else SetDone(task, !task.Done);
        };
        menu.Items.Add(complete);
        // Splitting needs at least two distinct materials and an unfinished task.
        if(task.AssetIds.Distinct().Count()>1 && !task.Done)
        {
            var split = new MenuItem{Header="按资料拆分事项…"};
            split.Click += delegate{ CreateSplitWindow(task).Show(); };
            menu.Items.Add(split);
        }
        var remove = new MenuItem { Header = "移除事项" };
        remove.Click += delegate { DeleteTask(task); };
        menu.Items.Add(remove);
        return menu;
    }

    internal Window CreateOverviewTaskDetails(Todo task)
    {
        var win = UI.Dialog("事项详情", 430);
        var panel = new StackPanel{ Margin=new Thickness(18,12,18,8)};
        var buttons = new WrapPanel{ HorizontalAlignment=HorizontalAlignment.Right, Margin=new Thickness(18,8,18,16)};
        // The buttons are docked to the bottom and added before the scroll viewer, so the scroll
        // viewer fills the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        var content = new DockPanel();
        content.Children.Add(buttons);
        var scroll = new ScrollViewer();
        scroll.Content = panel;
        // The form scrolls within the work area's height minus 230, but never less than 180.
        scroll.MaxHeight = Math.Max(180, SystemParameters.WorkArea.Height - 230);
        scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        content.Children.Add(scroll);
        win.Content = content;

        PlanDetail info = PlanInfo(task);
        // A snapshot of the task taken when the dialog opens; Save compares against it to avoid
        // overwriting changes made elsewhere.
        string revision = TaskEditorRevision(task);
        TextBox title = UI.Input(task.Text);
        title.Name="DetailTitle";
        panel.Children.Add(title);
        panel.Children.Add(UI.Text("重要性", 12));
        // Stored priority -1..2 maps to index 0..3 by adding one and clamping; -1 means unmarked,
        // and Save maps back by subtracting one.
        var priority = new ComboBox{Name="DetailPriority", ItemsSource=new[]{"未标记","普通","重要","很重要"},
            SelectedIndex=Math.Max(0,Math.Min(3,info.Priority+1)), Margin=new Thickness(3,5,3,8)};
        panel.Children.Add(priority);
        var today = new CheckBox{Name="DetailToday", Content="安排在今天", IsChecked=task.TodayPinned,
            Margin=new Thickness(3,6,3,8)};
        panel.Children.Add(today);
        panel.Children.Add(UI.Text("计划时间", 12));
        // DateTime.MinValue in Due means the task has no plan time; the date and time pickers then
        // default to today at 09:00.
        var noTime = new CheckBox{Name="DetailNoTime", Content="暂不设置计划时间", IsChecked=task.Due==DateTime.MinValue, Margin=new Thickness(3,4,3,6)};
        panel.Children.Add(noTime);
        StackPanel timeFields = new StackPanel();
        DatePicker day = new DatePicker{Name="DetailDay", SelectedDate=task.Due==DateTime.MinValue?DateTime.Today:task.Due.Date};
        timeFields.Children.Add(day);
        Grid timeGrid = new Grid();
        timeGrid.ColumnDefinitions.Add(new ColumnDefinition());
        timeGrid.ColumnDefinitions.Add(new ColumnDefinition());
        ComboBox hour = new ComboBox{ Name="DetailHour", ItemsSource=Enumerable.Range(0,24).Select(v=>v.ToString("00")).ToArray(), SelectedIndex=task.Due==DateTime.MinValue?9:task.Due.Hour, Margin=new Thickness(3)};
        ComboBox minute = new ComboBox{ Name="DetailMinute", ItemsSource=Enumerable.Range(0,60).Select(v=>v.ToString("00")).ToArray(), SelectedIndex=task.Due==DateTime.MinValue?0:task.Due.Minute, Margin=new Thickness(3)};
        timeGrid.Children.Add(hour); Grid.SetColumn(minute,1); timeGrid.Children.Add(minute);
        timeFields.Children.Add(timeGrid);
        CheckBox all = new CheckBox{Name="DetailAllDay", Content="全天事项", IsChecked=task.AllDay, Margin=new Thickness(3,4,3,8)};
        timeFields.Children.Add(all);
        Action enabled = delegate{ timeFields.IsEnabled=!noTime.IsChecked.GetValueOrDefault(); };
        noTime.Checked += delegate{ enabled(); }; noTime.Unchecked += delegate{ enabled(); };
        // All-day fixes the time at 09:00 and disables the date and time pickers; unchecking
        // enables them again.
        all.Checked += delegate{ day.IsEnabled=!all.IsChecked.GetValueOrDefault(); hour.SelectedIndex=9; hour.IsEnabled=false; minute.SelectedIndex=0; minute.IsEnabled=false; };
        all.Unchecked += delegate{ day.IsEnabled=true; hour.IsEnabled=true; minute.IsEnabled=true; };
        // Applied once by hand because noTime was already checked before its handlers were
        // attached.
        enabled();
        timeFields.Children.Add(UI.Text("提醒", 12));
        // Index 4 means reminders are disabled, 0 means there is no stored reminder, and 5 keeps
        // the existing reminder's offset from the plan time.
        var remind = new ComboBox{Name="DetailReminder", ItemsSource=new[]{"计划时提醒","提前15分钟","提前30分钟","提前1小时","不提醒","保留原提醒间隔"},
            SelectedIndex=task.ReminderDisabled?4:task.RemindAt==DateTime.MinValue?0:5, Margin=new Thickness(3,5,3,8)};
        timeFields.Children.Add(remind);
        timeFields.Children.Add(UI.Text("重复", 12));
        var repeat = new ComboBox{Name="DetailRepeat", ItemsSource=new[]{"不重复","每天","每周"}, SelectedIndex=task.Repeat=="daily"?1:task.Repeat=="weekly"?2:0, Margin=new Thickness(3,5,3,8)};
        timeFields.Children.Add(repeat);
        panel.Children.Add(timeFields);

        panel.Children.Add(UI.Text("截止日期（可清空）", 12));
        var deadline = new DatePicker{Name="DetailDeadline", SelectedDate=info.Deadline==DateTime.MinValue?(DateTime?)null:info.Deadline.Date};
        panel.Children.Add(deadline);
        panel.Children.Add(UI.Text("地点（可留空）", 12));
        var location = UI.Input(info.Location);
        location.Name="DetailLocation";
        panel.Children.Add(location);

        // A working copy of the distinct material ids; the picker and the remove buttons change
        // only this list, and it is written to the task only on save.
        var selected = new List<string>(task.AssetIds.Distinct());
        var expander = new Expander{ Header="资料关联", IsExpanded=selected.Count>0, Margin=new Thickness(3,8,3,8)};
        var list = new StackPanel();
        var chosen = new StackPanel();
        // Declared first and assigned afterwards so the remove buttons inside the delegate can
        // call refresh again.
        Action refresh = null;
        refresh = delegate
        {
            chosen.Children.Clear();
            foreach(string id in selected.ToArray())
            {
                string current = id;
                Asset asset = App.State.Assets.FirstOrDefault(a => a.Id == current);
                var row = new DockPanel();
                var remove = UI.Button("移除关联", delegate{ selected.Remove(current); refresh(); });
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                // An id with no matching asset record still gets a row with placeholder text, so
                // it can be removed.
                row.Children.Add(UI.Text(asset==null ? "资料记录暂不可用" : asset.DisplayName, 12));
                chosen.Children.Add(row);
            }
        };
        list.Children.Add(chosen); refresh();
        list.Children.Add(UI.Button("选择已收纳资料…", delegate { CreateTaskAssetPicker(selected, win, refresh).Show(); }));
        var groupKeys = App.AllGroups.ToArray();
        // Index 0 is "no group" and the real groups follow, shifted by one; an unknown group key
        // gives IndexOf -1, which becomes index 0.
        var groups = new ComboBox{Name="DetailGroup", ItemsSource=new[]{"不关联分区"}.Concat(groupKeys.Select(g=>App.GroupName(g))).ToArray(),
            SelectedIndex = task.Group=="" ? 0 : Math.Max(0,Array.IndexOf(groupKeys,task.Group)+1)};
        list.Children.Add(groups);
        expander.Content = list;
        panel.Children.Add(expander);

        var failure=UI.Text("", 12); failure.Foreground=Brushes.Firebrick;
        panel.Children.Add(failure);
        buttons.Children.Add(UI.Primary("保存", delegate
        {
            // The task changed after the dialog opened, so nothing is written and the user is
            // asked to reopen it.
            if(TaskEditorRevision(task)!=revision)
            { failure.Text="“"+task.Text+"”已收纳或更改，未保存。为避免覆盖最新内容，请关闭此窗口重新打开后再保存。"; return; }
            string text=(title.Text??"").Trim();
            // An empty title makes Save do nothing.
            if(text.Length==0) return;
            bool timed=!noTime.IsChecked.GetValueOrDefault();
            bool dateOnly=timed && all.IsChecked.GetValueOrDefault();
            DateTime due=timed ? day.SelectedDate.GetValueOrDefault(DateTime.Today) : DateTime.MinValue;
            if(timed) due=dateOnly ? new DateTime(due.Year,due.Month,due.Day)
                : new DateTime(due.Year,due.Month,due.Day,hour.SelectedIndex,minute.SelectedIndex,0);
            // The amount the plan time moved, used only by the keep-interval reminder option;
            // moving from 09:00 to 10:30 shifts a kept reminder by 1h30. It is zero when either
            // the old or the new time is unset.
            TimeSpan adjust=due==DateTime.MinValue||task.Due==DateTime.MinValue ? TimeSpan.Zero : due-task.Due;
            task.Text=text; task.Group=groups.SelectedIndex<=0 ? "" : groupKeys[groups.SelectedIndex-1];
            task.Due=due; task.AllDay=dateOnly; task.ReminderDisabled=timed&&remind.SelectedIndex==4;
            Todo edited = task;
            // All-day tasks remind at 09:00 on their day only with option 0; the lead-time options
            // 1..3 clear the reminder for all-day tasks and for tasks without a time.
            switch(remind.SelectedIndex) {
                case 0:edited.RemindAt=due==DateTime.MinValue?DateTime.MinValue:(dateOnly?due.Date.AddHours(9):due);break;
                case 1:edited.RemindAt=due==DateTime.MinValue||dateOnly?DateTime.MinValue:due.AddMinutes(-15);break;
                case 2:edited.RemindAt=due==DateTime.MinValue||dateOnly?DateTime.MinValue:due.AddMinutes(-30);break;
                case 3:edited.RemindAt=due==DateTime.MinValue||dateOnly?DateTime.MinValue:due.AddHours(-1);break;
                case 4:edited.RemindAt=DateTime.MinValue;break;
                default:edited.RemindAt=edited.RemindAt==DateTime.MinValue?DateTime.MinValue:edited.RemindAt.Add(adjust);break;
            }
            info.Priority=priority.SelectedIndex<=0?-1:priority.SelectedIndex-1;
            info.PriorityManual=info.Priority>=0;
            info.Deadline=deadline.SelectedDate==null?DateTime.MinValue:deadline.SelectedDate.Value.Date;
            info.Location=(location.Text??"").Trim();
            // A task without a plan time is always stored as not repeating.
            task.Repeat=due==DateTime.MinValue?"none":repeat.SelectedIndex==2?"weekly":repeat.SelectedIndex==1?"daily":"none";
            task.TodayPinned=today.IsChecked.GetValueOrDefault();
            // Placed after the new Due and deadline are stored, so TaskTimeClass is evaluated on
            // the edited task; a missing time or deadline also counts as cancelled.
            info.PlanReminderCancelled=task.Due==DateTime.MinValue||TaskTimeClass(task)=="overdue";
            info.DeadlineReminderCancelled=info.Deadline==DateTime.MinValue||TaskTimeClass(task)!="upcomingDeadline";
            task.AssetIds=selected.Distinct().ToList();
            App.Save(); RefreshPanel(); win.Close();
        }));
        buttons.Children.Add(UI.Button("取消", delegate{ win.Close(); }));
        return win;
    }

    /// <summary>
    /// Joins every editable field with "|" into one string; a change to any of them, including a
    /// reordering of the material ids, gives a different string.
    /// </summary>
    string TaskEditorRevision(Todo task)
    {
        PlanDetail d = PlanInfo(task);
        return String.Join("|", new[]{task.Text,task.Group,task.Due.Ticks.ToString(),task.RemindAt.Ticks.ToString(),
            task.Done.ToString(),task.Deleted.ToString(),task.AllDay.ToString(),task.ReminderDisabled.ToString(),task.Repeat,task.TodayPinned.ToString(),
            d.Priority.ToString(),d.PriorityManual.ToString(),d.Location,d.Deadline.Ticks.ToString(),
            d.PlanReminderCancelled.ToString(),d.DeadlineReminderCancelled.ToString(),String.Join(",",task.AssetIds)});
    }

    /// <summary>
    /// Rebuilds one removable row per selected material id in target; each remove button edits the
    /// list and calls this method again to redraw.
    /// </summary>
    void refreshMaterials(StackPanel target, List<string> selected)
    {
        target.Children.Clear();
        foreach(string id in selected.ToArray())
        {
            string current=id;
            Asset asset=App.State.Assets.FirstOrDefault(a=>a.Id==current);
            var row=new DockPanel();
            var remove=UI.Button("移除关联",delegate{ selected.Remove(current); refreshMaterials(target,selected); });
            DockPanel.SetDock(remove,Dock.Right);
            row.Children.Add(remove); row.Children.Add(UI.Text(asset==null?"资料记录暂不可用":asset.DisplayName,12));
            target.Children.Add(row);
        }
    }

    /// <summary>
    /// Counts as a drag only when movement on either axis strictly exceeds the system minimum; with
    /// a minimum of 4, a 4 px move is not a drag and a 5 px move is.
    /// </summary>
    internal static bool TaskDragThreshold(Point start,Point current)
    {
        return Math.Abs(current.X-start.X)>SystemParameters.MinimumHorizontalDragDistance
            || Math.Abs(current.Y-start.Y)>SystemParameters.MinimumVerticalDragDistance;
    }
}
}
