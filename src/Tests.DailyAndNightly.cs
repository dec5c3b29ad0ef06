/*
 * Drives the running desktop app through real WPF routed events and checks each outcome with
 * Assert, as a nightly UI test over a scratch root folder. NightlyQA covers quick task entry with
 * natural-language times, global versus per-panel text color, transparency and layout presets. It
 * then runs DialogQA, SmoothnessQA and DailyWorkflowQA in that order. DailyWorkflowQA makes saves
 * fail by holding an exclusive handle on the state file's ".tmp" sibling, then checks rollback,
 * retry, undo, search, folder picking and export. All steps share one app, its State, the tasks
 * panel's filter and draft, and files under root, so later asserts depend on what earlier steps
 * left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Norvetra {
public static partial class Tests {
    /// <summary>
    /// Counts and "last task" lookups only hold if no other code adds tasks between a submission
    /// and its Assert. The colour and transparency resets near the end set the starting state the
    /// three QA methods called after them run with.
    /// </summary>
    static void NightlyQA(DesktopApp app, FilesPanel files, string root){
        var tasks=app.Panels.OfType<TasksPanel>().First();
        tasks.Place.Visible=true;tasks.Show();tasks.Activate();tasks.Add();
        tasks.Filter="今天";int beforeTasks=app.State.Tasks.Count;
        tasks.Draft="明天下午3点发送报价单";tasks.QuickEntry.Focus();
        // A KeyEventArgs raised as PreviewKeyDownEvent on QuickEntry follows the same tunnelling
        // route as a real Return key press. enter.Handled is read afterwards to show the panel
        // consumed the key.
        var enter=new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(tasks.QuickEntry),Environment.TickCount,Key.Return){RoutedEvent=Keyboard.PreviewKeyDownEvent};
        tasks.QuickEntry.RaiseEvent(enter);Pump(80);
        var added=app.State.Tasks.Last();
        // "明天下午3点发送报价单" must split into the text "发送报价单" and a due time of tomorrow at 15:00.
        // Last() assumes the new task is appended at the end of State.Tasks.
        Assert(enter.Handled&&app.State.Tasks.Count==beforeTasks+1&&added.Text=="发送报价单"&&added.Due.Date==DateTime.Today.AddDays(1)&&added.Due.Hour==15,"native Enter input route adds one naturally timed task");
        // Submitting a tomorrow task while the filter is "今天" must switch it to "全部", or the new
        // item would be hidden.
        Assert(tasks.Filter=="全部"&&tasks.VisibleTasks.Contains(added)&&Descendants<TextBox>(tasks).Any(t=>t.Text==added.Text),"future task is visible after submission from today filter");
        Assert(tasks.Draft==""&&!tasks.SubmitButton.IsEnabled&&tasks.QuickEntry.IsKeyboardFocused,"successful submission clears entry and restores focus");
        // Second entry route: the add button's Click event, started from the "已完成" filter.
        // "晚上10点半" must become 22:30, and the active task must be made visible.
        tasks.Filter="已完成";tasks.Draft="晚上10点半，睡觉";tasks.SubmitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));Pump(80);
        added=app.State.Tasks.Last();
        Assert(added.Text=="睡觉"&&added.Due.Hour==22&&added.Due.Minute==30&&tasks.VisibleTasks.Contains(added),"native add-button route handles Chinese half-hour and reveals active task");
        tasks.Draft="明天提交费用";tasks.SubmitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        added=app.State.Tasks.Last();
        // Reading ui-settings.xml under root checks what reached disk, not only the in-memory
        // list. A date-only draft must be stored as AllDay and must not count as due one minute
        // after its stored Due.
        var saved=Model.Read(Path.Combine(root,"ui-settings.xml")).Tasks.Single(t=>t.Id==added.Id);
        Assert(saved.AllDay&&saved.Text=="提交费用"&&!Model.IsDue(saved,saved.Due.AddMinutes(1)),"date-only item is saved atomically without midnight reminder");
        // "25点" is an out-of-range hour. The count must stay the same, the draft must be kept and
        // PreviewTime.Note must carry a warning.
        beforeTasks=app.State.Tasks.Count;tasks.Draft="明天25点开会";tasks.SubmitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert(app.State.Tasks.Count==beforeTasks&&tasks.Draft!=""&&tasks.PreviewTime.Note!="","invalid time keeps draft with editable warning");
        tasks.IgnoreRecognizedTime();tasks.SubmitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // After IgnoreRecognizedTime the task is saved with Due equal to DateTime.MinValue, the
        // value used here for "no time".
        Assert(app.State.Tasks.Last().Due==DateTime.MinValue,"invalid time can be deliberately ignored");
        // A whitespace-only draft goes through QuickAdd directly. The draft is then emptied so
        // later steps start from a blank entry.
        tasks.Draft="   ";tasks.QuickAdd();Assert(!tasks.SubmitButton.IsEnabled,"empty submission is disabled");tasks.Draft="";
        Assert(!Convert.ToString(files.HeaderButton("⠿").Content).Contains("整组移动"),"group handle has no permanent instructional label");

        // At transparency 0.25 with global text "#28372E", the "今日待办" title must keep that exact
        // RGB.
        app.SetGlobalTransparency(0.25,true);app.SetTextColor(null,"#28372E",true);tasks.Render();Pump(80);
        Assert(Descendants<TextBlock>(tasks).Any(v=>v.Text=="今日待办"&&((SolidColorBrush)v.Foreground).Color==Color.FromRgb(0x28,0x37,0x2E)),"high transparency retains default dark title instead of forcing white");
        // A colour set on the files panel alone must leave tasks on the global colour and clear
        // files.Place.UseGlobalTextColor.
        app.SetTextColor(files,"#405576",true);Pump(80);
        Assert(files.EffectiveTextColor=="#405576"&&tasks.EffectiveTextColor=="#28372E"&&!files.Place.UseGlobalTextColor,"partition text color is independent of global text");
        // UpdateLayout after Show builds the dialog's visual tree, so Descendants can find its
        // single TextBox and buttons.
        var colorDialog=app.CreateTransparencyDialog(files);colorDialog.Show();colorDialog.UpdateLayout();
        var editor=Descendants<TextBox>(colorDialog).Single();editor.Text="#18243A";
        Descendants<Button>(colorDialog).Single(v=>Convert.ToString(v.Content)=="应用颜色").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert(files.EffectiveTextColor=="#18243A","actual custom RGB input applies local text color");
        // "notRGB" must be rejected. The colour stays "#18243A" and an inline message containing
        // "六位 RGB" appears.
        editor.Text="notRGB";Descendants<Button>(colorDialog).Single(v=>Convert.ToString(v.Content)=="应用颜色").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert(files.EffectiveTextColor=="#18243A"&&Descendants<TextBlock>(colorDialog).Any(v=>v.Text.Contains("六位 RGB")),"invalid color leaves appearance intact with inline feedback");
        // Changing the scope ComboBox to index 1 alone must not apply the editor text. The same
        // text is applied again with the button, and with that scope every panel takes it and
        // returns to UseGlobalTextColor.
        editor.Text="#664439";Descendants<ComboBox>(colorDialog).Single().SelectedIndex=1;
        Assert(files.EffectiveTextColor=="#18243A","changing color scope does not immediately overwrite local color");
        editor.Text="#664439";Descendants<Button>(colorDialog).Single(v=>Convert.ToString(v.Content)=="应用颜色").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert(app.Panels.All(v=>v.EffectiveTextColor=="#664439"&&v.Place.UseGlobalTextColor),"all-module custom color explicitly resets overrides");
        CaptureElement(colorDialog,Path.Combine(root,"appearance-nightly.png"));colorDialog.Close();

        // Files is set to white to check that QuickEntry's foreground does not follow it. The
        // check compares against the shared Brushes.White instance by reference.
        app.SetTextColor(files,"#FFFFFF",true);Pump(80);
        Assert(tasks.QuickEntry.Foreground!=Brushes.White,"opaque entry keeps readable ink independent of wallpaper text");
        // The preset is saved while files is white and the global colour is "#664439". The global
        // colour is then changed and the preset reloaded, so both values must come back from the
        // preset.
        app.SaveLayoutPreset("夜间外观测试");app.SetTextColor(null,"#18243A",true);app.LoadLayoutPreset("夜间外观测试");
        Assert(files.EffectiveTextColor=="#FFFFFF"&&!files.Place.UseGlobalTextColor&&tasks.EffectiveTextColor=="#664439","layout preset restores global and independent text colors");
        // The settings file must hold the global colour and the per-panel override, keyed by
        // files.Key.
        var persisted=Model.Read(Path.Combine(root,"ui-settings.xml"));
        Assert(persisted.TextColor=="#664439"&&persisted.Layout.Single(v=>v.Key==files.Key).TextColor=="#FFFFFF","custom text color persists for restart");
        // Restores the default dark ink and 0.65 transparency before the captures and the nested
        // QA runs.
        app.SetTextColor(null,"#28372E",true);app.SetGlobalTransparency(0.65,true);tasks.Render();Pump(80);
        Capture(tasks,Path.Combine(root,"tasks-nightly.png"));
        DialogQA(app,tasks,root);SmoothnessQA(app,files,tasks,root);DailyWorkflowQA(app,tasks,root);
        Console.WriteLine("PASS: real Enter/add-button task routes, future-filter reveal, atomic all-day persistence, invalid-time draft recovery and compact group grip");
        Console.WriteLine("PASS: stable dark text at high transparency, native custom RGB and scope controls, invalid input feedback, independent color overrides and persisted layout restore");
    }
    /// <summary>
    /// target is created with a due time ten minutes ahead, so it has a time that later failed
    /// edits can try to move.
    /// </summary>
    static void DailyWorkflowQA(DesktopApp app,TasksPanel tasks,string root){
        tasks.Filter="今天";tasks.Draft="";var target=tasks.CreateTask("持久化检查样本",DateTime.Now.AddMinutes(10),"",false,false);
        int count=app.State.Tasks.Count;tasks.Draft="明天下午3点持久化重试";
        // FileShare.None keeps other opens of this ".tmp" path from succeeding while the block is
        // open. Every Assert inside expects each save attempt to fail and roll back.
        using(var block=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
            tasks.SubmitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert(app.State.Tasks.Count==count&&tasks.Draft=="明天下午3点持久化重试"&&tasks.SaveFailureVisible,"failed persistence preserves draft and avoids false task creation");
            // Failed complete, delete and time edits must each leave the task object exactly as it
            // was.
            tasks.SetDone(target,true);Assert(!target.Done&&tasks.SaveFailureVisible,"failed completion rolls back original task state");
            tasks.DeleteTask(target);Assert(!target.Deleted,"failed deletion retains task");
            var originalTime=target.Due;tasks.SetDue(target,originalTime.AddDays(1));Assert(target.Due==originalTime,"failed reminder edit restores previous time");
            // The durable file must still hold the task count from before the failed submission.
            Assert(Model.Read(app.StateFilePath).Tasks.Count==count,"failed mutations leave durable profile intact");
            tasks.Filter="全部";tasks.Render();Pump(80);
            var title=Descendants<TextBox>(tasks).Single(t=>t.Text==target.Text);
            title.Focus();title.Text="仍然保留的标题编辑草稿";
            // Return on an inline title box tries to commit. With saving blocked, the task text
            // stays unchanged while the box keeps the edited text and focus.
            title.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(title),Environment.TickCount,Key.Return){RoutedEvent=Keyboard.PreviewKeyDownEvent});
            Assert(target.Text=="持久化检查样本"&&title.Text=="仍然保留的标题编辑草稿"&&title.IsKeyboardFocused,"failed inline editing preserves text draft and editing focus");
            // Switching the filter away and back forces a re-render. The unsaved inline text must
            // survive it.
            tasks.QuickEntry.Focus();tasks.Filter="今天";tasks.Filter="全部";Pump(80);
            Assert(Descendants<TextBox>(tasks).Any(t=>t.Text=="仍然保留的标题编辑草稿"),"unsaved inline draft survives filter refresh");
            Capture(tasks,Path.Combine(root,"task-save-failure-nightly.png"));
        }
        // The lock is released here, so pressing Return on the retained box again must persist the
        // edit both in memory and on disk.
        var retained=Descendants<TextBox>(tasks).Single(t=>t.Text=="仍然保留的标题编辑草稿");
        retained.Focus();retained.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(retained),Environment.TickCount,Key.Return){RoutedEvent=Keyboard.PreviewKeyDownEvent});Pump(80);
        Assert(target.Text=="仍然保留的标题编辑草稿"&&Model.Read(app.StateFilePath).Tasks.Single(t=>t.Id==target.Id).Text==target.Text,"inline retry persists retained edit");
        // The draft still holds the failed submission's text, so this click is the retry. It must
        // add exactly one task and clear the failure notice.
        tasks.SubmitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));Pump(80);
        var retry=app.State.Tasks.Last();
        Assert(app.State.Tasks.Count==count+1&&retry.Text=="持久化重试"&&tasks.Draft==""&&!tasks.SaveFailureVisible,"retry adds exactly one timed task and clears failure feedback");
        // A second lock makes Undo fail. The retried task must stay and the failure notice must
        // show again.
        using(var block=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
            tasks.Undo();Assert(app.State.Tasks.Contains(retry)&&tasks.SaveFailureVisible,"failed undo restores state and remains retryable");
        }
        // With the lock gone, Undo removes only the retried task, both from State and from the
        // file.
        tasks.Undo();Assert(!app.State.Tasks.Contains(retry)&&!Model.Read(app.StateFilePath).Tasks.Any(t=>t.Id==retry.Id),"undo retry removes only the intended task durably");
        tasks.Filter="今天";tasks.Draft="明天上午9点需求终验";tasks.SubmitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Adding a tomorrow task from "今天" switches the filter to "全部", and that filter choice is
        // saved in the state file.
        var review=app.State.Tasks.Last();Assert(Model.Read(app.StateFilePath).TaskFilter=="全部","future-add filter preference is saved with the task");
        // The real entry list is copied so it can be restored once the 180 fixture files are no
        // longer needed.
        var realEntries=app.Entries.ToList();var density=Path.Combine(root,"search-density");Directory.CreateDirectory(density);
        // 180 entries exceed the 150-result cap. The "待办" search must still find the task, which
        // only works if scope filtering happens before the cap.
        for(int i=0;i<180;i++){string p=Path.Combine(density,"搜索密度样本"+i.ToString("000")+".txt");File.WriteAllText(p,"isolated search fixture");app.Entries.Add(new Entry{Path=p,Name=Path.GetFileName(p),Type="TXT",Modified=DateTime.Now});}
        Assert(app.SearchAll("", "待办").Any(h=>h.Task==review),"task scope is applied before 150-result cap even with many files");
        var search=app.CreateSearchWindow();search.Show();Pump(80);var view=(SearchViewState)search.Tag;
        view.Input.Text="无匹配结果_查找测试";Pump(80);
        Assert(view.Results.Items.Count==0&&!view.Open.IsEnabled&&!view.Reveal.IsEnabled&&!view.Preview.IsEnabled&&view.Status.Text.Contains("未找到"),"empty search has clear feedback and disabled actions");
        Descendants<Button>(search).Single(b=>b.Name=="search_clear").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert(view.Input.Text==""&&view.Input.IsKeyboardFocused,"clear search returns input focus");
        // With the "待办" scope only the task matches. Reveal stays disabled and Open stays enabled.
        Descendants<Button>(search).Single(b=>Convert.ToString(b.Content)=="待办").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        view.Input.Text="需求终验";Pump(80);
        Assert(view.Results.Items.Count==1&&!view.Reveal.IsEnabled&&view.Open.IsEnabled,"task-only result keeps appropriate actions");
        CaptureElement(search,Path.Combine(root,"search-daily-nightly.png"));
        view.Open.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));Pump(80);
        Assert(!search.IsVisible&&tasks.VisibleTasks.Contains(review)&&!review.Done,"opening search task reveals it without completing it");

        // Counts the visible search windows, calls SearchDialog again and expects the same count.
        app.Entries=realEntries;app.SearchDialog();Pump(80);
        var openSearch=app.Windows.Cast<Window>().Count(w=>w.IsVisible&&w.Title=="搜索资料与事项");
        app.SearchDialog();Assert(app.Windows.Cast<Window>().Count(w=>w.IsVisible&&w.Title=="搜索资料与事项")==openSearch,"repeated search activation reuses one window");
        // ToList takes a snapshot first, because closing windows changes app.Windows while it is
        // being enumerated.
        foreach(var w in app.Windows.Cast<Window>().Where(w=>w.IsVisible&&w.Title=="搜索资料与事项").ToList())w.Close();

        // Two fixture subfolders, so the picker must list exactly 2 items.
        string choiceRoot=Path.Combine(root,"folder-picker");Directory.CreateDirectory(Path.Combine(choiceRoot,"资料归档"));Directory.CreateDirectory(Path.Combine(choiceRoot,"工作收纳"));
        var picker=UI.CreateFolderPicker("选择归档位置",choiceRoot);picker.Show();var choice=(FolderPickerState)picker.Tag;Pump(80);
        // The picker loads folders asynchronously, so the test waits until it is not busy and
        // Current is set.
        WaitFor(()=>!choice.Busy&&choice.Current!=null);
        Assert(choice.Current==choiceRoot&&choice.Folders.Items.Count==2&&choice.Choose.IsEnabled,"designed folder picker loads actual isolated directories asynchronously");
        // Navigating to a missing folder must keep choiceRoot as Current and show "无法访问".
        choice.Navigate(Path.Combine(choiceRoot,"不存在的路径"));WaitFor(()=>!choice.Busy);
        Assert(choice.Current==choiceRoot&&choice.Status.Text.Contains("无法访问"),"invalid directory preserves current location with inline feedback");
        choice.Navigate(choiceRoot);WaitFor(()=>!choice.Busy);choice.Folders.SelectedItem=choice.Folders.Items.Cast<FolderChoice>().Single(v=>v.Name=="资料归档");
        CaptureElement(picker,Path.Combine(root,"folder-picker-nightly.png"));
        choice.Choose.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert(choice.Result==Path.Combine(choiceRoot,"资料归档")&&!picker.IsVisible,"native folder-choice action returns selected existing path");
        picker=UI.CreateFolderPicker("选择收纳位置",choiceRoot);picker.Show();choice=(FolderPickerState)picker.Tag;Pump(80);WaitFor(()=>!choice.Busy&&choice.Current!=null);
        Descendants<Button>(picker).Single(v=>Convert.ToString(v.Content)=="取消").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert(choice.Result==null,"folder cancellation returns no mutation target");
        // The start path is two missing levels under choiceRoot. The picker must open at
        // choiceRoot and create nothing.
        picker=UI.CreateFolderPicker("选择首次收纳位置",Path.Combine(choiceRoot,"还未创建","收纳"));picker.Show();choice=(FolderPickerState)picker.Tag;Pump(80);WaitFor(()=>!choice.Busy&&choice.Current!=null);
        Assert(choice.Current==choiceRoot&&choice.Choose.IsEnabled,"missing initial directory starts at existing ancestor without creating directories");
        picker.Close();

        var export=app.CreateExportWindow(choiceRoot);export.Show();Pump(80);var exportView=(ExportViewState)export.Tag;
        // A name containing "../" must be refused: the window stays open, Result stays null and a
        // status message appears.
        exportView.Name.Text="../不允许越界";
        exportView.Save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert(export.IsVisible&&exportView.Status.Text.Contains("有效文件名")&&exportView.Result==null,"designed export preserves invalid draft without writing an unintended path");
        exportView.Name.Text="本周工作概览";CaptureElement(export,Path.Combine(root,"export-dialog-nightly.png"));
        exportView.Save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // ".png" is appended to the name, and a file over 1000 bytes shows a real image was
        // written.
        Assert(!export.IsVisible&&exportView.Result==Path.Combine(choiceRoot,"本周工作概览.png")&&new FileInfo(exportView.Result).Length>1000,"designed export saves actual isolated PNG with extension");

        // The transparency value is stepped down 0.55, 0.45, 0.25, and each step must strictly
        // raise the backing's alpha, so there is no single threshold jump.
        app.SetGlobalTransparency(0.55,true);var alpha1=((SolidColorBrush)tasks.ReadabilitySurface).Color.A;
        app.SetGlobalTransparency(0.45,true);var alpha2=((SolidColorBrush)tasks.ReadabilitySurface).Color.A;
        app.SetGlobalTransparency(0.25,true);var alpha3=((SolidColorBrush)tasks.ReadabilitySurface).Color.A;
        Assert(alpha1<alpha2&&alpha2<alpha3,"readability backing fades continuously with transparency instead of threshold jump");
        // Leaves transparency at 0.65 again for whatever runs after.
        app.SetGlobalTransparency(0.65,true);
        Console.WriteLine("PASS: failed add/complete/delete/time-edit/undo rollback, retained inline title draft, successful retry without duplicates, durable filter preference, scoped search density/empty/clear/task-open and single search window");
        Console.WriteLine("PASS: designed async folder navigation, invalid-path recovery, select/cancel and continuous readability backing");
    }
    /// <summary>
    /// Polls every Pump(30) until the predicate holds or 4 seconds pass. The final Assert checks
    /// the predicate once more, so a timeout fails with this message instead of continuing
    /// silently.
    /// </summary>
    static void WaitFor(Func<bool> predicate){DateTime deadline=DateTime.UtcNow.AddSeconds(4);while(!predicate()&&DateTime.UtcNow<deadline)Pump(30);Assert(predicate(),"asynchronous native UI completes within fixture timeout");}
}
}
