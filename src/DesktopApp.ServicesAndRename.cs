/*
 * Adds task-tool panel management, a shell rename that can be recovered after a crash, widget
 * placement and a dialog for finding missing files to the application. The tools menu and
 * ServeTask both go through OpenService, which unfolds a service panel, binds it to a task or
 * draft and saves its visibility with SetServiceVisible. RenameWindowsFile writes an XML journal
 * next to the state file before the shell renames anything. At startup, RecoverWindowsRename
 * completes or discards that journal depending on which of the two paths exists. Layout code
 * places window rectangles inside the work area while avoiding visible cards, and the
 * missing-files window runs its store lookup on a background task and renders results on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;

namespace Norvetra {
  public partial class DesktopApp : Application {
    /// <summary>
    /// The journal path comes from the state file path. While the journal exists, RenameWindowsFile
    /// refuses to start another rename.
    /// </summary>
    string RenameJournal { get { return StateFilePath + ".shell-rename.xml"; } }

    /// <summary>
    /// Check marks are set when the items are built and refreshed each time the submenu opens,
    /// because a panel's visibility can change between openings.
    /// </summary>
    internal MenuItem BuildToolsMenu() {
      var menu = new MenuItem { Header = "工具" };
      menu.SubmenuOpened += delegate {
        EnsureTaskTools();
        // Only the tool items carry a string Tag. The disabled header and the preferences item are
        // skipped.
        foreach (var entry in menu.Items.OfType<MenuItem>().Where(i=>i.Tag is string)) {
          var panel = Panels.FirstOrDefault(p=>p.Key==(string)entry.Tag);
          entry.IsChecked = panel!=null && panel.Place.Visible;
        }
      };
      var tools = new MenuItem { Header="组件 · 勾选显示", IsEnabled=false };
      menu.Items.Add(tools);
      PanelWindow info;
      foreach (var key in new[]{"clock","weather","route-weather","calculator","ai-helper","ai-shortcuts"}) {
        // selected gives each click closure its own key. info only sets the initial check state,
        // and it is null if the panel does not exist yet.
        var selected = key; info = Panels.FirstOrDefault(p=>p.Key==key);
        var item = new MenuItem{Header=key=="route-weather"?"路线与天气":key=="calculator"?"计算器":key=="ai-helper"?"AI辅助":key=="clock"?"时间":key=="weather"?"天气":"AI快捷入口",IsCheckable=true,IsChecked=info!=null&&info.Place.Visible,Tag=key};
        item.Click += delegate{
          // By the time Click fires, WPF has already toggled IsChecked, so it holds the requested
          // state. Each refusal below resets it to the panel's real visibility.
          EnsureTaskTools(); var panel=Panels.FirstOrDefault(p=>p.Key==selected); if(panel==null) return;
          // A service panel receives the task selected in the tasks overview only if that task is
          // neither done nor deleted. Otherwise it is bound to null.
          var tasks=Panels.OfType<TasksPanel>().FirstOrDefault(); var current=tasks==null?null:State.Tasks.FirstOrDefault(t=>t.Id==tasks.OverviewActiveId&&!t.Done&&!t.Deleted);
          var service=panel as TaskServicePanel;
          // If Bind refuses while the panel is being shown, the panel stays hidden and its
          // notification is skipped.
          if(item.IsChecked && service!=null && !service.Bind(current,null)) { item.IsChecked=panel.Place.Visible; return; }
          string error; if(!SetServiceVisible(panel,item.IsChecked,out error)) { item.IsChecked=panel.Place.Visible; UI.Notify("显示状态未保存，原状态已保留。 "+error); }
        };
        menu.Items.Add(item);
      }
      menu.Items.Add(new Separator());
      var preferences=new MenuItem{Header="工具偏好…"};
      // In isolated mode the preferences window is created but never shown.
      preferences.Click += delegate { var tasks=Panels.OfType<TasksPanel>().FirstOrDefault(); if(tasks!=null){var window=tasks.CreateToolPreferences(); if(!IsIsolated)window.Show();} };
      menu.Items.Add(preferences);
      return menu;
    }
    /// <summary>
    /// Any kind other than 计算器 or AI maps to route-weather. First throws if no service panel has
    /// that key after EnsureTaskTools.
    /// </summary>
    internal TaskServicePanel OpenService(string kind,Todo task=null,string draft=null) {
      EnsureTaskTools(); var key=kind=="计算器"?"calculator":kind=="AI"?"ai-helper":"route-weather";
      var panel=Panels.OfType<TaskServicePanel>().First(p=>p.Key==key); bool previous=panel.Place.Folded; panel.Place.Folded=false;
      // If Bind refuses, the previous fold state is restored. The panel is still returned to the
      // caller.
      if(!panel.Bind(task,draft)) { panel.Place.Folded=previous; return panel; }
      // If saving fails, the panel stays bound and unfolded, and LastTaskTool and usage tracking
      // are skipped.
      string error; if(!SetServiceVisible(panel,true,out error)) { panel.SetStatus("组件显示状态保存失败，请重试。"); return panel; }
      var session=Panels.OfType<TasksPanel>().FirstOrDefault(); if(session!=null) session.LastTaskTool=panel; TrackUsage("tool_opened"); return panel;
    }
    /// <summary>
    /// All bound panels are released first, and the method stops completely if any release is
    /// refused. After that it opens at most one tool recommended for the task text.
    /// </summary>
    internal void ServeTask(Todo task) {
      EnsureTaskTools();
      foreach(var panel in Panels.OfType<TaskServicePanel>().Where(p=>p.BoundTaskId.Length>0).ToArray()) if(!panel.ReleaseAssignedTask()) return;
      var suggestions=TaskToolRules.Recommend(task.Text);
      // Take(1) comes after Distinct, so only the first recognised kind is tried. If one of the
      // continue checks skips that kind, no other kind is opened.
      foreach(var kind in suggestions.Where(IsToolKind).Select(ToolKindName).Distinct().Take(1)) {
        // An AI suggestion opens the helper only when the task text explicitly asks for AI.
        if(kind=="AI" && !TaskToolRules.ExplicitAi(task.Text)) continue;
        var key=kind=="AI"?"ai-helper":kind=="计算器"?"calculator":"route-weather";
        var panel=Panels.OfType<TaskServicePanel>().First(p=>p.Key==key);
        // A visible, unbound panel in the independent context is left alone rather than being
        // rebound to this task.
        if(panel.Place.Visible && panel.BoundTaskId.Length==0 && panel.ContextKey=="independent") continue;
        OpenService(kind,task);
      }
    }
    /// <summary>
    /// Stops at the first panel that refuses. Panels released before that one stay released.
    /// </summary>
    internal bool ReleaseTaskTools() {
      foreach(var panel in Panels.OfType<TaskServicePanel>().Where(p=>p.BoundTaskId.Length>0).ToArray()) if(!panel.ReleaseAssignedTask()) return false;
      return true;
    }
    /// <summary>
    /// Roots that cannot be read contribute nothing. An entry is dropped if it is hidden or system,
    /// if it is the vault itself, or if it is the current path of a stored asset. Any error while
    /// reading attributes also drops it. The result is de-duplicated case-insensitively and sorted
    /// by file name using the current culture.
    /// </summary>
    internal string[] DesktopProjectionPaths() {
      return roots.SelectMany(root=>{try{return Directory.GetFileSystemEntries(root);}catch{return new string[0];}})
        .Where(path=>{try{return (File.GetAttributes(path)&(FileAttributes.Hidden|FileAttributes.System))==0 && !string.Equals(Path.GetFullPath(path),Path.GetFullPath(State.Vault),StringComparison.OrdinalIgnoreCase) && !State.Assets.Any(a=>a.Stage=="stored" && string.Equals(a.Current,path,StringComparison.OrdinalIgnoreCase));}catch{return false;}})
        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(Path.GetFileName,StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
    internal bool ComparisonOwns(string path) { return roots.Any(root=>StorageEngine.Within(path,root)) || StorageEngine.Within(path,State.Vault); }
    /// <summary>
    /// First throws when roots is empty.
    /// </summary>
    internal string ComparisonDesktopRoot { get { return roots.First(); } }

    /// <summary>
    /// The journal must be on disk before the shell acts, so that a crash in the middle of the
    /// rename leaves a record for RecoverWindowsRename.
    /// </summary>
    internal bool RenameWindowsFile(Window owner, string before, string after) {
      if(File.Exists(RenameJournal)) throw new IOException("上一次重命名尚未核对，请重新启动后再试。");
      var asset=Store.Find(before); var record=new ShellRenameRecord{Before=before,After=after,AssetId=asset==null?"":asset.Id};
      // Serialising to a .tmp file and then moving it means the journal name appears only after
      // the record has been fully written.
      using(var output=File.Create(RenameJournal+".tmp")) new XmlSerializer(typeof(ShellRenameRecord)).Serialize(output,record);
      File.Move(RenameJournal+".tmp",RenameJournal);
      bool executed;
      try {
        executed=WindowsFileCommands.Execute(this,owner,4,new[]{before},after,false);
        // State is updated before the journal is deleted. If FinishWindowsRename throws after the
        // rename, before no longer exists, so the catch block keeps the journal and startup
        // recovery finishes the update.
        if(executed){ FinishWindowsRename(record); File.Delete(RenameJournal); }
        else if(StorageEngine.Exists(before) && !StorageEngine.Exists(after)) File.Delete(RenameJournal);
        // If the shell reports no rename and the journal is still present, the paths were
        // ambiguous (both exist or neither does), so the journal is kept for review at startup.
        return executed;
      } catch {
        if(StorageEngine.Exists(before) && !StorageEngine.Exists(after)) File.Delete(RenameJournal);
        throw;
      }
    }
    /// <summary>
    /// The asset is found by the id stored in the journal, and this lookup happens before Remap
    /// runs.
    /// </summary>
    void FinishWindowsRename(ShellRenameRecord record) {
      var asset=State.Assets.FirstOrDefault(a=>a.Id==record.AssetId);
      Remap(record.Before,record.After);
      if(asset!=null) {
        asset.Current=record.After;
        // Reference-only and desktop assets take the new path as their original. Other assets keep
        // their original folder and take only the new name. For example, Original Desk\a.txt with
        // After Shelf\b.txt becomes Desk\b.txt.
        if(asset.ReferenceOnly || asset.Stage=="desktop") asset.Original=record.After;
        else asset.Original=Path.Combine(Path.GetDirectoryName(asset.Original),Path.GetFileName(record.After));
      }
      // The state is saved before Scan reads the file system again.
      SaveStrict(); Scan(); RecordFileUseSafely(record.After);
    }
    /// <summary>
    /// If after exists and before does not, the rename happened, so it is finished. If before
    /// exists and after does not, it never happened, so the journal is dropped. When both or
    /// neither exist, startup is blocked and the journal is kept, so new renames stay refused.
    /// </summary>
    internal void RecoverWindowsRename() {
      if(!File.Exists(RenameJournal)) return;
      try {
        ShellRenameRecord record; using(var input=File.OpenRead(RenameJournal)) record=(ShellRenameRecord)new XmlSerializer(typeof(ShellRenameRecord)).Deserialize(input);
        bool beforeExists=StorageEngine.Exists(record.Before); bool afterExists=StorageEngine.Exists(record.After);
        // A rename that only changes letter case makes both paths report as existing on a
        // case-insensitive file system, so it is treated as done.
        if(afterExists && (!beforeExists || string.Equals(record.Before,record.After,StringComparison.OrdinalIgnoreCase))) { FinishWindowsRename(record); File.Delete(RenameJournal); }
        else if(beforeExists && !afterExists) File.Delete(RenameJournal);
        else { startupRecoveryBlocked=true; RecoveryIssues.Add("重命名位置需要核对："+record.Before+"；"+record.After); }
      } catch(Exception exception) { startupRecoveryBlocked=true; RecoveryIssues.Add("重命名恢复未完成："+exception.Message); }
    }

    /// <summary>
    /// Panels without content widgets are left untouched. The shape is applied first, then the
    /// specific panel type renders, and only then is the content fitted and clamped, so sizing uses
    /// the rendered content.
    /// </summary>
    internal void PrepareWidgetOpen(PanelWindow panel) {
      if(!panel.ContentWidget) return;
      panel.ApplyShape();
      var service=panel as TaskServicePanel; if(service!=null) service.RenderService();
      var clock=panel as ClockPanel; if(clock!=null) clock.Render();
      var weather=panel as WeatherPanel; if(weather!=null) weather.Render();
      var shortcuts=panel as AiShortcutsPanel; if(shortcuts!=null) shortcuts.Render();
      panel.FitWidgetContent(null); panel.Clamp();
    }
    /// <summary>
    /// Runs only for the first-use profile. Weather, clock and tasks are shown, other panels are
    /// hidden, and the toolbar keeps its visibility. Single throws unless exactly one tasks,
    /// weather and clock panel exists.
    /// </summary>
    internal void ApplyFirstUseLayout() {
      if(!firstUseProfile) return;
      var area=SystemParameters.WorkArea;
      var tools=Panels.OfType<TasksPanel>().Single();
      foreach(var panel in Panels) {
        if(panel.Key=="toolbar") continue;
        panel.Place.Visible=panel.Key=="weather" || panel.Key=="clock" || panel.Key=="tasks";
      }
      var weather=Panels.OfType<WeatherPanel>().Single(); var clock=Panels.OfType<ClockPanel>().Single();
      const double cardWidth=260; const double gap=8;
      weather.Place.Folded=clock.Place.Folded=false; weather.Place.AutoHeight=clock.Place.AutoHeight=true; weather.Place.W=clock.Place.W=cardWidth;
      weather.ApplyShape(); clock.ApplyShape(); weather.Render(); clock.Render(); tools.Place.W=320; tools.ApplyShape();
      // Example: if the tasks window is 320 wide, the total is 260*2+16+320=856. On a 1920-wide
      // area at 0, left is 1920-856-12=1052, the clock goes at 1320 and the tasks window at
      // 1320+268-12=1576.
      var totalWidth=cardWidth*2+gap*2+tools.Width;
      double left=area.Left+Math.Max(12,area.Width-totalWidth-12);
      weather.Left=left; weather.Top=area.Top+12;
      clock.Left=left+cardWidth+gap; clock.Top=area.Top+12;
      tools.Left=clock.Left+cardWidth+gap-12; tools.Top=area.Top;
      // If the row does not fit within the area minus 24, the two cards stack at the left edge and
      // the tasks window is pinned to the right edge.
      if(totalWidth>area.Width-24) { weather.Left=clock.Left=area.Left+12; clock.Top=weather.Top+weather.Height+gap; tools.Left=area.Right-tools.Width; }
      // Clamp runs before Remember, so the clamped position is the one stored.
      foreach(var panel in new PanelWindow[]{weather,clock,tools}) { panel.Clamp(); panel.Remember(); }
      SaveStrict();
    }
    /// <summary>
    /// Computes the default layout for every content widget, treating visible non-widget cards
    /// other than the toolbar as blocked, and then applies only this panel's slot. ToDictionary
    /// throws if two widgets share a key.
    /// </summary>
    internal void PositionWidgetDefault(PanelWindow panel) {
      bool fits;
      var heights=Panels.Where(p=>p.ContentWidget).ToDictionary(p=>p.Key,p=>p.Height);
      var reserved=Panels.Where(p=>!p.ContentWidget && p.Key!="toolbar" && p.Place.Visible).Select(CardBounds);
      var bounds=WidgetDefaultBounds(PanelArea(panel),heights,reserved,out fits);
      Rect target;
      if(bounds.TryGetValue(panel.Key,out target)){ panel.Left=target.Left; panel.Top=target.Top; panel.Remember(); }
      // The space warning is reported only if this panel is visible.
      if(!fits && panel.Place.Visible) ReportOperationStatus("屏幕空间不足以同时放下所有组件，可关闭暂不用的组件或调整位置。");
    }
    /// <summary>
    /// Widgets are placed in a fixed order, and each placed rectangle is added to blocked so later
    /// widgets avoid it. A missing height defaults to 100. Route-weather is 280 wide and all others
    /// are 260.
    /// </summary>
    internal static Dictionary<string,Rect> WidgetDefaultBounds(Rect area, IDictionary<string,double> heights, IEnumerable<Rect> reserved, out bool fits) {
      const double gap=8; var blocked=reserved.ToList(); var result=new Dictionary<string,Rect>(); fits=true;
      foreach(var key in new[]{"ai-helper","calculator","route-weather","clock","weather","ai-shortcuts"}) {
        double h=heights.TryGetValue(key,out h)?h:100, w=key=="route-weather"?280:260;
        // Preferred offsets from the area's left edge plus the gap are 0, 268, 536 and 824.
        // Weather and ai-shortcuts get 824 here and are then moved below the clock and below the
        // weather.
        double left=area.Left+gap+(key=="calculator"?268:key=="route-weather"?536:key=="ai-helper"?0:824), top=area.Top+gap;
        // result["clock"] is available because the clock comes before weather and ai-shortcuts in
        // the fixed order.
        if(key=="weather") {left=result["clock"].Left;top=result["clock"].Bottom+gap;}
        if(key=="ai-shortcuts") {left=result["weather"].Left;top=result["weather"].Bottom+gap;}
        var proposed=new Rect(left,top,w,h); bool free=area.Contains(proposed)&&!blocked.Any(b=>proposed.IntersectsWith(b));
        if(!free) {
          // Candidate x values are the area's left edge and each blocked right edge, plus the gap,
          // and y values are built the same way from the bottom edges. Rows are scanned from the
          // top, and the first free rectangle inside the area wins.
          var columns=new[]{area.Left+gap}.Concat(blocked.Select(b=>b.Right+gap)).Distinct().OrderBy(v=>v).ToList();
          var rows=new[]{area.Top+gap}.Concat(blocked.Select(b=>b.Bottom+gap)).Distinct().OrderBy(v=>v).ToList();
          bool placed=false;
          foreach(var y in rows) { foreach(var x in columns) { var candidate=new Rect(x,y,w,h); if(area.Contains(candidate)&&!blocked.Any(b=>candidate.IntersectsWith(b))){proposed=candidate;placed=true;break;} } if(placed) break; }
          // With no free spot, fits becomes false and the preferred rectangle is clamped into the
          // area, where it may overlap other rectangles. For example, left 1100 with w 260 in an
          // area from 0 to 1000 becomes min(1100,740)=740.
          if(!placed) { fits=false; proposed=new Rect(Math.Max(area.Left,Math.Min(left,area.Right-w)),Math.Max(area.Top,Math.Min(top,area.Bottom-h)),w,h); }
        }
        result[key]=proposed; blocked.Add(proposed);
      }
      return result;
    }

    internal Window CreateMissingFilesWindow() {
      var win=UI.Dialog("一键恢复丢失文件",620);
      var panel=new StackPanel();
      // The body height is kept between 220 and 600.
      var layout=new Grid { Margin=new Thickness(22), Height=Math.Max(220,Math.Min(600,((DesignedWindow)win).BodyLimit-48)) };
      layout.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
      layout.RowDefinitions.Add(new RowDefinition());
      layout.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
      layout.Children.Add(panel);
      var actions=new StackPanel(); Grid.SetRow(actions,2); layout.Children.Add(actions);
      win.Content=layout;
      panel.Children.Add(UI.Text("找到文件后，请自行取回",17));
      panel.Children.Add(UI.Text("检查软件记录的原位置、收纳区和恢复备份；不会自动移动或覆盖文件。",12));
      var status=UI.Text("正在检查文件位置…",12);
      panel.Children.Add(status);

      panel.Children.Add(UI.Text("搜索文件名或路径",12));
      var search=UI.Input(""); search.Name="MissingFileSearch"; search.ToolTip="输入文件名、扩展名或路径筛选"; AutomationProperties.SetName(search,"搜索文件名或路径");
      var searchRow=new DockPanel(); var clear=UI.Button("清空",delegate{search.Text="";search.Focus();}); clear.Name="ClearMissingFileSearch"; DockPanel.SetDock(clear,Dock.Right);
      searchRow.Children.Add(clear); searchRow.Children.Add(search); panel.Children.Add(searchRow);
      var matchCount=UI.Text("",11); matchCount.Name="MissingFileMatchCount"; panel.Children.Add(matchCount);
      var rows=new StackPanel { Name="MissingFileResults" };
      var scroller=new ScrollViewer { Content=rows, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
      Grid.SetRow(scroller,1); layout.Children.Add(scroller);
      // closed and ticket let async continuations ignore a window that has closed or a lookup that
      // has been superseded.
      var entries=new List<FoundManagedFile>(); bool closed=false, finding=false; Button rescan=null; win.Closed += delegate {closed=true;};
      // Rebuilds every row on each call and shows at most 60 matches.
      int ticket=0; Action render=null; render=delegate{
        if(closed) return; rows.Children.Clear(); rows.Width=Math.Max(300,scroller.ActualWidth-28);
        var filtered=State.FilterRecoveryResults(entries,search.Text);
        // The count reads the saved search text, which TextChanged updates before it calls render.
        matchCount.Text=entries.Count==0?"":State.RecoverySearchText.Length==0?"共 "+entries.Count+" 个结果":"匹配 "+filtered.Length+" / "+entries.Count+" 个结果";
        if(filtered.Length==0) rows.Children.Add(UI.Text("没有匹配的文件位置。",11));
        foreach(var item in filtered.Take(60)) {
          var expander=new Expander{Header=item.Name,Cursor=System.Windows.Input.Cursors.Hand,Margin=new Thickness(0,2,0,2),ToolTip="可在详情中移走或恢复备份",IsExpanded=false}; var box=new StackPanel();
          box.Children.Add(UI.Text("类别："+item.Category+"；状态："+item.Status,11));
          foreach(var location in item.Locations) {
            box.Children.Add(UI.Text(State.RecoveryLocationLabel(item,location)+"："+location.Path,10));
            if(State.RecoveryShowsMove(item,location))
            {
              // Copies the loop variable so each button acts on its own location.
              var moveLocation=location;
              box.Children.Add(UI.Button("移走并还原同路径",delegate{try{
                // If MovePath returns false, nothing is saved, rescanned or redrawn.
                if(MovePath(moveLocation.Path)){PlayEffect("remove");SaveStrict();Scan();UI.Notify("已移走");render();}
              } catch(Exception e){UI.Notify("移动未完成："+e.Message);render();}}));
            }
            if(State.RecoveryShowsCollect(item,location))
            {
              var collectLocation=location;
              // Moves the path into the Documents folder under the state directory, passing
              // whether the path is a directory.
              box.Children.Add(UI.Button("放到文稿并收集",delegate{EnsureDocument();StorageEngine.Move(collectLocation.Path,Path.Combine(StateDirectory,"Documents",Path.GetFileName(collectLocation.Path)),Directory.Exists(collectLocation.Path));SaveStrict();Scan();UI.Notify("已放到文稿");render();}));
            }
          }
          // Restore is offered only when the expected location is unavailable and the item can be
          // restored.
          if(!item.ExpectedLocationAvailable && item.CanRestore) box.Children.Add(UI.Button("恢复备份",delegate{
            // The wallpaper is captured before the restore. If the backup was the desktop
            // background and the wallpaper is unchanged afterwards, the restored asset is
            // reapplied as wallpaper.
            var previous=State.CurrentWallpaper; bool wasDesktop=WallpaperBackup.IsDesktopBackground(item.BackupPath,Store.BackupRoot);
            // Creates an undo point before the restore changes any files.
            EnsureUndo("恢复備份");
            try{ StorageEngine.Restore(item); PlayEffect("restore"); ReportOperationStatus("已從恢復備份還原。"); if(wasDesktop && State.CurrentWallpaper==previous) SetWallpaper(State.Assets.FirstOrDefault(a=>a.Id==item.AssetId)); } catch(Exception err){ UI.Notify("恢复未完成："+err.Message);} render();
          }));
          expander.Content=box; rows.Children.Add(expander);
        }
      };
      Action find=delegate{
        // Each lookup takes a new ticket, so only the newest one's result is applied.
        finding=true; if(rescan!=null) rescan.IsEnabled=false; int id=++ticket;
        status.Text="正在检查"+Store.Plan().Length+"个已记录文件…"; rows.Children.Clear();
        // The lookup runs off the UI thread. The continuation runs back on the UI context before
        // it touches controls; a failed lookup shows its error and re-enables rescan.
        Task.Factory.StartNew<FoundManagedFile[]>(delegate{return Store.FindMissing();}).ContinueWith(delegate(Task<FoundManagedFile[]> task){
          if(closed) return; if(id!=ticket) return;
          if(task.IsFaulted){ finding=false; if(rescan!=null) rescan.IsEnabled=true; status.Text="查找未完成："+task.Exception.GetBaseException().Message; return; }
          entries=State.RecoveryDisplayResults(task.Result).ToList(); status.Text=entries.Count==0?"剩余的文件已不在记录位置，也没有可恢复备份。":"请优先取回下面的可用位置；恢复备份只在必要时使用。";
          finding=false; if(rescan!=null) rescan.IsEnabled=true; render();
        },TaskScheduler.FromCurrentSynchronizationContext());
      };
      // Each keystroke saves the search text. Rendering waits while a lookup runs, because that
      // lookup renders when it finishes.
      search.TextChanged += delegate{State.RecoverySearchText=search.Text; Save(); if(!finding) render();};
      rescan=UI.Button("重新查找",find); rescan.Name="RescanMissingFiles"; actions.Children.Add(rescan);
      actions.Children.Add(UI.Button("完成",delegate{win.Close();}));
      // Focuses the search box and starts the first lookup once the window has loaded.
      win.Loaded += delegate{ search.Focus(); find();};
      return win;
    }

    internal bool InPlaceMode { get { return State.FileMode=="in-place"; } }
    internal bool ValidateInPlaceOpen(string path) {
      // Only reference-only assets with a recorded identity are checked. Everything else passes.
      var asset=Store.Find(path); if(asset==null || !asset.ReferenceOnly || string.IsNullOrEmpty(asset.FileIdentity)) return true;
      // An empty identity read or a matching identity lets the file open.
      string current=FileIdentity.Read(path); if(current.Length==0 || current==asset.FileIdentity) return true;
      // On a mismatch the state is rescanned and the open is refused.
      Scan(); ReportOperationStatus("资料身份已改变，请重新关联；没有打开同名替换文件。"); return false;
    }
    internal bool VirtualCandidateEligible(Entry entry, bool explicitCollection=false) {
      // Explicit collection skips the ignored-candidates list.
      if(!explicitCollection && State.IgnoredCandidates.Contains(entry.Path,StringComparer.OrdinalIgnoreCase)) return false;
      var asset=Store.Find(entry.Path); if(asset!=null && asset.Stage=="stored") return false;
      // Excludes Office owner files starting with ~$, as well as .tmp and .crdownload files.
      if(entry.Name.StartsWith("~$") || entry.Name.EndsWith(".tmp",StringComparison.OrdinalIgnoreCase) || entry.Name.EndsWith(".crdownload",StringComparison.OrdinalIgnoreCase)) return false;
      // If the cloud check throws, or the entry is missing or is a reparse point, the entry is
      // ineligible.
      try { CloudBoundary.RequireAvailable(new[]{entry.Path}); return StorageEngine.Exists(entry.Path) && (File.GetAttributes(entry.Path)&FileAttributes.ReparsePoint)==0; } catch { return false; }
    }
    internal bool VirtualStartupEligible(Entry entry) {
      // Requires automatic mode, a path under a root and no exclusion. It also always uses the
      // non-explicit candidate rules.
      return State.Automatic && roots.Any(r=>StorageEngine.Within(entry.Path,r)) && !State.Exclusions.Any(x=>string.Equals(x.Path,entry.Path,StringComparison.OrdinalIgnoreCase)) && VirtualCandidateEligible(entry);
    }
    internal void ReturnInPlaceToDesktop(Asset asset) {
      // An asset outside every root is moved to the first root. An asset already under a root goes
      // through Store.Restore.
      if(!roots.Any(r=>StorageEngine.Within(asset.Current,r))) Store.MoveReferenceToDesktop(asset,roots.First());
      else Store.Restore(asset);
    }
  }
}
