using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Norvetra {
  public static class PreparedCollectionQA {
    /// <summary>
    /// Throws with the step name on failure, otherwise prints a PASS line.
    /// </summary>
    static void Check(bool value,string name){ if(!value)throw new Exception(name); Console.WriteLine("PASS "+name); }
    /// <summary>
    /// Returns once dispatcher work above Background priority has run.
    /// </summary>
    static void Pump(){var f=new DispatcherFrame();Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,new Action(()=>f.Continue=false));Dispatcher.PushFrame(f);}
    public static int Run(){Console.SetOut(new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true});
      var root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","prepared-"+Guid.NewGuid().ToString("N"));var desktop=Path.Combine(root,"desktop");Directory.CreateDirectory(desktop);
      var app=new DesktopApp(Path.Combine(root,"settings.xml"),new[]{desktop},false);int exit=0;
      app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>{try{
        app.Save();
        var journalFailPath=Path.Combine(desktop,"日志失败.txt");File.WriteAllText(journalFailPath,"original");
        // FileShare.None keeps anyone else from opening the temp file until the using block ends.
        // The journal save is expected to fail with an IOException, leaving no pending entity and
        // an untouched source.
        bool journalFailed=false;using(var hold=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){try{app.Store.PrepareNewCollection(journalFailPath);}catch(IOException){journalFailed=true;}}
        Check(journalFailed&&!app.Store.CollectionBusy&&app.Store.Find(journalFailPath)==null&&File.ReadAllText(journalFailPath)=="original","journal failure leaves source and no pending entity");
        var source=Path.Combine(desktop,"后台目录");Directory.CreateDirectory(source);
        for(int i=0;i<2100;i++)File.WriteAllBytes(Path.Combine(source,i+".txt"),Encoding.UTF8.GetBytes("prepared-"+i));
        for(int i=0;i<2100;i++)File.SetLastWriteTimeUtc(Path.Combine(source,i+".txt"),DateTime.UtcNow.AddMinutes(-5));
        Directory.SetLastWriteTimeUtc(source,DateTime.UtcNow.AddMinutes(-5));
        // Rereading the state file from disk proves the journal, with stage "collecting" and the
        // planned target, exists while the source has not moved yet.
        var operation=app.Store.PrepareNewCollection(source);
        var journaled=Model.Read(app.StateFilePath).Assets.Single(a=>a.Original==source);
        Check(journaled.Stage=="collecting"&&journaled.PendingTarget==operation.Target&&Directory.Exists(source),"prepared journal durably records target before moving");
        // While this operation is pending, a second Collect must throw InvalidOperationException.
        bool overlapped=false;try{app.Store.Collect(journalFailPath);}catch(InvalidOperationException){overlapped=true;}
        Check(overlapped&&File.Exists(journalFailPath),"overlapping storage mutation is rejected without touching source");
        var panel=new TasksPanel(app,400,100);app.Panels.Add(panel);panel.Show();
        var task=panel.CreateTask("移动时编辑事项",DateTime.MinValue,"",false,false);
        bool wrongOwner=false;Exception failure=null;var finished=new ManualResetEvent(false);var allow=new ManualResetEvent(false);
        // The worker first tries to finish off the owner thread and expects
        // InvalidOperationException. It then waits for allow, so the task edit is saved before the
        // move starts. Any other exception is kept in failure, and finished is set in every case.
        ThreadPool.QueueUserWorkItem(_=>{try{try{app.Store.FinishPreparedCollection(operation,null);}catch(InvalidOperationException){wrongOwner=true;}allow.WaitOne();StorageEngine.ExecutePreparedCollection(operation);}catch(Exception e){failure=e;}finally{finished.Set();}});
        Check(panel.CommitTitle(task,"移动时修改已保存"),"task edit remains durable while collection journal is pending");allow.Set();
        // Pumps while waiting up to 20 s; a pump count above zero shows the owner thread kept
        // running during the move.
        var clock=Stopwatch.StartNew();int pumps=0;while(!finished.WaitOne(0)&&clock.ElapsedMilliseconds<20000){Pump();pumps++;Thread.Sleep(5);}
        Check(wrongOwner,"worker cannot mutate owner transaction state");Check(finished.WaitOne(0)&&failure==null,"background physical operation completes without accessing shared state");
        var asset=app.Store.FinishPreparedCollection(operation,null);
        Check(pumps>0&&asset.Stage=="stored"&&!Directory.Exists(source),"owner finalizes exactly one entity after responsive background move");
        for(int i=0;i<2100;i++)CheckBytes(Path.Combine(asset.Current,i+".txt"),"prepared-"+i);
        // Reread from disk: the finish save must keep the title edit made during the move.
        Check(Model.Read(app.StateFilePath).Tasks.Single(t=>t.Id==task.Id).Text=="移动时修改已保存","collection completion never overwrites concurrent todo edit");
        // Executing an operation that already ran must throw InvalidOperationException.
        bool duplicate=false;try{StorageEngine.ExecutePreparedCollection(operation);}catch(InvalidOperationException){duplicate=true;}
        Check(duplicate,"same physical operation cannot execute twice");
        var failPath=Path.Combine(desktop,"移动失败.txt");File.WriteAllText(failPath,"locked-original");File.SetLastWriteTimeUtc(failPath,DateTime.UtcNow.AddMinutes(-5));
        var failOperation=app.Store.PrepareNewCollection(failPath);Exception physical=null;
        // Locking the source exclusively makes the move fail; the exception is handed to the
        // finish call below.
        using(var lockHold=new FileStream(failPath,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){try{StorageEngine.ExecutePreparedCollection(failOperation);}catch(Exception e){physical=e;}}
        bool finalFailed=false;try{app.Store.FinishPreparedCollection(failOperation,physical);}catch(IOException){finalFailed=true;}
        Check(finalFailed&&!app.Store.CollectionBusy&&app.Store.Find(failPath)==null&&File.ReadAllText(failPath)=="locked-original","physical failure removes pending entity and preserves source");
        var finalPath=Path.Combine(desktop,"最终保存失败.txt");File.WriteAllText(finalPath,"final-original");File.SetLastWriteTimeUtc(finalPath,DateTime.UtcNow.AddMinutes(-5));
        var finalOp=app.Store.PrepareNewCollection(finalPath);StorageEngine.ExecutePreparedCollection(finalOp);
        // Here the move succeeds but the final save is blocked, so the journal on disk still says
        // "collecting" while the bytes sit at the target.
        bool finalSaveFailed=false;using(var hold=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){try{app.Store.FinishPreparedCollection(finalOp,null);}catch(IOException){finalSaveFailed=true;}}
        var reloaded=Model.Read(app.StateFilePath);
        Check(finalSaveFailed&&reloaded.Assets.Single(a=>a.Original==finalPath).Stage=="collecting"&&!File.Exists(finalPath)&&File.ReadAllText(finalOp.Target)=="final-original","final-save failure keeps physical bytes and pre-move recovery journal");
        // A new engine is built over the reloaded model. It saves through Model.Write and ignores
        // its third callback; Recover must report nothing and mark the entity "stored".
        var reloadedStore=new StorageEngine(reloaded,()=>Model.Write(app.StateFilePath,reloaded),(from,to)=>{});
        Check(reloadedStore.Recover().Count==0&&reloaded.Assets.Single(a=>a.Original==finalPath).Stage=="stored","reloaded recovery resolves completed physical move with stable identity");
        app.Store.Restore(asset,false,null);
        // The bytes are checked again at the asset's Current path after the restore.
        for(int i=0;i<2100;i++)CheckBytes(Path.Combine(asset.Current,i+".txt"),"prepared-"+i);
        Check(Directory.Exists(asset.Current),"prepared collection restores all 2100 exact bytes through mature engine");

        // This file keeps its fresh write time, and the move is expected to refuse it on
        // revalidation.
        var recent=Path.Combine(desktop,"准备后新写.txt");File.WriteAllText(recent,"recent-original");
        var changedAfter=app.Store.PrepareNewCollection(recent);Exception recentError=null;
        try{StorageEngine.ExecutePreparedCollection(changedAfter);}catch(Exception e){recentError=e;}
        try{app.Store.FinishPreparedCollection(changedAfter,recentError);}catch(IOException){}
        Check(recentError!=null&&File.ReadAllText(recent)=="recent-original"&&app.Store.Find(recent)==null,"fresh write revalidation refuses move and preserves original");
        var placeholder=Path.Combine(desktop,"准备后变为占位.txt");File.WriteAllText(placeholder,"offline-original");File.SetLastWriteTimeUtc(placeholder,DateTime.UtcNow.AddMinutes(-5));
        var placeholderOperation=app.Store.PrepareNewCollection(placeholder);
        // The Offline attribute is added after the journal is written, so only the check at
        // execution time can see it.
        File.SetAttributes(placeholder,File.GetAttributes(placeholder)|FileAttributes.Offline);Exception placeholderError=null;
        try{StorageEngine.ExecutePreparedCollection(placeholderOperation);}catch(Exception e){placeholderError=e;}
        try{app.Store.FinishPreparedCollection(placeholderOperation,placeholderError);}catch(IOException){}
        // The attribute is cleared before the file contents are checked.
        File.SetAttributes(placeholder,FileAttributes.Normal);
        Check(placeholderError!=null&&File.ReadAllText(placeholder)=="offline-original"&&app.Store.Find(placeholder)==null,"placeholder appearing after journal refuses hydration and move");
        var cancelled=Path.Combine(desktop,"取消后不能执行.txt");File.WriteAllText(cancelled,"cancel-original");
        // Finishing with OperationCanceledException before any execution cancels the operation; an
        // IOException from that call is ignored.
        var cancelOperation=app.Store.PrepareNewCollection(cancelled);try{app.Store.FinishPreparedCollection(cancelOperation,new OperationCanceledException());}catch(IOException){}
        bool cancelledRefused=false;
        try{StorageEngine.ExecutePreparedCollection(cancelOperation);}catch(InvalidOperationException){cancelledRefused=true;}
        Check(cancelledRefused&&File.ReadAllText(cancelled)=="cancel-original"&&app.Store.Find(cancelled)==null,"cancel before execution prevents delayed worker move");
        Console.WriteLine("QA "+root);
      }catch(Exception e){Console.WriteLine(e);exit=1;}finally{app.Exiting=true;foreach(Window w in app.Windows.Cast<Window>().ToList())w.Close();app.Shutdown();}}));
      app.Run();return exit;}
    /// <summary>
    /// Compares the raw file bytes with the UTF-8 encoding of the expected text and throws with the
    /// path on any difference.
    /// </summary>
    static void CheckBytes(string p,string text){if(!File.ReadAllBytes(p).SequenceEqual(Encoding.UTF8.GetBytes(text)))throw new Exception("bytes changed "+p);}
  }
}
