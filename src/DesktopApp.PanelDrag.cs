/*
 * Shuts the application down, runs the drag and snap behaviour of desktop panels and their column
 * groups, resizes column edges, and offers small helpers for file preview, group focus and
 * recovery reporting. A panel drag is one shared panelDrag session: BeginPanelDrag snapshots the
 * affected panels, MoveActiveDrag repositions them on each pointer update, and FinishActiveDrag
 * (or CancelPanelDrag, which goes through it) either commits the layout or restores the snapshot
 * before clearing the session. Column handles are reflowed by RefreshGroupHandles only while no
 * drag is in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Norvetra
{
    public partial class DesktopApp : Application
    {
        /// <summary>
        /// Opens Explorer with the /select switch so the file is highlighted in its folder; any
        /// launch failure is shown to the user rather than thrown.
        /// </summary>
        public void Reveal(string path) { try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch (Exception e) { UI.Notify(e.Message); } }

        public void Quit()
        {
            // The quitting flag makes repeated calls harmless, and a true result from
            // DeferStartupCollectionExit, which receives Quit itself, stops this call before any
            // state changes.
            if (quitting) return;
            if (DeferStartupCollectionExit(Quit)) return;
            quitting = true;
            // Watchers are silenced before exit files are prepared, so file moves made during
            // shutdown do not raise their handlers.
            foreach (FileSystemWatcher w in watchers) w.EnableRaisingEvents = false;
            // Minimized panels are skipped so their minimized geometry is not stored as the
            // remembered placement.
            foreach (PanelWindow p in Panels) if (p.WindowState != WindowState.Minimized) p.Remember();
            var incomplete = PrepareExitFiles();
            if (incomplete.Count > 0)
                UI.Notify("部分文件位置尚未确认。可通过“一键恢复丢失文件”检查；关闭提示后退出，下次运行可继续核对：\n" + State.Vault + "\n" + string.Join("\n", incomplete));
            // The session stays marked active only when some file locations are unconfirmed,
            // letting the next run continue checking them.
            State.SessionActive = incomplete.Count > 0;
            Exiting = true;
            RestoreIconSession();
            if (desktopGuard != null) desktopGuard.Dispose();
            StopLifecycleObserver();
            StopHotkeys(); Save(); foreach (FileSystemWatcher w in watchers) w.Dispose();
            // The tray icon is hidden before its icon and object are disposed.
            if (tray != null) { tray.Visible = false; tray.Icon.Dispose(); tray.Dispose(); }
            Shutdown();
        }

        /// <summary>
        /// A panel drag counts only once Started is set, that is after the pointer has passed the
        /// system drag threshold.
        /// </summary>
        public bool IsDragging { get { return FileDragActive || (panelDrag != null && panelDrag.Started); } }

        /// <summary>
        /// The card inset is 12 only for a TasksPanel whose overview is expanded and ready;
        /// CardBounds shrinks the window by it on every side, e.g. a 300x200 panel at (100,100)
        /// gives a card at (112,112) sized 276x176.
        /// </summary>
        internal static double CardInset(PanelWindow p) { TasksPanel t = p as TasksPanel; return t != null && t.OverviewExpandedReady ? 12 : 0; }
        internal static Rect CardBounds(PanelWindow p) { double r = CardInset(p); return new Rect(p.Left + r, p.Top + r, p.Width - 2 * r, p.Height - 2 * r); }

        public void CancelPanelDrag(PanelWindow anchor)
        {
            // Only the panel that owns the current session may cancel it.
            if (panelDrag == null || !ReferenceEquals(panelDrag.Anchor, anchor)) return;
            // Clearing Started makes FinishActiveDrag treat the drop as not accepted, so every
            // snapshotted panel returns to its starting bounds and placement.
            panelDrag.Started = false;
            FinishActiveDrag(anchor);
            Save();
        }

        static Rect Bounds(PanelWindow p) { return new Rect(p.Left, p.Top, p.Width, p.Height); }
        /// <summary>
        /// An ungrouped panel forms a column of one; otherwise every visible non-toolbar panel
        /// sharing its ColumnGroup is returned.
        /// </summary>
        List<PanelWindow> ColumnMembers(PanelWindow p) { return string.IsNullOrEmpty(p.Place.ColumnGroup) ? new List<PanelWindow> { p } : Panels.Where(o => o.Key != "toolbar" && o.Place.Visible && o.Place.ColumnGroup == p.Place.ColumnGroup).ToList(); }

        public void BeginPanelDrag(PanelWindow anchor, bool wholeGroup)
        {
            RecordDiagnostic(wholeGroup ? "group-drag-start" : "panel-drag-start", "ok", 1);
            var members = ColumnMembers(anchor);
            foreach (FilesPanel f in members.OfType<FilesPanel>()) f.CloseFlyout();
            // WholeGroup is kept only when the column really has more than one member; FormerGroup
            // lets a later move detach the anchor from it.
            panelDrag = new PanelDragSession { Anchor = anchor, WholeGroup = wholeGroup && members.Count > 1, FormerGroup = anchor.Place.ColumnGroup, Area = SystemParameters.WorkArea };
            // Bounds, group names and placement fields are copied per member so a rejected drop
            // can restore each panel exactly.
            foreach (var m in members) { m.Remember(); panelDrag.Before[m] = Bounds(m); panelDrag.Groups[m] = m.Place.ColumnGroup; panelDrag.Placements[m] = new Placement { ColumnGroup = m.Place.ColumnGroup, CapInset = m.Place.CapInset, H = m.Place.H, FoldH = m.Place.FoldH }; }
        }

        /// <summary>
        /// x and y are the proposed top-left of the anchor window; false means this anchor has no
        /// session, true means the move was handled.
        /// </summary>
        public bool MoveActiveDrag(PanelWindow anchor, double x, double y, Rect area, bool free)
        {
            var drag = panelDrag;
            if (drag == null || !ReferenceEquals(drag.Anchor, anchor)) return false;
            var a = drag.Before[anchor];
            double dx = x - a.Left, dy = y - a.Top;
            // Until the pointer leaves the system drag rectangle nothing moves and the drag stays
            // unstarted.
            if (!drag.Started && Math.Abs(dx) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(dy) < SystemParameters.MinimumVerticalDragDistance) return true;
            drag.Started = true;
            drag.Free = free;
            drag.Area = area;
            if (drag.WholeGroup)
            {
                // The whole column is moved as one rectangle, the union of the starting bounds,
                // and snapping is measured against panels outside the column.
                var b = Rect.Empty;
                foreach (var bounds in drag.Before.Values) b.Union(bounds);
                var others = Panels.Where(p => p.Key != "toolbar" && p.Place.Visible && !drag.Before.ContainsKey(p)).Select(CardBounds);
                var origin = new Point(b.Left + dx, b.Top + dy);
                var clamped = free ? ClampPosition(origin, b.Size, area) : Magnet(drag, origin, b.Size, area, others);
                // The offset is recomputed from the clamped or snapped position so every member
                // shifts by the same amount and the column keeps its internal layout.
                dx = clamped.X - b.Left;
                dy = clamped.Y - b.Top;
                foreach (var item in drag.Before) { item.Key.Left = item.Value.Left + dx; item.Key.Top = item.Value.Top + dy; }
            }
            else
            {
                // The first real move of a single grouped panel pulls it out of its column once,
                // clearing its group and recording any vertical offset the anchor has gained since
                // the snapshot, which is added to later y values.
                if (!drag.Detached && !string.IsNullOrEmpty(drag.FormerGroup))
                {
                    anchor.Place.ColumnGroup = "";
                    drag.Detached = true;
                    anchor.RefreshGroupHandle(true, true);
                    drag.DetachedOffsetY = anchor.Top - a.Top;
                    RefreshGroupHandles();
                }
                // Once detached, the panels of the former column are left out of snapping targets,
                // so the dragged panel is not pulled back to them.
                var others = Panels.Where(p => !ReferenceEquals(p, anchor) && p.Key != "toolbar" && p.Place.Visible && (!drag.Detached || !drag.Before.ContainsKey(p))).Select(CardBounds);
                double inset = CardInset(anchor);
                // Snapping works on the card rather than the window, so the inset is added here
                // and removed again when the window position is set.
                var pos = new Point(x + inset, y + drag.DetachedOffsetY + inset);
                var size = new Size(anchor.Width - 2 * inset, anchor.Height - 2 * inset);
                var clamped = free ? ClampPosition(pos, size, area) : Magnet(drag, pos, size, area, others);
                anchor.Left = clamped.X - inset;
                anchor.Top = clamped.Y - inset;
            }
            // A free move drops any sticky snap so the next magnetic move starts fresh.
            if (free) { drag.SnapX = null; drag.SnapY = null; }
            return true;
        }

        static Point ClampPosition(Point p, Size size, Rect area) { return new Point(Math.Max(area.Left, Math.Min(p.X, area.Right - size.Width)), Math.Max(area.Top, Math.Min(p.Y, area.Bottom - size.Height))); }
        static Point Magnet(PanelDragSession drag, Point p, Size size, Rect area, IEnumerable<Rect> others)
        {
            var rects = others.ToList();
            // Candidate positions where a held snap is still valid: the work-area edges, plus, for
            // each rect overlapping the dragged span on the other axis, aligned left and right
            // edges and both abutting positions.
            var setsX = new List<double> { area.Left, area.Right - size.Width }; var setsY = new List<double> { area.Top, area.Bottom - size.Height };
            foreach (var r in rects) { if (p.Y + size.Height >= r.Top && p.Y <= r.Bottom) setsX.AddRange(new[] { r.Left, r.Right - size.Width, r.Right, r.Left - size.Width }); if (p.X + size.Width >= r.Left && p.X <= r.Right) setsY.AddRange(new[] { r.Top, r.Bottom - size.Height, r.Bottom, r.Top - size.Height }); }
            var raw = Model.Snap(p.X, p.Y, size.Width, size.Height, area, rects, 12);
            // A held snap is released when the pointer is more than 24 away from it or it no
            // longer matches any candidate; e.g. SnapX 200 holds at p.X 215 but is dropped at p.X
            // 230.
            if (drag.SnapX != null && (Math.Abs(p.X - drag.SnapX.Value) > 24 || !setsX.Any(v => Math.Abs(v - drag.SnapX.Value) < .1))) drag.SnapX = null;
            if (drag.SnapY != null && (Math.Abs(p.Y - drag.SnapY.Value) > 24 || !setsY.Any(v => Math.Abs(v - drag.SnapY.Value) < .1))) drag.SnapY = null;
            // A new snap is held only when Model.Snap actually moved the point, and the held value
            // wins over the raw one until released.
            if (drag.SnapX == null && Math.Abs(raw.X - p.X) > .01) drag.SnapX = raw.X;
            if (drag.SnapY == null && Math.Abs(raw.Y - p.Y) > .01) drag.SnapY = raw.Y;
            return ClampPosition(new Point(drag.SnapX ?? raw.X, drag.SnapY ?? raw.Y), size, area);
        }
        FilesPanel ColumnTarget(PanelWindow anchor) { return null; }
        public bool ActiveDropBlocked(PanelWindow anchor)
        {
            var drag = panelDrag; if (drag == null || !ReferenceEquals(drag.Anchor, anchor)) return false;
            var members = drag.WholeGroup ? drag.Before.Keys.ToList() : new List<PanelWindow> { anchor };
            // A drop is blocked when any moved card is not wholly inside the work area recorded
            // for the drag.
            return members.Any(p => !drag.Area.Contains(CardBounds(p)));
        }
        public string ActiveDropLabel(PanelWindow anchor)
        {
            // Labels are chosen in priority order: out of bounds, column target, whole group,
            // free, detached, then the default.
            if (ActiveDropBlocked(anchor)) return "超出屏幕范围";
            FilesPanel target = ColumnTarget(anchor); if (target != null) return "松手成组 · 统一宽度 " + target.Width.ToString("0");
            if (panelDrag != null && ReferenceEquals(panelDrag.Anchor, anchor))
            {
                if (panelDrag.WholeGroup) return "整组同步移动 · 松手放置";
                if (panelDrag.Free) return "自由摆放 · 本次不成组";
                if (panelDrag.Detached) return "拖出单个分区 · 松手拆组";
            }
            return "松手放置 · 贴合自动成组";
        }

        public bool FinishActiveDrag(PanelWindow anchor)
        {
            var drag = panelDrag;
            if (drag == null || !ReferenceEquals(drag.Anchor, anchor)) return false;
            // A drop is accepted only if the pointer passed the drag threshold and every moved
            // card fits the work area.
            bool accepted = drag.Started && !ActiveDropBlocked(anchor);
            if (accepted && !drag.WholeGroup && drag.Detached)
            {
                var members = drag.Before.Keys.Where(p => !ReferenceEquals(p, anchor) && p.Place.Visible).OrderBy(p => p.Top).ToList();
                // With fewer than two panels left, the former column cannot stand, so its
                // remainder is ungrouped; otherwise the remaining members, ordered top to bottom,
                // are regrouped by SplitSpatialGroup.
                if (members.Count < 2) { foreach (PanelWindow p in members) p.Place.ColumnGroup = ""; }
                else
                {
                    SplitSpatialGroup(members);
                    // The split can move panels, so the bounds check is repeated afterwards.
                    if (ActiveDropBlocked(anchor)) accepted = false;
                }
            }
            if (!accepted)
            {
                foreach (var item in drag.Before)
                {
                    Placement p = drag.Placements[item.Key];
                    item.Key.Place.ColumnGroup = p.ColumnGroup; item.Key.Place.CapInset = p.CapInset; item.Key.Place.H = p.H; item.Key.Place.FoldH = p.FoldH;
                    // The shape is applied before the saved bounds are written back so the
                    // restored size is not overridden by it.
                    item.Key.ApplyShape(); item.Key.Left = item.Value.Left; item.Key.Top = item.Value.Top; item.Key.Width = item.Value.Width; item.Key.Height = item.Value.Height;
                }
            }
            else if (!drag.Free)
            {
                var target = ColumnTarget(anchor); if (target != null) { anchor.Left = target.Left; anchor.Width = target.Width; }
                // On a magnetic drop the anchor may join a touching column; when it was detached,
                // the former column members are passed along, otherwise null.
                AutoJoinColumn(anchor, drag.Detached ? drag.Before.Keys.Where(p => !ReferenceEquals(p, anchor)) : null);
            }
            RecordDiagnostic(drag.WholeGroup ? "group-drag-end" : "panel-drag-end", accepted ? "ok" : "cancelled-or-blocked", 1);
            foreach (PanelWindow p in drag.Before.Keys) p.Remember();
            // The session is cleared before the handle refresh so IsDragging is false and
            // RefreshGroupHandles reflows the columns.
            panelDrag = null;
            foreach (PanelWindow p in Panels) p.RefreshGroupHandle(true, false);
            RefreshGroupHandles();
            return true;
        }

        public void RefreshGroupHandles()
        {
            foreach (PanelWindow p in Panels) p.RefreshGroupHandle(true, false);
            if (IsDragging) return;
            // Each visible group is reflowed once, starting from its topmost member.
            foreach (var g in Panels.Where(p => p.Place.Visible && !string.IsNullOrEmpty(p.Place.ColumnGroup)).GroupBy(p => p.Place.ColumnGroup)) ReflowColumn(g.OrderBy(p => p.Top).First());
        }

        /// <summary>
        /// Returns false only when the anchor is ungrouped or folded; a resize rejected for leaving
        /// the work area or creating an overlap still returns true, with nothing changed.
        /// </summary>
        public bool ResizeColumnEdge(PanelWindow anchor, string edge, double dx, double dy)
        {
            if (string.IsNullOrEmpty(anchor.Place.ColumnGroup) || anchor.Place.Folded) return false;
            var members = ColumnMembers(anchor); var before = Bounds(anchor); double width = before.Width, height = before.Height, left = before.X, top = before.Y;
            // Edge letters combine, such as "TL"; dragging a left or top edge keeps the opposite
            // edge fixed, e.g. width 300 with dx -20 on "L" gives width 320 and left = right -
            // 320, never below MinWidth or MinHeight.
            if (edge.Contains("L") || edge.Contains("R")) { width = Math.Max(anchor.MinWidth, width + (edge.Contains("L") ? -dx : dx)); if (edge.Contains("L")) left = before.Right - width; }
            if (edge.Contains("T") || edge.Contains("B")) { height = Math.Max(anchor.MinHeight, height + (edge.Contains("T") ? -dy : dy)); if (edge.Contains("T")) top = before.Bottom - height; }
            var nextByPanel = members.ToDictionary(p => p, Bounds);
            nextByPanel[anchor] = new Rect(left, top, width, height);
            double delta = nextByPanel[anchor].Bottom - before.Bottom;
            // Members whose stored Y lies at or below the anchor's stored bottom follow the change
            // in the anchor's bottom edge.
            foreach (PanelWindow p in members.Where(x => !ReferenceEquals(x, anchor) && x.Place.Y >= anchor.Place.Y + anchor.Place.H)) { var r = nextByPanel[p]; r.Y += delta; nextByPanel[p] = r; }
            var area = SystemParameters.WorkArea;
            // The work area of the monitor under the anchor is used once the window has a
            // presentation source.
            if (PresentationSource.FromVisual(anchor) != null) area = anchor.WorkAreaAt(anchor.PointToScreen(new Point(0, 0)));
            if (nextByPanel.Values.Any(r => r.X < area.Left || r.Y < area.Top || r.Right > area.Right || r.Bottom > area.Bottom)) return true;
            var others = Panels.Where(p => p.Key != "toolbar" && p.Place.Visible && !members.Contains(p)).Select(Bounds).ToList();
            foreach (var pair in nextByPanel)
            {
                // Only new overlaps are rejected; a panel already intersecting another may keep
                // doing so.
                foreach (var o in others) if (pair.Value.IntersectsWith(o) && !Bounds(pair.Key).IntersectsWith(o)) return true;
                foreach (var q in nextByPanel.Where(other => !ReferenceEquals(other.Key, pair.Key))) if (pair.Value.IntersectsWith(q.Value) && !Bounds(pair.Key).IntersectsWith(Bounds(q.Key))) return true;
            }
            // Auto height is turned off so a later reflow keeps the manual height.
            anchor.Place.AutoHeight = false;
            foreach (var item in nextByPanel) { item.Key.Left = item.Value.Left; item.Key.Top = item.Value.Top; item.Key.Width = item.Value.Width; item.Key.Height = item.Value.Height; item.Key.Remember(); }
            RefreshGroupHandles();
            return true;
        }

        public void ReportErrors(IEnumerable<string> errors)
        {
            // Errors are kept in RecoveryIssues, and a four-second warning balloon appears only
            // when a tray icon exists.
            RecoveryIssues.AddRange(errors);
            if (tray != null)
            {
                tray.ShowBalloonTip(4000, "部分操作未完成", "文件已保留。可在设置的恢复面板查看并重试。", System.Windows.Forms.ToolTipIcon.Warning);
            }
        }
        public void FocusGroup(string group)
        {
            // From overview version 1 the group opens as a partition of the first TasksPanel;
            // otherwise the FilesPanel keyed "group:" plus the name is shown, unfolded and
            // re-rendered, and a missing panel makes this a no-op.
            if (State.OverviewVersion >= 1)
            {
                var o = Panels.OfType<TasksPanel>().FirstOrDefault();
                if (o != null)
                {
                    o.Place.Visible = true; o.Show(); o.SelectOverviewPartition(group); return;
                }
            }
            var f = Panels.OfType<FilesPanel>().FirstOrDefault(x => x.Key == "group:" + group);
            if (f == null) return;
            f.Place.Visible = true; if (f.Place.Folded) f.ToggleFold();
            f.Show(); f.Render();
        }

        public void Preview(string path)
        {
            var dialog = UI.Dialog(Path.GetFileName(path), 650);
            var body = new StackPanel { Margin = new Thickness(16) };
            dialog.Content = new ScrollViewer { Content = body, MaxHeight = 500 };
            try
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (new[] { ".txt", ".md", ".csv", ".json", ".log" }.Contains(ext))
                {
                    // Only the first 8000 characters of a text file are read for the preview.
                    using (var reader = new StreamReader(path))
                    {
                        var buffer = new char[8000];
                        int read = reader.Read(buffer, 0, buffer.Length);
                        body.Children.Add(UI.Text(new string(buffer, 0, read), 12));
                    }
                }
                else if (new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" }.Contains(ext))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole image at EndInit so the file is not held open
                    // afterwards, and decoding at 600 pixels wide limits memory for large images.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(path);
                    image.DecodePixelWidth = 600;
                    image.EndInit();
                    body.Children.Add(new Image { Source = image, MaxHeight = 380, Stretch = Stretch.Uniform });
                }
                else body.Children.Add(UI.Text("此类型显示文件信息，点击打开使用系统默认程序。\n" + path, 13));
            }
            catch
            {
                // Any read or decode failure shows one fallback message, and the open button is
                // added in every case.
                body.Children.Add(UI.Text("无法预览，文件可能被其他程序占用。", 13));
            }
            body.Children.Add(UI.Button("打开文件", () => Open(path)));
            dialog.Show();
        }

        public void RecoveryDialog() { CreateRecoveryWindow().Show(); }
        public void ArchiveTheme(string group) { CreateArchiveSelectionWindow(group).Show(); }

        internal void RecordFileUseSafely(string path)
        {
            // The file operation has already happened, so a failure to record its use is reported
            // instead of thrown.
            try { RecordUse(path); }
            catch (Exception e) { ReportOperationStatus("文件操作已完成，但最近使用记录未保存：" + e.Message); }
        }

        public DateTime FileLastUsed(string path)
        {
            Asset asset = Store.Find(path);
            string key = asset == null ? path : asset.Id;
            // Uses recorded under either the asset id or the raw path match case-insensitively;
            // DateTime.MinValue is returned when nothing matches.
            return State.Uses.Where(u => string.Equals(u.AssetId, key, StringComparison.OrdinalIgnoreCase) || string.Equals(u.AssetId, path, StringComparison.OrdinalIgnoreCase)).Select(u => u.Last).DefaultIfEmpty(DateTime.MinValue).Max();
        }

    }
}
