/*
 * Extends the desktop application with usage counting, an assistant dialog, a PNG overview export,
 * cut-file tracking through the system clipboard, new-membership notices and the collection-plan
 * workflow. Most paths change the shared State and then save it. Some of them roll the in-memory
 * change back when saving fails, so memory and storage stay in step. Cut marks live in
 * cutFilePaths, which a timer started by IsCutFile keeps current, and each change is pushed to
 * every FilesPanel. Plans come from BuildCollectionPlan, grow through AddableEntries and are
 * committed by TryCommitCollectionPlan, which checks choices before and after calling
 * CommitCollectionPlan and only then saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Norvetra {
    public partial class DesktopApp : Application {
        /// <summary>
        /// Counts one use of a path, keyed by asset id when the store knows the file and by the raw
        /// path otherwise, so a tracked file keeps its count after it moves. Empty or nonexistent
        /// paths are ignored.
        /// </summary>
        public void RecordUse(string path) {
            if (string.IsNullOrEmpty(path) || !StorageEngine.Exists(path)) return;
            Asset asset = Store.Find(path);
            string key = asset == null ? path : asset.Id;
            // Matching ignores letter case, so keys that differ only in case share one record.
            var usage = State.Uses.FirstOrDefault(u => string.Equals(u.AssetId, key, StringComparison.OrdinalIgnoreCase));
            bool added = usage == null;
            if (usage == null) { usage = new UseRecord { AssetId = key }; State.Uses.Add(usage); }
            // The old values are kept so that a failed save can put the record back exactly as it
            // was.
            int previousCount = usage.Count;
            DateTime previousLast = usage.Last;
            usage.Last = DateTime.Now;
            // The count is capped, so a record already at 1000000 stays at 1000000 instead of
            // growing toward int overflow.
            usage.Count = Math.Min(1000000, usage.Count + 1);
            // If SaveStrict throws, a newly added record is removed and an existing one gets its
            // old Last and Count back. The exception is then rethrown, so panels are not redrawn.
            try { SaveStrict(); } catch {
                if (added) State.Uses.Remove(usage);
                else {
                    usage.Last = previousLast;
                    usage.Count = previousCount;
                }
                throw;
            }
            // Only panels sorted by recent use depend on the new timestamp. Their sort snapshot is
            // dropped so the next render re-sorts, and only panels that are visible or have plan
            // contents open redraw now.
            foreach (FilesPanel fp in Panels.OfType<FilesPanel>().Where(f => f.Place.SortMode == "最近使用")) {
                fp.ResetSortSnapshot();
                if (fp.IsVisible || fp.PlanContentsOpen) fp.Render();
            }
        }
        /// <summary>
        /// Returns a new empty list on each call, so callers may change it freely.
        /// </summary>
        public List<Asset> RecommendedFiles() { return new List<Asset>(); }

        /// <summary>
        /// Builds a non-modal window. A theme gets archive shortcuts only when it has at least one
        /// non-deleted task and each such task is done, so a theme with no linked tasks shows
        /// nothing.
        /// </summary>
        public void AssistDialog() {
            Window w = UI.Dialog("工作提示与 AI 工具", 620); StackPanel root = new StackPanel { Margin = new Thickness(18) };
            w.Content = new ScrollViewer { Content = root, MaxHeight = 620 };
            root.Children.Add(UI.Text("提示由你选择执行", 18));
            foreach (Theme theme in State.Themes) {
                // Each button's lambda captures this iteration's group name.
                string group = theme.Name;
                var linked = State.Tasks.Where(t => !t.Deleted && t.Group == group).ToList();
                if (linked.Count > 0 && linked.All(t => t.Done)) {
                    root.Children.Add(UI.Text(group + " · 相关事项已完成，可以收起或归档", 12));
                    WrapPanel action = new WrapPanel();
                    action.Children.Add(UI.Button("查看资料", () => FocusGroup(group)));
                    action.Children.Add(UI.Button("选择归档资料…", () => ArchiveTheme(group)));
                    root.Children.Add(action);
                }
            }
            root.Children.Add(UI.Button("检索所有文件 / 待办", SearchDialog));
            root.Children.Add(UI.Button("导出工作概览图", ExportOverview));
            root.Children.Add(UI.Button("DeepSeek 辅助：分类建议 / 待办拆解 / 作图提示词", AiDialog));
            root.Children.Add(UI.Text("本地功能无需联网；DeepSeek 请求由你预览内容并点击发送。", 11));
            w.Show();
        }

        /// <summary>
        /// Shows the export window modally, so the call returns only after that window closes.
        /// </summary>
        public void ExportOverview() { CreateExportWindow().ShowDialog(); }

        /// <summary>
        /// Lays the summary out off-screen and writes it as a PNG to path. Each group bar is 12
        /// pixels per entry, clamped to 2..550: 0 entries give 2, 10 give 120, and 50 would give
        /// 600 but are cut to 550.
        /// </summary>
        public void RenderOverview(string path) {
            StackPanel overview = new StackPanel {
                Width = 650, Margin = new Thickness(24), Background = Brushes.White
            };
            overview.Children.Add(UI.Text("桌面工作概览", 24));
            overview.Children.Add(UI.Text(DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 12));
            foreach (string group in Model.Groups) {
                int count = Entries.Count(e => InGroup(e, group));
                overview.Children.Add(UI.Text(group + "　" + count + " 项", 14));
                overview.Children.Add(new Border {
                    Width = Math.Max(2, Math.Min(550, count * 12)), Height = 10,
                    HorizontalAlignment = HorizontalAlignment.Left, Background = UI.Accent, Margin = new Thickness(3, 0, 3, 12)
                });
            }
            overview.Children.Add(UI.Text("待办 " + State.Tasks.Count(t => !t.Deleted && !t.Done) + "　完成 " + State.Tasks.Count(t => !t.Deleted && t.Done), 14));
            // Measure and Arrange are needed because the panel is never placed in a window;
            // without them it has no layout to render. Content below 600 pixels is clipped.
            overview.Measure(new Size(700, 600)); overview.Arrange(new Rect(0, 0, 700, 600));
            // At 96 DPI one device-independent unit maps to one pixel, so the image is exactly 700
            // by 600.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(700, 600, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(overview);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create truncates an existing file, so a previous export at the same path is
            // replaced.
            using (FileStream stream = File.Create(path)) encoder.Save(stream);
        }

        public void AiDialog() { CreateAiWindow().Show(); }

        /// <summary>
        /// Builds the assistant window and hands its key box, selectors, prompt and output to one
        /// AiDialogSession. The prompt holds only what the user types or adds with the buttons
        /// below.
        /// </summary>
        public Window CreateAiWindow() {
            Window w = UI.Dialog("DeepSeek 辅助 · 试用", 640);
            StackPanel root = new StackPanel { Margin = new Thickness(18) }; w.Content = root;
            // The box starts empty. Per its label, leaving it blank keeps the key already saved.
            PasswordBox key = new PasswordBox { Padding = new Thickness(8), Margin = new Thickness(3) };
            root.Children.Add(UI.Text("API Key（当前用户加密保存；留空沿用）", 11));
            root.Children.Add(key);
            ComboBox model = new ComboBox {
                ItemsSource = new[] { "deepseek-flash", "deepseek-v4-pro" },
                SelectedItem = State.AIModel, Margin = new Thickness(3)
            };
            root.Children.Add(model);
            ComboBox mode = new ComboBox {
                ItemsSource = new[] { "分类建议", "检索建议", "待办拆解", "作图提示词" },
                SelectedIndex = 0, Margin = new Thickness(3)
            };
            root.Children.Add(mode);
            TextBox prompt = UI.Input("");
            prompt.AcceptsReturn = true; prompt.MaxLength = 16000; prompt.Height = 120; prompt.TextWrapping = TextWrapping.Wrap;
            prompt.ToolTip = "只粘贴愿意发送的内容；应用不会读取文件正文";
            root.Children.Add(prompt);
            // Adds only the names of the selected items, on a new line when the prompt already has
            // text. Nothing is added when nothing is selected.
            root.Children.Add(UI.Button("加入选中文件名（不读取正文）", () => {
                var items = Selected();
                if (items.Count > 0) prompt.Text += (prompt.Text.Length == 0 ? "" : "\n") + items.Select(i => i.Name).JoinText("；");
            }));
            // Adds open task titles the same way, but unlike the file button it runs even when no
            // task is open.
            root.Children.Add(UI.Button("加入未完成待办标题", () => prompt.Text += (prompt.Text.Length == 0 ? "" : "\n") + State.Tasks.Where(t => !t.Deleted && !t.Done).Select(t => t.Text).JoinText("；")));
            root.Children.Add(UI.Text("仅发送下方预览文本到 api.deepseek.com，按服务方计费。输出为建议，不会执行文件或任务操作。", 11));
            // The output is read-only, so results can be selected and copied but not edited in
            // place.
            TextBox output = UI.Input(""); output.IsReadOnly = true;
            output.AcceptsReturn = true; output.TextWrapping = TextWrapping.Wrap;
            output.MinHeight = 70; output.MaxHeight = 180; output.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            output.ToolTip = "可选中并复制建议，或放入待办草稿后自行提交";
            root.Children.Add(output);
            WrapPanel actions = new WrapPanel();
            // Copies and notifies only when there is output, so an empty result never overwrites
            // the clipboard.
            actions.Children.Add(UI.Button("复制结果", () => { if (output.Text.Length > 0) { Clipboard.SetText(output.Text); UI.Notify("已复制"); } }));
            // One request path serves the window: AiDialogSession sends through AiClient, cancels and fills the
            // task draft.
            AiDialogSession ai = new AiDialogSession { app = this, key = key, model = model, mode = mode, input = prompt, output = output };
            actions.Children.Add(UI.Button("放入待办草稿", ai.SendToTasks));
            root.Children.Add(actions);
            root.Children.Add(UI.Text("在线功能为试用：请用自己的密钥验证；应用不自动采纳结果。", 11));
            // ai.send is set only after the button is built from ai.Send, because the button needs
            // the session's handler first.
            Button send = UI.Button("预览并发送", ai.Send);
            ai.send = send;
            root.Children.Add(send);
            root.Children.Add(UI.Button("取消请求", ai.Cancel));
            // Ties the session's cleanup to this window's lifetime.
            w.Closed += ai.OnClosed;
            return w;
        }

        /// <summary>
        /// On the first call, starts a 250 ms clipboard poll, stopped at application exit, and
        /// refreshes at once so that the first answer is already current. Later calls answer from
        /// the cached cut set.
        /// </summary>
        internal bool IsCutFile(string path) {
            if (fileClipboardTimer == null) {
                fileClipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                fileClipboardTimer.Tick += (o, e) => RefreshClipboardCut();
                Exit += (o, e) => fileClipboardTimer.Stop();
                fileClipboardTimer.Start();
                RefreshClipboardCut();
            }
            return cutFilePaths.Contains(path);
        }

        /// <summary>
        /// Does nothing while exiting, and in isolated mode unless a test clipboard is supplied. An
        /// unchanged system sequence number means the clipboard has not been updated, so it is not
        /// reread; a test source is reread every time.
        /// </summary>
        internal void RefreshClipboardCut() {
            if (Exiting || (IsIsolated && FileClipboardForTest == null)) return;
            uint sequence = GetClipboardSequenceNumber();
            if (FileClipboardForTest == null && fileClipboardSequence == sequence) return;
            // A clipboard held by another process throws ExternalException, which is swallowed.
            // The sequence is then not stored, so the next tick tries again.
            try {
                IDataObject data = FileClipboardForTest != null ? FileClipboardForTest()
                    : System.Windows.Clipboard.GetDataObject();
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (data != null && data.GetDataPresent(DataFormats.FileDrop)) {
                    string[] listed = data.GetData(DataFormats.FileDrop) as string[];
                    object effect = data.GetData("Preferred DropEffect");
                    MemoryStream memory = effect as MemoryStream;
                    byte[] bytes = memory != null ? memory.ToArray() : effect as byte[];
                    // The preferred drop effect marks a cut when its bit of value 2 is set. It may
                    // arrive as int, uint, a MemoryStream or raw bytes; bytes are read as an Int32
                    // from the first four, and fewer than four count as not cut. For example, 2 is
                    // a cut and 5 is not, because 5 & 2 is 0.
                    bool cut = effect is int ? ((int)effect & 2) != 0
                        : effect is uint ? ((uint)effect & 2) != 0
                        : bytes != null && bytes.Length >= 4 && (BitConverter.ToInt32(bytes, 0) & 2) != 0;
                    // Copied files, or data with no file list, leave the set empty and so clear
                    // any cut marks.
                    if (cut && listed != null) paths.UnionWith(listed);
                }
                // The sequence is stored before the comparison, so an unchanged clipboard is not
                // parsed again on later ticks.
                fileClipboardSequence = sequence;
                // Panels are refreshed only when the set of cut paths actually changed.
                if (cutFilePaths.SetEquals(paths)) return;
                cutFilePaths.Clear();
                cutFilePaths.UnionWith(paths);
                foreach (FilesPanel panel in Panels.OfType<FilesPanel>()) panel.RefreshFileCutState();
            } catch (ExternalException) { }
        }

        /// <summary>
        /// Clears the system clipboard only when its sequence still matches the last one read, so
        /// clipboard data placed there since is left alone. If clearing fails, the cut marks stay
        /// and panels are not refreshed.
        /// </summary>
        internal void CancelFileCut() {
            if (cutFilePaths.Count == 0) return;
            if (!IsIsolated && fileClipboardSequence == GetClipboardSequenceNumber()) {
                try { System.Windows.Clipboard.Clear(); } catch (ExternalException) { return; }
            }
            cutFilePaths.Clear();
            foreach (FilesPanel panel in Panels.OfType<FilesPanel>()) panel.RefreshFileCutState();
        }

        /// <summary>
        /// The newline separator keeps keys distinct: group "a" with id "bc" differs from group
        /// "ab" with id "c".
        /// </summary>
        private static string StampKey(MembershipStamp stamp) { return stamp.Group + "\n" + stamp.AssetId; }
        /// <summary>
        /// Recomputes group memberships for eligible assets (stored, or on the desktop and set to
        /// resume on start) and compares them with the last snapshot by group and id. On the first
        /// run (NoticeVersion 0) it records a baseline only, so existing memberships are not
        /// flagged as new.
        /// </summary>
        public void RefreshMembershipNotices() {
            var current = new List<MembershipStamp>();
            foreach (var e in Entries) {
                Asset a = Store.Find(e.Path); if (a == null || !(a.Stage == "stored" || (a.Stage == "desktop" && a.ResumeOnStart))) continue;
                foreach (string g in AllGroups.Where(g => InGroup(e, g))) current.Add(new MembershipStamp { Group = g, AssetId = a.Id, Added = DateTime.Now });
            }
            var keys = new HashSet<string>(current.Select(StampKey));
            var old = new HashSet<string>(State.KnownMemberships.Select(StampKey));
            bool changed = !old.SetEquals(keys) || State.NoticeVersion == 0;
            // Flags a membership only if it was absent from the previous snapshot and is not
            // already flagged.
            if (State.NoticeVersion != 0) foreach (var s in current.Where(s => !old.Contains(StampKey(s)) && !State.NewMemberships.Any(n => StampKey(n) == StampKey(s)))) State.NewMemberships.Add(s);
            // Flags whose membership no longer exists are dropped.
            State.NewMemberships.RemoveAll(n => !keys.Contains(StampKey(n)));
            State.KnownMemberships = current; State.NoticeVersion = 1;
            // Saves only when the key set changed or on the first run. Added timestamps are
            // refreshed on every call but do not trigger a save by themselves.
            if (changed) Save();
        }
        public int NewCount(string group) { return State.NewMemberships.Count(s => s.Group == group); }
        public bool IsNew(string group, string path) { Asset a = Store.Find(path); return a != null && State.NewMemberships.Any(s => s.Group == group && s.AssetId == a.Id); }
        /// <summary>
        /// Marks the flag read only after the asset's current location opens; a failed open
        /// short-circuits and leaves the flag.
        /// </summary>
        public bool OpenAndMarkRead(string group, string assetId) {
            Asset a = State.Assets.FirstOrDefault(x => x.Id == assetId); return a != null && TryOpen(a.Current, false) && TryMarkRead(group, assetId);
        }
        public void MarkRead(string group, string assetId = null) {
            TryMarkRead(group, assetId);
        }
        /// <summary>
        /// A null assetId clears every flag in the group. The list is copied first so a failed save
        /// can restore it. Files are redrawn on both outcomes, and the notice is skipped in
        /// isolated mode.
        /// </summary>
        public bool TryMarkRead(string group, string assetId = null) {
            var previous = State.NewMemberships.ToList();
            State.NewMemberships.RemoveAll(s => s.Group == group && (assetId == null || s.AssetId == assetId));
            string saveError;
            if (!TrySaveState(out saveError)) {
                State.NewMemberships = previous;
                if (!IsIsolated) UI.Notify("新增标记尚未保存，提醒已保留，可稍后重试。");
                RenderFiles();
                return false;
            }
            RenderFiles();
            return true;
        }

        /// <summary>
        /// Collects candidate entries. A null group takes every entry. A named group takes entries
        /// InGroup matches with its third argument true, or every entry when the group is unruled.
        /// Entries with no known asset get a null id.
        /// </summary>
        public CollectionPlan BuildCollectionPlan(string group = null) {
            CollectionPlan plan = new CollectionPlan { Group = group };
            foreach (Entry entry in Entries) {
                Asset asset = Store.Find(entry.Path);
                // Assets already moved off the desktop are skipped. The exception is
                // reference-only assets outside in-place mode, as in CandidateCount.
                if (asset != null && asset.Stage != "desktop" && (!asset.ReferenceOnly || InPlaceMode)) continue;
                if (group == null || InGroup(entry, group, true) || IsUnruledGroup(group)) plan.Add(entry, asset == null ? null : asset.Id);
            }
            return plan;
        }

        /// <summary>
        /// Offers entries that are not already in the plan, sorted by name. Stages other than
        /// desktop and stored are excluded, a plan with no group accepts desktop assets only, and
        /// stored entries already in the plan's group are left out.
        /// </summary>
        public List<Entry> AddableEntries(CollectionPlan plan) {
            return Entries.Where(entry => {
                Asset asset = Store.Find(entry.Path);
                if (plan.UnmatchedOnly && MatchesCollectionRule(entry)) return false;
                if (asset != null && asset.Stage != "desktop" && asset.Stage != "stored") return false;
                if (plan.Group == null && asset != null && asset.Stage != "desktop") return false;
                return !plan.Choices.Any(c => c.Entry.Path == entry.Path) &&
                    !(asset != null && asset.Stage == "stored" && InGroup(entry, plan.Group));
            }).OrderBy(entry => entry.Name).ToList();
        }

        /// <summary>
        /// A choice without an id resolves by its path while that path exists. Otherwise it
        /// resolves by an asset whose Original is that path, in stage stored or desktop. A choice
        /// with an id resolves directly. If the resolved path is no longer a listed entry on disk,
        /// an error is reported and the choice is skipped.
        /// </summary>
        public void CommitCollectionPlan(CollectionPlan plan) {
            var paths = new List<string>();
            foreach (CollectionChoice choice in plan.Choices.Where(c => c.Selected)) {
                Asset asset = choice.AssetId == null && StorageEngine.Exists(choice.Entry.Path)
                    ? Store.Find(choice.Entry.Path) : choice.AssetId == null
                    ? State.Assets.FirstOrDefault(a => a.Original == choice.Entry.Path && (a.Stage == "stored" || a.Stage == "desktop"))
                    : State.Assets.FirstOrDefault(a => a.Id == choice.AssetId);
                string path = asset == null ? choice.Entry.Path : asset.Current;
                if (Entries.Any(e => e.Path == path) && StorageEngine.Exists(path)) paths.Add(path);
                else ReportErrors(new[] { choice.Entry.Name + "：预览后位置已变化，请重新选择。" });
            }
            // Distinct is needed because two choices can resolve to the same path. With no group
            // the paths are collected; otherwise they are assigned to the group.
            if (paths.Count == 0) return;
            if (plan.Group == null) CollectPaths(paths.Distinct().ToArray(), true);
            else Assign(paths.Distinct().ToArray(), plan.Group);
        }

        /// <summary>
        /// Checks every selected choice before any work, so one moved file stops the whole commit
        /// with nothing changed. Found asset ids are written back onto the choices so the final
        /// check can follow assets whose paths change.
        /// </summary>
        public bool TryCommitCollectionPlan(CollectionPlan plan, out string error) {
            error = "";
            var chosen = plan.Choices.Where(c => c.Selected).ToList();
            if (chosen.Count == 0) { error = "请选择要整理的文件。"; return false; }
            foreach (CollectionChoice choice in chosen) {
                Asset asset = choice.AssetId != null
                    ? State.Assets.FirstOrDefault(a => a.Id == choice.AssetId)
                    : Store.Find(choice.Entry.Path);
                if (asset != null) choice.AssetId = asset.Id;
                string path = asset == null ? choice.Entry.Path : asset.Current;
                if (!StorageEngine.Exists(path) || !Entries.Any(e => e.Path == path)) {
                    error = choice.Entry.Name + "的位置已变化，请核对后重试。";
                    return false;
                }
            }
            // These baselines detect failures that CommitCollectionPlan reports through
            // RecoveryIssues rather than exceptions, and find assets it creates.
            int issueCount = RecoveryIssues.Count;
            var beforeIds = new HashSet<string>(State.Assets.Select(asset => asset.Id));
            try { CommitCollectionPlan(plan); }
            catch (Exception exception) { error = exception.Message; return false; }
            finally {
                // Runs even after an exception. A new asset whose Original matches the choice's
                // path, ignoring case, is linked to the choice only when exactly one matches, so a
                // retry keeps the selection tied to the right asset.
                foreach (var choice in chosen.Where(c => c.AssetId == null)) {
                    var matches = State.Assets.Where(asset => !beforeIds.Contains(asset.Id) &&
                        string.Equals(asset.Original, choice.Entry.Path, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (matches.Count == 1) choice.AssetId = matches[0].Id;
                }
            }
            if (RecoveryIssues.Count > issueCount) {
                error = "部分文件未整理，选择已保留；可核对恢复记录后重试。";
                return false;
            }
            // Each chosen asset must be stored and present at its current path, and for a group
            // plan it must be assigned to that group at that path. Any miss fails and keeps the
            // selection.
            foreach (CollectionChoice choice in chosen) {
                Asset asset = choice.AssetId != null
                    ? State.Assets.FirstOrDefault(a => a.Id == choice.AssetId)
                    : null;
                if (asset == null || asset.Stage != "stored" || !StorageEngine.Exists(asset.Current) ||
                    (plan.Group != null && !State.Assignments.Any(
                        a => a.Path == asset.Current && a.Group == plan.Group))) {
                    error = "整理尚未完成，选择已保留。";
                    return false;
                }
            }
            // Usage is tracked only after the state has been saved.
            if (!TrySaveState(out error)) return false;
            TrackUsage("files_collected");
            return true;
        }
    }
}
