/*
 * Builds, exports, reads, checks and applies XML settings backups, and also hosts a local material
 * suggestion dialog and a search that understands a leading time word. For export,
 * SnapshotSettings asks every panel to Remember, copies the shared State into a SettingsBackup,
 * and deep-copies it through CloneXml. ExportSettings then checks that copy and writes it through
 * a temporary file. For import, ReadSettingsBackup limits the size, parses the file and runs
 * ValidateBackup without touching State. ApplyBackupData relies on that check having passed,
 * because it assigns lists straight into State. SyncRestoredPreferences then pushes the restored
 * values into the open panels and the native desktop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace Norvetra
{
    public partial class DesktopApp : System.Windows.Application
    {
        /// <summary>
        /// Builds a dialog listing the candidates from LocalCandidates for the given group and
        /// optional task; every action rebuilds the list through the shared render closure.
        /// </summary>
        public Window CreateLocalSuggestionsWindow(string group = "", Todo task = null)
        {
            var win = UI.Dialog("资料提示", 590);
            var root = new StackPanel { Margin = new Thickness(22, 12, 22, 22) };
            win.Content = root;
            root.Children.Add(UI.Text("或许正好用得上", 19));
            root.Children.Add(UI.Text("根据分区和任务关联提供资料；不记录打开次数，不自动打开或归档。", 11));
            var rows = new StackPanel();
            root.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 350, MinHeight = 100 });
            // Declared as null first so the button lambdas created inside the closure can call
            // render again to rebuild the rows.
            Action render = null;
            render = () =>
            {
                rows.Children.Clear();
                foreach (var candidate in LocalCandidates(group, task))
                {
                    // Each button closure captures its own candidate, so preview, link and ignore
                    // act on the row they sit in.
                    var item = candidate;
                    var panel = new StackPanel { Margin = new Thickness(10) };
                    panel.Children.Add(UI.Text(Path.GetFileName(item.Asset.Current), 14));
                    panel.Children.Add(UI.Text(item.Reason, 11));
                    var actions = new WrapPanel();
                    actions.Children.Add(UI.Button("预览", () => Preview(item.Asset.Current)));
                    // Linking is offered only when a task was passed in; the list is rebuilt
                    // afterwards so it shows what LocalCandidates now returns.
                    if (task != null) actions.Children.Add(UI.Button("关联到当前事项", () =>
                    {
                        // If no TasksPanel is open, nothing is linked, but the rows are still
                        // rebuilt.
                        var planner = Panels.OfType<TasksPanel>().FirstOrDefault();
                        if (planner != null) planner.LinkTaskFiles(task, new[] { item.Asset.Current });
                        render();
                    }));
                    actions.Children.Add(UI.Button("忽略", () => { IgnoreCandidate(item); render(); }));
                    panel.Children.Add(actions);
                    rows.Children.Add(new Border
                    {
                        CornerRadius = new CornerRadius(10),
                        Background = new SolidColorBrush(Color.FromRgb(237, 243, 238)),
                        Margin = new Thickness(0, 4, 0, 4), Child = panel
                    });
                }
                // Shown when LocalCandidates yields nothing, including after the last candidate is
                // ignored.
                if (rows.Children.Count == 0) rows.Children.Add(UI.Text("还没有关联资料。可先关联分区或当前任务。", 12));
            };
            root.Children.Add(UI.Button("完成", () => win.Close()));
            render();
            return win;
        }

        public List<SearchHit> SearchAll(string query, string scope = "全部")
        {
            // A null query is treated as empty.
            string raw = (query ?? "").Trim();
            DateTime from = DateTime.MinValue, to = DateTime.MaxValue; string periodName = "";
            // Matches one of four period words at the very start (last week, this week, yesterday,
            // today), plus any run of following particles or whitespace, so the rest of the text
            // is searched literally.
            var time = Regex.Match(raw, @"^(?<period>上周|本周|昨天|今天)(?:的|那份|那张|\s)*");
            if (time.Success)
            {
                periodName = time.Groups["period"].Value;
                // Monday of the current week: Sunday (0) gives (0+6)%7 = 6 days back, Monday (1)
                // gives 0, and Wednesday (3) gives 2.
                var week = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
                // Ranges are half-open, from inclusive and to exclusive. Last week spans Monday-7
                // to Monday, this week spans Monday to Monday+7, and yesterday or today each cover
                // one day from midnight.
                from = periodName == "上周" ? week.AddDays(-7) : periodName == "本周" ? week : periodName == "昨天" ? DateTime.Today.AddDays(-1) : DateTime.Today;
                to = periodName == "上周" ? week : periodName == "本周" ? week.AddDays(7) : from.AddDays(1);
                raw = raw.Substring(time.Length);
            }
            // Asks for up to 10000 literal hits so the time filter runs before the 150-hit cap;
            // filtering after a small cap would drop in-range matches.
            var hits = SearchAllLiteral(raw, scope, 10000);
            // Task hits are judged by their due date and other hits by the file's last write time.
            // A hit with neither a task nor a path is dropped whenever a period is given.
            if (periodName != "") hits = hits.Where(hit => hit.Task != null ? hit.Task.Due >= from && hit.Task.Due < to :
                hit.Path != null && File.GetLastWriteTime(hit.Path) >= from && File.GetLastWriteTime(hit.Path) < to).ToList();
            foreach (var hit in hits) if (periodName != "") hit.Description += " · " + periodName + "修改／截止";
            return hits.Take(150).ToList();
        }

        /// <summary>
        /// Copies the preference fields of State into a BackupPreferences. Lists are referenced,
        /// not copied, here; SnapshotSettings makes the deep copy.
        /// </summary>
        BackupPreferences SnapshotBackupPreferences()
        {
            return new BackupPreferences
            {
                Uses = State.Uses,
                HoverExpandPartitions = State.HoverExpandPartitions,
                HideDesktopIcons = State.HideDesktopIcons,
                DesktopLayerVersion = State.DesktopLayerVersion,
                FollowSystemTheme = State.FollowSystemTheme,
                Automatic = State.Automatic,
                TextBackingOpacity = State.TextBackingOpacity,
                TaskDraft = State.TaskDraft,
                TaskDomainFilter = State.TaskDomainFilter,
                HomeWeatherCity = State.HomeWeatherCity,
                DefaultExternalMap = State.DefaultExternalMap,
                DefaultExternalAiUrl = State.DefaultExternalAiUrl,
                WeatherCityIndex = State.WeatherCityIndex,
                AiShortcutsVersion = State.AiShortcutsVersion,
                PlanDetails = State.PlanDetails.Where(d => State.Tasks.Any(t => t.Id == d.Id)).ToList(),
                TaskOrder = State.TaskOrder,
                PlanPartitionOrder = State.PlanPartitionOrder,
                GroupLabels = State.GroupLabels,
                DesktopIconPositions = State.DesktopIconPositions,
                ToolDrafts = State.ToolDrafts,
                AiShortcuts = State.AiShortcuts,
                WeatherCities = State.WeatherCities.Select(c => new WeatherCity
                {
                    Name = c.Name,
                    CityName = c.CityName,
                    Region = c.Region,
                    Country = c.Country,
                    FeatureCode = c.FeatureCode,
                    Population = c.Population,
                    Latitude = c.Latitude,
                    Longitude = c.Longitude
                }).ToList()
            };
        }

        /// <summary>
        /// True for any number other than NaN and positive or negative infinity.
        /// </summary>
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        // Format 2+ 偏好项在加载和恢复前完整验证；旧格式 1 保持当前值
        static void ValidateBackupPreferences(SettingsBackup backup)
        {
            var p = backup.Preferences;
            // Format 1 backups carry no preferences to check; ApplyBackupPreferences leaves the
            // current values in place for them.
            if (backup.Format == 1) return;
            // Every list must be present, because ApplyBackupPreferences assigns them directly and
            // reads WeatherCities.Count. Uses alone may be null, and is then left unchanged.
            if (p == null || p.PlanDetails == null || p.TaskOrder == null || p.PlanPartitionOrder == null || p.GroupLabels == null || p.DesktopIconPositions == null || p.ToolDrafts == null || p.AiShortcuts == null || p.WeatherCities == null)
                throw new InvalidDataException("备份缺少偏好或计划详情。");
            if (p.Uses != null && (p.Uses.Count > 50000 || p.Uses.Any(u => u == null || String.IsNullOrEmpty(u.AssetId) || u.AssetId.Length > 32768 || u.Count < 0 || u.Count > 1000000)))
                throw new InvalidDataException("最近使用记录无效。");
            // Opacity must be finite and within 0 to 1, the task draft must exist, and each list
            // has a size ceiling.
            if (!Finite(p.TextBackingOpacity) || p.TextBackingOpacity < 0 || p.TextBackingOpacity > 1 || p.TaskDraft == null || p.TaskDraft.Length > 16000 || p.PlanDetails.Count > 10000 || p.TaskOrder.Count > 10000 || p.PlanPartitionOrder.Count > 110 || p.GroupLabels.Count > 110 || p.DesktopIconPositions.Count > 20000 || p.ToolDrafts.Count > 1000 || p.AiShortcuts.Count > 200 || p.WeatherCities.Count > 200)
                throw new InvalidDataException("备份偏好范围无效。");
            // Plan details must point at a task in this backup, with priority and urgency in
            // -1..2, non-negative finite seconds and unique Ids. Icon positions need unique
            // non-empty keys, and AI shortcuts need a name plus a URL accepted by
            // ExternalToolLinks.Safe. Cities need finite coordinates within ±90 and ±180, and
            // group labels need a key and a name.
            if (p.PlanDetails.Any(d => d == null || !backup.Tasks.Any(t => t.Id == d.Id) || d.Priority < -1 || d.Priority > 2 || d.Urgency < -1 || d.Urgency > 2 || !Finite(d.Seconds) || d.Seconds < 0) || p.PlanDetails.Select(d => d.Id).Distinct().Count() != p.PlanDetails.Count || p.DesktopIconPositions.Any(d => d == null || String.IsNullOrEmpty(d.Key) || !Finite(d.X) || !Finite(d.Y)) || p.DesktopIconPositions.Select(d => d.Key).Distinct().Count() != p.DesktopIconPositions.Count || p.AiShortcuts.Any(a => a == null || String.IsNullOrWhiteSpace(a.Name) || !ExternalToolLinks.Safe(a.Url)) || p.WeatherCities.Any(c => c == null || String.IsNullOrWhiteSpace(c.Name) || !Finite(c.Latitude) || !Finite(c.Longitude) || Math.Abs(c.Latitude) > 90 || Math.Abs(c.Longitude) > 180) || p.ToolDrafts.Any(d => d == null) || p.GroupLabels.Any(d => d == null || String.IsNullOrEmpty(d.Key) || String.IsNullOrWhiteSpace(d.Name)))
                throw new InvalidDataException("备份中的计划详情、图标位置或工具数据无效。");
        }

        void ApplyBackupPreferences(SettingsBackup backup)
        {
            // After validation, p is null only for Format 1, because Format 2 without preferences
            // is rejected.
            var p = backup.Format >= 2 ? backup.Preferences : null;
            if (p == null)
            {
                // The backup's tasks replace the current ones, so current plan details and order
                // entries are pruned to the task ids found in the backup.
                State.PlanDetails = State.PlanDetails.Where(d => backup.Tasks.Any(t => t.Id == d.Id)).ToList();
                State.TaskOrder = State.TaskOrder.Where(id => backup.Tasks.Any(t => t.Id == id)).ToList();
                return;
            }
            if (p.Uses != null) State.Uses = p.Uses;
            State.HoverExpandPartitions = p.HoverExpandPartitions;
            State.HideDesktopIcons = p.HideDesktopIcons;
            // Stored as at least 1, even if the backup holds 0 or a negative number.
            State.DesktopLayerVersion = Math.Max(1, p.DesktopLayerVersion);
            State.FollowSystemTheme = p.FollowSystemTheme;
            State.Automatic = p.Automatic;
            State.TextBackingOpacity = p.TextBackingOpacity;
            State.TaskDraft = p.TaskDraft;
            State.TaskDomainFilter = p.TaskDomainFilter;
            State.HomeWeatherCity = p.HomeWeatherCity ?? "";
            // Any value other than the first name, including null, becomes the default.
            State.DefaultExternalMap = p.DefaultExternalMap == "百度" ? "百度" : "高德";
            State.DefaultExternalAiUrl = p.DefaultExternalAiUrl ?? "";
            State.WeatherCities = p.WeatherCities;
            // Clamps the index into the list: with 3 cities an index of 7 becomes 2. With no
            // cities, Min yields -1 and Max lifts it to 0.
            State.WeatherCityIndex = Math.Max(0, Math.Min(p.WeatherCityIndex, p.WeatherCities.Count - 1));
            State.AiShortcutsVersion = p.AiShortcutsVersion;
            State.PlanDetails = p.PlanDetails;
            State.TaskOrder = p.TaskOrder;
            State.PlanPartitionOrder = p.PlanPartitionOrder;
            State.GroupLabels = p.GroupLabels;
            State.DesktopIconPositions = p.DesktopIconPositions;
            State.ToolDrafts = p.ToolDrafts;
            State.AiShortcuts = p.AiShortcuts;
        }

        // XML 记忆模型保持纯粹；恢复后在 UI 线程显式同步受影响的已打开界面
        void SyncRestoredPreferences()
        {
            // Cleared first so only a failure from this sync shows up in the notice.
            RestorePreferenceNotice = "";
            OverviewMaterial.BackingOpacity = State.TextBackingOpacity;
            // The current hover behavior is switched off, then any listener is told the preference
            // may have changed.
            if (partitionHover != null)
                partitionHover.Disable();
            if (partitionHoverPreferenceChanged != null) partitionHoverPreferenceChanged();
            // Native desktop icons are changed only in in-place, non-isolated mode. On failure the
            // reason goes into the notice and the managed desktop is not refreshed.
            if (InPlaceMode && !IsIsolated)
            {
                string iconError;
                if (!SetNativeDesktopIconsHidden(State.HideDesktopIcons, out iconError)) RestorePreferenceNotice = " 桌面图标管理未应用，已保留Windows桌面：" + iconError;
                else if (managedDesktop != null) managedDesktop.Refresh(true, true);
            }
            foreach (var panel in Panels)
            {
                var clock = panel as ClockPanel;
                if (clock != null) clock.Render();
                var weather = panel as WeatherPanel;
                if (weather != null)
                {
                    weather.Render();
                    weather.RefreshRestoredCities();
                }
                var aiShortcuts = panel as AiShortcutsPanel;
                if (aiShortcuts != null) aiShortcuts.Render();
                var service = panel as TaskServicePanel;
                // Rebinds each service panel to its placement's task only while that task is
                // neither done nor deleted; otherwise it is bound to null.
                if (service != null) service.Bind(State.Tasks.FirstOrDefault(t => t.Id == service.Place.ToolTaskId && !t.Done && !t.Deleted), null);
            }
        }

        /// <summary>
        /// Serializes and deserializes through XmlSerializer to get a deep copy detached from the
        /// live State lists, so later edits to State cannot change the snapshot. Only members the
        /// serializer handles survive the copy.
        /// </summary>
        static T CloneXml<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
                stream.Position = 0;
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public SettingsBackup SnapshotSettings()
        {
            // Panels write their in-memory state into State first; skipping this would back up
            // stale values.
            foreach (var panel in Panels) panel.Remember();
            return CloneXml(new SettingsBackup
            {
                Preferences = SnapshotBackupPreferences(),
                Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                Created = DateTime.Now,
                Appearance = State.BaseAppearance,
                Surface = State.BaseSurfaceColor,
                Text = State.TextColor,
                Density = State.DisplayDensity,
                Opacity = State.SurfaceOpacity,
                Backing = State.ReadabilityBacking,
                ClockPage = State.ClockPage,
                ClockStyle = State.ClockStyle,
                ClockSeconds = State.ClockSeconds,
                Clock12 = State.Clock12,
                Locked = State.Locked,
                TaskFilter = State.TaskFilter,
                Layout = State.Layout,
                Presets = State.LayoutPresets,
                Themes = State.Themes,
                Tasks = State.Tasks,
                HiddenGroups = State.HiddenGroups,
                Links = BackupLinks(State.Assignments),
                Exclusions = BackupLinks(State.Exclusions)
            });
        }

        // 备份保存资料指纹；从另一台设备导入时仍能匹配已迁移/复制的文件
        List<BackupLink> BackupLinks(IEnumerable<Assignment> values)
        {
            // Links are stored by asset id instead of by path, and paths that Store cannot find
            // are dropped from the backup.
            return values.Select(link => new { link, asset = Store.Find(link.Path) })
                .Where(v => v.asset != null)
                .Select(v => new BackupLink { AssetId = v.asset.Id, Group = v.link.Group }).ToList();
        }

        public void ExportSettings(string path)
        {
            // Refuses to overwrite an existing file. File.Move would also fail if the target
            // appeared while the temporary file was being written.
            if (File.Exists(path)) throw new IOException("备份已存在，请使用新名称。");
            var backup = SnapshotSettings();
            // Checks our own snapshot with the same rules as import, so an export is never written
            // that ReadSettingsBackup would reject.
            ValidateBackup(backup);
            // A unique temporary name, opened with CreateNew, keeps a partial write from ever
            // appearing under the final name.
            var temp = path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new XmlSerializer(typeof(SettingsBackup)).Serialize(file, backup);
                    // Flushes through to disk before the size check and the rename.
                    file.Flush(true);
                    // 4194304 bytes is 4 MiB, the same ceiling ReadSettingsBackup enforces.
                    if (file.Length > 4194304) throw new IOException("备份超过4MB，未导出；当前配置保持不变。");
                }
                File.Move(temp, path);
            }
            finally
            {
                // Removes the temporary file whenever the move did not happen, whether the size
                // check, the write or the move itself failed.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        // 导入阶段只读取和验证，不能改变当前配置，避免半导入状态
        public static SettingsBackup ReadSettingsBackup(string path)
        {
            // The size is checked before any parsing.
            if (new FileInfo(path).Length > 4194304) throw new InvalidDataException("备份文件过大。");
            // Rejects DTDs and resolves no external resources while reading.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var r = XmlReader.Create(path, settings))
            {
                var b = (SettingsBackup)new XmlSerializer(typeof(SettingsBackup)).Deserialize(r);
                ValidateBackup(b);
                return b;
            }
        }

        public static void ValidateBackup(SettingsBackup value)
        {
            // Only formats 1 and 2 are accepted, and every top-level list must exist, since later
            // checks and ApplyBackupData iterate over them.
            if (value == null || (value.Format != 1 && value.Format != 2) || value.Themes == null || value.Tasks == null || value.Layout == null || value.Links == null || value.Exclusions == null || value.Presets == null || value.HiddenGroups == null)
                throw new InvalidDataException("不支持的备份格式。");
            // Null items are rejected before later checks read their members. Clock page and style
            // must be one of the listed names.
            if (value.Themes.Any(t => t == null) || value.Tasks.Any(t => t == null) || value.Presets.Any(p => p == null) || value.Links.Concat(value.Exclusions).Any(l => l == null) ||
                !new[] { "clock", "alarm", "stopwatch", "countdown" }.Contains(value.ClockPage) || !new[] { "analog", "analog-numbers", "digital" }.Contains(value.ClockStyle))
                throw new InvalidDataException("备份项目或时间设置无效。");
            // Runs only after Tasks is known to be non-null with no null items, because the
            // preference checks look up task ids in it.
            ValidateBackupPreferences(value);
            string ignored;
            // Both colors must parse and surface opacity must be within 0.25 to 1, with NaN
            // rejected.
            if (!Appearance.TryColor(value.Text, out ignored) || !Appearance.TryColor(value.Surface, out ignored) || Double.IsNaN(value.Opacity) || value.Opacity < .25 || value.Opacity > 1)
                throw new InvalidDataException("备份外观数据无效。");
            // Applies size ceilings and requires theme names and task ids to be unique.
            if (value.Themes.Count > 100 || value.Tasks.Count > 10000 || value.Layout.Count > 110 || value.Presets.Count > 30 || value.Links.Count > 20000 || value.Exclusions.Count > 20000 || value.Themes.Select(t => t.Name).Distinct().Count() != value.Themes.Count || value.Tasks.Select(t => t.Id).Distinct().Count() != value.Tasks.Count)
                throw new InvalidDataException("备份数量或身份记录无效。");
            // Theme names must be non-blank, at most 24 characters and not equal to a built-in
            // group name. Tasks need an id, text of at most 16000 characters and an asset id list.
            if (value.Themes.Any(t => String.IsNullOrWhiteSpace(t.Name) || t.Name.Length > 24 || Model.Groups.Contains(t.Name)) || value.Tasks.Any(t => String.IsNullOrEmpty(t.Id) || t.Text == null || t.Text.Length > 16000 || t.AssetIds == null) || value.Layout.Any(InvalidBackupPlacement) || value.Presets.Any(p => p.Panels == null || p.Panels.Count > 110 || p.Panels.Any(InvalidBackupPlacement)))
                throw new InvalidDataException("备份中的主题、事项或布局无效。");
        }

        /// <summary>
        /// X and Y must be finite, width at least 100 and height at least 50. FoldX and FoldY may
        /// be NaN but not infinite, FoldH must be finite, opacity may not be NaN, and the color
        /// must parse.
        /// </summary>
        static bool InvalidBackupPlacement(Placement p)
        {
            string ignored;
            return p == null || String.IsNullOrWhiteSpace(p.Key) || Double.IsNaN(p.X) || Double.IsInfinity(p.X) ||
                Double.IsNaN(p.Y) || Double.IsInfinity(p.Y) || Double.IsNaN(p.W) || Double.IsInfinity(p.W) || p.W < 100 ||
                Double.IsNaN(p.H) || Double.IsInfinity(p.H) || p.H < 50 || Double.IsInfinity(p.FoldX) ||
                Double.IsInfinity(p.FoldY) || Double.IsNaN(p.FoldH) || Double.IsInfinity(p.FoldH) ||
                Double.IsNaN(p.Opacity) || !Appearance.TryColor(p.Color, out ignored);
        }

        void ApplyBackupData(SettingsBackup value)
        {
            // Preferences go first; for Format 1 they prune the current plan details against the
            // backup's tasks, which replace State.Tasks below.
            ApplyBackupPreferences(value);
            // Anything other than "dark" becomes "light", and the same applies to density with
            // "compact".
            State.BaseAppearance = value.Appearance == "dark" ? "dark" : "light";
            State.BaseSurfaceColor = value.Surface;
            State.TextColor = value.Text;
            State.DisplayDensity = value.Density == "compact" ? "compact" : "comfortable";
            State.SurfaceOpacity = value.Opacity; State.ReadabilityBacking = value.Backing;
            State.ClockPage = value.ClockPage; State.ClockStyle = value.ClockStyle; State.ClockSeconds = value.ClockSeconds; State.Clock12 = value.Clock12;
            State.Locked = value.Locked; State.TaskFilter = value.TaskFilter;
            State.Themes = value.Themes; State.Tasks = value.Tasks; State.Layout = value.Layout;
            State.LayoutPresets = value.Presets;
            State.HiddenGroups = value.HiddenGroups;
            // Asset ids are resolved against this device's assets, so links survive files that
            // have moved or been copied.
            State.Assignments = RestoreBackupLinks(value.Links);
            State.Exclusions = RestoreBackupLinks(value.Exclusions);
        }

        /// <summary>
        /// Links whose asset id is not known locally are dropped. The rest point at the asset's
        /// current path on this device.
        /// </summary>
        List<Assignment> RestoreBackupLinks(IEnumerable<BackupLink> values)
        {
            return values.Select(v => new { v, asset = State.Assets.FirstOrDefault(a => a.Id == v.AssetId) })
                .Where(v => v.asset != null)
                .Select(v => new Assignment { Path = v.asset.Current, Group = v.v.Group }).ToList();
        }
    }
}
