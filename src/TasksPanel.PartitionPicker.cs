/*
 * Two nested helpers of TasksPanel hold the state of picking files. PartitionPicker draws a
 * filtered checkbox list of file paths and gathers the ticked ones in a set that its checkbox
 * handlers, ChooseFromComputer and Confirm all share. Confirm then either links that set to an
 * existing task or merges it into the capture review's file list, after checking that the task or
 * the draft has not changed. TaskEditContext keeps an edited task's draft values beside its
 * original values and widgets, and offers a level menu, time popups, and an asset chooser that
 * turns unknown desktop files into pending reference-only assets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Win32;
using WF=System.Windows.Forms;

namespace Norvetra {
    public partial class TasksPanel : PanelWindow {
        /// <summary>
        /// Every field is public and set by the code that opens the picker; GroupChanged and
        /// SearchChanged redraw through the render delegate, not by calling Render directly.
        /// </summary>
        sealed class PartitionPicker {
            /// <summary>
            /// Compared with owner.captureDraftRevision in Confirm when there is no task, so a
            /// draft edited after opening is not overwritten.
            /// </summary>
            public long revision;
            public Window win;
            public string[] groupKeys;
            public ComboBox groups;
            public TextBox search;
            public StackPanel rows;
            public HashSet<string> selected;
            public List<string> paths;
            public TextBlock feedback;
            public Action render;
            public TasksPanel owner;
            public Todo task;
            public void Render(){
                rows.Children.Clear();
                // Combo index 0 means no group filter, so the keys sit one place lower: index 2
                // reads groupKeys[1].
                var group=groups.SelectedIndex>0 ? groupKeys[groups.SelectedIndex-1]:null;
                // Matches on file name only, ignoring case; an empty search box matches every path
                // because IndexOf of an empty string returns 0.
                foreach(var path in paths.Where(p=>Path.GetFileName(p).IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0)){
                    if(group!=null&&!owner.App.InGroup(new Entry{Path=path,Name=Path.GetFileName(path),Directory=Directory.Exists(path)},group))continue;var value=path;
                    // A path counts as already linked when its asset's Id is in task.AssetIds, or,
                    // without a task, when reviewFiles already holds it. Such boxes are checked
                    // and disabled. IsChecked is set in the initializer before the handlers are
                    // attached, so a redraw never re-adds paths to selected.
                    var a=owner.App.State.Assets.FirstOrDefault(x=>string.Equals(x.Current,path,StringComparison.OrdinalIgnoreCase));bool exists=(task!=null&&a!=null&&task.AssetIds.Contains(a.Id))||(task==null&&owner.reviewFiles.Contains(path,StringComparer.OrdinalIgnoreCase));var cb=new CheckBox{Content=Path.GetFileName(path)+(exists?" · 已关联":""),IsChecked=exists||selected.Contains(path),IsEnabled=!exists,Margin=new Thickness(4,8,4,8),ToolTip=path};cb.Checked+=(_,__)=>{selected.Add(value);feedback.Text="已选择 "+selected.Count+" 份资料";};cb.Unchecked+=(_,__)=>{selected.Remove(value);feedback.Text="已选择 "+selected.Count+" 份资料";};rows.Children.Add(cb);
                }
                // Placeholder row so an empty filter result doesn't leave a blank list.
                if(rows.Children.Count==0)rows.Children.Add(UI.Text("该分区没有匹配文件，可搜索或从电脑选择。",12));
            }
            public void GroupChanged(object sender,SelectionChangedEventArgs e){
                render();
            }
            public void SearchChanged(object sender,TextChangedEventArgs e){
                render();
            }
            public void Confirm(){
                if(task!=null){
                    // The task may have been removed while the picker was open; linking to it then
                    // would be lost.
                    if(!owner.App.State.Tasks.Contains(task)||task.Deleted){feedback.Text="任务已移除，请重新打开。";return;}
                    // When saving fails, the window stays open with the selection intact so the
                    // user can confirm again.
                    owner.LinkTaskFiles(task,selected);if(owner.SaveFailureVisible){feedback.Text="保存失败，选择已保留，请重试。";return;}
                }
                else{if(!owner.captureReviewOpen||owner.captureDraftRevision!=revision){feedback.Text="草稿已改变，请重新打开。";return;}owner.reviewFiles=owner.reviewFiles.Concat(selected).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();owner.RefreshCaptureReview();}
                // Reached only on success; every failure path above returns first.
                win.Close();
            }
            public void ChooseFromComputer(){
                if(owner.App.IsIsolated)return;
                var d=new OpenFileDialog{Multiselect=true,CheckFileExists=true,Title="选择工作文件"};
                // Picked files are added to paths once each (ignoring case) and marked selected.
                // The group and search filters are then reset so the new files are visible.
                if(d.ShowDialog(win)==true){foreach(var p in d.FileNames){if(!paths.Contains(p,StringComparer.OrdinalIgnoreCase))paths.Add(p);selected.Add(p);}groups.SelectedIndex=0;search.Text="";render();feedback.Text="已选择 "+selected.Count+" 份资料";}
            }
        }
        sealed partial class TaskEditContext {
            public PlanDetail info;
            public DateTime due;
            public DateTime deadline;
            public bool allDay;
            public int importance;
            /// <summary>
            /// assets holds asset Ids; pending holds Asset objects not yet in State.Assets, and it
            /// is searched together with them.
            /// </summary>
            public List<string> assets;
            public List<Asset> pending;
            public string original;
            public string originalLocation;
            public DateTime oldDue;
            public DateTime oldDeadline;
            public int oldPriority;
            public bool oldAllDay;
            public bool oldManual;
            public List<string> originalAssets;
            public TextBox title;
            public Button level;
            public Button plan;
            public Button end;
            public TextBox location;
            public StackPanel list;
            public Action draw;
            public TextBlock failure;
            public TasksPanel owner;
            public Todo task;
            public void ShowLevelMenu(){
                // v copies i because a for-loop variable is shared across iterations; without it
                // every item would set importance to 3.
                var menu=new ContextMenu();for(int i=0;i<3;i++){int v=i;var item=new MenuItem{Header=new[]{"普通","重要","很重要"}[i]};item.Click+=(_,__)=>{importance=v;level.Content=(string)item.Header;};menu.Items.Add(item);}level.ContextMenu=menu;menu.PlacementTarget=level;menu.IsOpen=true;
            }
            public void PickPlan(){
                // DateTime.MinValue means the time was cleared and shows "暂不设置". Choosing a plan
                // time also turns allDay off.
                owner.DraftTimePopup=TimePopup(plan,due,d=>{due=d;allDay=false;plan.Content=d==DateTime.MinValue?"暂不设置":d.ToString("M/d HH:mm");},null,"提醒时间");
            }
            public void PickDeadline(){
                // Same as PickPlan, but it leaves allDay untouched.
                owner.DraftTimePopup=TimePopup(end,deadline,d=>{deadline=d;end.Content=d==DateTime.MinValue?"暂不设置":d.ToString("M/d HH:mm");},null,"提醒时间");
            }
            public void DrawAssets(){
                list.Children.Clear();
                // Ids whose asset can't be found in either list are skipped but stay in assets.
                foreach(var id in assets.ToList()){
                    var a=owner.App.State.Assets.Concat(pending).FirstOrDefault(x=>x.Id==id);
                    if(a==null)continue;
                    var row=new DockPanel();
                    // Removing an Id rebuilds the whole list through draw.
                    var remove=WidgetIcons.Control("close","取消关联",()=>{assets.Remove(id);draw();});
                    DockPanel.SetDock(remove,Dock.Right);
                    row.Children.Add(remove);
                    row.Children.Add(UI.Text(a.DisplayName,11));
                    list.Children.Add(row);
                }
            }
            public void ChooseAssets(){
                var picker=UI.Dialog("选择分区资料",360);
                var rows=new StackPanel();
                var selections=new Dictionary<string,CheckBox>();
                // Pending is matched by Current path ignoring case, so opening the chooser again
                // doesn't duplicate pending assets.
                foreach(var entry in owner.App.Entries.Where(e=>!e.Directory)){
                    if(!owner.App.State.Assets.Concat(pending).Any(a=>string.Equals(a.Current,entry.Path,StringComparison.OrdinalIgnoreCase)))
                        pending.Add(new Asset{Original=entry.Path,Current=entry.Path,Stage="desktop",ReferenceOnly=true});
                }
                foreach(var group in owner.App.AllGroups){
                    var e=new Expander{Header=owner.App.GroupName(group),IsExpanded=true};var g=new StackPanel();
                    foreach(var a in owner.App.OrderedAssets(owner.App.State.Assets.Concat(pending).Where(a=>!a.Directory&&owner.App.InGroup(new Entry{Path=a.Current,Name=Path.GetFileName(a.Current),Directory=a.Directory},group)),group)){
                        // An asset in several groups appears only under the first group, because
                        // checkboxes are keyed by Id.
                        if(selections.ContainsKey(a.Id))continue;
                        var cb=new CheckBox{Content=a.DisplayName,IsChecked=assets.Contains(a.Id),Margin=new Thickness(0,4,0,4)};
                        selections[a.Id]=cb;
                        g.Children.Add(cb);
                    }
                    e.Content=g;rows.Children.Add(e);
                }
                var add=UI.Primary("确认选择",()=>{
                    // Keeps Ids the dialog never showed, so hidden links survive. Example: assets
                    // [A,X], dialog shows A and B, user unchecks A and checks B → [B,X].
                    assets=selections.Where(x=>x.Value.IsChecked==true).Select(x=>x.Key).Concat(assets.Where(id=>!selections.ContainsKey(id))).Distinct().ToList();
                    draw();picker.Close();
                });
                add.Name="AttachmentConfirm";
                // The height is capped at 480 or the dialog body limit minus 36; row 0 scrolls the
                // groups and row 1 holds the button.
                var picked=new Grid{Height=Math.Min(480,((DesignedWindow)picker).BodyLimit-36),Margin=new Thickness(16)};picked.RowDefinitions.Add(new RowDefinition());picked.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
                var scroll=new ScrollViewer{Name="AttachmentChoices",Content=rows,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
                picked.Children.Add(scroll);Grid.SetRow(add,1);picked.Children.Add(add);picker.Content=picked;
                // In isolated mode the dialog is built but never shown.
                if(!owner.App.IsIsolated)picker.Show();
            }
        }
    }
}
