/*
 * Commits CollectionPlans into a temporary desktop folder and forces failures with exclusive file
 * locks or a rename. It checks that the asset IDs given during a commit stay on the plan's
 * choices, so a retry reuses them. After each attempt it inspects in-memory assets, the physical
 * files and the state read back through Model.Read. The first false Check throws, the catch
 * returns 1, and the finally block shuts the app down.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Norvetra {
 // Proves preview receipts, stable replacement IDs, partial failure, and retry-safe final save.
 public static class PreviewReceiptQA {
  static void Check(bool ok,string message){if(!ok)throw new Exception(message);Console.WriteLine("PASS "+message);}
  public static int Run(){Console.SetOut(new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true});string root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","receipt-"+Guid.NewGuid().ToString("N"));string desktop=Path.Combine(root,"desktop");Directory.CreateDirectory(desktop);var app=new DesktopApp(Path.Combine(root,"settings.xml"),new[]{desktop},false);
   try{
    app.State.Themes.Add(new Theme{Name="收据测试"});
    string first=Path.Combine(desktop,"A.txt"),second=Path.Combine(desktop,"B.txt"),history=Path.Combine(desktop,"旧A.txt");
    // The historical copy is collected and its Original is then pointed at A.txt's path, so a
    // stored asset claims the same origin as the new A.txt written next. A must still get a
    // different ID.
    File.WriteAllText(history,"historical");var historic=app.Store.Collect(history);historic.Original=first;File.WriteAllText(first,"new-A");File.WriteAllText(second,"new-B");app.Save();app.Scan();
    var plan=new CollectionPlan{Group="收据测试"};
    // Historical A must not be mistaken for the current A. The second sample is locked,
    // simulating partial failure; the plan retains A's new identity.
    plan.Add(new Entry{Path=first,Name="A.txt"},null);plan.Add(new Entry{Path=second,Name="B.txt"},null);
    // FileShare.None holds B.txt open exclusively during the commit, so only A can be collected
    // and the call must return false. The lock is released when the using ends.
    using(var blocker=new FileStream(second,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){string detail;Check(!app.TryCommitCollectionPlan(plan,out detail),"partial failure is reported without pretending complete");}
    var choice=plan.Choices[0];
    // After the partial commit, A.txt is gone from the desktop while B.txt remains.
    Check(choice.AssetId!=null&&choice.AssetId!=historic.Id&&!File.Exists(first)&&File.Exists(second),"successful new file receives stable ID distinct from historical same Original");
    var entity=app.State.Assets.Single(x=>x.Id==choice.AssetId);Check(File.ReadAllText(entity.Current)=="new-A"&&File.ReadAllText(historic.Current)=="historical","partial success preserves both historical and new bytes");
    // The unlock action is directly the retry path and repeats only the remaining choice.
    string detail2;Check(app.TryCommitCollectionPlan(plan,out detail2),"unlock directly retries partial plan using current stable identity");Check(plan.Choices.All(c=>c.AssetId!=null)&&app.State.Assets.Count==3&&!File.Exists(second),"retry retains exactly historical plus two new entities");
    // Reads the saved file back, so each choice's asset must be persisted with Stage "stored" and
    // assigned to the group under its current path, not merely held in memory.
    var disk=Model.Read(app.StateFilePath);Check(plan.Choices.All(c=>disk.Assets.Any(x=>x.Id==c.AssetId&&x.Stage=="stored")&&disk.Assignments.Any(x=>x.Group==plan.Group&&x.Path==disk.Assets.First(y=>y.Id==c.AssetId).Current)),"both stable IDs and group associations persist");
    Check(File.ReadAllText(app.State.Assets.First(x=>x.Id==plan.Choices[1].AssetId).Current)=="new-B","second sample bytes remain exact after retry");
    // Movement after preview invalidates location identity instead of moving a neighbour.
    string moved=Path.Combine(desktop,"改位置.txt");File.WriteAllText(moved,"location-evidence");app.Scan();var changed=new CollectionPlan{Group="收据测试"};changed.Add(new Entry{Path=moved,Name="改位置.txt"},null);File.Move(moved,moved+".renamed");int before=app.State.Assets.Count;
    // The file is renamed after it was added to the plan, so the commit must fail without creating
    // an asset or touching the renamed file's bytes.
    Check(!app.TryCommitCollectionPlan(changed,out detail2)&&app.State.Assets.Count==before&&File.ReadAllText(moved+".renamed")=="location-evidence","changed preview location is rejected without guessed identity or move");
    // Final transaction failure leaves a retryable stable receipt; the retry adds no entity and
    // produces exactly one association/current state.
    string finalPath=Path.Combine(desktop,"最终保存.txt");File.WriteAllText(finalPath,"final-save-evidence");app.Scan();var locked=new CollectionPlan{Group="收据测试"};locked.Add(new Entry{Path=finalPath,Name="最终保存.txt"},null);
    FileStream finalLock=null;var previous=app.Store.OperationObserved;
    // Opens an exclusive lock on the state file's ".tmp" path right after the first successful
    // "collect". This way the file move completes before the final save, which the check expects
    // to fail. The null test ensures only one lock is opened.
    app.Store.OperationObserved=(operation,result)=>{if(operation=="collect"&&result=="ok"&&finalLock==null)finalLock=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);};
    // Restoring the observer and disposing the lock in finally leaves the retry unblocked even if
    // the check throws.
    try{Check(!app.TryCommitCollectionPlan(locked,out detail2)&&locked.Choices[0].AssetId!=null&&!File.Exists(finalPath),"post-move final save failure retains stable receipt instead of reporting success");}finally{app.Store.OperationObserved=previous;if(finalLock!=null)finalLock.Dispose();}
    string finalId=locked.Choices[0].AssetId;int countBeforeRetry=app.State.Assets.Count;
    // The retry must reuse the receipt's ID and leave the asset count unchanged.
    Check(app.TryCommitCollectionPlan(locked,out detail2)&&app.State.Assets.Count==countBeforeRetry&&locked.Choices[0].AssetId==finalId,"post-move final save retries with same identity and no duplicate");
    Check(File.ReadAllText(app.State.Assets.Single(x=>x.Id==finalId).Current)=="final-save-evidence"&&Model.Read(app.StateFilePath).Assignments.Any(x=>x.Group=="收据测试"&&x.Path==app.State.Assets.Single(y=>y.Id==finalId).Current),"final retry persists association and exact physical bytes");
    Console.WriteLine("QA "+root);return 0;
   }catch(Exception failure){Console.WriteLine(failure);return 1;}finally{app.Exiting=true;app.Shutdown();}
 }
}
}
