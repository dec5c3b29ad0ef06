/*
 * Runs desktop collections one at a time and exercises the storage engine end to end.
 * CollectionQueue is driven from one dispatcher thread. Enqueue deduplicates a full path.
 * StartNext prepares the request on the dispatcher, runs it on a thread-pool worker, then finishes
 * it back on the dispatcher, notifies the caller and starts the next one. Any failure stops the
 * queue and cancels what is still waiting. StorageTests.Run works in a fresh folder and throws on
 * the first failed check.
 */
using System;
using System.IO;
using System.Linq;

namespace Norvetra {
    public sealed class CollectionQueue {
        private readonly System.Collections.Generic.Queue<Request> pending = new System.Collections.Generic.Queue<Request>();
        /// <summary>
        /// Holds every queued or running path, compared case-insensitively. A path cannot be
        /// enqueued again until its request has been notified.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> paths =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly StorageEngine store;
        private readonly System.Windows.Threading.Dispatcher dispatcher;
        private readonly Action<PreparedCollection> execute;
        /// <summary>
        /// Nothing resets stopped, so after Stop or any failure every Enqueue returns false.
        /// </summary>
        private bool stopped;
        /// <summary>
        /// Allows one collection in flight at a time. It is cleared only inside the dispatcher
        /// completion callback.
        /// </summary>
        private bool running;
        /// <summary>
        /// Written from the worker thread when the completion callback cannot be delivered, hence
        /// the Interlocked access.
        /// </summary>
        private int completionUndelivered;
        /// <summary>
        /// Receives a phase name and elapsed milliseconds. It is called on the dispatcher for
        /// prepare and finish, and on the worker thread for execute.
        /// </summary>
        internal Action<string,long> PhaseObserved;

        /// <summary>
        /// CompareExchange with 0 and 0 returns the current value without changing it.
        /// </summary>
        public bool RequiresRecovery =>
            System.Threading.Interlocked.CompareExchange(ref completionUndelivered,0,0)!=0;
        /// <summary>
        /// Holds only the latest exception thrown by a Done callback. Callback exceptions never
        /// propagate into the queue.
        /// </summary>
        public Exception LastCallbackFailure { get; private set; }
        public bool IsIdle { get { dispatcher.VerifyAccess(); return !running&&pending.Count==0; } }

        public CollectionQueue(StorageEngine storage,System.Windows.Threading.Dispatcher owner)
            : this(storage,owner,StorageEngine.ExecutePreparedCollection) { }

        /// <summary>
        /// Lets the worker action be substituted. Construction must run on the owner dispatcher's
        /// thread, or VerifyAccess throws.
        /// </summary>
        internal CollectionQueue(StorageEngine storage,System.Windows.Threading.Dispatcher owner,
            Action<PreparedCollection> worker){
            store=storage; dispatcher=owner; execute=worker;
            owner.VerifyAccess();
        }

        public bool Enqueue(string path,Action<Asset,Exception> done){
            return Enqueue(path,null,done);
        }

        /// <summary>
        /// Returns false without notifying when the queue is stopped or the normalized path is
        /// already present. Eligible is evaluated later, when the request is dequeued.
        /// </summary>
        public bool Enqueue(string path,Func<bool> eligible,Action<Asset,Exception> done){
            dispatcher.VerifyAccess();
            if(stopped)return false;
            path=Path.GetFullPath(path);
            if(!paths.Add(path))return false;
            pending.Enqueue(new Request { Path=path,Done=done,Eligible=eligible });
            StartNext();
            return true;
        }

        /// <summary>
        /// Records a callback exception instead of rethrowing it, so the bookkeeping around each
        /// Notify still completes.
        /// </summary>
        private void Notify(Request request,
            Asset asset,Exception error){
            try { if(request.Done!=null)request.Done(asset,error); }
            catch(Exception e){ LastCallbackFailure=e; }
        }

