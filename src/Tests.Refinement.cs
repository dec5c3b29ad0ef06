/*
 * Runs one ordered UI check against a live DesktopApp and saves PNG snapshots under root. The
 * areas covered are partition collection previews, shared memberships and unread badges, column
 * grouping and dragging, menus, per-panel and global opacity, the upward fold popup,
 * natural-language task entry, clock deadlines and weather parsing. Steps share state: the
 * collected PDF asset, the panel placements and the transparency values all carry from one block
 * into later ones. A small helper at the end renders any element to a PNG file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;
using Forms = System.Windows.Forms;
using Interop = System.Runtime.InteropServices;
using Microsoft.Win32;
namespace Norvetra{
 public static partial class Tests{
  /// <summary>
  /// The desktop folder under root must already exist, and Panels must hold a TasksPanel,
  /// ClockPanel, WeatherPanel, Toolbar and at least two FilesPanels, or First and the index access
  /// throw.
  /// </summary>
  static void RefinementQA(DesktopApp app,FilesPanel files,string root){
   TasksPanel tasks=app.Panels.OfType<TasksPanel>().First();ClockPanel clock=app.Panels.OfType<ClockPanel>().First();WeatherPanel weather=app.Panels.OfType<WeatherPanel>().First();app.SetMode(false);app.Search="";
   string desktop=Path.Combine(root,"desktop");string pdf=Path.Combine(desktop,"本轮待收入.pdf");string xlsx=Path.Combine(desktop,"本轮保留.xlsx");string loose=Path.Combine(desktop,"本轮非文档.zip");
   // Scan runs after writing so the app's entries include the three new files before any preview
   // is built.
   File.WriteAllText(pdf,"pdf fixture");File.WriteAllText(xlsx,"xlsx fixture");File.WriteAllText(loose,"zip fixture");app.Scan();
   // A preview closed without committing must leave both matching files in place on the desktop.
   var cancel=app.CreateCollectionPreview("工作文档",false);cancel.Close();Assert(File.Exists(pdf)&&File.Exists(xlsx),"cancel preview leaves desktop entities intact");
   // The preview's Tag holds its CollectionPlan, and the checkbox and minus steps mutate this same
   // object, so the asserts that follow can read it directly.
   var preview=app.CreateCollectionPreview("工作文档",false);CollectionPlan plan=(CollectionPlan)preview.Tag;
   Assert(plan.Choices.Any(c=>c.Entry.Path==pdf)&&!plan.Choices.Any(c=>c.Entry.Path==loose),"partition preview targets its own matching category");preview.Show();preview.UpdateLayout();
   var box=Descendants<CheckBox>(preview).First(c=>Convert.ToString(c.Content).Contains("本轮保留.xlsx"));box.IsChecked=false;Assert(!plan.SelectedPaths.Contains(xlsx),"preview checkbox changes committed selection");
   // The minus button is found as a sibling of the xlsx checkbox inside the same DockPanel.
   // Raising ClickEvent runs its handler without mouse input.
   var remove=Descendants<Button>(preview).First(b=>Convert.ToString(b.Content)=="−"&&((DockPanel)b.Parent).Children.OfType<CheckBox>().Any(c=>Convert.ToString(c.Content).Contains("本轮保留.xlsx")));remove.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));Assert(!plan.Choices.Any(c=>c.Entry.Path==xlsx),"minus removes row without deleting source");
   // The snapshot is taken after the row removal, so it shows the reduced list.
   CaptureElement((FrameworkElement)preview.Content,Path.Combine(root,"collection-preview-v010.png"));
   Descendants<Button>(preview).First(b=>Convert.ToString(b.Content).StartsWith("加入「工作文档」")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   // Single throws if the PDF was collected twice or not at all. Only the selected PDF may leave
   // its original path, while the unchecked xlsx and the non-matching zip stay.
   Asset asset=app.State.Assets.Single(a=>a.Original==pdf);Assert(asset.Stage=="stored"&&!File.Exists(pdf)&&File.Exists(xlsx)&&File.Exists(loose),"preview commit collects only selected entities");
   // The asset count is kept so the next steps can prove a second membership creates no new asset.
   Assert(app.IsNew("工作文档",asset.Current)&&files.HasNewBadge,"new membership creates visible partition badge");int assets=app.State.Assets.Count;
   var assign=app.BuildCollectionPlan("本周工作");Assert(app.AddableEntries(assign).Any(e=>e.Path==asset.Current),"picker can add already collected file to another partition");
   // Adding with the existing asset Id links the already stored file into the second partition
   // instead of collecting it again.
   assign.Add(app.Entries.First(e=>e.Path==asset.Current),asset.Id);app.CommitCollectionPlan(assign);
   Assert(app.State.Assets.Count==assets&&app.InGroup(app.Entries.First(e=>e.Path==asset.Current),"工作文档")&&app.InGroup(app.Entries.First(e=>e.Path==asset.Current),"本周工作"),"one physical entity retains multiple independent memberships");
   // Marking the first partition read must leave the second partition's unread flag untouched.
   Assert(app.IsNew("本周工作",asset.Current),"new association marks target partition even when no move is needed");app.MarkRead("工作文档",null);Assert(!files.HasNewBadge&&app.IsNew("本周工作",asset.Current),"mark read clears one partition independently");
   // The XML written by Save is read back to check that unread state survives: the second
   // partition's entry is present and the first partition's is gone.
   app.Save();State saved=Model.Read(Path.Combine(root,"ui-settings.xml"));Assert(saved.NewMemberships.Any(n=>n.Group=="本周工作"&&n.AssetId==asset.Id)&&!saved.NewMemberships.Any(n=>n.Group=="工作文档"),"read and unread badges persist");
   // Unread keys are "group:id" strings sorted on both sides, so SequenceEqual ignores list order
   // after exit, rescan and resume.
   string[] unread=app.State.NewMemberships.Select(n=>n.Group+":"+n.AssetId).OrderBy(v=>v).ToArray();Assert(app.PrepareExitFiles().Count==0,"preview assets can be restored on exit");app.Scan();app.ResumeSessionCollections();Assert(unread.SequenceEqual(app.State.NewMemberships.Select(n=>n.Group+":"+n.AssetId).OrderBy(v=>v)),"exit and resume do not invent unread memberships");
   // Column groups are cleared and only the first two FilesPanels are shown, isolating the join
   // test.
   FilesPanel[] arrangePanels=app.Panels.OfType<FilesPanel>().Take(2).ToArray();foreach(PanelWindow panel in app.Panels){panel.Place.ColumnGroup="";panel.Place.Visible=arrangePanels.Contains(panel);if(panel.Place.Visible)panel.Show();else panel.Hide();}app.RefreshGroupHandles();
   // The second panel's Top of 116 is 50 plus the fold height of 66, so the two folded panels
   // touch.
   foreach(FilesPanel p in arrangePanels){p.Place.Folded=true;p.Place.W=330;p.Place.FoldH=66;p.Place.FoldX=100;p.Place.FoldY=50;p.ApplyShape();}arrangePanels[0].Top=50;arrangePanels[1].Top=116;
   // The fourth HeaderGeometry value plus Top is treated as the title's position. Joining may add
   // a strip above it but must move the title by less than 0.3 and leave the second panel at 116.
   double joinBefore=arrangePanels[0].Top+arrangePanels[0].HeaderGeometry()[3];app.AutoJoinColumn(arrangePanels[0],null);Console.WriteLine("Joining beforeTitle="+joinBefore+", afterTitle="+(arrangePanels[0].Top+arrangePanels[0].HeaderGeometry()[3])+", firstTop="+arrangePanels[0].Top+", height="+arrangePanels[0].Height+", secondTop="+arrangePanels[1].Top);Assert(Math.Abs(arrangePanels[0].Top+arrangePanels[0].HeaderGeometry()[3]-joinBefore)<.3 && arrangePanels[1].Top==116,"joining strip grows above title without shifting either member");
   // The handle's bottom edge, in panel coordinates, must sit more than 4 above that title value,
   // and only the first member shows a handle.
   app.RefreshGroupHandles();FilesPanel top=arrangePanels[0];top.UpdateLayout();Button handle=top.HeaderButton("⠿");Point head=handle.TransformToAncestor(top).Transform(new Point(0,handle.ActualHeight));double[] hg=top.HeaderGeometry();Assert(head.Y+4<hg[3]&&arrangePanels[1].HeaderButton("⠿").Visibility==Visibility.Collapsed,"group strip sits separately above first title only");
   // Folding with a changed H must keep every header geometry value within 0.3. The second toggle
   // restores the unfolded state before the drag. After the drag to x 600, dropping must clear
   // ColumnGroup and keep the title where it was during the drag.
   double[] before=top.HeaderGeometry();top.Place.H=180;top.ToggleFold();Assert(before.Zip(top.HeaderGeometry(),(a,b)=>Math.Abs(a-b)).All(v=>v<.3),"new badge and group strip do not resize header during fold");top.ToggleFold();double beforeTop=top.Top;double beforeTitle=top.HeaderGeometry()[3];app.BeginPanelDrag(top,false);top.MoveForDrag(600,50,SystemParameters.WorkArea,true);double critical=top.Top+top.HeaderGeometry()[3];app.CommitDrop(top,new Point(100,50));Assert(String.IsNullOrEmpty(top.Place.ColumnGroup)&&Math.Abs(top.Top+top.HeaderGeometry()[3]-critical)<.3,"top member detaches with title position preserved on release");
   // The menu must have exactly six items, and its fourth item's submenu must hold the layout
   // entry.
   var menu=files.BuildSectionMenu();Assert(menu.Items.Count==6&&((MenuItem)menu.Items[0]).Header.ToString()=="整理到此分区…"&&((MenuItem)menu.Items[3]).Items.Cast<MenuItem>().Any(i=>i.Header.ToString()=="保存 / 切换布局…"),"simplified partition menu keeps six discoverable entries and grouped layout actions");
   // Pump lets the opened menu render before it is captured, and the menu is closed afterwards.
   files.SectionMenu();Pump(80);CaptureElement(files.HeaderButton("⚙").ContextMenu,Path.Combine(root,"settings-menu-v010.png"));files.HeaderButton("⚙").ContextMenu.IsOpen=false;
   Toolbar tools=app.Panels.OfType<Toolbar>().First();Assert(tools.BuildMoreMenu().Items.Count==5,"application settings menu reduces to five categories");
   // The dialog content must contain exactly one Slider and one ComboBox, or Single throws.
   app.SetGlobalTransparency(.65,true);Window opacity=app.CreateTransparencyDialog(files);StackPanel layout=(StackPanel)opacity.Content;var opacitySlider=layout.Children.OfType<Slider>().Single();
   // A slider value of 25 gives an alpha of 0.75, and 45 gives 0.55. Changing only the scope must
   // not alter any alpha. Only moving the slider under scope index 1 applies 0.55 to every panel
   // and flags each panel as following the global value.
   opacitySlider.Value=25;Assert(files.SurfaceAlpha==.75&&tasks.SurfaceAlpha==.65&&!files.Place.UseGlobalOpacity,"local slider leaves other modules unchanged");var scope=layout.Children.OfType<ComboBox>().Single();scope.SelectedIndex=1;Assert(files.SurfaceAlpha==.75&&tasks.SurfaceAlpha==.65,"changing scope does not immediately overwrite appearances");opacitySlider.Value=45;Assert(app.Panels.All(p=>Math.Abs(p.SurfaceAlpha-.55)<.001&&p.Place.UseGlobalOpacity),"all slider explicitly synchronizes local overrides");
   // The preset captures the files panel's local 0.85 and the global 0.55, so loading it must undo
   // the later global 0.5.
   opacity.Close();app.SetLocalTransparency(files,.85,true);app.SaveLayoutPreset("独立透明度验证");app.SetGlobalTransparency(.5,true);app.LoadLayoutPreset("独立透明度验证");
   Assert(files.SurfaceAlpha==.85&&!files.Place.UseGlobalOpacity&&tasks.SurfaceAlpha==.55,"layout restore retains local and global opacity choices");app.SetGlobalTransparency(.65,true);
   foreach(PanelWindow panel in app.Panels){panel.Place.ColumnGroup="";panel.Place.Visible=ReferenceEquals(panel,files);if(panel.Place.Visible)panel.Show();else panel.Hide();}app.RefreshGroupHandles();
   // FoldY equals the work area's bottom minus the 66 fold height, so the folded strip rests on
   // the bottom edge.
   files.Place.AutoHeight=false;files.Place.W=330;files.Place.H=330;files.Place.FoldH=66;files.Place.Folded=true;files.Place.FoldX=SystemParameters.WorkArea.Left+100;files.Place.FoldY=SystemParameters.WorkArea.Bottom-66;files.ApplyShape();files.Render();files.Show();
   // Expanding from the bottom opens a flyout, and the window's own left, top, width and 66 height
   // must not change.
   double localX=files.Left;double localY=files.Top;double localW=files.Width;files.ToggleFold();Pump(80);Assert(files.FlyoutActive&&files.Place.Folded&&files.Left==localX&&files.Top==localY&&files.Width==localW&&files.Height==66,"bottom expansion retains original compact dock bounds");
   // PointToScreen returns device pixels, so the popup's height is scaled below by M22 before
   // comparing. At 150% scaling, a height of 200 becomes 300.
   files.FlyoutVisual.UpdateLayout();Point popup=files.FlyoutVisual.PointToScreen(new Point());Point dock=files.PointToScreen(new Point());
   // The popup's bottom may reach at most one pixel past the dock's top.
   Assert(popup.Y+files.FlyoutVisual.ActualHeight*PresentationSource.FromVisual(files).CompositionTarget.TransformToDevice.M22<=dock.Y+1,"native content popup actually appears above dock");Assert(Descendants<TextBlock>(files.FlyoutVisual).Any(t=>t.Text.Contains("本轮待收入")),"upward popup renders actual collected file content");CaptureElement(files.FlyoutVisual,Path.Combine(root,"upward-content-v010.png"));
   // At 0.25 alpha the label must use the very brush instance held in EffectiveTextBrush.
   app.SetLocalTransparency(files,.25,true);Pump(80);Assert(Descendants<TextBlock>(files.FlyoutVisual).Any(label=>label.Text.Contains("本轮待收入")&&ReferenceEquals(label.Foreground,files.EffectiveTextBrush)),"upward popup keeps chosen text color at high transparency");app.SetLocalTransparency(files,.65,true);
   // The pauses let the closed popup settle before reopening. Once the window is moved to Top 100
   // and remembered, expanding unfolds it in place with no flyout.
   Button close=Descendants<Button>(files.FlyoutVisual).First(b=>Convert.ToString(b.Content)=="×");close.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));Assert(!files.FlyoutActive&&files.Top==localY,"popup close retains dock position");Pump(200);files.ToggleFold();Assert(files.FlyoutActive,"upward popup can reopen");files.CloseFlyout();files.Top=100;files.Remember();Pump(200);files.ToggleFold();Assert(!files.Place.Folded&&!files.FlyoutActive&&files.Top==100,"middle-screen expansion stays in normal window");
   tasks.Place.Visible=true;tasks.Place.Folded=false;tasks.Place.W=330;tasks.Place.H=340;tasks.Place.X=650;tasks.Place.Y=100;tasks.ApplyShape();tasks.Show();
   // The preview must resolve to tomorrow at 15:00. The stored title keeps only the remaining
   // words, and the task must pass the current list filter.
   tasks.Draft="明天下午三点开会";Assert(tasks.PreviewTime.Due.Date==DateTime.Today.AddDays(1)&&tasks.PreviewTime.Due.Hour==15,"input previews naturally recognized reminder");tasks.QuickAdd();Todo meeting=app.State.Tasks.Last();Assert(meeting.Text=="开会"&&meeting.Due.Hour==15&&meeting.Due.Date==DateTime.Today.AddDays(1),"Enter stores recognized time and clean title");Assert(tasks.VisibleTasks.Contains(meeting),"created timed task is immediately visible under active filter");
   // Due equal to DateTime.MinValue is how "no reminder" is checked.
   tasks.Draft="明天不需要提醒的笔记";tasks.IgnoreRecognizedTime();tasks.QuickAdd();Assert(app.State.Tasks.Last().Due==DateTime.MinValue,"user can override recognition with no reminder");
   tasks.Draft="明天提交材料";tasks.QuickAdd();Assert(app.State.Tasks.Last().AllDay,"date-only draft persists all-day task semantics");
   // A fixed future deadline keeps the results independent of the current date.
   DateTime deadline=new DateTime(2030,1,1,12,0,0);Todo timedDone=new Todo{Text="验收截止",Due=deadline};
   // The real task list is swapped for a single task so the clock can only pick it. One second
   // before the deadline, that task is still nearest and urgent.
   List<Todo> realTasks=app.State.Tasks;app.State.Tasks=new List<Todo>{timedDone};Assert(ReferenceEquals(clock.NearestAt(deadline.AddSeconds(-1)),timedDone)&&NaturalTime.Urgent(timedDone,deadline.AddSeconds(-1)),"one second before deadline remains urgent in clock");
   // At the exact deadline the clock drops the task, but it counts as expired and not done, so the
   // expired filter still lists it. The real list and filter are restored afterwards.
   Assert(clock.NearestAt(deadline)==null&&NaturalTime.Expired(timedDone,deadline)&&!timedDone.Done,"deadline drops clock item but marks unfinished task expired");tasks.Filter="过期";Assert(tasks.VisibleAt(deadline).Contains(timedDone),"expired task remains available in list filter");app.State.Tasks=realTasks;tasks.Filter="今天";
   // One task is due in 12 minutes and one was due 20 minutes ago. Nearest must be the future
   // task, and the countdown must be exactly eight characters without the overdue label.
   Todo next=tasks.CreateTask("核对收入清单",DateTime.Now.AddMinutes(12),"",false,false);tasks.CreateTask("发送昨日会议纪要",DateTime.Now.AddMinutes(-20),"",false,false);clock.Render();Assert(ReferenceEquals(clock.Nearest,next)&&clock.UpcomingCountdown.Length==8&&!clock.UpcomingCountdown.Contains("已到期"),"live clock shows prominent ticking deadline without past item");
   clock.Tick();tasks.RefreshStatuses();tasks.Render();Capture(tasks,Path.Combine(root,"tasks-v010.png"));Capture(clock,Path.Combine(root,"clock-v010.png"));
   // Reads a stored weather JSON from the qa folder beside the executable and throws if the file
   // is missing. Parse returns a dictionary tree that ApplyForecast loads into the city.
   string sample=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","weather-live-v010.json");if(!File.Exists(sample))throw new Exception("Missing public weather response fixture");WeatherCity city=new WeatherCity{Name="北京",Latitude=39.9,Longitude=116.4};WeatherPanel.ApplyForecast(city,WeatherPanel.Parse(File.ReadAllText(sample)));
   // With the current temperature nulled, ApplyForecast must throw InvalidDataException. If it
   // returns normally, the plain Exception is not caught and the run stops. The city's Days list
   // and temperature must stay the same values as before.
   var incomplete=WeatherPanel.Parse(File.ReadAllText(sample));((Dictionary<string,object>)incomplete["current"])["temperature_2m"]=null;var originalDays=city.Days;double temperature=city.Temperature;try{WeatherPanel.ApplyForecast(city,incomplete);throw new Exception("expected invalid weather rejection");}catch(InvalidDataException){}Assert(ReferenceEquals(city.Days,originalDays)&&city.Temperature==temperature,"partial response cannot replace good weather cache");
   // The second city has only a name, temperature and update time.
   Assert(city.Days.Count==6&&city.UV.HasValue&&city.UVTime!=DateTime.MinValue,"real weather response parses UV and six dates");app.State.WeatherCities=new List<WeatherCity>{city,new WeatherCity{Name="上海",Temperature=23,Updated=DateTime.Now}};weather.SelectCity(0);weather.Place.Folded=false;weather.Place.H=270;weather.ApplyShape();weather.Render();weather.UpdateLayout();
   // UVTime is the UTC time shifted by the city's offset, so the reading counts as current, and a
   // zero must print as "0.0".
   Assert(weather.InlineForecastCount==5&&weather.ContentFits(),"all five future dates fit inline at widget width");Assert(!Descendants<TextBlock>(weather).Any(t=>t.Text.Contains("Open-Meteo")),"source is absent from primary weather widget");city.UV=0;city.UVTime=DateTime.UtcNow.AddSeconds(city.UTCOffsetSeconds);Assert(weather.UVLabel(city).Contains("0.0"),"valid zero UV is distinguishable from missing value");
   // A null UV shows a dash, and so does a real value stamped one day old.
   city.UV=null;Assert(weather.UVLabel(city)=="紫外线 —","missing UV is not fabricated as zero");city.UV=2;city.UVTime=DateTime.UtcNow.AddDays(-1);Assert(weather.UVLabel(city)=="紫外线 —","stale UV not presented as current");
   // Setting Error directly must not clear the last forecast. The city is then reset to a current
   // zero UV before the final capture and save.
   city.Error="更新失败，请重试";Assert(city.Days.Count==6&&city.Temperature>0,"failed update retains last forecast");city.Error="";city.UV=0;city.UVTime=DateTime.UtcNow.AddSeconds(city.UTCOffsetSeconds);weather.Render();Capture(weather,Path.Combine(root,"weather-v010.png"));app.Save();
   // Printed only when no earlier step has thrown.
   Console.WriteLine("PASS: selectable current-partition preview, cancel, shared physical entity, unread badges and resume; separate group cap; local/all opacity; native upward popup; natural task entry, deadline expiry and real UV/future forecast parsing");
  }
  /// <summary>
  /// UpdateLayout runs first so ActualWidth and ActualHeight are measured. Sizes are rounded up and
  /// rendered at 96 DPI, so one layout unit equals one pixel. Pbgra32 keeps transparency, and
  /// File.Create overwrites any earlier image at that path.
  /// </summary>
  static void CaptureElement(FrameworkElement element,string path){element.UpdateLayout();RenderTargetBitmap image=new RenderTargetBitmap((int)Math.Ceiling(element.ActualWidth),(int)Math.Ceiling(element.ActualHeight),96,96,PixelFormats.Pbgra32);image.Render(element);PngBitmapEncoder encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));using(FileStream stream=File.Create(path))encoder.Save(stream);}
 }
}
