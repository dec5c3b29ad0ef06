/*
 * Tracks files and folders as Asset records in a shared State and moves them between their own
 * place, a vault folder, archive folders and recovery-backup folders, or in in-place mode only
 * records them where they lie. Each move follows one journal pattern: set a transitional Stage and
 * PendingTarget, persist, move, then set the final Stage and Current, call remap with the old and
 * new paths, and persist again, so Recover can settle interrupted moves on the next start. A new
 * collection can be split into PrepareNewCollection on the owning thread, the static
 * ExecutePreparedCollection, and FinishPreparedCollection back on the owner. While one is
 * prepared, entry points that call RequireIdle refuse to run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Norvetra {
 public class StorageEngine {
  /// <summary>
  /// Holds the id of the thread that constructed the engine; RequireOwner compares against it so
  /// prepare and finish calls of a split collection run on that thread.
  /// </summary>
  private readonly int ownerThread=System.Threading.Thread.CurrentThread.ManagedThreadId;
  private void RequireOwner(){if(System.Threading.Thread.CurrentThread.ManagedThreadId!=ownerThread)throw new System.InvalidOperationException("收纳状态只能由所属线程提交。");}
  /// <summary>
  /// The single split collection between a Prepare call and its Finish call; while it is non-null,
  /// RequireIdle callers and a second prepare are refused, and both Finish methods clear it in
  /// their finally block whatever the outcome.
  /// </summary>
  private PreparedCollection prepared;
  public bool CollectionBusy{get{return prepared!=null;}}
  private void RequireIdle(){if(prepared!=null)throw new System.InvalidOperationException("文件收纳正在完成，请稍后重试。");}
  /// <summary>
  /// persist saves the whole state and may throw; remap is told each old and new path after a
  /// successful move, before the final persist.
  /// </summary>
  State state;Action persist;Action<string,string> remap;
  /// <summary>
  /// pathIndex maps Current paths to assets for Find; indexedCount and indexedAssets detect a
  /// changed length or a replaced list, and moves and failures set pathIndex to null so the next
  /// Find rebuilds it.
  /// </summary>
  Dictionary<string,Asset> pathIndex;int indexedCount=-1;
  public StorageEngine(State s,Action save,Action<string,string> map){state=s;persist=save;remap=map;}
  /// <summary>
  /// Set by the caller before a file picker opens; true while the app runs isolated for tests.
  /// </summary>
  public static bool IsolationMode;
  /// <summary>
  /// Backups are kept under vault\recovery-backups\yyyyMMdd\Id\name.
  /// </summary>
  public string BackupRoot{get{return Path.Combine(state.Vault,"recovery-backups");}}
  public static bool Exists(string path){return File.Exists(path)||Directory.Exists(path);}
  /// <summary>
  /// Appending one separator to the trimmed root stops a sibling that only shares a prefix from
  /// counting: for root C:\vault, C:\vault\a is inside, while C:\vault2\a and C:\vault itself are
  /// outside. Case is ignored.
  /// </summary>
  public static bool Within(string path,string root){return Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}
  /// <summary>
  /// Returns target unchanged when nothing is there; otherwise tries name (1).ext up to name
  /// (9999).ext in the same folder, so report.pdf becomes report (1).pdf, then report (2).pdf, and
  /// throws IOException once all are taken.
  /// </summary>
  public static string Unique(string target){if(!Exists(target))return target;string d=Path.GetDirectoryName(target),x=Path.GetExtension(target),n=Path.GetFileNameWithoutExtension(target);for(int i=1;i<10000;i++){string t=Path.Combine(d,n+" ("+i+")"+x);if(!Exists(t))return t;}throw new IOException("同名文件过多，请更换目标目录。");}
  /// <summary>
  /// Rebuilds the index when it is null, the count changed or state.Assets is a different list,
  /// skipping deleted assets and empty paths; a later duplicate Current wins. A hit is rechecked
  /// against the live Stage and Current, because assets change after indexing; otherwise a linear
  /// scan runs and caches any match. A null or empty path gives null.
  /// </summary>
  public Asset Find(string path){if(string.IsNullOrEmpty(path))return null;if(pathIndex==null||indexedCount!=state.Assets.Count||!System.Object.ReferenceEquals(indexedAssets,state.Assets)){pathIndex=new Dictionary<string,Asset>(System.StringComparer.OrdinalIgnoreCase);foreach(var a in state.Assets){if(a.Stage!="deleted"&&!string.IsNullOrEmpty(a.Current))pathIndex[a.Current]=a;}indexedCount=state.Assets.Count;indexedAssets=state.Assets;}Asset v;if(pathIndex.TryGetValue(path,out v)&&v.Stage!="deleted"&&string.Equals(v.Current,path,System.StringComparison.OrdinalIgnoreCase))return v;var r=state.Assets.FirstOrDefault(a=>a.Stage!="deleted"&&string.Equals(a.Current,path,System.StringComparison.OrdinalIgnoreCase));if(r!=null)pathIndex[path]=r;return r;}
  List<Asset> indexedAssets;
  public static string ErrorCode(Exception ex){
   // The low 16 bits of HResult carry the Win32 error for IO exceptions: 5 is access denied, 32 a
   // sharing violation and 33 a lock violation. For example, HResult 0x80070020 gives 0x20 = 32
   // and maps to in-use.
   int code=ex.HResult&0xffff;
   // Access checks come first, so an UnauthorizedAccessException is never reported as in-use or
   // not-found.
   if(ex is UnauthorizedAccessException||code==5)return "access-denied";
   if(code==32||code==33)return "in-use";
   if(ex is FileNotFoundException||ex is DirectoryNotFoundException)return "not-found";
   return "operation-failed";
  }
  /// <summary>
  /// Optional callback told each operation's name and its result: "ok" or the ErrorCode string.
  /// </summary>
  public Action<string,string> OperationObserved;
  void Observe(string operation,string result){if(OperationObserved!=null)OperationObserved(operation,result);}
  /// <summary>
  /// Records why an operation on an asset failed and, for archive, the directory to retry with. Its
  /// own persist error is swallowed so the caller can still rethrow the original exception. The
  /// index is dropped because the failed move may have changed paths.
  /// </summary>
  void Failed(Asset asset,string operation,Exception ex,string directory=null){
   pathIndex=null;
   if(asset!=null){asset.LastFailureKind=operation;asset.LastFailureCode=ErrorCode(ex);asset.LastFailureUtc=System.DateTime.UtcNow;if(directory!=null)asset.RetryDirectory=directory;try{persist();}catch{}}
   Observe(operation,ErrorCode(ex));
  }
  /// <summary>
  /// Clears an earlier failure record and persists only when one was set, so a success without a
  /// past failure costs no extra save; unlike in Failed, a persist error here propagates.
  /// </summary>
  void Completed(Asset asset,string operation){
   pathIndex=null;
   if(asset!=null&&!string.IsNullOrEmpty(asset.LastFailureKind)){asset.LastFailureKind=null;asset.LastFailureCode=null;asset.LastFailureUtc=System.DateTime.MinValue;asset.RetryDirectory=null;persist();}
   Observe(operation,"ok");
  }
  /// <summary>
  /// First step of a split vault collection. After the checks, the asset is added in the collecting
  /// stage with PendingTarget set and persisted before anything moves, so Recover can find it if
  /// the process ends mid-move. If that save fails, the asset and the prepared slot are rolled back
  /// and the error is rethrown. In in-place mode the virtual variant runs instead.
  /// </summary>
  public PreparedCollection PrepareNewCollection(string path){
   if(InPlaceMode)return PrepareVirtualCollection(path);
   RequireOwner();RequireIdle();
   CloudBoundary.RequireAvailable(path);
   if(Find(path)!=null)throw new System.InvalidOperationException("已有实体请沿用原收纳/恢复入口。");
   string vault=Path.GetFullPath(state.Vault);bool directory=Directory.Exists(path);
   // Refuses a folder that is the vault or contains it, since the move would put the vault inside
   // itself.
   if(directory&&(string.Equals(Path.GetFullPath(path),vault,StringComparison.OrdinalIgnoreCase)||Within(vault,path)))throw new IOException("不能收纳包含收纳目录的文件夹。");
   Asset asset=new Asset{Original=path,Current=path,Directory=directory,Stage="collecting"};
   // Each asset gets its own folder named by its Id under vault\files and keeps its file name,
   // e.g. vault\files\Id\report.pdf.
   string target=Path.Combine(vault,"files",asset.Id,Path.GetFileName(path));
   if(Exists(target))throw new IOException("收纳目标已存在，未覆盖。");
   asset.PendingTarget=target;
   var operation=new PreparedCollection(asset,path,target,false);
   state.Assets.Add(asset);prepared=operation;pathIndex=null;
   try{persist();}catch{state.Assets.Remove(asset);prepared=null;pathIndex=null;throw;}
   return operation;
  }
  /// <summary>
  /// Walks the source and, for a folder, every entry below it, refusing reparse points, names
  /// starting with ~$, .tmp and .crdownload names, and anything written in the last two seconds.
  /// Each file is opened with FileShare.None and closed at once, which throws if another process
  /// still holds it open.
  /// </summary>
  static void RequirePreparedQuiet(string source){
   var remaining=new Stack<string>();remaining.Push(source);
   while(remaining.Count>0){
    string path=remaining.Pop();CloudBoundary.RequireAvailable(path);var attributes=File.GetAttributes(path);string name=Path.GetFileName(path);
    if((attributes&FileAttributes.ReparsePoint)!=0||name.StartsWith("~$")||name.EndsWith(".tmp",StringComparison.OrdinalIgnoreCase)||name.EndsWith(".crdownload",StringComparison.OrdinalIgnoreCase))throw new IOException("目录含链接或临时项，暂不移动。");
    if(DateTime.UtcNow-File.GetLastWriteTimeUtc(path)<TimeSpan.FromSeconds(2))throw new IOException("文件仍在写入，暂不移动。");
    if((attributes&FileAttributes.Directory)!=0)foreach(var item in Directory.EnumerateFileSystemEntries(path))remaining.Push(item);
    else using(var probe=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.None)){}
   }
  }
  /// <summary>
  /// Does only the filesystem work of a prepared collection and changes no engine state, so it can
  /// run off the owning thread. ExecuteStarted goes atomically from 0 to 1 on entry, rejecting a
  /// second call, and is set to 2 when the work ends, whether or not it threw; Finish reads these
  /// values. In-place operations only check that the file still exists and, when an identity was
  /// recorded, that it still matches.
  /// </summary>
  public static void ExecutePreparedCollection(PreparedCollection operation){
   if(operation==null)throw new System.ArgumentNullException("operation");
   if(System.Threading.Interlocked.CompareExchange(ref operation.ExecuteStarted,1,0)!=0)throw new System.InvalidOperationException("同一操作不能重复执行。");
   try{
    if(operation.InPlace){
     CloudBoundary.RequireAvailable(operation.Source);
     if(!Exists(operation.Source))throw new FileNotFoundException();
     if(!string.IsNullOrEmpty(operation.Identity)&&FileIdentity.Read(operation.Source)!=operation.Identity)throw new IOException("文件身份已改变，未整理替换文件。");
     return;
    }
    // The quiet check and the target check run right before the move, so a file still being
    // written or an occupied target is refused rather than moved or overwritten.
    CloudBoundary.RequireMove(operation.Source,operation.Target,operation.Directory);RequirePreparedQuiet(operation.Source);Directory.CreateDirectory(Path.GetDirectoryName(operation.Target));
    if(Exists(operation.Target))throw new IOException("目标已存在，未覆盖。");
    if(operation.Directory)Directory.Move(operation.Source,operation.Target);else File.Move(operation.Source,operation.Target);
   }finally{System.Threading.Interlocked.Exchange(ref operation.ExecuteStarted,2);}
  }
  /// <summary>
  /// Settles the prepared asset on the owning thread from the Execute outcome. A flag of 1 means
  /// the move may still be running and is refused. A flag of 0 is allowed only with a failure and
  /// is switched to 3 so a late Execute cannot start. On failure the asset is removed only when the
  /// source is still there and the target is not; otherwise the collecting record stays for
  /// Recover.
  /// </summary>
  public Asset FinishPreparedCollection(PreparedCollection operation,Exception failure=null){
   if(operation!=null&&operation.InPlace)return FinishVirtualCollection(operation,failure);
   RequireOwner();
   if(operation==null||!System.Object.ReferenceEquals(prepared,operation))throw new System.InvalidOperationException("收纳操作身份不匹配。");
   // CompareExchange with equal values acts as an atomic read of the flag.
   int state=System.Threading.Interlocked.CompareExchange(ref operation.ExecuteStarted,0,0);
   if(state==1)throw new InvalidOperationException("物理操作尚未完成，请保留恢复日志并等待。");
   if(state==0){
    if(failure==null)throw new System.InvalidOperationException("物理操作尚未执行。");
    if(System.Threading.Interlocked.CompareExchange(ref operation.ExecuteStarted,3,0)!=0)throw new InvalidOperationException("操作已经开始，请等待完成。");
   }
   Asset asset=operation.Asset;
   try{
    if(failure!=null){
     // A present target or a missing source means the move may have partly happened, so the
     // collecting record is saved as it is and the message names the target.
     if(Exists(operation.Target)||!Exists(operation.Source)){persist();throw new IOException("移动结果需要检查，恢复日志已保留："+operation.Target,failure);}
     this.state.Assets.Remove(asset);pathIndex=null;persist();throw new IOException("未完成收纳，原文件保留。",failure);
    }
    // A source still present or a target missing means success cannot be confirmed; the record
    // stays in collecting for Recover.
    if(Exists(operation.Source)||!Exists(operation.Target)){persist();throw new IOException("移动结果未确认，恢复日志已保留。");}
    asset.Current=operation.Target;asset.Stage="stored";asset.PendingTarget=null;asset.ResumeOnStart=false;remap(operation.Source,operation.Target);
    try{persist();}catch(Exception exception){throw new IOException("文件已收入，但最终保存失败；移动前日志可用于恢复："+operation.Target,exception);}
    pathIndex=null;return asset;
   }finally{System.Threading.Interlocked.Exchange(ref operation.ExecuteStarted,3);prepared=null;}
  }
  /// <summary>
  /// Vault-mode collect with failure bookkeeping. A stored reference-only asset is first switched
  /// to desktop so CollectCore moves it into the vault; if that fails while the file is still at
  /// its path, the reference state is put back. The failure is recorded on whichever asset now
  /// matches the path, or on one whose Original is that path, such as a record left in collecting.
  /// </summary>
  public Asset Collect(string path){
   if(InPlaceMode)return CollectInPlace(path);
   RequireIdle();
   Asset existing=Find(path);
   bool returnableReference=existing!=null&&existing.ReferenceOnly&&existing.Stage=="stored";
   try{
    CloudBoundary.RequireMove(path,state.Vault,Directory.Exists(path));
    if(returnableReference){existing.Stage="desktop";existing.ReferenceOnly=false;}
    var asset=CollectCore(path);Completed(asset,"collect");return asset;
   }catch(Exception ex){
    if(returnableReference&&existing.Stage=="desktop"&&Exists(path)){existing.Stage="stored";existing.ReferenceOnly=true;try{persist();}catch{}}
    var failed=Find(path)??state.Assets.FirstOrDefault(a=>string.Equals(a.Original,path,StringComparison.OrdinalIgnoreCase));Failed(failed,"collect",ex);throw;
   }
  }
  /// <summary>
  /// Wraps RestoreCore with the same completed and failed bookkeeping as Collect; a failure is
  /// recorded on the asset and rethrown.
  /// </summary>
  public string Restore(Asset asset,bool resumeOnStart=false,string targetOverride=null){
   RequireIdle();
   try{var restored=RestoreCore(asset,resumeOnStart,targetOverride);Completed(asset,"restore");return restored;}catch(Exception ex){Failed(asset,"restore",ex);throw;}
  }
  /// <summary>
  /// A failed archive also stores the chosen directory on the asset as RetryDirectory.
  /// </summary>
  public void Archive(Asset asset,string directory){
   RequireIdle();
   try{ArchiveCore(asset,directory);Completed(asset,"archive");}catch(Exception ex){Failed(asset,"archive",ex,directory);throw;}
  }
  // The recorded files that the older missing-files window checks.
  public Asset[] Plan(){return state.Assets.Where(a=>a.Stage!="deleted"&&!string.IsNullOrEmpty(a.Current)).ToArray();}
  /// <summary>
  /// Builds one report row per live record, with presence of Current and BackupTarget, plus extra
  /// locations when Original differs from Current and exists, or when an interrupted PendingTarget
  /// exists. Status takes the first case that holds: at the recorded place, elsewhere, only a
  /// backup, or not found.
  /// </summary>
  internal FoundManagedFile[] FindMissing(){
   return Plan().Select(a=>{
    var item=new FoundManagedFile{Path=a.Current,Kind="收纳记录",Name=a.DisplayName,Category=Model.Classify(a.Current),AssetId=a.Id,BackupPath=a.BackupTarget,ExpectedLocationAvailable=ManagedFileFinder.Present(a.Current),CanRestore=ManagedFileFinder.Present(a.BackupTarget)};
    if(ManagedFileFinder.Present(a.Original)&&a.Original!=a.Current)item.Locations.Add(new FoundManagedFile{Path=a.Original,Kind="原位置"});
    if(ManagedFileFinder.Present(a.PendingTarget))item.Locations.Add(new FoundManagedFile{Path=a.PendingTarget,Kind="中断操作目标"});
    item.Status=item.ExpectedLocationAvailable?"在记录位置":item.Locations.Count>0?"在其他位置":item.CanRestore?"仅有恢复备份":"未找到";
    return item;}).ToArray();
  }
  // Puts a recovery backup back at the file's recorded place; an existing file there is never overwritten.
  internal static void Restore(FoundManagedFile item){Move(item.BackupPath,item.Path,Directory.Exists(item.BackupPath));}
  /// <summary>
  /// Shared move step: checks cloud availability, creates the destination's parent folder, and
  /// refuses to overwrite anything already at dst. On an exception, callers test which side exists
  /// to decide whether the move happened.
  /// </summary>
  internal static void Move(string src,string dst,bool directory){
   CloudBoundary.RequireMove(src,dst,directory);
   Directory.CreateDirectory(Path.GetDirectoryName(dst));
   if(Exists(dst))throw new IOException("目标已存在，未覆盖文件。");
   if(directory)Directory.Move(src,dst);else File.Move(src,dst);
  }
  /// <summary>
  /// Two existing files count as equal when their lengths match and the SHA-256 hashes of their
  /// full contents match; lengths are compared first so different sizes skip hashing. A missing
  /// file or a folder on either side gives false.
  /// </summary>
  public static bool SameFile(string left,string right){
   if(!File.Exists(left)||!File.Exists(right))return false;
   if(new FileInfo(left).Length!=new FileInfo(right).Length)return false;
   using(var sha=System.Security.Cryptography.SHA256.Create())using(var a=File.OpenRead(left))using(var b=File.OpenRead(right))return sha.ComputeHash(a).SequenceEqual(sha.ComputeHash(b));
  }
  /// <summary>
  /// Folders are equal when both hold the same entry names, ignoring case, and each pair is equal
  /// by recursion; times and attributes are not compared. A file on one side and a folder on the
  /// other gives false.
  /// </summary>
  public static bool SameEntity(string left,string right){
   CloudBoundary.RequireAvailable(left,right);
   bool directory=Directory.Exists(left);
   if(directory!=Directory.Exists(right))return false;
   if(!directory)return SameFile(left,right);
   CloudBoundary.RequireMove(left,right,true);CloudBoundary.RequireMove(right,left,true);
   var first=Directory.GetFileSystemEntries(left).ToDictionary(Path.GetFileName,StringComparer.OrdinalIgnoreCase);
   var second=Directory.GetFileSystemEntries(right).ToDictionary(Path.GetFileName,StringComparer.OrdinalIgnoreCase);
   return first.Count==second.Count&&first.All(pair=>second.ContainsKey(pair.Key)&&SameEntity(pair.Value,second[pair.Key]));
  }
  /// <summary>
  /// Used when the restore target already holds identical content. Instead of writing a second
  /// copy, the vault copy is moved into a recovery-backup folder and the asset is pointed at the
  /// existing target. The restore-identical stage with PendingTarget and BackupTarget is saved
  /// first, so Recover can complete or undo it.
  /// </summary>
  string RestoreIdentical(Asset asset,string target,bool resume){
   string source=asset.Current;
   asset.BackupTarget=Unique(Path.Combine(state.Vault,"recovery-backups",DateTime.Now.ToString("yyyyMMdd"),asset.Id,Path.GetFileName(source)));
   asset.PendingTarget=target;asset.Stage="restore-identical";
   try{persist();}catch{asset.Stage="stored";asset.PendingTarget=null;throw;}
   try{Move(source,asset.BackupTarget,asset.Directory);}
   catch{if(Exists(source)){asset.Stage="stored";asset.PendingTarget=null;persist();}throw;}
   asset.Current=target;asset.Stage="desktop";asset.ResumeOnStart=resume;asset.PendingTarget=null;remap(source,target);persist();return target;
  }
  /// <summary>
  /// Handles a collect whose vault target already exists. Only for a file with identical content is
  /// the outside copy moved to a recovery backup and the asset pointed at the existing vault file,
  /// with a deduplicating stage saved first. Folders or differing content throw without moving
  /// anything.
  /// </summary>
  Asset RecollectDuplicate(Asset asset,string source,string target){
   if(asset.Directory||!SameFile(source,target))throw new IOException("收纳位置已有不同内容，已保留两份。请在恢复面板查看；没有覆盖或移动。");
   asset.PendingTarget=target;
   asset.BackupTarget=Unique(Path.Combine(state.Vault,"recovery-backups",DateTime.Now.ToString("yyyyMMdd"),asset.Id,Path.GetFileName(source)));
   asset.Stage="deduplicating";
   try{persist();}catch{asset.Stage="desktop";asset.PendingTarget=null;asset.BackupTarget=null;throw;}
   try{Move(source,asset.BackupTarget,false);}catch{asset.Stage="desktop";asset.PendingTarget=null;persist();throw;}
   asset.Current=target;asset.Stage="stored";asset.ResumeOnStart=false;asset.PendingTarget=null;remap(source,target);persist();return asset;
  }
  /// <summary>
  /// Moves a file or folder into vault\files\Id. A record already in stored is returned as it is,
  /// and other transitional stages are refused, so only new paths or desktop and archived records
  /// go on. A new record is added before the target check because its Id names the target folder,
  /// and it is removed again if that target is taken or the first save fails.
  /// </summary>
  Asset CollectCore(string path){
   CloudBoundary.RequireMove(path,state.Vault,Directory.Exists(path));
   var existing=Find(path);
   if(existing!=null&&existing.Stage=="stored")return existing;
   if(existing!=null&&existing.Stage!="desktop"&&existing.Stage!="archived")throw new IOException("此文件有未完成的恢复记录，请先检查原路径和目标路径。");
   if(!Exists(path))throw new FileNotFoundException("文件已不存在",path);
   if(string.IsNullOrWhiteSpace(state.Vault))throw new IOException("请先选择收纳目录。");
   string vault=Path.GetFullPath(state.Vault);
   if(Directory.Exists(path)&&(string.Equals(Path.GetFullPath(path),vault,StringComparison.OrdinalIgnoreCase)||Within(vault,path)))throw new IOException("不能将包含收纳目录的文件夹收进自身。");
   var asset=existing??new Asset{Original=path,Current=path,Directory=Directory.Exists(path)};
   bool added=existing==null;
   if(added)state.Assets.Add(asset);
   asset.ReferenceOnly=false;
   string target=Path.Combine(vault,"files",asset.Id,Path.GetFileName(path));
   if(Exists(target)){
    if(added){state.Assets.Remove(asset);throw new IOException("收纳目标意外存在，请在恢复面板检查。");}
    return RecollectDuplicate(asset,path,target);
   }
   asset.Stage="collecting";asset.PendingTarget=target;
   try{persist();}catch{asset.Stage="desktop";asset.PendingTarget=null;if(added)state.Assets.Remove(asset);throw;}
   try{
    Move(path,target,asset.Directory);
   }catch{
    // A target that exists after a failed move may hold a partial copy, so the collecting journal
    // is kept for Recover instead of being reset.
    if(Exists(target)){persist();throw new IOException("移动结果需要检查，恢复记录已保留："+target);}
    asset.Stage="desktop";asset.PendingTarget=null;persist();throw;
   }
   asset.Current=target;asset.Stage="stored";asset.ResumeOnStart=false;asset.PendingTarget=null;remap(path,target);
   // If this final save fails, the saved journal still says collecting; Recover then finds only
   // the target and marks the asset stored.
   try{persist();}catch(Exception ex){throw new IOException("文件已移入收纳目录，但最终记录保存失败。移动前恢复记录仍在，请重启恢复："+target,ex);}
   return asset;
  }
  /// <summary>
  /// Any asset not in stored is returned unchanged. A reference-only asset only changes stage,
  /// since its file never moved. Otherwise the target is the override or Original: identical
  /// content there goes to RestoreIdentical, and any other entry makes Unique pick a numbered name.
  /// On success Original also follows the new path.
  /// </summary>
  string RestoreCore(Asset asset,bool resumeOnStart=false,string targetOverride=null){
   if(asset.Stage!="stored")return asset.Current;
   if(asset.ReferenceOnly){bool oldResume=asset.ResumeOnStart;asset.Stage="desktop";asset.ResumeOnStart=resumeOnStart;try{persist();}catch{asset.Stage="stored";asset.ResumeOnStart=oldResume;throw;}return asset.Current;}
   if(!Exists(asset.Current))throw new FileNotFoundException("收纳文件已不存在",asset.Current);
   string original=targetOverride??asset.Original;
   if(Exists(original)&&SameEntity(asset.Current,original))return RestoreIdentical(asset,original,resumeOnStart);
   asset.ResumeOnStart=resumeOnStart;
   string target=Unique(original);
   string source=asset.Current;
   asset.PendingTarget=target;asset.Stage="restoring";
   try{persist();}catch{asset.Stage="stored";asset.PendingTarget=null;throw;}
   try{
    Move(source,target,asset.Directory);
   }catch{
    if(Exists(target)){persist();throw new IOException("恢复结果需要检查，恢复记录已保留："+target);}
    asset.Stage="stored";asset.PendingTarget=null;persist();throw;
   }
   asset.Current=target;asset.Original=target;asset.Stage="desktop";asset.PendingTarget=null;remap(source,target);persist();return target;
  }
  /// <summary>
  /// If restoring to the original place is denied while the asset is still stored, one retry goes
  /// to personalDesktop under the original file name; other errors, or a stage that already
  /// changed, propagate.
  /// </summary>
  public string RestoreForExit(Asset asset,string personalDesktop){
   try{return Restore(asset,true);}catch(UnauthorizedAccessException){if(asset.Stage!="stored")throw;return Restore(asset,true,Path.Combine(personalDesktop,Path.GetFileName(asset.Original)));}
  }
  /// <summary>
  /// Settles each asset left in a transitional stage by comparing which of Current and
  /// PendingTarget exist; it never deletes files. Target only completes the step, and source only
  /// undoes it. Both or neither present, and unresolved identical or duplicate cases, add a message
  /// for the user instead. All changes are saved once at the end.
  /// </summary>
  public List<string> Recover(){
   RequireIdle();
   if(InPlaceMode)RecoverVirtualCollections();
   var messages=new List<string>();
   foreach(var asset in state.Assets.Where(a=>a.Stage=="collecting"||a.Stage=="restoring"||a.Stage=="deduplicating"||a.Stage=="archiving"||a.Stage=="restore-identical").ToList()){
    bool hasSource=Exists(asset.Current),hasTarget=Exists(asset.PendingTarget);
    if(asset.Stage=="restore-identical"){
     // Source gone, with target and backup present, means the backup move finished, so the restore
     // is completed at the target.
     if(!hasSource&&hasTarget!=false&&Exists(asset.BackupTarget)){string unexpected=asset.Current;asset.Current=asset.PendingTarget;asset.Original=asset.Current;asset.Stage="desktop";asset.ResumeOnStart=true;asset.PendingTarget=null;remap(unexpected,asset.Current);continue;}
     // Source and target present with no backup means the vault copy never moved, so the asset is
     // stored again.
     if(hasSource&&hasTarget!=false&&!Exists(asset.BackupTarget)){asset.Stage="stored";asset.PendingTarget=null;continue;}
     messages.Add("相同副本恢复需要检查："+asset.Original);continue;
    }
    if(asset.Stage=="deduplicating"){
     if(!hasSource&&hasTarget!=false&&Exists(asset.BackupTarget)){string unexpected=asset.Current;asset.Current=asset.PendingTarget;asset.Stage="stored";asset.PendingTarget=null;asset.ResumeOnStart=false;remap(unexpected,asset.Current);continue;}
     // Both copies present, no backup and equal content means the outside copy never moved, so the
     // asset falls back to desktop.
     if(hasSource&&hasTarget!=false&&!Exists(asset.BackupTarget)&&SameFile(asset.Current,asset.PendingTarget)){asset.Stage="desktop";asset.PendingTarget=null;continue;}
     messages.Add("重复副本恢复需要检查："+asset.Original);continue;
    }
    // An interrupted collect with identical copies in both places is undone rather than reported,
    // and neither copy is removed.
    if(hasSource&&hasTarget!=false&&asset.Stage=="collecting"&&SameFile(asset.Current,asset.PendingTarget)){asset.Stage="desktop";asset.PendingTarget=null;continue;}
    // Target only means the step finished: collecting becomes stored, archiving becomes archived,
    // and restoring becomes desktop with Original moved too. E.g. a collecting asset whose
    // C:\a.txt is gone while vault\files\Id\a.txt exists ends stored at the vault path.
    if(hasTarget&&!hasSource){string expected=asset.Current;asset.Current=asset.PendingTarget;if(InPlaceMode&&asset.ReferenceOnly)asset.FileIdentity=FileIdentity.Read(asset.Current);asset.Stage=asset.Stage=="collecting"?"stored":(asset.Stage=="archiving"?"archived":"desktop");if(asset.Stage=="desktop")asset.Original=asset.Current;asset.PendingTarget=null;remap(expected,asset.Current);}
    else if(hasSource&&!hasTarget){asset.Stage=asset.Stage=="collecting"?"desktop":"stored";asset.PendingTarget=null;}
    else messages.Add("需要检查："+asset.Original+"（两处都存在或都不存在，未自动删除任何文件）");
   }
   persist();return messages;
  }
  /// <summary>
  /// Moves a stored asset to an archive directory under a unique name and refuses targets inside
  /// the vault; reference-only assets are refused outside in-place mode. It uses the archiving
  /// journal, and in in-place mode reads the file identity again at the new place.
  /// </summary>
  void ArchiveCore(Asset asset,string directory){
   if(asset.ReferenceOnly&&!InPlaceMode)throw new IOException("这是原位关联资料，请在资源管理器中自行归档；原文件未改动。");
   if(asset.Stage!="stored")throw new IOException("请先完成文件收纳。");
   string source=asset.Current;
   string target=Unique(Path.Combine(directory,Path.GetFileName(source)));
   if(Within(target,state.Vault))throw new IOException("归档位置不能位于活动收纳目录。");
   asset.PendingTarget=target;asset.Stage="archiving";
   try{persist();}catch{asset.Stage="stored";asset.PendingTarget=null;throw;}
   try{
    Move(source,target,asset.Directory);
   }catch{
    if(Exists(target)){persist();throw new IOException("归档结果需要检查，恢复记录已保留："+target);}
    asset.Stage="stored";asset.PendingTarget=null;persist();throw;
   }
   asset.Current=target;if(InPlaceMode&&asset.ReferenceOnly)asset.FileIdentity=FileIdentity.Read(target);asset.Stage="archived";asset.PendingTarget=null;asset.ResumeOnStart=false;remap(source,target);persist();
  }
  /// <summary>
  /// Keywords split on ASCII and full-width commas and semicolons; extensions also split on spaces
  /// and lose leading dots. Two empty lists never match, and one empty list sets no condition. E.g.
  /// keywords "invoice" with extensions ".pdf, docx" match "Invoice 3.pdf" but not "invoice.txt".
  /// </summary>
  public static bool Matches(Theme theme,Entry item){
   string[] words=(theme.Keywords??"").Split(new[]{',','，',';','；'},StringSplitOptions.RemoveEmptyEntries).Select(w=>w.Trim()).Where(w=>w.Length>0).ToArray();
   string[] exts=(theme.Extensions??"").Split(new[]{',','，',';','；',' '},StringSplitOptions.RemoveEmptyEntries).Select(e=>e.Trim().TrimStart('.')).ToArray();
   if(words.Length==0&&exts.Length==0)return false;
   bool nameok=words.Length==0||words.Any(w=>item.Name.IndexOf(w,StringComparison.OrdinalIgnoreCase)>=0);
   bool extok=exts.Length==0||exts.Contains(Path.GetExtension(item.Path).TrimStart('.'),StringComparer.OrdinalIgnoreCase);
   return nameok&&extok;
  }
  /// <summary>
  /// Marks a stored vault asset deleted only when none of its known paths can be found and the
  /// parent folder of Current can be read. Any path that still answers, or any access or IO error
  /// while checking, returns false and changes nothing.
  /// </summary>
  internal bool IgnoreConfirmedMissing(Asset asset){
   RequireIdle();
   if(asset==null||asset.Stage!="stored"||asset.ReferenceOnly)return false;
   string[] paths=new[]{asset.Current,asset.Original,asset.PendingTarget,asset.BackupTarget}.Where(p=>!string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
   if(paths.Length==0)return false;
   try{
    foreach(string path in paths){
     // Getting past GetAttributes and the cloud check without a not-found error means the path
     // exists, so the record is kept.
     try{File.GetAttributes(path);CloudBoundary.RequireAvailable(path);return false;}
     catch(FileNotFoundException){}
     catch(DirectoryNotFoundException){}
    }
    string parent=Path.GetDirectoryName(asset.Current);
    if((File.GetAttributes(parent)&FileAttributes.Directory)==0)return false;
    // Reading the parent's attributes and its first entry proves the folder itself is reachable; a
    // missing or unreadable parent throws and the method returns false.
    using(var entries=Directory.EnumerateFileSystemEntries(parent).GetEnumerator())entries.MoveNext();
    string oldStage=asset.Stage;bool oldResume=asset.ResumeOnStart;
    asset.Stage="deleted";asset.ResumeOnStart=false;
    try{persist();pathIndex=null;return true;}
    catch{asset.Stage=oldStage;asset.ResumeOnStart=oldResume;throw;}
   }catch(UnauthorizedAccessException){return false;}catch(IOException){return false;}catch(System.Security.SecurityException){return false;}
  }
  internal bool InPlaceMode{get{return state.FileMode=="in-place";}}
  /// <summary>
  /// The file stays where it is, and the asset is marked stored and reference-only with its current
  /// FileIdentity. The old field values are kept first, so a failed persist puts them back, or
  /// removes a new record.
  /// </summary>
  public Asset CollectInPlace(string path){
   RequireOwner();RequireIdle();
   path=Path.GetFullPath(path);
   CloudBoundary.RequireAvailable(path);
   if(!Exists(path))throw new FileNotFoundException("文件已不存在",path);
   var existing=Find(path);
   if(existing!=null&&existing.Stage=="stored")return existing;
   if(existing!=null&&existing.Stage!="desktop"&&existing.Stage!="archived")throw new IOException("文件有未完成操作，请检查记录。");
   bool added=existing==null;
   Asset asset=existing??new Asset{Original=path,Current=path,Directory=Directory.Exists(path)};
   string oldStage=asset.Stage,oldIdentity=asset.FileIdentity;bool oldReference=asset.ReferenceOnly,oldResume=asset.ResumeOnStart;
   asset.Stage="stored";asset.ReferenceOnly=true;asset.ResumeOnStart=false;asset.FileIdentity=FileIdentity.Read(path);
   if(added)state.Assets.Add(asset);pathIndex=null;
   try{persist();}catch{if(added)state.Assets.Remove(asset);else{asset.Stage=oldStage;asset.ReferenceOnly=oldReference;asset.ResumeOnStart=oldResume;asset.FileIdentity=oldIdentity;}pathIndex=null;throw;}
   return asset;
  }
  /// <summary>
  /// In-place counterpart of PrepareNewCollection: source and target are the same full path, so
  /// Execute only checks the file and its identity. Find runs on the path as given, before it is
  /// made full.
  /// </summary>
  PreparedCollection PrepareVirtualCollection(string path){
   RequireOwner();RequireIdle();CloudBoundary.RequireAvailable(path);
   if(Find(path)!=null)throw new InvalidOperationException("请沿用已有文件身份。");
   path=Path.GetFullPath(path);if(!Exists(path))throw new FileNotFoundException();
   var asset=new Asset{Original=path,Current=path,Directory=Directory.Exists(path),Stage="collecting",ReferenceOnly=true,PendingTarget=path,FileIdentity=FileIdentity.Read(path)};
   var operation=new PreparedCollection(asset,path,path,true);state.Assets.Add(asset);prepared=operation;pathIndex=null;
   try{persist();}catch{state.Assets.Remove(asset);prepared=null;pathIndex=null;throw;}
   return operation;
  }
  /// <summary>
  /// A failure or a missing source removes the asset and rethrows, since there is no move that
  /// could be left half done; otherwise the asset becomes stored.
  /// </summary>
  Asset FinishVirtualCollection(PreparedCollection operation,Exception failure){
   RequireOwner();
   if(!System.Object.ReferenceEquals(prepared,operation))throw new InvalidOperationException("操作身份不匹配。");
   int state=System.Threading.Interlocked.CompareExchange(ref operation.ExecuteStarted,0,0);
   if(state==1)throw new InvalidOperationException("检查尚未完成。");
   if(state==0&&failure==null)throw new InvalidOperationException("尚未检查文件。");
   try{
    if(failure!=null||!Exists(operation.Source)){this.state.Assets.Remove(operation.Asset);persist();if(failure!=null)throw failure;throw new FileNotFoundException();}
    operation.Asset.Stage="stored";operation.Asset.PendingTarget=null;persist();return operation.Asset;
   }finally{prepared=null;pathIndex=null;System.Threading.Interlocked.Exchange(ref operation.ExecuteStarted,3);}
  }
  /// <summary>
  /// Collecting reference records whose PendingTarget equals Current come from an interrupted
  /// in-place prepare; they become stored if the file exists, otherwise deleted, and Recover saves
  /// them with the rest.
  /// </summary>
  void RecoverVirtualCollections(){
   foreach(var asset in state.Assets.Where(a=>a.ReferenceOnly&&a.Stage=="collecting"&&string.Equals(a.Current,a.PendingTarget,StringComparison.OrdinalIgnoreCase))){
    asset.Stage=Exists(asset.Current)?"stored":"deleted";asset.PendingTarget=null;
   }
   pathIndex=null;
  }
  /// <summary>
  /// Moves an asset's file to the desktop folder under a unique name using the restoring journal;
  /// afterwards Original also follows, and FileIdentity is read again at the new place. On failure
  /// the stored stage comes back only when the source is still there and the target is not.
  /// </summary>
  internal void MoveReferenceToDesktop(Asset asset,string desktop){
   RequireOwner();RequireIdle();CloudBoundary.RequireAvailable(asset.Current);
   string source=asset.Current;
   string target=Unique(Path.Combine(desktop,Path.GetFileName(source)));
   CloudBoundary.RequireMove(source,target,asset.Directory);
   asset.PendingTarget=target;asset.Stage="restoring";
   try{persist();}catch{asset.Stage="stored";asset.PendingTarget=null;throw;}
   try{Move(source,target,asset.Directory);}catch{if(Exists(source)&&!Exists(target)){asset.Stage="stored";asset.PendingTarget=null;persist();}throw;}
   asset.Current=asset.Original=target;asset.Stage="desktop";asset.PendingTarget=null;asset.FileIdentity=FileIdentity.Read(target);asset.ResumeOnStart=false;pathIndex=null;remap(source,target);persist();
  }
 }
}
