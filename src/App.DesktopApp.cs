/*
 * Handles the application's desktop-level events: crash logging, batching of file-system change
 * notices, file-drag tracking, dropping files into a partition, pointer hit tests and the
 * hover-expand preference. Watcher notices can come from any thread, so they are queued under a
 * lock and drained on the dispatcher. Drag state is the sum of a depth counter and a polled
 * external-drag flag, and panels are settled only when both are clear. The hover preference is
 * saved first, and when the save fails the value is rolled back; bound menu items and check boxes
 * then follow it through a private event.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Norvetra
{
    public partial class DesktopApp : System.Windows.Application
    {
        /// <summary>
        /// Appends a timestamped entry with the render health snapshot to crash.log next to the
        /// state file. Every exception is swallowed, so a failing log write can never raise a
        /// second error from the crash path.
        /// </summary>
        internal void RecordFatalLog(Exception error)
        {
            try
            {
                var directory = Path.GetDirectoryName(StateFilePath);
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "crash.log");
                // Rotation: once the log passes 1 MiB it is copied over crash.log.previous and
                // emptied, so at most about two megabytes are kept.
                if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024) { File.Copy(path, path + ".previous", true); File.WriteAllText(path, ""); }
                var text = DateTime.UtcNow.ToString("o") + " " + RenderHealth.Snapshot() + Environment.NewLine + error;
                // Caps one entry at 32768 characters, so a very deep exception chain cannot fill
                // the log alone.
                if (text.Length > 32 * 1024) text = text.Substring(0, 32 * 1024);
                File.AppendAllText(path, text + Environment.NewLine);
                File.WriteAllText(Path.Combine(directory, "last-error.txt"), DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }
        /// <summary>
        /// Safe to call from any thread. Paths pile up under scanNotificationLock, and only the
        /// call that finds no drain pending posts the work, so a burst of notices costs one
        /// dispatcher pass.
        /// </summary>
        internal void QueueFileScan(string path, bool created)
        {
            var wake = false;
            lock (scanNotificationLock)
            {
                // The batch keeps at most 2048 paths; further notices only set the overflow flag
                // and are dropped.
                if (scanNotificationPaths.Count < 2048) { scanNotificationPaths.Add(path); if (created) scanCreatedPaths.Add(path); }
                else scanNotificationOverflow = true;
                // The wake flag is set inside the lock, so exactly one caller posts the drain
                // until that drain clears scanNotificationQueued.
                if (!scanNotificationQueued) wake = scanNotificationQueued = true;
            }
            if (!wake) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                string[] paths, newPaths;
                bool overflow;
                lock (scanNotificationLock)
                {
                    // Copies and clears the shared lists in one locked step, so notices that
                    // arrive during processing start a fresh batch.
                    paths = scanNotificationPaths.ToArray();
                    newPaths = scanCreatedPaths.ToArray();
                    overflow = scanNotificationOverflow;
                    scanNotificationPaths.Clear(); scanCreatedPaths.Clear();
                    scanNotificationQueued = scanNotificationOverflow = false;
                }
                if (Exiting) return;
                // When the batch overflowed or holds more than 128 paths, a single call with null
                // replaces one call per path; for example, 200 notices give one call.
                if (overflow || paths.Length > 128) InvalidateDirectoryChecks(null);
                else foreach (var changed in paths) InvalidateDirectoryChecks(changed);
                // Created paths are removed from seen, so they are treated as unseen on the next
                // check.
                foreach (var createdPath in newPaths) seen.Remove(createdPath);
                // Stop then Start restarts the debounce interval, so repeated bursts push the
                // follow-up back.
                if (debounce != null) { debounce.Stop(); debounce.Start(); }
            }));
        }
        internal bool FileDragActive { get { return fileDragDepth > 0 || observedExternalDrag; } }
        /// <summary>
        /// Starts tracking a drag that began outside the app. It does nothing while any drag is
        /// already being tracked, so it can be called on every drag-over.
        /// </summary>
        internal void ObserveFileDrag()
        {
            if (fileDragDepth > 0 || observedExternalDrag) return;
            observedExternalDrag = true;
            foreach (var panel in Panels.OfType<FilesPanel>()) panel.HoldForFileDrag();
            if (observedDragTimer == null)
            {
                // The timer is created once and reused for later drags.
                observedDragTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                observedDragTimer.Tick += (o, e) =>
                {
                    // Virtual-key codes 1, 2 and 27 are the left button, the right button and
                    // Escape, and the 0x8000 bit means the key is down. The drag ends when both
                    // buttons are up or Escape is held.
                    if (((GetAsyncKeyState(1) & 0x8000) == 0 && (GetAsyncKeyState(2) & 0x8000) == 0) || (GetAsyncKeyState(27) & 0x8000) != 0)
                    {
                        // observedExternalDrag is cleared before EndFileDrag, so the
                        // FileDragActive check there can see the drag as over.
                        observedDragTimer.Stop(); observedExternalDrag = false; EndFileDrag();
                    }
                };
            }
            observedDragTimer.Start();
        }
        internal void BeginFileDrag()
        {
            fileDragDepth++;
            foreach (var panel in Panels.OfType<FilesPanel>()) panel.HoldForFileDrag();
        }
        internal void EndFileDrag()
        {
            // Clamped at zero, so the extra EndFileDrag from the external-drag timer, or an
            // unmatched end, cannot drive the count negative.
            fileDragDepth = Math.Max(0, fileDragDepth - 1);
            if (FileDragActive) return;
            // Settling is posted at Background priority and happens only once no drag of either
            // kind is active.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                foreach (var panel in Panels.OfType<FilesPanel>()) panel.SettleFileDrag();
                foreach (var panel in Panels.OfType<TasksPanel>()) panel.FinishFileDrag();
                if (managedDesktop != null)
                {
                    // A failed refresh of the managed desktop is passed to FailManagedDesktop
                    // instead of escaping the dispatcher callback.
                    try { managedDesktop.Refresh(false, false); }
                    catch (Exception error) { FailManagedDesktop(error); }
                }
            }));
        }
        /// <summary>
        /// Puts each path into one group and excludes it from every other visible group. Each path
        /// succeeds or rolls back alone; for example, with five paths of which two fail, three are
        /// moved and the status reports two failures.
        /// </summary>
        internal void DropIntoPartition(string[] paths, string group)
        {
            // A hidden group is not in AllGroups, so drops onto it are ignored.
            if (!AllGroups.Contains(group) || paths == null) return;
            int moved = 0;
            var failedPaths = new List<string>();
            var messages = new List<string>();
            foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Snapshots take copies of the Assignment objects, so a failure partway through
                // the steps below can restore both lists exactly.
                var oldAssignments = State.Assignments.Select(a => new Assignment { Path = a.Path, Group = a.Group }).ToList();
                var oldExclusions = State.Exclusions.Select(a => new Assignment { Path = a.Path, Group = a.Group }).ToList();
                try
                {
                    CloudBoundary.RequireAvailable(new[] { path });
                    if (!StorageEngine.Exists(path)) throw new FileNotFoundException("文件已不存在");
                    var asset = Store.Find(path);
                    var activeStorageEntry = asset != null && asset.Stage == "stored";
                    // A known asset is keyed by its current location; an unknown path is keyed by
                    // its full path.
                    var current = asset == null ? Path.GetFullPath(path) : asset.Current;
                    State.Assignments.RemoveAll(a => string.Equals(a.Path, current, StringComparison.OrdinalIgnoreCase));
                    State.Exclusions.RemoveAll(a => string.Equals(a.Path, current, StringComparison.OrdinalIgnoreCase));
                    State.Assignments.Add(new Assignment { Path = current, Group = group });
                    // Exclusions are added only for the groups visible now; hidden groups get
                    // none.
                    foreach (var other in AllGroups.Where(g => g != group)) State.Exclusions.Add(new Assignment { Path = current, Group = other });
                    Store.Collect(path);
                    // Only assets already in the stored stage force a strict save at once; a save
                    // failure rolls this path back like any other error.
                    if (activeStorageEntry) SaveStrict();
                    moved++;
                }
                catch (Exception error) { State.Assignments = oldAssignments; State.Exclusions = oldExclusions; failedPaths.Add(path); messages.Add(Path.GetFileName(path) + "：" + error.Message); RecordDiagnostic("collect", "operation-failed", 1); }
            }
            // The failed paths and the group are kept, so the partition menu can retry them.
            FailedPartitionPaths = failedPaths.ToArray();
            FailedPartitionGroup = group;
            Scan();
            // The status shows the count moved and, when some failed, their count plus at most the
            // first three error messages.
            LastPartitionDropStatus = "已放入“" + GroupName(group) + "” " + moved + " 项" + (failedPaths.Count == 0 ? "" : "；失败 " + failedPaths.Count + " 项。可在分区菜单重试。 " + string.Join("；", messages.Take(3)));
            ReportOperationStatus(LastPartitionDropStatus);
        }
        /// <summary>
        /// Uses the test hook when it is set; otherwise the point is truncated to integers and
        /// hit-tested natively.
        /// </summary>
        internal IntPtr PointerWindow(Point point)
        {
            if (DesktopWindowForTest == null) return HoverWindowFromPoint(new HoverNativePoint { X = (int)point.X, Y = (int)point.Y });
            return DesktopWindowForTest(point);
        }
        internal bool PointerHits(FrameworkElement element, Point point)
        {
            // The cheap bounds test runs first; the window test then rejects points covered by
            // another window.
            if (!PartitionHoverController.Bounds(element).Contains(point)) return false;
            var source = PresentationSource.FromVisual(element) as System.Windows.Interop.HwndSource;
            if (source == null) return false;
            var hit = PointerWindow(point);
            return hit != IntPtr.Zero && (hit == source.Handle || HoverIsChild(source.Handle, hit));
        }
        /// <summary>
        /// True when the pointer is over any panel, any files panel flyout, the managed desktop
        /// layer or the Explorer desktop.
        /// </summary>
        internal bool PointerAllowsDesktopBridge(Point point)
        {
            var hit = PointerWindow(point);
            if (hit == IntPtr.Zero) return false;
            foreach (var window in Panels)
            {
                var source = PresentationSource.FromVisual(window) as System.Windows.Interop.HwndSource;
                if (source != null && (source.Handle == hit || HoverIsChild(source.Handle, hit))) return true;
                var files = window as FilesPanel;
                if (files != null)
                {
                    source = files.FlyoutVisual == null ? null : PresentationSource.FromVisual(files.FlyoutVisual) as System.Windows.Interop.HwndSource;
                    if (source != null && (source.Handle == hit || HoverIsChild(source.Handle, hit))) return true;
                }
            }
            return ManagedDesktopNative.IsLayer(hit) || ManagedDesktopNative.IsExplorerDesktop(hit);
        }
        internal bool TryReadDesktopPointer(out Point point)
        {
            // The test hook returns a nullable point, and null reports no pointer.
            if (DesktopPointerForTest != null) { var simulated = DesktopPointerForTest(); point = simulated ?? new Point(); return simulated != null; }
            HoverNativePoint raw;
            if (GetCursorPos(out raw)) { point = new Point(raw.X, raw.Y); return true; }
            point = new Point();
            return false;
        }
        /// <summary>
        /// Private event over partitionHoverPreferenceChanged, raised after the hover preference
        /// changes.
        /// </summary>
        event Action PartitionHoverPreferenceChanged
        {
            add { partitionHoverPreferenceChanged += value; }
            remove { partitionHoverPreferenceChanged -= value; }
        }
        internal void OpenHoverPartition(FilesPanel panel, FrameworkElement anchor, TasksPanel owner)
        {
            if (!State.HoverExpandPartitions) return;
            // The controller is created only when a hover first opens with the preference on.
            if (partitionHover == null) partitionHover = new PartitionHoverController(this);
            partitionHover.Open(panel, anchor, owner);
        }
        internal bool PartitionHoverHolds(TasksPanel panel) { return partitionHover != null && partitionHover.Holds(panel); }
        internal bool HoverOwnsPartition(FilesPanel panel) { return partitionHover != null && partitionHover.Owns(panel); }
        /// <summary>
        /// On a failed save the old value is restored and false is returned with the error;
        /// listeners are notified only after a successful save.
        /// </summary>
        internal bool SetPartitionHover(bool value, out string error)
        {
            var old = State.HoverExpandPartitions;
            State.HoverExpandPartitions = value;
            if (!TrySaveState(out error)) { State.HoverExpandPartitions = old; return false; }
            // Switching off also disables a controller that already exists.
            if (!value && partitionHover != null) partitionHover.Disable();
            if (partitionHoverPreferenceChanged != null) partitionHoverPreferenceChanged();
            return true;
        }
        internal System.Windows.Controls.MenuItem CreatePartitionHoverMenuItem()
        {
            var item = new System.Windows.Controls.MenuItem { Header = "鼠标悬停展开分区", Name = "HoverExpandPartitions", IsCheckable = true, IsChecked = State.HoverExpandPartitions };
            Action sync = () => item.IsChecked = State.HoverExpandPartitions;
            var listening = false;
            // Sync on Loaded picks up changes made while the item was unloaded; the listening flag
            // keeps repeated Loaded events from subscribing twice.
            item.Loaded += delegate(object o, RoutedEventArgs e) { sync(); if (!listening) { PartitionHoverPreferenceChanged += sync; listening = true; } };
            // Unsubscribing on Unloaded keeps the event from holding closed menu items alive.
            item.Unloaded += delegate(object o, RoutedEventArgs e) { if (listening) { PartitionHoverPreferenceChanged -= sync; listening = false; } };
            item.Click += delegate(object o, RoutedEventArgs e) {
                string error;
                // A checkable item has already flipped IsChecked before Click, so that value is
                // the request, and sync flips it back when the save fails.
                if (!SetPartitionHover(item.IsChecked, out error)) { sync(); ReportOperationStatus("悬停设置未保存，原设置已保留：" + error); }
            };
            return item;
        }
        internal System.Windows.Controls.ContextMenu CreatePartitionHoverMenu()
        {
            return new System.Windows.Controls.ContextMenu { Items = { CreatePartitionHoverMenuItem() } };
        }
        internal System.Windows.Controls.CheckBox CreatePartitionHoverToggle(System.Windows.Controls.TextBlock status)
        {
            var toggle = new System.Windows.Controls.CheckBox { Name = "HoverExpandPartitions", Content = "鼠标悬停展开分区", IsChecked = State.HoverExpandPartitions, Margin = new Thickness(3, 6, 3, 8), ToolTip = "移入分区入口展开，经过入口与内容之间的空隙时保持；离开后关闭。" };
            Action sync = () => toggle.IsChecked = State.HoverExpandPartitions;
            var listening = false;
            toggle.Loaded += delegate(object o, RoutedEventArgs e) { sync(); if (!listening) { PartitionHoverPreferenceChanged += sync; listening = true; } };
            toggle.Unloaded += delegate(object o, RoutedEventArgs e) { if (listening) { PartitionHoverPreferenceChanged -= sync; listening = false; } };
            toggle.Click += delegate(object o, RoutedEventArgs e) {
                string error;
                // IsChecked is nullable; == true treats the indeterminate state as off.
                if (!SetPartitionHover(toggle.IsChecked == true, out error)) { sync(); status.Text = "悬停设置未保存，原设置已保留。"; return; }
                status.Text = State.HoverExpandPartitions ? "已启用分区悬停展开。" : "已关闭分区悬停展开。";
            };
            return toggle;
        }
        internal bool HasOpenInteractionDialog(Window owner)
        {
            // True when any other visible window is open that is neither a panel window nor a
            // desktop interaction surface.
            return Windows.Cast<Window>().Any(w => !ReferenceEquals(w, owner) && w.IsVisible && !(w is PanelWindow) && !(w is IDesktopInteractionSurface));
        }
        public bool IsIsolated { get; private set; }
        public bool IsInteractionLab { get; set; }
        public bool HasUndo { get { return history.Count > 0; } }
        public IEnumerable<string> AllGroups
        {
            get
            {
                // Model groups come first, then theme names, and hidden names are filtered out.
                // The sequence is lazy, so each enumeration reads the current state.
                return Model.Groups.Concat(State.Themes.Select(t => t.Name))
                    .Where(g => !State.HiddenGroups.Contains(g));
            }
        }

        internal List<Asset> OrderedAssets(IEnumerable<Asset> assets, string group = "")
        {
            var materials = assets.Where(a => a != null).GroupBy(a => a.Id).Select(g => g.First()).ToList();
            var geometry = State.Layout.FirstOrDefault(p => p.Key == "group:" + group) ?? new Placement();
            var entries = materials.Select(a => Entries.FirstOrDefault(x => string.Equals(x.Path, a.Current, StringComparison.OrdinalIgnoreCase))
                ?? new Entry { Path = a.Current ?? a.Original ?? "", Name = Path.GetFileName(a.Current ?? a.Original ?? ""), Directory = a.Directory, Modified = DateTime.MinValue }).ToList();
            return FileSortRules.Sort(this, geometry, entries).Select(e => materials.First(a => string.Equals(a.Current ?? a.Original ?? "", e.Path, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>
        /// Known ids come back in sorted order, with ids that have no asset added after them in
        /// their first-seen order. For example, [a, b, a, x] with no asset x gives the sorted a and
        /// b, then x.
        /// </summary>
        internal List<string> OrderedMaterialIds(Todo task)
        {
            return OrderedAssets(task.AssetIds.Distinct().Select(id => State.Assets.FirstOrDefault(a => a.Id == id)), task.Group).Select(a => a.Id)
                .Concat(task.AssetIds.Distinct().Where(id => !State.Assets.Any(a => a.Id == id))).ToList();
        }
    }
}
