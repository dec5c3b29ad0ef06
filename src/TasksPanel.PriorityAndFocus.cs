/*
 * Builds the task panel's per-task dialogs and menus: a due-time, reminder and repeat editor, a
 * linked-files dialog with a picker, a priority popup and context menu, drag-in capture that turns
 * dropped files into a new task, and focus-plan start and countdown controls. Most edits here go
 * through CommitTaskChange, which takes a do action and an undo action. After such a change, most
 * handlers clear renderedSignature and call Render so the panel redraws. The files dialog stores
 * its render action in taskFilesRender, keyed by window, so that later refreshes reach the right
 * dialog.
 */
using System;
using System.Collections.Generic; using System.IO; using System.Linq;
using System.Windows; using System.Windows.Media;
using System.Windows.Controls;
using Brushes=System.Windows.Media.Brushes; using Color=System.Windows.Media.Color;
using Directory=System.IO.Directory; using Path=System.IO.Path; using Thickness=System.Windows.Thickness;
namespace Norvetra{public partial class TasksPanel:PanelWindow{
/// <summary>
/// Builds the schedule dialog but does not show it. When Due is MinValue, meaning no due date, the
/// pickers default to today at 09:00.
/// </summary>
public Window CreateTaskDetailsWindow(Todo task){var win=UI.Dialog("事项时间与重复",460);var body=new StackPanel{Margin=new Thickness(22,12,22,22)};win.Content=body;body.Children.Add(UI.Text(task.Text,17));
body.Children.Add(UI.Text("截止日期",12));var day=new DatePicker{SelectedDate=task.Due==DateTime.MinValue?DateTime.Today:task.Due.Date};body.Children.Add(day);
var grid=new Grid{Margin=new Thickness(3,6,3,8)};grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(14)});grid.ColumnDefinitions.Add(new ColumnDefinition());
// The items are 0–23 and 0–59 in order, so each SelectedIndex equals the hour or minute, and save
// adds the indexes directly.
var hour=new ComboBox{ItemsSource=Enumerable.Range(0,24).Select(v=>v.ToString("00")).ToArray(),SelectedIndex=task.Due==DateTime.MinValue?9:task.Due.Hour};var minute=new ComboBox{ItemsSource=Enumerable.Range(0,60).Select(v=>v.ToString("00")).ToArray(),SelectedIndex=task.Due==DateTime.MinValue?0:task.Due.Minute};
grid.Children.Add(hour);Grid.SetColumn(minute,2);grid.Children.Add(minute);body.Children.Add(grid);
var all=new System.Windows.Controls.CheckBox{Content="全天事项 · 不弹提醒",IsChecked=task.AllDay,Margin=new Thickness(4,6,4,12)};
// Click fires only on user toggles, so the initial enabled state is set separately from
// task.AllDay.
all.Click+=(o,e)=>hour.IsEnabled=minute.IsEnabled=!(all.IsChecked==true);hour.IsEnabled=minute.IsEnabled=!task.AllDay;
// The initial index is 4 when reminders are disabled, 5 (keep the old interval) when a RemindAt
// exists, and otherwise 0. Indexes 1–3 map to 15, 30 and 60 minutes on save.
body.Children.Add(all);body.Children.Add(UI.Text("提醒",12));var remind=new ComboBox{ItemsSource=new[]{"截止时提醒","提前15分钟","提前30分钟","提前1小时","不提醒","保留原提醒间隔"},SelectedIndex=task.ReminderDisabled?4:(task.RemindAt==DateTime.MinValue?0:5),Margin=new Thickness(3,5,3,10)};body.Children.Add(remind);
body.Children.Add(UI.Text("重复",12));var repeat=new ComboBox{ItemsSource=new[]{"不重复","每天","每周"},SelectedIndex=task.Repeat=="daily"?1:(task.Repeat=="weekly"?2:0),Margin=new Thickness(3,5,3,10)};body.Children.Add(repeat);
body.Children.Add(UI.Text("提前提醒只提示；到达截止时间才标记过期。完成重复事项时生成下一期，可撤销。",11));
var status=UI.Text("",11);body.Children.Add(status);
var row=new WrapPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};
row.Children.Add(UI.Button("取消",()=>win.Close()));
// With no date chosen, save does nothing. An all-day task keeps midnight of the chosen day as its
// due time.
row.Children.Add(UI.Primary("保存",()=>{if(day.SelectedDate==null)return;DateTime due=day.SelectedDate.Value;if(all.IsChecked!=true){due=due.AddHours(hour.SelectedIndex).AddMinutes(minute.SelectedIndex);}
 // Lead time in minutes, for example index 2 gives 30. With index 5 and an old Due of 10:00 and
 // RemindAt of 09:45, this gives 15, which is reapplied to the new due time. Indexes 0 and 4 give
 // 0, and so does index 5 when there is no prior RemindAt.
 var before=remind.SelectedIndex>=1&&remind.SelectedIndex<=3?new double[]{15,30,60}[remind.SelectedIndex-1]:(remind.SelectedIndex==5&&task.RemindAt!=DateTime.MinValue?(task.Due-task.RemindAt).TotalMinutes:0);
 // A lead time of 0 passes MinValue, so no reminder time is set. Index 4 sets the disabled flag,
 // and the repeat index maps to "daily", "weekly" or "none".
 SetSchedule(task,due,before==0?DateTime.MinValue:due.AddMinutes(-before),remind.SelectedIndex==4,all.IsChecked==true,repeat.SelectedIndex==1?"daily":(repeat.SelectedIndex==2?"weekly":"none"));
 // The save-failure flag is read after SetSchedule. On failure the dialog stays open with a
 // message instead of closing.
 if(SaveFailureVisible){status.Text="未保存，原设置已保留。检查设置目录后重试。";return;}
 win.Close();}));body.Children.Add(row);
