/*
 * Builds and starts the desktop application. The constructor loads the theme and the settings
 * file, or fresh defaults on first use, and then upgrades stored preferences and layout through
 * version-stamped blocks. It also creates the storage engine, hooks the exception and shutdown
 * events, and recovers asset operations that were interrupted. Start must run after construction:
 * it marks the session active, builds and shows the panels, and wires the desktop file watchers
 * and polling timers. Layout presets copy layout and appearance into State.LayoutPresets and back,
 * and both directions persist through SaveStrict.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Norvetra {
  public partial class DesktopApp : Application {
    /// <summary>
    /// A non-null profile marks the instance as isolated and serves as the settings path and the
    /// vault's parent folder; testRoots replaces the real desktop folders.
    /// </summary>
    public DesktopApp(string profile = null, string[] testRoots = null,
        bool inPlace = false) {
      IsIsolated = profile != null;
      // With OnExplicitShutdown, WPF does not end the process when the last window closes, so only
      // an explicit shutdown call stops the app.
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
      using (var s = Assembly.GetExecutingAssembly()
          .GetManifestResourceStream("Norvetra.Theme"))
        Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup
          .XamlReader.Load(s));
      statePath = profile ?? Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Norvetra", "settings.xml");
      // A profile counts as new only when both the settings file and its .bak copy are missing, so
      // a surviving backup still goes through ReadRecoverable.
      firstUseProfile = !File.Exists(statePath) && !File.Exists(statePath + ".bak");
      State = new State();
      // These values set on the fresh State survive only when no file is read, because the read
      // below replaces the whole object.
      if (firstUseProfile) { State.TaskFilter = "全部"; State.ClockStyle = "analog-numbers"; }
      if (inPlace) State.FileMode = "in-place";
      if (!File.Exists(statePath)) State.LiveCollect = false;
      if (!firstUseProfile) {
        // A read failure is rethrown after the notice, which halts construction before anything
        // can overwrite the unreadable file.
        try { State = Model.ReadRecoverable(statePath, out configurationRecovered); }
        catch {
          if (!IsIsolated)
            UI.Notify("设置及备份无法安全读取。本次停止启动，原文件保留。请从备份恢复，或通过反馈页求助。");
          throw;
        }
      }
      if (State.UsageConsentVersion < 2) State.UsageStatisticsEnabled = false;
      // This is read before Start writes SessionActive as true again, so a true value here means
      // the previous run never cleared it.
      previousSessionUnclean = State.SessionActive;
      if (inPlace) {
        // In-place mode refuses a profile that still holds non-reference assets in any
        // managed-copy stage; throwing here aborts the constructor.
        if (State.Assets.Any(a => !a.ReferenceOnly &&
            new[] { "stored", "collecting", "restoring", "deduplicating",
                    "archiving", "restore-identical" }.Contains(a.Stage)))
          throw new InvalidOperationException(
              "此配置含旧模式收纳文件，请先用原版完成放回；新模式不会自动迁移旧收纳数据。");
        State.FileMode = "in-place";
      }
      // Each shortcut block runs once per profile because it bumps AiShortcutsVersion. Version 1
      // seeds two defaults only into an empty list, and version 2 adds the third entry unless its
      // URL is already present.
      if (State.AiShortcutsVersion < 1) {
        if (State.AiShortcuts.Count == 0) {
          State.AiShortcuts.Add(new AiShortcut { Name="DeepSeek", Url="https://chat.deepseek.com/" });
          State.AiShortcuts.Add(new AiShortcut { Name="豆包", Url="https://www.doubao.com/" });
        }
        State.AiShortcutsVersion = 1;
      }
      if (State.AiShortcutsVersion < 2) {
        if (!State.AiShortcuts.Any(a => a.Url == "https://www.mindvideo.ai/zh/text-to-image/?model=292")) {
          State.AiShortcuts.Add(new AiShortcut {
            Name="MindVideo",
            Url="https://www.mindvideo.ai/zh/text-to-image/?model=292"});
        }
        State.AiShortcutsVersion = 2;
      }
      // Only existing folders are kept, and duplicates are removed case-insensitively, so a
      // per-user and a common desktop resolving to the same path are watched once.
      roots = testRoots ?? new[] {
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) }
        .Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      // The default vault sits beside the first root, e.g. a desktop at C:\Users\x\Desktop gives
      // C:\Users\x\栖桌收纳; this relies on at least one root existing when no profile is given.
      if (string.IsNullOrEmpty(State.Vault)) State.Vault = profile != null
        ? Path.Combine(Path.GetDirectoryName(profile), "vault")
        : Path.Combine(Path.GetDirectoryName(roots.First()), "栖桌收纳");
      // A vault inside a cloud-managed location is moved to vault-local next to the settings file.
      if (CloudBoundary.IsManaged(State.Vault))
        State.Vault = Path.Combine(Path.GetDirectoryName(statePath), "vault-local");
      // The design blocks run in order, so an old file passes through versions 3 to 7 in sequence
      // and later blocks override earlier values. For a toolbar, version 3 sets 740x156, version 6
      // raises the height to max(168,156)=168, and version 7 sets opacity to .78.
      if (State.DesignVersion < 3) {
        foreach (var p in State.Layout) {
          if (p.Key == "toolbar") { p.W = 740; p.H = 156; }
          else if (p.Key.StartsWith("group:")) {
            p.H = Math.Max(p.H, 228); p.FoldW = 210; p.FoldH = 66;
          }
        }
        State.DesignVersion = 3;
      }
      if (State.DesignVersion < 4) {
        // repairLayout makes Start call Arrange on all panels instead of only clamping them.
        repairLayout = true;
        foreach (var p in State.Layout) p.Opacity = 1;
        State.DesignVersion = 4;
      }
      if (State.DesignVersion < 5) {
        State.LiveCollect = State.Automatic;
        State.DesignVersion = 5;
      }
      if (State.DesignVersion < 6) {
        foreach (var p in State.Layout) {
          if (p.Key.StartsWith("group:") && p.Opacity >= .99) p.Opacity = .78;
          if (p.Key=="toolbar") { p.Folded=false; p.W=Math.Max(740,p.W); p.H=Math.Max(168,p.H); }
        }
        State.Locked = false; State.DesignVersion = 6;
      }
      if (State.DesignVersion < 7) {
        State.SurfaceOpacity = .78;
        // Every panel takes the global opacity, gets a width of at least 260, and has its folded
        // width reset to match that width.
        foreach (var p in State.Layout) { p.Opacity = State.SurfaceOpacity; p.W=Math.Max(260,p.W); p.FoldW=p.W; }
        State.DesignVersion = 7;
      }
      if (State.AutomaticPreferenceVersion < 2) {
        State.Automatic = true; State.LiveCollect = false; State.AutomaticPreferenceVersion = 2;
      }
      // Unlike the versioned blocks, these normalizations run on every start: the listed sort
      // modes become name order, and non-tile panels keep a folded height of at least 66.
      State.LocalSuggestions = false;
      foreach (var p in State.Layout)
        if (new[] { "近期需求", "近期次数", "手动" }.Contains(p.SortMode)) p.SortMode = "名称";
      foreach (var p in State.Layout)
        if (p.FoldStyle != "tile") p.FoldH = Math.Max(66, p.FoldH);
      UI.UpdateContrast(State.SurfaceOpacity);
      ApplyThemeTokens();
      StartThemeObserver();
      // The engine receives SaveStrict and Remap as callbacks, so it can persist state and move
      // references when it changes an asset's path.
      Store = new StorageEngine(State, SaveStrict, Remap);
      Store.OperationObserved = (op, result) => RecordDiagnostic(op, result);
      // Marking the exception handled stops WPF from ending the process on its own;
      // HandleFatalExit decides what happens next.
      DispatcherUnhandledException += (o, e) => {
        e.Handled = true;
        HandleFatalExit(e.Exception);
      };
      Exit += (o, e) => { if (!quitting) PrepareSystemShutdown(); };
      // The OS session end is cancelled whenever Exiting is still false after
      // PrepareSystemShutdown has run.
      SessionEnding += (o, e) => { PrepareSystemShutdown(); e.Cancel = !Exiting; };
      // Only in-flight stages trigger recovery; plain "stored" assets are left for
      // PrepareExitFiles.
      if (State.Assets.Any(a => a.Stage == "collecting" || a.Stage == "restoring"
          || a.Stage == "deduplicating" || a.Stage == "archiving"
          || a.Stage == "restore-identical")) {
        RecoveryIssues.AddRange(Store.Recover());
      }
    }
    /// <summary>
    /// Rewrites every reference from an old path to a new one. Uses match the asset id exactly,
    /// while assignments and exclusions match the path ignoring case.
    /// </summary>
    void Remap(string from, string to) {
      foreach (var u in State.Uses.Where(u => u.AssetId == from)) u.AssetId = to;
      foreach (var p in Panels.OfType<FilesPanel>())
        p.RemapSelectedPath(from, to);
      foreach (var a in State.Assignments.Concat(State.Exclusions)
               .Where(a => string.Equals(a.Path, from, StringComparison.OrdinalIgnoreCase)))
        a.Path = to;
      if (InPlaceMode) RemapInPlaceChildren(from, to);
    }

    /// <summary>
    /// Exceptions from Model.Write are not caught here, so every caller sees a failed write.
    /// </summary>
    internal void SaveStrict() {
      Model.Write(statePath, State);
    }
    public void Start() {
      OverviewMaterial.BackingOpacity = State.TextBackingOpacity;
      // Both recoveries run before SessionActive is written, so they still see the state left by
      // the previous session.
      RecoverUncleanSession();
      RecoverWindowsRename();
      State.SessionActive = true;
      // Writing immediately means a crash from here on leaves SessionActive true for the next
      // start.
      SaveStrict();
      var wa = SystemParameters.WorkArea;
      toolbar = new Toolbar(this);
      Panels.Add(toolbar);
      int i = 0;
      foreach (var g in AllGroups) {
        // Group panels fill a two-column grid 375 wide and 244 tall per cell: i=3 lands at
        // left+399, top+324.
        Panels.Add(new FilesPanel(this, g, wa.Left + 24 + i % 2 * 375, wa.Top + 80 + i / 2 * 244));
        i++;
      }
      Panels.Add(new ClockPanel(this, wa.Right - 325, wa.Top + 80));
      Panels.Add(new WeatherPanel(this, wa.Right - 325, wa.Top + 265));
      // The AI panel is always created but stays hidden unless the saved layout already has an
      // entry for it.
      bool initialAiVisible = State.Layout.Any(p => p.Key == "ai-shortcuts");
      var aiPanel = new AiShortcutsPanel(this, wa.Left + 24, wa.Bottom - 170);
      if (!initialAiVisible) aiPanel.Place.Visible = false;
      Panels.Add(aiPanel);
      tasks = new TasksPanel(this, wa.Right - 325, wa.Top + 500);
      Panels.Add(tasks);
      EnsureTaskTools();
      State.LiveCollect = false;
      Scan();
      ConfigurePlanFirst();
      foreach (var p in Panels) p.ApplyShape();
      // A pending layout repair rearranges everything; otherwise each panel is only kept within
      // the screen.
      if (repairLayout) Arrange(); else foreach (var p in Panels) p.Clamp();
      RefreshGroupHandles();
      RenderFiles();
      ConfigureOverviewFirst();
      ApplyFirstUseLayout();
      // The toolbar is left out here, so it appears only when something else shows it.
      foreach (var p in Panels.Where(p => p != toolbar && p.Place.Visible)) p.Show();
      // Automatic collection of existing files waits until the dispatcher is idle, after the
      // panels are on screen.
      Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
        new Action(CollectAutomaticExisting));
      SetupTray();
      InitializeIconSession();
      desktopGuard = new DesktopVisibilityGuard(this);
      StartLifecycleObserver();
      StartHotkeys();
      // Each rename restarts this timer, so a burst of events leads to a single scan 650 ms after
      // the last one.
      debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
      debounce.Tick += (s, e) => { debounce.Stop(); Scan(); };
      foreach (string r in roots) {
        try {
          var w = new FileSystemWatcher(r) {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
              NotifyFilters.Size | NotifyFilters.LastWrite
          };
          // Created, deleted and changed events call QueueFileScan from the watcher's own thread
          // and flag creations.
          FileSystemEventHandler h = (s, e) =>
            QueueFileScan(e.FullPath, e.ChangeType == WatcherChangeTypes.Created);
          w.Created += h; w.Deleted += h; w.Changed += h;
          // Renames are marshalled to the UI thread. Directory checks for both paths are dropped
          // and references are remapped. Only desktop or reference-only assets get their paths
          // updated, since stored assets live in the vault.
          w.Renamed += (s, e) => Dispatcher.BeginInvoke(new Action(() => {
            InvalidateDirectoryChecks(e.OldFullPath);
            InvalidateDirectoryChecks(e.FullPath);
            if (InPlaceMode) RemapInPlaceRename(e.OldFullPath, e.FullPath);
            Remap(e.OldFullPath, e.FullPath);
            var asset = Store.Find(e.OldFullPath);
            if (asset != null &&
                (asset.Stage == "desktop" || asset.ReferenceOnly)) {
              asset.Current = e.FullPath;
              asset.Original = e.FullPath;
            }
            debounce.Stop(); debounce.Start();
          }));
          // On a watcher error, such as a buffer overflow, every directory check is invalidated
          // and a full scan replaces the lost events.
          w.Error += (s, e) => Dispatcher.BeginInvoke(new Action(() => {
            InvalidateDirectoryChecks(null);
            Scan();
          }));
          w.EnableRaisingEvents = true; watchers.Add(w);
        } catch { }
      }
      // The 10-second rescan and the 5-second alarm check run regardless of the watchers,
      // including roots whose watcher could not be created.
      var poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
      poll.Tick += (s, e) => Scan();
      poll.Start();
      var alarmPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
      alarmPoll.Tick += (s, e) => DeliverAlarms(DateTime.Now, true);
      alarmPoll.Start();
      Save();
    }
    void SetupTray() {
      tray = new WinForms.NotifyIcon { Icon = Icon.ExtractAssociatedIcon(
        Assembly.GetExecutingAssembly().Location), Text = "由我 · 桌面整理", Visible = true };
      var m = new WinForms.ContextMenuStrip();
      // Menu handlers marshal onto the WPF dispatcher before touching application state.
      m.Items.Add("打开今天与计划", null, (s, e) => Dispatcher.Invoke(new Action(ShowPlanning)));
      m.Items.Add("搜索文件", null, (s, e) => Dispatcher.Invoke(new Action(SearchFilesDialog)));
      m.Items.Add("显示 / 收起模块", null, (s, e) => Dispatcher.Invoke(new Action(Toggle)));
      // In-place mode offers shell folders and native desktop icons; the other mode offers the
      // vault, which is created first so opening it cannot fail on a missing folder.
      if (InPlaceMode) {
        m.Items.Add("打开桌面文件夹", null, (s, e) =>
          Open(roots.First()));
        m.Items.Add("显示桌面图标", null, (s, e) => ShowNativeDesktopIcons());
        m.Items.Add("此电脑", null, (s, e) => Open("shell:MyComputerFolder"));
        m.Items.Add("回收站", null, (s, e) => Open("shell:RecycleBinFolder"));
      }
      else m.Items.Add("打开收纳目录", null, (s, e) => { Directory.CreateDirectory(State.Vault); Open(State.Vault); });
      m.Items.Add("退出", null, (s, e) => Dispatcher.Invoke(new Action(Quit)));
      tray.ContextMenuStrip = m;
      tray.DoubleClick += (s, e) => Dispatcher.Invoke(new Action(ShowPlanning));
      tray.ShowBalloonTip(6000, "由我已启动", "双击托盘图标打开计划；主窗口标题右键打开全局设置。", WinForms.ToolTipIcon.Info);
    }
    public void AddReminder() {
      // Planning entries must be available even if a user had closed or hidden
      // the task panel. Opening the persisted planning drawer is safer than
      // merely adding to an invisible column.
      if (tasks == null) return;
      tasks.Place.Visible = true;
      tasks.Show();
      tasks.Add();
    }
    /// <summary>
    /// Unfolds the toolbar with the same 740x168 minimum used by the version 6 migration, then
    /// brings it forward.
    /// </summary>
    internal void LegacyShowSettings() {
      if (toolbar == null) return;
      toolbar.Place.Folded = false;
      toolbar.Place.W = Math.Max(740, toolbar.Place.W);
      toolbar.Place.H = Math.Max(168, toolbar.Place.H);
      toolbar.ApplyShape();
      toolbar.Clamp();
      toolbar.Refresh();
      toolbar.Show();
      toolbar.Activate();
    }
    public void SaveLayoutPreset(string name) {
      // Names are trimmed and matched exactly, so "A " and "a" are saved as "A" and "a", two
      // separate presets.
      name = (name ?? "").Trim();
      if (name.Length == 0) throw new ArgumentException("请输入布局名称");
      // Remember writes each window's live geometry into State.Layout before the snapshot is
      // taken.
      foreach (var p in Panels) p.Remember();
      var existing = State.LayoutPresets.FirstOrDefault(p => p.Name == name);
      if (existing == null) {
        existing = new LayoutPreset { Name = name };
        State.LayoutPresets.Add(existing);
      }
      // The layout is cloned so later panel changes do not alter the saved preset.
      existing.Panels = Model.CloneLayout(State.Layout);
      existing.Opacity = State.SurfaceOpacity;
      existing.TextColor = State.TextColor;
      existing.ReadabilityBacking = State.ReadabilityBacking;
      existing.BaseAppearance = State.BaseAppearance;
      existing.BaseSurfaceColor = State.BaseSurfaceColor;
      existing.DisplayDensity = State.DisplayDensity;
      SaveStrict();
    }
    public void LoadLayoutPreset(string name) {
      // First throws when no preset has this name. The preset is cloned so that using it never
      // changes the stored copy.
      var preset = State.LayoutPresets.First(p => p.Name == name);
      var replacement = Model.CloneLayout(preset.Panels);
      State.SurfaceOpacity = preset.Opacity;
      State.TextColor = preset.TextColor;
      State.ReadabilityBacking = preset.ReadabilityBacking;
      State.BaseAppearance = preset.BaseAppearance;
      State.BaseSurfaceColor = preset.BaseSurfaceColor;
      State.DisplayDensity = preset.DisplayDensity;
      UI.UpdateContrast(State.SurfaceOpacity);
      foreach (var panel in Panels) {
        // Panels missing from the preset keep their current layout entry; matching ones swap their
        // entry in State.Layout for the preset's copy.
        var replacedLayout = replacement.FirstOrDefault(p => p.Key == panel.Key);
        if (replacedLayout == null) continue;
        State.Layout.Remove(panel.Place);
        panel.Place = replacedLayout;
        State.Layout.Add(replacedLayout);
        panel.ApplyShape();
        panel.Clamp();
        panel.Remember();
        // The preset's visibility flag is never applied to the toolbar.
        if (panel.Key == "toolbar") continue;
        if (replacedLayout.Visible) panel.Show(); else panel.Hide();
      }
      RefreshGroupHandles();
      RenderFiles();
      foreach (var f in Panels.Where(p => p.Key != "toolbar" && p.Place.Visible)) {
        ReflowColumn(f);
        LimitPanel(f);
      }
      SaveStrict();
    }
    public void LayoutManager() {
      var win = UI.Dialog("布局方案", 480);
      var s = new StackPanel { Margin = new Thickness(20) };
      win.Content = new ScrollViewer {
        Content = s,
        MaxHeight = 550,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
      };
      s.Children.Add(UI.Text("保存位置、宽度、收起状态和统一透明度", 14));
      var name = UI.Input("工作布局");
      s.Children.Add(name);
      // After saving or deleting, the dialog closes and reopens itself to rebuild the list.
      s.Children.Add(UI.Button("保存当前布局（同名更新）", () => {
        if (string.IsNullOrWhiteSpace(name.Text)) return;
        try { SaveLayoutPreset(name.Text); win.Close(); LayoutManager(); }
        catch (Exception ex) { UI.Notify(ex.Message); }
      }));
      foreach (var preset in State.LayoutPresets.ToList()) {
        // Each button captures its own copy of the name, and the list is iterated as a snapshot so
        // deletions cannot disturb the loop.
        string saved = preset.Name;
        var row = new DockPanel();
        var del = UI.Button("删除方案", () => {
          State.LayoutPresets.RemoveAll(p => p.Name == saved);
          Save(); win.Close(); LayoutManager();
        });
        DockPanel.SetDock(del, Dock.Right);
        row.Children.Add(del);
        row.Children.Add(UI.Button("使用 · " + saved, () => {
          LoadLayoutPreset(saved); win.Close();
        }));
        s.Children.Add(row);
      }
      win.ShowDialog();
    }
    /// <summary>
    /// Moves every stored asset back into the first root. Each failure is recorded as "file
    /// name：message" and the loop continues, and a failed save is added too, so an empty list means
    /// everything succeeded.
    /// </summary>
    public List<string> PrepareExitFiles() {
      var failures = new List<string>();
      foreach (var a in State.Assets.Where(a => a.Stage == "stored").ToList()) try {
          // Reference-only assets have no managed-copy data to recover.
          if (InPlaceMode && a.ReferenceOnly) continue;
          // Assets already confirmed missing are skipped instead of reported as failures.
          if (Store.IgnoreConfirmedMissing(a)) continue;
          Store.RestoreForExit(a, roots.First());
        } catch (Exception e) {
          failures.Add(Path.GetFileName(a.Original) + "：" + e.Message);
        }
      try { SaveStrict(); } catch (Exception e) { failures.Add(e.Message); }
      return failures;
    }
    public void ResumeSessionCollections() {
      // Only an explicit, unfinished manual collection is resumed. State-file
      // existence never enables recurring automatic collection.
      var paths = State.Assets
        .Where(a => a.Stage == "desktop" && a.ResumeOnStart && StorageEngine.Exists(a.Current))
        .Select(a => a.Current).ToArray();
      // The paths are passed together in a single collection call.
      if (paths.Length > 0) CollectPaths(paths, false);
    }
    public int DesktopRecoveryCount { get; private set; }
    public void RecoverDesktopModules() {
      RecoverAgainstHost(ForegroundDesktopHost());
    }
    public void TransparencyDialog(PanelWindow target = null) {
      CreateTransparencyDialog(target).ShowDialog();
    }
    /// <summary>
    /// The value is clamped to the range .25 to 1 (1.4 becomes 1, .1 becomes .25) and detaches the
    /// panel from the global opacity; with persist false nothing is saved.
    /// </summary>
    public void SetLocalTransparency(PanelWindow target, double value, bool persist = true) {
      target.Place.UseGlobalOpacity = false;
      target.Place.Opacity = Math.Max(.25, Math.Min(1, value));
      if (target.UsesOverviewMaterial) target.RefreshTextAppearance();
      else { target.Remember(); target.ApplyShape(); }
      if (target is FilesPanel filesPanel) filesPanel.RefreshFlyoutSurface();
      if (persist) Save();
    }
  }
}