        /// <summary>
        /// Cancels only requests not yet started. A running collection still finishes and is
        /// notified, after which StartNext does nothing because stopped is set.
        /// </summary>
        public void Stop(){
            dispatcher.VerifyAccess();
            stopped=true;
            // Iterates a copy of the queue, so the loop does not walk the live queue while
            // callbacks run.
            var queued=pending.ToArray();pending.Clear();
            foreach(var request in queued){
                paths.Remove(request.Path);
                Notify(request,null,new OperationCanceledException("尚未开始的收纳已取消，原文件保留。"));
            }
        }

        private void StartNext(){
            dispatcher.VerifyAccess();
            // Returns while a collection is in flight, so the completion callback's own StartNext
            // is what advances the queue.
            if(running||stopped||pending.Count==0)return;
            var request=pending.Dequeue();
            // Reads the observer once, so every phase of this request reports to the same
            // delegate. Stopwatches are created only when an observer is attached.
            var diagnostic=PhaseObserved;
            var prepTime=diagnostic==null?null:System.Diagnostics.Stopwatch.StartNew();
            PreparedCollection operation;
            try{
                // A request declined at dequeue time is cancelled. The next request is started
                // through the dispatcher queue rather than by recursion.
                if(request.Eligible!=null&&!request.Eligible()){
                    paths.Remove(request.Path);
                    Notify(request,null,new OperationCanceledException("启动收纳条件已变化，文件保留原位。"));
                    dispatcher.BeginInvoke(new Action(StartNext));
                    return;
                }
                operation=store.PrepareNewCollection(request.Path);
                if(diagnostic!=null)diagnostic("prepare-save",prepTime.ElapsedMilliseconds);
            }
            catch(Exception e){
                // Stop runs before Notify, so the remaining queued requests are cancelled before
                // the failed one is reported.
                paths.Remove(request.Path);Stop();Notify(request,null,e);return;
            }
            // Set before the worker is queued, so a StartNext call from a callback cannot dequeue
            // a second request.
            running=true;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                Exception error=null;
                var executeTime=diagnostic==null?null:System.Diagnostics.Stopwatch.StartNew();
                // Worker exceptions are captured and handed to FinishPreparedCollection, which
                // produces the asset or error that gets reported.
                try { execute(operation); if(diagnostic!=null)diagnostic("worker-check-move",executeTime.ElapsedMilliseconds); }
                catch(Exception e){ error=e; }
                Exception resultError=error;
                try {
                    var operationTask=dispatcher.BeginInvoke(new Action(delegate {
                        Asset asset=null;
                        var finishTime=diagnostic==null?null:System.Diagnostics.Stopwatch.StartNew();
                        try{
                            asset=store.FinishPreparedCollection(operation,resultError);
                            if(diagnostic!=null)diagnostic("finish-save-remap",finishTime.ElapsedMilliseconds);
                        }catch(Exception e){
                            resultError=e;
                        }
                        // Bookkeeping happens before Notify. A callback may therefore re-enqueue
                        // the same path, unless a failure has just stopped the queue.
                        running=false;paths.Remove(request.Path);
                        if(resultError!=null)Stop();
                        Notify(request,asset,resultError);
                        StartNext();
                    }));
                    // The handler covers an abort after subscription, and the status check covers
                    // one that happened before it. Either way running stays true and
                    // RequiresRecovery reports true.
                    operationTask.Aborted+=delegate {
                        System.Threading.Interlocked.Exchange(ref completionUndelivered,1);
                    };
                    if(operationTask.Status==System.Windows.Threading.DispatcherOperationStatus.Aborted)
                        System.Threading.Interlocked.Exchange(ref completionUndelivered,1);
                }
                catch(InvalidOperationException) {
                    // An InvalidOperationException here is recorded the same way as an abort.
                    System.Threading.Interlocked.Exchange(ref completionUndelivered,1);
                }
            });
        }

        private sealed class Request {
            public string Path;
            public Action<Asset,Exception> Done;
            public Func<bool> Eligible;
        }
    }

    public static class StorageTests {
        /// <summary>
        /// Throws with the check name, so the first failing expectation ends the run.
        /// </summary>
        private static void Check(bool value,string name){
            if(!value)throw new Exception("FAIL: "+name);
        }
        public static void Run(){
            string temp=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"selftest","storage-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            var state=new State{Vault=Path.Combine(temp,"vault")};
            string settings=Path.Combine(temp,"settings.xml");
            // Persists the shared state to settings.xml. Engines built with this delegate write
            // their journal there.
            Action save=delegate{Model.Write(settings,state);};
            var engine=new StorageEngine(state,save,delegate{});
            string file=Path.Combine(temp,"项目资料.txt");
            File.WriteAllText(file,"original-data");
            var asset=engine.Collect(file);
            Check(!File.Exists(file)&&File.ReadAllText(asset.Current)=="original-data","collect preserves bytes");
            // Collecting a path already in the vault must return the same asset and add no second
            // entry.
            var again=engine.Collect(asset.Current);
            Check(again.Id==asset.Id&&state.Assets.Count==1,"one asset on repeated collect");
            File.WriteAllText(file,"new-desktop-file");
            // Restoring with false while another file occupies the original path must return a
            // different path and leave both contents intact.
            string collision=engine.Restore(asset,false,null);
            Check(collision!=file&&File.ReadAllText(file)=="new-desktop-file"&&File.ReadAllText(collision)=="original-data",
                "restore collision does not overwrite");
            string folder=Path.Combine(temp,"文件夹");
            Directory.CreateDirectory(Path.Combine(folder,"子目录"));
            File.WriteAllText(Path.Combine(folder,"子目录","内容.txt"),"nested-data");
            var folderAsset=engine.Collect(folder);
            Check(!Directory.Exists(folder)&&File.ReadAllText(Path.Combine(folderAsset.Current,"子目录","内容.txt"))=="nested-data",
                "whole folder collect");
            engine.Restore(folderAsset,false,null);
            Check(Directory.Exists(folder)&&File.ReadAllText(Path.Combine(folder,"子目录","内容.txt"))=="nested-data",
                "whole folder restore");
            string failing=Path.Combine(temp,"记录失败.txt");
            File.WriteAllText(failing,"unchanged");
            // Every save here throws, so Collect must fail and leave the source untouched. This
            // proves the journal is written before the move.
            var failingEngine=new StorageEngine(state,delegate{throw new IOException("simulated persistence failure");},delegate{});
            try{
                failingEngine.Collect(failing);
                throw new Exception("expected save failure");
            }
            catch(IOException){}
            Check(File.Exists(failing)&&File.ReadAllText(failing)=="unchanged","no move before durable journal");
            string interrupted=Path.Combine(temp,"中断.txt");
            File.WriteAllText(interrupted,"recover-me");
            // Simulates a crash mid-collect: a collecting entry is journaled, then the file is
            // moved by hand before state is reloaded from disk.
            var pending=new Asset{Original=interrupted,Current=interrupted,
                PendingTarget=Path.Combine(state.Vault,"files","pending","中断.txt"),Stage="collecting"};
            state.Assets.Add(pending);
            save();
            Directory.CreateDirectory(Path.GetDirectoryName(pending.PendingTarget));
            File.Move(interrupted,pending.PendingTarget);
            // State is reloaded, so the asset is looked up again by Id. An empty Recover result
            // means every entry was resolved.
            state=Model.Read(settings);
            engine=new StorageEngine(state,save,delegate{});
            Check(engine.Recover().Count==0,"interrupted move recovered");
            pending=state.Assets.First(item=>item.Id==pending.Id);
            Check(pending.Stage=="stored"&&File.ReadAllText(pending.Current)=="recover-me","recover correct asset");
            string restoreTarget=Path.Combine(temp,"恢复中断.txt");
            // Same simulation for restore: a restoring stage with the desktop path as target, and
            // the file already moved there.
            pending.Stage="restoring";
            pending.PendingTarget=restoreTarget;
            Model.Write(settings,state);
            File.Move(pending.Current,restoreTarget);
            state=Model.Read(settings);
            engine=new StorageEngine(state,save,delegate{});
            Check(engine.Recover().Count==0&&state.Assets.First(item=>item.Id==pending.Id).Current==restoreTarget,
                "interrupted restore recovered");
            // Both the original path and the pending target exist, so exactly one unresolved entry
            // is expected and neither file may change.
            var ambiguous=new Asset{Original=file,Current=file,PendingTarget=collision,Stage="collecting"};
            state.Assets.Add(ambiguous);
            Check(engine.Recover().Count==1&&File.Exists(file)&&File.Exists(collision),"ambiguous state keeps both files");
            // Keywords and extensions must both fit. A theme with neither matches nothing.
            var theme=new Theme{Name="客户项目",Keywords="项目,客户",Extensions="txt,pdf"};
            Check(StorageEngine.Matches(theme,new Entry{Name="项目资料.txt",Path="项目资料.txt"}),"theme keyword extension");
            Check(!StorageEngine.Matches(theme,new Entry{Name="项目资料.png",Path="项目资料.png"}),"extension filter");
            var manual=new Theme{Name="手动主题"};
            Check(!StorageEngine.Matches(manual,new Entry{Name="项目资料.txt",Path="项目资料.txt"}),"empty theme does not match all");
            string personal=Path.Combine(temp,"personal-desktop");
            Directory.CreateDirectory(personal);
            string shortcut=Path.Combine(temp,"共享快捷方式.lnk");
            File.WriteAllText(shortcut,"shortcut-bytes");
            var fallbackState=new State{Vault=Path.Combine(temp,"fallback-vault")};
            string fallbackSettings=Path.Combine(temp,"fallback.xml");
            var fallbackEngine=new StorageEngine(fallbackState,delegate{Model.Write(fallbackSettings,fallbackState);},delegate{});
            var shared=fallbackEngine.Collect(shortcut);
            File.WriteAllText(Path.Combine(personal,"共享快捷方式.lnk"),"existing");
            int attempts=0;
            // Only the first save throws. RestoreForExit must then land inside personal, keep the
            // existing same-named file intact, and persist the new Current.
            var deniedEngine=new StorageEngine(fallbackState,delegate{
                if(attempts++==0)throw new UnauthorizedAccessException("simulated denied restore");
                Model.Write(fallbackSettings,fallbackState);
            },delegate{});
            string fallback=deniedEngine.RestoreForExit(shared,personal);
            Check(StorageEngine.Within(fallback,personal)&&File.ReadAllText(fallback)=="shortcut-bytes"&&
                  File.ReadAllText(Path.Combine(personal,"共享快捷方式.lnk"))=="existing","denied restore falls back without overwrite");
            Check(Model.Read(fallbackSettings).Assets.Single().Current==fallback,"fallback target journal persisted");
            string identical=Path.Combine(temp,"同样的文件.txt");
            File.WriteAllText(identical,"identical-content");
            var same=engine.Collect(identical);
            // The original path is refilled with identical bytes. Restoring with true must reuse
            // that path, create no numbered copy and keep the vault copy at BackupTarget.
            File.WriteAllText(identical,"identical-content");
            string identicalRestored=engine.Restore(same,true,null);
            Check(identicalRestored==identical&&!File.Exists(Path.Combine(temp,"同样的文件 (1).txt"))&&
                  File.ReadAllText(same.BackupTarget)=="identical-content","identical restore avoids numbered desktop copy and keeps backup");
            // Five collect and restore cycles must keep the same Id and leave exactly one matching
            // file each time.
            for(int cycle=0;cycle<5;cycle++){
                string id=same.Id;
                engine.Collect(same.Current);
                Check(!File.Exists(identical)&&same.Id==id,"repeated startup physically collects same identity");
                engine.Restore(same,true,null);
                Check(File.Exists(identical)&&Directory.GetFiles(temp,"同样的文件*.txt").Length==1,"repeated exit restores only one desktop file");
            }
            string sameFolder=Path.Combine(temp,"同样的文件夹");
            Directory.CreateDirectory(Path.Combine(sameFolder,"内层"));
            File.WriteAllText(Path.Combine(sameFolder,"内层","资料.txt"),"folder-bytes");
            var sameFolderAsset=engine.Collect(sameFolder);
            Directory.CreateDirectory(Path.Combine(sameFolder,"内层"));
            File.WriteAllText(Path.Combine(sameFolder,"内层","资料.txt"),"folder-bytes");
            engine.Restore(sameFolderAsset,true,null);
            Check(Directory.Exists(sameFolder)&&!Directory.Exists(sameFolder+" (1)")&&Directory.Exists(sameFolderAsset.BackupTarget),
                "identical nested folder restore avoids second desktop folder");
            string crash=Path.Combine(temp,"相同恢复中断.txt");
            File.WriteAllText(crash,"crash-identical");
            var crashAsset=engine.Collect(crash);
            File.WriteAllText(crash,"crash-identical");
            // Simulates a crash during an identical restore, with the vault copy already moved to
            // the backup path. Recover must mark the asset desktop at its original path and keep
            // the backup.
            crashAsset.Stage="restore-identical";
            crashAsset.PendingTarget=crash;
            crashAsset.BackupTarget=Path.Combine(state.Vault,"crash-backup","copy.txt");
            Model.Write(settings,state);
            Directory.CreateDirectory(Path.GetDirectoryName(crashAsset.BackupTarget));
            File.Move(crashAsset.Current,crashAsset.BackupTarget);
            engine.Recover();
            Check(crashAsset.Stage=="desktop"&&crashAsset.Current==crash&&File.Exists(crashAsset.BackupTarget),
                "identical restore crash recovers desktop entity and backup");
            // The repair command fixture runs only when AnotherBuildRunning returns false.
            // Otherwise Run prints a skip line and the remaining output still follows.
            if(!DesktopApp.AnotherBuildRunning()){
                string legacy=Path.Combine(temp,"legacy-desktop");
                string local=Path.Combine(temp,"local-desktop");
                Directory.CreateDirectory(legacy);
                Directory.CreateDirectory(local);
                string legacyFile=Path.Combine(legacy,"旧关联.txt");
                File.WriteAllText(legacyFile,"migration-intact");
                var repairState=new State{Vault=Path.Combine(temp,"repair-vault")};
                // A ReferenceOnly entry at a legacy path. The repair must move its bytes into
                // storage, clear ReferenceOnly and retarget Original into local, where the later
                // restore must put it.
                repairState.Assets.Add(new Asset{Original=legacyFile,Current=legacyFile,Stage="stored",ReferenceOnly=true});
                string repairProfile=Path.Combine(temp,"repair-settings.xml");
                Model.Write(repairProfile,repairState);
                Check(DesktopRepair.Run(repairProfile,legacy,Path.Combine(temp,"repair-report.json"),true,local)==0,
                    "desktop repair command executes isolated legacy upgrade");
                // Reloads the profile because the repair command wrote it.
                repairState=Model.Read(repairProfile);
                var migrated=repairState.Assets.Single();
                Check(!File.Exists(legacyFile)&&!migrated.ReferenceOnly&&File.ReadAllText(migrated.Current)=="migration-intact"&&
                      migrated.Original==Path.Combine(local,"旧关联.txt"),"desktop migration stores intact bytes and retargets exit restoration");
                var repairEngine=new StorageEngine(repairState,delegate{Model.Write(repairProfile,repairState);},delegate{});
                repairEngine.Restore(migrated,true,null);
                Check(File.ReadAllText(Path.Combine(local,"旧关联.txt"))=="migration-intact"&&!File.Exists(legacyFile),
                    "exit restoration returns migrated file to new local desktop");
            } else {
                Console.WriteLine("SKIP repair CLI fixture: existing user application preserved; engine recovery tests still run");
            }
            Console.WriteLine("INFO: repair CLI fixture guarded separately; legacy entity engine recovery is covered by core tests");
            Console.WriteLine("PASS: physical collect/exit contract, five restart cycles without desktop multiplication, identical file and folder recovery, interrupted identical restore backup");
            Console.WriteLine("PASS: content integrity, repeat collection, restore collision, nested folders, journal-before-move, crash recovery both directions, ambiguous recovery, theme rules");
        }
    }
}
