/*
 * Runs a scripted series of collection-queue failure and recovery scenarios inside a live
 * DesktopApp, and returns 0 only if every Check passes. The scenarios are posted at
 * ApplicationIdle so they start once app.Run has the dispatcher loop going, and Until pumps that
 * same dispatcher so queue completions sent to it can be delivered. Holding the state file's
 * ".tmp" path open with FileShare.None is how each save failure is staged. Recovery checks re-read
 * the state file and build a fresh StorageEngine over it, so they see only what reached disk. Any
 * exception sets exit to 1, and the finally block always shuts the app down so Run returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Norvetra {
  public static class QueueRecoveryQA {
    /// <summary>
    /// Throws with the scenario name as the message, so the outer catch prints which check failed
    /// and sets exit to 1.
    /// </summary>
    static void Check(bool value, string name) {
      if (!value) throw new Exception(name);
      Console.WriteLine("PASS " + name);
    }
    /// <summary>
    /// Pushes a nested frame that ends when Background-priority work is reached, so all
    /// higher-priority dispatcher items queued before it run first.
    /// </summary>
    static void Pump() {
      var frame = new DispatcherFrame();
      Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate { frame.Continue = false; });
      Dispatcher.PushFrame(frame);
    }
    /// <summary>
    /// Polls for up to 10 seconds with a pump between tries, then tests once more, so a condition
    /// met on the last pass still counts as success.
    /// </summary>
    static void Until(Func<bool> done) {
      var watch = Stopwatch.StartNew();
      while (!done() && watch.ElapsedMilliseconds < 10000) { Pump(); Thread.Sleep(2); }
      if (!done()) throw new Exception("fixture timed out");
    }
    public static int Run() {
      Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
      // A new GUID folder per run keeps runs from sharing files; the path is printed at the end.
      string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "queue-recovery-" + Guid.NewGuid().ToString("N"));
      string desktop = Path.Combine(root, "desktop");
      Directory.CreateDirectory(desktop);
      var app = new DesktopApp(Path.Combine(root, "settings.xml"), new string[] { desktop }, false);
      int exit = 0;
      // Posted at ApplicationIdle because the body needs the dispatcher loop that app.Run starts
      // below.
      app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)delegate {
        try {
          app.Save();
          Func<string, string> make = delegate(string name) {
            // Each file's content is its own name, so later checks can tell from the bytes which
            // request's file ended up where.
            string p = Path.Combine(desktop, name + ".txt"); File.WriteAllText(p, name); File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddMinutes(-5)); return p;
          };
          // Prepare-save failure is a terminal owner error, not a recoverable disk state.
          string a = make("prepare-fail"); bool failed = false; var q = new CollectionQueue(app.Store, app.Dispatcher);
          // Enqueue runs while the temp file is locked, and the next check reads the result at
          // once without pumping, so the failure must reach the callback before Enqueue returns.
          using (var held = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) q.Enqueue(a, delegate(Asset x, Exception ex) { failed = ex != null; });
          Check(failed && q.IsIdle && !app.Store.CollectionBusy && File.ReadAllText(a) == "prepare-fail" && app.Store.Find(a) == null, "queue prepare-save failure leaves source and no entity");
          // After a failed request, Enqueue must return false for the same path rather than trying
          // again.
          Check(!q.Enqueue(a, null), "failed queue refuses implicit retry");
          // Acknowledge move, fail the final save, and retain/recover the exact result.
          string b = make("final-fail"); string next = make("never-start"); app.State.Assignments.Add(new Assignment { Path = b, Group = "文档" }); app.Save();
          PreparedCollection moving = null; bool finalFailure = false, cancelled = false; var ready = new ManualResetEvent(false); var release = new ManualResetEvent(false);
          // The custom executor does the real move, signals ready, then blocks on release, so the
          // test can lock the temp file between the move and the final save.
          var final = new CollectionQueue(app.Store, app.Dispatcher, delegate(PreparedCollection operation) { moving = operation; StorageEngine.ExecutePreparedCollection(operation); ready.Set(); release.WaitOne(); });
          final.Enqueue(b, delegate(Asset x, Exception ex) { finalFailure = ex != null; });
          // Queued behind the gated request, it is expected to end in OperationCanceledException
          // once the first one fails.
          final.Enqueue(next, delegate(Asset x, Exception ex) { cancelled = ex is OperationCanceledException; });
          Check(ready.WaitOne(3000), "physical move reached final-save gate");
          // The lock is taken before release is set, so the final save runs while the file is
          // held, and Until pumps until the queue reports idle.
          using (var held = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { release.Set(); Until(delegate { return final.IsIdle; }); }
          Check(finalFailure && cancelled && !File.Exists(b) && File.ReadAllText(moving.Target) == "final-fail" && File.ReadAllText(next) == "never-start", "final-save failure cancels following request without undoing moved bytes");
          State state = Model.Read(app.StateFilePath); string id = state.Assets.Single(v => v.Original == b).Id;
          Check(state.Assets.Single(v => v.Id == id).Stage == "collecting" && state.Assignments.Single(v => v.Group == "文档").Path == b, "disk retains pending journal and original association before recovery");
          // The save delegate writes this state back to the state file, and the remap delegate
          // rewrites assignment paths from the old location to the new one.
          var fresh = new StorageEngine(state, delegate { Model.Write(app.StateFilePath, state); }, delegate(string from, string to) { foreach (var item in state.Assignments) if (item.Path == from) item.Path = to; });
          // An empty Recover result means nothing is left unresolved; the entry must become
          // stored, and the assignment must point at the move target.
          Check(fresh.Recover().Count == 0 && state.Assets.Single(v => v.Id == id).Stage == "stored" && state.Assignments.Single(v => v.Group == "文档").Path == moving.Target, "recovery preserves identity and remaps association exactly once");
          Check(Model.Read(app.StateFilePath).Assignments.Single(v => v.Group == "文档").Path == moving.Target, "recovered association is durable");
          // Reentrant queue callback may enqueue a later request without outer-loop overlap.
          string r = make("reentrant"), r2 = make("reentrant-second"); var reentrant = new CollectionQueue(app.Store, app.Dispatcher); bool twice = false;
          // The callback rethrows any error, then enqueues the second file from inside the
          // completion, which tests that the queue accepts work from inside its own callback.
          reentrant.Enqueue(r, delegate(Asset x, Exception ex) { if (ex != null) throw ex; reentrant.Enqueue(r2, delegate(Asset y, Exception ey) { twice = y != null && ey == null; }); });
          Until(delegate { return reentrant.IsIdle; });
          Check(twice && reentrant.LastCallbackFailure == null && app.State.Assets.Count(v => v.Original == r || v.Original == r2) == 2, "completion callback can enqueue next request without overlap");
          // Source and target both present with different contents after a failed finish.
          string both = make("both-source"); var bothOperation = app.Store.PrepareNewCollection(both); string other = bothOperation.Target;
          Directory.CreateDirectory(Path.GetDirectoryName(other)); File.WriteAllText(other, "different-target");
          // The finish is given an error, and the IOException it throws is swallowed so the test
          // can inspect what was written to disk.
          try { app.Store.FinishPreparedCollection(bothOperation, new IOException("ambiguous")); } catch (IOException) { }
          State bothState = Model.Read(app.StateFilePath);
          var bothEngine = new StorageEngine(bothState, delegate { Model.Write(app.StateFilePath, bothState); }, delegate(string from, string to) { });
          Check(bothEngine.Recover().Count == 1 && File.ReadAllText(both) == "both-source" && File.ReadAllText(other) == "different-target", "ambiguous two-path result preserves both distinct copies for review");
          // Deletes the conflicting copy and recovers again before the next scenario.
          File.Delete(other); bothEngine.Recover();
          // Prepare exists but item is absent: no false stored result and journal remains visible.
          string missing = make("both-missing"); var missingOperation = app.Store.PrepareNewCollection(missing); File.Delete(missing);
          try { app.Store.FinishPreparedCollection(missingOperation, new IOException("external removal")); } catch (IOException) { }
          State missingState = Model.Read(app.StateFilePath);
          var missingEngine = new StorageEngine(missingState, delegate { Model.Write(app.StateFilePath, missingState); }, delegate(string from, string to) { });
          // The count is only bounded from below; this scenario's own entry is checked by its
          // Stage staying collecting.
          Check(missingEngine.Recover().Count >= 1 && missingState.Assets.Single(v => v.Original == missing).Stage == "collecting", "both missing retains unresolved journal without fabricating recovery");
          // Owner dispatcher shuts down mid-move; undelivered completion is marked for the next owner.
          string closed = make("dispatcher-closed"); var created = new ManualResetEvent(false); var workerReady = new ManualResetEvent(false); var workerRelease = new ManualResetEvent(false);
          CollectionQueue closing = null; Exception threadError = null; string closedProfile = Path.Combine(root, "closed.xml");
          // A separate STA thread owns its own dispatcher and shuts it down without ever running
          // its loop, so the completion has no live owner to go to.
          var owner = new Thread(delegate() {
            try {
              var worker = Dispatcher.CurrentDispatcher;
              var closedState = new State { Vault = Path.Combine(root, "closed-vault") };
              var store = new StorageEngine(closedState, delegate { Model.Write(closedProfile, closedState); }, delegate(string from, string to) { });
              // This executor signals and blocks before moving, so the shutdown happens while the
              // move is still pending.
              closing = new CollectionQueue(store, worker, delegate(PreparedCollection operation) { workerReady.Set(); workerRelease.WaitOne(); StorageEngine.ExecutePreparedCollection(operation); });
              closing.Enqueue(closed, null);
              worker.InvokeShutdown();
              created.Set();
            } catch (Exception error) { threadError = error; created.Set(); }
          });
          owner.SetApartmentState(ApartmentState.STA); owner.Start();
          Check(created.WaitOne(3000) && workerReady.WaitOne(3000) && threadError == null, "isolated owner dispatcher shuts down with pending durable journal");
          // Once released, the move finishes on a closed dispatcher; the test waits for
          // RequiresRecovery before joining the owner thread.
          workerRelease.Set(); Until(delegate { return closing.RequiresRecovery; }); owner.Join();
          State closedReload = Model.Read(closedProfile);
          var closedEngine = new StorageEngine(closedReload, delegate { Model.Write(closedProfile, closedReload); }, delegate(string from, string to) { });
          Check(closedEngine.Recover().Count == 0 && closedReload.Assets.Single().Stage == "stored" && File.ReadAllText(closedReload.Assets.Single().Current) == "dispatcher-closed", "undelivered owner completion is marked and journal recovers exact bytes");
          Console.WriteLine("QA " + root);
        } catch (Exception error) { Console.WriteLine(error); exit = 1; }
        finally { app.Exiting = true; app.Shutdown(); }
      });
      // Run blocks until the posted body shuts the app down, and exit holds whatever that body
      // set.
      app.Run(); return exit;
    }
  }
}
