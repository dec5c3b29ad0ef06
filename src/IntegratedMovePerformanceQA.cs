using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Norvetra {
    public static class IntegratedMovePerformanceQA {
        /// <summary>
        /// Runs a nested dispatcher frame until a Background-priority item is processed, so queued
        /// work of higher priority gets to run first.
        /// </summary>
        static void Pump() {
            var f = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => f.Continue = false));
            Dispatcher.PushFrame(f);
        }
        public static int Run() {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            // A fresh GUID-named root keeps each run separate; the folder is printed at the end
            // and left on disk.
            string root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","integrated-performance-"+Guid.NewGuid().ToString("N"));
            string desktop=Path.Combine(root,"desktop"), source=Path.Combine(desktop,"真实资料目录");
            Directory.CreateDirectory(source);
            // Each file's content is derived from its index, so it can be checked byte for byte
            // later; write times are set five minutes in the past.
            for(int i=0;i<2100;i++){ var f=Path.Combine(source,i+".txt"); File.WriteAllBytes(f,Encoding.UTF8.GetBytes("integrated-"+i)); File.SetLastWriteTimeUtc(f,DateTime.UtcNow.AddMinutes(-5)); }
            Directory.SetLastWriteTimeUtc(source,DateTime.UtcNow.AddMinutes(-5));
            var app=new DesktopApp(Path.Combine(root,"settings.xml"),new[]{desktop},false);
            int exit=0;
            // ApplicationIdle defers the test body until app.Run, further down, has started the
            // message loop.
            app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>{
                try{
                    var tasks=new TasksPanel(app,400,100); var folder=new FilesPanel(app,"文件夹",20,100);
                    app.Panels.Add(tasks); app.Panels.Add(folder);
                    for(int i=0;i<8;i++) app.State.Tasks.Add(new Todo{Text="待办 "+i,Due=DateTime.MinValue});
                    tasks.Show(); folder.Show();
                    // Lets the panels finish showing for 750 ms before any measurement starts.
                    var warm=Stopwatch.StartNew(); while(warm.ElapsedMilliseconds<750) {Pump();Thread.Sleep(2);}
                    var phases=new Dictionary<string,long>(); var phaseGate=new object();
                    // The lock serializes writes to the phase table and the console from the probe
                    // callback.
                    app.StartupResumeProbe=(name,ms)=>{lock(phaseGate){phases[name]=ms;Console.WriteLine("PHASE "+name+" elapsedMs="+ms);}};
                    long maxGap=0,last=0,maxOperation=0; int beats=0;
                    var elapsed=Stopwatch.StartNew(); var stamps=new Dictionary<DispatcherOperation,long>();
                    DispatcherHookEventHandler started=(s,e)=>stamps[e.Operation]=Stopwatch.GetTimestamp();
                    // Turns Stopwatch ticks into milliseconds: for example, 30000 ticks at a 10
                    // MHz frequency gives 3 ms. The entry is removed so the table does not grow.
                    DispatcherHookEventHandler completed=(s,e)=>{ long start; if(stamps.TryGetValue(e.Operation,out start)){ maxOperation=Math.Max(maxOperation,(Stopwatch.GetTimestamp()-start)*1000/Stopwatch.Frequency); stamps.Remove(e.Operation);} };
                    app.Dispatcher.Hooks.OperationStarted+=started; app.Dispatcher.Hooks.OperationCompleted+=completed;
                    // A 16 ms heartbeat at Input priority. The largest gap between ticks shows the
                    // longest time the UI thread was blocked.
                    var timer=new DispatcherTimer(DispatcherPriority.Input){Interval=TimeSpan.FromMilliseconds(16)};
                    timer.Tick+=(s,e)=>{ long now=elapsed.ElapsedMilliseconds; maxGap=Math.Max(maxGap,now-last); last=now; beats++; };
                    timer.Start();
                    app.State.Automatic=true;
                    // Times only the synchronous part of starting collection.
                    var initial=Stopwatch.StartNew(); app.CollectAutomaticExisting(); long initialMs=initial.ElapsedMilliseconds;
                    // Waits up to 20 s for the source folder to reach the "stored" stage.
                    while(elapsed.ElapsedMilliseconds<20000 && !app.State.Assets.Any(x=>x.Original==source&&x.Stage=="stored")){ Pump(); Thread.Sleep(2);}
                    Pump();
                    // Also counts the time since the final tick, so a stall at the very end is not
                    // missed.
                    maxGap=Math.Max(maxGap,elapsed.ElapsedMilliseconds-last); timer.Stop();
                    app.Dispatcher.Hooks.OperationStarted-=started; app.Dispatcher.Hooks.OperationCompleted-=completed;
                    Console.WriteLine("METRIC initialScanAndQueueMs="+initialMs+" totalMs="+elapsed.ElapsedMilliseconds+" heartbeatCount="+beats+" maxGapMs="+maxGap+" maxDispatcherOperationMs="+maxOperation);
                    Console.WriteLine(maxGap<=100&&initialMs<=100 ? "PERFORMANCE integrated target100ms PASS":"PERFORMANCE integrated target100ms OPEN");
                    // Single throws unless exactly one stored asset matches the source.
                    var a=app.State.Assets.Single(x=>x.Original==source&&x.Stage=="stored");
                    if(Directory.Exists(source)||app.State.Assets.Count!=1) throw new Exception("source or identity wrong");
                    for(int i=0;i<2100;i++) if(!File.ReadAllBytes(Path.Combine(a.Current,i+".txt")).SequenceEqual(Encoding.UTF8.GetBytes("integrated-"+i))) throw new Exception("bytes changed");
                    Console.WriteLine("PASS actual integrated move retains one identity and all 2100 exact bytes");
                    // Reads the state file back from disk, so persistence is checked rather than
                    // the in-memory list.
                    if(Model.Read(app.StateFilePath).Tasks.Count!=8) throw new Exception("tasks changed");
                    Console.WriteLine("PASS integrated transaction persists all existing todos");
                    app.RestoreFile(a.Current);
                    for(int i=0;i<2100;i++) if(!File.ReadAllBytes(Path.Combine(source,i+".txt")).SequenceEqual(Encoding.UTF8.GetBytes("integrated-"+i))) throw new Exception("restore bytes changed");
                    Console.WriteLine("PASS mature restore retains all exact bytes after integrated collection");
                    Console.WriteLine("QA "+root);
                }catch(Exception e){Console.WriteLine(e);exit=1;}
                finally{ app.Exiting=true; foreach(Window w in app.Windows.Cast<Window>().ToList()) w.Close(); app.Shutdown(); }
            }));
            app.Run(); return exit;
        }
    }
}
