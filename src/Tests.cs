using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace Norvetra {
    public static partial class Tests {
        /// <summary>
        /// Checks that a header button is at least 20 wide, that its center lies inside the window,
        /// and that a hit there counts as a control rather than a drag area.
        /// </summary>
        static void CheckHeaderHit(PanelWindow panel, string label) {
            panel.UpdateLayout();
            var button=panel.HeaderButton(label);
            Assert(button.IsEnabled && button.IsVisible && button.ActualWidth>=20,"enabled visible header button "+label);
            var point=button.TransformToAncestor(panel).Transform(new Point(button.ActualWidth/2,button.ActualHeight/2));
            Assert(point.X>=0 && point.X<panel.Width && point.Y>=0 && point.Y<panel.Height,"button lies in window "+label);
            var hit=panel.InputHitTest(point) as DependencyObject;
            Assert(hit!=null && panel.IsControl(hit),"header hit classified as control not drag "+label);
        }
        static void FeatureQA(DesktopApp app,FilesPanel files,FilesPanel theme,ClockPanel clock,WeatherPanel weather,string root) {
            double now=0;
            // The session reads time only through this delegate, so setting now drives it
            // deterministically.
            var timing=new TimingSession(()=>now);
            timing.ToggleWatch(); now=12;
            Assert(timing.Elapsed==12,"stopwatch monotonic elapsed");
            timing.ToggleWatch(); now=30;
            Assert(timing.Elapsed==12,"paused stopwatch stable");
            timing.ToggleWatch(); now=35;
            // Run 0..12 gives 12, the pause from 12 to 30 adds nothing, and the resume from 30 to
            // 35 adds 5, for 17.
            Assert(timing.Elapsed==17,"resumed stopwatch continues");
            timing.StartCount(10); now=39;
            Assert(timing.Remaining==6,"countdown remaining");
            timing.ToggleCount(); now=80;
            Assert(timing.Remaining==6,"paused countdown stable");
            timing.ToggleCount(); now=86;
            // StartCount(10) at 35 leaves 6 at 39. The pause from 39 to 80 adds nothing, and 80 to
            // 86 uses up the last 6. The first Tick reports completion and the second must not.
            Assert(timing.Tick() && !timing.Tick(),"countdown completion delivered once");
            clock.Timing=timing; clock.SelectPage("stopwatch"); clock.SelectPage("countdown");
            // The stopwatch has run since 30, so at 86 it reads 12+56=68.
            Assert(timing.Elapsed>17,"page switches preserve running timer");
            clock.SelectPage("clock");
            var upcoming=new Todo { Text="15分钟后项目讨论", Due=DateTime.Now.AddMinutes(15) };
            app.State.Tasks.Add(upcoming);
            clock.Render(); Assert(ReferenceEquals(clock.Nearest,upcoming),"nearest upcoming task appears");
            upcoming.Done=true; clock.Tick();
            Assert(!ReferenceEquals(clock.Nearest,upcoming),"completed task disappears from clock");
            upcoming.Done=false; upcoming.Due=DateTime.Now.AddDays(2); clock.Tick();
            // Two days ahead is outside the clock's horizon; 15 minutes is inside.
            Assert(!ReferenceEquals(clock.Nearest,upcoming),"postponed task outside horizon disappears");
            var city=new WeatherCity { Name="北京", Latitude=39.9, Longitude=116.4 };
            var parsed=WeatherPanel.Parse("{\"current\":{\"temperature_2m\":25,\"weather_code\":0},\"daily\":{\"time\":[\"10-08\",\"10-09\",\"10-10\",\"10-11\",\"10-12\"],\"temperature_2m_min\":[12,13,14,15,16],\"temperature_2m_max\":[25,24,23,22,21],\"weather_code\":[0,1,2,3,61]}}");
            WeatherPanel.ApplyForecast(city,parsed); Assert(city.Days.Count==5 && city.Temperature==25,"five day weather parsing");
            app.State.WeatherCities.Clear(); app.State.WeatherCities.Add(city); app.State.WeatherCities.Add(new WeatherCity { Name="上海", Temperature=28, Updated=DateTime.Now });
            weather.SelectCity(1); Assert(weather.Selected.Name=="上海","city switch"); weather.SelectCity(0);
            weather.Place.Folded=false; weather.Place.H=240; weather.ApplyShape(); weather.Render();
            Capture(weather,Path.Combine(root,"weather-multicity.png"));
            clock.Place.AutoHeight=true; clock.Render(); Capture(clock,Path.Combine(root,"clock-tabs.png"));
            // Both the window and its placement must be registered, or grouping and overlap checks
            // ignore it.
            if(!app.Panels.Contains(theme)) app.Panels.Add(theme); if(!app.State.Layout.Contains(theme.Place)) app.State.Layout.Add(theme.Place);
            files.Place.Visible=true;
            // Other panels are hidden so they cannot limit the resize.
            foreach(var p in app.Panels.Where(p=>p!=files) .Where(p=>p!=theme)) { p.Place.Visible=false; p.Hide(); }
            files.Left=100; files.Top=40; files.Height=160; files.Remember();
            // The width must grow by 20 within 1 DIP, and the manual height must be kept.
            double old=files.Width; files.ResizeFromEdge("R",20,0); Assert(Math.Abs(files.Width-old-20)<1 && !files.Place.AutoHeight,"right edge resize retains manual dimensions");
            // The point sits 2 DIPs inside the right edge. The hit is walked up the visual tree
            // until a Thumb is found.
            var hitTarget=files.InputHitTest(new Point(files.Width-2,files.Height/2)) as DependencyObject; while(hitTarget!=null && !(hitTarget is System.Windows.Controls.Primitives.Thumb)) hitTarget=System.Windows.Media.VisualTreeHelper.GetParent(hitTarget);
            Assert(hitTarget is System.Windows.Controls.Primitives.Thumb,"resize hit target lies at outside edge"); files.ResizeFromEdge("R",-20,0);
            foreach(var p in app.Panels.Where(p=>p!=files && p!=theme)) { p.Place.Visible=false; p.Hide(); }
            files.Place.Visible=theme.Place.Visible=true; files.Place.AutoHeight=theme.Place.AutoHeight=false;
            // Files spans 40 to 40+180=220 and the folded theme starts at 220, so the two touch
            // vertically.
            files.Place.Folded=false; theme.Place.Folded=true; files.Left=theme.Left=100; files.Top=40; files.Height=180; files.Remember();
            theme.Place.W=files.Width; theme.Place.FoldH=66; theme.Place.FoldY=220; theme.ApplyShape(); theme.Left=100; theme.Top=220; theme.Show(); files.Show();
            // Dropping at the current position makes touching sections join one ColumnGroup.
            app.CommitDrop(files,new Point(files.Left,files.Top));
            Assert(files.Place.ColumnGroup==theme.Place.ColumnGroup && !string.IsNullOrEmpty(files.Place.ColumnGroup),"vertical touching drop automatically groups sections");
            files.ToggleFold(); Assert(Math.Abs(theme.Top-files.Top-files.Height)<1,"collapse pulls next section upwards");
            files.ToggleFold(); Assert(Math.Abs(theme.Top-files.Top-files.Height)<1 && !app.HasOverlap(files),"expand pushes next section down without overlap");
            // The window moves 20 right before the drop; the old position is the origin, so the
            // grouped section must follow by the same 20.
            double lastLeft=files.Left,lastTop=files.Top,themeLeft=theme.Left; files.Left+=20; app.CommitDrop(files,new Point(lastLeft,lastTop));
            Assert(Math.Abs(theme.Left-themeLeft-20)<1,"dragging a grouped section moves whole group");
            // With the group cleared, LimitPanel must stop the 400-high panel at the top of the
            // theme panel below, within 0.5.
            files.Place.ColumnGroup=theme.Place.ColumnGroup=""; files.Height=400; app.LimitPanel(files);
            Assert(files.Top+files.Height<=theme.Top+.5,"independent expand cannot cover lower title");
            // The neighbor sits 2 DIPs to the right, so a 20 DIP right resize must leave the width
            // unchanged.
            theme.Left=files.Left+files.Width+2; theme.Top=files.Top; double sideWidth=files.Width; files.ResizeFromEdge("R",20,0);
            Assert(files.Width==sideWidth,"side resize cannot invade adjacent panel");
            app.SetGlobalTransparency(.25,true);
            Assert(app.Panels.All(p=>p.Background is VisualBrush),"high transparency receives readable secondary text backing");
            // Restores the transparency used by the following QA steps.
            app.SetGlobalTransparency(.65,true);
            GroupDragQA(app,files,theme,root);
            RefinementQA(app,files,root);
            NightlyQA(app,files,root);
            StabilityQA(app,files,root);
            ReleaseQA(app,files,root);
            SystemExitQA(app,root);
            Console.WriteLine("PASS: slider contrast, external resize hit target, vertical group reflow, independent expansion limits, timer pause/resume/page continuity, upcoming task sync, 5-day parsing and multi-city switching");
        }
        static bool StatePresetIndependent(State state){return !object.ReferenceEquals(state.LayoutPresets[0].Panels[0],state.Layout[0]) && (state.LayoutPresets.Count<2 || !object.ReferenceEquals(state.LayoutPresets[0].Panels[0],state.LayoutPresets[1].Panels[0]));}
        static bool notDesktopFiles(string path){ return !System.IO.Directory.EnumerateFileSystemEntries(path).Any();}
#if OLDER_UI_SCHEME // UIRun drives an older panel scheme (Rebuild by kind, Theme.FilesMode, clock rows, "☀" header buttons) that today's panels don't have; see README.
        public static int UIRun() {
            // A fresh GUID folder per run ("N" gives 32 hex digits with no hyphens), so repeated
            // runs never share files or settings.
            string root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,@"selftest","ui-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root); string desktop=Path.Combine(root,"desktop"); Directory.CreateDirectory(desktop);
            // Only the names and extensions matter here; the contents are placeholders.
            foreach(var file in new[] { "项目计划.txt","素材.zip","设计说明.pdf","本月预算.xlsx","产品规划.docx","方案汇报.pptx" }) File.WriteAllText(Path.Combine(desktop,file),"sample");
            // A subfolder holding its own file, so folder entries are scanned along with plain
            // files.
            Directory.CreateDirectory(Path.Combine(desktop,"资料文件夹")); File.WriteAllText(Path.Combine(desktop,"资料文件夹","内部.txt"),"inside");
            var app=new DesktopApp(Path.Combine(root,"ui-settings.xml"),new[]{desktop},false);
            app.State.Tasks.Add(new Todo{Text="整理本周项目资料"}); app.State.Tasks.Add(new Todo{Text="确认设计方案",Done=true});
            app.State.Themes.Add(new Theme{Name="项目资料",Keywords="项目,产品"}); app.State.Themes.Add(new Theme{Name="本周工作"});
            var settings=new Toolbar(app); app.RegisterSettings(settings); var files=new FilesPanel(app,"工作文档",24,150);
            var theme=new FilesPanel(app,"项目资料",410,150);var tasks=new TasksPanel(app,790,150);var clock=new ClockPanel(app,790,480);var weather=new WeatherPanel(app,410,480);
            var panels=new PanelWindow[]{settings,files,theme,tasks,clock,weather};app.Panels.AddRange(panels);
            // Adds one more files panel per model group, skipping the one already created; all
            // start at 24,150.
            foreach(var group in Model.Groups.Where(g=>g!="工作文档")) app.Panels.Add(new FilesPanel(app,group,24,150));
            foreach(var p in app.Panels) p.Place.AutoHeight=false; app.Scan();
            // Opacity 0 lets every window load, lay out and answer hit tests without showing on
            // screen.
            int exit=0; foreach(var panel in app.Panels) { panel.Opacity=0; panel.Show(); } settings.Hide();
            // Queued at ApplicationIdle so the checks run after the windows have loaded. Any
            // failure sets exit to 1, and ExitForce in finally ends app.Run so UIRun can return.
            app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>{
                try {
                    foreach(var p in app.Panels) p.ApplyShape();
                    // The settings toolbar was hidden above, so only the other panels must show.
                    app.Panels.Where(p=>p!=settings).ToList().ForEach(p=>Assert(p.IsVisible && File.Exists(p.Place.Path),p.Key+" is pinned to desktop during QA"));
                    var header=files.HeaderButton("☀");
                    Assert(((PanelWindow)header.Tag).Place.Question==null,"first use has no random question");
                    app.State.ThemeQuestionIndex=-1; app.SetThemeModeAndSave(false);
                    Assert(Theme.FilesMode=="date" && ((ComboBox)files.HeaderButton("≡").Tag).SelectedIndex==0,"new default list sorted by modified date desc");
                    app.SetThemeModeAndSave(true);
                    // The loop variable holds a header button, not a window. Its owner is the
                    // PanelWindow that hosts it.
                    foreach(var panel in app.Panels.Select(p=>p.HeaderButton("☀")) .Concat(new[]{files.HeaderButton("⌨")}) ) {
                        panel.UpdateLayout();
                        Assert(panel.IsEnabled && panel.IsVisible && panel.ActualWidth>=20,"enabled visible title action");
                        var pt=panel.TransformToAncestor((PanelWindow)System.Windows.Window.GetWindow(panel)).Transform(new Point(panel.ActualWidth/2,panel.ActualHeight/2));
                        var owner=(PanelWindow)System.Windows.Window.GetWindow(panel);
                        Assert(pt.X>=0 && pt.X<owner.Width && pt.Y>=0 && pt.Y<owner.Height,"title button inside window");
                        var hit=owner.InputHitTest(pt) as DependencyObject; Assert(hit!=null && owner.IsControl(hit),"title hit control not drag");
                    }
                    app.Rebuild(files,files.Place,"data"); app.Rebuild(theme,theme.Place,"file"); app.Rebuild(tasks,tasks.Place,"task"); app.Rebuild(clock,clock.Place,"clock");
                    if(theme.Items.Count>1) Assert(theme.Items[1].Top - theme.Items[0].Bottom < 1,"paint list has no invisible row spacer");
                    foreach(var row in clock.Rows.Items.OfType<ListViewItem>().Take(6)) Assert(row.IsEnabled && row.Focusable,"clock list row enabled");
                    for(int i=0;i<50;i++) app.Scan();
                    Assert(app.State.LayoutPresets.Count==1,"repeated scans do not grow layouts");
                    Assert(app.State.LayoutPresets[0].Panels.Count==app.State.Layout.Count && app.State.LayoutPresets[0].Panels.Count<=32,"layout snapshots bounded");
                    Assert(StatePresetIndependent(app.State),"live state never shares object with named snapshot");
                    SessionCacheQA(app,files,weather,root);
                    CrossLayoutAndCollageQA(app);
                    // Forty preset inserts, each followed by a scan; the assertion below expects
                    // Scan to trim the list back to 17.
                    for(int i=0;i<40;i++){ app.State.LayoutPresets.Insert(0,new LayoutPreset{Name="timed-"+i,Panels=app.State.Layout}); app.Scan();}
                    Assert(app.State.LayoutPresets.Count==17 && app.HasUndo && app.UndoLabel()!=null,"undo history bounded");
                    Assert(app.RestoreUndo() && app.RedoLabel()!=null && app.RestoreRedo(),"undo/redo round trip");
                    app.SetOwnerPasswordHashAndSave("owner-secret"); Assert(app.HasPasswordLock && app.VerifyOwnerPassword("owner-secret"),"owner password set");
                    Assert(Model.Read(app.StateFilePath).Themes.Any(),"theme persists");
                    var diag=new PanelWindow[]{files,theme,tasks,clock,weather}.Select(p=>p.LayoutDiagnostics()).FirstOrDefault(d=>d!="OK");
                    Assert(diag==null,"layout overlap QA: "+diag);
                    ComposeDesktop(app,"preview.png");
                    FeatureQA(app,files,theme,clock,weather,root);
                    settings.ToggleFold(); Assert(settings.Place.AutoHeight && settings.Place.Folded,"settings starts collapsed after restore");
                } catch(Exception e) { exit=1; Console.Error.WriteLine(e); } finally { app.ExitForce(); }
            })); app.Run(); return exit;
        }
