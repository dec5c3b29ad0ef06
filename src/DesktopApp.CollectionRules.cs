/*
 * Decides which desktop entries are ready to collect, checks folder trees for stability, resumes
 * collection during startup, shows a notice when candidate counts grow, and rebuilds theme
 * brushes. Eligibility runs PendingCollectionEligible, then CollectionTreeStable, then a bounded
 * TraverseCollectionTree; a walk that runs out of budget hands off to QueueDirectoryCheck, whose
 * worker posts its result back to the dispatcher. Probe results are shared through
 * directoryChecks, startupDirectoryChecks and directoryEpoch. A probe result is dropped when its
 * Invalidated flag is set, when the epoch moves on, or when a newer probe replaces it.
 * ResumeStartupDirectory turns a stable startup probe into a direct collection or a queued one.
 * ApplyThemeTokens remaps Tone resources and then swaps shared brushes by reference across every
 * window.
 */
using System; using System.Runtime.InteropServices; using System.Linq; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Diagnostics; using System.Reflection; using System.Runtime.InteropServices; using System.Threading; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Media.Effects; using System.Windows.Threading; using System.Windows.Interop; using System.Text; using System.Web.Script.Serialization; using Microsoft.Win32;
namespace Norvetra {
public partial class DesktopApp : Application {
 /// <summary>
 /// Each component returned by SpatialGroups.Components holds indices into members. A component
 /// with more than one panel gets a fresh GUID as its column group. A single panel gets an empty
 /// string, which removes it from any group.
 /// </summary>
 internal void SplitSpatialGroup(List<PanelWindow> members){
   var comp=SpatialGroups.Components(members.Select(p=>new Rect(p.Left,p.Top,p.Width,p.Height)).ToList());
   foreach(var c in comp){string gid=c.Count>1 ? Guid.NewGuid().ToString("N") : ""; foreach(var i in c) members[i].Place.ColumnGroup=gid;}}

