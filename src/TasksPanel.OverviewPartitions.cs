/*
 * Restyles the panel's quick-entry composer, sizes the overview content, and manages the partition
 * flyouts (FilesPanel "companions") that open beside this panel. Open companions are tracked in
 * two places: the companions list and a slot dictionary. OpenOverviewPartition assigns the lowest
 * free slot, CompanionLeftExtent turns slots into horizontal offsets, and ForgetCompanion removes
 * both records and restarts the leave timer. Layout passes are deferred through
 * QueueOverviewLayout, and two flags keep repeated requests and re-entrant calls from stacking up.
 * The file also builds attachment chips, an action row and a priority menu, and keeps a shared
 * alpha-keyed cache of soft brushes that can be recoloured on a theme change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;

namespace Norvetra;
public partial class TasksPanel : PanelWindow {
    /// <summary>
    /// Returns early unless the composer is a StackPanel containing a Grid. Columns 1 and 2 are
    /// edited by their original indices before two new columns are inserted at the front, so the
    /// grid must already have at least three column definitions.
    /// </summary>
    private void ConfigureOverviewComposer() {
        if (overviewComposer is not StackPanel wrap) return;
        wrap.Margin = new Thickness(0,10,0,4);
        Grid grid = wrap.Children.OfType<Grid>().FirstOrDefault();
        if (grid == null) return;
        grid.Height = 32; grid.Margin = new Thickness(0);
        grid.ColumnDefinitions[1].Width = new GridLength(0);
        grid.ColumnDefinitions[2].Width = new GridLength(22);
        foreach (Button extra in grid.Children.OfType<Button>().Where(b => b != submitButton)) extra.Visibility = Visibility.Collapsed;
        OverviewMaterial.Input(quick); quick.FontSize = 13;
        quick.Foreground = OverviewMaterial.B("Ink");
        quick.Background = Brushes.Transparent; quick.BorderThickness = new Thickness(0);
        quick.Margin = new Thickness(0); quick.Padding = new Thickness(0);
        quick.VerticalContentAlignment = VerticalAlignment.Center;
        quick.HorizontalContentAlignment = HorizontalAlignment.Left;
        placeholder.Text = "记一件事，或拖入文件"; placeholder.Margin = new Thickness(0);
        placeholder.Foreground = OverviewMaterial.B("Muted"); placeholder.FontSize = 13;
        submitButton.Background = Brushes.Transparent; submitButton.Foreground = OverviewMaterial.B("Ink");
        submitButton.Margin = new Thickness(0); submitButton.Padding = new Thickness(0);
        // FontSize is set to 18 both before and after the shared button styling, so 18 is the
        // value left in place afterwards.
        submitButton.FontSize = 18;
        OverviewMaterial.Button(submitButton);
        submitButton.FontSize = 18;
        submitButton.VerticalContentAlignment = VerticalAlignment.Center;
        submitButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        timePreview.Margin = new Thickness(12,4,12,0); timePreview.Padding = new Thickness(6,2,6,2);
        timePreview.FontSize = 11; timePreview.Background = Brushes.Transparent;
        // Inserting a 24-wide icon column and an 8-wide gap shifts every original column right by
        // two. The old column 0 becomes column 2, which now holds the text box, and the old column
        // 2 becomes column 4, which now holds the submit button.
        grid.ColumnDefinitions.Insert(0, new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Insert(1, new ColumnDefinition { Width = new GridLength(8) });
        Grid.SetColumn(quick, 2); Grid.SetColumn(placeholder, 2); Grid.SetColumn(submitButton, 4);
        // No column is set on the icon, so it lands in column 0, the new 24-wide column.
        FrameworkElement uploadMark = OverviewVisual.Icon("upload", 24); uploadMark.Margin = new Thickness(0); grid.Children.Add(uploadMark);
        // The grid is detached before being wrapped, because a WPF element can have only one
        // parent. The wrapped surface then takes index 0 in the composer.
        wrap.Children.Remove(grid);
        wrap.Children.Insert(0, OverviewMaterial.Surface(grid, OverviewMaterial.B("ControlSurface"), new Thickness(8,0,8,0), 8));
        captureHint.Visibility = Visibility.Collapsed;
        ContextMenu menu = new ContextMenu();
        MenuItem timeItem = new MenuItem { Header = "时间与提醒…" };
        timeItem.Click += (_, _) => OpenDraftTime(quick);
        menu.Items.Add(timeItem);
        menu.Items.Add(new Separator());
        // CommandTarget points each edit command at the text box, so Cut, Copy and Paste act on it
        // even though the menu opens in its own popup.
        foreach (RoutedUICommand command in new[] { ApplicationCommands.Cut, ApplicationCommands.Copy, ApplicationCommands.Paste })
            menu.Items.Add(new MenuItem { Header = command == ApplicationCommands.Cut ? "剪切" : command == ApplicationCommands.Copy ? "复制" : "粘贴", Command = command, CommandTarget = quick });
        quick.ContextMenu = menu;
        overviewComposer.AllowDrop = true;
        // Only file drops are accepted, shown as a Link effect. Other data is left unhandled, so
        // the default drag behaviour applies to it.
        overviewComposer.DragOver += (_, e) => {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effects = DragDropEffects.Link; e.Handled = true; }
        };
        overviewComposer.Drop += (_, e) => {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) {
                BeginFilesReview(paths, true);
                e.Handled = true;
            }
        };
    }
    /// <summary>
    /// Coalesces layout requests: while one pass is queued, further calls do nothing. The finally
    /// block clears the flag even when the pass is skipped (not ready, or resizing) or throws, so a
    /// later call can queue again.
    /// </summary>
    private void QueueOverviewLayout() {
        if(overviewLayoutPending) return; overviewLayoutPending=true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded,(Action)(()=>{try{if(overviewReady&&!overviewResizing){UpdateLayout(); ApplyOverviewContentLayout(); UpdateLayout();}}finally{overviewLayoutPending=false;}}));
    }
    private void ApplyOverviewContentLayout() {
        // Guards against re-entry, since the UpdateLayout and Measure calls made around this
        // method can raise layout events that lead back here.
        if (overviewLayoutBusy) return;
        overviewLayoutBusy = true;
        try {
            ApplyMeasuredOverviewMinimum();
            // 78 pixels of fixed chrome are subtracted from the window height. For example, Height
            // 600 leaves 522 available.
            double available = Math.Max(0, Height - 24 - 22 - 32);
            double footerWidth = Math.Max(1, Width - 46);
            overviewFooter.Measure(new Size(footerWidth, double.PositiveInfinity));
            double content = MeasureOverviewFooter(footerWidth);
            bool hasRecord = VisibleTasks.Any();
            // Space reserved below the footer: 0 while the capture review is open, 54 when visible
            // tasks exist, 0 when expanded with no tasks, otherwise 46. With tasks and Height 600,
            // the footer may use 522 - 54 = 468.
            double chrome = captureReviewOpen ? 0 : hasRecord ? 54 : overviewExpanded ? 0 : 46;
            overviewFooterHost.MaxHeight = Math.Max(0, available - chrome);
            // The half-pixel tolerance keeps rounding from showing a scrollbar when the content
            // exactly fits. While the review is open, scrolling is always allowed.
            overviewFooterHost.VerticalScrollBarVisibility = !captureReviewOpen && content <= overviewFooterHost.MaxHeight + .5
                ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            double viewport = Math.Max(0, available - Math.Min(content, overviewFooterHost.MaxHeight));
            // When collapsed, the body shows up to three 54-pixel rows plus 10, never less than 36
            // + 10, and is capped by the viewport. For example, 2 tasks give max(36, 108) + 10 =
            // 118, and 0 tasks give 46.
            double collapsed = captureReviewOpen ? 0 : hasRecord && overviewExpanded ? viewport : overviewExpanded ? 0 :
                Math.Min(viewport, Math.Max(36, Math.Min(3, VisibleTasks.Count) * 54) + 10);
            ConfigureOverviewBodyHeight(collapsed);
        } finally {
            overviewLayoutBusy = false;
        }
    }
    internal bool MoveOverviewPartitionFirst(string group) {
        if (!App.AllGroups.Contains(group)) return false;
        // Works out how many 98-pixel partition columns fit after 22 pixels of padding, with at
        // least one. Width 320 gives 298 / 98, which truncates to 3.
        int columns = Math.Max(1, (int)((Width - 22) / 98));
        int oldIndex = partitionOrder.IndexOf(group);
        // The reordered list is assigned to reordered, and previousOrder keeps the current state so it
        // can be put back.
        List<string> reordered = PartitionRowOrder.MoveFirst(partitionOrder, group, columns), previousOrder = App.State.PlanPartitionOrder;
        // The new order is written to state before saving. On a failed save the previous list is
        // restored and an error is shown, so state and disk do not drift apart.
        App.State.PlanPartitionOrder = reordered;
        if (!App.TrySaveState(out string error)) { App.State.PlanPartitionOrder = previousOrder; SetFeedback("分区顺序未保存 · " + error); return false; }
        movingPartition = group;
        // Records how many positions the partition moved toward the front, for the strip's redraw.
        // If the group was not in partitionOrder, oldIndex is -1 and the step count clamps to 0.
        movingPartitionSteps = Math.Max(0, oldIndex - reordered.IndexOf(group));
        DrawPartitionStrip();
        return true;
    }
    internal void SelectOverviewPartition(string group) {
        // A panel whose hover already owns the partition is left alone, so hovering and selecting
        // do not open it twice.
        FilesPanel live = App.Panels.OfType<FilesPanel>().FirstOrDefault(p => p.Key == "group:" + group);
        if (live != null && App.HoverOwnsPartition(live)) return;
        OpenOverviewPartition(group, false);
    }
    internal bool OpenOverviewPartition(string group, bool previewOnly) {
        if (!App.AllGroups.Contains(group)) return false;
        overviewHover.Stop();
        FilesPanel existing = companions.FirstOrDefault(p => p.Key == "group:" + group);
        // A partition that is already a companion is not reopened. During a file drag it stays as
        // it is. Otherwise its flyout closes, and in preview mode it is also dropped from
        // tracking. Both cases still return true.
        if (existing != null) {
            if (App.FileDragActive) return true;
            existing.CloseFlyout();
            if (previewOnly) ForgetCompanion(existing);
            return true;
        }
        FilesPanel panel = App.Panels.OfType<FilesPanel>().FirstOrDefault(p => p.Key == "group:" + group);
        if (panel == null) return false;
        // During a file drag, every open companion counts as occupied. Otherwise only pinned ones
        // do. The slot is the lowest one no occupied panel uses: with slots 0 and 2 taken, the new
        // panel gets 1.
        List<FilesPanel> occupied = companions.Where(p => p.PlanContentsPinned || App.FileDragActive).ToList();
        int slot = 0;
        while (occupied.Any(p => CompanionSlot(p) == slot)) slot++;
        double left = Left + 12 - App.PanelArea(this).Left;
        // One pinned companion 300 wide plus a new panel 250 wide reserves 308 + max(280, 250) + 8
        // = 596 pixels to the left. Preview and drag opens skip this check.
        double reserved = occupied.Sum(p => p.PlanContentsWidth + 8) + Math.Max(280, panel.Place.PlanContentsWidth) + 8;
        if (!previewOnly && !App.FileDragActive && left < reserved) {
            SetFeedback("左侧空间不足，请收起一个固定分区或调整计划位置");
            return false;
        }
        if (!App.FileDragActive) CloseOverviewCompanion(false);
        companions.Add(panel);
        companionSlots[panel] = slot;
        companion = panel;
        // The strip is redrawn before looking up the anchor, so the button for this group reflects
        // the new companion state. It is redrawn again once the flyout is open.
        DrawPartitionStrip();
        FrameworkElement anchor = FindOverviewPartitionAnchor(group);
        // The callback runs when the flyout closes itself. It untracks the panel, then leaves,
        // force-closes and signals a business change in that order.
        panel.OpenPlanContents(this, anchor, () => {
            ForgetCompanion(panel);
            panel.Leave();
            panel.ForceClose();
            BusinessChanged();
        }, previewOnly);
        // Adding a companion changes the slots and extents, so every open flyout is repositioned.
        // ToList snapshots the list in case repositioning changes it.
        foreach (FilesPanel open in companions.ToList()) open.RepositionPlanContents();
        DrawPartitionStrip();
        return true;
    }
    private void ForgetCompanion(FilesPanel panel) {
        if (!companions.Contains(panel)) return;
        companions.Remove(panel); companionSlots.Remove(panel);
        // When the active companion is removed, the most recently added remaining one becomes
        // active, or null if none remain.
        if (companion == panel) companion = companions.LastOrDefault();
        DrawPartitionStrip(); overviewLeave.Start();
    }
    internal double CompanionLeftExtent(FilesPanel panel, double width) {
        int slot = CompanionSlot(panel);
        // Offsets are measured from the panel: this flyout's width plus 8, plus each lower slot's
        // width plus 8. An empty slot counts as 314. For slot 2 at width 300, with slot 0 at 280
        // and slot 1 empty: 308 + 288 + 322 = 918.
        double result = width + 8;
        for (int i = 0; i < slot; i++)
            result += (companions.FirstOrDefault(p => CompanionSlot(p) == i)?.PlanContentsWidth ?? 314) + 8;
        return result;
    }
    internal void RefreshCompanionPositions() {
        foreach (FilesPanel open in companions.ToList()) open.RepositionPlanContents();
    }
    internal int CompanionSlot(FilesPanel panel) {
        // Returns -1 for an untracked panel, which makes CompanionLeftExtent's loop run zero
        // times.
        return companionSlots.TryGetValue(panel, out int slot) ? slot : -1;
    }
    internal int OpenCompanionCount => companions.Count;
    internal void CloseOverviewCompanion(bool includePinned = true) {
        // Iterates over a snapshot because ForgetCompanion removes items from the list. A
        // companion is forgotten only if its contents actually closed.
        foreach (FilesPanel open in companions.Where(p => includePinned || !p.PlanContentsPinned).ToList()) {
            open.CloseFlyout();
            if (!open.PlanContentsOpen) ForgetCompanion(open);
        }
        if (includePinned) companion = null;
    }
    private FrameworkElement BuildOverviewAttachments(Todo task) {
        WrapPanel wrap = new WrapPanel { Margin = new Thickness(0,7,0,0) };
        // Each chip captures its own id copy for the remove and open callbacks. Ids with no
        // matching asset still get a chip, showing a placeholder label and no file icon.
        foreach (string id in App.OrderedMaterialIds(task)) {
            string selected = id;
            Asset asset = App.State.Assets.FirstOrDefault(a => a.Id == id);
            DockPanel chip = new DockPanel { Margin=new Thickness(0), Height=22, MaxWidth=125, Background=Brushes.Transparent };
            Button remove = Small("×", () => UnlinkTaskFile(task, selected));
            remove.Padding = new Thickness(3,0,3,0);
            remove.ToolTip = "解除当前事项关联，保留文件";
            remove.Background = Brushes.Transparent; DockPanel.SetDock(remove, Dock.Right);
            // The remove button is docked right and added first, so the open button, added last,
            // fills the remaining width of the chip.
            chip.Children.Add(remove);
            Button open = Small("", () => OpenLinkedFile(selected));
            TextBlock label = UI.Text(asset == null ? "资料暂不可用" : asset.DisplayName, 12);
            label.TextWrapping = TextWrapping.NoWrap;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            StackPanel openContent = new StackPanel { Orientation = Orientation.Horizontal };
            if (asset != null) openContent.Children.Add(OverviewVisual.File(asset.Current));
            openContent.Children.Add(label);
            label.MaxWidth=76; label.Margin=new Thickness(0); label.Foreground=OverviewMaterial.B("Ink");
            open.Background=Brushes.Transparent;
            open.Content=openContent; open.Padding=new Thickness(0);
            open.ToolTip=asset==null?"资料暂不可用":asset.Current;
            chip.Children.Add(open);
            Border row = OverviewMaterial.Surface(chip, OverviewMaterial.B("ControlSurface"), new Thickness(5,3,2,3), 6);
            row.Width = 132; row.Margin = new Thickness(0,0,5,0);
            wrap.Children.Add(row);
        }
        return wrap;
    }
    private void LegacyBuildOverviewSceneActions(Todo task, StackPanel content) {
        BuildTaskToolActions(task, content);
        PlanDetail detail = PlanInfo(task);
        if (!string.IsNullOrWhiteSpace(detail.Note)) {
            // Notes longer than 80 characters are cut to 80 plus an ellipsis in the text. The full
            // note stays in the tooltip.
            TextBlock note = UI.Text("继续点：" + (detail.Note.Length > 80 ? detail.Note.Substring(0, 80) + "…" : detail.Note), 11);
            note.ToolTip = detail.Note; content.Children.Add(note);
        }
        WrapPanel actions = new WrapPanel { Margin = new Thickness(0,24,0,0), HorizontalAlignment = HorizontalAlignment.Right };
        Button done = UI.Primary("✓ 完成", () => CompleteFocusedTask(task));
        done.Margin=new Thickness(0,0,5,0); done.FontSize=12; done.Foreground=Brushes.White;
        done.Background=OverviewMaterial.B("Green"); done.Padding=new Thickness(10,4,10,4); done.Height=30; actions.Children.Add(done);
        Button later = Small("先放一放", () => PutFocusedTaskAside());
        later.Content=OverviewVisual.Label("clock", "先放一放", 12); later.Background=OverviewMaterial.B("ControlSurface");
        later.Padding=new Thickness(6,4,6,4); later.Height=30; actions.Children.Add(later);
        Button timer = Small("开始计时", () => BeginOptionalTimer(false));
        timer.Background=Brushes.Transparent; actions.Children.Add(timer);
        if (!string.IsNullOrWhiteSpace(detail.Location)) {
            Button route = Small("路线", () => PresentTaskTool(CreateExternalToolWindow("地图与天气", task, false)));
            route.Background=Brushes.Transparent; actions.Children.Add(route);
        }
        content.Children.Add(actions);
    }
    private void LegacyOverviewPriorityMenu(Todo task, FrameworkElement anchor) {
        ContextMenu menu = new ContextMenu();
        // Priority values run from 2 (highest) down to -1 (unmarked). The item matching the task's
        // current priority is shown checked.
        foreach (var row in new[] { new { Value = 2, Name = "红 · 优先" }, new { Value = 1, Name = "橙 · 较重要" }, new { Value = 0, Name = "绿 · 一般" }, new { Value = -1, Name = "未标记" } }) {
            int value = row.Value;
            MenuItem item = new MenuItem { Header = row.Name, IsCheckable = true, IsChecked = PlanInfo(task).Priority == value };
            item.Click += (_, _) => SetPriority(task, value);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        // DateTime.MinValue is the "no deadline" marker. The two trailing items are disabled and
        // serve only as information.
        menu.Items.Add(new MenuItem { Header = PlanInfo(task).Deadline == DateTime.MinValue ? "紧急性：未设截止时间" : "紧急性：" + NaturalTime.Describe(PlanInfo(task).Deadline, false), IsEnabled = false });
        menu.Items.Add(new MenuItem { Header = "重要性由你设置，紧急性参考截止时间", IsEnabled = false });
        // The menu is opened immediately at the anchor. It also stays attached as the anchor's
        // ContextMenu afterwards.
        anchor.ContextMenu = menu;
        menu.PlacementTarget = anchor; menu.IsOpen = true;
    }
    internal void ReportOperationStatus(string text) { SetFeedback(text); }
    internal void CompanionPointerEntered() { overviewLeave.Stop(); }
    internal void CompanionPointerLeft() { overviewLeave.Start(); }
    internal FrameworkElement FindOverviewPartitionAnchor(string group) {
        // Finds the strip button whose Tag string equals the group. Returns null when no such
        // button exists.
        return partitionStrip.Children.OfType<Button>()
            .FirstOrDefault(b => b.Tag as string == group);
    }
    internal static void RefreshSoftSurfaces(bool dark) {
        // Brushes are recoloured in place and keep their own alpha, so elements already painted
        // with them update without being rebuilt.
        foreach (SolidColorBrush brush in softSurfaces.Values) {
            Color color = dark ? Color.FromRgb(32,43,40) : Color.FromRgb(250,247,245);
            color.A = brush.Color.A;
            brush.Color = color;
        }
    }
    private static Brush SoftSurface(byte alpha) {
        // One brush is cached per alpha value, and its colour is chosen from the current
        // appearance when it is first created. Without a DesktopApp instance, the light colour is
        // used.
        if (!softSurfaces.TryGetValue(alpha, out SolidColorBrush brush)) {
            bool dark = Application.Current is DesktopApp desktop && desktop.State.BaseAppearance == "dark";
            brush = new SolidColorBrush(dark ? Color.FromArgb(alpha, 32,43,40) : Color.FromArgb(alpha, 250,247,245));
            softSurfaces[alpha] = brush;
        }
        return brush;
    }
}
