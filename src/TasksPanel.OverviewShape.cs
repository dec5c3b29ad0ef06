/*
 * Runs the task panel's overview mode: whether it is collapsed or expanded, plan peek versus
 * focus, window sizing, edge resizing, and a grid of partition shortcut buttons. The state setters
 * feed SetOverviewExpanded, which re-renders the panel. SyncOverviewPresentation shows or hides
 * the parts for the current mode, then rebuilds the partition strip and reshapes the window.
 * ApplyOverviewShape and RememberOverview share a set of Place height slots, one per mode, and
 * pick the slot with the same branch order. The overviewChanging and overviewResizing flags stop
 * programmatic sizing from being saved back as user sizing, or from fighting a drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Norvetra {
    public partial class TasksPanel : PanelWindow {
        /// <summary>
        /// A request to collapse is turned into expanded focus while an active plan still exists
        /// that is neither done nor deleted, unless capture review is open. On a real collapse the
        /// measured floor is cleared, and the base height is reset from MinHeight minus the 24 px
        /// margin.
        /// </summary>
        internal void SetOverviewExpanded(bool expanded){if(!overviewReady)return; if(!expanded && !captureReviewOpen && activePlanId!=null && App.State.Tasks.Any(t=>t.Id==activePlanId&&!t.Done&&!t.Deleted)){overviewFocus=true;overviewPlanPeek=false;expanded=true;} bool changed=overviewExpanded!=expanded; overviewExpanded=expanded;Place.Folded=false;if(changed){renderedSignature=null;if(!expanded)overviewMeasuredFloor=0;} Render(); if(changed&&!expanded&&!captureReviewOpen){Place.OverviewBaseHeight=Math.Max(1,MinHeight-24);Height=Math.Min(App.PanelArea(this).Height+24,MinHeight);ApplyOverviewContentLayout();}}
        internal void EnterOverviewFocus(){if(!overviewReady)return;overviewPlanPeek=false;overviewComposeOpen=false;overviewFocus=true;overviewFocusAutoFit=true;SetOverviewExpanded(true);}
        internal void OpenOverviewPlan(){if(!overviewReady)return;CloseFocusAttachments();overviewPlanPeek=activePlanId!=null;overviewFocus=false;SetOverviewExpanded(true);}
        internal bool ToggleOverview(){if(!overviewReady)return false;if(overviewExpanded){CloseOverviewCompanion(true);SetOverviewExpanded(false);}else SetOverviewExpanded(true);return true;}
        /// <summary>
        /// Falls back to the base fold only when the overview is not ready, since that is the only
        /// case where ToggleOverview returns false.
        /// </summary>
        public override void ToggleFold(){if(!ToggleOverview())base.ToggleFold();}
        /// <summary>
        /// overviewChanging blocks re-entry and stops RememberOverview from saving these
        /// programmatic sizes. The floor never exceeds the area height minus 24, but is at least
        /// 214. The height cap is the distance from Top to the area bottom plus 12, never below
        /// MinHeight. For example, with bottom 1000, Top 700 and MinHeight 450, the cap is 450, not
        /// 312.
        /// </summary>
        internal void ApplyOverviewShape(){if(!overviewReady||overviewChanging||overviewResizing)return;overviewChanging=true;try{Place.Folded=false;double b=OverviewMaterial.N("ResizeBand");MinWidth=OverviewMaterial.N("MinPlanWidth")+2*b;double w=Place.W+2*b;Width=Math.Max(MinWidth,Math.Min(w,OverviewMaterial.N("MaxPlanWidth")+2*b));double floor=Math.Min(OverviewMinimumHeight(),Math.Max(214,App.PanelArea(this).Height-24));MinHeight=floor+2*b;double h=!Place.AutoHeight&&(Place.OverviewManualSize||captureReviewOpen||OverviewFocused||VisibleTasks.Any())?captureReviewOpen?Math.Max(floor,Place.OverviewCreateHeight):!overviewExpanded?Place.OverviewBaseHeight:OverviewFocused?focusTools?Place.OverviewTimerHeight:Place.OverviewFocusHeight:!VisibleTasks.Any()?Place.OverviewEmptyHeight:Place.H:floor;Rect a=App.PanelArea(this);Height=Math.Min(Math.Max(MinHeight,a.Bottom-Top+12),Math.Max(floor,h)+2*b);ClampOverview(a);ApplyOverviewChrome();ApplyOverviewMaterial();}finally{overviewChanging=false;}}
        /// <summary>
        /// A measured floor, when set, overrides every estimate. allExtra is negative with a single
        /// strip row, so one row subtracts 42 outside capture review. Trace: expanded, not focused,
        /// 5 visible tasks, 3 strip rows and the time preview shown gives 460+47+42+28 = 577. The
        /// 47 is added only once, from the third task on.
        /// </summary>
        double OverviewMinimumHeight(){ if(overviewMeasuredFloor>0)return overviewMeasuredFloor; if(captureReviewOpen)return 530+Math.Max(0,PartitionColumnsCount()-2)*42+(timePreview.Visibility==Visibility.Visible?28:0)+(SaveFailureVisible?64:0); int allExtra=PartitionColumnsCount()-2; bool any=VisibleTasks.Any(); double tasks=overviewExpanded?OverviewFocused?Math.Max(420,OverviewMaterial.N("FocusHeight")+84):any?460+Math.Min(1,Math.Max(0,VisibleTasks.Count-2))*47:320:any?430:330; bool contents=!overviewExpanded || !OverviewFocused;
double planControls=contents?(timePreview.Visibility==Visibility.Visible?28:0)+(SaveFailureVisible?64:0):0;
return Math.Max(214,tasks+allExtra*42+planControls);}
        /// <summary>
        /// Disabling focus auto-fit and stopping the hover and leave timers keeps them from
        /// resizing or closing the panel mid-drag.
        /// </summary>
        internal void BeginOverviewResize(){overviewFocusAutoFit=false;overviewResizing=true;if(overviewHover!=null)overviewHover.Stop();if(overviewLeave!=null)overviewLeave.Stop();}
        /// <summary>
        /// Geometry is saved before overviewResizing is cleared, because RememberOverview runs
        /// regardless of that flag. The preserve flag is reset in finally, so a throwing Render
        /// cannot leave it set.
        /// </summary>
        internal void EndOverviewResize(){ if(!overviewReady)return; RememberOverview(); overviewResizing=false; renderedSignature=null; overviewPreserveFocusResize=true; try{Render();} finally{overviewPreserveFocusResize=false;}}
        /// <summary>
        /// Edge letters L/R/T/B pick which sides move. Left and top drags shift the origin so the
        /// opposite side stays put. A locked layout swallows the drag. fits(t) tests the rectangle
        /// interpolated a fraction t toward the target, inset 12 px. It must stay inside the panel
        /// area and must not enlarge its overlap with any other visible panel except the toolbar;
        /// existing overlap is tolerated. If the full move fails, 20 bisection steps find the
        /// largest passing fraction. For example, a 100 px drag toward a neighbour 40 px away lands
        /// near 0.4. A result of 0 applies nothing.
        /// </summary>
        internal bool TryOverviewResize(string edge,double dx,double dy){if(!overviewReady)return false;if(App.State.Locked)return true;bool ours=!overviewResizing;if(ours)BeginOverviewResize();double x=Left,y=Top,w=Width,h=Height,nw=edge.Contains("L")||edge.Contains("R")?Math.Max(MinWidth,Math.Min(OverviewMaterial.N("MaxPlanWidth")+24,w+(edge.Contains("L")?-dx:dx))):w,nh=edge.Contains("T")||edge.Contains("B")?Math.Max(MinHeight,Math.Min(App.PanelArea(this).Height+24,h+(edge.Contains("T")?-dy:dy))):h,nx=edge.Contains("L")?x+w-nw:x,ny=edge.Contains("T")?y+h-nh:y,sx=0,sy=0;Rect area=App.PanelArea(this),original=new Rect(x+12,y+12,w-24,h-24);Rect[] obstacles=App.Panels.Where(p=>p!=this&&p.Place.Visible&&p.IsVisible&&p.Key!="toolbar").Select(DesktopApp.CardBounds).ToArray();Func<double,bool> fits=t=>{Rect rr=new Rect(x+(nx-x)*t+12,y+(ny-y)*t+12,w+(nw-w)*t-24,h+(nh-h)*t-24);if(!area.Contains(rr))return false;foreach(Rect ob in obstacles){Rect oi=Rect.Intersect(original,ob),ni=Rect.Intersect(rr,ob);double oa=oi.IsEmpty?0:oi.Width*oi.Height;double na=ni.IsEmpty?0:ni.Width*ni.Height;if(na>oa+.01)return false;}return true;};double scale=1;if(!fits(1)){double lo=0,hi=1;for(int i=0;i<20;i++){double mid=(lo+hi)/2;if(fits(mid))lo=mid;else hi=mid;}scale=lo;}if(scale>0){Left=x+(nx-x)*scale;Top=y+(ny-y)*scale;Width=w+(nw-w)*scale;Height=h+(nh-h)*scale;Place.AutoHeight=false;Place.OverviewManualSize=true;RememberOverview();}if(ours)EndOverviewResize();return true;}
        /// <summary>
        /// While ApplyOverviewShape is running, nothing is saved. Width is stored as at least 320.
        /// The height goes into the slot for the current mode: capture review, collapsed, focus
        /// with tools (timer), focus, empty list, or the normal plan height.
        /// </summary>
        internal bool RememberOverview(){if(!overviewReady||overviewChanging)return overviewReady;Place.X=Place.FoldX=Left;Place.Y=Place.FoldY=Top;Place.W=Place.FoldW=Math.Max(320,Width-24);double h=Math.Max(1,Height-24);if(captureReviewOpen)Place.OverviewCreateHeight=h;else if(!overviewExpanded)Place.OverviewBaseHeight=h;else if(OverviewFocused){ if(focusTools)Place.OverviewTimerHeight=h;else Place.OverviewFocusHeight=h;}else if(!OverviewFocused){if(!VisibleTasks.Any())Place.OverviewEmptyHeight=h;else Place.H=h;} return true;}
        /// <summary>
        /// The 24 px margin is excluded, so the strip uses 3 columns only when the inner width is
        /// at least 340.
        /// </summary>
        int OverviewShortcutColumns(){return Width-24<340?2:3;}
        /// <summary>
        /// Gives the strip's row count, at least 1. For example, 7 groups in 3 columns need
        /// ceil(7/3) = 3 rows.
        /// </summary>
        int PartitionColumnsCount(){return Math.Max(1,(int)Math.Ceiling(App.AllGroups.Count()/(double)OverviewShortcutColumns()));}
        /// <summary>
        /// A stale activePlanId is cleared first, so the focus checks below never point at a
        /// finished or deleted task.
        /// </summary>
        void SyncOverviewPresentation(){if(!overviewReady)return;if(activePlanId!=null&&!App.State.Tasks.Any(t=>t.Id==activePlanId&&!t.Done&&!t.Deleted))activePlanId=null; bool focusContents=OverviewFocused&&!captureReviewOpen; focusActionHost.Visibility=!overviewExpanded||!focusContents||focusTools?Visibility.Collapsed:Visibility.Visible;
// The title is chosen by priority: capture review (create or edit depending on editingTask), then
// expanded focus, then the filter's plan title, then the collapsed title.
TitleText.Text=captureReviewOpen?(editingTask==null?"创建待办":"编辑待办"):overviewExpanded?focusContents?"正在做":filter=="今天"?"今天的计划":filter+"计划":"由我"; overviewTitle.Text=TitleText.Text; overviewPin.Visibility=Visibility.Visible; overviewPin.Background=Place.OverviewPinned?OverviewVisual.BlueSurface:Brushes.Transparent; overviewSwitch.Visibility=focusContents?Visibility.Visible:Visibility.Collapsed; overviewSwitch.Content=OverviewVisual.Label("focus","计划",11);
// The filter button's content is rebuilt on every sync so its label follows the current filter.
filterButton.Visibility=captureReviewOpen||focusContents?Visibility.Collapsed:Visibility.Visible; var filterContent=new StackPanel{Orientation=Orientation.Horizontal};var label=UI.Text(filter,11); label.Margin=new Thickness(0,0,4,0); filterContent.Children.Add(label);filterContent.Children.Add(WidgetIcons.Make("down",12));filterButton.Content=filterContent;
// Header buttons are matched by their string content, so the match depends on the exact label
// text.
foreach(Button b in Header.Children.OfType<Button>().Where(x=>Convert.ToString(x.Content)=="搜文件"))b.Visibility=Visibility.Collapsed;
// The drop entry grows by the same 28 and 64 px that OverviewMinimumHeight adds for the time
// preview and the save-failure notice.
bool empty=!VisibleTasks.Any(); overviewComposer.Visibility=captureReviewOpen||(overviewExpanded&&focusContents)?Visibility.Collapsed:Visibility.Visible; overviewDropEntry.Visibility=overviewComposer.Visibility; overviewDropEntry.Height=76+(timePreview.Visibility==Visibility.Visible?28:0)+(SaveFailureVisible?64:0);overviewDropEntry.Margin=captureReviewOpen?new Thickness(0,6,0,6):new Thickness(0,10,0,12); captureReview.Visibility=captureReviewOpen?Visibility.Visible:Visibility.Collapsed;RefreshCaptureReview();overviewDropSubtitle.Visibility=Visibility.Visible;
// In focus mode every plan row is hidden except the one whose string Tag equals activePlanId.
overviewSummary.Visibility=captureReviewOpen||overviewExpanded?Visibility.Collapsed:Visibility.Visible;overviewSummary.Margin=new Thickness(0,10,0,0);rows.Visibility=!captureReviewOpen&&overviewExpanded?Visibility.Visible:Visibility.Collapsed;rows.Margin=new Thickness(0,overviewExpanded&&!empty?10:0,0,0); foreach(FrameworkElement row in rows.Children)row.Visibility=focusContents&&(string)row.Tag!=activePlanId?Visibility.Collapsed:Visibility.Visible;
RefreshCompactTasks();
UpdateOverviewStatus();
// The strip is drawn before shaping because ApplyOverviewShape depends on its row count and on the
// visibilities set above.
DrawPartitionStrip();ApplyOverviewShape();ApplyOverviewContentLayout();QueueOverviewLayout();}
        /// <summary>
        /// Clicking focuses the task and opens plan peek. The first entry is large and bold without
        /// a date; later entries show a suffix such as "  3/7 14:30" or "全天". Tasks due today use
        /// the today label, and a MinValue due date shows none. The tooltip keeps the full text,
        /// since the label is trimmed with an ellipsis.
        /// </summary>
        FrameworkElement SummaryTask(Todo task,string prefix,bool first){var b=Small(prefix+task.Text,()=>{FocusTask(task);OpenOverviewPlan();});b.HorizontalContentAlignment=HorizontalAlignment.Left;b.Background=Brushes.Transparent;b.Padding=new Thickness(0);b.Margin=new Thickness(0,first?0:7,0,0);string when=task.Due==DateTime.MinValue?"":"  "+(task.Due.Date==DateTime.Today?"今天 ":task.Due.ToString("M/d "))+(task.AllDay?"全天":task.Due.ToString("HH:mm"));var text=UI.Text((prefix+task.Text)+(first?"":when),first?15:12);text.Margin=new Thickness(0);text.FontWeight=first?FontWeights.SemiBold:FontWeights.Normal;text.Foreground=OverviewMaterial.B(first?"Ink":"Muted");text.TextWrapping=TextWrapping.NoWrap;text.TextTrimming=TextTrimming.CharacterEllipsis;b.Content=text;b.ToolTip=task.Text;return b;}
        /// <summary>
        /// Rebuilding is skipped during a file drag or while a drop partition is opening, so live
        /// buttons keep their drag handlers. The order is the saved order, limited to existing
        /// groups with duplicates removed, followed by new groups. The signature covers the column
        /// count, ids and names, so a rename or reflow forces a rebuild.
        /// </summary>
        void DrawPartitionStrip(){ if(openingDropPartition||App.FileDragActive)return; if(!overviewReady)return;var groups=App.AllGroups.ToList();var saved=App.State.PlanPartitionOrder.Where(groups.Contains).Distinct().ToList();partitionOrder.Clear();partitionOrder.AddRange(saved.Concat(groups.Where(g=>!saved.Contains(g))));int columns=OverviewShortcutColumns();string signature=columns+"|"+string.Join("|",partitionOrder.Select(g=>g+":"+App.GroupName(g)));
// The panel timer redraws the shortcut twice a second. A stable membership
// must preserve the live buttons or dragging a partition into a slot never
// reaches Drop before the source button is disposed.
if(signature==partitionSignature){RefreshPartitionSelection();return;}
// Each grid row is fixed at 42 px, which matches the per-row increment in OverviewMinimumHeight.
partitionSignature=signature;partitionStrip.Children.Clear();partitionStrip.ColumnDefinitions.Clear();partitionStrip.RowDefinitions.Clear();for(int c=0;c<columns;c++)partitionStrip.ColumnDefinitions.Add(new ColumnDefinition());for(int r=0;r<PartitionColumnsCount();r++)partitionStrip.RowDefinitions.Add(new RowDefinition{Height=new GridLength(42)});
{int i=0;foreach(string group in partitionOrder){string value=group;bool chosen=companions.Any(p=>p.Key=="group:"+value&&p.PlanContentsOpen);var b=Small("",()=>SelectOverviewPartition(value));b.Height=36;b.HorizontalContentAlignment=HorizontalAlignment.Stretch;b.VerticalAlignment=VerticalAlignment.Top;b.Padding=new Thickness(12,8,12,8);b.Margin=new Thickness(i%columns==0?0:3,0,i%columns==columns-1?0:3,0);b.Background=OverviewMaterial.B(chosen?"SelectedSurface":"ControlSurface");b.BorderBrush=chosen?OverviewVisual.Blue:Brushes.Transparent;b.BorderThickness=new Thickness(0);var row=new Grid{Height=20};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(18)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(8)});row.ColumnDefinitions.Add(new ColumnDefinition());var icon=OverviewVisual.Icon("folder",18,chosen?OverviewVisual.Blue:OverviewVisual.Navy);icon.Margin=new Thickness(0);row.Children.Add(icon);var label=new TextBlock{Text=App.GroupName(value),FontFamily=(FontFamily)OverviewMaterial.Tokens["Font"],FontSize=12,Foreground=chosen?OverviewVisual.Blue:OverviewVisual.Navy,VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.NoWrap,TextTrimming=TextTrimming.CharacterEllipsis};Grid.SetColumn(label,2);row.Children.Add(label);b.Content=row;b.ToolTip=App.GroupName(value);b.Tag=value;b.ContextMenu=App.CreatePartitionHoverMenu();b.MouseEnter+=(s,e)=>{ if(App.State.HoverExpandPartitions)App.OpenHoverPartition(App.Panels.OfType<FilesPanel>().FirstOrDefault(f=>f.Key=="group:"+value),b,this); };b.MouseMove+=(s,e)=>{ if(e.LeftButton!=MouseButtonState.Pressed&&App.State.HoverExpandPartitions)App.OpenHoverPartition(App.Panels.OfType<FilesPanel>().FirstOrDefault(f=>f.Key=="group:"+value),b,this); };
// A file dragged over a button opens that partition's drop target once and relabels the button as
// a drop hint. DragLeave is ignored while the pointer is still inside the button's bounds, since
// leaving for a child element raises it too.
b.AllowDrop=true; b.DragOver+=(s,e)=>{if(FilesPanel.FileDropEffect(e)!=DragDropEffects.None){overviewLeave.Stop();if(!companions.Any(p=>p.Key==("group:"+value)&&p.PlanContentsOpen))OpenDropPartition(value);b.ToolTip="放入分区："+App.GroupName(value)+" · 任务关联保留";b.Background=OverviewMaterial.B("SelectedSurface");label.Text="放入："+App.GroupName(value);}e.Handled=true;};b.DragLeave+=(s,e)=>{Point p=e.GetPosition(b);if(p.X>=0&&p.Y>=0&&p.X<b.ActualWidth&&p.Y<b.ActualHeight)return;label.Text=App.GroupName(value);CancelDropPartition(value);b.Background=OverviewMaterial.B(companions.Any(q=>q.Key==("group:"+value)&&q.PlanContentsOpen)?"SelectedSurface":"ControlSurface");b.ToolTip=App.GroupName(value);};
// The background reverts using the selection state captured when the button was built. The strip
// is then redrawn; with an unchanged signature that only refreshes the selection.
b.Drop+=(s,e)=>{ if(FilesPanel.FileDropEffect(e)!=DragDropEffects.None){var ps=e.Data.GetData(DataFormats.FileDrop) as string[];if(ps!=null)App.DropIntoPartition(ps,value);e.Effects=FilesPanel.FileDropEffect(e);}label.Text=App.GroupName(value);b.Background=OverviewMaterial.B(chosen?"SelectedSurface":"ControlSurface");e.Handled=true;DrawPartitionStrip();};
// Buttons fill rows left to right. For example, with 3 columns, i = 4 goes to row 1, column 1.
Grid.SetColumn(b,i%columns);Grid.SetRow(b,i/columns);partitionStrip.Children.Add(b);i++;}movingPartition=null;}}
        /// <summary>
        /// Buttons whose background already matches are skipped. The icon is replaced at child
        /// index 0, which relies on the icon being the grid's first child as DrawPartitionStrip
        /// builds it.
        /// </summary>
        private void RefreshPartitionSelection(){foreach(Button button in partitionStrip.Children.OfType<Button>()){bool chosen=companions.Any(p=>p.Key=="group:"+(string)button.Tag&&p.PlanContentsOpen);Brush wanted=OverviewMaterial.B(chosen?"SelectedSurface":"ControlSurface");if(Equals(button.Background,wanted))continue;button.Background=OverviewMaterial.B(chosen?"SelectedSurface":"ControlSurface");button.BorderBrush=chosen?OverviewVisual.Blue:Brushes.Transparent;var grid=button.Content as Grid;if(grid==null)continue;foreach(TextBlock text in grid.Children.OfType<TextBlock>())text.Foreground=chosen?OverviewVisual.Blue:OverviewVisual.Navy;var icon=OverviewVisual.Icon("folder",18,chosen?OverviewVisual.Blue:OverviewVisual.Navy);icon.Margin=new Thickness(0);grid.Children.RemoveAt(0);grid.Children.Insert(0,icon);}}
        /// <summary>
        /// The presentation-source check guards PointFromScreen, which fails for a window not
        /// connected to a presentation source.
        /// </summary>
        private void PollOverviewPointer(){if(!overviewReady||!IsVisible)return;Point p;if(!App.TryReadDesktopPointer(out p)||PresentationSource.FromVisual(this)==null)return;if(!OverviewPointerInside()){TryOverviewLeave();return;}if(!overviewExpanded&&!App.PartitionHoverHolds(this))TryOverviewHover(PointFromScreen(p));
            // Hover-expansion is suppressed during resizes, drags and left-button presses. Only
            // the first button under the pointer opens its files panel.
            if(!App.State.HoverExpandPartitions||overviewResizing||App.IsDragging||App.FileDragActive||Mouse.LeftButton==MouseButtonState.Pressed)return;foreach(Button entry in partitionStrip.Children.OfType<Button>())if(App.PointerHits(entry,p)){App.OpenHoverPartition(App.Panels.OfType<FilesPanel>().FirstOrDefault(c=>c.Key=="group:"+(string)entry.Tag),entry,this);break;}}
    }
}