return win;}

/// <summary>
/// Lists the task's linked assets by resolving each id in AssetIds against App.State.Assets. Files
/// can be linked by dropping them on the dialog or through the picker.
/// </summary>
public Window CreateTaskFilesWindow(Todo task){var win=UI.Dialog("事项资料",560);var body=new StackPanel{Margin=new Thickness(22,12,22,22)};win.Content=body;
body.Children.Add(UI.Text(task.Text,17));body.Children.Add(UI.Text("拖入文件建立关联；点击文件名打开。实体位置变化后仍可找到。",11));
var rows=new StackPanel();body.Children.Add(new ScrollViewer{Content=rows,MaxHeight=320,MinHeight=64});
// Rebuilds all rows from a snapshot of AssetIds, so the list can change while it is being read.
Action render=()=>{rows.Children.Clear();foreach(var id in task.AssetIds.ToList()){var file=App.State.Assets.FirstOrDefault(a=>a.Id==id);
 // A lambda cannot name render inside render's own initializer, so the remove button refreshes by
 // looking up this window in taskFilesRender. An id with no matching asset still gets a remove
 // button.
 var row=new DockPanel{Margin=new Thickness(0,3,0,3)};var remove=UI.Button("移除关联",()=>{UnlinkTaskFile(task,id);renderTaskFiles(win);});DockPanel.SetDock(remove,Dock.Right);row.Children.Add(remove);
 // The open button is disabled when the stored path no longer exists. Its tooltip shows the
 // current path.
 if(file==null)row.Children.Add(UI.Text("资料记录暂不可用",12));else{var f=file;var item=UI.Button(f.DisplayName,()=>App.Open(f.Current));item.ToolTip=f.Current;item.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Left;item.IsEnabled=StorageEngine.Exists(f.Current);row.Children.Add(item);}
 rows.Children.Add(row);}if(rows.Children.Count==0)rows.Children.Add(UI.Text("暂无关联资料 · 可拖入或选择",12));};
taskFilesRender[win]=render;
// Removing the entry on close makes any later renderTaskFiles call for this window do nothing.
win.Closed+=(o,e)=>taskFilesRender.Remove(win);
// Only file drops show the Link effect. A drop links every dropped path and then redraws.
body.AllowDrop=true;body.DragOver+=(o,e)=>{e.Effects=e.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.Link:DragDropEffects.None;e.Handled=true;};body.Drop+=(o,e)=>{if(e.Data.GetDataPresent(DataFormats.FileDrop)){LinkTaskFiles(task,(string[])e.Data.GetData(DataFormats.FileDrop));render();}e.Handled=true;};
body.Children.Add(UI.Button("选择已收纳资料…",()=>PickTaskFiles(task,render)));body.Children.Add(UI.Button("完成",()=>win.Close()));render();return win;}
void renderTaskFiles(Window win){Action refresh;if(taskFilesRender.TryGetValue(win,out refresh))refresh();}

