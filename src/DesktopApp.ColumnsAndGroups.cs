/*
 * Lays out the desktop panels and keeps file grouping state in step with disk. It covers a
 * floating drop preview while dragging, overlap and height limits, column groups of file panels
 * that move together, and group naming. It also saves settings, scans the root folders into
 * Entries, decides group membership and re-renders the panels. Scan fills Entries, which
 * RenderFiles, Group and startup collection then read. When a grouped panel's height changes, the
 * group members below it shift by the same amount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Norvetra
{
    public partial class DesktopApp : Application
    {
        /// <summary>
        /// The preview window is built once and reused; later calls only update its text and
        /// position.
        /// </summary>
        public void ShowDropPreview(PanelWindow panel)
        {
            if(dropPreview==null)
            {
                dropLabel=UI.Text("",11);
                dropPreview=new Window { Width=250,Height=38,WindowStyle=WindowStyle.None,AllowsTransparency=true,Background=Brushes.Transparent,ShowInTaskbar=false,ShowActivated=false,ResizeMode=ResizeMode.NoResize,IsHitTestVisible=false,Content=new Border{Padding=new Thickness(8),CornerRadius=new CornerRadius(8),Background=Brushes.White,Child=dropLabel}};
                // The native handle exists only after SourceInitialized, so the extended-style
                // bits are OR'ed into the current style there rather than at construction.
                dropPreview.SourceInitialized+=(o,e)=>{IntPtr h=new System.Windows.Interop.WindowInteropHelper(dropPreview).Handle; Native.SetWindowLong(h,Native.GWL_EXSTYLE,Native.GetWindowLong(h,Native.GWL_EXSTYLE)|0x80|0x20);};
            }
            dropLabel.Text=ActiveDropLabel(panel);
            // The preview sits 6 units below the panel and is clamped inside the panel's area
            // using its fixed 250x38 size. For example, with the area's right edge at 1920 and the
            // panel's left at 1800, the left becomes 1920-250=1670.
            Rect area=PanelArea(panel); dropPreview.Left=Math.Max(area.Left,Math.Min(panel.Left,area.Right-250)); dropPreview.Top=Math.Max(area.Top,Math.Min(panel.Top+panel.Height+6,area.Bottom-38)); if(!dropPreview.IsVisible) dropPreview.Show();
        }
        public void HideDropPreview() { if(dropPreview!=null) dropPreview.Hide(); }
        /// <summary>
        /// Hidden panels and the toolbar are ignored, so only visible cards count as overlapping.
        /// </summary>
        public bool HasOverlap(PanelWindow panel)
        {
            return Panels.Any(p=>p!=panel&&p.Key!="toolbar"&&p.Place.Visible&&Overlap(new Rect(panel.Left,panel.Top,panel.Width,panel.Height),new Rect(p.Left,p.Top,p.Width,p.Height)));
        }
        /// <summary>
        /// Edges must cross by more than half a unit, so panels that only share an edge do not
        /// overlap. For example, a.Right=100 and b.Left=100 gives 100&gt;100.5, which is false.
        /// </summary>
        internal static bool Overlap(Rect a,Rect b)
        {
            return a.Left<b.Right-.5&&a.Right>b.Left+.5&&a.Top<b.Bottom-.5&&a.Bottom>b.Top+.5;
        }
        public void LimitPanel(PanelWindow panel)
        {
            // The toolbar is never limited. Clamping first makes the Top used below final.
            if(panel.Key=="toolbar")return; panel.Clamp();
            // Room runs from the panel's top to the bottom of the work area under its top-left
            // corner, plus the card inset. Before the panel has a presentation source,
            // PointToScreen cannot be used, so the primary work area stands in.
            double available=(PresentationSource.FromVisual(panel)==null?SystemParameters.WorkArea:panel.WorkAreaAt(panel.PointToScreen(new Point(0,0)))).Bottom-panel.Top+CardInset(panel);
            // Only visible panels below this one that overlap it horizontally take room.
            foreach(PanelWindow next in Panels.Where(p=>p!=panel&&p.Key!="toolbar"&&p.Place.Visible&&p.Top>panel.Top&&p.Left<panel.Left+panel.Width-.5&&p.Left+p.Width>panel.Left+.5))available=Math.Min(available,next.Top-panel.Top);
            // MinHeight wins over the available room. For example, with room 80, MinHeight 120 and
            // height 300, the result is 120, still reaching into the panel below.
            panel.Height=Math.Max(panel.MinHeight,Math.Min(panel.Height,available));
            // Folded and expanded heights are stored separately, so folding keeps the expanded
            // height. The plan card stores its own card height, without the resize bands.
            if(panel is TasksPanel plan&&plan.RememberOverview())return;
            if(panel.Place.Folded)panel.Place.FoldH=panel.Height;else panel.Place.H=panel.Height;
        }
        public void ResolveResize(PanelWindow panel)
        {
            LimitPanel(panel);
        }
        public void CommitDrop(PanelWindow panel, Point original)
        {
            // If the active drag logic consumed the drop, nothing else happens. Otherwise the
            // panel is clamped, stored, and offered to a column.
            if(FinishActiveDrag(panel))return;
            panel.Clamp(); panel.Remember(); AutoJoinColumn(panel);
        }
        /// <summary>
        /// Grows a member set from the anchor until a pass adds nothing. A visible file panel joins
        /// if it touches any member or shares a non-empty column group with one, so whole chains of
        /// touching panels join. Excluded panels never join.
        /// </summary>
        public void AutoJoinColumn(PanelWindow anchor, IEnumerable<PanelWindow> excluded=null)
        {
            HashSet<PanelWindow> skip=new HashSet<PanelWindow>(excluded??Enumerable.Empty<PanelWindow>()); if(!(anchor is FilesPanel)||!anchor.Place.Visible)return;
            HashSet<PanelWindow> members=new HashSet<PanelWindow> { anchor }; bool changed=true;
            while(changed)
            {
                changed=false;
                foreach(FilesPanel candidate in Panels.OfType<FilesPanel>().Where(p=>p.Place.Visible&&!members.Contains(p)&&!skip.Contains(p)))
                {
                    bool sameGroup=!string.IsNullOrEmpty(candidate.Place.ColumnGroup)&&members.Any(p=>p.Place.ColumnGroup==candidate.Place.ColumnGroup);
                    bool touching=members.Any(p=>SpatialGroups.Touch(new Rect(p.Left,p.Top,p.Width,p.Height),new Rect(candidate.Left,candidate.Top,candidate.Width,candidate.Height)));
                    if(sameGroup||touching){members.Add(candidate);changed=true;}
                }
            }
            // A lone panel is left unchanged and keeps any group it already had.
            if(members.Count<2)return;
            // The first non-empty group found among the members is reused, otherwise a new Guid is
            // made. Every member is written to that group, so touching panels from two groups
            // merge into one.
            string group=members.Select(p=>p.Place.ColumnGroup).FirstOrDefault(g=>!string.IsNullOrEmpty(g))??Guid.NewGuid().ToString("N");
            foreach(PanelWindow member in members){member.Place.ColumnGroup=group;member.Remember();}
            RefreshGroupHandles();
        }
        public void ToggleColumn(PanelWindow anchor)
        {
            // Grouped anchor: the group is cleared on every panel holding it, whatever its type.
            if(!string.IsNullOrEmpty(anchor.Place.ColumnGroup)){string group=anchor.Place.ColumnGroup;foreach(PanelWindow p in Panels.Where(p=>p.Place.ColumnGroup==group))p.Place.ColumnGroup="";}
            else
            {
                string group=Guid.NewGuid().ToString("N");
                // Visible file panels whose left edge is within 30 units of the anchor's count as
                // one column, ordered top to bottom.
                var panels=Panels.OfType<FilesPanel>().Where(p=>p.Place.Visible&&Math.Abs(p.Left-anchor.Left)<30).OrderBy(p=>p.Top).ToList();
                // The minimum stacked height uses the current height for folded panels and
                // MinHeight otherwise. For example, three panels with MinHeight 300 starting at
                // top 200 in a work area ending at 1040 need 900>840, so a notice is shown and
                // nothing is saved.
                if(panels.Count>0&&panels.Sum(p=>p.Place.Folded?p.Height:p.MinHeight)>(SystemParameters.WorkArea.Bottom-panels[0].Top)){UI.Notify("分区组超过可用高度，请先收起部分分区或分成两组。");return;}
                // Every member takes the anchor's width for both its folded and expanded sizes.
                foreach(FilesPanel p in panels){p.Place.ColumnGroup=group;p.Place.W=anchor.Width;p.Place.FoldW=anchor.Width;p.Width=anchor.Width;}
                ReflowColumn(anchor);
            }
            RefreshGroupHandles();Save();
        }
        public void ReflowColumn(PanelWindow anchor) { }
        /// <summary>
        /// The anchor's new height must stay inside the area. For a grouped anchor, every group
        /// member below it that overlaps it horizontally (1-unit tolerance) must also still fit
        /// once shifted by the height change.
        /// </summary>
        internal bool GroupExpansionFits(PanelWindow anchor,Rect before,double height,Rect area)
        {
            if(!area.Contains(new Rect(before.Left,before.Top,before.Width,height)))return false;
            if(string.IsNullOrEmpty(anchor.Place.ColumnGroup))return true;
            double delta=height-before.Height;
            return !Panels.Any(p=>p!=anchor&&p.Place.Visible&&p.Place.ColumnGroup==anchor.Place.ColumnGroup&&p.Top>=before.Bottom-1&&p.Left<before.Right-1&&p.Left+p.Width>before.Left+1&&!area.Contains(new Rect(p.Left,p.Top+delta,p.Width,p.Height)));
        }
        /// <summary>
        /// The panels that follow are chosen from the rectangle before the change and then moved by
        /// the height difference. For example, a height going from 200 to 260 moves each following
        /// group panel down 60. Changes under 0.1 are ignored.
        /// </summary>
        internal void ReflowChangedPanel(PanelWindow anchor,Rect before)
        {
            if(string.IsNullOrEmpty(anchor.Place.ColumnGroup))return;
            double delta=anchor.Height-before.Height;
            if(Math.Abs(delta)<0.1)return;
            foreach(PanelWindow next in Panels.Where(p=>p!=anchor&&p.Place.Visible&&p.Place.ColumnGroup==anchor.Place.ColumnGroup&&p.Top>=before.Bottom-1&&p.Left<before.Right-1&&p.Left+p.Width>before.Left+1).OrderBy(p=>p.Top)){next.Top+=delta;next.Remember();}
            RefreshGroupHandles();
        }
        /// <summary>
        /// A stored label wins. Otherwise the key itself is shown, except that one built-in key
        /// maps to a shorter default.
        /// </summary>
        public string GroupName(string key) { GroupLabel value=State.GroupLabels.FirstOrDefault(v=>v.Key==key); return value==null?(key=="工作文档"?"文档":key):value.Name; }
        internal bool RenameGroup(string key,string name)
        {
            // Names are trimmed and must be 1 to 40 characters long.
            name=(name??"").Trim(); if(name.Length==0||name.Length>40)return false;
            GroupLabel value=State.GroupLabels.FirstOrDefault(v=>v.Key==key); string oldName=value==null?null:value.Name;
            if(value==null){value=new GroupLabel{Key=key};State.GroupLabels.Add(value);}
            value.Name=name;
            // If the strict save fails, the in-memory labels are put back: a label added just now
            // is removed, or the old name is restored. This keeps memory matching what was last
            // saved.
            try{SaveStrict();}catch{if(oldName==null)State.GroupLabels.Remove(value);else value.Name=oldName;return false;}
            // File panels show group names, so all of them re-render.
            foreach(FilesPanel p in Panels.OfType<FilesPanel>())p.Render();
            return true;
        }
        public void RenameGroupDialog(string key)
        {
            var win=UI.Dialog("分区名称",360); var box=new StackPanel{Margin=new Thickness(22)}; win.Content=box;
            box.Children.Add(UI.Text("给分区一个好找的名字",17)); var name=UI.Input(GroupName(key)); box.Children.Add(name);
            // On failure the dialog stays open and shows the rules in its status line.
            var status=UI.Text("规则与文件关联保持不变",11); box.Children.Add(status); box.Children.Add(UI.Primary("保存",()=>{if(RenameGroup(key,name.Text))win.Close();else status.Text="名称不能为空、最多40字；保存失败时保留原名称。";}));
            box.Children.Add(UI.Button("取消",()=>win.Close())); win.Show();
        }
        /// <summary>
        /// Task panels, plan panels and clocks are refreshed together. Persisting is optional so
        /// callers can batch saves.
        /// </summary>
        public void RefreshTaskWidgets(bool persist=true)
        {
            foreach(TaskServicePanel p in Panels.OfType<TaskServicePanel>()) p.RefreshAssignedTask();
            foreach(TasksPanel p in Panels.OfType<TasksPanel>()) p.Render();
            foreach(ClockPanel p in Panels.OfType<ClockPanel>()) p.Render();
            if(persist) Save();
        }
        public void FocusTodo(Todo todo)
        {
            // When a plan panel exists, it is shown and focused on the task and nothing else
            // follows. The dialog below is used only when no such panel exists.
            var existing=Panels.OfType<TasksPanel>().FirstOrDefault(); if(existing!=null){existing.Place.Visible=true;existing.Show();existing.FocusTask(todo);return;}
            var any=Panels.OfType<TasksPanel>().FirstOrDefault(); if(any!=null){any.Place.Visible=true;any.Show();any.Render();any.Activate();}
            var win=UI.Dialog("临期事项",400); var box=new StackPanel{Margin=new Thickness(18)}; win.Content=box;
            box.Children.Add(UI.Text(todo.Text,16));
            box.Children.Add(UI.Text(todo.Due.ToString("M月d日 HH:mm"),13));
            box.Children.Add(UI.Button("标为完成",()=>{todo.Done=true;RefreshTaskWidgets(true);win.Close();}));
            // The delay counts from the later of the due time and now. For example, due 9:00 at
            // now 9:40 becomes 9:55. Clearing Fired lets the reminder fire again.
            box.Children.Add(UI.Button("延后15分钟",()=>{todo.Due=(todo.Due>DateTime.Now?todo.Due:DateTime.Now).AddMinutes(15);todo.Fired=false;RefreshTaskWidgets(true);win.Close();}));
            win.ShowDialog();
        }
        public void SetGlobalTransparency(double value,bool persist=true)
        {
            // The value is clamped to between 0.25 and 1, so 0.1 becomes 0.25.
            State.SurfaceOpacity=Math.Max(.25,Math.Min(1,value));
            UI.UpdateContrast(State.SurfaceOpacity);
            foreach(Placement p in State.Layout)
            {
                // Every placement is overwritten and switched to follow the global value.
                p.Opacity=State.SurfaceOpacity; p.UseGlobalOpacity=true;
            }
            // Overview-material panels only refresh their text. Other panels store their placement
            // and reapply their shape. File panels also refresh their flyout surface.
            foreach(PanelWindow p in Panels){if(p.UsesOverviewMaterial)p.RefreshTextAppearance();else{p.Remember();p.ApplyShape();}if(p is FilesPanel files)files.RefreshFlyoutSurface();}
            if(persist) Save();
        }
        /// <summary>
        /// Visible file panels whose top is within 24 units of the anchor's form the row. They are
        /// packed edge to edge, left to right, at the anchor's top.
        /// </summary>
        public void AlignRow(FilesPanel anchor)
        {
            Rect area=PanelArea(anchor);
            List<FilesPanel> row=Panels.OfType<FilesPanel>().Where(p=>p.IsVisible&&Math.Abs(p.Top-anchor.Top)<=24).OrderBy(p=>p.Left).ToList();
            if(row.Count<2)return;
            double total=row.Sum(p=>p.Width); if(total>area.Width){UI.Notify("同排分区宽度超过屏幕，请先缩小宽度。");return;}
            // The start is clamped so the whole row fits. For example, in area 0–1920 with total
            // width 900 and the first panel at left 1200, the start becomes 1020.
            double x=Math.Max(area.Left,Math.Min(row.First().Left,area.Right-total));
            foreach(FilesPanel p in row){p.Left=x;p.Top=anchor.Top;p.Remember();x+=p.Width;}
            Save();
        }
        internal string StateFilePath { get { return statePath; } }
        /// <summary>
        /// Like Save, this wraps SaveStrict, but it returns the error text instead of showing a
        /// tray balloon.
        /// </summary>
        public bool TrySaveState(out string error)
        {
            try{SaveStrict();error="";return true;}
            catch(Exception e){TrackUsage("error_save");error=e.Message;return false;}
        }
        public void Save()
        {
            try{SaveStrict();}
            catch(Exception e){TrackUsage("error_save");if(tray!=null)tray.ShowBalloonTip(3000,"设置保存失败",e.Message,System.Windows.Forms.ToolTipIcon.Warning);}
        }

        /// <summary>
        /// Availability is checked before any attribute is read. Directories get size 0, and files
        /// get their extension in upper case without the dot as their type.
        /// </summary>
        Entry ReadEntry(string path)
        {
            CloudBoundary.RequireAvailable(new[]{path});
            FileAttributes attributes=File.GetAttributes(path);
            bool directory=(attributes&FileAttributes.Directory)!=0;
            return new Entry { Path=path, Name=Path.GetFileName(path), Directory=directory, Size=directory?0:new FileInfo(path).Length, Modified=File.GetLastWriteTime(path), Type=directory?"文件夹":Path.GetExtension(path).TrimStart('.').ToUpperInvariant() };
        }
        public void Scan()
        {
            // Scans do not overlap and do not run while quitting. The flag is reset in finally
            // even if a step throws.
            if(scanning || quitting) return;
            scanning=true;
            // The timing callback is optional, and the stopwatch exists only when the callback is
            // set.
            Action<string,long> probe=StartupResumeProbe;
            System.Diagnostics.Stopwatch probeWatch=probe==null?null:System.Diagnostics.Stopwatch.StartNew();
            try
            {
            List<Entry> rootEntries=new List<Entry>();
            foreach(string root in roots)
            {
                try
                {
                    foreach(string path in Directory.EnumerateFileSystemEntries(root))
                    {
                        try
                        {
                            FileAttributes attributes=File.GetAttributes(path);
                            // Hidden and system items and the vault folder itself are left out. IO
                            // or access errors skip one item, or one whole root.
                            if((attributes&(FileAttributes.Hidden|FileAttributes.System))!=0)continue;
                            if(string.Equals(Path.GetFullPath(path),Path.GetFullPath(State.Vault),StringComparison.OrdinalIgnoreCase))continue;
                            rootEntries.Add(ReadEntry(path));
                        }
                        catch(IOException){}
                        catch(UnauthorizedAccessException){}
                    }
                }
                catch(IOException){}
                catch(UnauthorizedAccessException){}
            }
            // Only items found directly in the roots are recorded as seen.
            foreach(Entry item in rootEntries)seen.Add(item.Path);
            List<Entry> found=rootEntries;
            // Stored or archived assets that still exist outside the roots are added once,
            // compared without case.
            foreach(Asset asset in State.Assets.Where(a=>a.Stage=="stored"||a.Stage=="archived"))
            {
                try{if(StorageEngine.Exists(asset.Current)&&!found.Any(e=>string.Equals(e.Path,asset.Current,StringComparison.OrdinalIgnoreCase)))found.Add(ReadEntry(asset.Current));}
                catch(IOException){}
                catch(UnauthorizedAccessException){}
            }
            if(InPlaceMode)ReconcileInPlace(found);
            // Duplicate paths are dropped without regard to case, keeping the first.
            Entries=found.GroupBy(f=>f.Path,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).ToList();
            if(probe!=null){probe("scan-read",probeWatch.ElapsedMilliseconds);probeWatch.Restart();}
            RefreshCollectionHints();
            if(probe!=null){probe("scan-hints",probeWatch.ElapsedMilliseconds);probeWatch.Restart();}
            RenderFiles();
            if(probe!=null)probe("scan-render",probeWatch.ElapsedMilliseconds);
            }
            finally{scanning=false;}
        }
        public bool InGroup(Entry item,string group)
        {
            return InGroup(item,group,false);
        }
        /// <summary>
        /// Checks run in order: ignored desktop candidates (skipped when the collection is
        /// explicit), exclusions, built-in classification, manual assignments, then a theme with
        /// the group's name. An exclusion therefore beats both classification and assignment.
        /// </summary>
        internal bool InGroup(Entry item,string group,bool explicitCollection)
        {
            Asset owner=Store.Find(item.Path);
            if(!explicitCollection&&owner!=null&&owner.Stage=="desktop"&&State.IgnoredCandidates.Contains(item.Path,StringComparer.OrdinalIgnoreCase))return false;
            if(State.Exclusions.Any(a=>string.Equals(a.Path,item.Path,StringComparison.OrdinalIgnoreCase)&&a.Group==group))return false;
            if(group==(item.Directory?"文件夹":Model.Classify(item.Path)))return true;
            if(State.Assignments.Any(a=>string.Equals(a.Path,item.Path,StringComparison.OrdinalIgnoreCase)&&a.Group==group))return true;
            if(State.Exclusions.Any(a=>string.Equals(a.Path,item.Path,StringComparison.OrdinalIgnoreCase)&&a.Group==group))return false;
            Theme theme=State.Themes.FirstOrDefault(t=>t.Name==group);
            return theme!=null&&StorageEngine.Matches(theme,item);
        }
        public string Group(string path)
        {
            // Only a directory known in Entries gets the folder group. Unknown paths are
            // classified by name.
            Entry item=Entries.FirstOrDefault(f=>string.Equals(f.Path,path,StringComparison.OrdinalIgnoreCase));
            if(item==null||!item.Directory)return Model.Classify(path);
            return "文件夹";
        }
        public void RenderFiles()
        {
            Action<string,long> probe=StartupResumeProbe;
            System.Diagnostics.Stopwatch probeWatch=probe==null?null:System.Diagnostics.Stopwatch.StartNew();
            // Steps run in a fixed order: membership notices, file panels, toolbar, plan panels,
            // then the managed desktop. The managed desktop is skipped while a file drag is
            // active, and its errors go to FailManagedDesktop.
            RefreshMembershipNotices();
            if(probe!=null){probe("render-membership-save",probeWatch.ElapsedMilliseconds);probeWatch.Restart();}
            foreach(FilesPanel p in Panels.OfType<FilesPanel>())p.Render();
            if(probe!=null){probe("render-file-panels",probeWatch.ElapsedMilliseconds);probeWatch.Restart();}
            if(toolbar!=null)toolbar.Refresh();
            foreach(TasksPanel p in Panels.OfType<TasksPanel>()) p.Render();
            if(probe!=null){probe("render-toolbar",probeWatch.ElapsedMilliseconds);}
            if(managedDesktop!=null&&!FileDragActive){try{managedDesktop.Refresh(false,false);}catch(Exception e){FailManagedDesktop(e);}}
        }
        public void SetMode(bool automatic)
        {
            // Live collecting is switched off, and the mode is saved before the rescan.
            State.Automatic=automatic; State.LiveCollect=false; Save(); Scan(); RefreshCollectionHints();
        }
        public void CollectAutomaticExisting()
        {
            // Automatic tidying waits while startup recovery is blocked.
            if(startupRecoveryBlocked)
            {
                ReportOperationStatus("部分文件尚未恢复，已暂缓本次自动整理。请通过一键恢复丢失文件核对。");
                return;
            }
            if(InPlaceMode)
            {
                Scan();
                CollectPaths(Entries.Where(VirtualStartupEligible).Select(e=>e.Path).ToArray(),false);
                return;
            }
            // The flag is set only for this scan and reset even if the scan throws.
            collectingStartupScan=true; try{Scan();}finally{collectingStartupScan=false;}
            // Files are always candidates, but directories only once they are stored.
            string[] ordinary=Entries.Where(e=>(!e.Directory||Store.Find(e.Path)!=null)&&StartupEligible(e)).Select(e=>e.Path).ToArray();
            if(State.Automatic)foreach(Entry entry in Entries.Where(e=>e.Directory&&StartupRulesEligible(e)))
            {
                DirectoryProbe probe;
                if(Store.Find(entry.Path)==null)
                {
                    // An unstored directory gets a new check when none exists or the last one
                    // finished. The pending check is then tracked for startup.
                    if(!directoryChecks.TryGetValue(entry.Path,out probe)||probe.Ready){QueueDirectoryCheck(entry.Path);probe=directoryChecks[entry.Path];}
                    startupDirectoryChecks[entry.Path]=probe;
                }
                else if(directoryChecks.TryGetValue(entry.Path,out probe)&&!probe.Ready)
                {
                    // Stored directories are tracked only while an earlier check is still pending.
                    startupDirectoryChecks[entry.Path]=probe;
                }
            }
            if(ordinary.Length>0)CollectPaths(ordinary,false);
            RefreshCollectionHints();
        }
    }
}
