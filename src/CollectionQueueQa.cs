/*
 * Runs a self-checking scenario against CollectionQueue inside a live DesktopApp message loop. It
 * returns 0 on success, or prints the first exception and returns 1. Run creates a throwaway
 * desktop folder and schedules the whole body at ApplicationIdle, so the body runs only after
 * app.Run has started the dispatcher. Check throws on the first false condition, so each later
 * step runs only if the earlier ones passed. Until pumps the dispatcher so that work posted back
 * to the owner thread can run while the test waits. The steps cover callback order, Stop, failure
 * cancellation, a fresh retry and the phased finish rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Norvetra {
  public static class CollectionQueueQA {
    /// <summary>
    /// A failing step throws with its name as the message, which the outer catch prints.
    /// </summary>
    static void Check(bool value,string name){ if(!value) throw new Exception(name); Console.WriteLine("PASS "+name); }
    /// <summary>
    /// The action at Background priority ends the nested frame, so PushFrame returns only after
    /// pending dispatcher work of higher priority has run.
    /// </summary>
    static void Pump(){var f=new DispatcherFrame();Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,new Action(()=>f.Continue=false));Dispatcher.PushFrame(f);}
    /// <summary>
    /// Polls for at most 10000 ms; if the condition is still false at the deadline, the final Check
    /// turns the timeout into a named failure.
    /// </summary>
    static void Until(Func<bool> done){var c=Stopwatch.StartNew();while(!done()&&c.ElapsedMilliseconds<10000){Pump();Thread.Sleep(2);} Check(done(),"queue drains within fixture timeout");}
    public static int Run(){
      Console.SetOut(new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true});
      // The Guid suffix gives every run its own root folder, so files left by earlier runs cannot
      // collide with this one.
      var root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","queue-"+Guid.NewGuid().ToString("N"));var desktop=Path.Combine(root,"desktop");Directory.CreateDirectory(desktop);
      var app=new DesktopApp(Path.Combine(root,"settings.xml"),new[]{desktop},false);int exit=0;
      app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>{try{
        app.Save();
        // The write time is set five minutes back so the file is not seen as freshly written;
        // PreparedCollectionQA shows that a file written just before collection is refused.
        Func<string,string> make=name=>{var p=Path.Combine(desktop,name+".txt");File.WriteAllText(p,name);File.SetLastWriteTimeUtc(p,DateTime.UtcNow.AddMinutes(-5));return p;};
        var first=make("first");var second=make("second");
        var callbacks=new List<string>();
        var queue=new CollectionQueue(app.Store,app.Dispatcher);
        Check(queue.Enqueue(first,(asset,error)=>{if(error!=null)throw error;callbacks.Add("first");}),"first request accepted");
        // A second Enqueue for a path that is still in flight must return false.
        Check(!queue.Enqueue(first,null),"duplicate in-flight path rejected");
        Check(queue.Enqueue(second,(asset,error)=>{if(error!=null)throw error;callbacks.Add("second");}),"second request queued without overlapping transaction");
        Until(()=>queue.IsIdle);
        // Callbacks rethrow any error they receive, so this check also needs LastCallbackFailure
        // to be null and the callbacks to have run in enqueue order.
        Check(queue.LastCallbackFailure==null&&callbacks.SequenceEqual(new[]{"first","second"}),"ordered callbacks commit on owner thread");
        Check(app.State.Assets.Count==2&&app.State.Assets.All(v=>v.Stage=="stored")&&!File.Exists(first)&&!File.Exists(second),"two requests create exactly two durable entities");
        Check(Model.Read(app.StateFilePath).Assets.Count==2,"queue state survives reload");
        foreach(var asset in app.State.Assets.ToList())app.Store.Restore(asset,false,null);

        var drain=make("drain");var cancelled=make("cancelled");
        var began=new ManualResetEvent(false);var release=new ManualResetEvent(false);bool completed=false;bool wasCancelled=false;
        // This executor signals began and then blocks on release before doing the real move, so
        // the queue can be stopped while an operation is running.
        var drainQueue=new CollectionQueue(app.Store,app.Dispatcher,operation=>{began.Set();release.WaitOne();StorageEngine.ExecutePreparedCollection(operation);});
        drainQueue.Enqueue(drain,(asset,error)=>completed=asset!=null&&error==null);
        drainQueue.Enqueue(cancelled,(asset,error)=>wasCancelled=error is OperationCanceledException);
        Check(began.WaitOne(2000),"worker reached execution gate");
        drainQueue.Stop();
        // The queued request is expected to get an OperationCanceledException and keep its file.
        // The blocked operation keeps the queue non-idle and the store busy.
        Check(wasCancelled&&File.ReadAllText(cancelled)=="cancelled"&&!drainQueue.IsIdle&&app.Store.CollectionBusy,"stop cancels queued source but retains active journal");
        Check(!drainQueue.Enqueue(cancelled,null),"stopped queue rejects late request");
        // Releasing the gate lets the active operation finish after Stop.
        release.Set();Until(()=>drainQueue.IsIdle);
        Check(completed&&!app.Store.CollectionBusy&&File.ReadAllText(app.State.Assets.Single(v=>v.Original==drain).Current)=="drain","stop drains current operation before safe exit");

        var physical=make("failure");var afterFailure=make("after-failure");
        bool failed=false;bool followerCancelled=false;
        // Every operation fails at once with an IOException.
        var failing=new CollectionQueue(app.Store,app.Dispatcher,operation=>{throw new IOException("injected physical failure");});
        failing.Enqueue(physical,(asset,error)=>failed=error!=null);
        failing.Enqueue(afterFailure,(asset,error)=>followerCancelled=error is OperationCanceledException);
        Until(()=>failing.IsIdle);
        Check(failed&&followerCancelled&&File.ReadAllText(physical)=="failure"&&File.ReadAllText(afterFailure)=="after-failure"&&!app.Store.CollectionBusy,"failure stops following requests and preserves both originals");
        // Single in the next check throws if the retry created a second entity for the same path.
        var retry=new CollectionQueue(app.Store,app.Dispatcher);retry.Enqueue(physical,null);Until(()=>retry.IsIdle);
        Check(app.State.Assets.Single(v=>v.Original==physical).Stage=="stored","explicit fresh queue retries failed path without duplicate entity");

        // The phases are driven by hand: with ExecuteStarted at 1, finishing must throw and the
        // journal on disk must stay "collecting".
        var phased=make("phase-one");var pending=app.Store.PrepareNewCollection(phased);
        Interlocked.Exchange(ref pending.ExecuteStarted,1);
        bool rejected=false;try{app.Store.FinishPreparedCollection(pending,new OperationCanceledException());}catch(InvalidOperationException){rejected=true;}
        Check(rejected&&app.Store.CollectionBusy&&Model.Read(app.StateFilePath).Assets.Single(v=>v.Original==phased).Stage=="collecting","executing phase cannot finish or cancel journal");
        Interlocked.Exchange(ref pending.ExecuteStarted,2);
        // Once the phase is 2, the finish call may rethrow the supplied IOException; only the
        // resulting state is checked.
        try{app.Store.FinishPreparedCollection(pending,new IOException("fixture completed without move"));}catch(IOException){}
        Check(!app.Store.CollectionBusy&&File.ReadAllText(phased)=="phase-one","completed failed phase releases transaction with original intact");
        Console.WriteLine("QA "+root);
      }catch(Exception e){Console.WriteLine(e);exit=1;} finally{app.Exiting=true;app.Shutdown();}}));
      // Run blocks until Shutdown is called in the finally block; by then exit holds the result.
      app.Run();return exit;}
  }
}