/// <summary>
/// Shows a modeless picker over at most 200 assets whose paths still exist. chosen holds Current
/// paths and starts with the ones already linked, so those are passed to LinkTaskFiles again.
/// Clearing a box only drops the path from chosen; nothing here unlinks it.
/// </summary>
void PickTaskFiles(Todo task,Action refresh){var win=UI.Dialog("选择事项资料",520);var body=new StackPanel{Margin=new Thickness(20)};win.Content=body;
 var list=new StackPanel();var chosen=new List<string>();
 foreach(var file in App.State.Assets.Where(a=>StorageEngine.Exists(a.Current)).Take(200)){var item=file;var check=new System.Windows.Controls.CheckBox{Content=item.DisplayName,IsChecked=task.AssetIds.Contains(item.Id),Margin=new Thickness(5,7,5,7),ToolTip=item.Current};
 if(check.IsChecked==true)chosen.Add(item.Current);check.Checked+=(o,e)=>chosen.Add(item.Current);check.Unchecked+=(o,e)=>chosen.Remove(item.Current);list.Children.Add(check);}
 // The picker refreshes the caller and closes only when the save did not fail; otherwise it stays
 // open.
 body.Children.Add(new ScrollViewer{Content=list,MaxHeight=300});body.Children.Add(UI.Primary("添加所选关联",()=>{LinkTaskFiles(task,chosen);if(!SaveFailureVisible){refresh();win.Close();}}));body.Children.Add(UI.Button("取消",()=>win.Close()));
 win.Show();}
