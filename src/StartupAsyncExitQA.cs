using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Norvetra {
  public static class StartupAsyncExitQA {
    static void Check(bool value, string name) { if (!value) throw new Exception(name); Console.WriteLine("PASS " + name); }
    static void Pump() { var frame = new DispatcherFrame(); Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate { frame.Continue = false; }); Dispatcher.PushFrame(frame); }
    /// <summary>
    /// Same pump-and-poll as in the queue checks, but with a 15-second limit.
    /// </summary>
    static void Until(Func<bool> done) { var watch = System.Diagnostics.Stopwatch.StartNew(); while (!done() && watch.ElapsedMilliseconds < 15000) { Pump(); Thread.Sleep(3); } if (!done()) throw new Exception("fixture timeout"); }
    public static int Run() {
      Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
      string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "startup-async-exit-" + Guid.NewGuid().ToString("N")), desktop = Path.Combine(root, "desktop"), first = Path.Combine(desktop, "在途目录"), second = Path.Combine(desktop, "未开始目录");
      Directory.CreateDirectory(first); Directory.CreateDirectory(second);
      // Each file holds its own index, so the exit comparison catches any file that was lost,
      // swapped or truncated.
      for (int i = 0; i < 2100; i++) { string p = Path.Combine(first, i + ".txt"); File.WriteAllBytes(p, Encoding.UTF8.GetBytes("async-exit-" + i)); File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddMinutes(-5)); }
      string secondFile = Path.Combine(second, "second.txt"); File.WriteAllText(secondFile, "second-original"); File.SetLastWriteTimeUtc(secondFile, DateTime.UtcNow.AddMinutes(-5));
      Directory.SetLastWriteTimeUtc(first, DateTime.UtcNow.AddMinutes(-5)); Directory.SetLastWriteTimeUtc(second, DateTime.UtcNow.AddMinutes(-5));
      var app = new DesktopApp(Path.Combine(root, "settings.xml"), new string[] { desktop }, false); int exit = 0; bool requested = false;
      var gate = new ManualResetEvent(false); var ready = new ManualResetEvent(false);
      // Exit also fires on the error path's Shutdown, and requested is cleared there, so these
      // checks run only after Quit.
      app.Exit += delegate {
        if (!requested) return;
        try {
          State final = Model.Read(app.StateFilePath);
          Asset moved = final.Assets.Single(v => v.Original == first);
          // After Quit, the directory is expected back at its original path with stage desktop and
          // ResumeOnStart set.
          Check(moved.Stage == "desktop" && moved.ResumeOnStart && Directory.Exists(first), "normal Quit drains startup then restores durable original identity");
          for (int i = 0; i < 2100; i++) if (!File.ReadAllBytes(Path.Combine(first, i + ".txt")).SequenceEqual(Encoding.UTF8.GetBytes("async-exit-" + i))) throw new Exception("exit bytes changed");
          Check(File.ReadAllText(secondFile) == "second-original" && final.Assets.All(v => v.Original != second), "exit cancels unstarted directory without new entity");
          Check(final.Tasks.Single().Text == "退出等待期间保留事项", "exit preserves concurrent todo save while journal pending");
          Console.WriteLine("PASS all 2100 exact bytes restored after real Quit code path");
          Console.WriteLine("QA " + root);
        } catch (Exception error) { exit = 1; Console.WriteLine(error); }
      };
      app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)delegate {
        try {
          app.State.Automatic = true;
          // The executor blocks on the gate after signalling, so the move stays in progress while
          // the owner dispatcher stays free.
          app.StartupCollectionExecutor = delegate(PreparedCollection operation) { ready.Set(); gate.WaitOne(); StorageEngine.ExecutePreparedCollection(operation); };
          // WaitOne(0) only tests the event, and Until keeps pumping, so nothing blocks the
          // dispatcher that runs the startup work.
          app.CollectAutomaticExisting(); Until(delegate { return ready.WaitOne(0); });
          Check(app.StartupCollectionBusy && app.Store.CollectionBusy && !app.Exiting, "integrated startup enters prepared transaction without blocking owner");
          // The one returned entry is the refusal for the active transaction; Exiting must stay
          // false and the journal must stay on disk.
          var refused = app.PrepareSystemShutdown();
          Check(refused.Count == 1 && !app.Exiting && Directory.Exists(first) && Model.Read(app.StateFilePath).Assets.Any(v => v.Stage == "collecting"), "system exit refuses active transaction and preserves journal");
          app.State.Tasks.Add(new Todo { Text = "退出等待期间保留事项", Due = DateTime.MinValue }); string err;
          Check(app.TrySaveState(out err), "todo save remains available during exit wait");
          // Quit must return at once while the move is gated, without setting Exiting.
          requested = true; app.Quit(); Check(!app.Exiting && app.StartupCollectionBusy, "normal Quit returns while physical operation is gated");
          // Opening the gate from another thread after a delay means Quit's own pending work must
          // finish the drain and shut the app down.
          ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(150); gate.Set(); });
        } catch (Exception error) { Console.WriteLine(error); exit = 1; gate.Set(); requested = false; app.Exiting = true; app.Shutdown(); }
      });
      // Run returns after the Exit handler, which can still set exit to 1.
      app.Run(); return exit;
    }
  }
}
