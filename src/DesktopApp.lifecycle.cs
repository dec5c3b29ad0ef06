/*
 * Moves desktop files into the vault and back, ties them to groups, and runs the dialogs and
 * layout that sit on top of those moves. Every change to files or links first calls Checkpoint,
 * which pushes an UndoFrame with copies of the assignment and exclusion lists. Each move is then
 * recorded in that frame, and the frame is popped again when there is nothing to undo or the
 * change fails. Undo replays the recorded moves in the opposite direction and then puts the copied
 * lists back. Most operations end with Save and then either Scan or RenderFiles, so the saved
 * state and the panels agree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;

namespace Norvetra
{
    public partial class DesktopApp
    {
        /// <summary>
        /// The checks run from cheapest to costliest, and any one of them can reject the entry.
        /// Only IOException and UnauthorizedAccessException become false; any other exception goes
        /// up to the caller.
        /// </summary>
        internal bool StartupEligible(Entry entry)
        {
            if (InPlaceMode) return VirtualStartupEligible(entry);
            // The entry must lie under one of the desktop roots and must not be managed by cloud
            // sync. Nothing is eligible at all while automatic mode is off.
            if (!State.Automatic || !roots.Any(r => StorageEngine.Within(entry.Path, r)) || CloudBoundary.IsManaged(entry.Path)) return false;
            var asset = Store.Find(entry.Path);
            // An asset the store already knows is skipped once it has left the "desktop" stage,
            // unless it is only a reference.
            if (asset != null && asset.Stage != "desktop" && !asset.ReferenceOnly) return false;
            // Both lists are compared case-insensitively, so a file the user put back or unlinked
            // is never collected again automatically.
            if (State.IgnoredCandidates.Contains(entry.Path, StringComparer.OrdinalIgnoreCase) || State.Exclusions.Any(x => string.Equals(x.Path, entry.Path, StringComparison.OrdinalIgnoreCase)))
                return false;
            // Office lock files ("~$" prefix) and partial downloads are skipped because they are
            // still in use or still being written.
            if (entry.Name.StartsWith("~$") || entry.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || entry.Name.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase)) return false;
            // RequireMove raises an exception when the move across the cloud boundary is not
            // allowed. When it passes, the answer comes from CollectionTreeStable, called with its
            // last flag false.
            try { CloudBoundary.RequireMove(entry.Path, State.Vault, entry.Directory); return CollectionTreeStable(entry.Path, entry.Directory, false); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        public void RegisterSettings(Toolbar window)
        {
            // The stored toolbar is left out of panel toggling in Toggle and is hidden on its own
            // there.
            toolbar = window;
        }
        /// <summary>
        /// Each Assignment is copied into a new object, so later edits to the State lists cannot
        /// change the snapshot. Callers must pop the frame again if the operation fails or records
        /// nothing.
        /// </summary>
        UndoFrame Checkpoint()
        {
            var frame = new UndoFrame
            {
                Links = State.Assignments.Select(a => new Assignment { Path = a.Path, Group = a.Group }).ToList(),
                Exclusions = State.Exclusions.Select(a => new Assignment { Path = a.Path, Group = a.Group }).ToList()
            };
            history.Push(frame);
            return frame;
        }
        public void CollectPaths(string[] paths, bool report)
        {
            var frame = Checkpoint();
            var errors = new System.Collections.Generic.List<string>();
            foreach (var path in paths)
                try
                {
                    // Only paths that are already shown as entries are collected; any other path
                    // is skipped without an error message.
                    if (!Entries.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
                    // A file that is already stored gets no MoveUndo, so undo will not send it
                    // back to the desktop.
                    var before = Store.Find(path); bool wasStored = before != null && before.Stage == "stored";
                    var asset = Store.Collect(path);
                    if (!wasStored) frame.Moves.Add(new MoveUndo { Id = asset.Id, WasStored = false, BeforePath = path });
                }
                catch (Exception ex) { errors.Add(Path.GetFileName(path) + "：" + ex.Message); }
            // A frame with no moves is dropped, so the next Undo does not use up a step that does
            // nothing.
            if (frame.Moves.Count == 0) history.Pop();
            Save();
            // Collected files have left their desktop paths. Dropping entries that no longer exist
            // and then adding the stored assets keeps each file listed at its new Current path.
            Entries = Entries.Where(f => StorageEngine.Exists(f.Path)).ToList();
            foreach (var asset in State.Assets.Where(a => a.Stage == "stored" && !Entries.Any(f => f.Path == a.Current)))
                try { Entries.Add(ReadEntry(asset.Current)); } catch { }
            RenderFiles();
            if (errors.Count > 0) ReportErrors(errors.ToArray());
        }
        public void Assign(string[] paths, string group)
        {
            // A group that does not exist is ignored without telling the user.
            if (!AllGroups.Contains(group)) return;
            // A dropped path that is not yet an entry is read in after a cloud availability check.
            // A failure is reported at once for that file only.
            foreach (var p in paths.Where(p => !Entries.Any(f => string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase))))
                try
                {
                    if (StorageEngine.Exists(p))
                    {
                        CloudBoundary.RequireAvailable(p);
                        Entries.Add(ReadEntry(p));
                    }
                }
                catch (Exception ex) { ReportErrors(new[] { Path.GetFileName(p) + "：" + ex.Message }); }
            // Targets are the dropped paths that are now entries. If none remain, the user is told
            // and no frame is pushed.
            var targets = paths.Where(p => Entries.Any(f => string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase))).ToList();
            if (targets.Count == 0) { UI.Notify("请拖入当前桌面或已收纳的文件。"); return; }
            // The frame is pushed after the entries are loaded but before any move. It is kept
            // even when no move is recorded, because the links snapshot still undoes the new
            // assignment.
            var undoSet = Checkpoint();
            var errors = new System.Collections.Generic.List<string>();
            foreach (var p in targets)
                try {
                    Asset before = Store.Find(p); bool wasStored = before != null && before.Stage == "stored";
                    var asset = Store.Collect(p);
                    if (!wasStored) undoSet.Moves.Add(new MoveUndo { Id = asset.Id, WasStored = false, BeforePath = p });
                    // Links are keyed by the path after collection, so the assignment points at
                    // the file's vault location.
                    var current = asset.Current;
                    // Adding the file by hand removes an earlier exclusion for the same pair. The
                    // Any check keeps the pair from being listed twice.
                    State.Exclusions.RemoveAll(a => a.Path == current && a.Group == group);
                    if (!State.Assignments.Any(a => a.Path == current && a.Group == group))
                        State.Assignments.Add(new Assignment { Path = current, Group = group });
                } catch (Exception ex) { errors.Add(Path.GetFileName(p) + "：" + ex.Message); }
            Save(); Scan(); if (errors.Count > 0) ReportErrors(errors.ToArray());
        }
        public void RemoveLink(string path, string group)
        {
            var frame = Checkpoint();
            // Paths are matched case-insensitively here. The exclusion records that this file was
            // taken out of this group on purpose.
            State.Assignments.RemoveAll(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase) && a.Group == group);
            if (!State.Exclusions.Any(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase) && a.Group == group))
                State.Exclusions.Add(new Assignment { Path = path, Group = group });
            string stateError;
            // If the state cannot be written, both lists are set back to the frame's copies and
            // the frame is dropped. This leaves memory matching the last saved state; the panels
            // are redrawn either way.
            if (!TrySaveState(out stateError))
            {
                State.Assignments = frame.Links;
                State.Exclusions = frame.Exclusions;
                history.Pop();
                RecordDiagnostic("remove-link", stateError, 1);
            }
            RenderFiles();
        }
        public void RestoreFile(string path)
        {
            var asset = Store.Find(path);
            // Only stored assets can be put back; anything else gets a status message and no
            // frame.
            if (asset == null || asset.Stage != "stored")
            {
                ReportOperationStatus("此文件已在桌面上");
                return;
            }
            var undoSet = Checkpoint();
            try
            {
                // The vault path is captured before the restore changes asset.Current, so Undo
                // knows where the file came from.
                var stored = asset.Current;
                // Reference-only assets in in-place mode go through their own return routine
                // instead of Store.Restore.
                if (InPlaceMode && asset.ReferenceOnly) ReturnInPlaceToDesktop(asset);
                else Store.Restore(asset, false, null);
                // Marking the restored path as ignored stops StartupEligible from collecting it
                // again at the next start.
                if (!State.IgnoredCandidates.Contains(asset.Current)) State.IgnoredCandidates.Add(asset.Current);
                // WasStored true makes Undo collect the file again rather than restore it.
                undoSet.Moves.Add(new MoveUndo { Id = asset.Id, WasStored = true, BeforePath = stored });
                Save(); Scan();
            }
            catch (Exception ex)
            {
                // On failure the frame is dropped so the undo history stays as it was before the
                // attempt.
                history.Pop();
                UI.Notify("未能放回：" + ex.Message);
            }
        }
        public void Undo()
        {
            if (history.Count == 0) return;
            // The frame is only peeked at, and each successful move is removed from it. A retry
            // after a partial failure then repeats only the moves that did not finish.
            var undoSet = history.Peek();
            var errors = new System.Collections.Generic.List<string>();
            foreach (var move in undoSet.Moves.ToList())
            {
                var asset = State.Assets.FirstOrDefault(a => a.Id == move.Id);
                if (asset == null) continue;
                try
                {
                    // A move without BeforePath falls back to the asset's original path.
                    string before = move.BeforePath ?? asset.Original;
                    if (move.WasStored) Store.Collect(asset.Current);
                    else Store.Restore(asset, false, null);
                    // If the file lands somewhere other than BeforePath, the saved links for that
                    // path are moved to the new location. For example, a link on BeforePath
                    // V\a.pdf becomes a link on the path where the file now sits.
                    if (before != asset.Current)
                        foreach (var a in undoSet.Links.Concat(undoSet.Exclusions).Where(a => a.Path == before)) a.Path = asset.Current;
                    undoSet.Moves.Remove(move);
                }
                catch (Exception ex) { errors.Add(ex.Message); }
            }
            // With any error the frame stays on the stack and the lists are left as they are. Scan
            // still runs so the panels show the moves that did succeed.
            if (errors.Count > 0)
            {
                UI.Notify("部分撤销未完成，可重试：\n" + string.Join("\n", errors));
                Scan(); return;
            }
            // Only after every move has succeeded are the link lists replaced and the frame
            // popped.
            State.Assignments = undoSet.Links; State.Exclusions = undoSet.Exclusions; history.Pop(); Save(); Scan();
        }
        public void SortPreview(string group = null)
        {
            if (group != null)
            {
                // With a named group, a group without rules opens a preview dialog, while a ruled
                // group goes through ConfirmMatchingFiles.
                if (IsUnruledGroup(group)) { CreateCollectionPreview(group, false).ShowDialog(); return; }
                ConfirmMatchingFiles(group);
                return;
            }
            Scan();
            // Files that match a rule are collected first. The plan then drops the choices a rule
            // already covers, so the dialog opens only when some files need a manual choice.
            CollectMatchingRules();
            var plan = BuildCollectionPlan(null);
            plan.Choices.RemoveAll(c => MatchesCollectionRule(c.Entry));
            if (plan.Choices.Count > 0) { CreateCollectionPreview(null, true).ShowDialog(); return; }
            ReportOperationStatus("已检查整理规则 · 无需手动选择；未完成项可查看分区提示或恢复记录");
        }
        public void Toggle()
        {
            // If any panel other than the toolbar is visible, everything is hidden. Otherwise only
            // the panels whose saved place is marked visible are shown again.
            var visible = Panels.Any(p => p != toolbar && p.IsVisible);
            foreach (var p in Panels.Where(p => p != toolbar))
                if (visible) p.Hide();
                else if (p.Place.Visible) p.Show();
            // The toolbar is hidden in both cases.
            if (toolbar != null) toolbar.Hide();
        }
        public void WidgetMenu()
        {
            var win = CreateWidgetChooser();
            // The chooser is always built, but in isolated mode it is never shown.
            if (!IsIsolated) win.ShowDialog();
        }
        public void RestoreAll()
        {
            var items = State.Assets.Where(a => a.Stage == "stored").ToList();
            if (items.Count == 0) { ReportOperationStatus("没有已收纳的文件"); return; }
            // Nothing happens unless the user confirms with OK.
            if (UI.Message("将 " + items.Count + " 项放回原桌面。遇到同名文件会另起名字，不覆盖。", "放回桌面", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.OK) return;
            var undoSet = Checkpoint();
            var errors = new System.Collections.Generic.List<string>();
            // Each item goes through the same steps as RestoreFile: save the vault path, restore,
            // mark as ignored, record a WasStored move. A failed item is added to the errors and
            // the loop moves on to the next one.
            foreach (var item in items) try { var before = item.Current; Store.Restore(item, false, null); if (!State.IgnoredCandidates.Contains(item.Current)) State.IgnoredCandidates.Add(item.Current); undoSet.Moves.Add(new MoveUndo { Id = item.Id, WasStored = true, BeforePath = before }); } catch (Exception ex) { errors.Add(ex.Message); }
            Scan(); Save(); if (errors.Count > 0) ReportErrors(errors.ToArray());
        }
        public void StorageOptions()
        {
            var win = UI.Dialog("文件收纳设置", 500);
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20) };
            win.Content = panel;
            panel.Children.Add(UI.Text("文件收纳目录", 18));
            panel.Children.Add(UI.Text(State.Vault, 12));
            panel.Children.Add(UI.Button("选择新文件的收纳目录", delegate
            {
                var selected = UI.PickFolder("选择收纳位置", State.Vault);
                if (selected == null) return;
                // A folder equal to a desktop root or inside one is refused, because the vault
                // must lie outside the desktop.
                if (roots.Any(r => string.Equals(Path.GetFullPath(selected), Path.GetFullPath(r), StringComparison.OrdinalIgnoreCase) || StorageEngine.Within(selected, r))) { UI.Notify("请选择桌面以外的目录。"); return; }
                // The dialog closes and opens again so it shows the new vault path.
                State.Vault = selected; Save(); win.Close(); StorageOptions();
            }));
            panel.Children.Add(UI.Text("启动时整理稳定且可访问的本地文件；运行中新文件仅提示，点击确认收入。主动放回的文件保持原位。", 11));
            // The vault folder is created first so that opening it cannot fail because it is
            // missing.
            panel.Children.Add(UI.Button("打开收纳目录", delegate { Directory.CreateDirectory(State.Vault); Open(State.Vault); }));
            panel.Children.Add(UI.Button("全部放回桌面", delegate { RestoreAll(); }));
            win.ShowDialog();
        }
        public void GroupManager()
        {
            var win = UI.Dialog("分区管理", 510);
            var stack = new System.Windows.Controls.StackPanel { Margin = new Thickness(20) }; win.Content = new System.Windows.Controls.ScrollViewer { Content = stack, MaxHeight = 650, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
            stack.Children.Add(UI.Text("类别与主题，可以同时拥有", 18));
            stack.Children.Add(UI.Button("＋ 创建主题分区", delegate { win.Close(); EditTheme(null); }));
            // The loop runs over a copy, because the delete handlers change the group list and
            // then rebuild this dialog.
            foreach (var group in AllGroups.ToList())
            {
                var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 5, 0, 5) };
                var del = UI.Button("删除", delegate
                {
                    // Only the group and its links are removed; collected files stay where they
                    // are.
                    if (UI.Message("仅移除分区及关联，不删除收纳文件。继续？", "删除分区", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) != MessageBoxResult.Yes) return;
                    DeleteGroup(group);
                    win.Close();
                    GroupManager();
                });
                System.Windows.Controls.DockPanel.SetDock(del, System.Windows.Controls.Dock.Right);
                row.Children.Add(del);
                // Only theme groups get a rules button; built-in groups have no theme record.
                var theme = State.Themes.FirstOrDefault(t => t.Name == group);
                if (theme != null)
                {
                    var rule = UI.Button("规则", delegate { win.Close(); EditTheme(theme); });
                    System.Windows.Controls.DockPanel.SetDock(rule, System.Windows.Controls.Dock.Right);
                    row.Children.Add(rule);
                }
                var show = UI.Button("显示", delegate {
                    var panel = Panels.FirstOrDefault(p => p.Key == "group:" + group);
                    if (panel == null) return;
                    // Showing a panel marks it visible in its saved place, places it inside the
                    // visible bounds and saves.
                    panel.Place.Visible = true; panel.Show(); TryPlacePanel(panel); Save();
                });
                System.Windows.Controls.DockPanel.SetDock(show, System.Windows.Controls.Dock.Right);
                row.Children.Add(show);
                row.Children.Add(UI.Button(GroupName(group), delegate { RenameGroupDialog(group); }));
                stack.Children.Add(row);
            }
            // Each hidden built-in group gets a button that removes it from the hidden list,
            // builds its panel again, saves and reopens this dialog.
            foreach (var name in State.HiddenGroups.ToList()) { var restored = name; stack.Children.Add(UI.Button("恢复类别：" + restored, delegate { State.HiddenGroups.Remove(restored); CreatePanel(restored); Save(); win.Close(); GroupManager(); })); }
            // In in-place mode the button opens the first desktop root; otherwise it creates and
            // opens the vault.
            stack.Children.Add(UI.Button(InPlaceMode ? "打开桌面文件夹" : "打开收纳目录（所有真实文件）", delegate { if (InPlaceMode) Open(roots.First()); else { Directory.CreateDirectory(State.Vault); Open(State.Vault); } }));
            win.ShowDialog();
        }
        public void CreatePanel(string name)
        {
            var area = SystemParameters.WorkArea;
            // New panels start 60 units right of and 100 below the work area's top-left corner.
            var panel = new FilesPanel(this, name, area.Left + 60, area.Top + 100);
            Panels.Add(panel);
            // When OverviewVersion is 1 or more, the panel starts hidden and the tasks panel is
            // redrawn. This path needs a TasksPanel in Panels, because First is used.
            if (State.OverviewVersion >= 1)
            {
                panel.Place.Visible = false;
                Panels.OfType<TasksPanel>().First().Render();
                panel.Render();
                Save();
                return;
            }
            // In the older layout mode every panel is arranged again and the new one is shown if
            // its slot is visible.
            Arrange();
            if (panel.Place.Visible) panel.Show();
            panel.Render();
        }
        public void DeleteGroup(string name)
        {
            // Built-in groups are only hidden, so GroupManager can bring them back. Theme groups
            // are removed for good.
            if (Model.Groups.Contains(name)) State.HiddenGroups.Add(name);
            else State.Themes.RemoveAll(t => t.Name == name);
            State.Assignments.RemoveAll(a => a.Group == name);
            State.Exclusions.RemoveAll(a => a.Group == name);
            var panel = Panels.FirstOrDefault(p => p.Key == "group:" + name);
            if (panel != null) { panel.Hide(); Panels.Remove(panel); }
            // The saved layout for the group's panel is dropped along with the panel window.
            State.Layout.RemoveAll(p => p.Key == "group:" + name);
            Save();
        }
        public void EditTheme(Theme theme)
        {
            var win = UI.Dialog(theme == null ? "创建主题分区" : "编辑主题规则", 470);
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20) };
            win.Content = panel;
            panel.Children.Add(UI.Text("主题名称", 13));
            var name = UI.Input(theme == null ? "" : theme.Name);
            panel.Children.Add(name);
            panel.Children.Add(UI.Text("文件名关键词（多个用逗号分隔，可留空）", 13));
            var keys = UI.Input(theme == null ? "" : theme.Keywords);
            panel.Children.Add(keys);
            panel.Children.Add(UI.Text("扩展名（如 pdf,docx，可留空）", 13));
            var ext = UI.Input(theme == null ? "" : theme.Extensions);
            panel.Children.Add(ext);
            panel.Children.Add(UI.Text("关键词为任一匹配；同时填写扩展名时需两项都满足。手动加入的文件优先保留；不同主题互不排斥。", 11));
            panel.Children.Add(UI.Button("保存", delegate
            {
                // The trimmed name must be 1 to 24 characters long. It must not match another
                // group, though a theme may keep its own name, and it must not be a built-in group
                // name.
                var n = name.Text.Trim(); if (n.Length == 0 || n.Length > 24 || AllGroups.Any(g => g == n && (theme == null || g != theme.Name)) || Model.Groups.Contains(n)) { UI.Notify("请输入不重复的主题名称（1—24字）。"); return; }
                if (theme == null) { State.Themes.Add(new Theme { Name = n, Keywords = keys.Text, Extensions = ext.Text }); CreatePanel(n); }
                else
                {
                    var old = theme.Name;
                    theme.Name = n;
                    theme.Keywords = keys.Text;
                    theme.Extensions = ext.Text;
                    // A rename moves tasks, assignments and exclusions to the new name. It swaps
                    // the panel for a new one and renames the layout key, so the saved place moves
                    // with the new key.
                    if (old != n)
                    {
                        foreach (var item in State.Tasks.Where(t => t.Group == old)) item.Group = n;
                        foreach (var item in State.Assignments.Concat(State.Exclusions).Where(a => a.Group == old)) item.Group = n;
                        var p = Panels.FirstOrDefault(x => x.Key == "group:" + old);
                        if (p != null) { p.Hide(); Panels.Remove(p); }
                        var loc = State.Layout.FirstOrDefault(x => x.Key == "group:" + old);
                        if (loc != null) loc.Key = "group:" + n;
                        CreatePanel(n);
                    }
                }
                Save(); RenderFiles(); win.Close();
            }));
            win.ShowDialog();
        }
        public void TryPlacePanel(PanelWindow panel)
        {
            PlacePanelByVisibleBounds(panel);
        }
        public void Arrange()
        {
            var area = SystemParameters.WorkArea;
            // Only visible file panels are planned. layout.Files is read by the same index as
            // files, so both are in the same order.
            var files = Panels.OfType<FilesPanel>().Where(p => p.Place.Visible).ToList();
            var layout = LayoutPlanner.Plan(
                area,
                files.Select(p => p.Place.Folded).ToArray(),
                State.ClockStyle == "analog");
            // Column groups are cleared before placement and rebuilt by AutoJoinColumn once every
            // panel has its slot.
            foreach (var fileGroup in files) fileGroup.Place.ColumnGroup = "";
            RefreshGroupHandles();
            for (var i = 0; i < files.Count; i++)
                ApplySlot(files[i], layout.Files[i]);
            var clock = Panels.FirstOrDefault(p => p.Key == "clock");
            if (clock != null) ApplySlot(clock, layout.Clock);
            var weather = Panels.FirstOrDefault(p => p.Key == "weather");
            if (weather != null) ApplySlot(weather, layout.Weather);
            var taskPanel = Panels.FirstOrDefault(p => p.Key == "tasks");
            if (taskPanel != null) ApplySlot(taskPanel, layout.Tasks);
            foreach (var fileGroup in files) AutoJoinColumn(fileGroup, null);
            RenderFiles();
            Save();
        }
        void ApplySlot(PanelWindow p, LayoutSlot slot)
        {
            p.Place.Folded = slot.Folded;
            p.Place.X = slot.Bounds.X;
            p.Place.Y = slot.Bounds.Y;
            p.Place.W = slot.Bounds.Width;
            // A folded panel gets a fixed height: 240 for clock and weather, 260 for tasks and 252
            // for any other panel. A folded file panel in a 400-high slot therefore gets H 252 and
            // FoldH 400.
            p.Place.H = slot.Folded
                ? (p.Key == "clock" ? 240 : p.Key == "weather" ? 240 :
                   p.Key == "tasks" ? 260 : 252)
                : slot.Bounds.Height;
            if (slot.Folded)
            {
                p.Place.FoldX = slot.Bounds.X;
                p.Place.FoldY = slot.Bounds.Y;
                p.Place.FoldW = slot.Bounds.Width;
                p.Place.FoldH = slot.Bounds.Height;
            }
            // A slot that is not visible hides the panel and saves that state. A visible slot does
            // not show a hidden panel.
            if (!slot.Visible)
            {
                p.Place.Visible = false;
                p.Hide();
            }
            p.ApplyShape();
        }
        public void Reset()
        {
            // Every panel is unfolded, not only file panels, before the layout is planned again.
            foreach (var p in Panels) p.Place.Folded = false;
            Arrange();
        }
        public void Open(string path) { TryOpen(path); }

        public bool TryOpen(string path, bool quiet = false)
        {
            // An empty path returns false without showing any message.
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                // Only rooted paths are checked for cloud availability and, in in-place mode,
                // validated before launch.
                if (Path.IsPathRooted(path)) CloudBoundary.RequireAvailable(path);
                if (InPlaceMode && Path.IsPathRooted(path) && !ValidateInPlaceOpen(path)) return false;
                if (FileLaunchForTest != null)
                {
                    // The test hook replaces Process.Start. A refusal from the hook is turned into
                    // an exception so it takes the same failure path as a real launch error.
                    if (!FileLaunchForTest(path)) throw new InvalidOperationException("文件启动请求被拒绝");
                }
                else Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { if (!IsIsolated && !quiet) UI.Notify("无法打开：" + ex.Message); return false; }
            // Usage is tracked only after a successful launch.
            TrackUsage("file_opened");
            try { RecordUse(path); }
            catch (Exception ex) { ReportOperationStatus("资料已打开，但使用记录尚未保存：" + ex.Message); }
            return true;
        }
    }
}
