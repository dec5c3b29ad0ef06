/*
 * Times task-panel edits against 100 tasks in a live DesktopApp, prints METRIC and EVIDENCE lines,
 * and returns 0, or 1 if any exception is thrown. Every check runs in one delegate queued at
 * ApplicationIdle, so it starts only after app.Run begins the message loop. The finally block
 * shuts the app down, which lets Run return. During twenty title commits, dispatcher hooks record
 * the slowest single operation and a 16 ms timer records the widest gap between its ticks. Row
 * reuse, the saved file, and a failed save, retry and undo are then checked.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Norvetra
{
    public static class BatchPerformanceQA
    {
        /// <summary>
        /// Pushes a frame that processes queued dispatcher work until the Background-priority
        /// callback clears Continue, so work at higher priority runs first.
        /// </summary>
        private static void Pump()
        {
            DispatcherFrame f = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { f.Continue = false; }));
            Dispatcher.PushFrame(f);
        }

        /// <summary>
        /// forcedLayout adds a timed UpdateLayout after each commit. When calibrateInside is false,
        /// the save and Render before each commit are skipped, so their maxima stay near zero.
        /// </summary>
        public static int Run(bool forcedLayout = true, bool calibrateInside = true)
        {
            // The auto-flushing writer sends each line to standard output as soon as it is
            // written.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            // A new GUID folder on each run means no settings or state file exists there yet.
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "batch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            DesktopApp app = new DesktopApp(Path.Combine(root, "settings.xml"), new[] { root }, false);
            int exit = 0;
            app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate
            {
                try
                {
                    for (int i = 0; i < 100; i++)
                        app.State.Tasks.Add(new Todo { Text = "待办样本 " + i, Due = DateTime.MinValue });
                    app.Save();
                    TasksPanel panel = new TasksPanel(app, 100, 100);
                    app.Panels.Add(panel); panel.Show();
                    Stopwatch settle = Stopwatch.StartNew();
                    while (settle.ElapsedMilliseconds < 750) { Pump(); System.Threading.Thread.Sleep(5); }
                    // Reads the panel's private rows StackPanel. Each row Border is tagged with
                    // its task Id, so rows 0 and 99 can later be compared by reference.
                    var field = typeof(TasksPanel).GetField("rows", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    var children = ((StackPanel)field.GetValue(panel)).Children;
                    Border editedRow = children.OfType<Border>().First(b => (string)b.Tag == app.State.Tasks[0].Id);
                    Border retained = children.OfType<Border>().First(b => (string)b.Tag == app.State.Tasks[99].Id);
                    long appearanceLayout = 0, appearanceProtect = 0; int appearanceCalls = 0;
                    panel.AppearanceProbe = delegate(long layout, long protect)
                    {
                        appearanceLayout = Math.Max(appearanceLayout, layout);
                        appearanceProtect = Math.Max(appearanceProtect, protect);
                        appearanceCalls++;
                    };
                    long saveMax = 0, unchangedMax = 0, commitMax = 0, gapMax = 0, last = 0, forcedMax = 0;
                    long operationMax = 0; string slowMethod = ""; Dictionary<DispatcherOperation, long> starts = new Dictionary<DispatcherOperation, long>();
                    DispatcherHookEventHandler started = delegate(object o, DispatcherHookEventArgs e) { starts[e.Operation] = Stopwatch.GetTimestamp(); };
                    // Converts the tick difference to milliseconds. For example, 2,000,000 ticks
                    // at a frequency of 10,000,000 gives 200 ms. On a new maximum it records the
                    // priority and the declaring type and name of the delegate read from the
                    // private _method field, or unknown.
                    DispatcherHookEventHandler completed = delegate(object o, DispatcherHookEventArgs e)
                    { long begin; if (starts.TryGetValue(e.Operation, out begin)) { long ms = (Stopwatch.GetTimestamp() - begin) * 1000 / Stopwatch.Frequency; if (ms > operationMax) { operationMax = ms; var method = typeof(DispatcherOperation).GetField("_method", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); Delegate del = method == null ? null : method.GetValue(e.Operation) as Delegate; slowMethod = e.Operation.Priority + ":" + (del == null ? "unknown" : del.Method.DeclaringType.FullName + "." + del.Method.Name); } starts.Remove(e.Operation); } };
                    app.Dispatcher.Hooks.OperationStarted += started; app.Dispatcher.Hooks.OperationCompleted += completed;
                    int beats = 0; Stopwatch frameClock = Stopwatch.StartNew();
                    DispatcherTimer beat = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                    // Ticks run on the same dispatcher, so a blocking step widens the gap between
                    // ticks. last starts at 0, so the first gap is measured from frameClock's
                    // start.
                    beat.Tick += delegate { long now = frameClock.ElapsedMilliseconds; gapMax = Math.Max(gapMax, now - last); last = now; beats++; };
                    beat.Start();
                    // Pass i edits task i, so only tasks 0 to 19 change and task 99 is left as the
                    // untouched reference.
                    for (int i = 0; i < 20; i++)
                    {
                        Stopwatch step = Stopwatch.StartNew(); string error;
                        if (calibrateInside && !app.TrySaveState(out error)) throw new Exception(error);
                        saveMax = Math.Max(saveMax, step.ElapsedMilliseconds); step.Restart();
                        if (calibrateInside) panel.Render(); unchangedMax = Math.Max(unchangedMax, step.ElapsedMilliseconds); step.Restart();
                        if (!panel.CommitTitle(app.State.Tasks[i], "修改后的事项 " + i)) throw new Exception("commit failed");
                        commitMax = Math.Max(commitMax, step.ElapsedMilliseconds); step.Restart();
                        if (forcedLayout) panel.UpdateLayout();
                        forcedMax = Math.Max(forcedMax, step.ElapsedMilliseconds);
                        // Pumping between edits lets queued work and timer ticks run, so their
                        // costs are caught by the hooks and the gap metric.
                        Pump(); System.Threading.Thread.Sleep(5);
                    }
                    Pump(); beat.Stop();
                    app.Dispatcher.Hooks.OperationStarted -= started; app.Dispatcher.Hooks.OperationCompleted -= completed;
                    State persisted = Model.Read(app.StateFilePath);
                    // The unchanged row and the edited row must still be the same Border objects.
                    // The edited row's TextBox, found in the second child of its Grid, must show
                    // task 0's current text.
                    bool retainedStable = children.OfType<Border>().Any(delegate(Border b) { return object.ReferenceEquals(b, retained); });
                    TextBox editedText = ((StackPanel)((Grid)editedRow.Child).Children[1]).Children.OfType<TextBox>().First();
                    bool titleUpdated = children.OfType<Border>().Any(delegate(Border b) { return object.ReferenceEquals(b, editedRow); }) && editedText.Text == app.State.Tasks[0].Text;
                    Console.WriteLine("EVIDENCE editedRowRetainedAndTitleUpdated=" + titleUpdated);
                    Console.WriteLine("METRIC appearanceCalls=" + appearanceCalls + " layoutMaxMs=" + appearanceLayout + " protectMaxMs=" + appearanceProtect);
                    panel.AppearanceProbe = null;
                    Console.WriteLine("EVIDENCE unchangedRowRetained=" + retainedStable);
                    // Requires 100 persisted tasks with Ids in the same order and the first 20
                    // texts matching memory.
                    bool titlesOk = titleUpdated && retainedStable && persisted.Tasks.Count == 100
                        && persisted.Tasks.Select(t => t.Id).SequenceEqual(app.State.Tasks.Select(t => t.Id))
                        && persisted.Tasks.Take(20).Select(t => t.Text).SequenceEqual(app.State.Tasks.Take(20).Select(t => t.Text));
                    Console.WriteLine("METRIC calibrateInside=" + calibrateInside + " forcedLayout=" + forcedLayout + " items=100 edits=20 saveMaxMs=" + saveMax + " unchangedRenderMaxMs=" + unchangedMax + " commitMaxMs=" + commitMax + " heartbeatMaxGapMs=" + gapMax + " beats=" + beats + " forcedLayoutMaxMs=" + forcedMax + " maxOperationMs=" + operationMax + " method=" + slowMethod);
                    Console.WriteLine("EVIDENCE persistedExact=" + titlesOk + " assets=" + app.State.Assets.Count + " root=" + root);
                    if (!titlesOk || app.State.Assets.Count != 0) throw new Exception("batch integrity failure");
                    // The timing target only chooses PASS or OPEN; it never changes the exit code.
                    Console.WriteLine(gapMax <= 100 && commitMax <= 100 ? "PERFORMANCE target100ms PASS" : "PERFORMANCE target100ms OPEN");
                    Todo failTask = app.State.Tasks[99]; string oldText = failTask.Text;
                    // Holding the state file's .tmp sibling open with FileShare.None makes this
                    // title save fail. CommitTitle must return false, and both memory and disk
                    // must keep the old title.
                    using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        if (panel.CommitTitle(failTask, "失败后重试的标题") || failTask.Text != oldText ||
                            Model.Read(app.StateFilePath).Tasks.First(t => t.Id == failTask.Id).Text != oldText)
                            throw new Exception("failed title save lost original");
                    }
                    // Once the lock is released, the same edit must succeed and reach disk, and
                    // Undo must then restore the old title in both places.
                    if (!panel.CommitTitle(failTask, "失败后重试的标题") ||
                        Model.Read(app.StateFilePath).Tasks.First(t => t.Id == failTask.Id).Text != "失败后重试的标题")
                        throw new Exception("title retry failed");
                    panel.Undo();
                    if (failTask.Text != oldText || Model.Read(app.StateFilePath).Tasks.First(t => t.Id == failTask.Id).Text != oldText)
                        throw new Exception("title undo failed");
                    Console.WriteLine("EVIDENCE title failure original/disk preserved, retry persisted, undo restored PASS");
                }
                catch (Exception ex) { Console.WriteLine(ex); exit = 1; }
                finally
                {
                    app.Exiting = true;
                    // Windows are copied to a list because closing them changes app.Windows.
                    // Shutdown ends app.Run so that Run can return exit.
                    foreach (System.Windows.Window w in app.Windows.Cast<System.Windows.Window>().ToList()) w.Close();
                    app.Shutdown();
                }
            }));
            app.Run();
            return exit;
        }
    }
}
