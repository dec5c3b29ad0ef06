/*
 * Runs an end-to-end scripted check of the desktop app on its own dispatcher. It builds a
 * throwaway desktop folder of fixture files, starts a DesktopApp against that folder, and queues
 * one idle-priority callback. That callback drives, in order, startup layout, file collection,
 * readability backing, focus timing, module visibility, search, tile grouping, layout presets and
 * cloud-boundary rules. Every assertion goes through Check, so the first failure throws, is
 * printed by the catch, and turns the return value into 1. The finally block releases file holds,
 * resets CloudBoundary overrides and closes all windows, which lets app.Run return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;

namespace Norvetra {
    public static class FlowQA {
        /// <summary>
        /// On failure this throws a plain Exception carrying the description, which ends the whole
        /// script through Run's catch; each passing check logs one "PASS" line instead.
        /// </summary>
        static void Check(bool value,string text){ if(!value) throw new Exception(text); Console.WriteLine("PASS "+text); }
        /// <summary>
        /// Synchronously invokes an empty action at ApplicationIdle priority, so it returns only
        /// after all queued work of higher priority, such as layout, rendering and event handlers,
        /// has run.
        /// </summary>
        static void Pump(){ System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,new Action(()=>{})); }
        /// <summary>
        /// Runs a nested dispatcher frame and polls ready every 50 ms until it holds or 12 seconds
        /// pass. The UI thread keeps processing messages meanwhile, so watcher callbacks and
        /// deferred scans can finish. It returns a fresh ready() result, so a timeout yields false
        /// and the following Check fails.
        /// </summary>
        static bool WaitFor(Func<bool> ready){ var watch=Stopwatch.StartNew(); var frame=new System.Windows.Threading.DispatcherFrame(); var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(50)}; timer.Tick+=(o,e)=>{ if(ready()||watch.ElapsedMilliseconds>12000){ timer.Stop(); frame.Continue=false; } }; timer.Start(); System.Windows.Threading.Dispatcher.PushFrame(frame); return ready(); }
        /// <summary>
        /// Returns 0 when every check passes and 1 when any step throws.
        /// </summary>
        public static int Run(){
            // AutoFlush makes each PASS line reach standard output immediately, even if the
            // process ends right after a failure.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true});
            // Each run gets a new GUID-named folder under the app's base directory, so settings
            // and fixtures from earlier runs cannot leak in; the folder is left in place and its
            // path is printed at the end for inspecting the screenshots.
            string root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","flow-"+Guid.NewGuid().ToString("N")),desktop=Path.Combine(root,"desktop");Directory.CreateDirectory(root);Directory.CreateDirectory(desktop);var originals=new Dictionary<string,string>();
            // originals maps each fixture path to the content "evidence-" plus its name; later
            // checks compare against it to prove a file was neither moved nor altered.
            foreach(string name in new[]{"核对报表.xlsx","项目说明.pdf","封面.png"}){string path=Path.Combine(desktop,name);originals[path]="evidence-"+name;File.WriteAllText(path,originals[path]);}
            var app=new DesktopApp(Path.Combine(root,"settings.xml"),new[]{desktop},false);int result=0;var startupHolds=new List<FileStream>();
            // Queued at ApplicationIdle so the script starts only after app.Run has begun the
            // dispatcher loop; every step below therefore runs on the UI thread.
            app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,new Action(() => { try{
                // Stamping the write time to now and keeping a read handle open makes each fixture
                // look freshly written and held open while the app starts.
                foreach(string file in originals.Keys){File.SetLastWriteTimeUtc(file,DateTime.UtcNow);startupHolds.Add(new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read));}
                app.Start();Pump();
                var tasks=app.Panels.OfType<TasksPanel>().First();var clock=app.Panels.OfType<ClockPanel>().First();var weather=app.Panels.OfType<WeatherPanel>().First();
                Check(tasks.Top<clock.Top && tasks.Top<weather.Top && !tasks.Place.Folded,"default layout places open tasks before auxiliary widgets");
                // The toolbar is excluded and only visible panels are compared, so the overlap
                // rule covers just the module windows placed on the work area.
                Check(LayoutPlanner.Valid(SystemParameters.WorkArea, app.Panels.Where(p=>p.Place.Visible&&p.Key!="toolbar").Select(p=>new Rect(p.Left,p.Top,p.Width,p.Height))),"default native windows do not overlap");
                // Nothing may be collected while the fixtures are held, and every fixture must
                // still carry its original text.
                Check(app.State.Assets.Count==0 && originals.All(p=>File.ReadAllText(p.Key)==p.Value),"startup detects locked fixtures without moving entities");
                // Releasing the handles lets the app's later scan treat the fixtures as stable
                // candidates.
                foreach(var hold in startupHolds)hold.Dispose();startupHolds.Clear();
                // The expected counts of 2 and 1 match the two document fixtures and the single
                // image fixture.
                Check(WaitFor(()=>app.CandidateCount("工作文档")==2 && app.CandidateCount("图片与灵感")==1),"stable startup candidates classified by matching rules");
                // The partition panel is looked up by the key "group:" followed by the theme name.
                app.RefreshCollectionHints();var docs=app.Panels.OfType<FilesPanel>().First(p=>p.Key=="group:工作文档");
                Check(docs.TestCandidateCount==2,"partition displays matching candidate hint");
                string added=Path.Combine(desktop,"新建计划.docx");File.WriteAllText(added,"new-document-evidence");
                // The document is written only after startup, so just the filesystem watcher can
                // raise the count from 2 to 3.
                Check(WaitFor(()=>app.CandidateCount("工作文档")==3),"filesystem watcher discovers new document without manual refresh");
                // The panel badge updates later than the candidate count, so it gets its own wait.
                Check(WaitFor(()=>docs.TestCandidateCount==3),"stable runtime badge appears after deferred scan");
                Pump(); docs.UpdateLayout();
                // After the badge is added to the header, the "文档" title must keep more than 20
                // DIP of rendered width.
                Check(Children<TextBlock>(docs).First(v=>v.Text=="文档").ActualWidth>20,"collection hint leaves readable partition title width");
                Capture(docs,Path.Combine(root,"collection-header.png"));
                // A pending hint alone must not move anything; the new document stays on the
                // desktop with its content until the badge is clicked.
                Check(app.CandidateCount("工作文档")==3 && File.ReadAllText(added)=="new-document-evidence","new document causes hint and remains on desktop until click");
                // The badge is found by its displayed count "3"; the window count is captured so
                // any dialog opened by the click can be detected.
                Button badge=docs.HeaderButton("3"); int defaultWindows=app.Windows.Count;
                // RaiseEvent with ClickEvent invokes the button's Click handlers directly, without
                // simulated input; Pump then lets the resulting work finish.
                badge.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));Pump();
                Check(app.Windows.Count==defaultWindows && !app.Windows.Cast<Window>().Any(w=>w.Title.Contains("预览")),"matching-rule click skips preview dialog");
                Check(app.CandidateCount("工作文档")==0 && docs.VisibleFileCount==3,"one click collects matches and clears pending hint");
                // Collection must remove the desktop file and leave an asset with the same file
                // name and the same bytes.
                Check(!File.Exists(added) && app.State.Assets.Any(asset=>Path.GetFileName(asset.Current)=="新建计划.docx" && File.ReadAllText(asset.Current)=="new-document-evidence"),"confirmed collection relocates intact entity into vault");
                // A real user can contribute file bytes from another local directory;
                // it must become an asset, not a reference, inside its destination.
                string foreign=Path.Combine(root,"external");Directory.CreateDirectory(foreign);string external=Path.Combine(foreign,"外部资料.txt");File.WriteAllText(external,"external-byte-evidence");
                // A file outside the watched desktop is assigned straight into the partition; the
                // check below expects it moved rather than referenced.
                app.Assign(new[]{external},"工作文档");
                Check(!File.Exists(external) && app.State.Assets.Any(entity=>Path.GetFileName(entity.Current)=="外部资料.txt" && File.ReadAllText(entity.Current)=="external-byte-evidence"),"local external file can be dropped into partition with entity integrity");
                // The same badge is clicked again after its count has dropped to 0, and the asset
                // count must not change.
                int assetCount=app.State.Assets.Count;badge.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));Pump();
                Check(app.State.Assets.Count==assetCount,"repeat click does not duplicate entities");
                // A theme with no rules is added so the plan can be built without any matching
                // filter.
                app.State.Themes.Add(new Theme{Name="未设置规则"});
                var unfiltered=app.BuildCollectionPlan("未设置规则");
                // Only "封面.png" remains, because the other fixtures and the new document were
                // collected above.
                Check(unfiltered.Choices.Count==1 && unfiltered.Choices[0].Entry.Name=="封面.png","unruled partition offers all remaining desktop files");
                Check(app.CandidateCount("未设置规则")==0,"unruled partition does not invent classification recommendations");
                // A locked source must stop before a destination can be replaced.
                string locked=Path.Combine(desktop,"无法移动.pdf");File.WriteAllText(locked,"locked-original");File.SetLastWriteTimeUtc(locked,DateTime.UtcNow.AddMinutes(-10));app.Scan();
                // FileShare.None blocks any other open of the file, so the confirmation inside
                // this block cannot move it.
                using(var guard=new FileStream(locked,FileMode.Open,FileAccess.Read,FileShare.None)){
                    app.ConfirmMatchingFiles("工作文档");
                    Check(File.Exists(locked) && app.CandidateCount("工作文档")==0,"locked file retains source and defers pending hint");
                }
                // With the exclusive handle disposed, the same confirmation is repeated and must
                // now move the file.
                app.ConfirmMatchingFiles("工作文档");
                Check(!File.Exists(locked) && app.CandidateCount("工作文档")==0,"locked-file confirmation can retry after release");
                app.ShowSettings();Pump();
                // Opening settings must leave the toolbar panel hidden; the preferences window is
                // then found by its title.
                Check(!app.Panels.First(p=>p.Key=="toolbar").IsVisible,"settings entry does not open old large toolbar");
                var prefs=app.Windows.Cast<Window>().First(w=>w.Title=="偏好与维护");
                Check(Children<Button>(prefs).All(button=>!new[]{"自动整理","手动整理"}.Contains(Convert.ToString(button.Content))),"preferences omit redundant mode switches");
                Capture(prefs,Path.Combine(root,"preferences.png"));prefs.Close();
                // Every panel is hidden and only the task panel is shown at a fixed 380 by 400
                // size, so feather checks and screenshots do not depend on the saved layout.
                foreach(PanelWindow panel in app.Panels){panel.Place.Visible=false;panel.Hide();}
                tasks.Place.Visible=true;tasks.Place.Folded=false;tasks.Place.W=380;tasks.Place.H=400;tasks.ApplyShape();tasks.Show();
                tasks.CreateTask("核对报表，发给同事",DateTime.Now.AddMinutes(40),"",false,false);
                tasks.CreateTask("和家人一起吃晚饭",DateTime.Now.AddHours(2),"",false,false);
                tasks.Filter="全部";tasks.Render();
                // At 0.25 transparency the readability surface must be a DrawingBrush built from a
                // DrawingGroup, which CheckFeather then samples pixel by pixel.
                app.SetGlobalTransparency(0.25,false);tasks.RefreshTextAppearance();
                var rect=tasks.ReadabilitySurface as DrawingBrush;
                Check(rect!=null && rect.Drawing is System.Windows.Media.DrawingGroup,"high transparency uses rectangular four-edge feather");
                CheckFeather(rect);
                Capture(tasks,Path.Combine(root,"feather-light.png"));
                app.SetBaseAppearance("dark");app.SetGlobalTransparency(.25,false);tasks.RefreshTextAppearance();
                rect=tasks.ReadabilitySurface as DrawingBrush;
                // The first GeometryDrawing's solid colour is the feather tint; in the dark base
                // appearance its red channel must stay below 60.
                System.Windows.Media.GeometryDrawing shape=((System.Windows.Media.DrawingGroup)rect.Drawing).Children.OfType<System.Windows.Media.GeometryDrawing>().First();
                Color darkEdges=((SolidColorBrush)shape.Brush).Color;
                Check(darkEdges.R<60,"light lettering receives dark feather protection");
                Capture(tasks,Path.Combine(root,"feather-dark.png"));
                app.SetBaseAppearance("light");app.SetGlobalTransparency(.78,false);
                Check(tasks.ReadabilitySurface is DrawingBrush,"ordinary transparency also enables soft text backing");
                // Turning the backing off must yield Brushes.Transparent, and it is switched back
                // on before the scroll check.
                app.State.ReadabilityBacking=false;Check(tasks.ReadabilitySurface==Brushes.Transparent,"readability enhancement can be disabled");
                app.State.ReadabilityBacking=true;
                tasks.TestScroll.ScrollToBottom();tasks.RefreshTextAppearance();
                Check(tasks.ReadabilitySurface is DrawingBrush,"scroll updates retain a valid text protection surface");
                Todo focusTask=app.State.Tasks.First(v=>!v.Done);
                tasks.StartPlan(focusTask);double seconds=0;
                // TimingSession reads time from the supplied function, so assigning seconds moves
                // its clock; ToggleWatch starts the count-up, and assigning TestFocusTiming makes
                // UpdatePlanTime read this session.
                var count=new TimingSession(()=>seconds);count.ToggleWatch();tasks.TestFocusTiming=count;
                seconds=65;tasks.UpdatePlanTime();
                // With seconds at 65 the count-up reads 1 minute 5 seconds, shown as "01:05".
                Check(tasks.TestFocusReadout.Text=="01:05" && tasks.TestFocusReadout.FontSize>=32,"focus count-up displays large minutes and seconds");
                Check(ReferenceEquals(tasks.VisibleTasks[0],focusTask),"active focus task moves to top without hiding other tasks");
                // Zero, NaN and 1441 are each rejected before the valid value of 2 is accepted.
                Check(!tasks.StartFocusCountdown(0) && !tasks.StartFocusCountdown(double.NaN) && !tasks.StartFocusCountdown(1441),"invalid countdown values are rejected");
                Check(tasks.StartFocusCountdown(2),"focus countdown is configurable in task module");
                seconds=70;tasks.UpdatePlanTime();
                // The 2-minute countdown starts at clock 65, so at clock 70 the remaining time is
                // 120 minus 5, or 115 seconds, shown as "01:55".
                Check(tasks.TestFocusReadout.Text=="01:55","countdown displays remaining minutes and seconds");
                Check(!app.Windows.OfType<Window>().Any(w=>w.Title=="设定倒计时"),"focus countdown does not open a separate clock dialog");
                Capture(tasks,Path.Combine(root,"focus.png"));
                // Toggling both the watch and the countdown pauses at clock 70 with 115 seconds
                // left; moving the clock to 90 must leave Remaining unchanged.
                count.ToggleWatch();count.ToggleCount();double remaining=count.Remaining;seconds=90;tasks.UpdatePlanTime();
                Check(count.Remaining==remaining,"paused focus countdown remains stable");
                // Resumed at clock 90 with 115 seconds left, the countdown reaches exactly zero
                // when the clock hits 205.
                count.ToggleWatch();count.ToggleCount();seconds=205;tasks.UpdatePlanTime();
                Check(count.Completed && !count.WatchRunning && tasks.TestFocusReadout.Text=="00:00","countdown completion freezes focus without negative time");
                // A fresh session at clock 0 that moves to 12 gives the current focus task 12
                // seconds of elapsed time to protect.
                tasks.StartPlan(focusTask);double failureClock=0;var durableTiming=new TimingSession(()=>failureClock);durableTiming.ToggleWatch();tasks.TestFocusTiming=durableTiming;failureClock=12;
                Todo nextTask=app.State.Tasks.First(v=>v.Id!=focusTask.Id&&!v.Done);
                // An exclusive handle on the state file path with ".tmp" appended is held open,
                // and the check below expects the save triggered by switching tasks to fail while
                // it exists.
                using(var saveGuard=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                    tasks.StartPlan(nextTask);
                    Check(ReferenceEquals(tasks.VisibleTasks[0],focusTask) && tasks.SaveFailureVisible,"failed focus save does not switch task or discard elapsed time");
                }
                tasks.StartPlan(nextTask);
                // Once the handle is released, the same switch must succeed and the earlier task
                // must keep at least the 12 recorded seconds.
                Check(ReferenceEquals(tasks.VisibleTasks[0],nextTask) && tasks.PlanInfo(focusTask).Seconds>=12,"focus switch retries and durably stores previous elapsed time");
                tasks.SetDone(nextTask,true);tasks.UpdatePlanTime();tasks.SetDone(focusTask,true);tasks.UpdatePlanTime();
                Check(!tasks.VisibleTasks.Contains(focusTask),"completion leaves focus and preserves normal list filtering");
                // 3661 seconds is 61 minutes and 1 second; minutes keep counting past 60 instead
                // of rolling into hours.
                Check(TasksPanel.FocusFormat(3661)=="61:01","long focus duration keeps correct minutes and seconds");
                foreach(var panel in new PanelWindow[]{clock,weather}){
                    panel.Place.Visible=true;panel.Show();panel.UpdateLayout();
                    // Each module's close button is found by the element name "close_module".
                    var close=Children<Button>(panel).First(v=>v.Name=="close_module");
                    close.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    Check(!panel.IsVisible&&!panel.Place.Visible,"module close hides and persists "+panel.Key);
                    // Both modules are shown again so the save below records them as visible.
                    panel.Show();panel.Place.Visible=true;
                }
                app.Save();
                // The saved state file is read back with Model.Read to confirm that weather's
                // visibility was stored.
                Check(Model.Read(app.StateFilePath).Layout.Any(v=>v.Key==weather.Key&&v.Visible),"module can be restored and visibility saved");
                tasks.HeaderButton("搜文件").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));Pump();
                var search=app.Windows.Cast<Window>().First(v=>v.Title=="搜索资料与事项");
                // The search window carries its SearchViewState in Tag, which exposes the active
                // scope and the result list.
                var searchState=(SearchViewState)search.Tag;
                Check(searchState.Scope=="文件" && searchState.Results.Items.Count>0,"visible file search entry opens populated file scope");
                Capture(search,Path.Combine(root,"search.png"));search.Close();
                var firstDocs=app.Panels.OfType<FilesPanel>().First();
                var secondDocs=app.Panels.OfType<FilesPanel>().Skip(1).First();
                // The first two file panels become visible compact tiles, and tasks are hidden so
                // they cannot interfere with the grouping geometry.
                foreach(FilesPanel candidate in new[]{firstDocs,secondDocs}){candidate.Place.Visible=true;candidate.Show();candidate.SetCompactTile(true);}
                tasks.Place.Visible=false;tasks.Hide();
                var tileMenu=firstDocs.BuildSectionMenu();
                var toTile=tileMenu.Items.OfType<MenuItem>().First(v=>Convert.ToString(v.Header)=="收为方块");
                toTile.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));Pump();
                // "收为方块" must leave a 72 by 72 DIP window with FoldStyle "tile".
                Check(firstDocs.Width==72&&firstDocs.Height==72&&firstDocs.Place.FoldStyle=="tile","first-level shape menu creates a 72 DIP square");
                Capture(firstDocs,Path.Combine(root,"square.png"));
                var restoreMenuItem=firstDocs.BuildSectionMenu().Items.OfType<MenuItem>().First(v=>Convert.ToString(v.Header)=="收为标题条");
                restoreMenuItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));Pump();
                // "收为标题条" must widen the panel back past 72 and set FoldStyle to "bar".
                Check(firstDocs.Width>72 && firstDocs.Place.FoldStyle=="bar","first-level menu restores title bar and original width");
                Check(firstDocs.HeaderButton("⌄").ContextMenu.Items.OfType<MenuItem>().Any(v=>Convert.ToString(v.Header)=="收为方块"),"fold button right-click exposes square action");
                // Both tiles are 72 wide, so a tile at left 100 ends at 172, exactly where the
                // second one begins; the edges touch horizontally at the same top.
                firstDocs.SetCompactTile(true);firstDocs.Left=100;firstDocs.Top=100;secondDocs.Left=172;secondDocs.Top=100;
                app.AutoJoinColumn(firstDocs,null);
                Check(firstDocs.Place.ColumnGroup!="" && firstDocs.Place.ColumnGroup==secondDocs.Place.ColumnGroup,"horizontal touching creates a group");
                // Forming the group must not snap or shift either tile.
                Check(firstDocs.Left==100 && secondDocs.Left==172,"group formation leaves coordinates unchanged");
                Pump();firstDocs.UpdateLayout();
                // The grip is the Border tagged "group-move", and it is expected to be exactly 8
                // DIP tall.
                Border handle=Children<Border>(firstDocs).First(v=>Convert.ToString(v.Tag)=="group-move");
                Check(handle.IsVisible && handle.ActualWidth>=50 && handle.ActualHeight==8,"compact group has a visible internal grip");
                // The point 17 across and 4 down lies inside the grip; hit-testing there and
                // walking up visual parents shows whether the hit belongs to the grip rather than
                // to another element above it.
                Point handlePoint=handle.TransformToAncestor(firstDocs).Transform(new Point(17,4));
                DependencyObject hit=firstDocs.InputHitTest(handlePoint) as DependencyObject;
                while(hit!=null && !ReferenceEquals(hit,handle)) hit=VisualTreeHelper.GetParent(hit);
                Check(ReferenceEquals(hit,handle),"internal group grip owns its native hit target");
                Check(Children<Button>(firstDocs).All(button=>Convert.ToString(button.Content)!="⠿" || !button.IsVisible),"group control has no prominent external button");
                // The tile is restored to a bar only 66 DIP above the work area's bottom, leaving
                // too little room below, so the contents must open upward.
                firstDocs.SetCompactTile(false);firstDocs.Top=System.Windows.SystemParameters.WorkArea.Bottom-66;firstDocs.Left=100;firstDocs.Show();
                firstDocs.OpenUpwardContents(false);Pump();
                Check(firstDocs.FlyoutActive && firstDocs.FlyoutVisual.ActualHeight>50,"bottom-edge partition opens bounded upward flyout");
                firstDocs.CloseFlyout();
                // The panel is folded back to a tile at 100,100 before the drag checks.
                firstDocs.SetCompactTile(true);firstDocs.Left=100;firstDocs.Top=100;
                // A drag removes one member explicitly; it must not merely update
                // visual offsets and leave grouping persistence out of sync.
                app.BeginPanelDrag(secondDocs,false);
                secondDocs.MoveForDrag(450,180,SystemParameters.WorkArea,true);
                app.CommitDrop(secondDocs,new Point(172,100));
                Check(firstDocs.Place.ColumnGroup=="" && secondDocs.Place.ColumnGroup=="","individual drag detaches group member");
                // Now the second tile sits at top 172, that is 100 plus 72, directly below the
                // first, and the two are rejoined vertically.
                firstDocs.Left=100;firstDocs.Top=100;secondDocs.Left=100;secondDocs.Top=172;app.AutoJoinColumn(firstDocs,null);
                app.BeginPanelDrag(firstDocs,true);
                firstDocs.MoveForDrag(250,200,SystemParameters.WorkArea,true);
                app.CommitDrop(firstDocs,new Point(100,100));
                // After the whole group moves, the second tile must still be exactly 72 below the
                // first and in the same column.
                Check(Math.Abs(secondDocs.Top-firstDocs.Top-72)<.1 && Math.Abs(secondDocs.Left-firstDocs.Left)<.1,"whole-group movement preserves offsets");
                double beforePresetMove=firstDocs.Left;
                // The panel is moved 50 DIP and remembered after saving the preset, so loading the
                // preset must undo that shift.
                app.SaveLayoutPreset("使用者布局");firstDocs.Left+=50;firstDocs.Remember();app.LoadLayoutPreset("使用者布局");
                Check(Math.Abs(firstDocs.Left-beforePresetMove)<.1,"user layout overrides can be saved and restored");
                // Synchronized folders remain resident desktop files. They may
                // enter the desktop-origin entity boundary; resident writes while
                // sync is running are blocked, then accepted as separate normal
                // receipts when the user chooses copy-only and sync is stopped.
                string cloud=Path.Combine(root,"cloud");Directory.CreateDirectory(cloud);
                string legacyVisible=Path.Combine(cloud,"同步文件.pdf");File.WriteAllText(legacyVisible,"cloud-evidence");
                // The test roots make the "cloud" folder count as a synchronised location.
                CloudBoundary.TestRoots(new[]{cloud});
                string residentLocal=Path.Combine(desktop,"同步本地.pdf");File.WriteAllText(residentLocal,"resident-desktop-evidence");
                // A same-name local file must not wait behind some other asset's
                // recent-write latch; its candidate path is the exact file touched.
                File.SetLastWriteTimeUtc(residentLocal,DateTime.UtcNow.AddMinutes(-10));
                // The desktop is added as a second root so the resident desktop file also falls
                // inside the sync boundary.
                CloudBoundary.TestRoots(new[]{cloud,desktop});
                CloudBoundary.SyncRunningOverride=()=>false;
                // A reference-only asset that points at the desktop file itself stands for an
                // entry recorded without moving its bytes.
                Asset legacy=new Asset{Original=residentLocal,Current=residentLocal,ReferenceOnly=true,Stage="stored"};
                app.State.Assets.Add(legacy);app.Scan();
                Check(app.CandidateCount("工作文档")==1,"legacy reference is offered for real collection");
                CloudBoundary.SyncRunningOverride=()=>true;bool blockedByRunningSync=false;
                // While sync reports as running, collecting the resident file must throw
                // IOException.
                try{app.Store.Collect(residentLocal);}catch(IOException){blockedByRunningSync=true;}
                Check(blockedByRunningSync && File.ReadAllText(residentLocal)=="resident-desktop-evidence" && legacy.ReferenceOnly && legacy.Stage=="stored","running sync blocks move without damaging legacy reference");
                CloudBoundary.SyncRunningOverride=()=>false;
                app.ConfirmMatchingFiles("工作文档");
                // Confirming with sync stopped must turn the same asset into a physical copy and
                // remove the desktop original.
                Check(app.CandidateCount("工作文档")==0 && !File.Exists(residentLocal) && !legacy.ReferenceOnly && File.ReadAllText(legacy.Current)=="resident-desktop-evidence","legacy reference upgrades to physical collection with original gone");
                Check(app.State.Assets.Count(v=>v.Id==legacy.Id)==1,"legacy upgrade retains entity identity");
                Asset collected=app.Store.Collect(legacyVisible);
                Check(!collected.ReferenceOnly && collected.Stage=="stored" && !File.Exists(legacyVisible) && File.ReadAllText(collected.Current)=="cloud-evidence","resident synced source is physically collected while sync is stopped");
                // The collected file is assigned to two partitions in turn; the check expects one
                // asset identity that belongs to both groups.
                app.Scan();app.Assign(new[]{collected.Current},"工作文档");app.Assign(new[]{collected.Current},"图片与灵感");
                Check(app.State.Assets.Count(v=>v.Id==collected.Id)==1 && app.InGroup(app.Entries.First(v=>v.Path==collected.Current),"图片与灵感"),"physical collection keeps multi-group single identity");
                string lockedCloud=Path.Combine(cloud,"保存失败.txt");File.WriteAllText(lockedCloud,"unchanged");
                // The ".tmp" state path is held exclusively again, and the check expects
                // collection to fail before the source file is touched.
                using(var stop=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                    bool lockFailed=false;try{app.Store.Collect(lockedCloud);}catch(IOException){lockFailed=true;}
                    Check(lockFailed && File.ReadAllText(lockedCloud)=="unchanged","save failure leaves desktop file before any move");
                }
                string offlineCloud=Path.Combine(cloud,"仅云端.pdf");File.WriteAllText(offlineCloud,"placeholder-fixture");
                // Adding the Offline attribute makes the file look like a cloud placeholder whose
                // contents are not local.
                File.SetAttributes(offlineCloud,File.GetAttributes(offlineCloud)|FileAttributes.Offline);
                bool blockedOffline=false;try{app.Store.Collect(offlineCloud);}catch(IOException){blockedOffline=true;}
                // Find returning null shows that no asset record was created for the rejected
                // file.
                Check(blockedOffline && File.Exists(offlineCloud) && app.Store.Find(offlineCloud)==null,"offline source remains untouched without hydration");
                // Folders are recursive, so an offline descendant must be rejected
                // before any normal child is partially moved.
                string offlineFolder=Path.Combine(cloud,"含云端资料");Directory.CreateDirectory(offlineFolder);
                string offlineNested=Path.Combine(offlineFolder,"占位.txt");File.WriteAllText(offlineNested,"offline-child");
                File.SetAttributes(offlineNested,FileAttributes.Offline);
                bool blockedOfflineFolder=false;try{app.Store.Collect(offlineFolder);}catch(IOException){blockedOfflineFolder=true;}
                Check(blockedOfflineFolder && Directory.Exists(offlineFolder),"folder with offline descendant is not partially moved");
                // The attributes set above and the CloudBoundary overrides are cleared so they do
                // not affect anything that runs afterwards.
                File.SetAttributes(offlineNested,FileAttributes.Normal);File.SetAttributes(offlineCloud,FileAttributes.Normal);
                CloudBoundary.SyncRunningOverride=null;CloudBoundary.TestRoots(null);
                // The root path is printed so the screenshots and state files can be inspected
                // after the run.
                Console.WriteLine("QA "+root);
            }catch(Exception error){ Console.WriteLine(error);result=1;} finally{
                // Repeats the handle release in case a failure happened before the normal release;
                // on success the list is already empty.
                foreach(var hold in startupHolds) hold.Dispose();
                CloudBoundary.SyncRunningOverride=null;CloudBoundary.TestRoots(null);
                // Windows are closed from a ToList copy because closing them changes app.Windows;
                // Shutdown then ends app.Run.
                app.Exiting=true;foreach(Window window in app.Windows.Cast<Window>().ToList())window.Close();app.Shutdown();}
            }));
            // app.Run blocks until the queued script shuts the app down, and by then result holds
            // the outcome.
            app.Run(); return result;
        }
        /// <summary>
        /// Renders the brush into a 200 by 140 Pbgra32 bitmap and samples its alpha to check the
        /// shape of the feather.
        /// </summary>
        static void CheckFeather(DrawingBrush brush){
            const int width=200,height=140;var visual=new DrawingVisual();using(var context=visual.RenderOpen())context.DrawRectangle(brush,null,new Rect(0,0,width,height));
            var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(width,height,96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(visual);
            byte[] pixels=new byte[width*height*4];bitmap.CopyPixels(pixels,width*4,0);
            // Pbgra32 stores 4 bytes per pixel in blue, green, red, alpha order, so alpha is the
            // byte at offset 3 of each pixel.
            Func<int,int,int> alpha=(x,y)=>pixels[(y*width+x)*4+3];
            Check(alpha(width/2,height/2)>120,"feather keeps readable uniform center");
            // On each side, the pixel 1 or 2 in from the edge must be more transparent than the
            // one 12 or 13 in, so the fade runs along every edge and not just at the corners.
            Check(alpha(1,height/2)<alpha(12,height/2) && alpha(width-2,height/2)<alpha(width-13,height/2) && alpha(width/2,1)<alpha(width/2,12) && alpha(width/2,height-2)<alpha(width/2,height-13),"all four edge midpoints transition inward, not only corners");
            // Index width-9 mirrors index 8 from the opposite side (199 minus 8 gives 191), so a
            // difference below 15 means the two edges fade alike.
            Check(Math.Abs(alpha(8,height/2)-alpha(width-9,height/2))<15 && Math.Abs(alpha(width/2,8)-alpha(width/2,height-9))<15,"opposite feather edges remain symmetric");
        }
        /// <summary>
        /// A DesignedWindow is rendered as a whole, while any other window renders only its
        /// Content. A gradient is painted underneath so translucent areas show up in the PNG, and
        /// the size is rounded up with a minimum of 1 pixel.
        /// </summary>
        static void Capture(Window window,string path){ Pump(); FrameworkElement visual=window is DesignedWindow?window:(FrameworkElement)window.Content; visual.UpdateLayout(); var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(Math.Max(1,(int)Math.Ceiling(visual.ActualWidth)),Math.Max(1,(int)Math.Ceiling(visual.ActualHeight)),96,96,System.Windows.Media.PixelFormats.Pbgra32);var scene=new DrawingVisual();using(DrawingContext draw=scene.RenderOpen()){ draw.DrawRectangle(new LinearGradientBrush(Color.FromRgb(0xb6,0xcc,0xb9),Color.FromRgb(0x63,0x77,0x97),45),null,new Rect(0,0,visual.ActualWidth,visual.ActualHeight)); draw.DrawRectangle(new VisualBrush(visual),null,new Rect(0,0,visual.ActualWidth,visual.ActualHeight)); }bitmap.Render(scene);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));using(var stream=File.Create(path))encoder.Save(stream);}
        /// <summary>
        /// Walks the visual tree depth first and yields the node itself before its descendants; it
        /// sees only elements that layout has already realized, which is why callers pump or update
        /// layout first.
        /// </summary>
        static IEnumerable<T> Children<T>(DependencyObject node) where T:DependencyObject{ if(node is T) yield return (T)node; for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++) foreach(T child in Children<T>(VisualTreeHelper.GetChild(node,i))) yield return child; }
    }
}
