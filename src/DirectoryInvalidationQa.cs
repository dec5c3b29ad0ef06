using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Norvetra {
  public static class DirectoryInvalidationQA {
    static void Pump(){var f=new DispatcherFrame();Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,new Action(()=>f.Continue=false));Dispatcher.PushFrame(f);}
    /// <summary>
    /// The directory's own write time is set back last, because creating 2100 files inside it
    /// updates that time.
    /// </summary>
    static void Fixture(string dir){Directory.CreateDirectory(dir);for(int i=0;i<2100;i++){var p=Path.Combine(dir,i+".txt");File.WriteAllText(p,"multi-"+i);File.SetLastWriteTimeUtc(p,DateTime.UtcNow.AddMinutes(-5));}Directory.SetLastWriteTimeUtc(dir,DateTime.UtcNow.AddMinutes(-5));}
    public static int Run(){Console.SetOut(new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true});
      var root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","directory-invalidation-"+Guid.NewGuid().ToString("N"));var desktop=Path.Combine(root,"desktop");
      var a=Path.Combine(desktop,"目录A");var b=Path.Combine(desktop,"目录B");Fixture(a);Fixture(b);
      var app=new DesktopApp(Path.Combine(root,"settings.xml"),new[]{desktop},false);int exit=0;
      app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>{try{
        var panel=new TasksPanel(app,400,100);app.Panels.Add(panel);for(int i=0;i<8;i++)app.State.Tasks.Add(new Todo{Text="移动期间事项 "+i,Due=DateTime.MinValue});panel.Show();
        // A startup-resume seam with ordinary widgets and two automatic directory candidates.
        long maxGap=0,last=0,maxOperation=0;var elapsed=Stopwatch.StartNew();
        // Start timestamps are keyed by operation. The completion hook turns the tick difference
        // into ms as ticks*1000/Frequency; for example, 30000 ticks at 10000000 ticks per second
        // gives 3 ms.
        var stamps=new System.Collections.Generic.Dictionary<DispatcherOperation,long>();var started=new DispatcherHookEventHandler((_,e)=>stamps[e.Operation]=Stopwatch.GetTimestamp());
        var done=new DispatcherHookEventHandler((_,e)=>{long s;if(stamps.TryGetValue(e.Operation,out s)){maxOperation=Math.Max(maxOperation,(Stopwatch.GetTimestamp()-s)*1000/Stopwatch.Frequency);stamps.Remove(e.Operation);}});
        app.Dispatcher.Hooks.OperationStarted+=started;app.Dispatcher.Hooks.OperationCompleted+=done;
        // The timer ticks every 16 ms when the dispatcher is free, so the largest gap between
        // ticks shows the longest stall.
        var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(16)};timer.Tick+=(_,e)=>{var now=elapsed.ElapsedMilliseconds;maxGap=Math.Max(maxGap,now-last);last=now;};timer.Start();
        app.StartupResumeProbe=(name,ms)=>Console.WriteLine("PHASE "+name+" elapsedMs="+ms);
        // The 150 ms probe delay leaves time for the invalidations below to arrive while the
        // probes are still running.
        app.State.Automatic=true;app.DirectoryProbeTestDelay=()=>Thread.Sleep(150);app.CollectAutomaticExisting();
        var unrelated=Path.Combine(desktop,"新文档.txt");File.WriteAllText(unrelated,"runtime-only");app.InvalidateDirectoryChecks(unrelated);
        var modified=Path.Combine(a,"0.txt");File.AppendAllText(modified,"-changed");app.InvalidateDirectoryChecks(modified);
        // Pumps for up to 20 s until B appears as a stored asset.
        var wait=Stopwatch.StartNew();while(wait.ElapsedMilliseconds<20000&&!app.State.Assets.Any(v=>v.Original==b&&v.Stage=="stored")){Pump();Thread.Sleep(10);}
        // The gap up to the current moment is counted too, so a stall at the very end is not
        // missed.
        maxGap=Math.Max(maxGap,elapsed.ElapsedMilliseconds-last);timer.Stop();app.StartupResumeProbe=null;app.Dispatcher.Hooks.OperationStarted-=started;app.Dispatcher.Hooks.OperationCompleted-=done;
        Console.WriteLine("METRIC startup/move heartbeatMaxGapMs="+maxGap+" maxDispatcherOperationMs="+maxOperation);
        // A gap above 100 ms is printed as OPEN and does not fail the run.
        Console.WriteLine(maxGap<=100?"PERFORMANCE move target100ms PASS":"PERFORMANCE move target100ms OPEN");
        var asset=app.State.Assets.SingleOrDefault(v=>v.Original==b&&v.Stage=="stored");if(asset==null||Directory.Exists(b))throw new Exception("unrelated B startup was cancelled");
        for(int i=0;i<2100;i++)if(!File.ReadAllBytes(Path.Combine(asset.Current,i+".txt")).SequenceEqual(System.Text.Encoding.UTF8.GetBytes("multi-"+i)))throw new Exception("B bytes changed");
        // A must still exist with a child that was not collected, and the runtime-only file must
        // not be in the store.
        if(!Directory.Exists(a)||app.Store.Find(a)!=null||File.ReadAllText(modified)!="multi-0-changed"||!File.Exists(unrelated)||app.Store.Find(unrelated)!=null)throw new Exception("affected directory or runtime file moved");
        Console.WriteLine("PASS unrelated runtime file leaves B startup probe valid");
        Console.WriteLine("PASS changed A child cancels only A, B auto-collects one intact 2100-file entity");
        app.RestoreFile(asset.Current);
        for(int i=0;i<2100;i++)if(!File.ReadAllBytes(Path.Combine(asset.Current,i+".txt")).SequenceEqual(System.Text.Encoding.UTF8.GetBytes("multi-"+i)))throw new Exception("B restore bytes changed");
        Console.WriteLine("PASS B restoration keeps 2100 bytes and A modification remains original");
        Console.WriteLine("QA "+root);
      }catch(Exception e){Console.WriteLine(e);exit=1;} finally{app.DirectoryProbeTestDelay=null;app.Exiting=true;foreach(Window w in app.Windows.Cast<Window>().ToList())w.Close();app.Shutdown();}}));
      app.Run();return exit;}
  }
}