internal bool PauseForSettingsRestore(){return PausePlan();}
/// <summary>
/// Drops undo and redo, leaves focus mode, and resets both timers. Clearing renderedSignature makes
/// the next Render rebuild fully.
/// </summary>
internal void ClearTaskUndo(){undoAction=redoAction=null;focusedId=null;activePlanId=null;overviewFocus=false;focusTools=false;focusTiming.ResetWatch();focusTiming.ResetCount();renderedSignature=null;}
/// <summary>
/// Even a plain read adds a PlanDetail when none matches. The new detail gets a predicted priority
/// with PriorityManual false, and FirstOrDefault returns the first entry if ids repeat.
/// </summary>
internal PlanDetail PlanInfo(Todo task){var d=App.State.PlanDetails.FirstOrDefault(v=>v.Id==task.Id);if(d==null){d=new PlanDetail(){Id=task.Id,Priority=TaskImportance.Predict(task.Text),PriorityManual=false};App.State.PlanDetails.Add(d);}return d;}
/// <summary>
/// Returns -1 for a task that is done, deleted or has no due date. It returns 2 if the task is
/// expired or urgent, 1 if due on or before today's date, and otherwise 0.
/// </summary>
internal static int UrgencyLevel(Todo task,DateTime now){if(task.Done||task.Deleted||task.Due==DateTime.MinValue)return -1;if(NaturalTime.Expired(task,now)||NaturalTime.Urgent(task,now))return 2;if(task.Due.Date<=now.Date)return 1;return 0;}
/// <summary>
/// The level is the larger of Priority and either the stored Urgency (if 0 or more) or the computed
/// one. For example, Priority 1 with Urgency -1 and a due date tomorrow gives max(1,0)=1, the
/// middle brush. Levels outside 0–2 are transparent, and each call creates a new brush.
/// </summary>
internal Brush PriorityBrush(Todo task){if(task.Done||task.Deleted)return Brushes.Transparent;var p=PlanInfo(task);var level=Math.Max(p.Priority,p.Urgency>=0?p.Urgency:UrgencyLevel(task,DateTime.Now));return level==2?new SolidColorBrush(Color.FromRgb(191,104,85)):(level==1?new SolidColorBrush(Color.FromRgb(186,145,78)):(level==0?new SolidColorBrush(Color.FromRgb(108,150,125)):Brushes.Transparent));}
internal void PriorityBubble(Todo task,FrameworkElement anchor){
 var popup=new System.Windows.Controls.Primitives.Popup{PlacementTarget=anchor,Placement=System.Windows.Controls.Primitives.PlacementMode.Left,StaysOpen=false,AllowsTransparency=true};
 var stack=new StackPanel{Margin=new System.Windows.Thickness(10)};
 // Builds an importance row and an urgency row, each with high, middle and low. Undo restores the
 // captured old value, and the popup closes only when the commit succeeds. Unlike SetPriority,
 // this path does not set PriorityManual.
 foreach(bool isUrgent in new[]{false,true}){var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};row.Children.Add(UI.Text(isUrgent?"紧急":"重要",11));foreach(int value in new[]{2,1,0}){var captured=value;var choice=Small(value==2?"高":(value==1?"中":"低"),()=>{var d=PlanInfo(task);int old=isUrgent?d.Urgency:d.Priority;bool ok=CommitTaskChange(()=>{if(isUrgent)d.Urgency=captured;else d.Priority=captured;},()=>{if(isUrgent)d.Urgency=old;else d.Priority=old;},"");if(ok){popup.IsOpen=false;renderedSignature=null;Render();}});choice.ToolTip=(isUrgent?"紧急性":"重要性")+"："+(captured==2?"高":(captured==1?"中":"低"));row.Children.Add(choice);}stack.Children.Add(row);}
 popup.Child=new Border{Background=UI.ControlSurface,CornerRadius=new System.Windows.CornerRadius(10),Child=stack,BorderBrush=UI.Muted,BorderThickness=new System.Windows.Thickness(1)};popup.IsOpen=true;}
