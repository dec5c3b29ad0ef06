using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Norvetra
{
    public partial class DesktopApp : Application
    {
        private Action partitionHoverPreferenceChanged, iconPreferenceChanged;

        /// <summary>
        /// The literal search behind SearchAll: tasks whose text contains the query come first, then
        /// desktop and stored files whose name contains it. An empty query matches everything in
        /// scope.
        /// </summary>
        internal List<SearchHit> SearchAllLiteral(string text, string scope, int limit)
        {
            string query = (text ?? "").Trim();
            var hits = new List<SearchHit>();
            if (scope != "文件")
                foreach (var task in State.Tasks.Where(t => !t.Deleted && (t.Text ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0))
                    hits.Add(new SearchHit { Label = task.Text, Description = (task.Done ? "已完成" : "待办") + (task.Due == DateTime.MinValue ? "" : " · " + task.Due.ToString("M月d日 HH:mm")), Task = task });
            if (scope != "待办")
                foreach (var entry in Entries.Where(e => (e.Name ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0))
                    hits.Add(new SearchHit { Label = entry.DisplayName, Description = "文件 · " + Path.GetDirectoryName(entry.Path), Path = entry.Path });
            return hits.Take(limit).ToList();
        }

        /// <summary>
        /// The desktop entries selected in any files panel.
        /// </summary>
        internal List<Entry> Selected()
        {
            var paths = new HashSet<string>(Panels.OfType<FilesPanel>().SelectMany(p => p.SelectedPaths), StringComparer.OrdinalIgnoreCase);
            return Entries.Where(e => paths.Contains(e.Path)).ToList();
        }

        /// <summary>
        /// The missing-files window of today's storage: lists what the managed areas and recorded
        /// locations still hold, for the user to take back.
        /// </summary>
        internal Window CreateManagedFilesWindow()
        {
            var search = new ManagedFileSearch { app = this, entries = new List<FoundManagedFile>() };
            var win = search.win = UI.Dialog("一键恢复丢失文件", 620);
            var panel = new StackPanel();
            var layout = new Grid { Margin = new Thickness(22), Height = Math.Max(220, Math.Min(600, ((DesignedWindow)win).BodyLimit - 48)) };
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.Children.Add(panel);
            var actions = new StackPanel(); Grid.SetRow(actions, 2); layout.Children.Add(actions);
            win.Content = layout;
            panel.Children.Add(UI.Text("找到文件后，请自行取回", 17));
            panel.Children.Add(UI.Text("检查软件记录的原位置、收纳区和恢复备份；不会自动移动或覆盖文件。", 12));
            search.status = UI.Text("正在检查文件位置…", 12);
            panel.Children.Add(search.status);
            panel.Children.Add(UI.Text("搜索文件名或路径", 12));
            search.search = UI.Input(""); search.search.Name = "MissingFileSearch"; search.search.ToolTip = "输入文件名、扩展名或路径筛选"; AutomationProperties.SetName(search.search, "搜索文件名或路径");
            var searchRow = new DockPanel(); search.clear = UI.Button("清空", search.ClearSearch); search.clear.Name = "ClearMissingFileSearch"; DockPanel.SetDock(search.clear, Dock.Right);
            searchRow.Children.Add(search.clear); searchRow.Children.Add(search.search); panel.Children.Add(searchRow);
            search.matchCount = UI.Text("", 11); search.matchCount.Name = "MissingFileMatchCount"; panel.Children.Add(search.matchCount);
            search.rows = new StackPanel { Name = "MissingFileResults" };
            var scroller = new ScrollViewer { Content = search.rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetRow(scroller, 1); layout.Children.Add(scroller);
            search.render = search.Render; search.find = search.Find;
            search.rescan = UI.Button("重新查找", search.Rescan); search.rescan.Name = "RescanMissingFiles"; actions.Children.Add(search.rescan);
            actions.Children.Add(UI.Button("完成", search.Close));
            search.search.TextChanged += search.OnSearchChanged;
            win.Closed += search.OnClosed;
            win.Loaded += delegate { search.search.Focus(); search.find(); };
            return win;
        }

        // What CreateMissingFilesWindow uses.
        string StateDirectory { get { return Path.GetDirectoryName(StateFilePath); } }
        void EnsureDocument() { Directory.CreateDirectory(Path.Combine(StateDirectory, "Documents")); }
        /// <summary>
        /// A recommended tool that has its own panel: the calculator, AI, or the map and weather,
        /// which share the route-and-weather panel.
        /// </summary>
        static bool IsToolKind(string tool) { return tool == "计算器" || tool == "AI" || tool == "地图" || tool == "天气"; }
        static string ToolKindName(string tool) { return tool == "地图" || tool == "天气" ? "路线与天气" : tool; }
        /// <summary>
        /// Moves whatever stands at the path aside to a free name beside it, so the path is free to
        /// be restored. False when nothing stands there.
        /// </summary>
        bool MovePath(string path)
        {
            if (!StorageEngine.Exists(path)) return false;
            CloudBoundary.RequireAvailable(path);
            string target = StorageEngine.Unique(path);
            if (Directory.Exists(path)) Directory.Move(path, target); else File.Move(path, target);
            return true;
        }
        void PlayEffect(string effect)
        {
            if (IsIsolated) return;
            try { (effect == "remove" ? SystemSounds.Asterisk : SystemSounds.Exclamation).Play(); } catch { }
        }
        void EnsureUndo(string label) { Checkpoint(); }
        void SetWallpaper(Asset asset)
        {
            if (asset == null || IsIsolated || !StorageEngine.Exists(asset.Current)) return;
            WallpaperBackup.Apply(asset.Current); State.CurrentWallpaper = asset.Current;
        }

        // What the task editor asks of the app.
        internal DateTime UserNow { get { return DateTime.Now; } }
        /// <summary>
        /// A priority or importance that is not set (below 0) counts as the fallback.
        /// </summary>
        internal int Nominal(int value, int fallback) { return value < 0 ? fallback : value; }
        /// <summary>
        /// The first group, in AllGroups order, that shows the file; "" when it shows in none.
        /// </summary>
        internal string PrimaryGroup(string path)
        {
            var entry = Entries.FirstOrDefault(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
            return entry == null ? "" : AllGroups.FirstOrDefault(g => InGroup(entry, g)) ?? "";
        }
        /// <summary>
        /// Records a file picked for a task: its asset (reused from the store, or new at its place),
        /// the file's assignment to the group as Assign makes it, without moving the file, and the
        /// link to the task. Saved at once, as UnlinkAssetFromTask is.
        /// </summary>
        internal Asset AssetAssignedToGroup(string path, string group, LinkedAsset link, Todo task)
        {
            var asset = Store.Find(path);
            if (asset == null) { asset = new Asset { Original = path, Current = path, Directory = Directory.Exists(path), Stage = "desktop" }; State.Assets.Add(asset); }
            if (AllGroups.Contains(group))
            {
                var current = asset.Current;
                State.Exclusions.RemoveAll(a => a.Path == current && a.Group == group);
                if (!State.Assignments.Any(a => a.Path == current && a.Group == group)) State.Assignments.Add(new Assignment { Path = current, Group = group });
            }
            if (link == LinkedAsset.Task && task != null && !task.AssetIds.Contains(asset.Id)) task.AssetIds.Add(asset.Id);
            Save();
            return asset;
        }
        internal void UnlinkAssetFromTask(string taskId, string assetId)
        {
            var task = State.Tasks.FirstOrDefault(t => t.Id == taskId);
            if (task == null || !task.AssetIds.Remove(assetId)) return;
            Save();
        }
        internal void RestoreMaterials(Todo task, List<string> assetIds) { task.AssetIds = new List<string>(assetIds); }

        private sealed partial class AiDialogSession
        {
            public DesktopApp app;
            public TextBox output, input;
            public PasswordBox key;
            public ComboBox mode, model;
            public Button send;
            public HttpWebRequest active;
        }
    }

    /// <summary>
    /// Orders a panel's files: pinned files first (Place.PinnedFiles holds the asset id, else the
    /// path, as FilesPanel.FileIdentity records it), then by its SortMode: 名称, 修改时间 (newest
    /// first), 类型, or 最近使用 (most recently used first, from the use records). Ties fall back to
    /// the name.
    /// </summary>
    internal static class FileSortRules
    {
        internal static List<Entry> Sort(DesktopApp app, Placement place, List<Entry> entries)
        {
            var byName = StringComparer.CurrentCultureIgnoreCase;
            string mode = place == null ? "名称" : place.SortMode;
            var pinned = place == null ? new List<string>() : place.PinnedFiles;
            var ordered = entries.OrderByDescending(e => pinned.Contains(app.Store.Find(e.Path)?.Id ?? e.Path));
            if (mode == "修改时间") ordered = ordered.ThenByDescending(e => e.Modified);
            else if (mode == "类型") ordered = ordered.ThenBy(e => e.Type ?? "", byName);
            else if (mode == "最近使用") ordered = ordered.ThenByDescending(e => app.FileLastUsed(e.Path));
            return ordered.ThenBy(e => e.DisplayName ?? "", byName).ToList();
        }
    }

    /// <summary>
    /// The Windows desktop background, read and set through SystemParametersInfo.
    /// </summary>
    internal static class WallpaperBackup
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool SystemParametersInfo(uint action, uint size, StringBuilder value, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool SystemParametersInfo(uint action, uint size, string value, uint flags);
        /// <summary>
        /// True when the backup inside the backup root is the picture Windows shows as the desktop
        /// background.
        /// </summary>
        internal static bool IsDesktopBackground(string backup, string root)
        {
            if (string.IsNullOrEmpty(backup) || string.IsNullOrEmpty(root) || !StorageEngine.Within(backup, root)) return false;
            // 0x73 is SPI_GETDESKWALLPAPER.
            var current = new StringBuilder(260);
            return SystemParametersInfo(0x73, (uint)current.Capacity, current, 0) && string.Equals(current.ToString(), backup, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// 0x14 is SPI_SETDESKWALLPAPER; the flags write the user profile and tell other windows.
        /// </summary>
        internal static void Apply(string path)
        {
            if (!SystemParametersInfo(0x14, 0, path, 1 | 2)) throw new System.ComponentModel.Win32Exception();
        }
    }

    internal static class TextJoin
    {
        internal static string JoinText(this IEnumerable<string> items, string separator) { return string.Join(separator, items); }
    }
}
