/*
 * Measures how responsive the UI thread stays while the app checks a 2100-file folder for the
 * files panel, prints METRIC and EVIDENCE lines, and returns 0 or 1. The fixture is written to
 * disk, a DesktopApp is started over its desktop folder, and the test is queued at
 * ApplicationIdle. Dispatcher hooks time each operation and a 16 ms timer tracks the widest gap
 * between ticks while CandidateCount is polled. Polling stops when the folder becomes one
 * candidate or after 15 seconds. The files are then reread to confirm their bytes are unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows.Threading;

namespace Norvetra
{
    public static class PerformanceQA
    {
        private static void Pump()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { frame.Continue = false; }));
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// When warm is true, the dispatcher is pumped for 750 ms before measuring, so the startup
        /// work from showing the panels runs first.
        /// </summary>
        public static int Run(bool warm)
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "performance-" + (warm ? "warm" : "cold") + "-" + Guid.NewGuid().ToString("N"));
            string desktop = Path.Combine(root, "desktop");
            string tree = Path.Combine(desktop, "目录样本");
            Directory.CreateDirectory(tree);
            for (int i = 0; i < 2100; i++)
            {
                // The D4 format names the files 0000 to 2099. Each file and the folder are dated
                // five minutes back.
                string f = Path.Combine(tree, i.ToString("D4") + ".txt");
                File.WriteAllText(f, "sample-" + i);
                File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddMinutes(-5));
            }
            Directory.SetLastWriteTimeUtc(tree, DateTime.UtcNow.AddMinutes(-5));
            DesktopApp app = new DesktopApp(Path.Combine(root, "settings.xml"), new[] { desktop }, false);
            int exit = 0;
            app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate
            {
                try
                {
                    TasksPanel tasks = new TasksPanel(app, 400, 100);
                    FilesPanel files = new FilesPanel(app, "文件夹", 30, 100);
                    app.Panels.Add(tasks);
                    app.Panels.Add(files);
                    for (int i = 0; i < 8; i++) tasks.CreateTask("常用事项 " + i, DateTime.Today.AddHours(12 + i), "", false, false);
                    tasks.Show();
                    files.Show();
                    // Entries is set to a single directory entry for the fixture folder.
                    app.Entries = new List<Entry> { new Entry { Path = tree, Name = "目录样本", Directory = true } };
                    if (warm)
                    {
                        var warmup = Stopwatch.StartNew();
                        while (warmup.ElapsedMilliseconds < 750)
                        {
                            Pump();
                            System.Threading.Thread.Sleep(5);
                        }
                    }

                    // The timer tick writes maxGap, lastBeat and beats, and the completed hook
                    // writes the slowest operation fields. Both run on the dispatcher thread.
                    long maxOperation = 0, maxGap = 0, lastBeat = 0;
                    string slowName = "", slowPriority = "";
                    int beats = 0;
                    Stopwatch watch = Stopwatch.StartNew();
                    Dictionary<DispatcherOperation, long> operations = new Dictionary<DispatcherOperation, long>();
                    DispatcherHookEventHandler started = delegate(object o, DispatcherHookEventArgs e) { operations[e.Operation] = Stopwatch.GetTimestamp(); };
                    DispatcherHookEventHandler completed = delegate(object o, DispatcherHookEventArgs e)
                    {
                        // Operations that began before the hooks were attached have no start entry
                        // and are skipped.
                        long start; if (!operations.TryGetValue(e.Operation, out start)) return;
                        long ms = (Stopwatch.GetTimestamp() - start) * 1000 / Stopwatch.Frequency;
                        if (ms > maxOperation) { maxOperation = ms; slowPriority = e.Operation.Priority.ToString();
                            // Any failure reading the private _method field yields unavailable
                            // instead of ending the test.
                            try { var methodField = typeof(DispatcherOperation).GetField("_method", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); var del = methodField == null ? null : methodField.GetValue(e.Operation) as Delegate; slowName = del == null ? "unavailable" : del.Method.DeclaringType.FullName + "." + del.Method.Name; } catch { slowName = "unavailable"; }
                        }
                        operations.Remove(e.Operation);
                    };
                    app.Dispatcher.Hooks.OperationStarted += started;
                    app.Dispatcher.Hooks.OperationCompleted += completed;
                    DispatcherTimer beat = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                    beat.Tick += delegate
                    {
                        long now = watch.ElapsedMilliseconds;
                        maxGap = Math.Max(maxGap, now - lastBeat); lastBeat = now;
                        // Counts only ticks that arrive while the folder check is in progress, so
                        // a nonzero count shows the timer kept firing during the check.
                        if (app.DirectoryChecking("文件夹")) beats++;
                    };
                    // The app calls this delegate, which sleeps 150 ms, to slow each directory
                    // probe.
                    app.DirectoryProbeTestDelay = delegate { System.Threading.Thread.Sleep(150); };
                    beat.Start();
                    Stopwatch initial = Stopwatch.StartNew();
                    app.CandidateCount("文件夹");
                    // initialProbeMs is the time of the first CandidateCount call alone.
                    long initialMs = initial.ElapsedMilliseconds;
                    bool ready = false;
                    // The 15 s limit is measured on watch, which was started before the hooks were
                    // attached.
                    while (watch.ElapsedMilliseconds < 15000)
                    {
                        Pump();
                        if (app.CandidateCount("文件夹") == 1) { ready = true; break; }
                        System.Threading.Thread.Sleep(5);
                    }
                    beat.Stop();
                    app.Dispatcher.Hooks.OperationStarted -= started;
                    app.Dispatcher.Hooks.OperationCompleted -= completed;
                    app.DirectoryProbeTestDelay = null;
                    bool bytesIntact = true;
                    // Stops at the first mismatch. File.WriteAllText wrote UTF-8 without a BOM, so
                    // unchanged files equal GetBytes of the same text.
                    for (int i = 0; i < 2100 && bytesIntact; i++)
                        if (!File.ReadAllBytes(Path.Combine(tree, i.ToString("D4") + ".txt")).SequenceEqual(System.Text.Encoding.UTF8.GetBytes("sample-" + i))) bytesIntact = false;
                    Console.WriteLine("METRIC mode=" + (warm ? "warm" : "cold") + " initialProbeMs=" + initialMs + " heartbeatMaxGapMs=" + maxGap + " beatsWhileChecking=" + beats + " maxOperationMs=" + maxOperation + " priority=" + slowPriority + " method=" + slowName + " elapsedMs=" + watch.ElapsedMilliseconds);
                    Console.WriteLine("EVIDENCE ready=" + ready + " bytes2100=" + bytesIntact + " assets=" + app.State.Assets.Count + " root=" + root);
                    // Functional failures throw and give exit code 1, and zero beats during the
                    // check counts as a failure too.
                    if (!ready || !bytesIntact || app.State.Assets.Count != 0 || beats == 0) throw new Exception("performance fixture functional/integrity failure");
                    Console.WriteLine(maxGap <= 100 ? "PERFORMANCE target100ms PASS" : "PERFORMANCE target100ms OPEN");
                }
                catch (Exception ex) { Console.WriteLine(ex); exit = 1; }
                finally
                {
                    app.Exiting = true;
                    foreach (System.Windows.Window w in app.Windows.Cast<System.Windows.Window>().ToList()) w.Close();
                    app.Shutdown();
                }
            }));
            app.Run();
            return exit;
        }
    }
}
