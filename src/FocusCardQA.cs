/*
 * Runs a scripted check of a tasks panel's focus card inside a live DesktopApp. It creates a
 * throwaway directory, adds two tasks, and drives the panel by raising Click events on buttons and
 * menu items found by their labels. Elapsed time is set exactly by injecting TimingSession clocks
 * that read a local variable. Save failures are forced by holding an exclusive lock on the state
 * file's ".tmp" path, and saved results are checked by re-reading the file with Model.Read. Any
 * failed check ends the script with exit code 1, and the app is then shut down so Run can return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Norvetra
{
    public static class FocusCardQA
    {
        /// <summary>
        /// Throws on the first false condition, so every later step is skipped. A PASS line is
        /// printed only after the condition has held.
        /// </summary>
        static void Check(bool condition, string text)
        {
            if (!condition) throw new Exception(text);
            Console.WriteLine("PASS " + text);
        }
        static void Capture(Window window, string path)
        {
            // Layout is refreshed first so ActualWidth and ActualHeight reflect the latest
            // ApplyShape. Sizes are rounded up, so a width of 320.4 gives a 321-pixel bitmap
            // rather than cutting off the edge.
            window.UpdateLayout();
            var view = (FrameworkElement)window.Content;
            var rt = new RenderTargetBitmap((int)Math.Ceiling(view.ActualWidth), (int)Math.Ceiling(view.ActualHeight),
                96, 96, PixelFormats.Pbgra32);
            // Only the window's root content is rendered, at 96 DPI, so the title bar and frame
            // are not in the image.
            rt.Render(view);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rt));
            using (var stream = File.Create(path)) enc.Save(stream);
        }
        public static int Run()
        {
            // AutoFlush writes each PASS and EXIT line through at once, so the log shows how far
            // the run got even if the process stops early.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            // A GUID in "N" format gives a new directory on each run, so state files and
            // screenshots from earlier runs cannot affect this one.
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "focus-card-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The settings file and the only root path passed in both lie inside the fresh
            // directory.
            var app = new DesktopApp(Path.Combine(root, "settings.xml"), new[] { root }, false);
            int exit = 0;
            // These three handlers log each shutdown stage, so the output shows whether shutdown
            // finished.
            app.Exit += delegate(object o, ExitEventArgs e) { Console.WriteLine("EXIT Application.Exit code=" + e.ApplicationExitCode); };
            app.Dispatcher.ShutdownStarted += delegate(object o, EventArgs e) { Console.WriteLine("EXIT Dispatcher.ShutdownStarted"); };
            app.Dispatcher.ShutdownFinished += delegate(object o, EventArgs e) { Console.WriteLine("EXIT Dispatcher.ShutdownFinished"); };
            // The script is queued at ApplicationIdle, so it runs on the UI thread only once
            // app.Run below has started the dispatcher and pending work has settled.
            app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate
            {
                try
                {
                    var panel = new TasksPanel(app, 40, 40);
                    app.Panels.Add(panel);
                    var first = panel.CreateTask("去学校接孩子", DateTime.Today.AddHours(5), "", false, false);
                    panel.PlanInfo(first).Domain = "生活";
                    var second = panel.CreateTask("处理 国贸排班表.xlsx", DateTime.Today.AddHours(23), "", false, false);
                    panel.Filter = "全部";
                    panel.Show();
                    // Four passes are made: light and dark, each at widths 320 and 400. Each pass
                    // resets the shape and the first task's progress, then starts that task again.
                    foreach (string mode in new[] { "light", "dark" })
                    foreach (int width in new[] { 320, 400 })
                    {
                        app.SetBaseAppearance(mode);
                        // A fixed, unfolded height keeps the screenshots from different passes
                        // comparable.
                        panel.Place.W = width; panel.Place.H = 520; panel.Place.Folded = false; panel.Place.AutoHeight = false;
                        panel.ApplyShape();
                        app.SetGlobalTransparency(.35, false);
                        panel.PlanInfo(first).Seconds = 0;
                        panel.StartPlan(first);
                        double now = 0;
                        // The delegate captures `now`, so later assignments move the clock without
                        // waiting. With the watch started at 0, setting now to 65 gives 65
                        // seconds, which reads "01:05".
                        var clock = new TimingSession(delegate { return now; });
                        clock.ToggleWatch();
                        // The clock is injected after StartPlan, and the assertions expect the
                        // panel to read time from it.
                        panel.TestFocusTiming = clock;
                        now = 65;
                        // The readout is refreshed only here. Until this call, the change to now
                        // is not shown.
                        panel.UpdatePlanTime();
                        Check(panel.TestFocusState == "专注中" && panel.TestFocusReadout.Text == "01:05", "running state and minutes seconds " + mode + width);
                        Check(panel.TestRows.Children.Count == 2, "other task stays present " + mode + width);
                        // Buttons are found by their label text. If no button matches, First
                        // throws and the run counts as failed.
                        var pause = Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "暂停"; });
                        pause.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        Check(panel.TestFocusState == "已暂停" && !panel.TestFocusRunning, "pause button updates accurate state " + mode + width);
                        Capture(panel, Path.Combine(root,  mode + "-" + width + "-paused.png"));
                        var resume = Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "继续"; });
                        resume.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        Check(panel.TestFocusRunning && panel.TestFocusState == "专注中", "resume button resumes " + mode + width);
                        // A countdown of length 1d is started, then the clock moves to 130. The
                        // check expects the countdown to be Completed and to show "00:00", with
                        // the task still not done.
                        panel.StartFocusCountdown(1d);
                        now = 130;
                        panel.UpdatePlanTime();
                        Check(clock.Completed && panel.TestFocusState == "这一轮已结束" && panel.TestFocusReadout.Text == "00:00" && !first.Done,
                            "ended state is accurate without completing task " + mode + width);
                        Check(!Children<TextBlock>(panel).Any(delegate(TextBlock b) { return b.Text == "正在专注"; }), "ended card never claims running " + mode + width);
                        Capture(panel, Path.Combine(root,  mode + "-" + width + "-ended.png"));
                        var next = Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "再来一轮"; });
                        next.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        // "再来一轮" must bring back the duration box, found by its tooltip, and must
                        // leave the timer stopped.
                        Check(Children<TextBox>(panel).Any(delegate(TextBox b) { return (b.ToolTip as string) == "分钟数，0.1—1440"; }) && !panel.TestFocusRunning, "next round opens setting without starting automatically " + mode + width);
                        Capture(panel, Path.Combine(root, mode + "-" + width + "-settings.png"));
                        // The second task is made active before the next pass starts the first
                        // task again.
                        panel.StartPlan(second);
                    }
                    // The first task is reset to 0 seconds and saved, so this is the saved
                    // starting value the later file checks compare against.
                    panel.PlanInfo(first).Seconds = 0;
                    string saveFailure;
                    Check(app.TrySaveState(out saveFailure), "failure fixture establishes durable zero progress");
                    panel.StartPlan(first);
                    double failureNow = 0;
                    var failureClock = new TimingSession(delegate { return failureNow; });
                    failureClock.ToggleWatch();
                    panel.TestFocusTiming = failureClock;
                    failureNow = 17;
                    var actionMoreForFailure = Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "更多 ▾"; });
                    actionMoreForFailure.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    // The menu's items are read from its ContextMenu. The menu is then closed, and
                    // the item's click is raised directly.
                    var failureActionMenu = actionMoreForFailure.ContextMenu;
                    Check(failureActionMenu != null && failureActionMenu.IsOpen, "focus action button opens anchored menu");
                    var asideForFailureTest = failureActionMenu.Items.OfType<MenuItem>().First(
                        delegate(MenuItem m) { return Convert.ToString(m.Header) == "先放一放"; });
                    failureActionMenu.IsOpen = false;
                    // While this stream is open with FileShare.None, nothing else can open the
                    // ".tmp" file. The checks inside the block expect saves to fail for that
                    // reason.
                    using (var lockedState = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        asideForFailureTest.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                        // After the failed "先放一放", the task must stay not done, and the 17 unsaved
                        // seconds must remain on the clock.
                        Check(panel.SaveFailureVisible && !first.Done && panel.TestFocusReadout != null
                            && Math.Abs(failureClock.Elapsed - 17d) < .01, "failed aside retains active task and unsaved elapsed time");
                        Check(panel.TestFocusState == "已暂停" && panel.TestFocusReadout.Text == "00:17",
                            "failed aside immediately shows retained progress and paused state");
                        // The saved file must still show 0 seconds, so nothing was half-written.
                        Check(Model.Read(app.StateFilePath).PlanDetails.First(delegate(PlanDetail d) { return d.Id == first.Id; }).Seconds == 0, "failed aside leaves durable progress unchanged");
                        Capture(panel, Path.Combine(root, "dark-failed-aside.png"));
                    }
                    // With the lock released, the same action is retried through a newly found
                    // button. The file must then show exactly 17 seconds, not 34.
                    var actionMoreForAside = Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "更多 ▾"; });
                    actionMoreForAside.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    var asideActionMenu = actionMoreForAside.ContextMenu;
                    var asideForTest = asideActionMenu.Items.OfType<MenuItem>().First(
                        delegate(MenuItem m) { return Convert.ToString(m.Header) == "先放一放"; });
                    asideActionMenu.IsOpen = false;
                    asideForTest.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    Check(!first.Done && Model.Read(app.StateFilePath).PlanDetails.First(
                        delegate(PlanDetail d) { return d.Id == first.Id; }).Seconds == 17d, "aside retry persists elapsed exactly once without completing");
                    panel.StartPlan(first);
                    // A new clock runs for 9 seconds to test completion the same way.
                    failureNow = 0;
                    failureClock = new TimingSession(delegate { return failureNow; });
                    failureClock.ToggleWatch();
                    panel.TestFocusTiming = failureClock;
                    failureNow = 9;
                    var doneButton = Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "完成"; });
                    // The lock is held again, so the "完成" click must fail and keep both the task
                    // and its 9 seconds for a retry.
                    using (var lockedState = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        doneButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        Check(!first.Done && panel.SaveFailureVisible && Math.Abs(failureClock.Elapsed - 9d) < .01,
                            "failed completion retains task and elapsed for retry");
                    }
                    doneButton = Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "完成"; });
                    doneButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    // 26 is the 17 seconds saved by the aside plus the 9 from this round. It shows
                    // the retried completion added 9 once and also marked the task done.
                    Check(first.Done && Model.Read(app.StateFilePath).Tasks.First(delegate(Todo t) { return t.Id == first.Id; }).Done
                        && Model.Read(app.StateFilePath).PlanDetails.First(delegate(PlanDetail d) { return d.Id == first.Id; }).Seconds == 26, "completion retry saves progress once and completes durable task");
                    panel.StartPlan(second);
                    // The "倒计时…" option in the timer menu opens the duration box with the tooltip
                    // "分钟数，0.1—1440".
                    var timerMenuButton = Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "计时 ▾"; });
                    timerMenuButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    var menu = timerMenuButton.ContextMenu;
                    var countdownOption = menu.Items.OfType<MenuItem>().First(delegate(MenuItem m) { return Convert.ToString(m.Header) == "倒计时…"; });
                    menu.IsOpen = false;
                    countdownOption.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    var durationInput = Children<TextBox>(panel).First(delegate(TextBox b) { return (b.ToolTip as string) == "分钟数，0.1—1440"; });
                    // A value that is not a number must neither start the countdown nor clear what
                    // was typed.
                    durationInput.Text = "abc";
                    Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "开始"; }).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Check(!panel.TestFocusRunning && durationInput.Text == "abc", "invalid duration keeps draft and never starts countdown");
                    // 2.5 minutes is 150 seconds, so a correct start shows a readout beginning
                    // "02:".
                    durationInput.Text = "2.5";
                    Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "开始"; }).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Check(panel.TestFocusRunning && panel.TestFocusReadout.Text.StartsWith("02:"), "custom duration starts from chosen minutes through button");
                    panel.PlanInfo(second).Seconds = 0;
                    panel.StartPlan(second);
                    double partialNow = 0;
                    var partialClock = new TimingSession(delegate { return partialNow; });
                    partialClock.ToggleWatch();
                    panel.TestFocusTiming = partialClock;
                    partialNow = 13;
                    System.IO.FileStream completionLock = null;
                    // The hook runs once progress has been committed and takes the lock at that
                    // moment. The progress save succeeds, but the completion save after it fails.
                    panel.FocusProgressCommittedForTest = delegate
                    {
                        completionLock = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    };
                    try
                    {
                        Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "完成"; }).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Check(!second.Done && panel.SaveFailureVisible && panel.TestFocusState == "已暂停",
                        "completion failure after progress commit keeps active paused task");
                    Check(!panel.FeedbackVisible, "save failure clears stale success feedback without clearing draft");
                    var committedState = Model.Read(app.StateFilePath);
                    // The file must show 13 seconds for the second task, and the task must not be
                    // marked done.
                    Check(!committedState.Tasks.First(delegate(Todo t) { return t.Id == second.Id; }).Done
                        && committedState.PlanDetails.First(delegate(PlanDetail d) { return d.Id == second.Id; }).Seconds == 13,
                        "partial commit preserves durable progress without completing");
                    // Once progress is committed, the clock's elapsed time drops to 0 while the
                    // readout still shows 00:13, so those seconds cannot be counted twice.
                    Check(panel.TestFocusReadout.Text == "00:13" && partialClock.Elapsed == 0d,
                        "partial commit resets transient elapsed and keeps visible total");
                        Capture(panel, Path.Combine(root, "dark-completion-second-save-failed.png"));
                    }
                    finally
                    {
                        // The hook is cleared and the lock released even if a check threw, so the
                        // retry below can save.
                        panel.FocusProgressCommittedForTest = null;
                        if (completionLock != null) completionLock.Dispose();
                    }
                    Children<Button>(panel).First(delegate(Button b) { return Convert.ToString(b.Content) == "完成"; }).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    // The saved seconds must stay 13 after the retried completion, with no second
                    // addition.
                    Check(second.Done && Model.Read(app.StateFilePath).PlanDetails.First(delegate(PlanDetail d) { return d.Id == second.Id; }).Seconds == 13,
                        "retry after partial commit completes without double counting");
                    // Undo must reverse only the completion and keep the 13 seconds that were
                    // saved on their own.
                    panel.Undo();
                    Check(!second.Done && Model.Read(app.StateFilePath).PlanDetails.First(delegate(PlanDetail d) { return d.Id == second.Id; }).Seconds == 13,
                        "undo completion retains independently committed progress");
                    Console.WriteLine("QA " + root);
                }
                catch (Exception ex)
                {
                    // The whole exception is printed, including the failing check's text, and the
                    // exit code becomes 1.
                    Console.WriteLine(ex);
                    exit = 1;
                }
                finally
                {
                    Console.WriteLine("EXIT phase begin");
                    app.Exiting = true;
                    // The windows are copied to a list first, so closing them does not change the
                    // collection being looped over.
                    foreach (var window in app.Windows.Cast<Window>().ToList())
                    {
                        Console.WriteLine("EXIT closing " + window.GetType().Name);
                        window.Close();
                        Console.WriteLine("EXIT closed " + window.GetType().Name);
                    }
                    Console.WriteLine("EXIT shutdown begin");
                    // Shutdown lets app.Run below return once this callback ends.
                    app.Shutdown();
                    Console.WriteLine("EXIT shutdown returned");
                    Console.WriteLine("EXIT test callback leaving");
                }
            }));
            app.Run();
            Console.WriteLine("EXIT run returned");
            // exit was set inside the callback. The delegate captured the variable, so the value
            // set there is returned here.
            return exit;
        }
        /// <summary>
        /// Walks the visual tree depth-first, yielding the node itself before its descendants, one
        /// at a time. Context menus open in a separate visual tree, so their items are read from
        /// ContextMenu.Items instead of being found here.
        /// </summary>
        static IEnumerable<T> Children<T>(DependencyObject node) where T: DependencyObject
        {
            if (node is T) yield return (T)node;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                foreach (var result in Children<T>(child)) yield return result;
            }
        }
    }
}
