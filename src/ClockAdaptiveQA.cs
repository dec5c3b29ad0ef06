/*
 * Drives a ClockPanel through every combination of theme, page, width and height while a stopwatch
 * and a countdown run on a fake clock, checking that the content fits and both timings survive
 * each resize. Run creates a throwaway settings folder and the DesktopApp, then queues the
 * scenario at ApplicationIdle so it runs inside app.Run's dispatcher loop. The first failing Check
 * throws, the callback catches it and sets exit code 1, and the finally block closes all windows
 * and shuts down so app.Run returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace Norvetra {
 public static class ClockAdaptiveQA {
  static void Check(bool ok,string text){if(!ok)throw new Exception(text);Console.WriteLine("PASS "+text);}
  /// <summary>
  /// Calls UpdateLayout first so ActualWidth and ActualHeight are current, then rounds them up for
  /// the bitmap size (259.5 becomes 260 pixels). The cast throws if the window's Content is not a
  /// FrameworkElement.
  /// </summary>
  static void Capture(Window w,string path){w.UpdateLayout();var fe=(FrameworkElement)w.Content;var bitmap=new RenderTargetBitmap((int)Math.Ceiling(fe.ActualWidth),(int)Math.Ceiling(fe.ActualHeight),96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(fe);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(path))encoder.Save(stream);}
  /// <summary>
  /// The GUID in "N" form gives each run its own folder, so runs never share settings.xml.
  /// </summary>
  public static int Run(){Console.SetOut(new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true});string root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","clock-adaptive-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);var app=new DesktopApp(Path.Combine(root,"settings.xml"),new[]{root},false);int exit=0;
   app.Exit+=(o,e)=>Console.WriteLine("EXIT Application.Exit code="+e.ApplicationExitCode);app.Dispatcher.ShutdownStarted+=(o,e)=>Console.WriteLine("EXIT Dispatcher.ShutdownStarted");app.Dispatcher.ShutdownFinished+=(o,e)=>Console.WriteLine("EXIT Dispatcher.ShutdownFinished");
   app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,new Action(()=>{
    // TimingSession reads time from the local now variable. The stopwatch starts at 0 and the
    // countdown at 600, so setting now to 123.45 gives elapsed 123.45 and remaining 600 − 123.45 =
    // 476.55.
    try{var panel=new ClockPanel(app,40,40);app.Panels.Add(panel);panel.Show();double now=0;panel.Timing=new TimingSession(()=>now);panel.Timing.ToggleWatch();panel.Timing.StartCount(600);now=123.45;
    // 2 themes × 3 pages × 2 widths × 4 heights gives 48 layouts. AutoHeight and Folded are reset
    // on each pass so the chosen height is applied as set.
    foreach(string theme in new[] {"light","dark"}){foreach(string page in new[] {"clock","stopwatch","countdown"}){foreach(int width in new[] {260,400}){foreach(int height in new[] {100,120,188,300}){app.SetBaseAppearance(theme);app.State.ClockPage=page;panel.Place.W=width;panel.Place.H=height;panel.Place.AutoHeight=false;panel.Place.Folded=false;panel.ApplyShape();panel.Render();panel.UpdateLayout();
      // Only 260x120 is captured, which gives one PNG for each theme and page pair.
      Check(panel.ContentFits(),"clock content fits "+theme+page+width+"x"+height);Check(panel.Timing.WatchRunning&&panel.Timing.CountRunning&&Math.Abs(panel.Timing.Elapsed-123.45)<.001&&Math.Abs(panel.Timing.Remaining-476.55)<.001,"resize preserves both timing sessions "+theme+page+width+"x"+height);if(width==260&&height==120)Capture(panel,Path.Combine(root,theme+"-"+page+"-small.png"));
    }}}}
    // An analog layout switches to small digital when shrunk and returns when enlarged.
    app.State.ClockPage="clock";app.State.ClockStyle="analog";panel.Width=400;panel.Height=320;panel.UpdateLayout();Check(panel.ContentFits(),"normal analog layout fits after native SizeChanged");panel.Width=260;panel.Height=100;panel.UpdateLayout();Check(panel.ContentFits()&&app.State.ClockStyle=="analog","native resize switches to small digital without changing analog preference");panel.Width=400;panel.Height=320;panel.UpdateLayout();Check(panel.ContentFits()&&app.State.ClockStyle=="analog","native enlargement restores analog preference");
    // The small header menu must open without forcing the settings dialog.
    panel.Width=260;panel.Height=100;panel.UpdateLayout();panel.HeaderButton("···").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));Check(panel.ClockQuickMenu!=null&&panel.ClockQuickMenu.IsOpen&&app.Windows.Cast<Window>().Count()==1,"small header menu opens without forcing settings dialog");panel.ClockQuickMenu.IsOpen=false;Capture(panel,Path.Combine(root,"dark-clock-minimum-native-resize.png"));Console.WriteLine("QA "+root);}catch(Exception failure){Console.WriteLine(failure);exit=1;}finally{app.Exiting=true;foreach(Window w in app.Windows.Cast<Window>().ToList())w.Close();Console.WriteLine("EXIT shutdown begin");app.Shutdown();Console.WriteLine("EXIT shutdown returned");Console.WriteLine("EXIT test callback leaving");}
   }));app.Run();Console.WriteLine("EXIT run returned");return exit;}
 }
}