 /// <summary>
 /// A group counts as unruled only when a theme with exactly that name exists and both its Keywords
 /// and Extensions are blank. A name with no matching theme is not unruled.
 /// </summary>
 internal bool IsUnruledGroup(string group){var th=State.Themes.FirstOrDefault(t=>t.Name==group);return th!=null && string.IsNullOrWhiteSpace(th.Keywords) && string.IsNullOrWhiteSpace(th.Extensions);}
 internal int CandidateCount(string group){
   if(IsUnruledGroup(group))return 0;
   return Entries.Count(e=>{
   // An entry counts only if the store has no record of it, its stage is "desktop", or it is a
   // reference-only "stored" asset outside in-place mode; it must then pass the pending checks.
   if(!InGroup(e,group))return false; var a=Store.Find(e.Path); if(a!=null && a.Stage!="desktop" && !(a.ReferenceOnly && a.Stage=="stored" && !InPlaceMode))return false; return PendingCollectionEligible(e);});}
 /// <summary>
 /// With explicitCollection true, the ignored-candidates list is skipped, so a user-confirmed
 /// collection can include entries that automatic hints hide.
 /// </summary>
 internal bool PendingCollectionEligible(Entry entry,bool explicitCollection=false){
  if(InPlaceMode)return VirtualCandidateEligible(entry,explicitCollection);
  if(!explicitCollection && State.IgnoredCandidates.Contains(entry.Path,StringComparer.OrdinalIgnoreCase))return false;
  if(entry.Name.StartsWith("~$") ||entry.Name.EndsWith(".tmp",StringComparison.OrdinalIgnoreCase) || entry.Name.EndsWith(".crdownload",StringComparison.OrdinalIgnoreCase))return false;
  // During the startup scan, a directory the store does not know yet is never walked inline. A
  // background probe is queued and the entry reads as not ready until that probe finishes.
  try{if(collectingStartupScan && entry.Directory && Store.Find(entry.Path)==null){QueueDirectoryCheck(entry.Path);return false;}
  // IOException covers files held open elsewhere, because TraverseCollectionTree opens them with
  // FileShare.None; such entries are simply not ready.
  CandidateProbeAttempts++;return CollectionTreeStable(entry.Path,entry.Directory,false);}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}}
 /// <summary>
 /// A null path bumps the epoch and affects every probe. Otherwise a probe is affected if its path
 /// equals the changed path or either path lies within the other. Finished probes are removed.
 /// Pending ones stay flagged, so their worker result is discarded on arrival.
 /// </summary>
 internal void InvalidateDirectoryChecks(string changedPath=null){
  if(changedPath==null)directoryEpoch++;
  foreach(var item in directoryChecks.ToList()){bool affected=changedPath==null || string.Equals(item.Key,changedPath,StringComparison.OrdinalIgnoreCase) || StorageEngine.Within(changedPath,item.Key) || StorageEngine.Within(item.Key,changedPath); if(!affected)continue;item.Value.Invalidated=true;startupDirectoryChecks.Remove(item.Key);if(item.Value.Ready)directoryChecks.Remove(item.Key);}}
 /// <summary>
 /// True while any directory entry of the group still has an unfinished probe, so callers can show
 /// a checking state instead of a count.
 /// </summary>
 internal bool DirectoryChecking(string group){return Entries.Any(e=>e.Directory && InGroup(e,group) && directoryChecks.ContainsKey(e.Path) && !directoryChecks[e.Path].Ready);}
 void QueueDirectoryCheck(string path){
  directoryChecks.TryGetValue(path,out DirectoryProbe existing);
  // A pending probe for the same path is reused rather than duplicated. A finished one is replaced
  // by the new probe below.
  if(existing!=null && !existing.Ready)return;
  var check=new DirectoryProbe{Epoch=directoryEpoch};directoryChecks[path]=check;
  // The worker walks the whole tree without a budget. directoryWorkerGate lets only one walk run
  // at a time, and any IO, access or security error leaves stable false.
  ThreadPool.QueueUserWorkItem(delegate{bool stable=false;try{
          lock(directoryWorkerGate){if(DirectoryProbeTestDelay!=null)DirectoryProbeTestDelay();stable=TraverseCollectionTree(path,false,out bool unused);}
        }catch(IOException){}catch(UnauthorizedAccessException){}catch(System.Security.SecurityException){}
        // Nothing is posted once the app or dispatcher is shutting down.
        if(Exiting || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)return;
        try{Dispatcher.BeginInvoke((Action)delegate{
          DirectoryProbe current;
          // If a newer probe has replaced this one for the path, this result is stale and is
          // ignored.
          if(!directoryChecks.TryGetValue(path,out current) || !ReferenceEquals(current,check))return;
          // An invalidated or out-of-epoch result is removed rather than stored, so the next query
          // probes again.
          if(check.Invalidated || check.Epoch!=directoryEpoch){directoryChecks.Remove(path);}
          else {check.Ready=true;check.Stable=stable;check.At=DateTime.UtcNow;}
          // ResumeStartupDirectory runs even after removal and returns early through its own
          // Invalidated, epoch and Ready checks.
          if(!Exiting){ResumeStartupDirectory(path,check);RefreshCollectionHints();}
        });}catch(InvalidOperationException){}});}
 internal bool StartupCollectionBusy{get{return startupCollectionQueue!=null && !startupCollectionQueue.IsIdle;}}
 /// <summary>
 /// Startup collection requires automatic mode, no blocking or exit flags, and a path under one of
 /// the roots that is not cloud-managed. Entries already stored, unless reference-only, are
 /// refused, as are ignored or excluded paths and temporary names.
 /// </summary>
 bool StartupRulesEligible(Entry entry){
  if(startupRecoveryBlocked || Exiting || quitting || startupExitPending || !State.Automatic || !roots.Any(r=>StorageEngine.Within(entry.Path,r)) || CloudBoundary.IsManaged(entry.Path))return false;
  var a=Store.Find(entry.Path); if(a!=null && a.Stage!="desktop" && !a.ReferenceOnly)return false;
  if(State.IgnoredCandidates.Contains(entry.Path,StringComparer.OrdinalIgnoreCase) || State.Exclusions.Any(x=>string.Equals(x.Path,entry.Path,StringComparison.OrdinalIgnoreCase)))return false;
  return!(entry.Name.StartsWith("~$") || entry.Name.EndsWith(".tmp",StringComparison.OrdinalIgnoreCase) || entry.Name.EndsWith(".crdownload",StringComparison.OrdinalIgnoreCase));}
 /// <summary>
 /// Acts only once per registered startup path, and only for the exact probe it registered. The
 /// registration is removed before any other check.
 /// </summary>
 void ResumeStartupDirectory(string path,DirectoryProbe check){
  DirectoryProbe current;
  if(!startupDirectoryChecks.TryGetValue(path,out current) || !ReferenceEquals(current,check))return;
  startupDirectoryChecks.Remove(path);
  if(Exiting || check.Invalidated || check.Epoch!=directoryEpoch || !check.Ready || !check.Stable)return;
  var entry=Entries.FirstOrDefault(e=>e.Directory && string.Equals(e.Path,path,StringComparison.OrdinalIgnoreCase));
  if(entry==null || !StartupRulesEligible(entry))return;
  // A path the store already knows is collected directly, after an unbudgeted fresh walk, rather
  // than going through the queue.
  if(Store.Find(path)!=null){if(StartupEligible(entry) && FreshDirectoryEligible(path))CollectPaths(new[]{path},false);return;}
  // The queue is created lazily on first use. A custom StartupCollectionExecutor replaces the
  // default executor when one is set.
  if(startupCollectionQueue==null)startupCollectionQueue=StartupCollectionExecutor==null ? new CollectionQueue(Store,Dispatcher) : new CollectionQueue(Store,Dispatcher,StartupCollectionExecutor);
  startupCollectionQueue.PhaseObserved=StartupResumeProbe;
  // The condition passed with the path repeats the probe and eligibility checks. It also requires
  // the path to be absent from the store and still present among the entries.
  startupCollectionQueue.Enqueue(path,()=>!check.Invalidated && check.Epoch==directoryEpoch && StartupRulesEligible(entry) && Store.Find(path)==null && Entries.Any(e=>string.Equals(e.Path,path,StringComparison.OrdinalIgnoreCase)),delegate(Asset asset,Exception error){
   if(asset!=null){
    var u=Checkpoint();
    // Links and exclusions that now point at the asset's collected location are rewritten to the
    // original path. A move record with that original path is then added to the same checkpoint.
    foreach(var assignment in u.Links.Concat(u.Exclusions).Where(v=>string.Equals(v.Path,asset.Current,StringComparison.OrdinalIgnoreCase)))assignment.Path=path;
    u.Moves.Add(new MoveUndo{Id=asset.Id,WasStored=false,BeforePath=path});
   }
   // Cancellation is not reported; any other error becomes a recovery issue plus a "collect"
   // diagnostic.
   if(error!=null && !(error is OperationCanceledException)){RecoveryIssues.Add(Path.GetFileName(path)+"："+error.Message);RecordDiagnostic("collect",StorageEngine.ErrorCode(error),1);}
   if(!Exiting){
    // The rescan is timed only when a StartupResumeProbe observer is attached.
    Stopwatch renderClock=StartupResumeProbe==null?null:Stopwatch.StartNew();
    Scan();RefreshCollectionHints();
    if(renderClock!=null)StartupResumeProbe("completion-scan-render",renderClock.ElapsedMilliseconds);
   }
  });
 }
 /// <summary>
 /// Returns false when the queue is idle, so the caller exits at once. Otherwise it sets
 /// startupExitPending, which also makes StartupRulesEligible refuse work, stops the queue, and
 /// polls every 50 ms. Because the timer is created only once, the continuation from the first call
 /// is the one that runs.
 /// </summary>
 bool DeferStartupCollectionExit(Action continuation){
  if(!StartupCollectionBusy)return false;
  startupExitPending=true;startupCollectionQueue.Stop();
  if(startupExitTimer==null){
    startupExitTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(50)};
    startupExitTimer.Tick+=delegate{ if(StartupCollectionBusy)return; startupExitTimer.Stop(); continuation(); };
    startupExitTimer.Start();}
  return true;}
 internal bool CollectionTreeStable(string path,bool directory,bool fresh=false){
  // The cache is used only for non-fresh directory checks. A pending probe means not ready. A
  // current probe younger than 2 seconds gives its stored answer. Anything older is dropped and
  // walked again.
  if(directory && !fresh && directoryChecks.TryGetValue(path,out DirectoryProbe probe)){
    if(!probe.Ready)return false;
    if(!probe.Invalidated && probe.Epoch==directoryEpoch && DateTime.UtcNow-probe.At<TimeSpan.FromSeconds(2))return probe.Stable;
    directoryChecks.Remove(path);
  }
  bool complete=TraverseCollectionTree(path,!fresh,out bool exhausted);
  // When the bounded walk runs out of budget, a background probe takes over and the entry reads
  // false until that probe reports.
  if(exhausted && directory && !fresh)QueueDirectoryCheck(path);
  return complete;}

 /// <summary>
 /// Walks the tree depth-first with a stack. It returns false on any reparse point, temporary name,
 /// item written within the last 2 seconds, or file that cannot be opened exclusively. exhausted
 /// separates a budget stop from a real "not stable" answer.
 /// </summary>
 bool TraverseCollectionTree(string path,bool bounded,out bool exhausted){exhausted=false;
  var stack=new Stack<string>();stack.Push(path);int inspected=0;Stopwatch clock=Stopwatch.StartNew();
  while(stack.Count>0){if(bounded && (++inspected>2048 || clock.ElapsedMilliseconds>100)){exhausted=true;return false;} string item=stack.Pop();CloudBoundary.RequireAvailable(new[]{item});
   var attributes=File.GetAttributes(item); if((attributes&FileAttributes.ReparsePoint)!=0)return false;
   var name=Path.GetFileName(item);
   if(name.StartsWith("~$") || name.EndsWith(".tmp",StringComparison.OrdinalIgnoreCase) || name.EndsWith(".crdownload",StringComparison.OrdinalIgnoreCase))return false;
   // An item written in the last 2 seconds is treated as still being written.
   if(DateTime.UtcNow-File.GetLastWriteTimeUtc(item)<TimeSpan.FromSeconds(2))return false;
   if((attributes&FileAttributes.Directory)!=0){foreach(var child in Directory.EnumerateFileSystemEntries(item)){stack.Push(child);if(bounded && (stack.Count+inspected>2048 || clock.ElapsedMilliseconds>100)){exhausted=true;return false;}}}
   else using(var ignored=new FileStream(item,FileMode.Open,FileAccess.Read,FileShare.None)){}}
  return true;}
 internal void RefreshCollectionHints(){foreach(var panel in Panels.OfType<FilesPanel>())panel.UpdateCollectionHint();}
 /// <summary>
 /// Growth is measured against the snapshot from the previous call, which is replaced every time. A
 /// panel counts as grown if its count rose or it had no previous count. When no panel has
 /// candidates, any open notice closes.
 /// </summary>
 void UpdateCandidateNotice(){
  var files=Panels.OfType<FilesPanel>().ToList();
  var grown=files.FirstOrDefault(p=>p.TestCandidateCount>0 && (!lastCandidateCounts.ContainsKey(p.Key) || p.TestCandidateCount>lastCandidateCounts[p.Key]));
  lastCandidateCounts=files.ToDictionary(p=>p.Key,p=>Math.Max(0,p.TestCandidateCount));
  if(!files.Any(p=>p.TestCandidateCount>0)){if(candidateNotice!=null)candidateNotice.Close();return;}
  if(grown==null || IsIsolated || Exiting || candidateNotice!=null)return;
  // At most one notice is open at a time. The group name is taken from the panel key after its
  // first six characters.
  var win=CreateCandidateNotice(grown.Key.Substring(6),grown.TestCandidateCount,grown);
  candidateNotice=win;
  // The field is cleared only if it still refers to this window, so a later notice is not
  // forgotten.
  win.Closed+=delegate{if(candidateNotice==win)candidateNotice=null;};
  win.Show();}
 internal Window CreateCandidateNotice(string group=null,int count=0,PanelWindow anchor=null){
   var win=new Window{Title="新资料待整理",Width=292,Height=112,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,AllowsTransparency=true,Background=Brushes.Transparent,ShowActivated=false,ShowInTaskbar=false,Topmost=false};
   // By default the notice sits 16 px inside the bottom-right of the work area.
   var area=SystemParameters.WorkArea;win.Left=area.Right-win.Width-16;win.Top=area.Bottom-win.Height-16;
   // With an anchor, it sits 6 px below the panel, clamped 8 px inside the work area. For example,
   // anchor Left 1800 on a 1920-wide area gives Left = min(1800, 1920-292-8) = 1620.
   if(anchor!=null){win.Left=Math.Max(area.Left+8,Math.Min(anchor.Left,area.Right-win.Width-8));win.Top=Math.Max(area.Top+8,Math.Min(anchor.Top+anchor.Height+6,area.Bottom-win.Height-8));}
   var body=new StackPanel{Margin=new Thickness(12)};
   var header=new DockPanel();
   var close=UI.Button("×",()=>win.Close());close.Background=Brushes.Transparent;DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);
   header.Children.Add(UI.Text(count>0 ? GroupName(group)+" · "+count+"项待整理" : "有新资料待整理",14));
   body.Children.Add(header);
   var actions=new WrapPanel();
   // A null group opens the general sort preview. A named group collects its matches directly.
   actions.Children.Add(UI.Primary("整理",()=>{win.Close();if(group==null)SortPreview(null);else ConfirmMatchingFiles(group);}));
   actions.Children.Add(UI.Button("稍后",()=>win.Close()));
   body.Children.Add(actions);
   win.Content=new Border{CornerRadius=new CornerRadius(12),Background=UI.ControlSurface,BorderBrush=UI.Accent,BorderThickness=new Thickness(1),Child=body};
   // The 12-second auto-dismiss starts only once the window has loaded, and stops when it closes.
   DispatcherTimer dismiss=new DispatcherTimer{Interval=TimeSpan.FromSeconds(12)};dismiss.Tick+=delegate{dismiss.Stop();win.Close();};
   win.Loaded+=delegate{dismiss.Start();};win.Closed+=delegate{dismiss.Stop();};
   return win;}
 /// <summary>
 /// In-place mode only needs the path to exist. Otherwise the whole tree is walked without the
 /// cache or budget.
 /// </summary>
 bool FreshDirectoryEligible(string path){if(InPlaceMode)return StorageEngine.Exists(path);try{return CollectionTreeStable(path,true,true);}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}}
 internal bool MatchesCollectionRule(Entry entry){return AllGroups.Any(g=>!IsUnruledGroup(g) && InGroup(entry,g,true));}
 /// <summary>
 /// Builds one plan over all groups, then drops entries that match no ruled group, fail the
 /// explicit eligibility check, or are directories that fail a fresh walk.
 /// </summary>
 internal void CollectMatchingRules(){var plan=BuildCollectionPlan(null);foreach(var item in plan.Choices.ToList())if(!MatchesCollectionRule(item.Entry) || !PendingCollectionEligible(item.Entry,true) || item.Entry.Directory && !FreshDirectoryEligible(item.Entry.Path))plan.Remove(item.Entry.Path);CommitCollectionPlan(plan);RefreshCollectionHints();}
 internal void ConfirmMatchingFiles(string group){
  // An unruled group has no rule to match, so it falls back to the manual preview.
  if(IsUnruledGroup(group)){SortPreview(group);return;}
  Scan();var plan=BuildCollectionPlan(group);
  foreach(var item in plan.Choices.ToList())if(!PendingCollectionEligible(item.Entry,true) || item.Entry.Directory && !FreshDirectoryEligible(item.Entry.Path))plan.Remove(item.Entry.Path);
  if(plan.SelectedPaths.Length==0){LastCollectionFeedback=InPlaceMode ? "当前没有待分类文件；请检查文件是否可访问、本地可用。" : "当前没有可收纳文件；文件可能正在使用或尚未准备好。";RefreshCollectionHints();ReportOperationStatus(LastCollectionFeedback);return;}
  // The count is taken before committing, so feedback reports the number attempted.
  var count=plan.SelectedPaths.Length;string failure;
  LastCollectionFeedback=TryCommitCollectionPlan(plan,out failure) ? "已收纳 "+count+" 项" : "未完成 · "+failure;RefreshCollectionHints();ReportOperationStatus(LastCollectionFeedback);}

 internal void ConfigurePlanFirst(){
  // One-time layout migration, guarded by DesignVersion 8. First() requires a TasksPanel to exist.
  if(State.DesignVersion>=8)return;
  foreach(var files in Panels.OfType<FilesPanel>()){files.Place.Folded=true;files.Place.AutoHeight=false;files.Place.FoldStyle="bar";}
  var tasks=Panels.OfType<TasksPanel>().First();
  tasks.Place.Visible=true;tasks.Place.Folded=false;tasks.Place.AutoHeight=false;
  var weather=Panels.OfType<WeatherPanel>().FirstOrDefault();if(weather!=null){weather.Place.Folded=true;weather.Place.AutoHeight=false;}
  State.DesignVersion=8;repairLayout=true;}

 public void LegacyPlanShowSettings(){
  var win=UI.Dialog("偏好与维护",400);var body=new StackPanel{Margin=new Thickness(20)};win.Content=body;
  body.Children.Add(UI.Text("启动整理，新文件轻提示",16));
  body.Children.Add(UI.Text("启动整理符合规则的本地资料；运行中新文件在对应分区提示，点击确认收入，不再预览。",12));
  // Each button closes this dialog before opening its target.
  body.Children.Add(UI.Button("外观与透明度",()=>{win.Close();var tasks=Panels.OfType<TasksPanel>().FirstOrDefault();if(tasks!=null)TransparencyDialog(tasks);}));
  body.Children.Add(UI.Button("显示 / 关闭小组件",()=>{win.Close();WidgetMenu();}));
  body.Children.Add(UI.Button("分区管理",()=>{win.Close();GroupManager();}));
  body.Children.Add(UI.Button("保存 / 切换布局",()=>{win.Close();LayoutManager();}));
  body.Children.Add(UI.Button("恢复与异常记录",()=>{win.Close();RecoveryDialog();}));
  body.Children.Add(UI.Button("完成",()=>win.Close()));
  win.Show();}

 public void ShowSettings(){
  var tasks=Panels.OfType<TasksPanel>().FirstOrDefault();
  // The settings dialog is built even when isolated, but is shown only when not isolated.
  if(tasks!=null){var dialog=tasks.CreateFocusedSettings();if(!IsIsolated)dialog.Show();}}

 internal bool CloudDesktopSkipped{get{return !InPlaceMode && roots.Any(CloudBoundary.IsManaged);}}
 internal void EnableDesktopRuntime(){IsIsolated=false;}
 /// <summary>
 /// True if another process named "Norvetra" runs from a different executable path, or if its main
 /// module cannot be read. Instances of this same executable are not counted.
 /// </summary>
 internal static bool AnotherBuildRunning(){var current=Process.GetCurrentProcess();var exe=Assembly.GetExecutingAssembly().Location;
  foreach(var other in Process.GetProcessesByName("Norvetra")) using(other){if(other.Id==current.Id)continue;
   try{if(!string.Equals(other.MainModule.FileName,exe,StringComparison.OrdinalIgnoreCase))return true;}catch{return true;}}
  return false;}
 void UpdateSharedBrushes(){
  bool dark=State.BaseAppearance=="dark";
  // New brush objects are created on each call. The old ones are kept only to find and replace
  // them by reference.
  Brush oldInk=UI.Ink,oldMuted=UI.Muted,oldControl=UI.ControlSurface;
  UI.Ink=new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark?"#EAF2EC":"#28372E"));
  UI.Muted=new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark?"#BED0C3":"#303F35"));
  UI.ControlSurface=new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark?"#304239":"#EEF3EF"));
  foreach(Window window in Windows){
    var panel=window as PanelWindow;
    if(panel!=null)panel.ReplaceCachedThemeBrushes(oldInk,oldMuted,oldControl);
    ReplaceThemeBrushes(window,oldInk,oldMuted,oldControl);}}
 /// <summary>
 /// Replaces brushes only where an element holds the very same object as the old shared brush, so
 /// any other brush set on an element stays as it is. The walk recurses through the whole visual
 /// tree.
 /// </summary>
 void ReplaceThemeBrushes(DependencyObject node,Brush ink,Brush muted,Brush control){
  var text=node as TextBlock;if(text!=null){if(ReferenceEquals(text.Foreground,ink))text.Foreground=UI.Ink;else if(ReferenceEquals(text.Foreground,muted))text.Foreground=UI.Muted;}
  var control2=node as Control;if(control2!=null){if(ReferenceEquals(control2.Foreground,ink))control2.Foreground=UI.Ink;else if(ReferenceEquals(control2.Foreground,muted))control2.Foreground=UI.Muted;if(ReferenceEquals(control2.Background,control))control2.Background=UI.ControlSurface;}
  for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++)ReplaceThemeBrushes(VisualTreeHelper.GetChild(node,i),ink,muted,control);}
 internal void ApplyThemeTokens(){
   bool dark=State.BaseAppearance=="dark";
   // Isolated panels are measured and arranged by hand before UpdateLayout.
   foreach(var panel in Panels){var content=panel.Content as FrameworkElement;if(IsIsolated && content!=null){content.Measure(new Size(panel.Width,panel.Height));content.Arrange(new Rect(0,0,panel.Width,panel.Height));}panel.UpdateLayout();}
   OverviewMaterial.SetTheme(dark); TasksPanel.RefreshSoftSurfaces(dark);
   var tone=Resources.MergedDictionaries.First();
   // Each key in the first merged dictionary that starts with "Tone" encodes its light colour as
   // hex after those four characters.
   foreach(var key in tone.Keys.Cast<object>().Where(k=>Convert.ToString(k).StartsWith("Tone")).ToList()){
     var color=(Color)ColorConverter.ConvertFromString("#"+Convert.ToString(key).Substring(4));
     // Dark mode computes luminance with 0.2126/0.7152/0.0722 weights and maps it to five bands,
     // turning light tones dark and dark tones light. For example, ToneFFFFFF gives y = 1.0 >
     // 0.93, so "#202B28". Light mode restores the colour encoded in the key.
     if(dark){double y=(color.R*0.2126+color.G*0.7152+color.B*0.0722)/255; string mapped=y>0.93?"#202B28":y>0.85?"#2A3732":y>0.68?"#465B50":y>0.45?"#A4B8AA":"#EAF2EC"; color=(Color)ColorConverter.ConvertFromString(mapped);}
     Resources[key]=new SolidColorBrush(color);}
   UpdateSharedBrushes();
   foreach(var panel in Panels)panel.ApplyPanelFrame();}
}
}
