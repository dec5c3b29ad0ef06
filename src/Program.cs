/*
 * Sets up and runs an isolated acceptance session for mouse interaction. Run creates a fresh
 * folder of fixture files and points a DesktopApp at it. It adds three file panels and a task
 * panel, places them through a reusable arrange action, and opens a plain control window whose
 * buttons drive the app. A half-second timer refreshes the status line and rewrites a diagnostics
 * snapshot, and loading the window triggers a one-off weather fetch whose outcome is written to
 * disk. FileRowControl builds and releases file tiles for one row through its owning panel, and
 * the remaining classes are plain data shapes for backups and install manifests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Norvetra
{
    public static class InteractionLab
    {
        [STAThread]
        public static int Run()
        {
            var m = new InteractionLab.LabContext();
            // The GUID in "N" format is 32 hex digits without hyphens, so each run gets its own
            // folder under selftest and never reuses an earlier run's files.
            m.root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest", "interaction-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m.root);
            string desk = Path.Combine(m.root, "desktop");
            Directory.CreateDirectory(desk);
            string[] files = new string[] { "项目计划.txt", "说明.pdf", "预算.xlsx", "会议纪要.txt" };
            foreach (string v in files)
            {
                // All four fixtures get the same placeholder text; only their names and extensions
                // differ.
                File.WriteAllText(Path.Combine(desk, v), "isolated interaction fixture");
            }
            // An empty subfolder is added so that a directory appears among the scanned entries
            // alongside the files.
            Directory.CreateDirectory(Path.Combine(desk, "资料"));
            // The settings file and the only watched desktop folder both live inside the run
            // folder, so saves and scans stay isolated.
            m.app = new DesktopApp(Path.Combine(m.root, "settings.xml"), new[] { desk }, false);
            m.app.IsInteractionLab = true;
            m.app.State.Automatic = false;
            m.app.State.Themes.Add(new Theme { Name = "交互验收" });
            m.a = new FilesPanel(m.app, "工作文档", 100, 100);
            m.b = new FilesPanel(m.app, "图片与灵感", 100, 180);
            m.c = new FilesPanel(m.app, "交互验收", 100, 260);
            m.tasks = new TasksPanel(m.app, 650, 80);
            m.app.Panels.AddRange(new PanelWindow[] { m.a, m.b, m.c, m.tasks });
            // AutoHeight is cleared on each panel before it is shown, and Scan runs only after all
            // four panels are in the Panels list.
            foreach (PanelWindow p in m.app.Panels) { p.Place.AutoHeight = false; p.Show(); }
            m.app.Scan();
            // Every scanned entry path is passed to CollectPaths in one call, so the fixtures are
            // collected before the sample task is added.
            m.app.CollectPaths(m.app.Entries.Select(e => e.Path).ToArray(), true);
            m.app.State.Tasks.Add(new Todo { Text = "确认本周报表", Due = DateTime.Now.AddMinutes(45) });
            m.tasks.Render();
            // The "重置分组位置" button reuses this action. Each file panel is folded to 320 by 80 and
            // stacked at FoldX 100. With i running 0, 1, 2, FoldY comes out as 100, 180 and 260,
            // so each panel sits 80 below the last, matching FoldH.
            Action arrange = () =>
            {
                int i = 0;
                FilesPanel[] list = new[] { m.a, m.b, m.c };
                foreach (FilesPanel p in list)
                {
                    // Clearing ColumnGroup and refreshing the handle detaches any earlier grouping
                    // before the panels are restacked and joined again from m.a.
                    p.Place.ColumnGroup = "";
                    p.RefreshGroupHandle(false, true);
                    p.Place.W = p.Place.FoldW = 320; p.Place.FoldH = 80; p.Place.H = 270;
                    p.Place.Folded = true;
                    p.Place.FoldX = 100;
                    p.Place.FoldY = 100 + i++ * 80;
                    // ApplyShape comes before Remember, so the stored placement reflects the shape
                    // just applied.
                    p.ApplyShape(); p.Remember();
                }
                m.app.AutoJoinColumn(m.a, null);
                m.tasks.Place.W = 360; m.tasks.Place.H = 420; m.tasks.Place.X = 650; m.tasks.Place.Y = 80;
                // Save writes to the isolated settings.xml after the task panel is resized and
                // re-rendered.
                m.tasks.ApplyShape(); m.tasks.Render(); m.app.Save();
            };
            arrange();
            // Version.ToString(3) keeps only major, minor and build, e.g. 1.4.2.
            Window ui = UI.Dialog("由我 " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + " · 交互验收（隔离）", 290);
            ui.Owner = null;
            ui.ShowInTaskbar = true;
            ui.AllowsTransparency = false;
            ui.WindowStyle = WindowStyle.SingleBorderWindow;
            ui.Background = System.Windows.Media.Brushes.White;
            // Clearing Style discards styling that UI.Dialog may have set, so the explicit border,
            // taskbar and background settings above decide the window's look.
            ui.Style = null;
            ui.WindowStartupLocation = WindowStartupLocation.Manual;
            // The task panel spans X 650 to 1010, so Left 1030 places this window just to its
            // right.
            ui.Left = 1030; ui.Top = 80;
            var sp = new StackPanel { Margin = new Thickness(18, 8, 18, 18) };
            ui.Content = sp;
            sp.Children.Add(UI.Text("真实鼠标验收", 17));
            sp.Children.Add(UI.Text("使用隔离资料，不操作原桌面。标题拖单项，顶部圆点拖整组。", 11));
            sp.Children.Add(UI.Button("重置分组位置", arrange));
            sp.Children.Add(UI.Button("打开诊断页面", () => m.app.CreateDiagnosticsWindow().Show()));
            sp.Children.Add(UI.Button("打开恢复页面", () => m.app.CreateRecoveryWindow().Show()));
            // Minimizes m.a through WPF's own WindowState and then calls RecoverDesktopModules, so
            // recovery is exercised from a real minimized state.
            sp.Children.Add(UI.Button("模拟原生最小化并恢复", () => { m.a.WindowState = WindowState.Minimized; m.app.RecoverDesktopModules(); }));
            m.status = UI.Text("", 11);
            sp.Children.Add(m.status);
            sp.Children.Add(UI.Primary("结束验收", () => { m.app.PrepareSystemShutdown(); m.app.Shutdown(); }));
            // The async handler catches every exception and writes Success false plus the message
            // to the same file, so a result file is written whether the fetch succeeds or fails.
            ui.Loaded += async (o, e) =>
            {
                try
                {
                    // SecurityProtocol is process-wide, so setting Tls12 here also affects later
                    // requests made through ServicePointManager.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var data = await WeatherPanel.Fetch("https://api.open-meteo.com/v1/forecast?latitude=39.9&longitude=116.4&current=temperature_2m,weather_code,uv_index&daily=temperature_2m_max,temperature_2m_min,weather_code&forecast_days=6&timezone=auto");
                    var c = new WeatherCity { Name = "公开接口验收", Latitude = 39.9, Longitude = 116.4 };
                    WeatherPanel.ApplyForecast(c, data);
                    // Only counts, the UV flag and UVTime are recorded, not the raw forecast.
                    File.WriteAllText(Path.Combine(m.root, "native-weather-transport.json"), new JavaScriptSerializer().Serialize(new { Success = true, Days = c.Days.Count, Future = WeatherPanel.FutureDays(c).Count, HasUV = c.UV.HasValue, Sample = c.UVTime }));
                }
                catch (Exception ex) { File.WriteAllText(Path.Combine(m.root, "native-weather-transport.json"), new JavaScriptSerializer().Serialize(new { Success = false, Error = ex.Message })); }
            };
            m.timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            m.timer.Tick += (o, e) =>
            {
                // Counts only assets whose Stage is exactly "stored" and tasks not marked Deleted.
                m.status.Text = "已收纳 " + m.app.State.Assets.Count(v => v.Stage == "stored") +
                    " 项 · 待办 " + m.app.State.Tasks.Count(t => !t.Deleted) + " 项";
                // Each tick overwrites observations.json with the full DiagnosticsJson output, so
                // the file always holds the latest snapshot.
                File.WriteAllText(Path.Combine(m.root, "observations.json"), m.app.DiagnosticsJson());
            };
            m.timer.Start();
            // Closing the window follows the same shutdown sequence as the "结束验收" button and also
            // stops the timer so no tick runs afterwards.
            ui.Closed += (o, e) => { m.timer.Stop(); m.app.PrepareSystemShutdown(); m.app.Shutdown(); };
            // Blocks until the app exits; Run then returns 0 regardless of outcome.
            m.app.Run(ui);
            return 0;
        }
        /// <summary>
        /// Holds the objects shared by arrange, the button handlers and the timer, so every closure
        /// reads and writes the same instances.
        /// </summary>
        private sealed class LabContext
        {
            public string root;
            public DesktopApp app;
            public FilesPanel a, b, c;
            public TasksPanel tasks;
            public TextBlock status;
            public DispatcherTimer timer;
        }
    }
    /// <summary>
    /// One row of entries rendered together; Large lays tiles out horizontally at a fixed size,
    /// otherwise they stack vertically.
    /// </summary>
    public class FileRow
    {
        public List<Entry> Entries;
        public bool Detail;
        public bool Large;
    }
    /// <summary>
    /// Wraps the panel so it can be passed as a dependency property value.
    /// </summary>
    public class FileViewOwner { public FilesPanel Panel; }
    public class FileRowControl : ContentControl
    {
        /// <summary>
        /// Both properties share the Changed callback, so changing either rebuilds the row.
        /// </summary>
        public static readonly DependencyProperty OwnerProperty = DependencyProperty.Register("Owner", typeof(FileViewOwner), typeof(FileRowControl), new PropertyMetadata(null, Changed));
        public static readonly DependencyProperty RowProperty = DependencyProperty.Register("Row", typeof(FileRow), typeof(FileRowControl), new PropertyMetadata(null, Changed));
        /// <summary>
        /// Maps each entry path to the tile built for it, so every tile can be handed back to the
        /// owner on release.
        /// </summary>
        private readonly Dictionary<string, Border> bound = new Dictionary<string, Border>();
        /// <summary>
        /// Read-only wrapper; the owner is set through OwnerProperty, and null wrappers or panels
        /// both yield null.
        /// </summary>
        public FilesPanel Owner { get { FileViewOwner o = (FileViewOwner)GetValue(OwnerProperty); return o == null ? null : o.Panel; } }
        public FileRow Row { get { return (FileRow)GetValue(RowProperty); } set { SetValue(RowProperty, value); } }
        public FileRowControl()
        {
            Loaded += (o, e) => Refresh();
            Unloaded += (o, e) => Release();
        }
        private static void Changed(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            FileRowControl c = (FileRowControl)o;
            // Changes before loading are skipped, because the Loaded handler performs the first
            // build anyway.
            if (c.IsLoaded) c.Refresh();
        }
        private void Release()
        {
            // Tiles go back to the owner only when one is present; with no owner, bound is simply
            // emptied.
            if (Owner != null) foreach (KeyValuePair<string, Border> b in bound) Owner.ReleaseFileTile(b.Key, b.Value);
            bound.Clear();
            Content = null;
        }
        private void Refresh()
        {
            // Always releases the previous tiles first, so a rebuild never keeps old tiles
            // registered.
            Release();
            if (Owner == null || Row == null) return;
            StackPanel h = new StackPanel { Orientation = Row.Large ? Orientation.Horizontal : Orientation.Vertical };
            foreach (Entry e in Row.Entries)
            {
                // Substring(6) drops the first six characters of the owner's Key and throws if the
                // Key is shorter than that.
                Border m = Owner.BuildFileTile(e, Owner.Key.Substring(6), Row.Detail, Row.Large);
                if (Row.Large) { m.Width = 92; m.Height = 104; }
                bound[e.Path] = m;
                h.Children.Add(m);
            }
            Content = h;
            // Appearance is refreshed on the new panel only after it has become the Content.
            Owner.RefreshVirtualAppearance(h);
        }
    }
    public class LocalCandidate
    {
        public Asset Asset;
        public string Key;
        public double Score;
        public string Reason;
    }
    /// <summary>
    /// Links an asset id to a group; SettingsBackup uses it for both Links and Exclusions.
    /// </summary>
    public class BackupLink { public string AssetId; public string Group; }

    public class BackupPreferences
    {
        /// <summary>
        /// Every list here starts empty except Uses, which stays null unless assigned.
        /// </summary>
        public List<PlanDetail> PlanDetails = new List<PlanDetail>(); public string TaskDraft = ""; public string TaskDomainFilter = "全部"; public List<string> TaskOrder = new List<string>(); public List<string> PlanPartitionOrder = new List<string>(); public List<GroupLabel> GroupLabels = new List<GroupLabel>(); public List<DesktopIconPosition> DesktopIconPositions = new List<DesktopIconPosition>(); public string HomeWeatherCity = ""; public List<ToolDraft> ToolDrafts = new List<ToolDraft>(); public List<AiShortcut> AiShortcuts = new List<AiShortcut>(); public int AiShortcutsVersion; public string DefaultExternalMap = "高德"; public string DefaultExternalAiUrl = ""; public List<UseRecord> Uses; public bool HoverExpandPartitions; public bool HideDesktopIcons; public bool FollowSystemTheme; public bool Automatic; public int DesktopLayerVersion; public double TextBackingOpacity; public int WeatherCityIndex; public List<WeatherCity> WeatherCities = new List<WeatherCity>();
    }
    public class SettingsBackup
    {
        /// <summary>
        /// New backups default to format 2 with light appearance, opacity 0.78 and text backing on.
        /// </summary>
        public int Format = 2;
        public string Version;
        public DateTime Created;
        public string Appearance = "light";
        public string Surface = "#FAFCF9";
        public string Text = "#28372E";
        public string Density = "comfortable";
        public string TaskFilter = "今天";
        public string ClockPage = "clock";
        public string ClockStyle = "digital";
        public bool ClockSeconds;
        public bool Clock12;
        public double Opacity = 0.78;
        public bool Backing = true;
        public bool Locked;
        public List<Placement> Layout = new List<Placement>();
        public List<LayoutPreset> Presets = new List<LayoutPreset>();
        public List<Theme> Themes = new List<Theme>();
        public List<Todo> Tasks = new List<Todo>();
        public List<string> HiddenGroups = new List<string>();
        public List<BackupLink> Links = new List<BackupLink>();
        public List<BackupLink> Exclusions = new List<BackupLink>();
        /// <summary>
        /// Unlike the lists above, Preferences starts null and must be assigned before use.
        /// </summary>
        public BackupPreferences Preferences;
    }
    public class InstalledFile { public string Name; public string Hash; }
    /// <summary>
    /// Records each installed file name with its hash under the product and version.
    /// </summary>
    public class InstallManifest
    {
        public string Product = "Norvetra";
        public string Version;
        public List<InstalledFile> Files = new List<InstalledFile>();
    }
}
