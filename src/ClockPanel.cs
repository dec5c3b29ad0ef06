/*
 * Drives a desktop widget with four pages: a wall clock (digital or analog), an alarm list with
 * create and edit forms, a stopwatch and a countdown. The page, style and clock options live in
 * App.State. Setting changes are saved through App.TrySaveState and rolled back if the save fails.
 * A dispatcher timer calls Tick, which advances the shared TimingSession and raises the
 * countdown-finished alert. Tick calls Render for a full rebuild when the upcoming task or the
 * alarm data changes, and otherwise updates the digits, hint text and clock hands in place through
 * TickWidgetClock. Render caches each non-alarm page's card in clockViews, keyed by fold state,
 * style, width and seconds setting, and reattaches a cached card instead of rebuilding it. The
 * alarm page is always rebuilt, but Render leaves an open create or edit form in place so typed
 * input is not lost.
 */
namespace Norvetra;
using System;using System.Collections.Generic;using System.Linq;using System.Threading.Tasks;using System.IO;using System.Media;using System.Windows;using System.Windows.Automation;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Documents;using System.Windows.Input;using System.Windows.Media;using System.Windows.Media.Animation;using System.Windows.Media.Imaging;using System.Windows.Shapes;using TextBox=System.Windows.Controls.TextBox;using Ellipse=System.Windows.Shapes.Ellipse;
/// <summary>
/// The Legacy* members, RenderCompact and the folded-clock methods write to readout, date, face,
/// foldedTime and foldedStatus. Render and TickWidgetClock work through the widget* fields and
/// clockBodyHost instead.
/// </summary>
public class ClockPanel:PanelWindow{
 /// <summary>
 /// Timing is public and is the one TimingSession that the stopwatch and countdown buttons, the
 /// folded quick button and Tick all read and change.
 /// </summary>
 public TimingSession Timing=new TimingSession();TextBlock readout,date;TextBlock dueText;TextBlock upcomingLabel;
 internal ContextMenu ClockQuickMenu=>compactMenu;
 /// <summary>
 /// clockLayout holds the last LayoutKind result and stays at -1 until a layout has been chosen.
 /// compactClock is true for layouts 1 and 2.
 /// </summary>
 string nearestId;Border face;StackPanel controls,upcoming;System.Windows.Threading.DispatcherTimer timer;bool compactClock;int clockLayout=-1;
 /// <summary>
 /// LayoutKind returns 0 when folded. It returns 3 for the analog clock page at height 280 or more,
 /// 1 when the height is under 180, and 2 when the height is under 260 and the width is under 310;
 /// any other size gives 3. A 300×200 digital panel gives 2, and a 300×170 panel gives 1. The
 /// inline countdown draft starts at "10" minutes.
 /// </summary>
 ContextMenu compactMenu;TextBlock foldedTime,foldedStatus;Button foldedAlarm;string inlineCountdownDraft="10";bool inlineCountdownComposing;int LayoutKind()=>Place.Folded?0:App.State.ClockStyle=="analog"&&Page=="clock"&&Height>=280?3:Height<180?1:Height<260&&Width<310?2:3;
 /// <summary>
 /// stretchingAlarm stops StretchAlarmList from running again inside itself while it sets a height.
 /// alarmSizeHook makes sure its SizeChanged handler is attached only once.
 /// </summary>
 FrameworkElement alarmFooter;bool stretchingAlarm,alarmSizeHook;
 /// <summary>
 /// alarmScope takes one of 今天, 明天, 未来7天 or 全部, and VisibleAlarms filters on it. alarmSignature is
 /// the AlarmKey of the last alarm render. The text and date drafts live in fields so they survive
 /// Render, and the date draft starts 15 minutes ahead.
 /// </summary>
 string alarmScope="今天",alarmSignature="",alarmTextDraft="",alarmError="";bool alarmCreating,alarmComposing,alarmSaving,alarmViewIsEditor;DatePicker alarmDay;DateTime alarmDateDraft=DateTime.Now.AddMinutes(15);FrameworkElement alarmRoot;
 /// <summary>
 /// The edit drafts are copies of the task's values; the task itself only changes when
 /// SaveAlarmEdit succeeds. alarmListOffset keeps the alarm list's scroll position across rebuilds.
 /// </summary>
 Todo alarmEditTask;string alarmEditRevision,alarmEditText;DateTime alarmEditDue,alarmEditDeadline;bool alarmDeadlineExpanded;double alarmListOffset;ScrollViewer alarmList;DatePicker alarmEditDay,alarmDeadlineDay;
 /// <summary>
 /// The widget* fields point at elements inside the current card and are swapped whenever Render
 /// installs a fresh or cached view. renderingWidget blocks Render from running again inside
 /// itself.
 /// </summary>
 TextBlock widgetDigits,widgetHint;Border widgetFace;string widgetNearest;bool renderingWidget;Border clockFunctionBar,clockBodyHost;Button clockPrimaryAction;string clockViewsKey="";readonly Dictionary<string,ClockView> clockViews=new Dictionary<string,ClockView>();TextBlock clockIdleCaption,widgetNext;Ellipse widgetPriorityDot;
 /// <summary>
 /// Registers the panel under id "clock" at the given position with a 300×310 starting size.
 /// </summary>
 public ClockPanel(DesktopApp app,double x,double y):base(app,"clock","时间",x,y,300,310){
  // The header menu is rebuilt on every opening, so its check marks match the state at that
  // moment. The "···" options button is added to the header but collapsed.
  var options=UI.Button("···",Options);options.Visibility=Visibility.Collapsed;Header.ContextMenu=CreateClockMenu();Header.ContextMenuOpening+=(_,_)=>Header.ContextMenu=CreateClockMenu();options.Background=Brushes.Transparent;DockPanel.SetDock(options,Dock.Right);Header.Children.Insert(0,options);
  // Ticks run while the panel is visible or while a countdown runs, so a hidden countdown can
  // still finish and alert. The timer stops when the window closes.
  timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(50)};timer.Tick+=(_,_)=>{if(IsVisible||Timing.CountRunning)Tick();};timer.Start();Closed+=(_,_)=>timer.Stop();
  // A hidden panel ticks every 500 ms. A visible one ticks every 50 ms on the stopwatch, 100 ms
  // when seconds are shown and 250 ms otherwise.
  IsVisibleChanged+=(_,_)=>timer.Interval=TimeSpan.FromMilliseconds(!IsVisible?500:Page=="stopwatch"?50:App.State.ClockSeconds?100:250);
  // Only width changes over half a pixel rebuild, and none while Render is running, so the
  // resizing that Render itself causes does not start another rebuild.
  SizeChanged+=(_,e)=>{if(!renderingWidget&&Math.Abs(e.NewSize.Width-e.PreviousSize.Width)>.5)Render();};
  // The page tabs show while the pointer or the keyboard focus is inside the panel.
  MouseEnter+=(_,_)=>ShowClockFunctions(IsMouseOver||IsKeyboardFocusWithin);MouseLeave+=(_,_)=>ShowClockFunctions(IsMouseOver||IsKeyboardFocusWithin);IsKeyboardFocusWithinChanged+=(_,_)=>ShowClockFunctions(IsMouseOver||IsKeyboardFocusWithin);
  // Builds the first view once the handlers above are attached.
  Render();
 }
 /// <summary>
 /// The page is read from App.State each time, so it persists with the saved state.
 /// </summary>
 public string Page=>App.State.ClockPage;
 /// <summary>
 /// Names other than the four pages are ignored. If saving fails, the previous page is restored
 /// before ShowClockError renders, so the shown page always matches what is stored.
 /// </summary>
 public void SelectPage(string page){if(!new[]{"clock","alarm","stopwatch","countdown"}.Contains(page))return;var previous=Page;App.State.ClockPage=page;if(!App.TrySaveState(out var error)){App.State.ClockPage=previous;ShowClockError();return;}Render();}
 /// <summary>
 /// AutoHeight is turned back on so the panel refits its height to the new face.
 /// </summary>
 public void SetStyle(string style){App.State.ClockStyle=style;Place.AutoHeight=true;Render();Remember();App.Save();}
 public Todo? Nearest=>NearestAt(DateTime.Now);
 /// <summary>
 /// A task qualifies only if it is live, timed, not yet fired and has reminders enabled, with its
 /// reminder time strictly after now and at most one day ahead. At 10:00, a reminder at 10:00 is
 /// excluded and one at 10:00 the next day is included. Ties keep the task list's order.
 /// </summary>
 public Todo? NearestAt(DateTime now)=>App.State.Tasks.Where(t=>!t.Deleted&&!t.Done&&!t.AllDay&&!t.Fired&&!t.ReminderDisabled&&Model.ReminderAt(t)>now&&Model.ReminderAt(t)<=now.AddDays(1)).OrderBy(Model.ReminderAt).FirstOrDefault();
 /// <summary>
 /// A compact button (8/4 padding, 11 pt) used for every small action in the panel.
 /// </summary>
 Button Small(string label,Action action){var b=UI.Button(label,action);b.Padding=new Thickness(8,4,8,4);b.FontSize=11;return b;}
 /// <summary>
 /// Builds a page layout from Body directly; the folded and compact sizes are handed off to
 /// RenderFoldedClock and RenderCompact.
 /// </summary>
 void LegacyRenderClock(){
  TitleText.Text="时间";clockLayout=LayoutKind();compactClock=clockLayout==1||clockLayout==2;Header.Margin=new Thickness(0,0,0,compactClock?3:12);
  // Only an expanded stopwatch (50 ms) or an expanded analog clock (100 ms) ticks faster than 500
  // ms here.
  timer.Interval=TimeSpan.FromMilliseconds(Page=="stopwatch"&&!Place.Folded?50:Page=="clock"&&App.State.ClockStyle=="analog"&&!Place.Folded?100:500);QueueAppearance();Body.Children.Clear();
  if(Place.Folded){RenderFoldedClock();return;}
  if(compactClock){RenderCompact();return;}
  // These tabs cover clock, stopwatch and countdown only; the alarm page is reachable through
  // ClockTabs.
  var tabs=new StackPanel{Orientation=Orientation.Horizontal};foreach(var tab in new[]{new[]{"clock","时钟"},new[]{"stopwatch","秒表"},new[]{"countdown","倒计时"}}){var page=tab[0];var button=Small(tab[1],()=>SelectPage(page));button.Background=Page==page?UI.Accent:Brushes.Transparent;button.Foreground=Page==page?Brushes.White:UI.Ink;tabs.Children.Add(button);}Body.Children.Add(tabs);
  // The 94-wide date column exists only for the digital clock page; on every other page it is zero
  // and the date goes below the face instead.
  var timeRow=new Grid();timeRow.ColumnDefinitions.Add(new ColumnDefinition()); timeRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(Page=="clock"&&App.State.ClockStyle!="analog"?94:0)});readout=UI.Text("",Page=="clock"?30:30);readout.FontFamily=new FontFamily("Bahnschrift");timeRow.Children.Add(readout);date=UI.Text("",11);date.Foreground=UI.Muted;date.VerticalAlignment=VerticalAlignment.Center;if(Page=="clock"&&App.State.ClockStyle!="analog"){Grid.SetColumn(date,1);timeRow.Children.Add(date);}
  Body.Children.Add(timeRow);face=new Border();Body.Children.Add(face);if(Page!="clock"||App.State.ClockStyle=="analog")Body.Children.Add(date);
  controls=new StackPanel{Orientation=Orientation.Horizontal};Body.Children.Add(controls);
  if(Page=="stopwatch"){controls.Children.Add(Small(Timing.WatchRunning?"暂停":"开始",()=>{Timing.ToggleWatch();Render();}));controls.Children.Add(Small("重置",()=>{Timing.ResetWatch();Render();}));}
  if(Page=="countdown"){controls.Children.Add(Small(Timing.CountRunning?"暂停":"继续",()=>{Timing.ToggleCount();Render();}));controls.Children.Add(Small("重置",()=>{Timing.ResetCount();Render();}));controls.Children.Add(Small("设定…",SetCountdown));}
  // nearestId records which task the card shows, so LegacyTickClock can rebuild when a different
  // task becomes nearest.
  upcoming=new StackPanel{Margin=new Thickness(0,4,0,0)};Body.Children.Add(upcoming);var next=Nearest;nearestId=next?.Id;dueText=null;upcomingLabel=null;if(next!=null){
   var stack=new StackPanel();upcomingLabel=UI.Text((NaturalTime.Urgent(next,DateTime.Now)?"即将到期 · ":"接下来 · ")+next.Text,12);upcomingLabel.FontWeight=FontWeights.SemiBold;upcomingLabel.TextWrapping=TextWrapping.NoWrap;upcomingLabel.TextTrimming=TextTrimming.CharacterEllipsis;stack.Children.Add(upcomingLabel);
   dueText=UI.Text("",12);dueText.FontFamily=new FontFamily("Consolas");dueText.Foreground=UI.Accent;stack.Children.Add(dueText);
   // The snooze item adds 15 minutes to the task's Due through the first TasksPanel and does
   // nothing if none is open. The related-material item is added only when the task has a group.
   var card=UI.Button("",()=>App.FocusTodo(next));card.Content=stack;card.HorizontalContentAlignment=HorizontalAlignment.Stretch;card.Padding=new Thickness(4,0,4,0);card.Margin=new Thickness(0);card.Background=new SolidColorBrush(Color.FromArgb(24,191,137,41));card.ToolTip="点击查看待办 · 右键延后或打开相关资料";var menu=new ContextMenu();var snooze=new MenuItem{Header="延后15分钟"};snooze.Click+=(_,_)=>App.Panels.OfType<TasksPanel>().FirstOrDefault()?.SetDue(next,next.Due.AddMinutes(15));menu.Items.Add(snooze);if(!string.IsNullOrEmpty(next.Group)){var context=new MenuItem{Header="查看相关资料"};context.Click+=(_,_)=>App.FocusGroup(next.Group);menu.Items.Add(context);}card.ContextMenu=menu;upcoming.Children.Add(card);
  }
  Tick();
 }// Stopwatch/countdown can run in the background while another page is displayed.
 /// <summary>
 /// face and date are created here but not placed, so the tick code, which writes to both, has
 /// objects to write to.
 /// </summary>
 void RenderCompact(){
  TitleText.Text=Page=="clock"?"时钟":Page=="stopwatch"?"秒表":"倒计时";nearestId=Nearest?.Id;dueText=null;upcomingLabel=null;face=new Border();
  date=UI.Text("",10);readout=UI.Text("",clockLayout==1?22:26);readout.FontFamily=new FontFamily("Segoe UI");readout.TextWrapping=TextWrapping.NoWrap;readout.Margin=new Thickness(0);
  var dock=new DockPanel{LastChildFill=true};
  if(Page!="clock"){
   // On the countdown page the button reads 暂停 while running, 继续 while time remains and 设定
   // otherwise, and in that last case it opens SetCountdown instead of toggling.
   var action=Small(Page=="stopwatch"?(Timing.WatchRunning?"暂停":"开始"):(Timing.CountRunning?"暂停":Timing.Remaining>0?"继续":"设定"),()=>{if(Page=="stopwatch")Timing.ToggleWatch();else if(Timing.Remaining>0)Timing.ToggleCount();else SetCountdown();Render();});
   action.MinHeight=0;action.Height=28;action.Margin=new Thickness(6,0,0,0);action.Padding=new Thickness(6,2,6,2);DockPanel.SetDock(action,Dock.Right);dock.Children.Add(action);
  }
  dock.Children.Add(readout);Body.Children.Add(dock);
  var menu=new ContextMenu();
  // Page items are checkable, with the current page checked. Choosing one goes through SelectPage
  // and its save-and-rollback.
  foreach(var tab in new[]{new[]{"clock","时钟"},new[]{"stopwatch","秒表"},new[]{"countdown","倒计时"}}){var page=tab[0];var item=new MenuItem{Header=tab[1],IsCheckable=true,IsChecked=Page==page};item.Click+=(_,_)=>SelectPage(page);menu.Items.Add(item);}
  if(Page!="clock"){menu.Items.Add(new Separator());var reset=new MenuItem{Header="重置"};reset.Click+=(_,_)=>{if(Page=="stopwatch")Timing.ResetWatch();else Timing.ResetCount();Render();};menu.Items.Add(reset);}
  if(Page=="countdown"){var start=new MenuItem{Header="设定时长…"};start.Click+=(_,_)=>SetCountdown();menu.Items.Add(start);}
  var next=Nearest;if(next!=null){menu.Items.Add(new Separator());var open=new MenuItem{Header="查看临期待办",ToolTip=next.Text};open.Click+=(_,_)=>App.FocusTodo(next);menu.Items.Add(open);}
  // The menu is kept in compactMenu so Options can open the same menu from the header while the
  // panel is compact.
  var full=new MenuItem{Header="时间设置…"};full.Click+=(_,_)=>FullOptions();menu.Items.Add(full);compactMenu=menu;
  readout.ContextMenu=menu;readout.ToolTip="右键切换时钟、秒表、倒计时";
  // Layout 2 also gets a visible "▾" button that opens the menu under the readout, because a
  // right-click is the only other way in.
  if(clockLayout==2){var mode=Page=="clock"?"时钟 ▾":Page=="stopwatch"?"秒表 ▾":"倒计时 ▾";var function=Small(mode,()=>{menu.PlacementTarget=readout;menu.IsOpen=true;});function.Background=Brushes.Transparent;function.ContextMenu=menu;Body.Children.Add(function);}
  Tick();
 }
 /// <summary>
 /// A true result from Timing.Tick is treated as the countdown finishing. The alert is skipped when
 /// App.IsIsolated is set, but Render still runs. Its 重新开始 button goes to SetCountdown.
 /// </summary>
 void LegacyTickClock(){
  if(Timing.Tick()){if(!App.IsIsolated){SystemSounds.Exclamation.Play();var alert=UI.Dialog("倒计时结束",320);var stack=new StackPanel{Margin=new Thickness(20)};alert.Content=stack;stack.Children.Add(UI.Text("时间到了",20));stack.Children.Add(UI.Button("重新开始",()=>{alert.Close();SetCountdown();}));stack.Children.Add(UI.Button("完成",()=>alert.Close()));alert.Show();}Render();return;}
  if(Place.Folded){TickFoldedClock();return;}
  if(readout==null)return;
  // When a different task becomes nearest, the card built by the render is out of date, so the
  // whole view is rebuilt instead of patched.
  var next=Nearest;if(next?.Id!=nearestId){Render();return;}
  if(dueText!=null&&next!=null){upcomingLabel.Text=(NaturalTime.Urgent(next,DateTime.Now)?"即将到期 · ":"接下来 · ")+next.Text;var remaining=(Model.ReminderAt(next)-DateTime.Now).TotalSeconds;dueText.Text=TasksPanel.SoftDue(Model.ReminderAt(next),DateTime.Now);dueText.Foreground=EffectiveTextBrush;}
  face.Child=null;
  // Clock12 picks the hh (1–12) pattern and ClockSeconds adds :ss. At 14:05:09 that gives
  // "02:05:09" in 12-hour mode with seconds, or "14:05" in 24-hour mode without. In analog mode
  // the digits are hidden and a fresh DrawFace is placed on every tick.
  if(Page=="clock"){readout.Visibility=!compactClock&&App.State.ClockStyle=="analog"?Visibility.Collapsed:Visibility.Visible;SetClockDigits(readout,DateTime.Now.ToString(App.State.Clock12?(App.State.ClockSeconds?"hh:mm:ss":"hh:mm"):(App.State.ClockSeconds?"HH:mm:ss":"HH:mm")));if(!compactClock&&App.State.ClockStyle=="analog")face.Child=DrawFace();date.Text=DateTime.Now.ToString("M月d日\ndddd")+(App.State.Clock12?(DateTime.Now.Hour<12?" 上午":" 下午"):"");}
  else {readout.Visibility=Visibility.Visible;readout.Text=Page=="stopwatch"?WatchFormat(Timing.Elapsed):Format(Timing.Remaining);date.Text=Page=="stopwatch"?(Timing.WatchRunning?"运行中 · 切换页面不中断":"秒表已暂停"):(Timing.Completed?"倒计时已结束":Timing.CountRunning?"运行中 · 切换页面不中断":"设置时长后开始");}
  // With AutoHeight, the body is measured at the panel width minus 32 (at least 120) and the
  // height becomes the desired height plus 76, clamped to 160–380. A desired height of 200 gives
  // 276. This is skipped while the panel is being dragged.
  if(!App.IsDragging&&Place.AutoHeight){Body.Measure(new Size(Math.Max(120,Width-32),double.PositiveInfinity));Height=Math.Max(160,Math.Min(380,Body.DesiredSize.Height+76));Place.H=Height;App.LimitPanel(this);}
 }
 /// <summary>
 /// Empty when no upcoming-task card exists.
 /// </summary>
 public string UpcomingCountdown=>dueText?.Text??"";
 /// <summary>
 /// Works in whole centiseconds. Minutes are not wrapped into hours: 3725.678 s gives v = 372567
 /// and shows "62:05.67". Negative input shows "00:00.00".
 /// </summary>
 public static string WatchFormat(double seconds){var v=(long)Math.Floor(Math.Max(0,seconds)*100);return $"{v/6000:00}:{v/100%60:00}.{v%100:00}";}
 /// <summary>
 /// Hours are total hours, not wrapped at a day: 90061 s shows "25:01:01". Negative input shows
 /// "00:00:00".
 /// </summary>
 public static string Format(double seconds){var t=TimeSpan.FromSeconds(Math.Max(0,seconds));return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";}
 /// <summary>
 /// The 110-unit face is centred at (55,55). Angles run clockwise from 12 o'clock, so X uses sin
 /// and Y subtracts cos, because screen Y grows downward. At 3:30 the hour hand sits at (3 +
 /// 30/60)·π/6, which is 105°. The second hand is drawn only when seconds are enabled.
 /// </summary>
 Canvas DrawFace(){var c=new Canvas{Width=110,Height=110,HorizontalAlignment=HorizontalAlignment.Center};c.Children.Add(new Ellipse{Width=110,Height=110,Fill=new SolidColorBrush(Color.FromRgb(239,245,238))});for(int i=0;i<12;i++){var a=i*Math.PI/6;c.Children.Add(new Line{X1=55+45*Math.Sin(a),Y1=55-45*Math.Cos(a),X2=55+49*Math.Sin(a),Y2=55-49*Math.Cos(a),Stroke=UI.Muted,StrokeThickness=1.5});}var now=DateTime.Now;Hand(c,(now.Hour%12+now.Minute/60.0)*Math.PI/6,26,3);Hand(c,(now.Minute+now.Second/60.0)*Math.PI/30,40,2);if(App.State.ClockSeconds)Hand(c,(now.Second+now.Millisecond/1000.0)*Math.PI/30,43,1);return c;}
 void Hand(Canvas c,double a,double length,double thick){c.Children.Add(new Line{X1=55,Y1=55,X2=55+length*Math.Sin(a),Y2=55-length*Math.Cos(a),Stroke=UI.Accent,StrokeThickness=thick});}
 /// <summary>
 /// Presets start 5, 15 or 25 minutes at once. Custom input outside 0.1–1440 minutes, or input that
 /// does not parse, leaves the dialog open with no message.
 /// </summary>
 void LegacySetCountdown(){var win=UI.Dialog("设定倒计时",350);var stack=new StackPanel{Margin=new Thickness(18)};win.Content=stack;var presets=new StackPanel{Orientation=Orientation.Horizontal};foreach(int preset in new[]{5,15,25})presets.Children.Add(Small($"{preset}分钟",()=>{Timing.StartCount(preset*60);Render();win.Close();}));stack.Children.Add(presets);var minutes=UI.Input("10");stack.Children.Add(UI.Text("自定义分钟数（0.1—1440）",13));stack.Children.Add(minutes);stack.Children.Add(UI.Button("开始",()=>{if(!double.TryParse(minutes.Text,out var m)||m<.1||m>1440)return;Timing.StartCount(m*60);Render();win.Close();}));win.ShowDialog();}
 /// <summary>
 /// In compact mode the header opens the page-switching menu; otherwise it opens the full settings
 /// menu.
 /// </summary>
 void Options(){if(compactClock&&compactMenu!=null){compactMenu.PlacementTarget=Header;compactMenu.IsOpen=true;return;}FullOptions();}
 void FullOptions(){var menu=CreateClockMenu();menu.PlacementTarget=Header;menu.IsOpen=true;}
 /// <summary>
 /// Apply writes the seconds and 12-hour flags first, because SetStyle then renders and saves all
 /// three together.
 /// </summary>
 void LegacyFullOptions(){var win=UI.Dialog("时间设置",350);var stack=new StackPanel{Margin=new Thickness(18)};win.Content=stack;var style=new ComboBox{ItemsSource=new[]{"数字时钟","模拟表盘"},SelectedIndex=App.State.ClockStyle=="analog"?1:0};var sec=new CheckBox{Content="显示秒",IsChecked=App.State.ClockSeconds};var h12=new CheckBox{Content="12小时制",IsChecked=App.State.Clock12};stack.Children.Add(style);stack.Children.Add(sec);stack.Children.Add(h12);stack.Children.Add(UI.Button("应用",()=>{App.State.ClockSeconds=sec.IsChecked==true;App.State.Clock12=h12.IsChecked==true;SetStyle(style.SelectedIndex==1?"analog":"digital");win.Close();}));stack.Children.Add(UI.Button("外观与透明度…",()=>App.TransparencyDialog(this)));stack.Children.Add(UI.Button("添加日程 / 待办",()=>{win.Close();App.AddReminder();}));win.ShowDialog();}
 /// <summary>
 /// True both before the first start and after a countdown has run out, so the setup form shows in
 /// both cases.
 /// </summary>
 bool CountdownSetup=>!Timing.CountRunning&&Timing.Remaining<=0;
 /// <summary>
 /// The preview counts only text that parses to a finite value between 0.1 and 1440 minutes: "2.5"
 /// gives 150 s, and "abc" or "2000" give 0.
 /// </summary>
 double CountdownPreviewSeconds=>double.TryParse(inlineCountdownDraft,out var minutes)&&!double.IsNaN(minutes)&&!double.IsInfinity(minutes)&&minutes>=.1&&minutes<=1440?minutes*60:0;
 /// <summary>
 /// Under an hour it shows minutes and seconds, so 754 s is "12:34". From 3600 s on it switches to
 /// Format's hour form, so 3600 s is "01:00:00".
 /// </summary>
 static string CountdownDisplay(double seconds){var span=TimeSpan.FromSeconds(Math.Max(0,seconds));return seconds<3600?$"{(int)span.TotalMinutes:00}:{span.Seconds:00}":Format(seconds);}
 /// <summary>
 /// Adds the setup form while no countdown is set and the panel is expanded. Otherwise it adds the
 /// 暂停/继续/设定 and reset buttons.
 /// </summary>
 void BuildInlineCountdown(StackPanel content){
  if(CountdownSetup&&!Place.Folded){
   var setup=new StackPanel{Name="CountdownSetup",Margin=new Thickness(0,8,0,0)};
   var presets=new UniformGrid{Columns=4};
   var minutes=UI.Input(inlineCountdownDraft);minutes.Name="CountdownMinutes";OverviewMaterial.WidgetInput(minutes);minutes.Width=76;minutes.Height=36;minutes.Padding=new Thickness(8,3,8,3);minutes.FontSize=12;minutes.TextAlignment=TextAlignment.Center;minutes.Margin=new Thickness(8,0,8,0);
   var choices=new List<Button>();
   // Highlights the preset whose minutes equal the typed number, so "10" and "10.0" both mark the
   // 10-minute preset. Unparsable text compares as -1 and marks none.
   Action sync=()=>{var current=double.TryParse(minutes.Text,out var value)?value:-1;foreach(var choice in choices){var selected=current==(int)choice.Tag;((TextBlock)choice.Content).TextDecorations=selected?TextDecorations.Underline:null;choice.Foreground=selected?UI.Accent:UI.Ink;choice.FontWeight=selected?FontWeights.SemiBold:FontWeights.Normal;}};
   // Presets only fill the box; its TextChanged handler then updates the draft, the highlight and
   // the previewed digits. Nothing starts until the start button or Enter.
   foreach(int v in new[]{5,10,30,60}){int preset=v;var b=Small("",()=>{minutes.Text=preset.ToString();});b.Name=$"CountdownPreset{v}";b.Tag=v;b.Content=new TextBlock{Text=$"{v}分钟"};b.Background=Brushes.Transparent;b.Padding=new Thickness(2);b.Margin=new Thickness(0);b.MinWidth=0;b.Height=28;choices.Add(b);presets.Children.Add(b);}
   setup.Children.Add(presets);
   var stepper=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,8,0,10)};
   var label=UI.Text("自定义",11);label.VerticalAlignment=VerticalAlignment.Center;stepper.Children.Add(label);
   // 必须保留原生 TextBox：替换成带 ToggleButton 的部件将导致点击弹层且无法输入。
   stepper.Children.Add(minutes);
   var unit=UI.Text("分钟",11);unit.VerticalAlignment=VerticalAlignment.Center;stepper.Children.Add(unit);
   setup.Children.Add(stepper);
   var error=UI.Text("",10);error.Name="CountdownError";error.Visibility=Visibility.Collapsed;error.Margin=new Thickness(0,0,0,6);setup.Children.Add(error);
   // Bad input shows the range message, refocuses the box and refits the widget without
   // rebuilding, so the typed text stays. Valid input is kept as the next draft and started in
   // seconds, and the Render that follows shows the running state.
   Action start=()=>{if(!double.TryParse(minutes.Text,out var value)||double.IsNaN(value)||double.IsInfinity(value)||value<.1||value>1440){error.Text="请输入0.1—1440分钟";error.Visibility=Visibility.Visible;minutes.Focus();FitWidgetContent();return;}inlineCountdownDraft=minutes.Text;Timing.StartCount(value*60);Render();};
   var startButton=UI.Primary("开始倒计时",start);startButton.Name="StartInlineCountdown";OverviewMaterial.PrimaryButton(startButton);startButton.Margin=new Thickness(0);setup.Children.Add(startButton);
   // Each edit stores the draft, refreshes the preset highlight, hides any old error and redraws
   // the previewed digits.
   minutes.TextChanged+=(_,_)=>{inlineCountdownDraft=minutes.Text;sync();error.Visibility=Visibility.Collapsed;TickWidgetClock();};
   // The IME composition flags let the Enter handler below tell a composition commit from a real
   // submit.
   TextCompositionManager.AddPreviewTextInputStartHandler(minutes,(_,_)=>inlineCountdownComposing=true);TextCompositionManager.AddPreviewTextInputHandler(minutes,(_,_)=>inlineCountdownComposing=false);
   // 输入法确认中的 Enter 只应确认文字。
   minutes.PreviewKeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Return&&!inlineCountdownComposing){start();e.Handled=true;}};sync();content.Children.Add(setup);
   return;
  }
  // The running or paused form: the primary button toggles while time remains and otherwise goes
  // to SetCountdown. The reset button clears the countdown and rebuilds.
  var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,8,0,0)};
  var mainText=Timing.CountRunning?"暂停":Timing.Remaining>0?"继续":"设定";
  var main=UI.Primary(mainText,()=>{if(Timing.Remaining>0)Timing.ToggleCount();else SetCountdown();Render();});main.Name="CountdownPrimary";OverviewMaterial.PrimaryButton(main);main.Width=88;main.Margin=new Thickness(0,0,12,0);actions.Children.Add(main);
  var reset=Small("重置",()=>{Timing.ResetCount();Render();});reset.Name="ResetInlineCountdown";reset.Background=Brushes.Transparent;reset.Height=36;reset.Width=70;actions.Children.Add(reset);
  // clockPrimaryAction is kept so a cached view can relabel this button without a rebuild.
  clockPrimaryAction=main;content.Children.Add(actions);
 }
 /// <summary>
 /// Returns the dialog unshown; the caller decides how to show it. A valid start also switches the
 /// stored page to countdown before Render, though that is not saved here. Enter submits here
 /// without an IME check. An invalid value keeps the dialog and the typed text.
 /// </summary>
 internal Window CreateCountdownEditor(){var win=UI.Dialog("设定倒计时",350);var stack=new StackPanel{Margin=new Thickness(20)};win.Content=stack;var presets=new WrapPanel();foreach(int m in new[]{5,15,25})presets.Children.Add(Small($"{m}分钟",()=>{Timing.StartCount(m*60);Render();win.Close();}));stack.Children.Add(presets);stack.Children.Add(UI.Text("分钟数（0.1—1440）",12));var minutes=UI.Input("10");minutes.Name="CountdownMinutes";stack.Children.Add(minutes);var error=UI.Text("",11);stack.Children.Add(error);Action start=()=>{if(!double.TryParse(minutes.Text,out var value)||double.IsNaN(value)||double.IsInfinity(value)||value<.1||value>1440){error.Text="请输入0.1—1440分钟，输入已保留。";return;}Timing.StartCount(value*60);App.State.ClockPage="countdown";Render();win.Close();};stack.Children.Add(UI.Primary("开始倒计时",start));minutes.PreviewKeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Return){start();e.Handled=true;}};return win;}
 /// <summary>
 /// Resets the countdown, switches to the countdown page and unfolds the panel, then saves. On that
 /// page Render shows the inline setup form whenever CountdownSetup holds.
 /// </summary>
 void SetCountdown(){Timing.ResetCount();App.State.ClockPage="countdown";Place.Folded=false;Render();Remember();App.Save();}
 /// <summary>
 /// Items are matched by their header text, so a label renamed in CreateClockMenu must also be
 /// renamed here or its check mark stops updating.
 /// </summary>
 internal void SyncClockMenu(ContextMenu menu){foreach(var item in menu.Items.OfType<MenuItem>()){var h=Convert.ToString(item.Header);switch(h){case"时钟":item.IsChecked=Page=="clock";break;case"闹钟":item.IsChecked=Page=="alarm";break;case"秒表":item.IsChecked=Page=="stopwatch";break;case"倒计时":item.IsChecked=Page=="countdown";break;case"简约刻度表盘":item.IsChecked=App.State.ClockStyle=="analog";break;case"数字刻度表盘":item.IsChecked=App.State.ClockStyle=="analog-numbers";break;case"数字时钟":item.IsChecked=App.State.ClockStyle=="digital";break;case"显示秒":item.IsChecked=App.State.ClockSeconds;break;case"12小时制":item.IsChecked=App.State.Clock12;break;}}}
 internal ContextMenu CreateClockMenu(){
  var menu=new ContextMenu();
  // A checkable MenuItem toggles only itself on click, so after each action SyncClockMenu resets
  // every check mark from the real state, including after a failed save has rolled back.
  Action<string,Action,bool> item=(label,action,active)=>{var i=new MenuItem{Header=label,IsCheckable=true,IsChecked=active};i.Click+=(_,_)=>{action();SyncClockMenu(menu);};menu.Items.Add(i);};
  // Choosing a style also forces the clock page, unfolds the panel and turns AutoHeight on. All
  // four earlier values are captured first and restored together if the save fails. The tooltip
  // goes onto the item just added.
  foreach(var style in new[]{"analog","analog-numbers","digital"}){var value=style;item(style=="analog"?"简约刻度表盘":style=="analog-numbers"?"数字刻度表盘":"数字时钟",()=>{var oldStyle=App.State.ClockStyle;var oldPage=Page;var oldFolded=Place.Folded;var oldAuto=Place.AutoHeight;App.State.ClockStyle=value;App.State.ClockPage="clock";Place.Folded=false;Place.AutoHeight=true;if(!App.TrySaveState(out _)){App.State.ClockStyle=oldStyle;App.State.ClockPage=oldPage;Place.Folded=oldFolded;Place.AutoHeight=oldAuto;ShowClockError();return;}Render();Remember();App.Save();SyncClockMenu(menu);},App.State.ClockStyle==value);((MenuItem)menu.Items[menu.Items.Count-1]).ToolTip="选择样式后显示展开时钟";}
  // Flips the seconds flag, and flips it back if saving fails.
  item("显示秒",()=>{var old=App.State.ClockSeconds;App.State.ClockSeconds=!old;if(!App.TrySaveState(out _)){App.State.ClockSeconds=old;ShowClockError();return;}Render();},App.State.ClockSeconds);
  // Flips the 12-hour flag, and flips it back if saving fails.
  item("12小时制",()=>{var old=App.State.Clock12;App.State.Clock12=!old;if(!App.TrySaveState(out _)){App.State.Clock12=old;ShowClockError();return;}Render();},App.State.Clock12);
  var add=new MenuItem{Header="添加闹钟／待办提醒"};add.Click+=(_,_)=>OpenAlarmCreate();menu.Items.Add(add);
  AddAppearanceMenu(menu);return menu;
 }
 void ShowClockError(){Render();Body.Children.Add(UI.Text("设置未保存，请重试。",11));}
 internal void ApplyPolishedClockShape(){ApplyContentChrome();MinWidth=260;FitWidgetContent();}
 /// <summary>
 /// Builds the folded strip: large digits over one row holding the status text and two fixed-size
 /// buttons on the right.
 /// </summary>
 void RenderFoldedClock(){ApplyPolishedClockShape();TitleText.Text="时间";
  foldedTime=UI.Text("",24);foldedTime.Name="FoldedClockTime";foldedTime.FontFamily=new FontFamily("Bahnschrift");foldedTime.TextWrapping=TextWrapping.NoWrap;foldedTime.Margin=new Thickness(0);Body.Children.Add(foldedTime);
  var row=new DockPanel();
  // The quick button prefers the countdown: it toggles the countdown if one is running or has time
  // left, else the stopwatch if it is running or has elapsed time. With neither, it opens
  // SetCountdown.
  var quick=Small(Timing.CountRunning||Timing.WatchRunning?"暂停":Timing.Remaining>0||Timing.Elapsed>0?"继续":"倒计时",()=>{if(Timing.CountRunning||Timing.Remaining>0)Timing.ToggleCount();else if(Timing.WatchRunning||Timing.Elapsed>0)Timing.ToggleWatch();else SetCountdown();Render();});
  // 快捷按钮尺寸不因进度、暂停或倒计时文字变化而改变。
  quick.Height=25;quick.Padding=new Thickness(5,1,5,1);DockPanel.SetDock(quick,Dock.Right);row.Children.Add(quick);
  var alarm=foldedAlarm=Small("闹钟",OpenAlarmCreate);alarm.ToolTip="添加有时间的待办提醒";alarm.Height=25;alarm.Padding=new Thickness(5,1,5,1);DockPanel.SetDock(alarm,Dock.Right);row.Children.Add(alarm);
  foldedStatus=UI.Text("",10);foldedStatus.Margin=new Thickness(0);foldedStatus.TextTrimming=TextTrimming.CharacterEllipsis;foldedStatus.TextWrapping=TextWrapping.NoWrap;row.Children.Add(foldedStatus);
  Body.Children.Add(row);TickFoldedClock();
 }
 void TickFoldedClock(){TitleText.Text="时间";if(foldedTime==null)return;SetClockDigits(foldedTime,DateTime.Now.ToString(App.State.Clock12?(App.State.ClockSeconds?"hh:mm:ss":"hh:mm"):(App.State.ClockSeconds?"HH:mm:ss":"HH:mm")));
  // The status line shows the countdown first (with " · 暂停" when paused), then a running
  // stopwatch, then the next alarm time. The alarm button's label and tooltip follow Nearest.
  var next=Nearest;if(foldedAlarm!=null){foldedAlarm.Content=next==null?"闹钟":"闹钟 "+Model.ReminderAt(next).ToString("HH:mm");foldedAlarm.ToolTip=next==null?"添加有时间的待办提醒":next.Text+" · "+Model.ReminderAt(next).ToString("M/d HH:mm");}foldedStatus.Text=Timing.CountRunning||Timing.Remaining>0?"倒计时 "+Format(Timing.Remaining)+(Timing.CountRunning?"":" · 暂停"):Timing.WatchRunning?"计时 "+WatchFormat(Timing.Elapsed):next==null?"暂无闹钟":"闹钟 "+Model.ReminderAt(next).ToString("HH:mm");foldedStatus.ToolTip=next==null?foldedStatus.Text:next.Text+" · "+Model.ReminderAt(next).ToString("M/d HH:mm");}
 /// <summary>
 /// Tag holds the last string shown, so an unchanged value returns at once. Each character becomes
 /// its own inline TextBlock. Positions that differ from the previous string fade in from 0.6 and
 /// slide up 2 units over 160 ms when client-area animation is on. Going from "12:59" to "13:00"
 /// animates only indexes 1, 3 and 4. FillBehavior.Stop hands the values back to their bases
 /// afterwards. The automation name carries the whole string.
 /// </summary>
 static void SetClockDigits(TextBlock target,string value){if(Convert.ToString(target.Tag)==value)return;var previous=Convert.ToString(target.Tag)??"";target.Tag=value;AutomationProperties.SetName(target,value);target.Text=value;target.Inlines.Clear();for(int i=0;i<value.Length;i++){var digit=new InlineUIContainer(new TextBlock{Text=value[i].ToString(),FontFamily=target.FontFamily,FontSize=target.FontSize,Foreground=target.Foreground,FontWeight=target.FontWeight});var text=(TextBlock)digit.Child;if(i>=previous.Length||previous[i]!=value[i])if(SystemParameters.ClientAreaAnimation){text.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(.6,1,TimeSpan.FromMilliseconds(160)){FillBehavior=FillBehavior.Stop});var move=new TranslateTransform();text.RenderTransform=move;move.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(2,0,TimeSpan.FromMilliseconds(160)){FillBehavior=FillBehavior.Stop});}target.Inlines.Add(digit);}}
 /// <summary>
 /// Returns an empty menu when no TasksPanel is open. Kind 1 cancels the plan reminder and is
 /// offered only for a timed task that has a due time. Kind 2 cancels the deadline reminder. Each
 /// is offered only if not already cancelled. Success rebuilds; failure shows the save error.
 /// </summary>
 ContextMenu AlarmCancelMenu(Todo task){var menu=new ContextMenu();var owner=App.Panels.OfType<TasksPanel>().FirstOrDefault();if(owner==null)return menu;var plan=owner.PlanInfo(task);void add(string label,int kind){var i=new MenuItem{Header=label,Name=kind==1?"CancelPlanAlarm":"CancelDeadlineAlarm"};i.Click+=(_,_)=>{if(owner.SetAlarmCancelled(task,kind,true)){Render();return;}ShowClockError();};menu.Items.Add(i);}if(task.Due!=DateTime.MinValue&&!task.AllDay&&!plan.PlanReminderCancelled)add("取消计划提醒",1);if(plan.Deadline!=DateTime.MinValue&&!plan.DeadlineReminderCancelled)add("取消截止提醒",2);return menu;}
 /// <summary>
 /// True only while the expanded alarm page has been built.
 /// </summary>
 internal bool AlarmLayout=>Page=="alarm"&&!Place.Folded&&alarmRoot!=null;
 /// <summary>
 /// Measures the list at the content width (panel width minus 46, at least 180) and caps the result
 /// at 96.
 /// </summary>
 double AlarmListHeight(FrameworkElement list){list.Measure(new Size(Math.Max(180,Width-46),double.PositiveInfinity));return Math.Min(96,list.DesiredSize.Height);}
 /// <summary>
 /// The content's last child (the create button, or an editor's action row) is moved into the panel
 /// footer, so it stays outside the scrolled body.
 /// </summary>
 void InstallAlarmFooter(StackPanel content){alarmFooter=(FrameworkElement)content.Children[content.Children.Count-1];content.Children.Remove(alarmFooter);alarmFooter.Margin=new Thickness(6,5,22,4);SetFooter(alarmFooter);Place.AutoHeight=true;if(!alarmSizeHook){alarmSizeHook=true;SizeChanged+=(_,_)=>StretchAlarmList();}}
 /// <summary>
 /// Returns 0 outside the alarm layout or when no footer is installed.
 /// </summary>
 internal double MeasureAlarmFooter(double width){if(!AlarmLayout||alarmFooter==null)return 0;alarmFooter.Measure(new Size(width,double.PositiveInfinity));return alarmFooter.DesiredSize.Height;}
 /// <summary>
 /// Puts the list back to its natural height (at most 96) so the next measurement does not count a
 /// height left over from StretchAlarmList.
 /// </summary>
 internal void PrepareAlarmMeasure(){if(AlarmLayout&&!alarmCreating&&!AlarmEditing&&alarmList!=null)alarmList.Height=AlarmListHeight((FrameworkElement)alarmList.Content);}
 /// <summary>
 /// Gives the list whatever viewport height its siblings leave: 28 plus each other child's measured
 /// height is subtracted. With a 260 viewport and 100 of siblings the list becomes 132 high.
 /// Heights within half a unit are left as they are, and editors are never stretched.
 /// </summary>
 internal void StretchAlarmList(){if(!AlarmLayout||alarmCreating||AlarmEditing||alarmList==null||stretchingAlarm||scroll.ViewportHeight<=0)return;stretchingAlarm=true;try{if(!(alarmList.Parent is StackPanel content))return;double others=28;foreach(var child in content.Children.OfType<FrameworkElement>())if(child!=alarmList){child.Measure(new Size(Math.Max(180,Width-46),double.PositiveInfinity));others+=child.DesiredSize.Height;}double target=Math.Max(0,scroll.ViewportHeight-others);if(Math.Abs(alarmList.Height-target)>.5)alarmList.Height=target;}finally{stretchingAlarm=false;}}
 internal void ClearAlarmFooter(){if(alarmFooter!=null){SetFooter(null);alarmFooter=null;}}
 /// <summary>
 /// Future alarms always show. A past alarm shows only when its task has more than one alarm and at
 /// least one of them is still ahead, so a passed plan time stays next to a coming deadline. 未来7天
 /// covers today through the sixth day after. The result is sorted by time.
 /// </summary>
 internal List<TaskAlarm> VisibleAlarms(DateTime now){var all=App.Alarms();var groups=all.ToLookup(a=>a.Task.Id);var future=new HashSet<string>(all.Where(a=>a.At>=now).Select(a=>a.Task.Id));return all.Where(a=>a.At>=now||(groups[a.Task.Id].Count()>1&&future.Contains(a.Task.Id))).Where(a=>alarmScope=="全部"||(alarmScope=="今天"&&a.At.Date==now.Date)||(alarmScope=="明天"&&a.At.Date==now.Date.AddDays(1))||(alarmScope=="未来7天"&&a.At.Date>=now.Date&&a.At.Date<now.Date.AddDays(7))).OrderBy(a=>a.At).ToList();}
 /// <summary>
 /// The key changes with the scope, the width, the calendar day, or any alarm's id, text, time,
 /// kind, fired or disabled flag, or when an alarm passes now. Tick compares it with alarmSignature
 /// to decide whether to rebuild.
 /// </summary>
 string AlarmKey(DateTime now)=>alarmScope+"|"+Width+"|"+now.Date.Ticks+"|"+string.Join(";",App.Alarms().Select(a=>a.Task.Id+":"+a.Task.Text+":"+a.At.Ticks+":"+a.Kind+":"+a.Fired+":"+(a.At<now)+":"+a.Task.ReminderDisabled));
 /// <summary>
 /// Clears the clock widget references so TickWidgetClock does nothing on this page, records the
 /// alarm signature, and adds the 闹钟 caption to the overlay. The alarm page ticks every 500 ms.
 /// </summary>
 void RenderAlarm(){RememberAlarmList();widgetDigits=widgetHint=null;widgetFace=null;widgetNext=null;widgetPriorityDot=null;clockPrimaryAction=null;var now=DateTime.Now;alarmSignature=AlarmKey(now);clockIdleCaption=UI.Text("闹钟",11);clockIdleCaption.Margin=new Thickness(6,3,52,0);clockIdleCaption.IsHitTestVisible=false;Panel.SetZIndex(clockIdleCaption,100);ContentOverlayLayer.Children.Add(clockIdleCaption);
  // alarmViewIsEditor records whether the card just installed is an editor. Render checks it
  // together with clockBodyHost.Child to leave a live editor alone.
  var content=new StackPanel{Name="AlarmPage"};if(AlarmEditing)BuildAlarmEdit(content);else if(alarmCreating)BuildAlarmCreate(content);else BuildAlarmList(content,now);InstallAlarmFooter(content);var card=OverviewMaterial.Surface(content,OverviewMaterial.B("ControlSurface"),new Thickness(6,24,6,4),8);alarmRoot=card;alarmViewIsEditor=alarmCreating||AlarmEditing;if(clockBodyHost==null){clockBodyHost=new Border();Body.Children.Add(clockBodyHost);}clockBodyHost.Child=card;timer.Interval=TimeSpan.FromMilliseconds(500);FitWidgetContent(content);ShowClockFunctions(IsMouseOver||IsKeyboardFocusWithin);}
 /// <summary>
 /// The hero shows the next alarm that is due, unfired and enabled, and the count beside it counts
 /// only those alarms. The scope menu is built on each click; choosing a scope drops the list
 /// reference and its scroll offset before rebuilding. When the same task has an alarm of another
 /// kind, a second line shows it. A past one is marked 已过期 if kind bit 2 is set and 计划已过 otherwise.
 /// </summary>
 void BuildAlarmList(StackPanel content,DateTime now){var visible=VisibleAlarms(now);var next=visible.FirstOrDefault(a=>a.At>=now&&!a.Fired&&!a.Task.ReminderDisabled);var hero=new Grid{Name="AlarmHero",Height=64,Margin=new Thickness(0,0,0,5)};hero.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(112)});hero.ColumnDefinitions.Add(new ColumnDefinition());var big=UI.Text(next==null?"— —":next.At.ToString("HH:mm"),38);big.Name="NextAlarmTime";big.FontFamily=new FontFamily("Bahnschrift");big.FontWeight=FontWeights.SemiBold;big.Margin=new Thickness(0);big.VerticalAlignment=VerticalAlignment.Center;hero.Children.Add(big);var info=new StackPanel{VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(info,1);hero.Children.Add(info);var labelRow=new DockPanel{LastChildFill=true};var group=UI.Text("共"+visible.Count(a=>a.At>=now&&!a.Fired&&!a.Task.ReminderDisabled)+"次提醒",10);group.Name="AlarmCount";group.Margin=new Thickness(3,0,0,0);group.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(group,Dock.Right);labelRow.Children.Add(group);Button filter=null;filter=Small(alarmScope+" ▾",()=>{var menu=new ContextMenu();foreach(var selected in new[]{"今天","明天","未来7天","全部"}){var item=new MenuItem{Header=selected,IsCheckable=true,IsChecked=alarmScope==selected};item.Click+=(_,_)=>{alarmScope=selected;alarmList=null;alarmListOffset=0;Render();};menu.Items.Add(item);}filter.ContextMenu=menu;menu.PlacementTarget=filter;menu.IsOpen=true;});filter.Name="AlarmScope";filter.FontSize=11;filter.Padding=new Thickness(0);filter.Margin=new Thickness(0);filter.Height=22;filter.HorizontalAlignment=HorizontalAlignment.Left;filter.Background=Brushes.Transparent;labelRow.Children.Add(filter);info.Children.Add(labelRow);var title=UI.Text(next==null?"暂无待提醒闹钟":next.Task.Text,14);title.Name="NextAlarmTitle";title.FontWeight=FontWeights.SemiBold;title.Margin=new Thickness(0);title.MaxHeight=36;title.TextTrimming=TextTrimming.CharacterEllipsis;title.TextWrapping=TextWrapping.Wrap;title.ToolTip=next==null?"可切换日期范围或创建闹钟":next.Label+" · "+next.At.ToString("M/d HH:mm")+" · "+next.Task.Text;if(next!=null){var primary=Small("",()=>OpenAlarmEdit(next.Task));primary.Name="AlarmHeroEdit";primary.ContextMenu=AlarmCancelMenu(next.Task);primary.Content=title;primary.Background=Brushes.Transparent;primary.Margin=new Thickness(0);primary.Padding=new Thickness(0);primary.HorizontalContentAlignment=HorizontalAlignment.Stretch;primary.ToolTip="单击编辑；右键取消对应提醒";info.Children.Add(primary);var second=App.Alarms().FirstOrDefault(a=>a.Task.Id==next.Task.Id&&a.Kind!=next.Kind);if(second!=null){title.MaxHeight=20;title.TextWrapping=TextWrapping.NoWrap;var line=UI.Text(second.Label+" "+second.At.ToString(second.At.Date==now.Date?"HH:mm":"M/d HH:mm")+(second.At<now?((second.Kind&2)!=0?" · 已过期":" · 计划已过"):""),10);line.Name="AlarmHeroSecondary";line.Foreground=UI.Muted;line.Margin=new Thickness(0);line.TextWrapping=TextWrapping.NoWrap;line.TextTrimming=TextTrimming.CharacterEllipsis;info.Children.Add(line);}}else info.Children.Add(title);
  // A one-unit divider between the hero and the list.
  content.Children.Add(hero);content.Children.Add(new Border{Height=1,Background=new SolidColorBrush(Color.FromArgb(55,117,130,137)),Margin=new Thickness(0,0,0,4)});
  // The hero's task is left out of the list. The remaining alarms are grouped per task, and groups
  // are ordered by their earliest future alarm; groups with only past alarms sort last. Each time
  // is tagged 已过期 for past alarms with kind bit 2, 已提醒 for past fired ones, 计划已过 for other past
  // ones, and 不提醒 for disabled tasks. Past times are drawn in amber.
  var list=new StackPanel();var panel=App.Panels.OfType<TasksPanel>().FirstOrDefault();foreach(var grouped in visible.Where(a=>next==null||a.Task.Id!=next.Task.Id).GroupBy(a=>a.Task.Id).OrderBy(g=>g.Where(a=>a.At>=now).Select(a=>a.At).DefaultIfEmpty(DateTime.MaxValue).Min())){var task=grouped.First().Task;var active=new Grid();active.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(15)});active.ColumnDefinitions.Add(new ColumnDefinition());active.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(12)});var marker=new Ellipse{Width=7,Height=7,Fill=panel==null?UI.Accent:panel.OverviewLevelBrush(task),VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,5,5,0)};active.Children.Add(marker);var labels=new StackPanel();Grid.SetColumn(labels,1);active.Children.Add(labels);var name=UI.Text(task.Text,13);name.FontWeight=FontWeights.SemiBold;name.Margin=new Thickness(0);name.TextWrapping=TextWrapping.NoWrap;name.TextTrimming=TextTrimming.CharacterEllipsis;labels.Children.Add(name);var times=new WrapPanel{Margin=new Thickness(0,2,0,0)};foreach(var alarm in grouped){string suffix=alarm.At<now?((alarm.Kind&2)!=0?" · 已过期":alarm.Fired?" · 已提醒":" · 计划已过"):task.ReminderDisabled?" · 不提醒":"";var time=UI.Text(alarm.Label+" "+alarm.At.ToString(alarm.At.Date==now.Date?"HH:mm":"M/d HH:mm")+suffix,11);time.Name="AlarmTime";time.Margin=new Thickness(0,0,10,0);time.Foreground=alarm.At<now?new SolidColorBrush(Color.FromRgb(177,121,32)):UI.Muted;times.Children.Add(time);}labels.Children.Add(times);var arrow=UI.Text("›",16);arrow.Margin=new Thickness(0);arrow.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(arrow,2);active.Children.Add(arrow);
   // 指定活动条目右键单击，不再整块列表使用最近位置。
   var item=Small("",()=>OpenAlarmEdit(task));item.Name="AlarmTask";item.ContextMenu=AlarmCancelMenu(task);item.Tag=task.Id;item.Content=active;item.Padding=new Thickness(0,5,0,5);item.Margin=new Thickness(0);item.HorizontalContentAlignment=HorizontalAlignment.Stretch;item.Background=Brushes.Transparent;item.ToolTip="单击编辑；右键取消对应提醒："+task.Text;list.Children.Add(new Border{Child=item,BorderBrush=new SolidColorBrush(Color.FromArgb(55,117,130,137)),BorderThickness=new Thickness(0,0,0,1)});}
  // This placeholder is tested against the whole visible set, so it shows only when the scope
  // holds no alarms at all.
  if(visible.Count==0){var empty=UI.Text("创建闹钟，或在待办右键恢复提醒",11);empty.Margin=new Thickness(0,10,0,0);list.Children.Add(empty);}
  // 历史闹钟不挤占文本输入框；滚动使列表、闹钟页和输入页保持一致。
  var viewer=new ScrollViewer{Name="AlarmList",Content=list,Height=AlarmListHeight(list),Style=OverviewMaterial.ScrollStyle,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};alarmList=viewer;double restoreOffset=alarmListOffset;viewer.Loaded+=(_,_)=>viewer.ScrollToVerticalOffset(restoreOffset);content.Children.Add(viewer);var create=Small("＋ 创建闹钟",()=>OpenAlarmCreate());create.Name="CreateAlarm";OverviewMaterial.PrimaryButton(create);create.Margin=new Thickness(0,5,0,0);content.Children.Add(create);}
 /// <summary>
 /// If SelectPage could not save the page switch, the page is still the old one and nothing opens.
 /// An empty draft whose time has passed is moved 15 minutes ahead. Focus is deferred through the
 /// dispatcher so the new title box is in the visual tree first.
 /// </summary>
 internal void OpenAlarmCreate(){RememberAlarmList();alarmEditTask=null;SelectPage("alarm");if(Page!="alarm")return;Place.Folded=false;alarmCreating=true;alarmViewIsEditor=false;alarmError="";if(alarmTextDraft.Length==0&&alarmDateDraft<=DateTime.Now)alarmDateDraft=DateTime.Now.AddMinutes(15);Render();Dispatcher.BeginInvoke(new Action(()=>{var input=FindAlarmInput(alarmRoot);if(input!=null){Activate();input.Focus();Keyboard.Focus(input);}}));}
 /// <summary>
 /// The create and edit editors both name their title box "AlarmTitle", so this lookup serves
 /// both.
 /// </summary>
 TextBox FindAlarmInput(DependencyObject node){if(node==null)return null;if(node is TextBox t&&t.Name=="AlarmTitle")return t;for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++){var found=FindAlarmInput(VisualTreeHelper.GetChild(node,i));if(found!=null)return found;}return null;}
 /// <summary>
 /// The create form reads from and writes to the alarm drafts, so text, day and time survive
 /// rebuilds and a cancelled attempt.
 /// </summary>
 void BuildAlarmCreate(StackPanel content){
  var title=UI.Text("创建闹钟",13);title.Margin=new Thickness(0,0,0,5);content.Children.Add(title);
  var text=UI.Input(alarmTextDraft);text.Name="AlarmTitle";OverviewMaterial.WidgetInput(text);text.Margin=new Thickness(0);text.ToolTip="提醒内容";
  text.TextChanged+=(_,_)=>alarmTextDraft=text.Text;
  TextCompositionManager.AddPreviewTextInputStartHandler(text,(_,_)=>alarmComposing=true);TextCompositionManager.AddPreviewTextInputHandler(text,(_,_)=>alarmComposing=false);
  // Enter saves unless an IME composition is open. Escape closes the form but keeps the drafts for
  // next time.
  text.PreviewKeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Return&&!alarmComposing){SaveAlarm();e.Handled=true;return;}if(e.Key==System.Windows.Input.Key.Escape){alarmCreating=false;Render();e.Handled=true;}};content.Children.Add(text);
  content.Children.Add(UI.Text("计划时间",11));
  var dateRow=new Grid();dateRow.ColumnDefinitions.Add(new ColumnDefinition());dateRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(48)});dateRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(48)});
  // A new day keeps the draft's time of day.
  var day=new DatePicker{Name="AlarmDay",SelectedDate=alarmDateDraft.Date,Margin=new Thickness(0)};alarmDay=day;day.SelectedDateChanged+=(_,_)=>{if(day.SelectedDate.HasValue)alarmDateDraft=day.SelectedDate.Value.Date+alarmDateDraft.TimeOfDay;};dateRow.Children.Add(day);
  // Changing the hour keeps the day and minute: a draft at 09:45 set to hour 14 becomes 14:45 on
  // the same day.
  var hour=new ComboBox{Name="AlarmHour",ItemsSource=Enumerable.Range(0,24).Select(i=>i.ToString("00")),SelectedIndex=alarmDateDraft.Hour,Margin=new Thickness(3,0,0,0)};hour.SelectionChanged+=(_,_)=>{if(hour.SelectedIndex>=0)alarmDateDraft=alarmDateDraft.Date.AddHours(hour.SelectedIndex).AddMinutes(alarmDateDraft.Minute);};Grid.SetColumn(hour,1);dateRow.Children.Add(hour);
  // Changing the minute keeps the day and hour; seconds drop to zero.
  var minute=new ComboBox{Name="AlarmMinute",ItemsSource=Enumerable.Range(0,60).Select(i=>i.ToString("00")),SelectedIndex=alarmDateDraft.Minute,Margin=new Thickness(3,0,0,0)};minute.SelectionChanged+=(_,_)=>{if(minute.SelectedIndex>=0)alarmDateDraft=alarmDateDraft.Date.AddHours(alarmDateDraft.Hour).AddMinutes(minute.SelectedIndex);};Grid.SetColumn(minute,2);dateRow.Children.Add(minute);content.Children.Add(dateRow);
  // Shows the pending error in red, or a neutral hint when there is none.
  var status=UI.Text(alarmError.Length==0?"创建后加入待办列表":alarmError,10);status.Name="AlarmError";status.Margin=new Thickness(0,5,0,5);if(alarmError.Length>0)status.Foreground=Brushes.Firebrick;content.Children.Add(status);
  // Cancel only leaves create mode; the drafts stay.
  var actions=new Grid();actions.ColumnDefinitions.Add(new ColumnDefinition());actions.ColumnDefinitions.Add(new ColumnDefinition());var cancel=Small("取消",()=>{alarmCreating=false;Render();});cancel.Name="CancelAlarm";cancel.Height=36;actions.Children.Add(cancel);var save=Small("创建闹钟",SaveAlarm);save.Name="SaveAlarm";OverviewMaterial.PrimaryButton(save);Grid.SetColumn(save,1);actions.Children.Add(save);content.Children.Add(actions);
 }
 /// <summary>
 /// Does nothing during IME composition. The day is valid only if the picker has a selection and
 /// its text parses, so half-typed date text fails. Errors are written into the form in place,
 /// without Render, so typed input stays.
 /// </summary>
 void SaveAlarm(){if(alarmComposing)return;var input=FindAlarmInput(alarmRoot);string saveText=alarmTextDraft.Trim();bool validDay=alarmDay!=null&&alarmDay.SelectedDate.HasValue&&DateTime.TryParse(alarmDay.Text,out _);if(saveText.Length==0||validDay!=true||alarmDateDraft<=DateTime.Now){alarmError=saveText.Length==0?"请输入提醒内容":"请选择将来的计划时间";if(input!=null)input.ToolTip=alarmError;var status=FindAlarmStatus(alarmRoot);if(status!=null){status.Text=alarmError;status.Foreground=Brushes.Firebrick;}return;}
  // Seconds are dropped, so 14:30:45 is saved as 14:30:00. alarmSaving holds Render off during
  // CreateTask and is cleared even if CreateTask throws. With no tasks panel, nothing is created
  // and the error path below runs.
  var panel=App.Panels.OfType<TasksPanel>().FirstOrDefault();Todo created=null;alarmSaving=true;try{created=panel?.CreateTask(saveText,new DateTime(alarmDateDraft.Year,alarmDateDraft.Month,alarmDateDraft.Day,alarmDateDraft.Hour,alarmDateDraft.Minute,0),"",false,false);}finally{alarmSaving=false;}
  // A null result (no tasks panel, or CreateTask returned nothing) keeps the form and drafts and
  // only shows the error.
  if(created==null){alarmError="未保存，输入已保留，请重试";var status=FindAlarmStatus(alarmRoot);if(status!=null){status.Text=alarmError;status.Foreground=Brushes.Firebrick;}return;}
  // alarmCreating is cleared before Render so the editor guard lets the list rebuild. The scope
  // then jumps to today, tomorrow or all, so the new alarm is in view.
  alarmCreating=false;alarmTextDraft="";alarmError="";alarmScope=created.Due.Date==DateTime.Today?"今天":created.Due.Date==DateTime.Today.AddDays(1)?"明天":"全部";Render();}
 /// <summary>
 /// Depth-first search for the TextBlock named "AlarmError", which both editors create.
 /// </summary>
 TextBlock FindAlarmStatus(DependencyObject node){if(node==null)return null;if(node is TextBlock t&&t.Name=="AlarmError")return t;for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++){var found=FindAlarmStatus(VisualTreeHelper.GetChild(node,i));if(found!=null)return found;}return null;}
 /// <summary>
 /// Editing mode is defined only by whether a task is held.
 /// </summary>
 bool AlarmEditing=>alarmEditTask!=null;
 /// <summary>
 /// The offset is read only once the list is loaded, because an unloaded viewer would report 0 and
 /// wipe the saved position.
 /// </summary>
 void RememberAlarmList(){if(alarmList!=null&&alarmList.IsLoaded)alarmListOffset=alarmList.VerticalOffset;}
 /// <summary>
 /// Done, deleted or detached tasks are not opened. The text, due time and deadline are copied into
 /// drafts, so cancelling leaves the task unchanged until SaveAlarmEdit runs.
 /// </summary>
 void OpenAlarmEdit(Todo task){var panel=App.Panels.OfType<TasksPanel>().FirstOrDefault();if(panel==null||task.Done||task.Deleted||!App.State.Tasks.Contains(task))return;RememberAlarmList();alarmEditTask=task;alarmEditRevision=panel.AlarmEditRevision(task);alarmEditText=task.Text;alarmEditDue=task.Due;alarmEditDeadline=panel.PlanInfo(task).Deadline;alarmDeadlineExpanded=false;alarmComposing=false;alarmCreating=false;alarmError="";Render();FocusAlarmEditor();}
 /// <summary>
 /// Deferred so the editor built by the preceding Render exists before focus is set.
 /// </summary>
 void FocusAlarmEditor()=>Dispatcher.BeginInvoke(new Action(()=>{var input=FindAlarmInput(alarmRoot);if(input!=null){Activate();input.Focus();Keyboard.Focus(input);}}));
 /// <summary>
 /// Clearing the task ends editing, so the Render guard lets the list rebuild.
 /// </summary>
 void CloseAlarmEdit(){alarmEditTask=null;alarmComposing=false;alarmError="";Render();}
 /// <summary>
 /// Updates the error text in place and refits, leaving every editor field as typed.
 /// </summary>
 void AlarmEditError(string error){alarmError=error;var status=FindAlarmStatus(alarmRoot);if(status!=null){status.Text=error;status.Foreground=Brushes.Firebrick;}FitWidgetContent();}
 /// <summary>
 /// Builds a day picker plus hour and minute combos, named from prefix. On load the picker's inner
 /// text box and button column are narrowed to fit. picker returns the DatePicker so validation can
 /// check its text later.
 /// </summary>
 FrameworkElement AlarmTimeFields(string prefix,DateTime initial,Action<DateTime> changed,out DatePicker picker){var draft=initial;var row=new Grid();row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(44)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(44)});var day=new DatePicker{Name=prefix+"Day",SelectedDate=initial.Date,Margin=new Thickness(0),MinWidth=0,FontSize=11,Padding=new Thickness(0)};picker=day;day.Loaded+=(_,_)=>{day.ApplyTemplate();if(day.Template.FindName("PART_TextBox",day) is TextBox box){box.Padding=new Thickness(2,8,0,8);box.FontSize=11;}if(day.Template.FindName("PART_Button",day) is Button button&&button.Parent is Grid buttonRow&&buttonRow.ColumnDefinitions.Count>1)buttonRow.ColumnDefinitions[1].Width=new GridLength(24);};row.Children.Add(day);var hour=new ComboBox{Name=prefix+"Hour",ItemsSource=Enumerable.Range(0,24).Select(i=>i.ToString("00")),SelectedIndex=initial.Hour,Margin=new Thickness(3,0,0,0),Padding=new Thickness(2)};Grid.SetColumn(hour,1);row.Children.Add(hour);var minute=new ComboBox{Name=prefix+"Minute",ItemsSource=Enumerable.Range(0,60).Select(i=>i.ToString("00")),SelectedIndex=initial.Minute,Margin=new Thickness(3,0,0,0),Padding=new Thickness(2)};Grid.SetColumn(minute,2);row.Children.Add(minute);
  // Reports a new value only when all three fields have a selection. It combines date, hour and
  // minute with seconds at zero.
  Action update=()=>{if(day.SelectedDate.HasValue&&hour.SelectedIndex>=0&&minute.SelectedIndex>=0){draft=day.SelectedDate.Value.Date.AddHours(hour.SelectedIndex).AddMinutes(minute.SelectedIndex);changed(draft);}};day.SelectedDateChanged+=(_,_)=>update();hour.SelectionChanged+=(_,_)=>update();minute.SelectionChanged+=(_,_)=>update();return row;}
 /// <summary>
 /// 查看待办 checks that the task still exists before opening its editor window; a removed task gets an
 /// error and the inputs stay.
 /// </summary>
 void BuildAlarmEdit(StackPanel content){var task=alarmEditTask!;var owner=App.Panels.OfType<TasksPanel>().FirstOrDefault();var bar=new DockPanel();var details=Small("查看待办 ↗",()=>{if(owner==null||task.Deleted||!App.State.Tasks.Contains(task)){AlarmEditError("待办已移除，输入已保留");return;}var window=owner.CreateTaskActionEditor(task);window.Owner=this;window.Show();});details.Name="AlarmDetails";details.FontSize=11;details.Background=Brushes.Transparent;details.Margin=new Thickness(0);details.Padding=new Thickness(0);DockPanel.SetDock(details,Dock.Right);bar.Children.Add(details);var back=Small("‹ 闹钟",CloseAlarmEdit);back.Name="AlarmBack";back.Background=Brushes.Transparent;back.Margin=new Thickness(0);back.Padding=new Thickness(0);back.HorizontalAlignment=HorizontalAlignment.Left;bar.Children.Add(back);content.Children.Add(bar);
  // The title box carries the same "AlarmTitle" name as the create form so FindAlarmInput finds
  // it.
  var text=UI.Input(alarmEditText);text.Name="AlarmTitle";OverviewMaterial.WidgetInput(text);text.Margin=new Thickness(0,5,0,4);text.ToolTip="提醒内容";text.TextChanged+=(_,_)=>alarmEditText=text.Text;TextCompositionManager.AddPreviewTextInputStartHandler(text,(_,_)=>alarmComposing=true);TextCompositionManager.AddPreviewTextInputHandler(text,(_,_)=>alarmComposing=false);content.Children.Add(text);
  // Both pickers are cleared first, so validation treats a field that is not shown as valid.
  alarmEditDay=null;alarmDeadlineDay=null;
  // Plan-time fields appear only for a timed task, so alarmEditDay stays null for all-day or
  // undated tasks.
  bool hasReminder=alarmEditDue!=DateTime.MinValue&&!task.AllDay;if(hasReminder){var label=UI.Text("计划时间",11);label.Margin=new Thickness(0,3,0,4);content.Children.Add(label);content.Children.Add(AlarmTimeFields("AlarmEdit",alarmEditDue,v=>alarmEditDue=v,out alarmEditDay));}
  // Shown only for a task with a deadline. The toggle expands or collapses the fields without a
  // rebuild, and its label follows the edited deadline as it changes.
  if(alarmEditDeadline!=DateTime.MinValue){var group=new StackPanel{Margin=new Thickness(0,4,0,0)};var fields=new Border{Visibility=alarmDeadlineExpanded?Visibility.Visible:Visibility.Collapsed};var edit=Small("截止 "+alarmEditDeadline.ToString("M/d HH:mm")+" · 修改",()=>{alarmDeadlineExpanded=!alarmDeadlineExpanded;fields.Visibility=alarmDeadlineExpanded?Visibility.Visible:Visibility.Collapsed;FitWidgetContent();});edit.Name="AlarmDeadlineToggle";edit.Foreground=UI.Muted;edit.FontSize=11;edit.Background=Brushes.Transparent;edit.Padding=new Thickness(0);edit.Margin=new Thickness(0);edit.Height=24;edit.HorizontalAlignment=HorizontalAlignment.Left;group.Children.Add(edit);fields.Child=AlarmTimeFields("AlarmDeadline",alarmEditDeadline,v=>{alarmEditDeadline=v;edit.Content="截止 "+v.ToString("M/d HH:mm")+" · 修改";},out alarmDeadlineDay);group.Children.Add(fields);content.Children.Add(group);}
  // Always present, even when empty, so AlarmEditError has a target.
  var status=UI.Text(alarmError,10);status.Name="AlarmError";status.Foreground=Brushes.Firebrick;status.Margin=new Thickness(0,4,0,4);content.Children.Add(status);
  var actions=new Grid{Margin=new Thickness(0,4,0,0)};actions.ColumnDefinitions.Add(new ColumnDefinition());actions.ColumnDefinitions.Add(new ColumnDefinition());var cancel=Small("取消",CloseAlarmEdit);cancel.Name="CancelAlarmEdit";cancel.Height=36;actions.Children.Add(cancel);var save=Small("保存",SaveAlarmEdit);save.Name="SaveAlarmEdit";OverviewMaterial.PrimaryButton(save);Grid.SetColumn(save,1);actions.Children.Add(save);content.Children.Add(actions);
  // Key handling sits on the content panel, so Escape closes from any field. Enter saves only when
  // it comes from the title box and no IME composition is open.
  content.KeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Escape&&!alarmComposing){CloseAlarmEdit();e.Handled=true;}else if(e.Key==System.Windows.Input.Key.Return&&!alarmComposing&&e.OriginalSource==text){SaveAlarmEdit();e.Handled=true;}};
 }
 /// <summary>
 /// A null picker passes, since its fields are not shown. Otherwise there must be a selection, and
 /// the text must parse to that same date.
 /// </summary>
 bool AlarmDayValid(DatePicker day)=>day==null||(day.SelectedDate.HasValue&&DateTime.TryParse(day.Text,out var parsed)&&parsed.Date==day.SelectedDate.Value.Date);
 /// <summary>
 /// Checks text first, then both dates. If no TasksPanel is available the save ends silently.
 /// </summary>
 void SaveAlarmEdit(){if(!AlarmEditing||alarmComposing)return;var task=alarmEditTask!;var panel=App.Panels.OfType<TasksPanel>().FirstOrDefault();var text=(alarmEditText??"").Trim();if(text.Length==0){AlarmEditError("请输入提醒内容");return;}if(!AlarmDayValid(alarmEditDay)||!AlarmDayValid(alarmDeadlineDay)){AlarmEditError("请选择有效日期");return;}var plan=panel?.PlanInfo(task);if(plan==null)return;
  // A time that was not changed may already be in the past; only edited times must be later than
  // now. alarmSaving holds Render off during the save and is cleared even if the save throws. On
  // failure the editor stays open with the error.
  if((alarmEditDue!=task.Due&&alarmEditDue<=DateTime.Now)||(alarmEditDeadline!=plan.Deadline&&alarmEditDeadline<=DateTime.Now)){AlarmEditError("修改的时间需晚于现在");return;}alarmSaving=true;bool success;string error;try{success=panel!.SaveAlarmEdit(task,alarmEditRevision!,text,alarmEditDue,alarmEditDeadline,out error);}finally{alarmSaving=false;}if(!success){AlarmEditError(error);return;}CloseAlarmEdit();}
 /// <summary>
 /// The tab bar fades out and stops taking clicks when hidden. The idle caption shows exactly when
 /// the tabs do not. The date hint is hidden behind the tabs only when it sits in the overlay,
 /// which is the analog layout.
 /// </summary>
 internal void ShowClockFunctions(bool show){if(clockFunctionBar==null)return;clockFunctionBar.Opacity=show?1:0;clockFunctionBar.IsHitTestVisible=show;
  if(clockIdleCaption!=null)clockIdleCaption.Opacity=show?0:1;if(widgetHint!=null)widgetHint.Opacity=ReferenceEquals(widgetHint.Parent,ContentOverlayLayer)&&show?0:1;}
 /// <summary>
 /// Creates the tab bar once and keeps it in the overlay afterwards. On each call it resizes the
 /// bar to the panel width minus 114 (at least 80) and re-marks the current page from each button's
 /// name.
 /// </summary>
 void RefreshClockFunctions(){var overlay=ContentOverlayLayer;if(overlay==null)return;if(clockFunctionBar==null){clockFunctionBar=new Border{Name="ClockFunctions",Height=24,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(38,0,0,0),CornerRadius=new CornerRadius(6),Background=Brushes.Transparent,Child=ClockTabs()};overlay.Children.Add(clockFunctionBar);}clockFunctionBar.Width=Math.Max(80,Width-114);foreach(Button button in((Panel)clockFunctionBar.Child).Children){var mode=button.Name.Substring("ClockMode".Length);var text=(TextBlock)button.Content;text.TextDecorations=Page==mode?TextDecorations.Underline:null;button.Foreground=Page==mode?UI.Accent:UI.Muted;button.FontWeight=Page==mode?FontWeights.SemiBold:FontWeights.Normal;}ShowClockFunctions(IsMouseOver||IsKeyboardFocusWithin);}
 /// <summary>
 /// Buttons are named "ClockMode" plus the page id, and RefreshClockFunctions reads the page back
 /// from that name.
 /// </summary>
 Panel ClockTabs(){var row=new UniformGrid{Columns=4};foreach(var tab in new[]{new[]{"clock","时钟"},new[]{"alarm","闹钟"},new[]{"stopwatch","秒表"},new[]{"countdown","倒计时"}}){var mode=tab[0];var button=Small(tab[1],()=>SelectPage(mode));button.Name="ClockMode"+mode;button.ToolTip="切换到"+tab[1];AutomationProperties.SetName(button,tab[1]);button.Height=24;button.MinWidth=0;button.Padding=new Thickness(0);button.Margin=new Thickness(0);button.Background=Brushes.Transparent;button.Content=new TextBlock{Text=tab[1],TextDecorations=Page==mode?TextDecorations.Underline:null};button.Foreground=Page==mode?UI.Accent:UI.Muted;button.FontWeight=Page==mode?FontWeights.SemiBold:FontWeights.Normal;row.Children.Add(button);}return row;}
 /// <summary>
 /// Returns without work while a render or a save is running. It also returns while an alarm create
 /// or edit form is the card installed on screen, so a timer tick cannot wipe what the user is
 /// typing.
 /// </summary>
 public void Render(){if(renderingWidget||alarmSaving||(Page=="alarm"&&!Place.Folded&&(alarmCreating||AlarmEditing)&&alarmViewIsEditor&&clockBodyHost!=null&&ReferenceEquals(clockBodyHost.Child,alarmRoot)))return;renderingWidget=true;try{
  MinWidth=260;
  // 进入折叠或离开闹钟时，候选底部操作栏永久退出布局。
  if(Page!="alarm"||Place.Folded)ClearAlarmFooter();
  // Changing fold state, style, width or the seconds setting empties the view cache. Overlay text
  // from the previous view is removed before any new view is attached. The alarm page goes to
  // RenderAlarm and is never cached.
  ApplyContentChrome();var styleKey=Place.Folded+"|"+App.State.ClockStyle+"|"+Math.Round(Width,2)+"|"+App.State.ClockSeconds;if(clockViewsKey!=styleKey){clockViews.Clear();clockViewsKey=styleKey;}if(widgetHint!=null&&ReferenceEquals(widgetHint.Parent,ContentOverlayLayer))ContentOverlayLayer.Children.Remove(widgetHint);if(clockIdleCaption!=null)ContentOverlayLayer.Children.Remove(clockIdleCaption);clockIdleCaption=null;RefreshClockFunctions();if(Page=="alarm"&&!Place.Folded){RenderAlarm();return;}
  // Countdown keeps separate cached views for its setup and running states. On a cache hit the
  // overlay text is reattached (the hint for analog, the caption otherwise), the primary button is
  // relabelled, and the interval and digits are refreshed, so a page switch needs no rebuild.
  string viewKey=Page+(Page=="countdown"?(CountdownSetup?"|setup":"|active"):"");if(clockViews.TryGetValue(viewKey,out var cached)){widgetDigits=cached.Digits;widgetHint=cached.Hint;widgetFace=cached.Face;widgetNext=cached.Next;widgetPriorityDot=cached.Dot;clockIdleCaption=cached.Caption;clockPrimaryAction=cached.Primary;if(widgetFace!=null)ContentOverlayLayer.Children.Add(widgetHint);else if(clockIdleCaption!=null)ContentOverlayLayer.Children.Add(clockIdleCaption);clockBodyHost.Child=cached.Root;widgetNearest=ClockUpcoming?.Id;if(clockPrimaryAction!=null)clockPrimaryAction.Content=Page=="stopwatch"?(Timing.WatchRunning?"暂停":"开始"):Timing.CountRunning?"暂停":Timing.Remaining>0?"继续":"设定";timer.Interval=TimeSpan.FromMilliseconds(!IsVisible?500:Page=="stopwatch"?50:App.State.ClockSeconds?100:250);TickWidgetClock();widgetHint.Visibility=widgetHint.Text.Length==0?Visibility.Collapsed:Visibility.Visible;FitWidgetContent();ShowClockFunctions(IsMouseOver||IsKeyboardFocusWithin);return;}
  clockPrimaryAction=null;widgetPriorityDot=null;var next=ClockUpcoming;widgetNearest=next?.Id;
  // Both "analog" and "analog-numbers" count as analog, and only on the expanded clock page.
  bool analog=!Place.Folded&&Page=="clock"&&App.State.ClockStyle.StartsWith("analog");
  var content=new StackPanel();
  widgetDigits=UI.Text("",Place.Folded?40:38);
  // A seconds clock narrower than 310 drops to 28 pt so "HH:mm:ss" fits on one line.
  if(Page=="clock"&&App.State.ClockSeconds&&Width<310)widgetDigits.FontSize=28;
  widgetDigits.Name="FoldedClockTime";if(Page=="countdown")widgetDigits.HorizontalAlignment=HorizontalAlignment.Center;widgetDigits.FontFamily=new FontFamily("Bahnschrift");widgetDigits.Margin=new Thickness(0);widgetDigits.TextWrapping=TextWrapping.NoWrap;
  widgetHint=UI.Text("",10);widgetHint.Name="ClockDate";if(Page=="countdown")widgetHint.HorizontalAlignment=HorizontalAlignment.Center;widgetHint.Margin=new Thickness(0);widgetHint.TextTrimming=TextTrimming.CharacterEllipsis;widgetHint.TextWrapping=TextWrapping.NoWrap;
  if(analog){
   widgetFace=new Border{Margin=new Thickness(0)};content.Children.Add(widgetFace);
   // With an analog face the date sits in the overlay at the top left, above the card and ignoring
   // hits.
   widgetHint.HorizontalAlignment=HorizontalAlignment.Left;widgetHint.VerticalAlignment=VerticalAlignment.Top;widgetHint.Margin=new Thickness(6,3,52,0);widgetHint.IsHitTestVisible=false;widgetHint.Foreground=EffectiveTextBrush;widgetHint.ToolTip=DateTime.Now.ToString("M月d日 dddd");Panel.SetZIndex(widgetHint,100);ContentOverlayLayer.Children.Add(widgetHint);
  }else{
   // Without a face, a page caption takes that overlay spot instead.
   widgetFace=null;clockIdleCaption=UI.Text(Page=="clock"?"时钟":Page=="alarm"?"闹钟":Page=="stopwatch"?"秒表":"倒计时",11);clockIdleCaption.HorizontalAlignment=HorizontalAlignment.Left;clockIdleCaption.VerticalAlignment=VerticalAlignment.Top;clockIdleCaption.Margin=new Thickness(6,3,52,0);clockIdleCaption.IsHitTestVisible=false;Panel.SetZIndex(clockIdleCaption,100);ContentOverlayLayer.Children.Add(clockIdleCaption);
   var readout=new Grid();readout.ColumnDefinitions.Add(new ColumnDefinition());readout.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
   readout.Children.Add(widgetDigits);
   // The digital clock puts the date in an auto-width column to the right of the digits.
   if(Page=="clock"){Grid.SetColumn(widgetHint,1);widgetHint.VerticalAlignment=VerticalAlignment.Center;widgetHint.Margin=new Thickness(8,0,0,0);readout.Children.Add(widgetHint);}
   content.Children.Add(readout);
   // 倒计时等非时钟模式仍沿用下方说明文字。
   if(Page!="clock")content.Children.Add(widgetHint);
  }
  widgetNext=null;
  // Only the clock page shows the next-task row.
  if(Page=="clock"){
   widgetNext=UI.Text("",11);widgetNext.Name="ClockUpcomingTask";widgetNext.TextTrimming=TextTrimming.CharacterEllipsis;widgetNext.TextWrapping=TextWrapping.NoWrap;widgetNext.Margin=new Thickness(0);
   var row=new DockPanel{};
   // 时钟提醒不设内嵌卡片边框/底色，只保留按钮自身的点击反馈。
   // 用固定圆点标出下一项的结构级优先级。
   var priority=widgetPriorityDot=new Ellipse{Name="ClockUpcomingPriority",Tag="keep-ink",Width=6,Height=6,Fill=UI.Accent,Margin=new Thickness(0,0,7,0),VerticalAlignment=VerticalAlignment.Center};row.Children.Add(priority);
   row.Children.Add(widgetNext);
   // The click looks up the upcoming task again at click time instead of keeping the one from
   // render time.
   var open=Small("",()=>{var t=ClockUpcoming;if(t!=null)App.FocusTodo(t);});
   open.Name="ClockUpcomingAction";open.Background=Brushes.Transparent;open.HorizontalContentAlignment=HorizontalAlignment.Stretch;open.Margin=new Thickness(0,4,0,0);open.Padding=new Thickness(0);open.Content=row;content.Children.Add(open);
  }
  if(Page=="countdown"){
   BuildInlineCountdown(content);
  }else if(Page=="stopwatch"){
   // The stopwatch row holds a start/pause toggle and a reset; each press rebuilds.
   var controls=new StackPanel{Orientation=Orientation.Horizontal};controls.Children.Add(Small(Page=="stopwatch"?(Timing.WatchRunning?"暂停":"开始"):(Timing.CountRunning?"暂停":Timing.Remaining>0?"继续":"设定"),()=>{if(Page=="stopwatch")Timing.ToggleWatch();else if(Timing.Remaining>0)Timing.ToggleCount();else SetCountdown();Render();}));
   // The first button is kept as clockPrimaryAction so the cached view can relabel it.
   controls.Children.Add(Small("重置",()=>{if(Page=="stopwatch")Timing.ResetWatch();else Timing.ResetCount();Render();}));clockPrimaryAction=(Button)controls.Children[0];content.Children.Add(controls);
  } else if(Page=="alarm")content.Children.Add(Small("添加提醒",()=>App.AddReminder()));
  // Wraps the page in the shared surface card; its top margin of 24 leaves room for the overlay
  // tabs.
  var bodyCard=OverviewMaterial.Surface(content,OverviewMaterial.B("ControlSurface"),new Thickness(6,24,6,4),8);
  // The host border is created once and only its child is swapped, so Body keeps a single slot for
  // every page.
  if(clockBodyHost==null){clockBodyHost=new Border();Body.Children.Add(clockBodyHost);}clockBodyHost.Child=bodyCard;
  timer.Interval=TimeSpan.FromMilliseconds(!IsVisible?500:Page=="stopwatch"?50:App.State.ClockSeconds?100:250);TickWidgetClock();widgetHint.Visibility=widgetHint.Text.Length==0?Visibility.Collapsed:Visibility.Visible;FitWidgetContent(content);ShowClockFunctions(IsMouseOver||IsKeyboardFocusWithin);
      // Every non-alarm view is stored under its view key together with the element references
      // that TickWidgetClock and the cache-hit path need.
      clockViews[viewKey]=new ClockView{Root=bodyCard,Digits=widgetDigits,Hint=widgetHint,Face=widgetFace,Next=widgetNext,Caption=clockIdleCaption,Dot=widgetPriorityDot,Primary=clockPrimaryAction};
 }finally{renderingWidget=false;}}
 /// <summary>
 /// Holds the card and the element references one cached view needs.
 /// </summary>
 sealed class ClockView{internal Border Root;internal Border Face;internal TextBlock Digits,Hint,Next,Caption;internal Ellipse Dot;internal Button Primary;}
 public void Tick(){
  // On the alarm page the list rebuilds when AlarmKey changes, unless a form is open. The method
  // stops there unless a countdown is running, so a countdown can still finish.
  if(Page=="alarm"&&!Place.Folded){if(!alarmCreating&&!AlarmEditing&&alarmSignature!=AlarmKey(DateTime.Now))Render();if(!Timing.CountRunning)return;}
  // A countdown that has just finished plays the system sound and shows a non-modal alert unless
  // App.IsIsolated is set, then rebuilds.
  if(Timing.Tick()){if(!App.IsIsolated){SystemSounds.Exclamation.Play();var alert=UI.Dialog("倒计时结束",320);var stack=new StackPanel{Margin=new Thickness(20)};stack.Children.Add(UI.Text("时间到了",20));stack.Children.Add(UI.Button("完成",()=>alert.Close()));alert.Content=stack;alert.Show();}Render();return;}
  if(Page=="alarm"&&!Place.Folded)return;
  // A different upcoming task needs a full rebuild; otherwise only the live parts are updated.
  if(ClockUpcoming?.Id!=widgetNearest){Render();return;}
  TickWidgetClock();
 }
 /// <summary>
 /// The clock page uses a wider search than Nearest: it has no one-day limit, and it includes fired
 /// and reminder-disabled tasks. Every other page uses Nearest.
 /// </summary>
 Todo? ClockUpcoming=>Page=="clock"?App.State.Tasks.Where(t=>!t.Deleted&&!t.Done&&!t.AllDay&&Model.ReminderAt(t)>DateTime.Now).OrderBy(Model.ReminderAt).FirstOrDefault():Nearest;
 /// <summary>
 /// Returns early when no widget view is built. During countdown setup the digits preview the typed
 /// draft, unless the countdown has just completed; otherwise they show the remaining time.
 /// </summary>
 void TickWidgetClock(){if(widgetDigits==null)return;var now=DateTime.Now;var next=ClockUpcoming;SetClockDigits(widgetDigits,Page=="clock"?now.ToString(App.State.Clock12?(App.State.ClockSeconds?"hh:mm:ss":"hh:mm"):(App.State.ClockSeconds?"HH:mm:ss":"HH:mm")):Page=="alarm"?(next==null?"暂无提醒":Model.ReminderAt(next).ToString("HH:mm")):Page=="stopwatch"?WatchFormat(Timing.Elapsed):CountdownDisplay(CountdownSetup&&!Timing.Completed?CountdownPreviewSeconds:Timing.Remaining));
  // The analog date is one line, because it sits over the face; the digital date wraps the weekday
  // onto a second line. 12-hour mode adds 上午 or 下午. Setup shows no countdown hint, and Render
  // collapses an empty hint.
  widgetHint.Text=Page=="clock"?(widgetFace!=null?now.ToString("M月d日 dddd"):now.ToString("M月d日\ndddd"))+(App.State.Clock12?(now.Hour<12?" 上午":" 下午"):""):Page=="alarm"?(next==null?"添加有时间的待办提醒":Model.ReminderAt(next).ToString("M/d")+" · "+next.Text):Page=="stopwatch"?(Timing.WatchRunning?"运行中":"已暂停"):Timing.CountRunning?"倒计时进行中":Timing.Completed?"倒计时结束":Timing.Remaining>0?"已暂停":"";if(widgetFace!=null)widgetHint.Foreground=EffectiveTextBrush;widgetHint.ToolTip=widgetHint.Text;
  // 表盘半径不足以容纳可读长文本；完整名称放在鼠标提示中。
  // 优先级圆点只对应存在的下一项提醒。
  if(widgetPriorityDot!=null){var panel=App.Panels.OfType<TasksPanel>().FirstOrDefault();widgetPriorityDot.Visibility=next==null?Visibility.Collapsed:Visibility.Visible;if(next!=null&&panel!=null)widgetPriorityDot.Fill=panel.OverviewLevelBrush(next);}
  // 时钟任务提醒只保留左对齐一行，避免与表盘和底部操作挤压。
  if(widgetNext!=null){widgetNext.Text=next==null?"暂无下一项待办":"接下来  "+Model.ReminderAt(next).ToString(Model.ReminderAt(next).Date==now.Date?"HH:mm":"M/d HH:mm")+" · "+next.Text;widgetNext.ToolTip=next==null?widgetNext.Text:Model.ReminderAt(next).ToString("M/d HH:mm")+" · "+next.Text;}
  // The face is drawn once per card. After that, only the hands move: the first 60 Lines are tick
  // marks, and the Lines after them are the hands in hour, minute, second order. The loop runs
  // over the hands that exist, so with seconds off the third angle goes unused. Lengths 36, 54 and
  // 61 around (78,78) must match DrawPolishedFace.
  if(widgetFace!=null&&Page=="clock"&&App.State.ClockStyle.StartsWith("analog")){var c=(Canvas)widgetFace.Child;if(c==null){c=DrawPolishedFace(now);widgetFace.Child=c;}var moving=c.Children.OfType<Line>().Skip(60).ToArray();double[] angles={(now.Hour%12+now.Minute/60.0)*Math.PI/6,(now.Minute+now.Second/60.0)*Math.PI/30,(now.Second+now.Millisecond/1000.0)*Math.PI/30};double[] lengths={36,54,61};for(int i=0;i<moving.Length;i++){moving[i].X2=78+lengths[i]*Math.Sin(angles[i]);moving[i].Y2=78-lengths[i]*Math.Cos(angles[i]);}}
 }
 /// <summary>
 /// Builds a 156-unit face centred at (78,78) with a thin outer ring.
 /// </summary>
 Canvas DrawPolishedFace(DateTime now){
  var face=new Canvas{Width=156,Height=156,HorizontalAlignment=HorizontalAlignment.Center};
  face.Children.Add(new Ellipse{Width=156,Height=156,Fill=Brushes.Transparent,Stroke=UI.Muted,StrokeThickness=.5});
  // 60 ticks end at radius 74. Every fifth tick starts at 65 instead of 70 and is drawn thicker as
  // an hour mark.
  for(int i=0;i<60;i++){double a=i*Math.PI/30,len=i%5==0?65:70;face.Children.Add(new Line{X1=78+len*Math.Sin(a),Y1=78-len*Math.Cos(a),X2=78+74*Math.Sin(a),Y2=78-74*Math.Cos(a),Stroke=UI.Muted,StrokeThickness=i%5==0?1.8:.7});}
  // Numbers sit on radius 51. The 73 and 70 offsets move each small label's top-left corner so the
  // text lands roughly centred on its point.
  if(App.State.ClockStyle=="analog-numbers")for(int i=1;i<=12;i++){var a=i*Math.PI/6;var label=UI.Text(i.ToString(),10);label.Margin=new Thickness(0);Canvas.SetLeft(label,73+51*Math.Sin(a));Canvas.SetTop(label,70-51*Math.Cos(a));face.Children.Add(label);}
  // Each hand is a round-capped line from the centre, and the order of these calls sets the order
  // TickWidgetClock relies on.
  Action<double,double,double,Brush> hand=(angle,length,thick,ink)=>face.Children.Add(new Line{X1=78,Y1=78,X2=78+length*Math.Sin(angle),Y2=78-length*Math.Cos(angle),Stroke=ink,StrokeThickness=thick,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round});
  // The hour and minute hands use the ink colour; the second hand, added only when seconds are
  // shown, uses the accent colour.
  hand((now.Hour%12+now.Minute/60.0)*Math.PI/6,36,3,UI.Ink);hand((now.Minute+now.Second/60.0)*Math.PI/30,54,2,UI.Ink);if(App.State.ClockSeconds)hand((now.Second+now.Millisecond/1000.0)*Math.PI/30,61,1,UI.Accent);return face;}
}
