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
        /// Reports the layout and protect times (ms) of the panel's appearance passes while set.
        /// </summary>
        internal Action<long, long> AppearanceProbe;
        /// <summary>The entry box of the panel.</summary>
        internal TextBox Text { get { return quick; } }
        /// <summary>The overview shows only the active plan while focused.</summary>
        internal bool OverviewFocused { get { return overviewReady && overviewExpanded && overviewFocus && activePlanId != null; } }
        internal string OverviewActiveId { get { return activePlanId; } }
        internal bool OverviewExpanded { get { return overviewReady && overviewExpanded; } }
        /// <summary>In the overview the window keeps a resize band around the card.</summary>
        internal bool OverviewExpandedReady { get { return overviewReady; } }
        internal bool FocusTimerVisible { get { return OverviewFocused && focusTools; } }

        /// <summary>
        /// Rebuilds the list. The overview renders its cards; the plain list keeps every row whose
        /// signature is unchanged and rebuilds only the others. While a title is edited the render
        /// waits and runs when editing ends.
        /// </summary>
        public void Render() {
            if (rows == null) return;
            if (overviewReady) { RenderOverviewCards(); ProbeAppearance(); return; }
            if (editors > 0) { pendingRender = true; return; }
            pendingRender = false;
            filterButton.Content = filter + " ▾";
            var now = DateTime.Now; var list = VisibleAt(now);
            var kept = new Dictionary<string, Border>();
            foreach (Border old in rows.Children.OfType<Border>()) kept[Convert.ToString(old.Tag)] = old;
            var next = new List<Border>();
            foreach (var task in list) {
                string signature = RowSignature(task, now, null), previous; Border row;
                if (kept.TryGetValue(task.Id, out row) && rowSignatures.TryGetValue(task.Id, out previous) && previous == signature) { next.Add(row); continue; }
                rowSignatures[task.Id] = signature; next.Add(BuildTaskRow(task, now));
            }
            foreach (var id in rowSignatures.Keys.Where(k => !list.Any(t => t.Id == k)).ToList()) rowSignatures.Remove(id);
            bool same = next.Count == rows.Children.Count && next.Where((row, i) => ReferenceEquals(row, rows.Children[i])).Count() == next.Count;
            if (!same) { ListRevision += 1; rows.Children.Clear(); foreach (var row in next) rows.Children.Add(row); }
            UpdatePlaceholder();
            QueueAppearance();
            ProbeAppearance();
        }
        /// <summary>
        /// While a probe is set, the pass after a render is timed: layout first, then the text
        /// appearance, in milliseconds.
        /// </summary>
        void ProbeAppearance() {
            if (AppearanceProbe == null) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => {
                var probe = AppearanceProbe; if (probe == null) return;
                var watch = System.Diagnostics.Stopwatch.StartNew(); UpdateLayout(); long layout = watch.ElapsedMilliseconds;
                watch.Restart(); RefreshTextAppearance(); probe(layout, watch.ElapsedMilliseconds);
            }));
        }
        Border BuildTaskRow(Todo task, DateTime now) {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(TaskDragHandle(task));
            var content = new StackPanel(); Grid.SetColumn(content, 1); grid.Children.Add(content);
            var title = UI.Input(TitleDraft(task)); title.BorderThickness = new Thickness(0); title.Background = Brushes.Transparent; title.FontSize = 14; title.TextWrapping = TextWrapping.NoWrap;
            if (task.Done || task.Deleted) title.Foreground = UI.Muted;
            // The row is not rebuilt while its title has focus; leaving the box commits the text.
            title.GotKeyboardFocus += (o, e) => editors++;
            title.LostKeyboardFocus += (o, e) => {
                editors = Math.Max(0, editors - 1);
                if (title.Text != task.Text) { if (!CommitTitle(task, title.Text)) title.Text = TitleDraft(task); }
                if (editors == 0 && pendingRender) Render();
            };
            title.PreviewKeyDown += (o, e) => {
                if (e.Key == System.Windows.Input.Key.Return) { Keyboard.ClearFocus(); e.Handled = true; }
                else if (e.Key == System.Windows.Input.Key.Escape) { titleDrafts.Remove(task.Id); title.Text = task.Text; Keyboard.ClearFocus(); e.Handled = true; }
            };
            content.Children.Add(title);
            var parts = new List<string>();
            if (task.Due != DateTime.MinValue) parts.Add(NaturalTime.Describe(task.Due, task.AllDay));
            string mark = TimeStatus(task, now);
            if (mark.Length > 0) parts.Add(mark);
            else if (!task.Done && !task.Deleted && !task.AllDay && task.Due != DateTime.MinValue && task.Due > now) parts.Add(SoftDue(task.Due, now));
            string cancelled = CancelledReminderText(task);
            if (cancelled.Length > 0) parts.Add(cancelled);
            if (parts.Count > 0) { var status = UI.Text(string.Join(" · ", parts), 11); status.Foreground = UI.Muted; content.Children.Add(status); }
            if (task.AssetIds.Count > 0) content.Children.Add(BuildAttachmentEntry(task));
            if (task.Id == activePlanId) BuildPlanActions(task, content);
            var card = new Border { Tag = task.Id, Child = grid, BorderBrush = PriorityBrush(task), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 4), CornerRadius = new CornerRadius(6) };
            AttachTaskDrop(card, task);
            card.ContextMenu = BuildTaskActionModel(task);
            card.ContextMenuOpening += delegate { card.ContextMenu = BuildTaskActionModel(task); };
            return card;
        }

        /// <summary>
        /// Everything a row shows, including its time state at this moment, so a row whose time
        /// status changes is rebuilt. A null title stands for the title draft.
        /// </summary>
        string RowSignature(Todo task, DateTime now, string title) {
            var info = PlanInfo(task);
            return string.Join("\u001f", new[] { task.Id, title ?? TitleDraft(task), task.Due.Ticks.ToString(), task.RemindAt.Ticks.ToString(), task.AllDay.ToString(), task.Done.ToString(), task.Deleted.ToString(),
                task.Pinned.ToString(), task.TodayPinned.ToString(), task.ReminderDisabled.ToString(), task.Repeat, task.Group, string.Join(",", task.AssetIds),
                info.Priority.ToString(), info.Urgency.ToString(), info.Deadline.Ticks.ToString(), info.Location, info.Note, info.Budget == null ? "" : info.Budget.Describe(), info.PrimaryAction, info.PrimaryAssetId,
                info.PlanReminderCancelled.ToString(), info.DeadlineReminderCancelled.ToString(), (task.Id == activePlanId).ToString(),
                UrgencyLevel(task, now).ToString(), TimeStatus(task, now), overviewReady ? "" : task.Due == DateTime.MinValue || task.Due <= now ? "" : SoftDue(task.Due, now) });
        }

        /// <summary>
        /// The one-second refresh: renders again only when a visible row's time state changed.
        /// </summary>
        internal void RefreshStatuses() {
            var now = DateTime.Now;
            string key = filter + "|" + string.Join("|", VisibleAt(now).Select(t => t.Id + ":" + UrgencyLevel(t, now) + ":" + TimeStatus(t, now) + ":" + CancelledReminderText(t) + (overviewReady || t.Due == DateTime.MinValue || t.Due <= now ? "" : ":" + SoftDue(t.Due, now))));
            if (key == statusKey) return;
            statusKey = key;
            Render();
        }

        void FilterMenu() {
            var menu = new ContextMenu();
            foreach (var value in new[] { "今天", "全部", "过期", "已完成", "已移除" }) {
                var item = new MenuItem { Header = value, IsCheckable = true, IsChecked = filter == value };
                item.Click += delegate { Filter = value; App.Save(); };
                menu.Items.Add(item);
            }
            menu.PlacementTarget = filterButton; filterButton.ContextMenu = menu; menu.IsOpen = true;
        }

        /// <summary>
        /// Brings a task into view; a filter that hides it switches to one that shows it.
        /// </summary>
        internal void FocusTask(Todo task) {
            if (task == null) return;
            focusedId = task.Id;
            if (!VisibleTasks.Contains(task)) { filter = task.Deleted ? "已移除" : task.Done ? "已完成" : "全部"; App.State.TaskFilter = filter; }
            renderedSignature = null;
            Render();
            RevealTask(task);
        }

        internal void RefreshPanel() { renderedSignature = null; App.RefreshTaskWidgets(false); }

        /// <summary>A companion or partition changed what the plan shows.</summary>
        internal void BusinessChanged() { partitionSignature = null; summarySignature = null; renderedSignature = null; Render(); }

        /// <summary>
        /// Turns the panel into the overview card: the composer and the drop entry share one slot
        /// in the footer with the capture review, the partition strip and the collect action, and
        /// the header becomes the overview header.
        /// </summary>
        void InitializeOverviewFlow() {
            if (overviewReady) return;
            // The entry built by Build is the composer; it leaves the plain footer for the overview one.
            overviewComposer = (FrameworkElement)((FrameworkElement)quick.Parent).Parent;
            var holder = LogicalTreeHelper.GetParent(overviewComposer);
            if (holder is Panel panel) panel.Children.Remove(overviewComposer);
            else if (holder is Decorator decorator) decorator.Child = null;
            else if (holder is ContentControl control) control.Content = null;
            overviewPin = Small("", () => { Place.OverviewPinned = !Place.OverviewPinned; App.Save(); SyncOverviewPresentation(); });
            overviewPin.Name = "OverviewPin"; overviewPin.ToolTip = "保持展开"; overviewPin.Background = Brushes.Transparent;
            overviewSwitch = Small("", () => OpenOverviewPlan());
            overviewSwitch.Name = "OverviewSwitch"; overviewSwitch.ToolTip = "回到计划";
            BuildOverviewHeader();
            overviewReady = true;
            overviewSummary = new StackPanel();
            Body.Children.Insert(0, overviewSummary);
            overviewFooter = new StackPanel();
            focusActionHost = new Border { Visibility = Visibility.Collapsed };
            overviewFooter.Children.Add(focusActionHost);
            captureReview = BuildCaptureReview();
            captureReview.Visibility = Visibility.Collapsed;
            overviewFooter.Children.Add(captureReview);
            overviewDropEntry = BuildOverviewDropEntry();
            ConfigureOverviewComposer();
            overviewComposer.VerticalAlignment = VerticalAlignment.Top;
            var entry = new Grid();
            entry.Children.Add(overviewDropEntry); entry.Children.Add(overviewComposer);
            overviewFooter.Children.Add(entry);
            overviewDropHint = UI.Text("", 11); overviewDropHint.Visibility = Visibility.Collapsed;
            overviewFooter.Children.Add(overviewDropHint);
            partitionStrip = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            overviewFooter.Children.Add(partitionStrip);
            overviewCollect = Small("整理桌面", () => App.SortPreview(null));
            overviewCollect.Name = "OverviewCollect"; overviewCollect.ToolTip = "按规则整理，需要选择时打开预览"; overviewCollect.Height = 30; overviewCollect.Background = OverviewMaterial.B("ControlSurface");
            overviewFooter.Children.Add(overviewCollect);
            overviewFooterHost = new ScrollViewer { Content = overviewFooter, Style = OverviewMaterial.ScrollStyle, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            SetFooter(overviewFooterHost);
            // Hover expands the collapsed card, leaving collapses it again unless it is pinned,
            // focused or busy, and the watch polls the pointer because the card is often not active.
            overviewHover = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            overviewHover.Tick += (o, e) => { overviewHover.Stop(); if (!overviewExpanded && OverviewPointerInside() && !App.IsDragging) OpenOverviewPlan(); };
            overviewLeave = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            overviewLeave.Tick += (o, e) => {
                overviewLeave.Stop();
                if (!overviewExpanded || OverviewFocused || Place.OverviewPinned || captureReviewOpen || editingTask != null || overviewResizing || App.IsDragging || App.FileDragActive || OverviewPointerInside()) return;
                if ((DraftTimePopup != null && DraftTimePopup.IsOpen) || (focusAttachmentsPopup != null && focusAttachmentsPopup.IsOpen && focusAttachmentsPinned)) return;
                CloseOverviewCompanion(false);
                SetOverviewExpanded(false);
            };
            overviewWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            overviewWatch.Tick += (o, e) => PollOverviewPointer();
            overviewWatch.Start();
            Closed += (o, e) => { overviewWatch.Stop(); overviewHover.Stop(); overviewLeave.Stop(); };
            MouseLeave += (o, e) => TryOverviewLeave();
            SizeChanged += (o, e) => { if (!overviewChanging) QueueOverviewLayout(); };
            overviewExpanded = Place.OverviewPinned;
            UpdatePlaceholder();
            renderedSignature = null;
            Render();
        }

        /// <summary>The list area takes the height the footer leaves for it.</summary>
        void ConfigureOverviewBodyHeight(double height) {
            scroll.Height = Math.Max(0, height);
            scroll.VerticalScrollBarVisibility = overviewExpanded && !captureReviewOpen ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        }

        /// <summary>
        /// The card sits inside the resize band; the header keeps only the overview header, whose
        /// menu button shows while the card is expanded.
        /// </summary>
        void ApplyOverviewChrome() {
            if (!overviewReady) return;
            if (Content is FrameworkElement root) root.Margin = new Thickness(OverviewMaterial.N("ResizeBand"));
            foreach (UIElement child in Header.Children) if (child != overviewHeader) child.Visibility = Visibility.Collapsed;
            overviewMore.Visibility = overviewExpanded || captureReviewOpen ? Visibility.Visible : Visibility.Collapsed;
            overviewFooterHost.Margin = new Thickness(0, overviewExpanded ? 6 : 0, 0, 0);
        }

        /// <summary>
        /// True while the pointer is over the card (inside the resize band), a companion or the
        /// attachments list.
        /// </summary>
        bool OverviewPointerInside() {
            if (companions.Any(p => p.IsMouseOver) || (focusAttachmentsPopup != null && focusAttachmentsPopup.IsOpen && focusAttachmentsPopup.IsMouseOver)) return true;
            Point screen;
            if (!App.TryReadDesktopPointer(out screen) || PresentationSource.FromVisual(this) == null) return IsMouseOver;
            return InsideCard(PointFromScreen(screen));
        }

        /// <summary>True for a window point on the card, inside the resize band.</summary>
        bool InsideCard(Point local) {
            double band = OverviewMaterial.N("ResizeBand");
            return local.X >= band && local.Y >= band && local.X <= ActualWidth - band && local.Y <= ActualHeight - band;
        }

        /// <summary>A pointer resting on the collapsed card expands it after the hover delay.</summary>
        void TryOverviewHover(Point local) {
            if (!overviewReady || overviewExpanded || overviewResizing || App.IsDragging) return;
            if (!InsideCard(local)) { overviewHover.Stop(); return; }
            overviewLeave.Stop();
            if (!overviewHover.IsEnabled) overviewHover.Start();
        }

        /// <summary>Leaving the card starts the collapse delay; the tick checks again before collapsing.</summary>
        void TryOverviewLeave() {
            if (!overviewReady) return;
            overviewHover.Stop();
            if (!overviewExpanded || OverviewFocused || Place.OverviewPinned || captureReviewOpen || editingTask != null || overviewResizing) return;
            if (!overviewLeave.IsEnabled) overviewLeave.Start();
        }
    }
}