#endif
        /// <summary>
        /// Composes every visible panel except the toolbar onto a gradient the size of the work
        /// area. Positions are shifted by the work-area origin: a panel at Left 100 with a work
        /// area starting at 60 is drawn at x 40.
        /// </summary>
        static void ComposeDesktop(DesktopApp app,string name="preview.png",bool dark=false) {
            var wa=SystemParameters.WorkArea; var canvas=new DrawingVisual();
            using(var dc=canvas.RenderOpen()) {
                dc.DrawRectangle(new LinearGradientBrush(dark?Color.FromRgb(20,28,35):Color.FromRgb(212,226,218),dark?Color.FromRgb(38,44,53):Color.FromRgb(139,163,151),65),null,new Rect(0,0,wa.Width,wa.Height));
                foreach(var panel in app.Panels.Where(p=>p.Key!="toolbar" && p.Place.Visible) ){
                    // At 96 DPI one pixel equals one DIP. Ceiling keeps fractional edges, but a
                    // panel with zero size gives a zero-size bitmap, which is not allowed.
                    panel.UpdateLayout(); var rt=new RenderTargetBitmap((int)Math.Ceiling(panel.ActualWidth),(int)Math.Ceiling(panel.ActualHeight),96,96,PixelFormats.Pbgra32);
                    // Renders the Content rather than the window, so only the panel body is
                    // captured.
                    rt.Render((FrameworkElement)panel.Content); dc.DrawImage(rt,new Rect(panel.Left-wa.Left,panel.Top-wa.Top,panel.ActualWidth,panel.ActualHeight));
                }
            }
            var target=new RenderTargetBitmap((int)Math.Ceiling(wa.Width),(int)Math.Ceiling(wa.Height),96,96,PixelFormats.Pbgra32); target.Render(canvas);
            var enc=new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(target));
            // Written to the application directory, not the run folder; any existing file is
            // overwritten.
            using(var f=File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,name))) enc.Save(f);
            Console.WriteLine("Full-layout render: {0} x {1} DIP; isolated files, simulated background", wa.Width, wa.Height);
        }
        /// <summary>
        /// Expects these screenshots to already exist in root; a missing one makes DrawPreview
        /// throw.
        /// </summary>
        static void ComposePreview(string root) {
            var canvas=new DrawingVisual();
            using(var dc=canvas.RenderOpen()) {
                dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(227,237,228),Color.FromRgb(190,209,195),45),null,new Rect(0,0,1104,826));
                dc.DrawText(new FormattedText("由我  /  轻量桌面整理",CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Microsoft YaHei UI"),22,UI.Ink),new Point(28,22));
                dc.DrawText(new FormattedText("原生窗口预览 · 示例文件与待办 · 设置面板默认隐藏",CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Microsoft YaHei UI"),11,UI.Muted),new Point(29,58));
                DrawPreview(dc,root,"files-details.png",24,96);DrawPreview(dc,root,"files-large.png",24,340);
                DrawPreview(dc,root,"theme.png",402,96);DrawPreview(dc,root,"fold-bar.png",402,350);
                DrawPreview(dc,root,"fold-icon.png",634,350);DrawPreview(dc,root,"fold-card.png",402,440);
                DrawPreview(dc,root,"clock-analog.png",780,96);DrawPreview(dc,root,"tasks.png",780,360);DrawPreview(dc,root,"weather.png",402,584);
            }
            var target=new RenderTargetBitmap(1104,826,96,96,PixelFormats.Pbgra32); target.Render(canvas);
            var enc=new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(target));
            using(var f=File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"preview.png"))) enc.Save(f);
        }
        static void DrawPreview(DrawingContext dc,string root,string name,double x,double y) {
            // OnLoad reads the whole file at EndInit, so the file is not held open afterward.
            var image=new BitmapImage(); image.BeginInit(); image.CacheOption=BitmapCacheOption.OnLoad; image.UriSource=new Uri(Path.Combine(root,name)); image.EndInit();
            // Drawn at native pixel size; Capture saves at 96 DPI, so pixels equal DIPs.
            dc.DrawImage(image,new Rect(x,y,image.PixelWidth,image.PixelHeight));
        }
        static void Capture(PanelWindow panel,string path) {
            panel.UpdateLayout(); var content=(FrameworkElement)panel.Content;
            var target=new RenderTargetBitmap((int)Math.Ceiling(panel.ActualWidth),(int)Math.Ceiling(panel.ActualHeight),96,96,PixelFormats.Pbgra32); target.Render(content);
            var enc=new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(target));
            using(var f=File.Create(path)) enc.Save(f);
        }
    }
}