/// <summary>
/// Marks the priority as manual, and undo restores both fields. The panel redraws whether or not
/// the commit succeeds.
/// </summary>
internal bool SetPriority(Todo task,int value){var d=PlanInfo(task);int old=d.Priority;bool oldManual=d.PriorityManual;bool ok=CommitTaskChange(()=>{d.Priority=value;d.PriorityManual=true;},()=>{d.Priority=old;d.PriorityManual=oldManual;},"重要性已更新");renderedSignature=null;Render();return ok;}
internal void AddPlanMenu(System.Windows.Controls.ContextMenu menu,Todo task){
 var priority=new System.Windows.Controls.MenuItem{Header="重要性"};
 // The menu index is the priority value, 0 to 2.
 string[] names={"普通","重要","很重要"};for(int i=0;i<names.Length;i++){int value=i;var item=new System.Windows.Controls.MenuItem{Header=names[i],IsCheckable=true,IsChecked=PlanInfo(task).Priority==value};item.Click+=(o,e)=>SetPriority(task,value);priority.Items.Add(item);}
 menu.Items.Add(priority);
 // The label string itself is stored as Domain and compared for the check mark.
 var domainMenu=new System.Windows.Controls.MenuItem{Header="工作 / 生活"};foreach(string domain in new[]{"工作","生活","工作 · 生活","未标记"}){string v=domain;var item=new System.Windows.Controls.MenuItem{Header=v,IsCheckable=true,IsChecked=PlanInfo(task).Domain==v};item.Click+=(o,e)=>{var d=PlanInfo(task);string old=d.Domain;CommitTaskChange(()=>{d.Domain=v;},()=>{d.Domain=old;},"分类已更新");renderedSignature=null;Render();};domainMenu.Items.Add(item);}menu.Items.Add(domainMenu);
 // The header reflects Pinned when the menu is built, and the click toggles it from the value at
 // click time.
 var pin=new System.Windows.Controls.MenuItem{Header=task.Pinned?"取消置顶":"置顶事项"};pin.Click+=(o,e)=>{bool old=task.Pinned;CommitTaskChange(()=>{task.Pinned=!old;},()=>{task.Pinned=old;},"置顶已更新");};menu.Items.Add(pin);
 var today=new System.Windows.Controls.MenuItem{Header=task.TodayPinned?"取消加入今天":"加入今天"};today.Click+=(o,e)=>{bool old=task.TodayPinned;CommitTaskChange(()=>{task.TodayPinned=!old;},()=>{task.TodayPinned=old;},"今日安排已更新");};menu.Items.Add(today);
 var route=new System.Windows.Controls.MenuItem{Header="路线与天气"};route.Click+=(o,e)=>ContextDetails(task);menu.Items.Add(route);
 var basis=new System.Windows.Controls.MenuItem{Header="重要与紧急的依据…"};basis.Click+=(o,e)=>PriorityDetails(task);menu.Items.Add(basis);
 var order=new System.Windows.Controls.MenuItem{Header="调整顺序"};
 // Extreme deltas stand for moving to the first and last positions; MoveTodoBy interprets them.
 foreach(var move in new[]{new{Label="移到前面",Delta=int.MinValue},new{Label="向前一项",Delta=-1},new{Label="向后一项",Delta=1},new{Label="移到最后",Delta=int.MaxValue}}){var delta=move.Delta;var item=new System.Windows.Controls.MenuItem{Header=move.Label};item.Click+=(o,e)=>MoveTodoBy(task,delta);order.Items.Add(item);}
 // Replaces TaskOrder with an empty list, and undo puts back the previous list object.
 var reset=new System.Windows.Controls.MenuItem{Header="恢复系统建议顺序"};reset.Click+=(o,e)=>{var old=App.State.TaskOrder;CommitTaskChange(()=>{App.State.TaskOrder=new List<string>();},()=>{App.State.TaskOrder=old;},"已恢复建议顺序");};order.Items.Add(reset);menu.Items.Add(order);
}
/// <summary>
/// Rounds up within each unit. For example, 61 minutes gives ceil(61/60)=2 hours, and 1441 minutes
/// gives 2 days. Anything under 1 minute but above 0 counts as imminent.
/// </summary>
public static string SoftDue(DateTime due,DateTime now){double m=(due-now).TotalMinutes;if(m<=0)return"已到提醒时间";if(m<1)return"即将到期";if(m<60)return"约 "+Math.Ceiling(m)+" 分钟后到期";if(m<1440)return"约 "+Math.Ceiling(m/60)+" 小时后到期";return"约 "+Math.Ceiling(m/1440)+" 天后到期";}
/// <summary>
/// Drag events are handled in the tunneling Preview phase and marked Handled. DragLeave restores
/// the placeholder hint.
/// </summary>
internal void BuildLightCapture(StackPanel footer){captureHint=UI.Text("支持拖入文件创建待办",10);captureHint.Margin=new Thickness(7,4,0,0);footer.Children.Add(captureHint);
quick.AllowDrop=true;footer.AllowDrop=true;
footer.PreviewDragOver+=(o,e)=>{e.Effects=e.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.Link:DragDropEffects.None;captureHint.Text="松开，用资料创建待办";e.Handled=true;};
footer.DragLeave+=(o,e)=>UpdatePlaceholder();
footer.PreviewDrop+=(o,e)=>{var paths=e.Data.GetData(DataFormats.FileDrop) as string[];if(paths!=null)BeginFilesReview(paths,false);e.Handled=true;};}
/// <summary>
/// Keeps only paths that exist, removes duplicates case-insensitively, and returns null if none
/// remain. The quick-entry text is parsed for a natural-language time.
/// </summary>
internal Todo CreateFromFiles(string[] paths,bool joinToday=false){var unique=paths.Where(StorageEngine.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();if(unique.Length==0)return null;var parsed=NaturalTime.Parse(quick.Text,DateTime.Now);
 // Empty quick text produces a title from the single file name or the file count. When parsing
 // leaves a Note, the raw text is kept and no due date is set.
 string text=String.IsNullOrWhiteSpace(quick.Text)?(unique.Length==1?"处理 "+Path.GetFileName(unique[0]):"处理这 "+unique.Length+" 份资料"):(parsed.Note!=""?quick.Text:parsed.Title);
 var added=new List<Asset>();var task=new Todo{Text=text,Due=parsed.Note!=""?DateTime.MinValue:parsed.Due,TodayPinned=joinToday||parsed.Today,AllDay=parsed.AllDay};
 // Reuses an existing stored asset when Find matches. Otherwise a new asset uses the path as both
 // original and current, and is added to state only inside the commit.
 foreach(string original in unique){var asset=App.Store.Find(original);if(asset==null){asset=new Asset{Original=original,Current=original,Directory=Directory.Exists(original),Stage="desktop"};added.Add(asset);}task.AssetIds.Add(asset.Id);}
 // Undo removes the task and only those newly added assets that no other task still references. A
 // failed commit returns null.
 if(!CommitTaskChange(()=>{App.State.Tasks.Add(task);foreach(var a in added)App.State.Assets.Add(a);},()=>{App.State.Tasks.Remove(task);foreach(var a in added){if(!App.State.Tasks.Any(t=>t.AssetIds.Contains(a.Id)))App.State.Assets.Remove(a);}},"已创建待办 · 原资料保持原位"))return null;
 App.TrackUsage("task_created");
 quick.Clear();FocusTask(task);if(joinToday){App.State.TaskDomainFilter="全部";Filter="今天";}return task;}
/// <summary>
/// The current plan must pause first. When switching to a different plan, task tools must also be
/// released, and either failure aborts the start. Timers and focus flags are reset before the panel
/// opens and enters overview focus.
/// </summary>
internal void StartPlan(Todo task){if(task.Done||task.Deleted)return;if(!PausePlan())return;if(activePlanId!=null&&activePlanId!=task.Id&&!App.ReleaseTaskTools())return;App.TrackUsage("task_started");activePlanId=task.Id;focusTiming.ResetWatch();focusTiming.ResetCount();focusTools=false;planTime=null;focusCountdown=false;focusSettings=false;EnsureOpen();EnterOverviewFocus();App.ServeTask(task);renderedSignature=null;Render();}
/// <summary>
/// Truncates to whole seconds and clamps negatives to zero. For example, 125.7 gives "02:05", and
/// 6000 gives "100:00".
/// </summary>
internal static string FocusFormat(double seconds){seconds=Math.Max(0,seconds);int total=(int)seconds;return (total/60).ToString("00")+":"+(total%60).ToString("00");}
/// <summary>
/// Test hook: assigning a timing object swaps the session, shows the focus tools and forces a full
/// redraw.
/// </summary>
internal TimingSession TestFocusTiming{get{return focusTiming;}set{focusTiming=value;focusTools=true;renderedSignature=null;Render();}}
internal TextBlock TestFocusReadout{get{return planTime;}}
/// <summary>
/// Rejects NaN, infinite, below 0.1 or above 1440 minutes. The countdown is set in seconds, so 25
/// minutes gives 1500. The stopwatch is started only if it is not already running, since
/// ToggleWatch would otherwise stop it.
/// </summary>
internal bool StartFocusCountdown(double minutes){if(double.IsNaN(minutes)||double.IsInfinity(minutes)||minutes<.1||minutes>1440)return false;focusTools=true;focusCountdown=true;focusSettings=false;focusTiming.StartCount(minutes*60);App.TrackUsage("timer_started");if(!focusTiming.WatchRunning)focusTiming.ToggleWatch();renderedSignature=null;Render();return true;}}}
