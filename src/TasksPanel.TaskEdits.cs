/*
 * Turns panel edits into saved changes to the shared App.State. Each edit changes the state and
 * calls App.TrySaveState. On failure it rolls back and shows an inline error; on success it keeps
 * one undo/redo pair in undoAction and redoAction. New tasks go through AddDurably, which both the
 * quick-add path and CreateTask use. Completion, deletion, grouping, file links and schedule
 * changes go through CommitTaskChange. The file also builds a dialog that mirrors a task's action
 * menu as buttons, and a date-and-time popup. BuildEntryFailure has to run before any save path,
 * because SaveFailed and ClearFailure use the fields it creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Norvetra {
  public partial class TasksPanel:PanelWindow {
    /// <summary>
    /// Builds the editor from the same menu model as the task's action menu, so each action keeps
    /// its own handler and enabled state. When the overview layout is active, the overview details
    /// window is returned instead.
    /// </summary>
    internal Window CreateTaskActionEditor(Todo task) {
      if (overviewReady) return CreateOverviewTaskDetails(task);
      var win = UI.Dialog("事项详情", 440);
      var body = new StackPanel{Margin=new Thickness(18)};
      // The scroll height follows the screen's work area minus 140, but never drops below 180, so
      // a long action list stays reachable on small screens.
      win.Content = new ScrollViewer{Content=body,
        MaxHeight=Math.Max(180,SystemParameters.WorkArea.Height-140),
        VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
      body.Children.Add(UI.Text(task.Text,16));
      var menu = BuildTaskActionModel(task);
      foreach (var item in menu.Items.OfType<MenuItem>()) AddTaskEditorAction(body,item,win);
      body.Children.Add(UI.Button("完成",()=>win.Close()));
      return win;
    }
    /// <summary>
    /// A menu item with children becomes a caption and a row of small buttons. A leaf item becomes
    /// one full-width button. Either way, a click raises the menu item's Click event, so the
    /// existing menu handler does the work.
    /// </summary>
    void AddTaskEditorAction(StackPanel body,MenuItem item,Window win) {
      if (item.Items.Count>0) {
        var row=new WrapPanel();
        foreach(var child in item.Items.OfType<MenuItem>()){var action=child;
          // Each loop pass copies the item into its own local, so each button's lambda raises its
          // own menu item and not the last one.
          var b=Small(Convert.ToString(action.Header),()=>action.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)));
          b.IsEnabled=action.IsEnabled;
          // A checked option is painted in the accent colour, so the current choice of a group,
          // such as a priority, stands out.
          if(action.IsChecked){b.Background=UI.Accent;b.Foreground=Brushes.White;}
          row.Children.Add(b);}
        body.Children.Add(UI.Text(Convert.ToString(item.Header),12));body.Children.Add(row);
      } else {
        var action=item;
        // Leaf actions close the dialog before running, while grouped options leave it open so the
        // user can keep adjusting.
        var b=UI.Button(Convert.ToString(action.Header),()=>{win.Close();action.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));});
        b.HorizontalContentAlignment=HorizontalAlignment.Left;b.IsEnabled=action.IsEnabled;body.Children.Add(b);
      }
    }
    /// <summary>
    /// Opens at once under the target and reports the picked moment through apply.
    /// DateTime.MinValue means "no time". When saved is given and returns false, the popup stays
    /// open with the picks intact and shows a retry message.
    /// </summary>
    public static Popup TimePopup(FrameworkElement target,DateTime existing,Action<DateTime> apply,
        Func<bool> saved=null,string headingLabel="提醒时间") {
      var body=new StackPanel{Margin=new Thickness(16),Width=256};
      var heading=UI.Text(headingLabel,14);heading.FontWeight=FontWeights.SemiBold;
      body.Children.Add(heading);
      body.Children.Add(UI.Text("日期",11));
      // With no existing time, the picker starts at today 09:00. Otherwise the date, hour and
      // minute come from existing.
      var date=new DatePicker{SelectedDate=existing==DateTime.MinValue?DateTime.Today:existing.Date};
      body.Children.Add(date);
      var quickDates=new WrapPanel();
      quickDates.Children.Add(UI.Button("今天",()=>date.SelectedDate=DateTime.Today));
      quickDates.Children.Add(UI.Button("明天",()=>date.SelectedDate=DateTime.Today.AddDays(1)));
      body.Children.Add(quickDates);
      body.Children.Add(UI.Text("时刻",11));
      var times=new Grid{Margin=new Thickness(3,4,3,12)};
      times.ColumnDefinitions.Add(new ColumnDefinition());
      times.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(20)});
      times.ColumnDefinitions.Add(new ColumnDefinition());
      var hours=new ComboBox{ItemsSource=Enumerable.Range(0,24).Select(v=>v.ToString("00")).ToArray(),
        SelectedIndex=existing==DateTime.MinValue?9:existing.Hour};
      var minutes=new ComboBox{ItemsSource=Enumerable.Range(0,60).Select(v=>v.ToString("00")).ToArray(),
        SelectedIndex=existing==DateTime.MinValue?0:existing.Minute};
      times.Children.Add(hours);
      var colon=UI.Text(":",13);colon.HorizontalAlignment=HorizontalAlignment.Center;
      colon.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(colon,1);
      times.Children.Add(colon);Grid.SetColumn(minutes,2);times.Children.Add(minutes);
      body.Children.Add(times);
      var surface=new Border{Background=UI.ControlSurface,CornerRadius=new CornerRadius(14),
        BorderBrush=new SolidColorBrush(Color.FromRgb(0xD9,0xE3,0xDC)),BorderThickness=new Thickness(1),
        Child=body};var popup=new Popup{PlacementTarget=target,
        Placement=PlacementMode.Bottom,StaysOpen=false,
        AllowsTransparency=true,PopupAnimation=PopupAnimation.Fade,Child=surface};
      var failure=UI.Text("",11);
      body.Children.Add(failure);
      // apply always runs first, and saved is checked afterwards. A failed save also sets
      // StaysOpen, so a click outside no longer discards the retained choice.
      Action<DateTime> commit=d=>{
        apply(d);
        if(saved==null||saved()){failure.Text="";popup.IsOpen=false;}
        else {failure.Text="未保存，选择已保留。请重试。";popup.StaysOpen=true;}};
      var buttons=new WrapPanel();
      buttons.Children.Add(UI.Button("不设时间",()=>commit(DateTime.MinValue)));
      buttons.Children.Add(UI.Primary("确定",()=>{
        // The moment is built as midnight of the picked date plus the hour and minute indexes. The
        // lists are 0–23 and 0–59, so index 14 and index 5 give 14:05.
        if(date.SelectedDate is DateTime d&&hours.SelectedIndex>=0&&minutes.SelectedIndex>=0)
          commit(date.SelectedDate.Value.AddHours(hours.SelectedIndex).AddMinutes(minutes.SelectedIndex));
      }));
      buttons.Children.Add(UI.Button("取消",()=>popup.IsOpen=false));
      body.Children.Add(buttons);
      // When the popup closes, focus goes back to the control that opened it, but only if that
      // control can still take focus.
      popup.Closed+=(o,e)=>{if(target.IsVisible&&target.IsEnabled)target.Focus();};
      body.PreviewKeyDown+=(o,e)=>{
        if(e.Key==System.Windows.Input.Key.Escape){popup.IsOpen=false;e.Handled=true;}
      };
      popup.IsOpen=true;
      return popup;
    }
    /// <summary>
    /// Tells whether the inline save error is shown right now.
    /// </summary>
    internal bool SaveFailureVisible{get{return entryFailure.Visibility==Visibility.Visible;}}
    /// <summary>
    /// Creates the error banner collapsed. It is made visible only by SaveFailed and hidden again
    /// by ClearFailure.
    /// </summary>
    void BuildEntryFailure(StackPanel footer){
      failureText=UI.Text("",11);failureText.Tag="keep-ink";
      failureText.Foreground=new SolidColorBrush(Color.FromRgb(0x91,0x3A,0x2D));
      failureText.Margin=new Thickness(7);
      entryFailure=new Border{CornerRadius=new CornerRadius(8),
        Background=new SolidColorBrush(Color.FromRgb(0xF9,0xEB,0xE5)),Child=failureText,
        Margin=new Thickness(3,5,3,0),Visibility=Visibility.Collapsed};
      footer.Children.Add(entryFailure);
    }
    void SaveFailed(string error){
      // Clears any success feedback, so the placeholder does not show a stale "added" next to the
      // error. The raw error text goes into the tooltip, not the banner.
      lastFeedback="";UpdatePlaceholder();
      failureText.Text="保存失败，输入和原数据已保留。请检查设置目录后重试。";
      failureText.ToolTip=error;entryFailure.Visibility=Visibility.Visible;
      if(overviewReady)SyncOverviewPresentation();
      QueueAppearance();
    }
    void ClearFailure(){entryFailure.Visibility=Visibility.Collapsed;failureText.Text="";}
    /// <summary>
    /// Returns the unsaved title the user last tried for this task, or its stored text when there
    /// is no draft.
    /// </summary>
    string TitleDraft(Todo task){string text;
      return titleDrafts.TryGetValue(task.Id,out text)?text:task.Text;}
    /// <summary>
    /// Returns false for blank input or a failed save. Saving an unchanged title counts as success
    /// and drops any draft.
    /// </summary>
    internal bool CommitTitle(Todo task,string text){
      if(string.IsNullOrWhiteSpace(text))return false;
      var next=text.Trim();
      if(next==task.Text){titleDrafts.Remove(task.Id);return true;}
      // Priority is read both before and after the text changes, so undo and redo restore the
      // title together with whatever priority goes with it.
      var old=task.Text;var detail=PlanInfo(task);int oldPriority=detail.Priority;
      task.Text=next;int newPriority=detail.Priority;
      string saveError;
      if(!App.TrySaveState(out saveError)){
        // On failure, the trimmed title is kept as a draft so the user's typing survives the
        // rollback.
        task.Text=old;detail.Priority=oldPriority;titleDrafts[task.Id]=next;SaveFailed(saveError);return false;}
      titleDrafts.Remove(task.Id);
      undoAction=()=>{task.Text=old;detail.Priority=oldPriority;};
      redoAction=()=>{task.Text=next;detail.Priority=newPriority;};
      ClearFailure();
      App.RefreshTaskWidgets(false);return true;
    }
    /// <summary>
    /// Adds the task, its plan detail and any new file assets, then saves. On failure everything is
    /// undone and null is returned. A negative priority means "predict from the text".
    /// </summary>
    Todo AddDurably(string text,DateTime due,string group,bool today,bool allDay,bool reveal,
        DateTime remindAt=default(DateTime),string repeat="none",int priority=-1,
        DateTime deadline=default(DateTime),string[] files=null){
      if(string.IsNullOrWhiteSpace(text))return null;
      var task=new Todo{Text=text.Trim(),Due=due,Group=group??"",TodayPinned=today||reviewJoinToday,AllDay=allDay,RemindAt=remindAt,Repeat=repeat};
      var info=new PlanDetail{Id=task.Id,Priority=priority<0?TaskImportance.Predict(text):priority,
        PriorityManual=files!=null&&priorityManual,Deadline=deadline,Location="",Note="",Budget=null};
      var assets=new List<Asset>();
      // Paths that no longer exist are skipped, and duplicates are collapsed case-insensitively.
      // Assets already in the store are reused, and only new ones are queued for adding.
      if(files!=null)foreach(var path in files.Where(StorageEngine.Exists).Distinct(StringComparer.OrdinalIgnoreCase)){
        var found=App.Store.Find(path);
        if(found==null){found=new Asset{Original=path,Current=path,Directory=Directory.Exists(path),
          Stage="desktop"};assets.Add(found);}task.AssetIds.Add(found.Id);}
      // apply checks Contains before each add, so a redo after an undo, or a second call, does not
      // insert duplicates.
      Action apply=delegate(){if(!App.State.Tasks.Contains(task))App.State.Tasks.Add(task);
        if(!App.State.PlanDetails.Contains(info))App.State.PlanDetails.Add(info);
        foreach(var asset in assets)if(!App.State.Assets.Contains(asset))App.State.Assets.Add(asset);
      };
      Action revert=delegate(){App.State.Tasks.Remove(task);App.State.PlanDetails.Remove(info);
        // On revert, a new asset stays if another task has meanwhile linked it.
        foreach(var asset in assets)if(!App.State.Tasks.Any(t=>t.AssetIds.Contains(asset.Id)))
          App.State.Assets.Remove(asset);};
      string oldFilter=filter,oldSavedFilter=App.State.TaskFilter;
      apply();
      // If the current filter would hide the new task, the filter switches to all tasks and is
      // stored in state, so the switch is saved together with the task.
      if(reveal&&!VisibleTasks.Contains(task)){filter="全部";App.State.TaskFilter=filter;}
      string save;
      // The old filter is restored along with the rollback, so a failed add leaves the view as it
      // was.
      if(!App.TrySaveState(out save)){revert();filter=oldFilter;App.State.TaskFilter=oldSavedFilter;
        SaveFailed(save);return null;}
      App.TrackUsage("task_created");
      undoAction=revert;redoAction=apply;ClearFailure();
      App.State.TaskDraft=quick==null?App.State.TaskDraft:quick.Text;
      App.RefreshTaskWidgets(false);return task;
    }
    /// <summary>
    /// Public entry for creating a plain task. The filter is not switched, no files are linked, and
    /// the priority is predicted from the text.
    /// </summary>
    public Todo CreateTask(string text,DateTime due,string group="",bool today=false,bool allDay=false){
      return AddDurably(text,due,group,today,allDay,false);
    }
    public void QuickAdd(){
      // In the overview layout, quick add opens the capture review and does not save directly.
      if(overviewReady){BeginCaptureReview();return;}
      CommitQuickAdd();
    }
    void CommitQuickAdd(){
      // The submitting flag blocks a second submit while one is running. The finally block clears
      // it even if an error is thrown.
      if(submitting||string.IsNullOrWhiteSpace(quick.Text))return;
      // Any unresolved form part makes the preview use raw text instead of guessing.
      var time=PreviewTime;if(time.Note!="")time=new ParsedTime{Title=quick.Text};
      submitting=true;
      try{
        string oldFilter=filter;var task=AddDurably(time.Title,time.Due,
          QuickGroup,time.Today,time.AllDay,true,time.RemindAt,time.Repeat,
          capturePriority,captureDeadline,reviewFiles);
        // A null task means blank text or a failed save. The input is left untouched for another
        // try.
        if(task==null){quick.Focus();return;}
        // After a successful add, all capture-review choices are reset, so the next entry starts
        // with no group, priority, deadline, files or time overrides.
        QuickGroup="";
        focusedId=task.Id;draftLocation="";draftToolNote="";draftBudget=null;
        priorityManual=false;captureReviewOpen=false;capturePriority=-1;
        captureDeadline=DateTime.MinValue;reviewFiles=new string[0];
        reviewJoinToday=false;
        overviewComposeOpen=false;
        manualTime=ignoredTime=false;draftDue=DateTime.MinValue;
        quick.Clear();App.RefreshTaskWidgets(false);
        // The feedback says the view moved to all tasks when AddDurably changed the filter.
        SetFeedback(oldFilter!=filter?"已添加 · 全部待办":"已添加");quick.Focus();RevealTask(task);
      }finally{submitting=false;}
    }
    /// <summary>
    /// Runs at Loaded priority, so the rows rebuilt by RefreshTaskWidgets exist before the search.
    /// Rows are matched by a Tag equal to the task Id, and nothing happens if none match.
    /// </summary>
    void RevealTask(Todo task){this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
        (Action)delegate(){var row=rows.Children.OfType<FrameworkElement>()
          .FirstOrDefault(v=>Convert.ToString(v.Tag)==task.Id);
        if(row!=null)row.BringIntoView();
      });}
    /// <summary>
    /// Shared path for reversible edits. On success the pair replaces the single undo slot. On
    /// failure the state is reverted, and clearing renderedSignature forces the list to redraw the
    /// restored values.
    /// </summary>
    bool CommitTaskChange(Action apply,Action revert,string feedback=""){
      apply();string save;
      if(!App.TrySaveState(out save)){
        revert();renderedSignature=null;SaveFailed(save);
        App.RefreshTaskWidgets(false);return false;
      }
      undoAction=revert;redoAction=apply;ClearFailure();
      if(feedback!="")SetFeedback(feedback);App.RefreshTaskWidgets(false);return true;
    }
    /// <summary>
    /// Usage is recorded only when the task really went from open to done. After a failed save,
    /// Done stays false and nothing is tracked.
    /// </summary>
    public void SetDone(Todo task,bool done){bool was=task.Done;CompleteRecurring(task,done);
      if(!was&&task.Done)App.TrackUsage("task_completed");}
    /// <summary>
    /// Deletion only sets a flag, so RestoreTask can bring the task back.
    /// </summary>
    public void DeleteTask(Todo task){bool previous=task.Deleted;
      CommitTaskChange(()=>task.Deleted=true,()=>task.Deleted=previous,"已移除");}
    public void RestoreTask(Todo task){bool previous=task.Deleted;
      CommitTaskChange(()=>task.Deleted=false,()=>task.Deleted=previous,"已恢复");}
    public void SetTaskGroup(Todo task,string value){string previous=task.Group;
      CommitTaskChange(()=>task.Group=value,()=>task.Group=previous,"已关联");}
    public void SetDue(Todo task,DateTime due){
      // The reminder keeps its lead time. Due 10:00 with reminder 09:30, moved to 15:00, reminds
      // at 14:30. A zero RemindAt stays unset, and clearing the time clears the reminder.
      SetSchedule(task,due,task.RemindAt==DateTime.MinValue||due==DateTime.MinValue?DateTime.MinValue:due-(task.Due-task.RemindAt),
        task.ReminderDisabled,false,task.Repeat);
    }
    /// <summary>
    /// Only one step of undo exists. After a successful undo both actions are cleared. If saving
    /// fails, redoAction reapplies the change, so memory again matches the last saved state.
    /// </summary>
    public void Undo(){if(undoAction==null)return;undoAction();
      string err;
      if(!App.TrySaveState(out err)){
        if(redoAction!=null)redoAction();renderedSignature=null;SaveFailed(err);
        App.RefreshTaskWidgets(false);return;
      }
      undoAction=redoAction=null;ClearFailure();SetFeedback("已撤销");App.RefreshTaskWidgets(false);}
    /// <summary>
    /// Clearing the signature makes Render rebuild the list even if it thinks nothing changed.
    /// </summary>
    internal void InvalidateTaskList(){renderedSignature=null;Render();}
    /// <summary>
    /// Completing a daily or weekly task that has a due time also creates the next occurrence.
    /// Reopening a task, or a task with no repeat or no due time, only flips Done. Calling it with
    /// the current state does nothing.
    /// </summary>
    internal void CompleteRecurring(Todo task,bool done){
      if(task.Done==done)return;
      bool previous=task.Done;string seriesBefore=task.SeriesId;
      Todo next=null;bool added=false;PlanDetail nextDetail=null;
      if(done&&task.Due!=DateTime.MinValue
        &&(task.Repeat=="daily"||task.Repeat=="weekly")){
        // The first task of a series uses its own Id as the series key.
        string series=string.IsNullOrEmpty(task.SeriesId)?task.Id:task.SeriesId;
        int step=task.Repeat=="weekly"?7:1;
        DateTime n=task.Due.AddDays(step);
        // A repeat catches up from a missed nightly refresh instead of reviving the past.
        if(n<=DateTime.Now)n=n.AddDays((Math.Floor((DateTime.Now-n).TotalDays/step)+1)*step);
        // The next occurrence has one stable ID per series point, so a second
        // completion helper for clones cannot create an unexpected third task.
        string id=series+"@"+n.Ticks.ToString();
        // If that occurrence already exists, it is reused and added stays false. It is then
        // neither re-added nor given a copied detail.
        next=App.State.Tasks.FirstOrDefault(t=>t.Id==id);
        if(next==null){next=new Todo{Id=id,SeriesId=series,Text=task.Text,
          Due=n,AllDay=task.AllDay,Repeat=task.Repeat,ReminderDisabled=task.ReminderDisabled,
          RemindAt=task.RemindAt==DateTime.MinValue?DateTime.MinValue:n-(task.Due-task.RemindAt),
          Group=task.Group,Pinned=task.Pinned,AssetIds=new List<string>(task.AssetIds)};added=true;}
      }
      // When a new occurrence is created, carry safe plan metadata to it.
      // Deadlines and sub-actions are deliberately not copied wholesale: they
      // may already have happened and therefore need a fresh decision.
      if(added&&next!=null){
        // The primary asset is kept only if the next task links it. Since the asset list is
        // copied, that is exactly when the completed task linked it.
        if(App.State.PlanDetails.FirstOrDefault(p=>p.Id==task.Id) is PlanDetail oldDetail)
          nextDetail=new PlanDetail{Id=next.Id,Domain=oldDetail.Domain,Priority=oldDetail.Priority,Urgency=oldDetail.Urgency,
            Location=oldDetail.Location,PrimaryAction=oldDetail.PrimaryAction,
            PrimaryAssetId=next.AssetIds.Contains(oldDetail.PrimaryAssetId)?oldDetail.PrimaryAssetId:""};
      }
      CommitTaskChange(()=>{task.Done=done;
        // The completed task gets its series key stamped on it, and revert restores the old value,
        // including empty.
        if(next!=null){task.SeriesId=string.IsNullOrEmpty(seriesBefore)?task.Id:seriesBefore;
          if(added&&!App.State.Tasks.Contains(next)){App.State.Tasks.Add(next);
            if(nextDetail!=null)App.State.PlanDetails.Add(nextDetail);}}},
        ()=>{task.Done=previous;task.SeriesId=seriesBefore;
          if(added){App.State.Tasks.Remove(next);if(nextDetail!=null)App.State.PlanDetails.Remove(nextDetail);}},
        next==null?(done?"已完成":"已恢复"):"已完成 · 下一期已建立");
    }
    /// <summary>
    /// Returns false without saving when no new, existing path adds an Id. New Ids are appended to
    /// the old list, so an unchanged list compares equal in order.
    /// </summary>
    public bool LinkTaskFiles(Todo task,IEnumerable<string> paths){
      var previous=new List<string>(task.AssetIds);var added=new List<Asset>();
      var ids=new List<string>(previous);
      foreach(var path in paths.Distinct(StringComparer.OrdinalIgnoreCase)){
        if(!StorageEngine.Exists(path))continue;var item=App.Store.Find(path);
        if(item==null){
          item=new Asset{Original=path,Current=path,Directory=Directory.Exists(path),
            Stage="desktop",ReferenceOnly=App.InPlaceMode,
            FileIdentity=App.InPlaceMode?FileIdentity.Read(path):null};
          added.Add(item);}
        if(!ids.Contains(item.Id))ids.Add(item.Id);
      }
      if(ids.SequenceEqual(previous))return false;
      return CommitTaskChange(()=>{foreach(var item in added)
        if(!App.State.Assets.Contains(item))App.State.Assets.Add(item);
        task.AssetIds=ids;
        },()=>{task.AssetIds=previous;foreach(var item in added)App.State.Assets.Remove(item);
      },"资料已关联 · 文件位置保持不变");
    }
    /// <summary>
    /// Removes every copy of the Id from the task, but the asset stays in the store. The save runs
    /// even when the Id was not linked.
    /// </summary>
    public void UnlinkTaskFile(Todo task,string id){
      var before=new List<string>(task.AssetIds);
      var after=before.Where(v=>v!=id).ToList();
      CommitTaskChange(()=>task.AssetIds=after,
        ()=>task.AssetIds=before,"已移除资料关联");
    }
    // Persist the task row and its actual reminder rule as one user action.  Changing
    // only the older `due` field could leave an old remind-before offset behind.
    public void SetSchedule(Todo task,DateTime due,DateTime reminder,bool disabled,bool allDay,string repeat){
      DateTime oldDue=task.Due,oldRemind=task.RemindAt;bool oldDisabled=task.ReminderDisabled,oldAll=task.AllDay,oldFired=task.Fired;string oldRepeat=task.Repeat;
      // Fired is reset so a reminder already shown for the old time can fire again for the new
      // one. Undo restores it.
      CommitTaskChange(()=>{task.Due=due;task.RemindAt=reminder;task.ReminderDisabled=disabled;
        task.AllDay=allDay;task.Repeat=repeat;task.Fired=false;},()=>{
        task.Due=oldDue;task.RemindAt=oldRemind;task.ReminderDisabled=oldDisabled;
        task.AllDay=oldAll;task.Repeat=oldRepeat;task.Fired=oldFired;},"时间已更新");
    }
  }
}
